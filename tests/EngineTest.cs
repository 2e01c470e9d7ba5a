/*
 * Shared set-up for the tests. The engine is static and HOME is read once per process, so the
 * tests run one at a time in one temporary HOME (the README's test command sets it) and each starts
 * from an empty Sync folder, no saved settings and no platform accounts.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PropCompassSync.Tests
{
    public abstract class EngineTest : IDisposable
    {
        protected static readonly string CfgPath = Path.Combine(Globals.UserDataDir, "PropCompassSync.cfg");
        protected static readonly string StatusPath = Path.Combine(PCSyncEngine.Folder, "status.json");

        protected EngineTest()
        {
            PCSyncEngine.Stop();
            if (Directory.Exists(PCSyncEngine.Folder)) Directory.Delete(PCSyncEngine.Folder, true);
            File.Delete(CfgPath);
            lock (Account.All) Account.All.Clear();
            PCSyncEngine.Paused = false;
            PCSyncEngine.LastError = "";
            PCSyncEngine.LastFill = DateTime.MinValue;
        }

        public void Dispose()
        {
            PCSyncEngine.Stop();
        }

        protected static Account AddAccount(string name)
        {
            Account a = new Account { Name = name, Connection = new Connection { Status = ConnectionStatus.Connected } };
            lock (Account.All) Account.All.Add(a);
            return a;
        }

        protected static Execution Fill(string id, DateTime time, OrderAction action)
        {
            Execution x = Fill(id, time);
            x.Order = new Order { OrderAction = action, Name = "Entry" };
            return x;
        }

        /// <summary>
        /// A fill with no order, so its side comes from its market position.
        /// </summary>
        protected static Execution Fill(string id, DateTime time)
        {
            return new Execution
            {
                ExecutionId = id, Time = time, MarketPosition = MarketPosition.Long, Quantity = 1, Price = 100,
                Instrument = new Instrument { FullName = "MNQ 03-27", MasterInstrument = new MasterInstrument { Name = "MNQ", PointValue = 2, TickSize = 0.25 } }
            };
        }

        /// <summary>
        /// Starts the engine and waits, within a bound, for its first tick, which attaches and
        /// backfills the accounts and then writes status.json.
        /// </summary>
        protected static string StartAndWaitForTick()
        {
            if (File.Exists(StatusPath)) File.Delete(StatusPath);
            PCSyncEngine.Start();
            for (int i = 0; i < 300 && !File.Exists(StatusPath); i++) Thread.Sleep(50);
            return File.ReadAllText(StatusPath);
        }

        protected static string DayFile(DateTime day)
        {
            return Path.Combine(PCSyncEngine.Folder, "fills-" + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".jsonl");
        }

        protected static string[] Lines(DateTime day)
        {
            return File.Exists(DayFile(day)) ? File.ReadAllLines(DayFile(day)) : new string[0];
        }

        protected static string[] Ids(DateTime day)
        {
            return Lines(day).Select(delegate(string l) { return l.Substring(l.IndexOf("\"id\":") + 6).Split('"')[0]; }).ToArray();
        }
    }
}
