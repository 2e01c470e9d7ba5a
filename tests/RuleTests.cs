/*
 * The rules that the add-on's work rests on: the side and JSON form of a fill, how ids are read
 * back from disk, what a failed write leaves behind, and how replaced or vanished accounts are
 * followed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;

namespace PropCompassSync.Tests
{
    public class RuleTests : EngineTest
    {
        [Fact]
        public void FillSideEscapingAndNumbersFollowTheirRules()
        {
            // Starting the engine before any fill is added means every fill below reaches it live,
            // through ExecutionUpdate on the account that the first tick attached.
            Account sim = AddAccount("Sim701");
            StartAndWaitForTick();
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                DateTime t = DateTime.Today.AddHours(9);
                Execution buy = Fill("s1", t, OrderAction.Buy);
                buy.Order.Name = "a\"b\\c\nd\re\tf\u0001";
                buy.Price = 1234.5;
                sim.AddExecution(buy);
                sim.AddExecution(Fill("s2", t, OrderAction.BuyToCover));
                sim.AddExecution(Fill("s3", t, OrderAction.Sell));
                sim.AddExecution(Fill("s4", t, OrderAction.SellShort));
                // Fill without an order, so its side comes from MarketPosition: Long here, Short
                // for s6.
                sim.AddExecution(Fill("s5", t));
                Execution shortFill = Fill("s6", t);
                shortFill.MarketPosition = MarketPosition.Short;
                sim.AddExecution(shortFill);
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }

            string[] lines = Lines(DateTime.Today);
            // Buy and BuyToCover expect "Buy", Sell and SellShort expect "Sell", and the two
            // order-less fills expect the side of Long and Short; indexing assumes lines are
            // appended in the order the fills were added.
            string[] sides = { "Buy", "Buy", "Sell", "Sell", "Buy", "Sell" };
            for (int i = 0; i < sides.Length; i++) Assert.Contains("\"side\":\"" + sides[i] + "\"", lines[i]);
            Assert.Contains("\"price\":1234.5,", lines[0]);
            Assert.Contains("\"orderName\":\"a\\\"b\\\\c\\nd\\re\\tf\\u0001\"", lines[0]);
        }

        [Fact]
        public void IdIsReadApartFromOrderId()
        {
            Account sim = AddAccount("Sim801");
            sim.AddExecution(Fill("q1", DateTime.Today.AddMinutes(1)));
            sim.AddExecution(Fill("q2", DateTime.Today.AddMinutes(2)));
            Directory.CreateDirectory(PCSyncEngine.Folder);
            // A line already on disk whose orderId value is q2 and id value is q1. The test
            // expects q1 to count as written and only q2 to be backfilled, so an id read from the
            // orderId key would drop q2.
            File.WriteAllText(DayFile(DateTime.Today), "{\"orderId\":\"q2\",\"id\":\"q1\",\"account\":\"Sim801\"}\n");

            StartAndWaitForTick();
            Assert.Equal(new[] { "q1", "q2" }, Ids(DateTime.Today));
        }

        [Fact]
        public void FailedWriteIsRetriedByTheNextBackfill()
        {
            Account sim = AddAccount("Sim901");
            StartAndWaitForTick();
            // A directory at the day file's path makes the append of w1 fail.
            Directory.CreateDirectory(DayFile(DateTime.Today));
            sim.AddExecution(Fill("w1", DateTime.Today.AddMinutes(1)));
            Assert.StartsWith("Could not write fill", PCSyncEngine.LastError);

            Directory.Delete(DayFile(DateTime.Today));
            // With the obstacle gone, the test expects SetPaused(false) to backfill w1 and to
            // clear LastError.
            PCSyncEngine.SetPaused(false);
            Assert.Equal(new[] { "w1" }, Ids(DateTime.Today));
            Assert.Equal("", PCSyncEngine.LastError);
        }

        [Fact]
        public void ReplacedAccountIsAttachedAgainAndVanishedOneDropped()
        {
            Account old = AddAccount("Sim1001");
            Account gone = AddAccount("Sim1002");
            StartAndWaitForTick();
            // Same name as old but a new object, as when the platform replaces an account.
            Account fresh = new Account { Name = "Sim1001" };
            lock (Account.All)
            {
                Account.All.Remove(old);
                Account.All.Remove(gone);
                Account.All.Add(fresh);
            }

            // Called directly so the test need not wait for a tick.
            PCSyncEngine.SyncAccounts();
            old.AddExecution(Fill("n1", DateTime.Today.AddMinutes(1)));
            fresh.AddExecution(Fill("n2", DateTime.Today.AddMinutes(2)));
            gone.AddExecution(Fill("n3", DateTime.Today.AddMinutes(3)));
            // Only n2 is expected: the engine follows the object now in Account.All, so the old
            // object with the same name is detached and the vanished account is dropped.
            Assert.Equal(new[] { "n2" }, Ids(DateTime.Today));
        }
    }
}
