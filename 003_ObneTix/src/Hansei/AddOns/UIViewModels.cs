using System.Collections.ObjectModel;
using System.Linq;
using ObneTix.Hansei.Core;

namespace ObneTix.Hansei.AddOns
{
    /// <summary>The Fine-tune tab's data: which checklist you're editing and its items, the item
    /// library, the new-item form, settings, tags and tilt-proof.</summary>
    public sealed class FineTuneVm : NotifyBase
    {
        // ----- phase tabs (pre / post) -----
        public bool EditingPre { get => _editingPre; set { if (Set(ref _editingPre, value)) { Raise(nameof(EditingPost)); Raise(nameof(EditingPhaseLabel)); } } }
        /// <summary>
        /// Setting this to false does nothing; the pair acts as radio buttons, so only the checked
        /// side writes, and EditingPre raises the change for both.
        /// </summary>
        public bool EditingPost { get => !_editingPre; set { if (value) EditingPre = false; } }
        /// <summary>
        /// Read-only text tied to _editingPre; the EditingPre setter raises it, so it needs no
        /// setter of its own.
        /// </summary>
        public string EditingPhaseLabel => _editingPre ? "Pre-market checklist" : "Post-market review";
        private bool _editingPre = true;

        // ----- checklist library (example items and the user's own) -----
        public ObservableCollection<LibraryGroupVm> Library { get; } = new ObservableCollection<LibraryGroupVm>();
        /// <summary>
        /// Only stored here; the filtering of Library by this text happens wherever the view reads
        /// it.
        /// </summary>
        public string LibrarySearch { get => _librarySearch; set => Set(ref _librarySearch, value); }
        /// <summary>
        /// Computed from Count with no change notice of its own, so callers must call
        /// RaiseLibraryEmpty after they add or remove groups.
        /// </summary>
        public bool LibraryEmpty => Library.Count == 0;

        /// <summary>Re-evaluates <see cref="LibraryEmpty"/> — it derives from the Library
        /// collection's Count, so a binding to it is only refreshed when this is called.</summary>
        public void RaiseLibraryEmpty() => Raise(nameof(LibraryEmpty));
        private string _librarySearch = "";

        // ----- phase settings -----
        public bool ReadinessEnabled { get => _readinessEnabled; set { if (Set(ref _readinessEnabled, value)) Raise(nameof(PlainSummary)); } }
        private bool _readinessEnabled;
        /// <summary>
        /// Only stored, never clamped here; PlainSummary prints it as given, e.g. 60 reads "Until
        /// you clear 60/100".
        /// </summary>
        public int Threshold { get => _threshold; set { if (Set(ref _threshold, value)) Raise(nameof(PlainSummary)); } }
        private int _threshold = 60;
        /// <summary>How many checklist items were marked pre-market — drives the plain-English
        /// "What this does" sentence.</summary>
        public int PreItemCount { get => _preItemCount; set { if (Set(ref _preItemCount, value)) Raise(nameof(PlainSummary)); } }
        private int _preItemCount;
        /// <summary>One sentence on what the current settings actually do, shown under the editor.</summary>
        public string PlainSummary
        {
            get
            {
                // The two scope words match PerDayScope and PerSessionScope, and so the resets
                // TradeCapture.GateAnchor computes.
                var scope = _perSessionScope ? "each ET session open (Asia / London / NY)" : "each day at the 5pm ET roll";
                // With no pre items the count is left out, giving "your pre-market check" rather
                // than "your 0-step pre-market check".
                var items = _preItemCount > 0 ? _preItemCount + "-step " : "";
                var s = "Before your reset (" + scope + "), I'll have you run your " + items + "pre-market check and score your readiness out of 100. ";
                // The enforcement sentence has two forms: a score cutoff when readiness is on,
                // otherwise a cleared plan.
                if (_enforceEnabled)
                {
                    // The engine comes from the SourceHansei radio pair; any state other than
                    // Fudoshin reads as Hansei.
                    var src = SourceFudoshin ? "Fudoshin" : "Hansei";
                    s += _readinessEnabled
                        ? "Until you clear " + _threshold + "/100, I'll block your entries - enforced by " + src + ". "
                        : "I'll block your entries until you've locked in a cleared plan - enforced by " + src + ". ";
                }
                else s += "Right now I score and journal your readiness but never block an order. ";
                if (_tiltProofOn) s += "And I won't let you loosen these settings while you're tilting (turning it off later takes a 4-hour wait).";
                // Each part ends in a space so parts can be joined; the trim drops the last
                // trailing space.
                return s.TrimEnd();
            }
        }

