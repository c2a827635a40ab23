using ObneTix.Hansei.Core;

namespace ObneTix.Hansei.AddOns
{
    /// <summary>One item in the user's own checklist library, with the phase it was saved under.</summary>
    public sealed class UserLibraryEntry
    {
        /// <summary>
        /// Serialized by name, because LocalStore adds JsonStringEnumConverter.
        /// </summary>
        public JournalPhase Phase { get; set; }
        public ChecklistItem Item { get; set; } = new ChecklistItem();
    }
}
