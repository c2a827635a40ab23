using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ObneTix.Hansei.Core;

namespace ObneTix.Hansei.AddOns
{
    /// <summary>Base observable (dedicated dialog window - plain INPC).</summary>
    public abstract class NotifyBase : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Returns false and raises nothing when the value is unchanged, so callers can chain
        /// dependent Raise calls and Changed notifications only on a real change.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            Raise(name);
            return true;
        }
        protected void Raise(string name) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    /// <summary>One checklist item on the Today form - view model over a ChecklistItem.</summary>
    public sealed class ItemVm : NotifyBase
    {
        /// <summary>
        /// Invoked after any answer edit, once Answered has been raised, so the owner can recompute
        /// totals from the new state.
        /// </summary>
        public System.Action Changed;

        /// <summary>
        /// A null answer leaves booleans and numbers null, meaning unanswered, while text and
        /// choice start as empty strings so bindings never see null.
        /// </summary>
        public ItemVm(ChecklistItem model, ItemAnswer answer = null)
        {
            Model = model;
            _bool = answer?.Bool;
            _number = answer?.Number;
            _text = answer?.Text ?? "";
            _choice = answer?.Choice ?? "";
            // A ScaleMax of zero or below still yields the single option 1; other item types keep
            // an empty list.
            if (model.Type == ItemType.Scale)
                ScaleOptions = Enumerable.Range(1, System.Math.Max(1, model.ScaleMax)).ToList();
        }

        public ChecklistItem Model { get; }
        public List<int> ScaleOptions { get; } = new List<int>();
        public string Prompt => Model.Prompt;
        public bool Required => Model.Required;
        public IReadOnlyList<string> Options => Model.Options;

        // Item-type visibility flags (bound directly; the DataTemplate chain has no converters).
        public bool IsCheckbox => Model.Type == ItemType.Checkbox;
        public bool IsAutoVerify => Model.Type == ItemType.AutoVerified;
        public bool IsCheckLike => IsCheckbox || IsAutoVerify;   // same box, green fill, different check
        public bool IsYesNo => Model.Type == ItemType.YesNo;
        public bool IsScale => Model.Type == ItemType.Scale;
        public bool IsChoice => Model.Type == ItemType.Choice;
        public bool IsText => Model.Type == ItemType.Text || Model.Type == ItemType.RequiredText;

        bool? _bool;
        /// <summary>
        /// Every write counts as an answer even when the value is unchanged, because it always
        /// raises and touches.
        /// </summary>
        public bool BoolValue { get => _bool ?? false; set { _bool = value; Raise(nameof(BoolValue)); Touch(); } }

        // Yes / No as a real radio pair (exactly one true) rather than one checkbox that
        // conveys the state only by its colour.
        public bool YesValue { get => _bool ?? false; set { if (value) { _bool = true; RaiseYesNo(); Touch(); } } }
        /// <summary>
        /// Only a true write acts, so the radio button being cleared when its partner is picked
        /// cannot wipe the answer; NoValue is false while unanswered, so neither button shows
        /// selected.
        /// </summary>
        public bool NoValue { get => _bool == false; set { if (value) { _bool = false; RaiseYesNo(); Touch(); } } }
        void RaiseYesNo() { Raise(nameof(YesValue)); Raise(nameof(NoValue)); }

        int? _number;
        /// <summary>
        /// null until the trader actually picks a value. A scale that always reads a number
        /// (even an untouched 0) means "answered" without any deliberate interaction with
        /// that item, which skips what the ritual is there for. The control shows the lower
        /// bound as its resting position instead.
        /// </summary>
        public int? NumberValue
        {
            get => _number;
            set { if (Set(ref _number, value)) { Raise(nameof(ScaleReadout)); Touch(); } }
        }

        public int ScaleMin => 1;
        /// <summary>
        /// Same floor as ScaleOptions, so the slider range and the option list agree when ScaleMax
        /// is zero or negative.
        /// </summary>
        public int ScaleMax => System.Math.Max(1, Model.ScaleMax);
        public string ScaleMinLabel => Model.ScaleMinLabel;
        public string ScaleMaxLabel => Model.ScaleMaxLabel;
        public bool HasScaleLabels => !string.IsNullOrEmpty(Model.ScaleMinLabel) || !string.IsNullOrEmpty(Model.ScaleMaxLabel);

        /// <summary>
        /// Drag-friendly double binding for the Slider. Binding the thumb to a double and
        /// rounding on write means any release, anywhere on the track, settles to the nearest
        /// whole number.
        /// </summary>
        public double ScaleValue
        {
            // An unanswered scale parks the thumb at the minimum without writing it, so Answered
            // stays false until the trader moves it.
            get => _number ?? ScaleMin;
            set
            {
                // Math.Round uses banker's rounding, so 2.5 settles on 2 and 3.5 on 4.
                var snapped = (int)System.Math.Round(value);
                // The number is set only when the whole number changes, so dragging within one
                // step raises nothing.
                if (Set(ref _number, snapped))
                {
                    Raise(nameof(ScaleReadout));
                    Touch();
                }
            }
        }

        /// <summary>
        /// A dash stands in until a value is picked, so an untouched scale never reads as 1.
        /// </summary>
        public string ScaleReadout => _number?.ToString() ?? "-";

        string _text;
        public string TextValue { get => _text; set { if (Set(ref _text, value)) Touch(); } }

        string _choice;
        public string ChoiceValue { get => _choice; set { if (Set(ref _choice, value)) Touch(); } }

        void Touch()
        {
            Raise(nameof(Answered));
            Changed?.Invoke();
        }

        /// <summary>Has this item been answered?</summary>
        public bool Answered
        {
            get
            {
                // Checkbox and auto-verified items count only when ticked; a Yes/No answered No
                // still counts. Whitespace-only text is unanswered, and an unknown type never
                // counts.
                switch (Model.Type)
                {
                    case ItemType.Checkbox:
                    case ItemType.AutoVerified:
                        return _bool == true;
                    case ItemType.YesNo:
                        return _bool != null;
                    case ItemType.Scale:
                        return _number != null;
                    case ItemType.Choice:
                        return !string.IsNullOrEmpty(_choice);
                    case ItemType.Text:
                    case ItemType.RequiredText:
                        return !string.IsNullOrWhiteSpace(_text);
                    default:
                        return false;
                }
            }
        }

        public ItemAnswer ToAnswer()
        {
            var a = new ItemAnswer { ItemId = Model.Id };
            // Only the field matching the item type is written and the rest are null, so a type
            // change in the template does not carry stale values.
            a.Bool = Model.Type == ItemType.Checkbox || Model.Type == ItemType.AutoVerified || Model.Type == ItemType.YesNo ? _bool : null;
            a.Number = Model.Type == ItemType.Scale ? _number : null;
            a.Text = IsText ? _text : null;
            a.Choice = Model.Type == ItemType.Choice ? _choice : null;
            return a;
        }
    }

    /// <summary>The checklist window's data.</summary>
    public sealed class TodayVm : NotifyBase
    {
        string _templateName = "", _tradingDay = "";
        public string TemplateName { get => _templateName; set => Set(ref _templateName, value); }
        public string TradingDay { get => _tradingDay; set => Set(ref _tradingDay, value); }

        bool _submitted;
        public bool Submitted
        {
            get => _submitted;
            // CanSubmit and SubmitLabel derive from Submitted and have no setters, so they are
            // raised here.
            set { if (Set(ref _submitted, value)) { Raise(nameof(CanSubmit)); Raise(nameof(SubmitLabel)); } }
        }
        public bool CanSubmit => !_submitted;
        public string SubmitLabel => _submitted ? "Locked in for today" : "Lock in today's plan";

        bool _readinessVisible;
        public bool ReadinessVisible { get => _readinessVisible; set => Set(ref _readinessVisible, value); }
        int _readinessScore;
        public int ReadinessScore
        {
            get => _readinessScore;
            set { if (Set(ref _readinessScore, value)) Raise(nameof(ReadinessText)); }
        }
        public string ReadinessText => $"{_readinessScore}";
        public int Threshold { get => _threshold; set => Set(ref _threshold, value); }

        bool _cleared;
        public bool Cleared
        {
            get => _cleared;
            set { if (Set(ref _cleared, value)) Raise(nameof(Blocked)); }
        }
        /// <summary>
        /// Entries read as blocked until Cleared is set; a new TodayVm starts blocked.
        /// </summary>
        public bool Blocked => !_cleared;

        string _statusTitle = "", _statusDetail = "";
        public string StatusTitle { get => _statusTitle; set => Set(ref _statusTitle, value); }
        public string StatusDetail { get => _statusDetail; set => Set(ref _statusDetail, value); }

        bool _enforceOn;
        public bool EnforceOn { get => _enforceOn; set { if (Set(ref _enforceOn, value)) Raise(nameof(EnforceChip)); } }
        public string EnforceChip =>
            _enforceOn ? "Enforced - entries blocked until cleared" : "Advisory - journal only";

        public ObservableCollection<ItemVm> Items { get; } = new ObservableCollection<ItemVm>();
        /// <summary>
        /// Default readiness threshold of 60 before any template or setting assigns one.
        /// </summary>
        private int _threshold = 60;
    }
}
