using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObneTix.Hansei.Core;

namespace ObneTix.Hansei.AddOns
{
    /// <summary>Captured executions plus the point values needed to price them.</summary>
    public sealed class CaptureSnapshot
    {
        /// <summary>
        /// Both lists start empty, never null, though JSON with an explicit null can still set them
        /// to null.
        /// </summary>
        public List<ObneTix.Trades.Execution> Executions { get; set; } = new List<ObneTix.Trades.Execution>();
        public Dictionary<string, decimal> PointValues { get; set; } = new Dictionary<string, decimal>();
    }

    /// <summary>
    /// Local JSON persistence for Hansei: settings, library, tags, captures, templates and
    /// journal entries, one file each under the user's NinjaTrader 8 documents folder.
    /// Read and write failures are swallowed so a bad file never breaks the journal.
    /// </summary>
    public sealed class LocalStore
    {
        /// <summary>
        /// One folder per user under Documents; it is created on first use.
        /// </summary>
        public static string Dir { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NinjaTrader 8", "ObneTix", "Hansei");

        /// <summary>
        /// Files are read loosely (any case, trailing commas) and enums are written as names so
        /// that they stay readable by hand.
        /// </summary>
        private static readonly JsonSerializerOptions Opt = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public LocalStore()
        {
            // Also made again before each write, in case the folder is deleted while the add-on
            // runs.
            Directory.CreateDirectory(Dir);
        }

        private string FilePath(string name) => Path.Combine(Dir, name);

        /// <summary>
        /// Normalize runs on every load, defaults included, so scope and source are always
        /// canonical.
        /// </summary>
        public HanseiSettings LoadSettings() => (Read<HanseiSettings>("settings.json") ?? new HanseiSettings()).Normalize();
        public void SaveSettings(HanseiSettings s) => Write("settings.json", s);

        public List<UserLibraryEntry> LoadLibrary() => Read<List<UserLibraryEntry>>("library.json") ?? new List<UserLibraryEntry>();
        public void SaveLibrary(List<UserLibraryEntry> lib) => Write("library.json", lib);

        public List<string> LoadCustomTags() => Read<List<string>>("trade-tags.json") ?? new List<string>();
        public void SaveCustomTags(List<string> tags) => Write("trade-tags.json", tags);

        public List<string> LoadPositiveTags() => Read<List<string>>("positive-tags.json") ?? new List<string>();
        public void SavePositiveTags(List<string> tags) => Write("positive-tags.json", tags);

        public CaptureSnapshot LoadCapture() => Read<CaptureSnapshot>("captures.json") ?? new CaptureSnapshot();
        public void SaveCapture(CaptureSnapshot snap) => Write("captures.json", snap);

        /// <summary>The saved checklist templates; seeds and saves the starter pre/post pair when none exist.</summary>
        public List<ChecklistTemplate> LoadTemplates()
        {
            var templates = Read<List<ChecklistTemplate>>("templates.json");
            // An empty list is treated as missing, so the user can never end up with zero
            // templates.
            if (templates == null || templates.Count == 0)
            {
                bool unreadable = templates == null && File.Exists(FilePath("templates.json"));
                templates = new List<ChecklistTemplate> { ExampleLibrary.StarterPre(), ExampleLibrary.StarterPost() };
                // The starters are saved at once, so the files keep the same ids on the next load;
                // a templates.json that exists but cannot be read is left for a later load.
                if (!unreadable)
                    SaveTemplates(templates);
            }
            return templates;
        }
        public void SaveTemplates(List<ChecklistTemplate> t) => Write("templates.json", t);

        public List<JournalEntry> LoadEntries() => Read<List<JournalEntry>>("entries.json") ?? new List<JournalEntry>();

        /// <summary>Replaces any entry with the same id, stamping its update time.</summary>
        public void UpsertEntry(JournalEntry e)
        {
            var entries = Read<List<JournalEntry>>("entries.json");
            // An entries.json that exists but cannot be read is not rewritten with this entry
            // alone; as with a failed write, the entry is then not on disk.
            if (entries == null && File.Exists(FilePath("entries.json")))
                return;
            entries = entries ?? new List<JournalEntry>();
            // Remove-then-add keeps ids unique and moves the updated entry to the end of the list.
            entries.RemoveAll(x => x.Id == e.Id);
            // Stamped here, so callers do not need to set UpdatedAt.
            e.UpdatedAt = DateTimeOffset.UtcNow;
            entries.Add(e);
            Write("entries.json", entries);
        }

        /// <summary>
        /// Returns the first match, or null when that day and phase have no entry.
        /// </summary>
        public JournalEntry EntryFor(string tradingDay, JournalPhase phase)
        {
            return LoadEntries().FirstOrDefault(e => e.TradingDay == tradingDay && e.Phase == phase);
        }

        public void RemoveEntry(string id)
        {
            var entries = LoadEntries();
            // The file is rewritten only when something was removed.
            if (entries.RemoveAll(x => x.Id == id) > 0)
                Write("entries.json", entries);
        }

        private T Read<T>(string name) where T : class
        {
            try
            {
                var path = FilePath(name);
                if (!File.Exists(path)) return null;
                // A missing file, bad JSON or IO error all become null, and callers put defaults
                // in its place.
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Opt);
            }
            catch
            {
                return null;
            }
        }

        private void Write<T>(string name, T value)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // A failed write is dropped silently; the data in memory is then not on disk.
                File.WriteAllText(FilePath(name), JsonSerializer.Serialize(value, Opt));
            }
            catch
            {
            }
        }
    }
}