        // ----- NEW checklist item (not tied to an existing item) -----
        public string NewPrompt { get => _newPrompt; set => Set(ref _newPrompt, value); }
        private string _newPrompt = "";
        /// <summary>
        /// The three derived flags all compare _newType against NewTypeChoices strings, so renaming
        /// a choice means changing those comparisons too.
        /// </summary>
        public string NewType { get => _newType; set { if (Set(ref _newType, value)) { Raise(nameof(NewIsScale)); Raise(nameof(NewCanScore)); Raise(nameof(NewIsYesNo)); } } }
        private string _newType = "Checkbox";
        public ObservableCollection<string> NewTypeChoices { get; } = new ObservableCollection<string>
        {
            "Checkbox", "Yes / No", "Scale (slider)", "Text", "Text (required)"
        };
        /// <summary>
        /// Exact, case-sensitive match against the "Scale (slider)" entry in NewTypeChoices.
        /// </summary>
        public bool NewIsScale => _newType == "Scale (slider)";
        public bool NewIsYesNo => _newType == "Yes / No";
        /// <summary>Scale and Yes/No items can be scored.</summary>
        public bool NewCanScore => NewIsScale || NewIsYesNo;
        public string NewScaleMinLabel { get => _newScaleMinLabel; set => Set(ref _newScaleMinLabel, value); }
        public string NewScaleMaxLabel { get => _newScaleMaxLabel; set => Set(ref _newScaleMaxLabel, value); }
        private string _newScaleMinLabel = "", _newScaleMaxLabel = "";
        public bool NewScored { get => _newScored; set => Set(ref _newScored, value); }
        public bool NewCanBlock { get => _newCanBlock; set => Set(ref _newCanBlock, value); }
        public int NewBlockCutoff { get => _newBlockCutoff; set => Set(ref _newBlockCutoff, value); }
        /// <summary>
        /// Cutoff on the scale at which a blocking scale item blocks; it starts at 2.
        /// </summary>
        private int _newBlockCutoff = 2;
        /// <summary>
        /// Yes/No radio pair: blocking on "yes" and blocking on "no" are the same flag, inverted.
        /// </summary>
        public bool NewBlockOnYes { get => _newBlockOnYes; set { if (Set(ref _newBlockOnYes, value)) Raise(nameof(NewBlockOnNo)); } }
        /// <summary>
        /// Writing false is ignored, as with the other radio pairs.
        /// </summary>
        public bool NewBlockOnNo { get => !_newBlockOnYes; set { if (value) NewBlockOnYes = false; } }
        private bool _newBlockOnYes = true;
        /// <summary>Whether a newly created item saves into the user's permanent checklist library
        /// (so it appears in any future checklist there) — distinct from scoring/gating, which only
        /// affects the checklist in view.</summary>
        public bool NewSaveToLibrary { get => _newSaveToLibrary; set => Set(ref _newSaveToLibrary, value); }
        private bool _newSaveToLibrary;
        private bool _newScored, _newCanBlock;

        // ----- enforcement -----
        public bool EnforceEnabled { get => _enforceEnabled; set { if (Set(ref _enforceEnabled, value)) { Raise(nameof(EnforceHint)); Raise(nameof(PlainSummary)); } } }
        private bool _enforceEnabled;
        public string EnforceHint => _enforceEnabled
            ? "On: entries are blocked until you've locked in a cleared pre-market plan."
            : "Off: Hansei journals and scores your readiness but never blocks an order.";

