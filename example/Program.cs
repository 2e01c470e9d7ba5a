/*
 * Runs the sync engine on the accounts and fills of an input file, doing the platform's part and
 * no more. The accounts go into Account.All with their connection and values, and their earlier
 * executions are added before the engine starts, so they come in by backfill. The engine starts and
 * stops as the add-on class starts and stops it. The live executions are sent once the first tick
 * has attached the accounts, so they arrive through ExecutionUpdate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns;

namespace PropCompassSyncExample
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono PropCompassSyncExample.exe INPUT");
                return 2;
            }
            List<string[]> live = new List<string[]>();
            foreach (string raw in File.ReadAllLines(args[0]))
            {
                if (raw.Trim().Length == 0 || raw.StartsWith("#")) continue;
                string[] f = raw.Split('|');
                if (f[0] == "ACCOUNT") lock (Account.All) Account.All.Add(NewAccount(f));
                else if (f[0] == "EARLIER") FindAccount(f[1]).AddExecution(NewExecution(f));
                else if (f[0] == "LIVE") live.Add(f);
            }

            string status = Path.Combine(PCSyncEngine.Folder, "status.json");
            string before = ReadOrEmpty(status);
            PCSyncEngine.Start();
            // The first tick attaches the accounts, backfills them and then rewrites status.json.
            for (int i = 0; i < 300 && ReadOrEmpty(status) == before; i++) Thread.Sleep(100);
            Console.WriteLine("status.json at the first tick: " + ReadOrEmpty(status));

            foreach (string[] f in live) FindAccount(f[1]).AddExecution(NewExecution(f));
            PCSyncEngine.Stop();

            Console.WriteLine("Files in " + PCSyncEngine.Folder + ":");
            foreach (string path in Directory.GetFiles(PCSyncEngine.Folder).OrderBy(delegate(string p) { return p; }))
            {
                Console.WriteLine(Path.GetFileName(path) + ":");
                foreach (string line in File.ReadAllLines(path)) Console.WriteLine("  " + line);
            }
            return 0;
        }

        private static string ReadOrEmpty(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path) : ""; }
            catch (IOException) { return ""; }
        }

        private static Account FindAccount(string name)
        {
            lock (Account.All) { return Account.All.First(delegate(Account a) { return a.Name == name; }); }
        }

        private static double Num(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// ACCOUNT|name|connected|cash value|net liquidation|realized profit|unrealized profit
        /// </summary>
        private static Account NewAccount(string[] f)
        {
            Account a = new Account { Name = f[1] };
            a.Connection = new Connection { Status = f[2] == "1" ? ConnectionStatus.Connected : ConnectionStatus.Disconnected };
            a.Set(AccountItem.CashValue, Num(f[3]));
            a.Set(AccountItem.NetLiquidation, Num(f[4]));
            a.Set(AccountItem.RealizedProfitLoss, Num(f[5]));
            a.Set(AccountItem.UnrealizedProfitLoss, Num(f[6]));
            return a;
        }

        /// <summary>
        /// EARLIER or LIVE|account|execution id|instrument|root|point value|tick size|order action,
        /// empty for no order|order name|order id|market position|quantity|price|commission|days
        /// before today|time of day
        /// </summary>
        private static Execution NewExecution(string[] f)
        {
            Execution x = new Execution();
            x.ExecutionId = f[2];
            x.Instrument = new Instrument { FullName = f[3], MasterInstrument = new MasterInstrument { Name = f[4], PointValue = Num(f[5]), TickSize = Num(f[6]) } };
            if (f[7].Length > 0) x.Order = new Order { OrderAction = (OrderAction)Enum.Parse(typeof(OrderAction), f[7]), Name = f[8] };
            x.OrderId = f[9];
            x.MarketPosition = (MarketPosition)Enum.Parse(typeof(MarketPosition), f[10]);
            x.Quantity = int.Parse(f[11], CultureInfo.InvariantCulture);
            x.Price = Num(f[12]);
            x.Commission = Num(f[13]);
            x.Time = DateTime.Today.AddDays(-int.Parse(f[14], CultureInfo.InvariantCulture)).Add(TimeSpan.Parse(f[15], CultureInfo.InvariantCulture));
            return x;
        }
    }
}
