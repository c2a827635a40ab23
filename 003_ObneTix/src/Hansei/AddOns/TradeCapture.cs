using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using ObneTix.Hansei.Core;

namespace ObneTix.Hansei.AddOns
{
    /// <summary>
    /// Captures the trading day automatically — TRADE-LEVEL. Round-trips come whole from the
    /// shared <see cref="ObneTix.Trades.Capture.TradeRegister"/>, and this class groups them by
    /// Hansei's prop day and supplies the gate's lockout anchors.
    /// </summary>
    public sealed class TradeCapture
    {
        /// <summary>The shared live round-trip register.</summary>
        private static ObneTix.Trades.Capture.TradeRegister Reg
        {
            get { return ObneTix.Trades.Capture.TradeRegister.Shared; }
        }

        /// <summary>Starts the shared register on the given dispatcher.</summary>
        public void Start(Dispatcher dispatcher) { Reg.Start(dispatcher); }

        /// <summary>True when the account is a sim — the journal's "include sim accounts" filter.</summary>
        public bool IsSim(string account) { return Reg.IsSim(account); }

        public IReadOnlyList<ObneTix.Trades.RoundTripTrade> Trades() { return Reg.Trades(); }

        /// <summary>One trading day's round-trips, by the prop day of their exit.</summary>
        public IReadOnlyList<ObneTix.Trades.RoundTripTrade> TradesForDay(string propDay)
        {
            // A trade belongs to the day of its exit, so an overnight trade counts on the day it
            // closed.
            return Reg.Trades().Where(t => PropDay(t.ExitTimeUtc) == propDay).ToList();
        }

        /// <summary>Completed trade episodes — one per flat→flat wave, regardless of size.</summary>
        public IReadOnlyList<ObneTix.Trades.PositionEpisode> Episodes() { return Reg.Episodes(); }
        public IReadOnlyList<ObneTix.Trades.PositionEpisode> EpisodesForDay(string propDay)
        {
            return Reg.Episodes().Where(e => PropDay(e.ExitTimeUtc) == propDay).ToList();
        }

        /// <summary>
        /// Today's trading day through the journal's clock — its 5PM ET prop-day rollover, the same
        /// <see cref="PropDay"/> the journal's trades are keyed by.
        /// </summary>
        public static string TodayKey()
        {
            return PropDay(DateTimeOffset.UtcNow);
        }

        /// <summary>The gate's lockout anchor for "right now". Per day = "day-" plus the 5PM-ET
        /// prop-day key. Per session = the anchor of the latest-opened ET session
        /// (see <see cref="CurrentSessionAnchor"/>).</summary>
        public static string GateAnchor(bool perSession)
        {
            return GateAnchor(perSession, DateTimeOffset.UtcNow);
        }

        /// <summary>Testable overload — the anchor as of an instant.</summary>
        public static string GateAnchor(bool perSession, DateTimeOffset instantUtc)
        {
            // The "day-" prefix keeps day anchors distinct from session anchors.
            if (!perSession) return "day-" + PropDay(instantUtc);
            return CurrentSessionAnchor(instantUtc);
        }

        /// <summary>Fixed Eastern-Time sessions, identified by the ET date they open on:
        ///   ASIA       18:00 ET (prior day)
        ///   LONDON     03:00 ET
        ///   NEW YORK   09:30 ET to 16:00
        ///              16:00 ET to 18:00 ET — not a session (CLOSED)
        /// Returns ASIA-/LDN-/NY-/CLOSED- plus the ET date; falls back to the prop-day anchor
        /// if the time zone conversion fails.
        /// </summary>
        public static string CurrentSessionAnchor(DateTimeOffset instantUtc)
        {
            try
            {
                var nowEt = TimeZoneInfo.ConvertTime(instantUtc, EasternTimeZone()).DateTime;
                string dateStr = nowEt.Date.ToString("yyyy-MM-dd");
                string priorDateStr = nowEt.Date.AddDays(-1).ToString("yyyy-MM-dd");
                TimeSpan t = nowEt.TimeOfDay;
                // Before 03:00 ET still belongs to the Asia session that opened at 18:00 the day
                // before, e.g. 01:00 on 2024-03-05 gives ASIA-2024-03-04.
                if (t < new TimeSpan(3, 0, 0)) return "ASIA-" + priorDateStr;         // prior day's 18:00 ET open
                if (t < new TimeSpan(9, 30, 0)) return "LDN-" + dateStr;
                if (t < new TimeSpan(16, 0, 0)) return "NY-" + dateStr;
                if (t < new TimeSpan(18, 0, 0)) return "CLOSED-" + dateStr;            // 16:00-18:00 ET, maintenance
                // From 18:00 the Asia session is dated by the day it opens, while PropDay has
                // already moved on to the next day.
                return "ASIA-" + dateStr;                                             // evening/overnight → today's 18:00 open
            }
            catch
            {
                return "day-" + PropDay(instantUtc);
            }
        }

        /// <summary>
        /// Hansei's prop day: a new day starts at 5PM ET.
        /// </summary>
        public static string PropDay(DateTimeOffset instantUtc)
        {
            try
            {
                TimeZoneInfo et = EasternTimeZone();
                DateTime etTime = TimeZoneInfo.ConvertTime(instantUtc, et).DateTime;
                // From 17:00 ET the key moves to the next date: 17:30 ET on 2024-03-04 gives
                // 2024-03-05.
                DateTime day = etTime.TimeOfDay >= new TimeSpan(17, 0, 0) ? etTime.Date.AddDays(1) : etTime.Date;
                return day.ToString("yyyy-MM-dd");
            }
            catch
            {
                // If no Eastern zone is found, the plain UTC date is used, so keys can differ from
                // those made by the Eastern rule.
                return instantUtc.UtcDateTime.ToString("yyyy-MM-dd");
            }
        }

        /// <summary>US Eastern Time zone with DST handled (Windows zone id first, IANA fallback).</summary>
        private static TimeZoneInfo EasternTimeZone()
        {
            // Windows knows the first id; the IANA id is tried only when that lookup throws.
            try { return TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); }
            catch { return TimeZoneInfo.FindSystemTimeZoneById("America/New_York"); }
        }
    }
}