        /// <summary>Which engine blocks entries: Hansei or Fudoshin.</summary>
        public bool SourceHansei { get => _sourceHansei; set { if (Set(ref _sourceHansei, value)) { Raise(nameof(SourceFudoshin)); Raise(nameof(PlainSummary)); } } }
        /// <summary>
        /// Writing false is ignored; to choose Hansei, set SourceHansei to true.
        /// </summary>
        public bool SourceFudoshin { get => !_sourceHansei; set { if (value) SourceHansei = false; } }
        private bool _sourceHansei = true;

        // ----- Tilt-proof (locks settings while you're in a tilt) -----
        public bool TiltProofOn { get => _tiltProofOn; set { if (Set(ref _tiltProofOn, value)) { Raise(nameof(ControlsEnabled)); Raise(nameof(PlainSummary)); } } }
        /// <summary>False while Tilt-proof is on — the settings controls are locked.</summary>
        public bool ControlsEnabled => !_tiltProofOn;
        private bool _tiltProofOn;

        /// <summary>A disable has been requested and is waiting out the anti-bypass delay.</summary>
        public bool TiltProofPending { get => _tiltProofPending; set => Set(ref _tiltProofPending, value); }
        private bool _tiltProofPending;

        /// <summary>Human status line under the toggle.</summary>
        public string TiltProofStatus { get => _tiltProofStatus; set { if (Set(ref _tiltProofStatus, value)) Raise(nameof(HasTiltProofStatus)); } }
        /// <summary>
        /// The status line hides itself when the text is null or empty.
        /// </summary>
        public bool HasTiltProofStatus => !string.IsNullOrEmpty(_tiltProofStatus);
        private string _tiltProofStatus = "";

        /// <summary>Signed-in account identity (email) shown in the Tilt protection card.</summary>
        public string AccountEmail { get => _accountEmail; set => Set(ref _accountEmail, value); }
        private string _accountEmail = "";

        // ----- content editors -----
        public ObservableCollection<EditItemVm> Items { get; } = new ObservableCollection<EditItemVm>();

        // ----- trade tags (the user's own, shared by every journal line) -----
        public ObservableCollection<string> CustomTags { get; } = new ObservableCollection<string>();
        public string NewTradeTag { get => _newTradeTag; set => Set(ref _newTradeTag, value); }
        private string _newTradeTag = "";

        // ----- positive tags (the user's own highlights) -----
        public ObservableCollection<string> PositiveTags { get; } = new ObservableCollection<string>();
        public string NewPositiveTag { get => _newPositiveTag; set => Set(ref _newPositiveTag, value); }
        private string _newPositiveTag = "";

        // ----- on/off + reset scope -----
        /// <summary>Whether sim accounts are included in the journal.</summary>
        public bool IncludeSimAccounts { get => _includeSim; set => Set(ref _includeSim, value); }
        private bool _includeSim = true;
        /// <summary>Whether a trade's tags are carried over to the next trade.</summary>
        public bool CopyTagPropagation { get => _copyTagProp; set => Set(ref _copyTagProp, value); }
        private bool _copyTagProp = true;

        /// <summary>UI radio: reset each trading day — Hansei's 5pm ET prop day, whatever the chart's own bars are set to.</summary>
        public bool PerDayScope { get { return !_perSessionScope; } set { if (value) PerSessionScope = false; } }
        /// <summary>UI radio: reset by ET session open (Asia/London/NY):
        /// 18:00/03:00/09:30 ET — rather than the chart's own timeframe.</summary>
        public bool PerSessionScope { get { return _perSessionScope; } set { if (Set(ref _perSessionScope, value)) { Raise(nameof(PerDayScope)); Raise(nameof(PlainSummary)); } } }
        /// <summary>
        /// These two strings are the ones HanseiSettings.Normalize gives back, so save and load
        /// round-trip them.
        /// </summary>
        public string LockoutScope => _perSessionScope ? "Per trading session" : "Per day";
        private bool _perSessionScope;

        /// <summary>
        /// Any edit must reset this to false so that the button shows "Save changes" again.
        /// </summary>
        public bool Saved { get => _saved; set { if (Set(ref _saved, value)) Raise(nameof(SaveLabel)); } }
        public string SaveLabel => _saved ? "Saved" : "Save changes";
        private bool _saved;

