/*
 * A stand-in for the NinjaTrader 8 platform's NinjaTrader.Code types, which can't be had here. The
 * platform's output window is the console.
 */
using System;

namespace NinjaTrader.Code
{
    public enum PrintTo { OutputTab1 }

    public static class Output
    {
        public static void Process(string message, PrintTo printTo)
        {
            Console.WriteLine(message);
        }
    }
}
