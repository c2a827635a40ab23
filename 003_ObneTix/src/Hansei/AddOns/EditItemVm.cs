/*
 * Wraps one ChecklistItem for the template editor and writes edits straight into that model
 * object. The Prompt and Required setters raise a property change and the Changed callback only
 * when the value really differs. Remove and SaveToLibrary hand the row to callbacks that the owner
 * assigns. The static Describe turns an item type into its label and is also used for library
 * cards.
 */
using System;
using System.Linq;
using System.Windows;
using ObneTix.Hansei.Core;

namespace ObneTix.Hansei.AddOns
{
    /// <summary>One item row in the template editor - edits the model in place.</summary>
    public sealed class EditItemVm : NotifyBase
    {
        /// <summary>
        /// These are single-delegate fields set by the owner. If one is left unassigned, Remove or
        /// SaveToLibrary does nothing, because both use ?.Invoke.
        /// </summary>
        public Action<EditItemVm> RemoveRequested;
        public Action<EditItemVm> SaveToLibraryRequested;
        public Action Changed;

        public ChecklistItem Model { get; }
        public EditItemVm(ChecklistItem model) { Model = model; }

        public void SaveToLibrary() => SaveToLibraryRequested?.Invoke(this);

        public string Prompt
        {
            get => Model.Prompt;
            // Setting the same prompt again is a no-op: no notification is raised and Changed is
            // not called, so the owner sees only real edits.
            set { if (Model.Prompt != value) { Model.Prompt = value; Raise(nameof(Prompt)); Changed?.Invoke(); } }
        }

        public bool Required
        {
            get => Model.Required;
            set { if (Model.Required != value) { Model.Required = value; Raise(nameof(Required)); Changed?.Invoke(); } }
        }

        /// <summary>
        /// TypeLabel and Badges are recomputed from Model on every read, and nothing here raises
        /// them.
        /// </summary>
        public string TypeLabel => Describe(Model);

        public string Badges
        {
            get
            {
                var parts = new System.Collections.Generic.List<string>();
                if (Model.Score.Enabled) parts.Add("scored");
                // With both flags set the result is "scored - can block the day". With neither it
                // is an empty string, which HasBadges reports as false.
                if (Model.Block.IsActive) parts.Add("can block the day");
                return string.Join(" - ", parts);
            }
        }

        public bool HasBadges => Model.Score.Enabled || Model.Block.IsActive;

        public void Remove() => RemoveRequested?.Invoke(this);

        public static string Describe(ChecklistItem i)
        {
            switch (i.Type)
            {
                case ItemType.Checkbox: return "Checkbox";
                case ItemType.AutoVerified: return "Auto-verified";
                case ItemType.YesNo: return "Yes / No";
                // ScaleMax is used as stored, so ScaleMax 10 gives "Scale 1-10".
                case ItemType.Scale: return $"Scale 1-{i.ScaleMax}";
                case ItemType.Choice: return "Choice";
                case ItemType.RequiredText: return "Text (required)";
                // Text and any type value not listed above all fall back to "Text".
                default: return "Text";
            }
        }
    }
}
