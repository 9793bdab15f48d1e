/*
 * Holds program-wide static values: a dispenser type enumeration, a version string, shared RXD and
 * TXD text and sixteen loaded-dispenser flags, all false at start.
 */
using System;
using System.Text.Json.Serialization;

namespace PumpSimulator
{
    public static class General
    {
        public enum DispenserType {
            SPD,
            MPD,
            BLENDER
        };         
        public static string version = "26.06.01";
        

        public static String RXD = string.Empty;
        public static String TXD = string.Empty;
        public static bool[] loadeddispensers = new bool[16];



    }
}
