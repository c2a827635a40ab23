/*
 * Drives the Fine-tune tab's editing of the pre- and post-market checklists, the item library,
 * tags, gate settings and tilt-proof. LoadFineTune makes working copies of the current templates
 * and pushes the settings into the view model. Edits then change only those copies, the library
 * list and the view model, and each edit clears Saved. StartFineTune's property handler redraws
 * lists, routes the tilt-proof toggle and copies readiness fields into the pre-market copy.
 * SaveFineTune writes everything, makes the copies current and reloads, so a fresh set of copies
 * backs the next edits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using ObneTix.Hansei.Core;

namespace ObneTix.Hansei.AddOns
{
    /// <summary>The Fine-tune tab: both checklists, the item library, tags, enforcement and tilt-proof.
    /// Edits work on copies until they are saved.</summary>
    public sealed partial class HanseiService
    {
        /// <summary>How long a requested tilt-proof disable waits.</summary>
        private static readonly TimeSpan TiltProofDelay = TimeSpan.FromHours(4);

        /// <summary>
        /// Working copies of the pre- and post-market templates; _pre and _post stay unchanged
        /// until SaveFineTune.
        /// </summary>
        private ChecklistTemplate _editPre, _editPost;
        private List<UserLibraryEntry> _library = new List<UserLibraryEntry>();
        /// <summary>
        /// True while the code itself writes view-model properties, so the property handler ignores
        /// those writes instead of treating them as user edits.
        /// </summary>
        private bool _loadingFineTune;

        /// <summary>
        /// Properties whose change marks the tab unsaved. Their values are read from the view model
        /// again at save.
        /// </summary>
        private static readonly string[] SettingEdits =
        {
            nameof(FineTuneVm.EnforceEnabled), nameof(FineTuneVm.SourceHansei), nameof(FineTuneVm.IncludeSimAccounts),
            nameof(FineTuneVm.CopyTagPropagation), nameof(FineTuneVm.PerSessionScope), nameof(FineTuneVm.AccountEmail),
            nameof(FineTuneVm.ReadinessEnabled), nameof(FineTuneVm.Threshold)
        };

        /// <summary>
        /// The working copy and phase follow EditingPre at each call, so callers always see the
        /// phase now shown.
        /// </summary>
        private ChecklistTemplate Edited => Vm.FineTune.EditingPre ? _editPre : _editPost;
        private JournalPhase EditedPhase => Vm.FineTune.EditingPre ? JournalPhase.PreMarket : JournalPhase.PostMarket;

        /// <summary>
        /// Deep copy by a JSON round trip, so edits to the copy never reach the original. Only what
        /// the serializer writes survives the copy.
        /// </summary>
        private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value));

        private void StartFineTune()
        {
            var ft = Vm.FineTune;
            ft.PropertyChanged += (_, e) =>
            {
                if (_loadingFineTune) return;
                // Switching phase redraws both the item rows and the library, because library
                // examples are per phase.
                if (e.PropertyName == nameof(FineTuneVm.EditingPre)) { FillItems(); FillLibrary(); }
                else if (e.PropertyName == nameof(FineTuneVm.LibrarySearch)) FillLibrary();
                else if (e.PropertyName == nameof(FineTuneVm.TiltProofOn)) TiltProofToggled();
                else if (SettingEdits.Contains(e.PropertyName))
                {
                    // Readiness and threshold live on the pre-market template, so any of these
                    // setting edits copies them into its working copy. The other settings wait in
                    // the view model until save.
                    _editPre.ReadinessEnabled = ft.ReadinessEnabled;
                    _editPre.Threshold = ft.Threshold;
                    ft.Saved = false;
                }
            };
        }

        private void LoadFineTune()
        {
            var ft = Vm.FineTune;
            _loadingFineTune = true;
            try
            {
                // Copies are taken so that unsaved edits never touch the live templates; reloading
                // throws those edits away.
                _editPre = Copy(_pre);
                _editPost = Copy(_post);
                _library = _store.LoadLibrary();
                ft.ReadinessEnabled = _editPre.ReadinessEnabled;
                ft.Threshold = _editPre.Threshold;
                ft.EnforceEnabled = _settings.EnforceEnabled;
                // The source counts as Hansei for any stored value other than exactly Fudoshin.
                ft.SourceHansei = _settings.EnforceSource != "Fudoshin";
                ft.IncludeSimAccounts = _settings.IncludeSimAccounts;
                ft.CopyTagPropagation = _settings.CopyTagPropagation;
                ft.PerSessionScope = PerSession;
                ft.AccountEmail = _settings.AccountEmail;
                Refill(ft.CustomTags, _store.LoadCustomTags());
                Refill(ft.PositiveTags, _store.LoadPositiveTags());
                ShowTiltProof();
                FillItems();
                FillLibrary();
                // Set last, while the guard is still up, so loading itself never shows the tab as
                // unsaved.
                ft.Saved = true;
            }
            finally { _loadingFineTune = false; }
        }

        private static void Refill(ObservableCollection<string> target, IEnumerable<string> values)
        {
            target.Clear();
            foreach (var v in values) target.Add(v);
        }

        private void Edit() => Vm.FineTune.Saved = false;

        private void FillItems()
        {
            var ft = Vm.FineTune;
            ft.Items.Clear();
            foreach (var item in Edited.Items) ft.Items.Add(EditRow(item));
            // The count always comes from the pre-market copy, whichever phase is shown.
            ft.PreItemCount = _editPre.Items.Count;
        }

        private EditItemVm EditRow(ChecklistItem item)
        {
            // Phase and template are captured now. After EditingPre changes, a row still removes
            // from, and saves to the library for, the checklist it was built for.
            var phase = EditedPhase;
            var template = Edited;
            return new EditItemVm(item)
            {
                Changed = Edit,
                RemoveRequested = row =>
                {
                    template.Items.Remove(row.Model);
                    Vm.FineTune.Items.Remove(row);
                    Vm.FineTune.PreItemCount = _editPre.Items.Count;
                    Edit();
                },
                SaveToLibraryRequested = row => AddToLibrary(phase, row.Model)
            };
        }

        private void AddToLibrary(JournalPhase phase, ChecklistItem item)
        {
            // The library keeps its own copy, so later edits to the checklist item don't change
            // the saved entry.
            _library.Add(new UserLibraryEntry { Phase = phase, Item = Copy(item) });
            FillLibrary();
            Edit();
        }

        /// <summary>The edited phase's example items by category, then the user's own, filtered by the search.</summary>
        private void FillLibrary()
        {
            var ft = Vm.FineTune;
            // An empty search matches every prompt, since IndexOf of an empty string returns 0.
            var search = (ft.LibrarySearch ?? "").Trim();
            var own = _library.Where(e => e.Phase == EditedPhase)
                              .Select(e => new ExampleItem { Category = "My library", Prototype = e.Item });
            ft.Library.Clear();
            // Groups keep first-seen order, so the phase's example categories come before My
            // library.
            foreach (var group in ExampleLibrary.Examples(EditedPhase).Concat(own)
                         .Where(x => x.Prototype.Prompt.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                         .GroupBy(x => x.Category))
            {
                var vm = new LibraryGroupVm { Category = group.Key };
                foreach (var x in group) vm.Items.Add(new LibraryItemVm(x));
                ft.Library.Add(vm);
            }
            ft.RaiseLibraryEmpty();
        }

        /// <summary>Puts a copy of the card's item, with a new id, in the edited checklist.</summary>
        public void AddFromLibrary(LibraryItemVm card)
        {
            var item = Copy(card.Example.Prototype);
            // A fresh 32-digit hex id keeps the added item distinct from its prototype and from
            // earlier copies of it.
            item.Id = Guid.NewGuid().ToString("N");
            AppendItem(item);
        }

        private void AppendItem(ChecklistItem item)
        {
            Edited.Items.Add(item);
            Vm.FineTune.Items.Add(EditRow(item));
            Vm.FineTune.PreItemCount = _editPre.Items.Count;
            Edit();
        }

        /// <summary>Adds the new-item form's item to the edited checklist (and the library when asked)
        /// and clears the form; a blank prompt adds nothing.</summary>
        public bool AddNewItem()
        {
            var ft = Vm.FineTune;
            if (string.IsNullOrWhiteSpace(ft.NewPrompt)) return false;
            // Scale wins over yes/no, which wins over the two text choices; anything else becomes
            // a checkbox. Only required text sets Required.
            var type = ft.NewIsScale ? ItemType.Scale : ft.NewIsYesNo ? ItemType.YesNo
                     : ft.NewType == "Text" ? ItemType.Text : ft.NewType == "Text (required)" ? ItemType.RequiredText
                     : ItemType.Checkbox;
            var item = new ChecklistItem { Prompt = ft.NewPrompt.Trim(), Type = type, Required = type == ItemType.RequiredText };
            if (ft.NewIsScale)
            {
                item.ScaleMinLabel = ft.NewScaleMinLabel ?? "";
                item.ScaleMaxLabel = ft.NewScaleMaxLabel ?? "";
            }
            // Scoring needs the option to be both available and ticked. A block cutoff applies
            // only to scale items, and a blocking answer only to yes/no items.
            item.Score.Enabled = ft.NewCanScore && ft.NewScored;
            if (ft.NewCanBlock && ft.NewIsScale) item.Block.Cutoff = ft.NewBlockCutoff;
            if (ft.NewCanBlock && ft.NewIsYesNo) item.Block.BlockingAnswer = ft.NewBlockOnYes;
            AppendItem(item);
            // The checklist and the library each hold their own object, because AddToLibrary
            // stores a copy.
            if (ft.NewSaveToLibrary) AddToLibrary(EditedPhase, item);
            ft.NewPrompt = ft.NewScaleMinLabel = ft.NewScaleMaxLabel = "";
            ft.NewType = "Checkbox";
            ft.NewScored = ft.NewCanBlock = ft.NewSaveToLibrary = false;
            return true;
        }

        public void AddTradeTag() => AddTag(Vm.FineTune.CustomTags, Vm.FineTune.NewTradeTag, () => Vm.FineTune.NewTradeTag = "");

        public void AddPositiveTag() => AddTag(Vm.FineTune.PositiveTags, Vm.FineTune.NewPositiveTag, () => Vm.FineTune.NewPositiveTag = "");

        /// <summary>Adds a trimmed tag that is neither blank nor already there.</summary>
        private void AddTag(ObservableCollection<string> tags, string tag, Action clear)
        {
            tag = (tag ?? "").Trim();
            // Duplicates are checked case-insensitively, so Breakout is refused when breakout
            // exists. On a refusal the input box keeps its text.
            if (tag.Length == 0 || tags.Any(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase))) return;
            tags.Add(tag);
            clear();
            Edit();
        }

        public void RemoveTag(ObservableCollection<string> tags, string tag)
        {
            if (tags.Remove(tag)) Edit();
        }

        // ------------------------------------------------------------------ tilt-proof

        /// <summary>On takes effect at once; off is only asked for, and lifts four hours later.</summary>
        private void TiltProofToggled()
        {
            var ft = Vm.FineTune;
            // Turning tilt-proof on clears any pending disable at once. Turning it off while on
            // only records the request time, and only when none is recorded, so toggling again
            // can't push the lift time later. ShowTiltProof then sets the checkbox back on.
            if (ft.TiltProofOn && !_settings.TiltProof)
            {
                _settings.TiltProof = true;
                _settings.TiltProofDisableAtUtc = null;
            }
            else if (!ft.TiltProofOn && _settings.TiltProof)
            {
                if (string.IsNullOrEmpty(_settings.TiltProofDisableAtUtc))
                    _settings.TiltProofDisableAtUtc = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            }
            else return;
            _store.SaveSettings(_settings);
            ShowTiltProof();
        }

        /// <summary>When a requested disable lifts, or null when none is asked for.</summary>
        private DateTimeOffset? TiltProofLiftsAt() =>
            _settings.TiltProof && DateTimeOffset.TryParse(_settings.TiltProofDisableAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var asked)
                ? asked + TiltProofDelay : (DateTimeOffset?)null;

        private void ShowTiltProof()
        {
            var ft = Vm.FineTune;
            var lifts = TiltProofLiftsAt();
            // The previous guard value is restored rather than cleared, so a call from inside
            // LoadFineTune keeps the guard up. Setting TiltProofOn here must not re-enter
            // TiltProofToggled.
            bool loading = _loadingFineTune;
            _loadingFineTune = true;
            try
            {
                ft.TiltProofOn = _settings.TiltProof;
                ft.TiltProofPending = lifts != null;
                ft.TiltProofStatus = lifts is DateTimeOffset at
                    ? $"Tilt-proof lifts at {at.ToLocalTime():ddd HH:mm} - four hours after you asked."
                    : _settings.TiltProof ? "Tilt-proof is on: your gate settings can't be loosened." : "";
            }
            finally { _loadingFineTune = loading; }
        }

        /// <summary>The service's timer turns tilt-proof off once its disable has waited long enough.</summary>
        internal void TickTiltProof(DateTimeOffset now)
        {
            // A null lift time never compares as less-or-equal, so with no pending request this
            // returns without saving.
            if (!(TiltProofLiftsAt() <= now)) return;
            _settings.TiltProof = false;
            _settings.TiltProofDisableAtUtc = null;
            _store.SaveSettings(_settings);
            ShowTiltProof();
        }

        // ------------------------------------------------------------------ save

        /// <summary>Writes settings, both checklists, the tags and the library; while tilt-proof is on
        /// the gate keeps at least its saved strength.</summary>
        public void SaveFineTune()
        {
            var ft = Vm.FineTune;
            var old = _settings;
            // The tilt-proof fields are carried over from the stored settings, so saving the tab
            // never changes them; only the toggle and the timer do.
            var s = new HanseiSettings
            {
                EnforceEnabled = ft.EnforceEnabled,
                EnforceSource = ft.SourceHansei ? "Hansei" : "Fudoshin",
                IncludeSimAccounts = ft.IncludeSimAccounts,
                CopyTagPropagation = ft.CopyTagPropagation,
                LockoutScope = ft.LockoutScope,
                AccountEmail = ft.AccountEmail ?? "",
                PreTemplateId = _editPre.Id,
                PostTemplateId = _editPost.Id,
                TiltProof = old.TiltProof,
                TiltProofDisableAtUtc = old.TiltProofDisableAtUtc
            };
            // While tilt-proof is on the gate can only tighten: enforcement and readiness can't be
            // switched off, and the source and lockout scope stay as saved. The threshold can't
            // fall either, so an edit from 70 to 50 saves 70.
            if (old.TiltProof)
            {
                s.EnforceEnabled |= old.EnforceEnabled;
                s.EnforceSource = old.EnforceSource;
                s.LockoutScope = old.LockoutScope;
                _editPre.ReadinessEnabled |= _pre.ReadinessEnabled;
                _editPre.Threshold = Math.Max(_editPre.Threshold, _pre.Threshold);
            }
            _settings = s.Normalize();
            foreach (var edited in new[] { _editPre, _editPost })
            {
                // A template is replaced where its id already exists and appended otherwise.
                int at = _templates.FindIndex(t => t.Id == edited.Id);
                if (at >= 0) _templates[at] = edited;
                else _templates.Add(edited);
            }
            _pre = _editPre;
            _post = _editPost;
            _store.SaveSettings(_settings);
            _store.SaveTemplates(_templates);
            _store.SaveCustomTags(ft.CustomTags.ToList());
            _store.SavePositiveTags(ft.PositiveTags.ToList());
            _store.SaveLibrary(_library);
            // Reloading makes new copies of the just-saved templates, so further edits don't alter
            // them, and refreshes the view model. The other tabs are then rebuilt from the new
            // settings and templates.
            LoadFineTune();
            BuildToday();
            BuildReview();
            RefreshJournal();
        }
    }
}
