/*
 * Single service behind the add-on window. Start wires everything once on the UI dispatcher: it
 * loads settings and templates, starts trade capture, starts an order gate that asks
 * EntriesBlocked, tracks the license, builds the Today, Review and journal views, then runs a
 * ten-second background timer. Today is the pre-market checklist for a gate anchor, which is per
 * day or per session; answer changes rescore it through Score and Blocks. SubmitToday stores the
 * anchor's pre-market entry, whose Cleared flag lifts the gate. Tick rebuilds Today when the
 * anchor changes and then hands on to the review and tilt-proof checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using ObneTix.Hansei.Core;
using ObneTix.Licensing;

namespace ObneTix.Hansei.AddOns
{
    /// <summary>
    /// The add-on's one service: it loads settings, templates and the journal through LocalStore,
    /// captures the trading day, runs the pre-market order gate and fills the view-model the
    /// window binds.
    /// </summary>
    public sealed partial class HanseiService
    {
        /// <summary>
        /// The one shared instance, built over a new LocalStore.
        /// </summary>
        public static HanseiService Instance { get; } = new HanseiService(new LocalStore());

        private readonly LocalStore _store;
        private readonly TradeCapture _capture = new TradeCapture();
        /// <summary>
        /// Set in Start; OnUi needs it, so no callback that uses OnUi may run before Start.
        /// </summary>
        private Dispatcher _dispatcher;
        private ILicenseProvider _license;
        private HanseiSettings _settings = new HanseiSettings();
        private List<ChecklistTemplate> _templates = new List<ChecklistTemplate>();
        private ChecklistTemplate _pre, _post;
        private OrderGate _gate;
        private DispatcherTimer _timer;
        /// <summary>The lockout anchor Today was built for.</summary>
        private string _anchor = "";

        public HanseiVm Vm { get; } = new HanseiVm();

        internal HanseiService(LocalStore store)
        {
            _store = store;
        }

        /// <summary>Starts the service once; later calls do nothing.</summary>
        public void Start(Dispatcher dispatcher, ILicenseProvider license)
        {
            // _timer is assigned last, so a second call is ignored only after a first Start
            // finished. If Start throws earlier, _timer stays null and a later call runs it all
            // again.
            if (_timer != null) return;
            _dispatcher = dispatcher;
            _license = license;
            // This has to come first, because the gate, the views and the Build methods read
            // _settings, _pre and _post.
            LoadSettings();
            _capture.Start(dispatcher);
            // The gate reports its status through a callback that may arrive off the UI thread, so
            // it is marshaled with OnUi.
            _gate = new OrderGate(EntriesBlocked, (title, detail) => OnUi(() =>
            {
                Vm.Today.StatusTitle = title;
                Vm.Today.StatusDetail = detail;
            }));
            _gate.Start(dispatcher);
            // The flags are synced once now, and later license changes are marshaled to the UI
            // thread.
            SyncLicense();
            license.StateChanged += (_, _) => OnUi(SyncLicense);
            Vm.UpgradeUrl = ObneTix.Wpf.Activation.LicenseExpiredNotice.RenewUrl;
            // The Start hooks run before the Build calls; StartReview in particular captures the
            // initial summary text before BuildReview overwrites it.
            StartReview();
            StartJournal();
            StartFineTune();
            LoadFineTune();
            BuildToday();
            BuildReview();
            RefreshJournal();
            _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromSeconds(10) };
            // An exception in a tick is swallowed so the timer keeps running on later ticks.
            _timer.Tick += (_, _) => { try { Tick(); } catch { } };
            _timer.Start();
        }

        private void Tick()
        {
            // A new day or session starts a fresh checklist.
            if (TradeCapture.GateAnchor(PerSession) != _anchor)
                BuildToday();
            TickReview();
            TickTiltProof(DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// This matches the setting's literal text; any other value passes false to GateAnchor.
        /// </summary>
        private bool PerSession => _settings.LockoutScope == "Per trading session";

        /// <summary>Hansei blocks entries while it enforces and today is not cleared.</summary>
        private bool EntriesBlocked() =>
            _settings.EnforceEnabled && _settings.EnforceSource == "Hansei" && !Vm.Today.Cleared;

        private void OnUi(Action action)
        {
            // On the UI thread the action runs inline; otherwise it is queued and runs after OnUi
            // returns.
            if (_dispatcher.CheckAccess()) action();
            else _dispatcher.BeginInvoke(action);
        }

        private void SyncLicense()
        {
            // The same license flag drives both the main and the journal view-models.
            Vm.CloudEnabled = Vm.Journal.CloudEnabled = _license.Current.IsUsable;
            RefreshJournal();
        }

        /// <summary>Settings and templates: the pre and post templates the settings name, else the
        /// first of each phase.</summary>
        private void LoadSettings()
        {
            _settings = _store.LoadSettings();
            _templates = _store.LoadTemplates();
            ChecklistTemplate Pick(string id, JournalPhase phase, Func<ChecklistTemplate> starter)
            {
                // This takes the template named by id, else the first of that phase, else a
                // starter added to the loaded list.
                var t = _templates.FirstOrDefault(x => x.Id == id) ?? _templates.FirstOrDefault(x => x.Phase == phase);
                if (t == null) _templates.Add(t = starter());
                return t;
            }
            _pre = Pick(_settings.PreTemplateId, JournalPhase.PreMarket, ExampleLibrary.StarterPre);
            _post = Pick(_settings.PostTemplateId, JournalPhase.PostMarket, ExampleLibrary.StarterPost);
        }

        // ------------------------------------------------------------------ Today

        private void BuildToday()
        {
            // The anchor is recorded first, so the next Tick sees a match and does not rebuild
            // again.
            _anchor = TradeCapture.GateAnchor(PerSession);
            var today = Vm.Today;
            // Looks up this anchor's pre-market entry; null means the plan is not yet locked in
            // and nothing is cleared.
            var entry = _store.LoadEntries().FirstOrDefault(e => e.Phase == JournalPhase.PreMarket && e.GateAnchor == _anchor);
            today.TemplateName = _pre.Name;
            today.TradingDay = TradeCapture.TodayKey();
            today.Items.Clear();
            foreach (var item in _pre.Items)
                today.Items.Add(new ItemVm(item, entry?.Answers.FirstOrDefault(a => a.ItemId == item.Id)) { Changed = UpdateToday });
            today.ReadinessVisible = _pre.ReadinessEnabled;
            today.Threshold = _pre.Threshold;
            today.EnforceOn = _settings.EnforceEnabled;
            today.Submitted = entry != null;
            today.Cleared = entry?.Cleared == true;
            UpdateToday();
        }

        /// <summary>Rescores the checklist and says what holds the day.</summary>
        private void UpdateToday()
        {
            var today = Vm.Today;
            today.ReadinessScore = Score(today.Items);
            var blocker = today.Items.FirstOrDefault(Blocks);
            bool low = _pre.ReadinessEnabled && today.ReadinessScore < _pre.Threshold;
            // The checks run in order: Cleared wins, then a blocking item, then low readiness,
            // then not submitted.
            if (today.Cleared)
                Status("Cleared to trade", "Today's plan is locked in.");
            else if (blocker != null)
                Status("Blocked by your checklist", "\"" + blocker.Prompt + "\" blocks the day.");
            else if (low)
                Status("Below your readiness threshold", $"Readiness {today.ReadinessScore}/100 - you need {_pre.Threshold} to clear.");
            else if (!today.Submitted)
                Status("Not locked in yet", "Answer your checklist and lock in today's plan.");
            else
                Status("Not cleared", "Today's plan was locked in without clearing.");
        }

        private void Status(string title, string detail)
        {
            Vm.Today.StatusTitle = title;
            Vm.Today.StatusDetail = detail;
        }

        /// <summary>Readiness out of 100 over the scored items: a scale answer is worth its place
        /// on the scale, a yes/no answer full unless it blocks, an unanswered item nothing.</summary>
        private static int Score(IEnumerable<ItemVm> items)
        {
            // Only scale and yes/no items with scoring enabled count; with none of them the score
            // is 0.
            var scored = items.Where(i => i.Model.Score.Enabled && (i.IsScale || i.IsYesNo)).ToList();
            if (scored.Count == 0) return 0;
            double sum = scored.Where(i => i.Answered)
                .Sum(i => i.IsScale ? (double)i.NumberValue.Value / i.ScaleMax : Blocks(i) ? 0 : 1);
            return (int)Math.Round(100 * sum / scored.Count);
        }

        /// <summary>A scale answer at or below its cutoff, or a yes/no answer that is its blocking answer.</summary>
        private static bool Blocks(ItemVm i)
        {
            if (!i.Answered) return false;
            var block = i.Model.Block;
            // The cutoff is inclusive: with cutoff 2, any answer of 2 or less blocks. An item with
            // no cutoff never blocks.
            if (i.IsScale) return block.Cutoff is int cutoff && i.NumberValue <= cutoff;
            // A yes/no item blocks only when its answer equals BlockingAnswer; an item with no
            // blocking answer never blocks.
            return i.IsYesNo && block.BlockingAnswer is bool answer && i.YesValue == answer;
        }

        /// <summary>"Lock in today's plan": saves this anchor's pre-market entry, unless a required
        /// item is unanswered.</summary>
        public bool SubmitToday()
        {
            var today = Vm.Today;
            // RequiredText items count as required even without the Required flag.
            var missing = today.Items.FirstOrDefault(i => (i.Required || i.Model.Type == ItemType.RequiredText) && !i.Answered);
            if (missing != null)
            {
                Status("Not locked in", "\"" + missing.Prompt + "\" is required - answer it first.");
                return false;
            }
            int score = Score(today.Items);
            // Cleared needs no blocking item and, when readiness is enabled, a score at least
            // equal to the threshold; a score equal to it clears.
            bool cleared = !today.Items.Any(Blocks) && (!_pre.ReadinessEnabled || score >= _pre.Threshold);
            // The id is "pre-" plus the anchor, so locking in again within the same anchor
            // overwrites the earlier entry.
            _store.UpsertEntry(new JournalEntry
            {
                Id = "pre-" + _anchor,
                TradingDay = today.TradingDay,
                Phase = JournalPhase.PreMarket,
                GateAnchor = _anchor,
                Answers = today.Items.Select(i => i.ToAnswer()).ToList(),
                ReadinessScore = score,
                Cleared = cleared
            });
            // Submitted is set even when the day is not cleared, so UpdateToday then shows "Not
            // cleared".
            today.Submitted = true;
            today.Cleared = cleared;
            UpdateToday();
            RefreshJournal();
            return true;
        }
    }
}
