/*
 * Holds the data behind the journal view: plain row objects for tiles, metrics, analytics bars and
 * calendar cells, plus a JournalVm whose observable collections and properties the view binds to.
 * The row classes raise no change notifications, so what they show changes by replacing items in
 * the collections. JournalVm pairs source properties with derived flags (Has…, No…, Show…) and
 * raises those flags from the source setter only when Set reports a real change. A change of trade
 * sort is passed out through the TradeSortChanged callback.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace ObneTix.Hansei.AddOns
{
    /// <summary>
    /// JrTileVm, JrMetricVm, JrBarVm and JrCalCellVm have plain setters without notification, so
    /// values changed after the view has read them are not picked up.
    /// </summary>
    public sealed class JrTileVm
    {
        public string Num { get; set; } = "";
        public string Label { get; set; } = "";
        public string Tone { get; set; } = "";
    }

    public sealed class JrMetricVm
    {
        public string Value { get; set; } = "";
        public string Label { get; set; } = "";
        public string Tone { get; set; } = "";
    }

    public sealed class JrBarVm
    {
        public string Label { get; set; } = "";
        public string ValueText { get; set; } = "";
        public bool Good { get; set; }
        public double Pct { get; set; }
        /// <summary>
        /// Pct is bounded to the range 4 to 100, so a bar always shows at least a sliver. Pct 0
        /// gives 4, Pct 150 gives 100, and Pct 37 stays 37.
        /// </summary>
        double Clamped => Math.Max(4, Math.Min(100, Pct));
        /// <summary>
        /// Fill and Rest are star widths for two grid columns that add up to 100, so Pct 37 gives
        /// 37* filled and 63* empty.
        /// </summary>
        public GridLength Fill => new GridLength(Clamped, GridUnitType.Star);
        /// <summary>
        /// At Clamped 100, Rest is floored to 0.0001* rather than 0, and Fill takes essentially the
        /// whole width.
        /// </summary>
        public GridLength Rest => new GridLength(Math.Max(0.0001, 100 - Clamped), GridUnitType.Star);
    }

    public sealed class JrCalCellVm
    {
        public string TradingDay { get; set; } = "";
        public string DayNumber { get; set; } = "";
        public bool InMonth { get; set; }
        public bool Clickable { get; set; }
        public bool Up { get; set; }
        public bool Down { get; set; }
        public bool ShowPnl { get; set; }
        public string PnlText { get; set; } = "";
        public bool ShowFlat { get; set; }
        public string FlatText { get; set; } = "";
        public bool JournalDot { get; set; }
        public bool BreakDot { get; set; }
        public bool ReviewDot { get; set; }
        public bool IsSelected { get; set; }
    }

    public sealed class JournalVm : NotifyBase
    {
        /// <summary>
        /// The same constant is ReviewVm's starting SelectedAccount, so both views start on this
        /// entry.
        /// </summary>
        public const string AllAccounts = "All accounts";
        string _account = AllAccounts;
        public string SelectedAccount { get => _account; set => Set(ref _account, value); }
        public ObservableCollection<string> AccountOptions { get; } = new ObservableCollection<string>();
        /// <summary>
        /// This is true only with more than one option, for example "All accounts" plus one real
        /// account. Adding to AccountOptions does not raise it, so RaiseHasAccounts must be called
        /// after the list changes.
        /// </summary>
        public bool HasAccounts => AccountOptions.Count > 1;
        public void RaiseHasAccounts() => Raise(nameof(HasAccounts));

        public ObservableCollection<JrTileVm> Tiles { get; } = new ObservableCollection<JrTileVm>();
        public ObservableCollection<JrMetricVm> Metrics { get; } = new ObservableCollection<JrMetricVm>();
        public ObservableCollection<JrBarVm> Analytics { get; } = new ObservableCollection<JrBarVm>();
        public ObservableCollection<JrCalCellVm> Calendar { get; } = new ObservableCollection<JrCalCellVm>();
        public ObservableCollection<TradeRowVm> SelectedTrades { get; } = new ObservableCollection<TradeRowVm>();
        /// <summary>
        /// The order here is the order shown. TradeSort's default "By time" matches the first
        /// entry, but the setter accepts any string.
        /// </summary>
        public ObservableCollection<string> TradeSortOptions { get; } = new ObservableCollection<string>
            { "By time", "Biggest loss first", "Biggest win first" };

        string _monthLabel = "";
        public string MonthLabel { get => _monthLabel; set => Set(ref _monthLabel, value); }

        bool _calPnl = true;
        /// <summary>
        /// CalPnl and CalMonth are one bool seen from two sides. Setting CalPnl raises CalPnl and
        /// then CalMonth. The CalMonth setter acts only on true, so setting it false is ignored and
        /// switching back goes through CalPnl = true.
        /// </summary>
        public bool CalPnl { get => _calPnl; set { if (Set(ref _calPnl, value)) Raise(nameof(CalMonth)); } }
        public bool CalMonth { get => !_calPnl; set { if (value) CalPnl = false; } }

        bool _cloudEnabled, _hasMetrics, _hasAnalytics;
        public bool CloudEnabled
        {
            get => _cloudEnabled;
            // Both derived flags read _cloudEnabled, so both are raised whenever it changes.
            set { if (Set(ref _cloudEnabled, value)) { Raise(nameof(ShowAnalytics)); Raise(nameof(ShowAnalyticsLocked)); } }
        }
        public bool HasMetrics
        {
            get => _hasMetrics;
            set { if (Set(ref _hasMetrics, value)) Raise(nameof(NoMetrics)); }
        }
        public bool NoMetrics => !_hasMetrics;
        string _metricsScope = "", _metricsEmpty = "";
        public string MetricsScope { get => _metricsScope; set => Set(ref _metricsScope, value); }
        public string MetricsEmpty { get => _metricsEmpty; set => Set(ref _metricsEmpty, value); }
        public bool HasAnalytics
        {
            get => _hasAnalytics;
            // Only ShowAnalytics reads _hasAnalytics; ShowAnalyticsLocked does not.
            set { if (Set(ref _hasAnalytics, value)) Raise(nameof(ShowAnalytics)); }
        }
        /// <summary>
        /// Cloud on with analytics shows the analytics. Cloud on without analytics shows neither
        /// the analytics nor the locked panel. Cloud off shows the locked panel whatever
        /// HasAnalytics is.
        /// </summary>
        public bool ShowAnalytics => _cloudEnabled && _hasAnalytics;
        public bool ShowAnalyticsLocked => !_cloudEnabled;

        string _tradeSort = "By time";
        /// <summary>
        /// The callback fires only on a real change, after the TradeSort notification has been
        /// raised.
        /// </summary>
        public string TradeSort { get => _tradeSort; set { if (Set(ref _tradeSort, value)) TradeSortChanged?.Invoke(); } }
        public Action TradeSortChanged;
        string _tradesHeader = "";
        public string TradesHeader { get => _tradesHeader; set => Set(ref _tradesHeader, value); }
        bool _hasTrades;
        public bool HasTrades { get => _hasTrades; set => Set(ref _hasTrades, value); }
        string _tradesEmpty = "";
        public string TradesEmpty { get => _tradesEmpty; set { if (Set(ref _tradesEmpty, value)) Raise(nameof(HasTradesEmpty)); } }
        /// <summary>
        /// Here, as with HasMore, HasDayMeta, HasOwnReview, HasNoTrade and the panel flags, an
        /// empty or null text hides the element. Each flag is raised from the setter of its text.
        /// </summary>
        public bool HasTradesEmpty => !string.IsNullOrEmpty(_tradesEmpty);
        string _moreText = "";
        public string MoreText { get => _moreText; set { if (Set(ref _moreText, value)) Raise(nameof(HasMore)); } }
        public bool HasMore => !string.IsNullOrEmpty(_moreText);

        bool _hasSelection;
        public bool HasSelection { get => _hasSelection; set => Set(ref _hasSelection, value); }
        string _selectedTitle = "", _dayMeta = "", _ownReview = "", _noTrade = "";
        public string SelectedTitle { get => _selectedTitle; set => Set(ref _selectedTitle, value); }
        public string DayMeta { get => _dayMeta; set { if (Set(ref _dayMeta, value)) Raise(nameof(HasDayMeta)); } }
        public bool HasDayMeta => !string.IsNullOrEmpty(_dayMeta);
        bool _dayMetaPositive;
        public bool DayMetaPositive { get => _dayMetaPositive; set => Set(ref _dayMetaPositive, value); }
        public string OwnReview { get => _ownReview; set { if (Set(ref _ownReview, value)) Raise(nameof(HasOwnReview)); } }
        public bool HasOwnReview => !string.IsNullOrEmpty(_ownReview);
        public string NoTradeReason { get => _noTrade; set { if (Set(ref _noTrade, value)) Raise(nameof(HasNoTrade)); } }
        public bool HasNoTrade => !string.IsNullOrEmpty(_noTrade);

        string _prePanel = "", _postPanel = "";
        public string PrePanel { get => _prePanel; set { if (Set(ref _prePanel, value)) Raise(nameof(HasPrePanel)); } }
        public bool HasPrePanel => !string.IsNullOrEmpty(_prePanel);
        public string PostPanel { get => _postPanel; set { if (Set(ref _postPanel, value)) Raise(nameof(HasPostPanel)); } }
        public bool HasPostPanel => !string.IsNullOrEmpty(_postPanel);

        bool _dayEmpty;
        public bool DayEmpty { get => _dayEmpty; set => Set(ref _dayEmpty, value); }

        bool _senseiBusy;
        public bool SenseiBusy { get => _senseiBusy; set => Set(ref _senseiBusy, value); }
        bool _hasSensei;
        public bool HasSenseiReview { get => _hasSensei; set => Set(ref _hasSensei, value); }
        /// <summary>
        /// The hint and button text start with fixed strings and the review text starts empty.
        /// SenseiBusy and HasSenseiReview have no derived properties, so each has to be set on its
        /// own.
        /// </summary>
        string _senseiText = "", _senseiHint = "Get a disciplined read on this day - what your ritual and tags say about your process.";
        string _senseiBtn = "Get Sensei's review";
        public string SenseiText { get => _senseiText; set => Set(ref _senseiText, value); }
        public string SenseiHint { get => _senseiHint; set => Set(ref _senseiHint, value); }
        public string SenseiBtnText { get => _senseiBtn; set => Set(ref _senseiBtn, value); }
    }
}