        /// <summary>Tiny caption under the journal (e.g. "ObneTix Sim trap") so the window reads as coming from the platform.</summary>
        public string ChannelBadge { get => _channelBadge; set { if (Set(ref _channelBadge, value)) Raise(nameof(ShowChannelBadge)); } }
        /// <summary>
        /// An empty badge hides the caption.
        /// </summary>
        public bool ShowChannelBadge { get { return !string.IsNullOrEmpty(_channelBadge); } }
        private string _channelBadge = "";

        /// <summary>
        /// Every field takes its default from its initializer; the real values are filled in after
        /// construction.
        /// </summary>
        public FineTuneVm()
        {
        }
    }

    /// <summary>The Hansei platform view-model: header, cloud status, and the tabs.</summary>
    public sealed class HanseiVm : NotifyBase
    {
        public string Header { get => _header; set => Set(ref _header, value); }
        private string _header = "Hansei";
        /// <summary>Tiny caption under the tabs (e.g. "ObneTix Sim trap").</summary>
        public string ChannelBadge { get => _channelBadge; set { if (Set(ref _channelBadge, value)) Raise(nameof(ShowChannelBadge)); } }
        /// <summary>
        /// The caption shows only when the badge is non-empty.
        /// </summary>
        public bool ShowChannelBadge { get { return !string.IsNullOrEmpty(_channelBadge); } }
        private string _channelBadge = "";

        /// <summary>True when a valid Hansei Cloud license is bound — flips the status chip from
        /// "local only" to "cloud sync on" and hides the upgrade nudge.</summary>
        public bool CloudEnabled
        {
            get { return _cloudEnabled; }
            // CloudChip and ShowUpgrade both come from this flag, so both are raised.
            set { if (Set(ref _cloudEnabled, value)) { Raise(nameof(CloudChip)); Raise(nameof(ShowUpgrade)); } }
        }
        private bool _cloudEnabled;

        /// <summary>Short chip text: <c>Local only - free</c> or <c>Cloud sync on</c>.</summary>
        public string CloudChip => _cloudEnabled ? "Cloud sync on" : "Local only - free";

        /// <summary>Status of the cloud pipeline's newest upload: <c>Local</c> (the default),
        /// <c>Syncing</c>, <c>Synced</c> or <c>Error</c>.</summary>
        public string SyncStatus { get => _syncStatus; set { if (Set(ref _syncStatus, value)) Raise(nameof(SyncChip)); } }

        /// <summary>Chip text for <see cref="SyncStatus"/>.</summary>
        public string SyncChip
        {
            get
            {
                // Status strings are matched exactly; anything else, "Local" included, shows the
                // free/local text.
                switch (_syncStatus)
                {
                    case "Syncing": return "Cloud syncing...";
                    case "Synced":  return "Cloud sync on";
                    case "Error":   return "Cloud sync error";
                    default:        return "Local only - free";
                }
            }
        }

        /// <summary>One-line detail for the hover tooltip — failure reason, or empty for the
        /// default line stating the chip colors' meaning.</summary>
        public string SyncDetail { get => _syncDetail; set { if (Set(ref _syncDetail, value)) Raise(nameof(SyncTooltip)); } }
        private string _syncDetail = "";

        /// <summary>
        /// An empty detail falls back to the legend that explains the chip colours.
        /// </summary>
        public string SyncTooltip => string.IsNullOrEmpty(_syncDetail)
            ? "Green = synced, amber = syncing, red = sync error, grey = local only"
            : _syncDetail;
        private string _syncStatus = "Local";

        /// <summary>The configured upgrade URL.</summary>
        public string UpgradeUrl { get; set; } = "";

        /// <summary>The chip is an upgrade nudge until <see cref="CloudEnabled"/> — then it becomes the sync status.</summary>
        public bool ShowUpgrade => !_cloudEnabled;

        public TodayVm Today { get; } = new TodayVm();
        public ReviewVm Review { get; } = new ReviewVm();
        public JournalVm Journal { get; } = new JournalVm();
        /// <summary>
        /// The four tab view-models are created once and never replaced, so bindings to them stay
        /// valid.
        /// </summary>
        public FineTuneVm FineTune { get; } = new FineTuneVm();

        public HanseiVm()
        {
        }
    }
}
