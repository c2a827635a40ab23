using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObneTix.Trades.Capture
{
    /// <summary>
    /// On-disk snapshot the capture addon writes for the app to import:
    /// deduplicated executions, instrument point values and exact excursions.
    /// Lives in the shared folder Documents\NinjaTrader 8\ObneTix\Shared\captures.json.
    ///
    /// MIGRATION: if the shared captures.json is absent, the legacy
    /// ObneTix\Hansei\captures.json is read once, the addon's files
    /// (sensei-executions.json / sensei-excursion.json) are merged in, and the
    /// result is saved to Shared. Legacy sources are LEFT IN PLACE (never deleted).
    /// </summary>
    public sealed class CaptureStore
    {
        /// <summary>Shared ObneTix folder.</summary>
        public static string Dir { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "NinjaTrader 8", "ObneTix", "Shared");

        /// <summary>
        /// All file names resolve inside the shared folder.
        /// </summary>
        private string FilePath(string name) => Path.Combine(Dir, name);

        public CaptureStore()
        {
            // A failure here is retried by Save, which creates the folder again before writing.
            try { Directory.CreateDirectory(Dir); } catch { }
        }

        public CaptureSnapshot Load()
        {
            try
            {
                string path = FilePath("captures.json");
                // Legacy sources are read only while the shared file is absent; once LoadLegacy
                // saves, later loads take this path.
                if (!File.Exists(path))
                    return LoadLegacy();
                var json = File.ReadAllText(path);
                // A literal null in the file yields an empty snapshot instead of null.
                return JsonSerializer.Deserialize<CaptureSnapshot>(json, Opt) ?? new CaptureSnapshot();
            }
            catch { return new CaptureSnapshot(); }
        }

        public void Save(CaptureSnapshot snap)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // Not atomic: a crash mid-write can leave a truncated file, which Load then reads
                // as an empty snapshot.
                File.WriteAllText(FilePath("captures.json"), JsonSerializer.Serialize(snap, Opt));
            }
            catch { }
        }

        // ------------------------------------------------------------- migration

        /// <summary>ObneTix folder — the old location these files lived in.</summary>
        private static string DocsRoot() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                         "NinjaTrader 8", "ObneTix");

        /// <summary>
        /// First run after the move to the Shared\ folder: seed captures.json from
        /// whatever this machine already accumulated — Hansei\captures.json PLUS the
        /// addon's sensei-executions.json (+ sensei-excursion.json MAE/MFE). Merged and
        /// deduplicated; the source files are left in place.
        /// </summary>
        private CaptureSnapshot LoadLegacy()
        {
            var snap = new CaptureSnapshot();
            // Keys are account plus execution Id, so the same Id in two accounts is kept twice.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                string legacy = Path.Combine(DocsRoot(), "Hansei", "captures.json");
                if (File.Exists(legacy))
                {
                    var old = JsonSerializer.Deserialize<CaptureSnapshot>(File.ReadAllText(legacy), Opt);
                    if (old != null)
                    {
                        foreach (var kv in old.PointValues)
                            snap.PointValues[kv.Key] = kv.Value;
                        foreach (var e in old.Executions)
                            AddExec(snap, seen, e);
                        foreach (var x in old.Excursions)
                            snap.Excursions.Add(x);
                    }
                }

                // Merge the addon's fills. Its point values only fill instruments the
                // legacy file has none for (legacy wins on conflict).
                var sensei = LoadSenseiFills(out var senseiPv);
                foreach (var kv in senseiPv)
                    if (!snap.PointValues.ContainsKey(kv.Key))
                        snap.PointValues[kv.Key] = kv.Value;
                // Addon fills come after legacy ones, so on a duplicate key the legacy execution
                // is kept.
                foreach (var e in sensei)
                    AddExec(snap, seen, e);

                // The addon's exact MAE/MFE, keyed by round trip.
                MigrateSenseiExcursions(snap);

                // Nothing is written when no source had data, so the legacy lookup repeats on the
                // next Load.
                if (snap.Executions.Count > 0 || snap.Excursions.Count > 0)
                    Save(snap);
            }
            catch { }
            return snap;
        }

        private static void AddExec(CaptureSnapshot snap, HashSet<string> seen, Execution e)
        {
            if (e == null || string.IsNullOrEmpty(e.Id)) return;
            // HashSet.Add returns false for a key already seen, so the first occurrence wins.
            if (seen.Add(e.Account + "|" + e.Id))
                snap.Executions.Add(e);
        }

        /// <summary>One record of the addon's fill log; Side is 0 for Buy.</summary>
        private sealed class SenseiRec
        {
            public string Id { get; set; } = "";
            public string Account { get; set; } = "";
            public string Instrument { get; set; } = "";
            public DateTimeOffset TimeUtc { get; set; }
            public int Side { get; set; }
            public int Quantity { get; set; }
            public decimal Price { get; set; }
            public decimal PointValue { get; set; }
        }

        private static List<Execution> LoadSenseiFills(out Dictionary<string, decimal> pointValues)
        {
            pointValues = new Dictionary<string, decimal>(StringComparer.Ordinal);
            var result = new List<Execution>();
            try
            {
                string path = Path.Combine(DocsRoot(), "sensei-executions.json");
                if (!File.Exists(path)) return result;
                var recs = JsonSerializer.Deserialize<List<SenseiRec>>(File.ReadAllText(path), Opt);
                if (recs == null) return result;
                foreach (var r in recs)
                {
                    if (r == null || string.IsNullOrEmpty(r.Id)) continue;
                    // First positive value per instrument wins; zero or negative values are
                    // ignored.
                    if (r.PointValue > 0 && !pointValues.ContainsKey(r.Instrument))
                        pointValues[r.Instrument] = r.PointValue;
                    result.Add(new Execution
                    {
                        Id = r.Id,
                        Account = r.Account,
                        Instrument = r.Instrument,
                        TimeUtc = r.TimeUtc,
                        Side = r.Side == 0 ? Side.Buy : Side.Sell, // 0 = Buy
                        Quantity = r.Quantity,
                        Price = r.Price
                    });
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// One record of the addon's excursion file. Only records with Ver 2 are
        /// imported; older ones are skipped.
        /// </summary>
        private sealed class SenseiExcur
        {
            public int Ver { get; set; }
            public double MaeUsd { get; set; }
            public double MfeUsd { get; set; }
            public DateTimeOffset ExitUtc { get; set; }
            public string Source { get; set; } = "";
        }

        /// <summary>Record version accepted on import.</summary>
        private const int SenseiExcursionVer = 2;

        /// <summary>
        /// The addon's trip signature (decimals in the current culture + UtcTicks):
        /// instrument, entry/exit UTC, prices, qty, direction.
        /// </summary>
        private static string SenseiSig(RoundTripTrade t)
        {
            // Decimals concatenate with the current culture, so on a machine whose culture differs
            // from the one that wrote the keys (for example a comma decimal separator) no key
            // matches and nothing is imported.
            return t.Instrument + "|" + t.EntryTimeUtc.UtcTicks + "|" + t.ExitTimeUtc.UtcTicks + "|"
                 + t.EntryPrice + "|" + t.ExitPrice + "|" + t.Quantity + "|" + t.Direction;
        }

        /// <summary>
        /// Import the addon's exact MAE/MFE (ver 2 records only) for every round trip
        /// in the merged set that the addon has keyed.
        /// </summary>
        private static void MigrateSenseiExcursions(CaptureSnapshot snap)
        {
            try
            {
                string path = Path.Combine(DocsRoot(), "sensei-excursion.json");
                if (!File.Exists(path)) return;
                var recs = JsonSerializer.Deserialize<Dictionary<string, SenseiExcur>>(File.ReadAllText(path), Opt);
                if (recs == null || recs.Count == 0) return;

                // Round trips are rebuilt per account so fills from different accounts never pair
                // up.
                foreach (var grp in snap.Executions.GroupBy(e => e.Account, StringComparer.Ordinal))
                {
                    var trips = TradeJoiner.Join(grp, snap.PointValues);
                    foreach (var t in trips)
                    {
                        // Version 1 and missing versions (Ver 0) are skipped.
                        if (!recs.TryGetValue(SenseiSig(t), out var r) || r == null
                            || r.Ver != SenseiExcursionVer) continue;
                        snap.Excursions.Add(new ExcursionRecordDto
                        {
                            Account = t.Account,
                            Instrument = t.Instrument,
                            OpenUtc = t.EntryTimeUtc,          // round trip span
                            CloseUtc = t.ExitTimeUtc,
                            Mae = (decimal)(-r.MaeUsd),        // flip to the app's negative-USD convention
                            Mfe = (decimal)r.MfeUsd,
                            Precise = true
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Case-insensitive names and string enums let files from different writers load with one
        /// set of options.
        /// </summary>
        private static readonly JsonSerializerOptions Opt = new JsonSerializerOptions
        {
            WriteIndented = false,
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = true,
            Converters = { new JsonStringEnumConverter() }
        };
    }
}
