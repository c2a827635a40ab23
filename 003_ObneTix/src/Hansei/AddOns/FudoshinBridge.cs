using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace ObneTix.Hansei.AddOns
{
    /// <summary>
    /// Read-only bridge from Hansei into Risk Guardian, for the enforcement review.
    /// Risk Guardian still owns enforcement; this only reads the JSON it writes
    /// and a live view it already exposes.
    ///
    /// Deliberate no-compile-dependency: Risk Guardian does not reference this
    /// package, and it ships separately and may not be installed. So everything
    /// here is duck-typed, and any failure degrades quietly to empty results
    /// rather than throwing. A missing Risk Guardian must not look like a broken Hansei.
    /// </summary>
    public static class FudoshinBridge
    {
        private const string EventsFile = "events.json";

        /// <summary>True when Risk Guardian is installed - the events file exists, or its live view is reachable.</summary>
        public static bool Present()
        {
            // A file-system error here falls through to the live check instead of failing, so a
            // locked Documents folder still lets a running Risk Guardian count as present.
            try { if (File.Exists(EventsPath())) return true; } catch { }
            try { return ResolveGuardVm() != null; } catch { return false; }
        }

        /// <summary>
        /// One day's enforcement picture. LockedOut is true when a recorded lock
        /// event exists for the day, or when one of today's live rows is locked.
        /// </summary>
        public sealed class EnforcementDay
        {
            /// <summary>
            /// Holds the key from TradeCapture.PropDay, compared as a string against a yyyy-MM-dd
            /// cutoff, so ordinal order must match date order.
            /// </summary>
            public string TradingDay { get; set; } = "";
            public List<EnfEvent> Events { get; set; } = new List<EnfEvent>();
            /// <summary>Current per-account state from Risk Guardian's live rows.</summary>
            public List<AcctSnap> Accounts { get; set; } = new List<AcctSnap>();
            public bool LockedOut { get; set; }
        }

        public sealed class EnfEvent
        {
            public string Time { get; set; } = "";        // HH:mm, ET
            public string Account { get; set; } = "";
            public string Action { get; set; } = "";       // Lock / Unlock / Hedge / Breach / ...
            public string Reason { get; set; } = "";
        }

        public sealed class AcctSnap
        {
            public string Account { get; set; } = "";
            public decimal? Limit { get; set; }
            public decimal? Room { get; set; }
            public bool Locked { get; set; }
            public string Status { get; set; } = "";
        }

        /// <summary>
        /// Enforcement by prop day, newest first. WARN is excluded - it is
        /// preventive, not enforcement, and it is high volume, so counting it
        /// would bury the signal the review exists to show.
        /// </summary>
        public static List<EnforcementDay> Collect(int days = 120, int maxEventsPerDay = 30)
        {
            // Ordinal keys, because day keys are compared and sorted ordinally further down as
            // well.
            var byDay = new Dictionary<string, EnforcementDay>(StringComparer.Ordinal);
            try
            {
                foreach (var (utc, account, action, reason) in ReadEvents())
                {
                    // Events with an empty action are dropped together with Warn, so a row missing
                    // its Action field never shows up in the review.
                    if (string.IsNullOrEmpty(action)
                        || action.Equals("Warn", StringComparison.OrdinalIgnoreCase)) continue;
                    // An empty key means the instant could not be mapped to a prop day, so the
                    // event is skipped and no day is created for it.
                    var key = TradeCapture.PropDay(utc);
                    if (key.Length == 0) continue;
                    if (!byDay.TryGetValue(key, out var d)) { d = new EnforcementDay { TradingDay = key }; byDay[key] = d; }
                    // The cap limits only the listed rows. Events past the limit still set
                    // LockedOut below, so a busy day keeps its lock flag.
                    if (d.Events.Count < maxEventsPerDay)
                        d.Events.Add(new EnfEvent { Time = ToEt(utc), Account = account, Action = action, Reason = reason });
                    // Matches "Lock" and "Locked" but not "Unlock", which also contains "lock". A
                    // day with any lock stays LockedOut even after a later unlock.
                    if (action.IndexOf("lock", StringComparison.OrdinalIgnoreCase) >= 0
                        && action.IndexOf("unlock", StringComparison.OrdinalIgnoreCase) < 0)
                        d.LockedOut = true;
                }
            }
            catch { } // unreadable / half-written file: degrade to empty, never throw

            // Live overlay on today from Risk Guardian's own view of its rows.
            try
            {
                var today = TradeCapture.TodayKey();
                var snaps = LiveSnapshot();
                if (snaps.Count > 0)
                {
                    // Live rows can create today's entry when the events file has nothing for
                    // today, so a lock with no recorded event still appears.
                    if (!byDay.TryGetValue(today, out var d)) { d = new EnforcementDay { TradingDay = today }; byDay[today] = d; }
                    d.Accounts = snaps;
                    if (snaps.Any(s => s.Locked)) d.LockedOut = true;
                }
            }
            catch { }

            // The cutoff is a UTC calendar date, while day keys come from PropDay, so a day on the
            // boundary can fall either side. For example, days=120 run on 2024-05-10 UTC gives a
            // cutoff of "2024-01-11".
            var cutoff = DateTime.UtcNow.AddDays(-days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return byDay.Values.Where(e => String.CompareOrdinal(e.TradingDay, cutoff) >= 0)
                        .OrderByDescending(e => e.TradingDay, StringComparer.Ordinal)
                        .ToList();
        }

        // ---- events.json (duck-typed, schema-drift safe) ----

        /// <summary>Risk Guardian's Documents\NinjaTrader 8\RiskGuardian\events.json.</summary>
        private static string EventsPath()
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                            "NinjaTrader 8", "RiskGuardian", EventsFile);

        private static IEnumerable<(DateTimeOffset utc, string account, string action, string reason)> ReadEvents()
        {
            var path = EventsPath();
            // This is an iterator, so every check runs lazily during the caller's foreach. Because
            // of that, the caller's try/catch is what guards it.
            if (!File.Exists(path)) yield break;

            string text;
            try { text = File.ReadAllText(path); } catch { yield break; }

            JsonDocument doc;
            // Parsing is done once, up front and outside the loop, because a yield return cannot
            // sit inside a try that has a catch.
            try { doc = JsonDocument.Parse(text); } catch { yield break; }   // torn read while RG writes: skip
            using (doc)
            {
                if (!doc.RootElement.TryGetProperty("Events", out var arr)
                    || arr.ValueKind != JsonValueKind.Array) yield break;
                foreach (var o in arr.EnumerateArray())
                {
                    // A timestamp with no offset is taken as UTC. Rows with a missing or
                    // unparseable TimeUtc are skipped one by one, not the whole file.
                    if (!DateTimeOffset.TryParse(JStr(o, "TimeUtc"), null,
                            DateTimeStyles.AssumeUniversal, out var utc)) continue;
                    yield return (utc, JStr(o, "Account"), JStr(o, "Action"), JStr(o, "Reason"));
                }
            }
        }

        private static string JStr(JsonElement o, string name)
        {
            if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(name, out var v)
                || v.ValueKind == JsonValueKind.Null) return "";
            // Numbers and booleans come back as their raw JSON text, so a field that changes type
            // still reads as a string.
            return v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : v.ToString();
        }

        // ---- live row view (Risk Guardian's AccountStatusViewModel rows) ----

        /// <summary>
        /// Snapshot of the GuardService's current rows, managed accounts only.
        /// Property names are Risk Guardian internals; if they ever drift,
        /// GetProp returns null and the fields stay at neutral defaults rather
        /// than throwing.
        /// </summary>
        private static List<AcctSnap> LiveSnapshot()
        {
            var list = new List<AcctSnap>();
            var rows = GetProp(ResolveGuardVm(), "Rows") as IEnumerable;
            if (rows == null) return list;
            // Snapshot the collection first: the GuardService rebuilds Rows on
            // its own thread, and enumerating a half-swapped one faults the
            // enumerator. Keep what was read.
            foreach (var r in SnapshotRows(rows))
            {
                // The pattern only matches a boxed bool true. A missing property, null, or any
                // other type means the row is treated as unmanaged and skipped.
                if (GetProp(r, "Managed") is not true) continue;
                list.Add(new AcctSnap
                {
                    Account = GetStr(r, "Account"),
                    Limit   = ParseMoney(GetStr(r, "LimitText")),
                    Room    = ParseMoney(GetStr(r, "RoomText")),
                    Locked  = GetProp(r, "Locked") is true,
                    Status  = GetStr(r, "StatusText"),
                });
            }
            return list;
        }

        /// <summary>
        /// Resolves the GuardService view model without naming the Risk Guardian
        /// type - it lives in another assembly Hansei does not reference.
        /// </summary>
        private static object? ResolveGuardVm()
        {
            Type? t = null;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // GetType throws for some dynamic or unloadable assemblies. The catch lets the
                // scan continue to the next assembly.
                try { t = asm.GetType("ObneTix.RiskGuardian.AddOns.GuardService"); }
                catch { }
                if (t != null) break;
            }
            if (t == null) return null;
            // Only a public static Instance property is looked for. If it is null, for example
            // because the service has not started yet, the live view counts as absent.
            var svc = t.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            return svc == null ? null : GetProp(svc, "Vm");
        }

        private static List<object> SnapshotRows(IEnumerable e)
        {
            var list = new List<object>();
            // Null rows are dropped here, so later GetProp calls always see a real object.
            try { foreach (var item in e) { if (item != null) list.Add(item); } }
            catch { }   // collection mutated mid-enumeration - keep what we got
            return list;
        }

        private static object? GetProp(object? o, string name)
        {
            if (o == null) return null;
            // Only public instance properties are read. A throwing getter reads as null instead of
            // faulting the whole snapshot.
            try { return o.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(o); }
            catch { return null; }
        }

        private static string GetStr(object? o, string name) => GetProp(o, name)?.ToString() ?? "";

        /// <summary>
        /// "-$2,000" / "$2,000" / "2,000" to a signed decimal, in dollars.
        /// A minus sign or an opening parenthesis marks a negative amount.
        /// </summary>
        private static decimal? ParseMoney(string? s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // The sign check works on the whole string, so any '-' or '(' anywhere makes the value
            // negative. For example, "($1,500.25)" becomes -1500.25.
            bool neg = s.IndexOf('-') >= 0 || s.IndexOf('(') >= 0;
            // Commas, currency symbols and signs are stripped, so "$2,000" becomes "2000". Two
            // dots, as in "1.2.3", makes TryParse fail and returns null.
            var digits = new string(s.Where(c => char.IsDigit(c) || c == '.').ToArray());
            if (digits.Length == 0) return null;
            return decimal.TryParse(digits, NumberStyles.Any, CultureInfo.InvariantCulture, out var v)
                ? (neg ? -v : v) : null;
        }

        /// <summary>UTC instant to Eastern (HH:mm) for display.</summary>
        private static string ToEt(DateTimeOffset utc)
        {
            try
            {
                TimeZoneInfo et;
                // The Windows zone id is tried first. The IANA id is the fallback for runtimes
                // that only know IANA names.
                try { et = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); }
                catch { et = TimeZoneInfo.FindSystemTimeZoneById("America/New_York"); }
                return TimeZoneInfo.ConvertTime(utc, et).ToString("HH:mm", CultureInfo.InvariantCulture);
            }
            catch { return utc.ToString("HH:mm", CultureInfo.InvariantCulture); }
        }
    }
}
