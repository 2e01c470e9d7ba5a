/*
 * One test for each thing the add-on does, run through PCSyncEngine as the add-on class runs it:
 * Start, the platform's accounts and executions, Stop.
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
    public class SyncTests : EngineTest
    {
        [Fact]
        public void FirstTickWritesStatusAndStopRewritesIt()
        {
            Account sim = AddAccount("Sim101");
            sim.Set(AccountItem.CashValue, 50000);
            sim.Set(AccountItem.NetLiquidation, 50100.5);
            sim.Set(AccountItem.RealizedProfitLoss, 100.5);
            sim.Set(AccountItem.UnrealizedProfitLoss, -12.25);
            // Values that JSON can't carry go in as 0.
            Account odd = AddAccount("Sim102");
            // Disconnected status is expected as "connected":false.
            odd.Connection.Status = ConnectionStatus.Disconnected;
            odd.Set(AccountItem.CashValue, double.NaN);
            odd.Set(AccountItem.NetLiquidation, double.PositiveInfinity);

            // StartAndWaitForTick returns status.json as the first tick wrote it.
            string status = StartAndWaitForTick();
            Assert.Contains("\"running\":true", status);
            // RealizedProfitLoss goes out as realizedToday and UnrealizedProfitLoss as unrealized;
            // whole numbers carry no decimal part, as in 50000.
            Assert.Contains("{\"account\":\"Sim101\",\"connected\":true,\"cashValue\":50000,\"netLiquidation\":50100.5,\"realizedToday\":100.5,\"unrealized\":-12.25}", status);
            Assert.Contains("{\"account\":\"Sim102\",\"connected\":false,\"cashValue\":0,\"netLiquidation\":0,\"realizedToday\":0,\"unrealized\":0}", status);

            // Stop rewrites status.json with running false and no accounts.
            PCSyncEngine.Stop();
            status = File.ReadAllText(StatusPath);
            Assert.Contains("\"running\":false", status);
            Assert.Contains("\"accounts\":[]", status);
        }

        [Fact]
        public void BackfillWritesEarlierFillsOnceInTheirOwnDayFile()
        {
            Account sim = AddAccount("Sim201");
            // Yesterday's fill is expected in yesterday's file, so the day file is chosen by the
            // fill's time, not by the day it is written.
            sim.AddExecution(Fill("b1", DateTime.Today.AddDays(-1).AddHours(10)));
            sim.AddExecution(Fill("b2", DateTime.Today.AddMinutes(1)));

            StartAndWaitForTick();
            Assert.Equal(new[] { "b1" }, Ids(DateTime.Today.AddDays(-1)));
            Assert.Equal(new[] { "b2" }, Ids(DateTime.Today));
        }

        [Fact]
        public void LiveFillIsAppendedOnceWithEveryField()
        {
            Account sim = AddAccount("Sim301");
            StartAndWaitForTick();
            // 09:30:00.125, so the milliseconds in the time field are checked too.
            DateTime t = DateTime.Today.AddHours(9.5).AddMilliseconds(125);
            Execution x = Fill("L1", t, OrderAction.BuyToCover);
            x.Quantity = 3; x.Price = 21500.25; x.Commission = 1.86; x.OrderId = "o-7";

            sim.AddExecution(x);
            // The same execution twice: one line and FillsToday 1 are expected, so a repeated id
            // is written once.
            sim.AddExecution(x);
            // The whole line, field order included; time carries milliseconds and the UTC offset.
            Assert.Equal(new[] { "{\"v\":1,\"type\":\"fill\",\"id\":\"L1\",\"account\":\"Sim301\",\"instrument\":\"MNQ 03-27\",\"root\":\"MNQ\",\"side\":\"Buy\",\"qty\":3,\"price\":21500.25,\"time\":\""
                + t.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture)
                + "\",\"commission\":1.86,\"pointValue\":2,\"tickSize\":0.25,\"orderId\":\"o-7\",\"orderName\":\"Entry\",\"source\":\"PropCompassSync 1.0.1\"}" }, Lines(DateTime.Today));
            Assert.Equal(1, PCSyncEngine.FillsToday);
            Assert.Equal(t, PCSyncEngine.LastFill);
        }

        [Fact]
        public void RestartWritesNothingAgainAndCountsTodaysUniqueLines()
        {
            Account sim = AddAccount("Sim401");
            sim.AddExecution(Fill("r0", DateTime.Today.AddDays(-1).AddHours(10)));
            sim.AddExecution(Fill("r1", DateTime.Today.AddMinutes(1)));
            StartAndWaitForTick();
            PCSyncEngine.Stop();
            // Copies today's first line into the file by hand, so r1 is on disk twice.
            File.AppendAllText(DayFile(DateTime.Today), Lines(DateTime.Today)[0] + "\n");

            // On restart the test expects nothing rewritten and FillsToday to count r1 once
            // despite its two lines.
            StartAndWaitForTick();
            Assert.Equal(1, PCSyncEngine.FillsToday);
            Assert.Equal(new[] { "r0" }, Ids(DateTime.Today.AddDays(-1)));
            Assert.Equal(new[] { "r1", "r1" }, Ids(DateTime.Today));
        }

        [Fact]
        public void PauseHoldsFillsUntilResumeAndIsReadAtTheNextStart()
        {
            Account sim = AddAccount("Sim501");
            StartAndWaitForTick();
            // Pausing is expected to rewrite status.json at once with running false.
            PCSyncEngine.SetPaused(true);
            Assert.Contains("\"running\":false", File.ReadAllText(StatusPath));
            sim.AddExecution(Fill("p1", DateTime.Today.AddMinutes(1)));
            Assert.Empty(Lines(DateTime.Today));

            // A new run of the platform reads the pause from the saved settings.
            PCSyncEngine.Stop();
            PCSyncEngine.Paused = false;
            StartAndWaitForTick();
            Assert.True(PCSyncEngine.Paused);
            // Still paused, so the backfill at this start leaves p1 unwritten.
            Assert.Empty(Lines(DateTime.Today));

            // Resuming is expected to backfill the held p1 and save PAUSED|0.
            PCSyncEngine.SetPaused(false);
            Assert.Equal(new[] { "p1" }, Ids(DateTime.Today));
            Assert.Contains("PAUSED|0", File.ReadAllLines(CfgPath));

            // Pause set from two threads at once: both write status.json and neither fails.
            Thread other = new Thread(delegate() { for (int i = 0; i < 200; i++) PCSyncEngine.SetPaused(i % 2 == 0); });
            // Both threads toggle the pause together, each call rewriting status.json; LastError
            // must stay empty, so no write fails.
            other.Start();
            for (int i = 0; i < 200; i++) PCSyncEngine.SetPaused(i % 2 == 1);
            other.Join();
            Assert.Equal("", PCSyncEngine.LastError);
        }

        [Fact]
        public void TickedAccountsAreAttachedAndUntickedOnesDetached()
        {
            Account playback = AddAccount("Playback601");
            Account sim = AddAccount("Sim601");
            playback.AddExecution(Fill("a1", DateTime.Today.AddMinutes(1)));
            sim.AddExecution(Fill("a2", DateTime.Today.AddMinutes(2)));
            StartAndWaitForTick();
            // With no saved settings only Sim601's fill is written, so Playback601 starts
            // unticked.
            Assert.Equal(new[] { "a2" }, Ids(DateTime.Today));

            // Ticking it is expected to attach and backfill a1 at once, after a2 in the file.
            PCSyncEngine.SetEnabled("Playback601", true);
            Assert.Equal(new[] { "a2", "a1" }, Ids(DateTime.Today));
            PCSyncEngine.SetEnabled("Sim601", false);
            // Sim601 was unticked, so a3 is expected not to be written.
            sim.AddExecution(Fill("a3", DateTime.Today.AddMinutes(3)));
            Assert.Equal(new[] { "a2", "a1" }, Ids(DateTime.Today));
            // The config file holds the PAUSED line first, then one ACC|name|1 or 0 line per
            // account.
            Assert.Equal(new[] { "PAUSED|0", "ACC|Playback601|1", "ACC|Sim601|0" }, File.ReadAllLines(CfgPath));
        }
    }
}
