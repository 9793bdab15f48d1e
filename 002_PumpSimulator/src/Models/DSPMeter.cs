/*
 * Holds one meter's credit, cash and volume totals, each array starting as nine zeros.
 */
namespace PumpSimulator.Models
{
    public class DSPMeter
    {
        public int ID { get; set; }
        public decimal[] totalcreditsales { get; set; } = new decimal[9];
        public decimal[] totalcashsales {  get; set; } = new decimal[9]; 
        public decimal[] totalvolumedispensed { get; set; } = new decimal[9];
    }
}
