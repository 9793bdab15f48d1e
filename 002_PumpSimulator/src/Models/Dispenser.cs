using System;
using System.Threading;

namespace PumpSimulator.Models
{
    /// <summary>
    /// One simulated dispenser. A background thread takes a step every 100 ms; every change of
    /// state is made under lock(this), so a reader that locks the dispenser sees one consistent
    /// state. Totals come from DSPMeter and, like the prices, are indexed by hose - 1.
    /// </summary>
    public class Dispenser : DSPMeter
    {
        public int dispenserid { get; set; }
        public int amountdecimals { get; set; }
        public int volumedecimals { get; set; }
        public int pricedecimals { get; set; }

        /// <summary>
        /// 0 means every nozzle is down; 1 to 6 is the lifted nozzle.
        /// </summary>
        public int selectedhose { get; set; } = 0;
        /// <summary>
        /// 1 credit, 2 cash.
        /// </summary>
        public int selectedmop { get; set; } = 1;
        /// <summary>
        /// Percent of the full flow of 0.1 volume units a step.
        /// </summary>
        public int selectedflowrate { get; set; } = 100;
        public bool allowoverrun { get; set; }
        public bool jumptofinal { get; set; }

        public bool authorized { get; set; }
        public bool armed { get; set; }
        public bool saleready { get; set; }
        public bool saleinprocess { get; set; }

        /// <summary>
        /// Limits of the authorized sale; 0 means no limit.
        /// </summary>
        public decimal authorizedamount { get; set; }
        public decimal authorizedvolume { get; set; }

        public decimal currentamount { get; set; }
        public decimal currentvolume { get; set; }
        public decimal currenttransactionprice { get; set; }
        public int currenttransactionhose { get; set; }
        public int currenttransactionmop { get; set; }

        public bool multihoselock { get; set; }
        public int multihosemask { get; set; }

        public decimal[] pricecash { get; set; } = new decimal[9];
        public decimal[] pricecredit { get; set; } = new decimal[9];

        private bool paused = false;
        private volatile bool running = true;
        private Thread stepThread;

        public Dispenser(int id, int volumedecimals, int pricedecimals, int amountdecimals)
        {
            dispenserid = id;
            ID = id;
            this.volumedecimals = volumedecimals;
            this.pricedecimals = pricedecimals;
            this.amountdecimals = amountdecimals;

            stepThread = new Thread(new ThreadStart(StepThreadFunc));
            stepThread.IsBackground = true;
            stepThread.Name = "Dispenser" + id.ToString();
            stepThread.Start();
        }

        /// <summary>
        /// Only the limits take part in the simulation; the other arguments are what the host
        /// sent and are not simulated. Refused during a sale, and while every nozzle is down
        /// unless the handle-down auth mode is on.
        /// </summary>
        public bool AuthDispenser(decimal maxamt, decimal maxvol, int nozzle, int prepayArg, bool populationmodeenabled, bool pricetieronly, int pricetier, bool requireNozzle)
        {
            lock (this)
            {
                if (saleinprocess)
                {
                    return false;
                }
                if (selectedhose == 0 && !Program.handleDownAuthMode)
                {
                    return false;
                }

                authorizedamount = maxamt;
                authorizedvolume = maxvol;
                authorized = true;
                armed = true;
                saleready = false;
                return true;
            }
        }

        public bool StopDispenser()
        {
            lock (this)
            {
                if (!saleinprocess)
                {
                    return false;
                }
                paused = true;
                return true;
            }
        }

        public bool ResumeDispenser()
        {
            lock (this)
            {
                if (!paused)
                {
                    return false;
                }
                paused = false;
                return true;
            }
        }

        public bool Deauthorize()
        {
            lock (this)
            {
                authorized = false;
                armed = false;
                if (saleinprocess)
                {
                    EndSale();
                }
                return true;
            }
        }

        public void SetPrice(decimal cashprice, decimal creditprice, int hose)
        {
            lock (this)
            {
                pricecash[hose - 1] = cashprice;
                pricecredit[hose - 1] = creditprice;
            }
        }

        /// <summary>
        /// Two hex digits: the first sums 8 authorized, 4 sale in process, 2 paused and 1 sale
        /// ready; the second is the selected hose.
        /// </summary>
        public string getStatusBytes()
        {
            lock (this)
            {
                int status = 0;
                if (authorized) status += 8;
                if (saleinprocess) status += 4;
                if (paused) status += 2;
                if (saleready) status += 1;
                return status.ToString("X") + selectedhose.ToString("X");
            }
        }

        public void Stop()
        {
            running = false;
        }

        private void StepThreadFunc()
        {
            while (running)
            {
                Step();
                Thread.Sleep(100);
            }
        }

        private void Step()
        {
            lock (this)
            {
                if (!saleinprocess)
                {
                    if (authorized && selectedhose != 0)
                    {
                        StartSale();
                    }
                    return;
                }

                // The nozzle of the sale hung up: the sale ends with what was dispensed.
                if (selectedhose != currenttransactionhose)
                {
                    EndSale();
                    return;
                }

                if (paused)
                {
                    return;
                }

                // The new amount and volume are worked out first and set once, so a reader that
                // does not lock never sees a value past the limit. Jump to final takes the sale to
                // its limit at once, overrun or not.
                bool jump = jumptofinal;
                jumptofinal = false;
                decimal volume = currentvolume + 0.1m * selectedflowrate / 100m;
                decimal amount = Math.Round(volume * currenttransactionprice, amountdecimals);
                if (jump || !allowoverrun)
                {
                    if (authorizedamount > 0 && currenttransactionprice > 0 && (jump || amount >= authorizedamount))
                    {
                        amount = authorizedamount;
                        volume = Math.Round(amount / currenttransactionprice, volumedecimals);
                    }
                    if (authorizedvolume > 0 && (volume >= authorizedvolume || (jump && authorizedamount <= 0)))
                    {
                        volume = authorizedvolume;
                        amount = Math.Round(volume * currenttransactionprice, amountdecimals);
                    }
                }
                currentvolume = volume;
                currentamount = amount;
            }
        }

        private void StartSale()
        {
            saleinprocess = true;
            armed = false;
            paused = false;
            currenttransactionhose = selectedhose;
            currenttransactionmop = selectedmop;
            currenttransactionprice = selectedmop == 2 ? pricecash[selectedhose - 1] : pricecredit[selectedhose - 1];
            currentamount = 0;
            currentvolume = 0;
        }

        /// <summary>
        /// The final amount and volume stay set, so the host can still read the sale.
        /// </summary>
        private void EndSale()
        {
            int slot = currenttransactionhose - 1;
            if (currenttransactionmop == 2)
            {
                totalcashsales[slot] += currentamount;
            }
            else
            {
                totalcreditsales[slot] += currentamount;
            }
            totalvolumedispensed[slot] += currentvolume;

            saleinprocess = false;
            authorized = false;
            paused = false;
            saleready = true;
        }
    }
}
