/*
 * Tests the Hansei review tab in three ways. Today's round trips become rows with PnL, excursion
 * and auto tags, narrowed by account and by the sim filter. A saved review comes back in a rebuilt
 * service. Without a license the coach answers locally and sends no request. Fills go through
 * TestHost after the trade register is started.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using ObneTix.Hansei.AddOns;
using ObneTix.Trades.Capture;
using Xunit;

namespace ObneTix.Tests
{
    public class HanseiReviewTests
    {
        [Fact]
        public void TodaysTripsAreRowsWithPnlExcursionAndAutoTagsNarrowedByAccountAndSim()
        {
            TestHost.Reset();
            var reg = TestHost.StartRegister();
            var now = DateTimeOffset.UtcNow;
            var rty = TestHost.Instrument("RTY REV", 5);
            // One tick bar 90 seconds ago, in NinjaTrader's time zone, with prices 2006 and 1998,
            // supplies the RTY excursions.
            BarsRequest.Store("RTY REV", BarsPeriodType.Tick,
                new[] { (TimeZoneInfo.ConvertTime(now.AddSeconds(-90), PreciseExcursion.NtTimeZone()).DateTime, 2006.0, 1998.0) });
            // Sim102 buys 2 at 2000 and sells at 2004. Live7 sells 1 at 2010 and buys back at
            // 2000, which makes a short.
            TestHost.Fill(TestHost.Sim102, "rv1", rty, now.AddSeconds(-120), true, 2, 2000);
            TestHost.Fill(TestHost.Sim102, "rv2", rty, now.AddSeconds(-60), false, 2, 2004);
            TestHost.Fill(TestHost.Live7, "rv3", rty, now.AddSeconds(-100), false, 1, 2010);
            TestHost.Fill(TestHost.Live7, "rv4", rty, now.AddSeconds(-50), true, 1, 2000);
            // A long whose stop is moved down, then a long with no stop at all.
            var loose = TestHost.Instrument("M2K LOOSE", 5);
            TestHost.Fill(TestHost.Sim102, "rv5", loose, DateTimeOffset.UtcNow, true, 1, 100);
            // The resting sell stop under the long is moved from 99 down to 98, which earns the
            // Stop loosened tag; M2K BARE never gets a stop.
            var stop = TestHost.AddOrder(TestHost.Sim102, "rv-stop", loose, OrderState.Accepted, DateTime.Now, OrderType.StopMarket, OrderAction.Sell);
            stop.StopPrice = 99;
            TestHost.Sim102.RaiseOrderUpdate(stop);
            stop.StopPrice = 98;
            TestHost.Sim102.RaiseOrderUpdate(stop);
            TestHost.Fill(TestHost.Sim102, "rv6", loose, DateTimeOffset.UtcNow, false, 1, 99);
            var bare = TestHost.Instrument("M2K BARE", 5);
            TestHost.Fill(TestHost.Sim102, "rv7", bare, DateTimeOffset.UtcNow, true, 1, 100);
            TestHost.Fill(TestHost.Sim102, "rv8", bare, DateTimeOffset.UtcNow, false, 1, 101);
            // Excursions arrive after the fills, so the test waits up to 30 seconds for both RTY
            // trips to get an Mfe.
            Assert.True(SpinWait.SpinUntil(() => reg.Trades().Count(t => t.Instrument == "RTY REV" && t.Mfe != null) == 2, 30000));

            var review = TestHost.Hansei().Vm.Review;
            Assert.Contains("Sim102", review.AccountOptions);
            Assert.True(review.HasAccounts);
            review.SelectedAccount = "Sim102";
            Assert.Equal(new[] { "M2K BARE", "M2K LOOSE", "RTY REV" }, review.Trades.Select(r => r.Instrument));
            // At 5 a point: BARE gains 1 point for $5, LOOSE loses 1 for -$5, and RTY's 4 points
            // times 2 contracts make $40.
            Assert.Equal(new[] { "$5.00", "-$5.00", "$40.00" }, review.Trades.Select(r => r.PnlText));
            var rtyRow = review.Trades[2];
            // MFE is (2006 - 2000) × 2 × 5 = $60 and MAE is (1998 - 2000) × 2 × 5 = -$20.
            Assert.Equal((true, "$60.00", "-$20.00", true), (rtyRow.HasExcursion, rtyRow.MfeText, rtyRow.MaeText, rtyRow.IsSim));
            Assert.Equal(new[] { "No stop" }, review.Trades[0].AutoTags);
            Assert.Equal(new[] { "Stop loosened" }, review.Trades[1].AutoTags);
            // $5 - $5 + $40 = $40 over three trades, two of them wins.
            Assert.Equal(("$40.00", "3 trades - 2 wins, 1 losses"), (review.PnlText, review.TradeSummary));

            review.SelectedAccount = JournalVm.AllAccounts;
            // All accounts without sim leaves only Live7's short: (2010 - 2000) × 5 = $50.
            review.IncludeSim = false;
            var real = Assert.Single(review.Trades);
            Assert.Equal(("Live7", Trades.Direction.Short.ToString(), "$50.00", false), (real.Account, real.Side, real.PnlText, real.IsSim));
        }

        [Fact]
        public void ASavedReviewIsRestoredWhenTheTabIsRebuilt()
        {
            TestHost.Reset();
            var store = new LocalStore();
            store.SaveCustomTags(new[] { "FOMO" }.ToList());
            store.SavePositiveTags(new[] { "Patient" }.ToList());
            TestHost.StartRegister();
            // At 0.5 a point, the first trip makes +$5 and the second -$5.
            var mym = TestHost.Instrument("MYM SAVE", 0.5);
            var now = DateTimeOffset.UtcNow;
            TestHost.Fill(TestHost.Sim101, "sv1", mym, now.AddSeconds(-40), true, 1, 40000);
            TestHost.Fill(TestHost.Sim101, "sv2", mym, now.AddSeconds(-30), false, 1, 40010);
            TestHost.Fill(TestHost.Sim101, "sv3", mym, now.AddSeconds(-20), true, 1, 40010);
            TestHost.Fill(TestHost.Sim101, "sv4", mym, now.AddSeconds(-10), false, 1, 40000);

            var first = TestHost.Hansei();
            var review = first.Vm.Review;
            review.Items.Single(i => i.Model.Id == "post-plan").YesValue = true;
            review.Notes = "Chased the open";
            // Last picks the older trip, so the rows run newest first.
            var older = review.Trades.Last(r => r.Instrument == "MYM SAVE");
            // Custom tags come before positive ones.
            Assert.Equal(new[] { "FOMO", "Patient" }, older.Tags.Select(t => t.Name));
            older.Tags[0].On = true;
            // Edits mark the review unsaved until SaveReview runs.
            Assert.False(review.Saved);
            first.SaveReview();
            Assert.True(review.Saved);

            var again = TestHost.Hansei().Vm.Review;
            Assert.True(again.Items.Single(i => i.Model.Id == "post-plan").YesValue);
            Assert.Equal("Chased the open", again.Notes);
            var rows = again.Trades.Where(r => r.Instrument == "MYM SAVE").ToList();
            // The newer trade has no tags of its own, so it starts with the older one's.
            Assert.All(rows, r => Assert.Equal(new[] { true, false }, r.Tags.Select(t => t.On).ToArray()));
        }

        [Fact]
        public async Task TheCoachWithoutALicenseSaysItNeedsHanseiCloudAndSendsNothing()
        {
            TestHost.Reset();
            var server = TestHost.Server.Refusing();
            var service = TestHost.Hansei(TestHost.Unlicensed(server));

            await service.AskCoachAsync();

            Assert.True(service.Vm.Review.HasCoach);
            Assert.Contains("Hansei Cloud", service.Vm.Review.CoachText);
            // An empty request log shows the coach sent nothing to the server.
            Assert.Empty(server.Requests);
        }
    }
}
