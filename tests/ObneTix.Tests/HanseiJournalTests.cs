/*
 * Tests the Hansei journal tab against a month of fills, journal entries and RiskGuardian events
 * built by MonthOfTrading. It covers calendar cells, summary tiles, metrics, lock-out days and the
 * panels shown for a selected day. Everything sits in last month and on Sim102, so trades written
 * today by other tests stay out of the month and account under view.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ObneTix.Hansei.AddOns;
using ObneTix.Hansei.Core;
using Xunit;

namespace ObneTix.Tests
{
    public class HanseiJournalTests
    {
        /// <summary>Last month, so today's trades of other tests stay out of it.</summary>
        private static readonly DateTime Month = DateTime.ParseExact(TradeCapture.TodayKey(), "yyyy-MM-dd", CultureInfo.InvariantCulture)
            is var today ? new DateTime(today.Year, today.Month, 1).AddMonths(-1) : default;

        /// <summary>
        /// Day numbers count from 1, so Key(10) is the tenth of Month as yyyy-MM-dd.
        /// </summary>
        private static string Key(int day) => Month.AddDays(day - 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        /// <summary>
        /// Fill time on that day, 15:00 UTC plus the given minutes; At(10, 20) is 15:20 UTC on the
        /// tenth.
        /// </summary>
        private static DateTimeOffset At(int day, int minute) => new DateTimeOffset(Month.AddDays(day - 1).AddHours(15).AddMinutes(minute), TimeSpan.Zero);

        /// <summary>Last month on Sim102: the 10th +$100 (tagged "Patient") and -$50 with both entries,
        /// the 11th -$150, the 12th an uncleared checklist and no trades.</summary>
        private static HanseiService MonthOfTrading()
        {
            TestHost.Reset();
            TestHost.StartRegister();
            var es = TestHost.Instrument("ES JRN", 50);
            // At 50 a point, day 10 holds 5000 to 5002 (+$100) and 5000 to 4999 (-$50), netting
            // $50. Day 11 holds 5000 to 4997, which is -$150.
            var fills = new[] { (10, 0, true, 5000.0), (10, 5, false, 5002.0), (10, 10, true, 5000.0), (10, 20, false, 4999.0),
                                (11, 0, true, 5000.0), (11, 5, false, 4997.0) };
            foreach (var (day, minute, buy, price) in fills)
                TestHost.Fill(TestHost.Sim102, "j" + day + "-" + minute, es, At(day, minute), buy, 1, price);
            var store = new LocalStore();
            store.SavePositiveTags(new[] { "Patient" }.ToList());
            store.UpsertEntry(new JournalEntry { Id = "pre-10", TradingDay = Key(10), Phase = JournalPhase.PreMarket, ReadinessScore = 90, Cleared = true,
                Answers = { new ItemAnswer { ItemId = "pre-revenge", Bool = false }, new ItemAnswer { ItemId = "pre-rested", Number = 4 } } });
            // The trade-tag key is account, instrument, and the entry and exit UTC ticks of the
            // first day-10 trip, so only that trip carries Patient.
            store.UpsertEntry(new JournalEntry { Id = "post-10", TradingDay = Key(10), Phase = JournalPhase.PostMarket, Notes = "Good patience",
                TradeTags = { ["Sim102|ES JRN|" + At(10, 0).UtcTicks + "|" + At(10, 5).UtcTicks] = new[] { "Patient" }.ToList() },
                Answers = { new ItemAnswer { ItemId = "post-plan", Bool = true } } });
            store.UpsertEntry(new JournalEntry { Id = "pre-12", TradingDay = Key(12), Phase = JournalPhase.PreMarket, ReadinessScore = 40 });
            // A Lock event on the 13th and a Warn event on the 14th, both for Sim102.
            TestHost.Write(Path.Combine(TestHost.Nt8, "RiskGuardian", "events.json"), "{\"Events\":[" +
                $"{{\"TimeUtc\":\"{At(13, 0):o}\",\"Account\":\"Sim102\",\"Action\":\"Lock\",\"Reason\":\"Daily loss hit\"}}," +
                $"{{\"TimeUtc\":\"{At(14, 0):o}\",\"Account\":\"Sim102\",\"Action\":\"Warn\",\"Reason\":\"Near daily loss\"}}]}}");
            var service = TestHost.Hansei();
            // One step back from the month the service opens on shows Month.
            service.PreviousMonth();
            service.Vm.Journal.SelectedAccount = "Sim102";
            return service;
        }

        private static JrCalCellVm Cell(HanseiService s, int day) => s.Vm.Journal.Calendar.Single(c => c.TradingDay == Key(day));

        [Fact]
        public void AMonthOfTradesAndEntriesGivesItsCellsTilesAndMetrics()
        {
            var s = MonthOfTrading();
            var j = s.Vm.Journal;
            Assert.Equal(Month.ToString("MMMM yyyy", CultureInfo.InvariantCulture), j.MonthLabel);
            // The calendar pads to whole weeks that start on Sunday.
            Assert.Equal(0, j.Calendar.Count % 7);
            Assert.Equal(DayOfWeek.Sunday, DateTime.Parse(j.Calendar[0].TradingDay, CultureInfo.InvariantCulture).DayOfWeek);
            Assert.Equal((true, false, true, "$50.00", true, true), (Cell(s, 10).Up, Cell(s, 10).Down, Cell(s, 10).ShowPnl, Cell(s, 10).PnlText, Cell(s, 10).JournalDot, Cell(s, 10).ReviewDot));
            Assert.Equal((false, true, "-$150.00", false), (Cell(s, 11).Up, Cell(s, 11).Down, Cell(s, 11).PnlText, Cell(s, 11).JournalDot));
            Assert.Equal((false, true, true, true), (Cell(s, 12).ShowPnl, Cell(s, 12).ShowFlat, Cell(s, 12).JournalDot, Cell(s, 12).Clickable));
            // Day 15 has no trades, entries or events, so it cannot be clicked.
            Assert.False(Cell(s, 15).Clickable);

            // The first tile is the month's net, $50 - $150 = -$100, toned down.
            Assert.Equal(new[] { "-$100.00|down", "2|", "1|up", "1|down", "2|", "1|" }, j.Tiles.Select(t => t.Num + "|" + t.Tone));
            Assert.True(j.HasMetrics);
            // One win in three trades is 33%. The losses of -$50 and -$150 average -$100, and $100
            // won over $200 lost gives 0.50.
            Assert.Equal(new[] { "33%", "$100.00", "-$100.00", "0.50", "$100.00", "-$150.00" }, j.Metrics.Select(m => m.Value));
            Assert.False(j.HasAnalytics);   // analytics are Hansei Cloud's

            // Month view hides each day's PnL and its up or down tone but keeps the review dot.
            j.CalMonth = true;
            Assert.Equal((false, false, true), (Cell(s, 10).ShowPnl, Cell(s, 10).Up, Cell(s, 10).ReviewDot));
            // Two months back there are no trades, so an empty message replaces the metrics.
            s.PreviousMonth();
            Assert.False(j.HasMetrics);
            Assert.StartsWith("No trades", j.MetricsEmpty);
        }

        [Fact]
        public void ALockInRiskGuardiansEventsMarksItsDayButAWarnDoesNot()
        {
            var s = MonthOfTrading();
            Assert.True(Cell(s, 13).BreakDot);
            Assert.False(Cell(s, 14).BreakDot);
            Assert.True(Cell(s, 13).Clickable);

            // The lock day gives the lock as its reason for having no trades and lists the event
            // in the day's meta.
            s.SelectDay(Key(13));
            Assert.StartsWith("Locked out", s.Vm.Journal.NoTradeReason);
            Assert.Contains("Lock Sim102 (Daily loss hit)", s.Vm.Journal.DayMeta);
            // Day 12's pre-market entry was not cleared, which becomes its no-trade reason.
            s.SelectDay(Key(12));
            Assert.StartsWith("Not cleared by the pre-market gate", s.Vm.Journal.NoTradeReason);
        }

        [Fact]
        public async Task SelectingADayFillsItsPanelsAndSortsItsTrades()
        {
            var s = MonthOfTrading();
            var j = s.Vm.Journal;
            s.SelectDay(Key(10));

            Assert.True(j.HasSelection && Cell(s, 10).IsSelected);
            Assert.Equal(("$50.00 - 2 trades", true, "2 trades"), (j.DayMeta, j.DayMetaPositive, j.TradesHeader));
            // The answers show in a different order from the one the entry stored them in,
            // followed by the readiness line.
            Assert.Equal("How rested and focused do I feel?: 4/5\nAm I trading to win back a loss?: No\nReadiness 90/100 - cleared", j.PrePanel);
            Assert.Equal("Did I follow my plan?: Yes", j.PostPanel);
            Assert.Equal("Good patience", j.OwnReview);
            Assert.Equal(new[] { "$100.00", "-$50.00" }, j.SelectedTrades.Select(r => r.PnlText));
            Assert.All(j.SelectedTrades, r => Assert.False(r.Editable));
            // The Patient tag saved for the first trip is on for that row only.
            Assert.Equal(new[] { true, false }, j.SelectedTrades.Select(r => r.Tags.Single(t => t.Name == "Patient").On));
            // Changing the sort re-orders the selected trades at once.
            j.TradeSort = "Biggest loss first";
            Assert.Equal(new[] { "-$50.00", "$100.00" }, j.SelectedTrades.Select(r => r.PnlText));

            await s.AskSenseiDayAsync();
            Assert.Contains("Hansei Cloud", j.SenseiHint);
            Assert.False(j.HasSenseiReview);
        }
    }
}
