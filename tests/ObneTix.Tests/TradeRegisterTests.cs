/*
 * Exercises the process-wide TradeRegister and PreciseExcursion using TestHost's accounts and bars
 * stored with BarsRequest.Store. Each test resets the Documents folder and the accounts first. The
 * register is shared and started only once, so each test finds its own results by unique
 * instrument names. The tests cover fills becoming trips, episodes and saved captures with
 * tick-based excursion, telling a loosened stop from a tightened stop or a stop entry, and
 * excursion in USD from tick bars or, when none exist, from minute bars.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using ObneTix.Trades;
using ObneTix.Trades.Capture;
using Xunit;

namespace ObneTix.Tests
{
    public class TradeRegisterTests
    {
        [Fact]
        public void FillsBecomeTripsAndEpisodesSavedToSharedCapturesWithExactExcursion()
        {
            TestHost.Reset();
            var reg = TestHost.StartRegister();
            var mnq = TestHost.Instrument("MNQ REG", 2);
            var t0 = new DateTimeOffset(2026, 2, 3, 15, 0, 0, TimeSpan.Zero);
            var nt = PreciseExcursion.NtTimeZone();
            // Two tick bars given as (time, high, low) in NinjaTrader's time zone, one and two
            // minutes after entry, both inside the trip.
            BarsRequest.Store("MNQ REG", BarsPeriodType.Tick, new[] { (1, 20015.0, 20000.0), (2, 20012.0, 19996.0) }
                .Select(b => (TimeZoneInfo.ConvertTime(t0.AddMinutes(b.Item1), nt).DateTime, b.Item2, b.Item3)));

            TestHost.Fill(TestHost.Sim102, "r1", mnq, t0, true, 2, 20000);
            TestHost.Fill(TestHost.Sim102, "r2", mnq, t0.AddMinutes(3), false, 2, 20010);
            // The second fill reuses the id r2, and the assertions below expect only two stored
            // executions and a 2-lot trip, so the repeated id is not counted again.
            TestHost.Fill(TestHost.Sim102, "r2", mnq, t0.AddMinutes(4), false, 2, 20020);

            var trip = Assert.Single(reg.Trades(), t => t.Instrument == "MNQ REG");
            // The P&L is (20010-20000) points * 2 lots * point value 2 = 40.
            Assert.Equal(("Sim102", Direction.Long, 2, 40m), (trip.Account, trip.Direction, trip.Quantity, trip.Pnl));
            var ep = Assert.Single(reg.Episodes(), e => e.Instrument == "MNQ REG");
            Assert.Equal((t0, t0.AddMinutes(3), 40m), (ep.EntryTimeUtc, ep.ExitTimeUtc, ep.Pnl));

            // Excursion is filled in later than the trip itself, so the test waits up to 30
            // seconds for Mfe to appear.
            Assert.True(SpinWait.SpinUntil(() => reg.Trades().Single(t => t.Instrument == "MNQ REG").Mfe != null, 30000));
            trip = reg.Trades().Single(t => t.Instrument == "MNQ REG");
            // MAE comes from the lowest low 19996, 4 points under entry, giving -4*2*2=-16. MFE
            // comes from the highest high 20015, giving 15*2*2=60.
            Assert.Equal((-16m, 60m), (trip.Mae, trip.Mfe));

            // The captures file must hold both executions, the point value and an excursion marked
            // Precise for this instrument.
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(CaptureStore.Dir, "captures.json")));
            Assert.Equal(2, doc.RootElement.GetProperty("Executions").EnumerateArray()
                .Count(e => e.GetProperty("Instrument").GetString() == "MNQ REG"));
            Assert.Equal(2, doc.RootElement.GetProperty("PointValues").GetProperty("MNQ REG").GetDecimal());
            Assert.Contains(doc.RootElement.GetProperty("Excursions").EnumerateArray(),
                x => x.GetProperty("Instrument").GetString() == "MNQ REG" && x.GetProperty("Precise").GetBoolean());
        }

        [Fact]
        public void AStopMovedDownOnALongIsLoosenedButOneOnlyTightenedOrABuyStopEntryIsNot()
        {
            TestHost.Reset();
            var reg = TestHost.StartRegister();
            var sim = TestHost.Sim101;
            // Each pass opens a 1-lot long at 100 with a sell stop at 99, then moves the stop to
            // 98 (further from entry) or 99.5 (closer), and closes at 101.
            foreach (var (name, moved) in new[] { ("STOP DOWN", 98.0), ("STOP UP", 99.5) })
            {
                var i = TestHost.Instrument(name, 1);
                TestHost.Fill(sim, name + " in", i, DateTimeOffset.UtcNow, true, 1, 100);
                var stop = TestHost.AddOrder(sim, name + " stop", i, OrderState.Accepted, DateTime.Now, OrderType.StopMarket, OrderAction.Sell);
                stop.StopPrice = 99;
                sim.RaiseOrderUpdate(stop);
                stop.StopPrice = moved;
                sim.RaiseOrderUpdate(stop);
                TestHost.Fill(sim, name + " out", i, DateTimeOffset.UtcNow, false, 1, 101);
            }

            // A buy stop that opened the long is its entry, not its protection, though it moved down.
            var entry = TestHost.Instrument("STOP ENTRY", 1);
            var buyStop = TestHost.AddOrder(sim, "STOP ENTRY in", entry, OrderState.Accepted, DateTime.Now, OrderType.StopMarket, OrderAction.Buy);
            buyStop.StopPrice = 101;
            sim.RaiseOrderUpdate(buyStop);
            buyStop.StopPrice = 100;
            sim.RaiseOrderUpdate(buyStop);
            TestHost.Fill(sim, "STOP ENTRY in", entry, DateTimeOffset.UtcNow, true, 1, 100);
            TestHost.Fill(sim, "STOP ENTRY out", entry, DateTimeOffset.UtcNow, false, 1, 101);

            var episodes = reg.Episodes();
            var down = episodes.Single(e => e.Instrument == "STOP DOWN");
            var up = episodes.Single(e => e.Instrument == "STOP UP");
            Assert.Equal((true, true, true), (down.StopInfoKnown, down.HadStop, down.StopLoosened));
            Assert.Equal((true, true, false), (up.StopInfoKnown, up.HadStop, up.StopLoosened));
            var byEntry = episodes.Single(e => e.Instrument == "STOP ENTRY");
            Assert.Equal((true, false, false), (byEntry.StopInfoKnown, byEntry.HadStop, byEntry.StopLoosened));
        }

        [Fact]
        public async Task ExcursionInUsdFromTickBarsAndFromMinuteBarsWhenNoTicksExist()
        {
            TestHost.Reset();
            var t0 = new DateTimeOffset(2026, 2, 4, 15, 0, 0, TimeSpan.Zero);
            var nt = PreciseExcursion.NtTimeZone();
            DateTime At(int minutes) => TimeZoneInfo.ConvertTime(t0.AddMinutes(minutes), nt).DateTime;
            TestHost.Instrument("CL TICK", 10);
            TestHost.Instrument("CL MIN", 10);
            // Bars outside the trip (before entry, after the exit's minute) must not count.
            BarsRequest.Store("CL TICK", BarsPeriodType.Tick,
                new[] { (At(-1), 120.0, 80.0), (At(1), 104.0, 99.5), (At(3), 101.0, 98.0), (At(6), 120.0, 80.0) });
            BarsRequest.Store("CL MIN", BarsPeriodType.Minute,
                new[] { (At(0), 120.0, 80.0), (At(2), 105.0, 99.0), (At(6), 102.0, 97.0), (At(7), 120.0, 80.0) });

            // Long 2 at 100 with point value 10. The bars at -1 and 6 fall outside, so the low 98
            // gives (98-100)*2*10=-40 and the high 104 gives +80, past the 103 exit.
            var tick = await PreciseExcursion.ComputeAsync("CL TICK", t0, t0.AddMinutes(5), 100m, 103m, Direction.Long, 2);
            Assert.Equal((true, -40m, 80m), (tick.Ok, tick.MaeUsd, tick.MfeUsd));
            Assert.StartsWith("tick", tick.Source);

            // Short 1 at 100. The high 105 gives -(105-100)*10=-50 and the low 97 from the
            // minute-6 bar gives +30, so the bar at minute 6 counts while the bars at 0 and 7 are
            // left out.
            var minute = await PreciseExcursion.ComputeAsync("CL MIN", t0, t0.AddMinutes(5), 100m, 103m, Direction.Short, 1);
            Assert.Equal((true, -50m, 30m), (minute.Ok, minute.MaeUsd, minute.MfeUsd));
            Assert.StartsWith("minute", minute.Source);
        }
    }
}
