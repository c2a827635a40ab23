/*
 * Tests the Hansei Today tab and the support upload. It covers submitting the starter pre-market
 * checklist, its readiness score and clearing, required and blocking items, and files that fail to
 * parse. It also covers the order gate that enforcement puts on an account until the day is
 * cleared, and zipping log files for upload. Each test starts from TestHost.Reset and reads saved
 * state back through a fresh LocalStore or a fresh service.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using NinjaTrader.Cbi;
using ObneTix.Hansei.AddOns;
using ObneTix.Hansei.Core;
using ObneTix.Wpf.Support;
using Xunit;

namespace ObneTix.Tests
{
    public class HanseiTodayTests
    {
        /// <summary>
        /// Finds a Today item by its template id; Single throws if the id is missing.
        /// </summary>
        private static ItemVm Item(HanseiService s, string id) => s.Vm.Today.Items.Single(i => i.Model.Id == id);

        /// <summary>Answers the starter pre-market checklist: rested 4/5 and no revenge trading, 90/100.</summary>
        private static void Answer(HanseiService s, string plan = "Longs above the open")
        {
            Item(s, "pre-rested").NumberValue = 4;
            Item(s, "pre-news").BoolValue = true;
            Item(s, "pre-revenge").NoValue = true;
            Item(s, "pre-plan").TextValue = plan;
        }

        [Fact]
        public void ASubmittedPassingChecklistIsSavedClearedAndRestoredByAFreshService()
        {
            TestHost.Reset();
            var first = TestHost.Hansei();
            Answer(first);
            Assert.Equal(90, first.Vm.Today.ReadinessScore);

            // A passing checklist submits and clears in one step and is saved as a single
            // pre-market entry.
            Assert.True(first.SubmitToday());
            Assert.True(first.Vm.Today.Submitted && first.Vm.Today.Cleared);
            var saved = Assert.Single(new LocalStore().LoadEntries());
            Assert.Equal((JournalPhase.PreMarket, 90, true), (saved.Phase, saved.ReadinessScore, saved.Cleared));

            // A new service over the same store restores the answers and the cleared status.
            var again = TestHost.Hansei();
            Assert.True(again.Vm.Today.Submitted && again.Vm.Today.Cleared);
            Assert.Equal(4, Item(again, "pre-rested").NumberValue);
            Assert.Equal("Cleared to trade", again.Vm.Today.StatusTitle);
        }

        [Fact]
        public void EntriesAndTemplatesThatCannotBeReadAreNotOverwritten()
        {
            TestHost.Reset();
            // Files cut short, as by an interrupted save.
            var entries = Path.Combine(LocalStore.Dir, "entries.json");
            var templates = Path.Combine(LocalStore.Dir, "templates.json");
            // Both writes stop mid-object, so neither parses as JSON.
            TestHost.Write(entries, "[{\"Id\":\"pre-1\",\"TradingDay\":\"2026-12-01\"");
            TestHost.Write(templates, "[{\"Id\":\"my-pre\"");
            var s = TestHost.Hansei();
            Answer(s);
            // Submitting must leave both unreadable files exactly as they were, rather than
            // replacing them with fresh data.
            s.SubmitToday();

            Assert.Equal("[{\"Id\":\"pre-1\",\"TradingDay\":\"2026-12-01\"", File.ReadAllText(entries));
            Assert.Equal("[{\"Id\":\"my-pre\"", File.ReadAllText(templates));
        }

        [Fact]
        public void ARequiredItemLeftEmptyKeepsTheDayUnsubmitted()
        {
            TestHost.Reset();
            var s = TestHost.Hansei();
            Answer(s, plan: " ");

            // A whitespace-only plan counts as empty. Submit returns false, names the item in
            // StatusDetail and writes nothing.
            Assert.False(s.SubmitToday());
            Assert.False(s.Vm.Today.Submitted);
            Assert.Contains(Item(s, "pre-plan").Prompt, s.Vm.Today.StatusDetail);
            Assert.Empty(new LocalStore().LoadEntries());
        }

        [Fact]
        public void ABlockingAnswerOrALowScoreSubmitsWithoutClearing()
        {
            TestHost.Reset();
            var s = TestHost.Hansei();
            Answer(s);
            Item(s, "pre-revenge").YesValue = true;
            // A blocking yes changes the status at once, before any submit.
            Assert.Equal("Blocked by your checklist", s.Vm.Today.StatusTitle);
            Item(s, "pre-revenge").NoValue = true;
            Item(s, "pre-rested").NumberValue = 2;   // (0.4 + 1) / 2 = 70: clears
            Assert.Equal(70, s.Vm.Today.ReadinessScore);
            Item(s, "pre-revenge").YesValue = true;
            Item(s, "pre-rested").NumberValue = 3;   // 3/5 and a blocking yes: 30

            // The low score still submits, but the day is not cleared.
            Assert.True(s.SubmitToday());
            Assert.Equal((true, false, 30), (s.Vm.Today.Submitted, s.Vm.Today.Cleared, s.Vm.Today.ReadinessScore));
        }

        [Fact]
        public void WithEnforcementOnTheGateCancelsEntriesButNotExitsUntilTheDayIsCleared()
        {
            TestHost.Reset();
            new LocalStore().SaveSettings(new HanseiSettings { EnforceEnabled = true });
            // An account of this test's own, so only this service's gate watches it.
            var acct = TestHost.NewAccount("SimGate");
            Account.All.Add(acct);
            var s = TestHost.Hansei();
            var es = TestHost.Instrument("ES GATE", 50);
            var nq = TestHost.Instrument("NQ GATE", 20);
            // A long NQ position, so a sell on NQ reduces it and a buy adds to it.
            acct.Positions.Add(new Position { Instrument = nq, MarketPosition = MarketPosition.Long, Quantity = 1 });
            // Adds an order and raises its update, so the gate sees it as it would a new order.
            Order Place(string id, Instrument i, OrderAction action, OrderState state = OrderState.Submitted)
            {
                var o = TestHost.AddOrder(acct, id, i, state, DateTime.Now, OrderType.Limit, action);
                acct.RaiseOrderUpdate(o);
                return o;
            }

            // Before clearing, a new ES buy is an entry and is cancelled, and the status turns to
            // Blocked.
            Assert.Equal(OrderState.Cancelled, Place("entry", es, OrderAction.Buy).OrderState);
            Assert.Equal("Blocked", s.Vm.Today.StatusTitle);
            // The NQ sell only reduces the long and stays submitted. An NQ buy adds to the long
            // and is cancelled, as is an ES buy already working.
            Assert.Equal(OrderState.Submitted, Place("exit", nq, OrderAction.Sell).OrderState);
            Assert.Equal(OrderState.Cancelled, Place("add", nq, OrderAction.Buy).OrderState);
            Assert.Equal(OrderState.Cancelled, Place("resting", es, OrderAction.Buy, OrderState.Working).OrderState);

            Answer(s);
            Assert.True(s.SubmitToday());
            // Once the day is submitted and cleared, the same kind of entry is left alone.
            Assert.Equal(OrderState.Submitted, Place("entry after", es, OrderAction.Buy).OrderState);
        }

        [Fact]
        public async Task SupportBundleZipsTheLogFilesAndReturnsTheUploadsReference()
        {
            TestHost.Reset();
            TestHost.Write(Path.Combine(TestHost.Nt8, "log", "log.20261213.00000.txt"), "Hansei started");
            TestHost.Write(Path.Combine(TestHost.Nt8, "trace", "trace.txt"), "trace line");
            // The server replies OK with a reference, which UploadLogsAsync returns.
            var server = new TestHost.Server(HttpStatusCode.OK, "{\"ok\":true,\"reference\":\"SB-1042\"}");

            Assert.Equal("SB-1042", await SupportBundle.UploadLogsAsync(TestHost.Unlicensed(server), "Hansei"));

            var (request, body) = Assert.Single(server.Requests);
            // The upload goes to a support-bundle path, with the note passed in the X-Ts-Note
            // header.
            Assert.EndsWith("/support-bundle", request.RequestUri.AbsolutePath);
            Assert.Equal("Hansei", request.Headers.GetValues("X-Ts-Note").Single());
            using var zip = new ZipArchive(new MemoryStream(body));
            // Zip entries keep their paths relative to the NinjaTrader folder, with forward
            // slashes.
            Assert.Equal(new[] { "log/log.20261213.00000.txt", "trace/trace.txt" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
            Assert.Equal("Hansei started", new StreamReader(zip.GetEntry("log/log.20261213.00000.txt").Open()).ReadToEnd());
        }
    }
}
