/*
 * Holds the data behind the nightly recap window. TradeTagVm is a toggle that reports real changes
 * to a callback given at construction. TradeRowVm is a plain trade row that carries its tags and
 * read-only auto-tags. ReviewVm holds the header fields, checklist items, trades, account choice,
 * and save and coach state, and raises each derived label or flag when its source really changes.
 * Computed counts such as HasTrades and HasAccounts are raised only when RefreshTradeState or
 * RaiseHasAccounts is called.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using ObneTix.Hansei.Core;

namespace ObneTix.Hansei.AddOns
{
    public sealed class TradeTagVm : NotifyBase
    {
        /// <summary>
        /// This is the callback run after On really changes, such as a toggle in the view.
        /// </summary>
        readonly System.Action _changed;
        public string Name { get; }
        public bool Editable { get; }
        bool _on;
        public bool On { get => _on; set { if (Set(ref _on, value)) _changed?.Invoke(); } }
        public TradeTagVm(string name, bool on, bool editable, System.Action changed)
        {
            // The constructor writes _on directly, so the starting state fires neither
            // PropertyChanged nor the callback.
            Name = name; _on = on; Editable = editable; _changed = changed;
        }
    }

    /// <summary>
    /// One trade in the nightly recap. The auto-tags are read-only; the other tags are
    /// toggled per trade.
    /// </summary>
    public sealed class TradeRowVm
    {
        public string TradeKey { get; set; } = "";
        public string Instrument { get; set; } = "";
        public string Side { get; set; } = "";
        public int Quantity { get; set; }
        public string TimeText { get; set; } = "";
        public string EntryText { get; set; } = "";
        public string ExitText { get; set; } = "";
        public string PnlText { get; set; } = "";
        public bool PnlPositive { get; set; }
        public ObservableCollection<TradeTagVm> Tags { get; } = new ObservableCollection<TradeTagVm>();
        public ObservableCollection<string> AutoTags { get; } = new ObservableCollection<string>();
        public bool Editable { get; set; }
        /// <summary>
        /// HasAnyTag is recomputed from Tags on each read. TradeRowVm raises no notifications, so
        /// toggling a tag does not refresh this flag in the view by itself.
        /// </summary>
        public bool HasAnyTag => Tags.Any(t => t.On);
        public bool HasAutoTags => AutoTags.Count > 0;
        public string Account { get; set; } = "";
        // SIM accounts are marked on the recap row.
        public bool IsSim { get; set; }
        /// <summary>
        /// An account "A1" with IsSim set shows as "A1  SIM", with two spaces before SIM.
        /// </summary>
        public string AccountText => IsSim ? Account + "  SIM" : Account;
        /// <summary>
        /// HasAccount looks only at Account, so an empty account is hidden even when IsSim would
        /// add the SIM suffix.
        /// </summary>
        public bool HasAccount => !string.IsNullOrEmpty(Account);
        public bool IsAutomated { get; set; }
        public string StrategyText { get; set; } = "";       // strategy name
        public bool HasExcursion { get; set; }               // an MFE/MAE exists
        public string MfeText { get; set; } = "";
        public string MaeText { get; set; } = "";
    }

    /// <summary>The nightly recap window's data.</summary>
    public sealed class ReviewVm : NotifyBase
    {
        string _templateName = "", _tradingDay = "", _notes = "", _pnlText = "";
        bool _pnlPositive;
        /// <summary>
        /// This text is shown until a summary is assigned.
        /// </summary>
        string _tradeSummary = "No trades captured for today yet.";

        public string TemplateName { get => _templateName; set => Set(ref _templateName, value); }
        public string TradingDay { get => _tradingDay; set => Set(ref _tradingDay, value); }
        public string Notes { get => _notes; set => Set(ref _notes, value); }
        public string PnlText { get => _pnlText; set => Set(ref _pnlText, value); }
        public bool PnlPositive { get => _pnlPositive; set => Set(ref _pnlPositive, value); }
        public string TradeSummary { get => _tradeSummary; set => Set(ref _tradeSummary, value); }

        public ObservableCollection<ItemVm> Items { get; } = new ObservableCollection<ItemVm>();
        public ObservableCollection<TradeRowVm> Trades { get; } = new ObservableCollection<TradeRowVm>();
        /// <summary>
        /// HasTrades is recomputed from Trades.Count, but changes to the collection do not raise
        /// it; RefreshTradeState does.
        /// </summary>
        public bool HasTrades => Trades.Count > 0;

        /// <summary>Display names of the NinjaTrader accounts attached, "All accounts" first.</summary>
        public ObservableCollection<string> AccountOptions { get; } = new ObservableCollection<string>();
        /// <summary>
        /// It starts on the shared JournalVm.AllAccounts entry, the same default the journal uses.
        /// </summary>
        string _account = JournalVm.AllAccounts;
        public string SelectedAccount { get => _account; set => Set(ref _account, value); }
        public bool HasAccounts => AccountOptions.Count > 1;

        /// <summary>
        /// Raising HasAccounts is how the panel is shown when an account appears mid-session.
        /// </summary>
        public void RaiseHasAccounts() => Raise(nameof(HasAccounts));

        bool _includeSim = true;
        public bool IncludeSim { get => _includeSim; set => Set(ref _includeSim, value); }

        bool _saved;
        /// <summary>
        /// Saved raises SaveLabel only on a real change, switching the button text between "Save
        /// review" and "Saved".
        /// </summary>
        public bool Saved { get => _saved; set { if (Set(ref _saved, value)) Raise(nameof(SaveLabel)); } }
        public string SaveLabel => _saved ? "Saved" : "Save review";

        bool _coachBusy;
        /// <summary>
        /// CanCoach is always the inverse of CoachBusy and is raised with it, so the coach action
        /// is unavailable while a request is in progress.
        /// </summary>
        public bool CoachBusy { get => _coachBusy; set { if (Set(ref _coachBusy, value)) Raise(nameof(CanCoach)); } }
        public bool CanCoach => !_coachBusy;

        bool _hasCoach;
        /// <summary>
        /// HasCoach and CoachText are set separately; setting the text does not change HasCoach.
        /// </summary>
        public bool HasCoach { get => _hasCoach; set => Set(ref _hasCoach, value); }
        string _coachText = "";
        public string CoachText { get => _coachText; set => Set(ref _coachText, value); }

        /// <summary>
        /// Call this after adding or removing trades so that bindings on HasTrades read the new
        /// count.
        /// </summary>
        public void RefreshTradeState()
        {
            Raise(nameof(HasTrades));
        }
    }
}
