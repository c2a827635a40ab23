/*
 * Computes a round trip's maximum adverse and favorable excursion in USD by requesting historical
 * bars for the trip span and scanning each bar's high and low against the entry price.
 * ComputeAsync resolves the instrument and its point value, converts the UTC fill times into
 * NinjaTrader's configured zone, and calls RequestExcursionAsync once or twice, falling back from
 * tick to minute bars. RequestExcursionAsync turns the callback-based BarsRequest into an
 * awaitable task bounded by PerRequestTimeoutMs. The two excursions are then scaled by quantity
 * and point value. No state is shared between calls.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;

namespace ObneTix.Trades.Capture
{
    /// <summary>
    /// Optional exact MAE/MFE via BarsRequest over the round trip span
    /// (entry fill..exit fill, converted to NinjaTrader's GENERAL-OPTIONS time
    /// zone). Trips up to 30 minutes try tick bars first; longer trips, or a
    /// failed tick request, use minute bars. The request carries the
    /// instrument's trading hours.
    /// </summary>
    public static class PreciseExcursion
    {
        public struct Result
        {
            public bool Ok;
            public string Reason;
            public decimal MaeUsd;   // negative
            public decimal MfeUsd;   // positive
            public string Source;

            /// <summary>
            /// A failed result leaves MaeUsd, MfeUsd and Source at their defaults, so callers must
            /// check Ok before reading them.
            /// </summary>
            public static Result Fail(string reason)
            {
                return new Result { Ok = false, Reason = reason };
            }
        }

        /// <summary>
        /// Fav and Adv are price distances from entry in instrument points, not USD; Seen counts
        /// returned bars and Used counts the bars inside the trip window.
        /// </summary>
        private sealed class Excursion
        {
            public bool Ok;
            public decimal Fav;
            public decimal Adv;
            public int Seen;
            public int Used;
            public string Reason = "";

            public static Excursion Fail(string reason)
            {
                return new Excursion { Ok = false, Reason = reason };
            }
        }

        /// <summary>Per-request ceiling (bars return in low ms on a warm session).</summary>
        public const int PerRequestTimeoutMs = 12000;

        /// <summary>
        /// Exact extremes are available only once NinjaTrader has accounts loaded;
        /// before that Account.All is null or empty. The caller treats false as
        /// "keep the estimate, retry later".
        /// </summary>
        public static bool SafeToRequest() {
            try {
                return Account.All != null && Account.All.Any();
            }
            catch {
                return false;
            }
        }

        public static async Task<Result> ComputeAsync(string instrumentName, DateTimeOffset entryUtc, DateTimeOffset exitUtc, decimal entryPrice, decimal exitPrice, Direction direction, int qty)
        {
            Instrument instrument;
            try {
                instrument = Instrument.GetInstrument(instrumentName, false);
            }
            catch (Exception ex) {
                return Result.Fail("instrument resolve error: " + ex.Message);
            }
            if (instrument == null) {
                return Result.Fail("instrument '" + instrumentName + "' not resolvable");
            }
            // Point value turns a price move of one point into USD per contract, so without it no
            // USD figure can be produced.
            decimal pv = (decimal)instrument.MasterInstrument.PointValue;
            if (pv <= decimal.Zero) {
                return Result.Fail("instrument '" + instrumentName + "' has no point value");
            }
            TimeZoneInfo ntZone = NtTimeZone();
            // The offset is dropped with .DateTime because the bars request takes plain times in
            // the NinjaTrader zone.
            DateTime start = TimeZoneInfo.ConvertTime(entryUtc, ntZone).DateTime;
            DateTime end = TimeZoneInfo.ConvertTime(exitUtc, ntZone).DateTime;
            if (end < start) {
                return Result.Fail("exit before entry");
            }
            bool isLong = direction == Direction.Long;
            // Strictly longer than 30 minutes skips ticks, so a trip of exactly 30 minutes still
            // tries tick bars first.
            bool longTrip = end - start > TimeSpan.FromMinutes(30.0);
            string source = "";
            Excursion x = Excursion.Fail("");
            if (!longTrip) {
                x = await RequestExcursionAsync(instrument, start, end, BarsPeriodType.Tick, 1, entryPrice, exitPrice, isLong).ConfigureAwait(false);
                if (x.Ok) {
                    source = $"tick {x.Used}/{x.Seen}";
                }
            }
            if (!x.Ok) {
                x = await RequestExcursionAsync(instrument, start, end, BarsPeriodType.Minute, 1, entryPrice, exitPrice, isLong).ConfigureAwait(false);
                if (x.Ok) {
                    source = $"minute {x.Used}/{x.Seen}";
                }
            }
            if (!x.Ok) {
                return Result.Fail(x.Reason);
            }
            // A quantity of zero or less is treated as one contract. Example: Fav 2.5, Adv 1, qty
            // 2, point value 50 gives MfeUsd 250 and MaeUsd -100; a negative Fav is clamped to
            // zero first.
            int q = Math.Max(1, qty);
            return new Result {
                Ok = true,
                MfeUsd = Math.Max(decimal.Zero, x.Fav) * q * pv,
                MaeUsd = -(Math.Max(decimal.Zero, x.Adv) * q * pv),
                Source = source
            };
        }

        private static async Task<Excursion> RequestExcursionAsync(Instrument instrument, DateTime start, DateTime end, BarsPeriodType periodType, int periodValue, decimal entry, decimal exit, bool isLong)
        {
            // The completion source is set from the bars callback; TrySetResult is used so a
            // result arriving after another has been set does not throw.
            TaskCompletionSource<Excursion> tcs = new TaskCompletionSource<Excursion>();
            BarsRequest request = new BarsRequest(instrument, start, end) {
                BarsPeriod = new BarsPeriod {
                    BarsPeriodType = periodType,
                    Value = periodValue
                },
                MergePolicy = MergePolicy.DoNotMerge,
                TradingHours = instrument.MasterInstrument.TradingHours
            };
            request.Request(delegate(BarsRequest req, ErrorCode errorCode, string errorMessage) {
                try {
                    if (errorCode != ErrorCode.NoError) {
                        tcs.TrySetResult(Excursion.Fail("BarsRequest " + errorCode + (!string.IsNullOrEmpty(errorMessage) ? ": " + errorMessage : "")));
                    }
                    else if (req?.Bars == null || req.Bars.Count == 0) {
                        tcs.TrySetResult(Excursion.Fail($"no {periodType} bars ({start:MM-dd HH:mm}-{end:HH:mm})"));
                    }
                    else {
                        bool isTick = periodType == BarsPeriodType.Tick;
                        // Minute bars are stamped at their close, so a bar stamped up to one bar
                        // length after exit still contains the exit. Example: entry 10:00:20, exit
                        // 10:04:40 uses bars stamped 10:01 through 10:05, and the bar stamped
                        // 10:00 is excluded by the strict start test below.
                        TimeSpan barSpan = isTick ? TimeSpan.Zero : PeriodSpan(periodType, periodValue);
                        DateTime lastOpen = end + barSpan;
                        decimal maxFav = decimal.MinValue;
                        decimal maxAdv = decimal.MinValue;
                        int count = req.Bars.Count;
                        int used = 0;
                        for (int i = 0; i < count; i++) {
                            DateTime t = req.Bars.GetTime(i);
                            // Stops at the first bar past the window, relying on bars arriving in
                            // time order.
                            if (t > lastOpen) {
                                break;
                            }
                            if (isTick ? (t >= start) : (t > start)) {
                                used++;
                                decimal high = (decimal)req.Bars.GetHigh(i);
                                decimal low = (decimal)req.Bars.GetLow(i);
                                // For a long the high is favorable and the low adverse; for a
                                // short the roles swap, both measured from entry.
                                decimal fav = isLong ? high - entry : entry - low;
                                decimal adv = isLong ? entry - low : high - entry;
                                if (fav > maxFav) {
                                    maxFav = fav;
                                }
                                if (adv > maxAdv) {
                                    maxAdv = adv;
                                }
                            }
                        }
                        if (used == 0) {
                            tcs.TrySetResult(Excursion.Fail($"no {periodType} bars inside {start:MM-dd HH:mm:ss}-{end:HH:mm:ss} ({count} returned)"));
                        }
                        else {
                            // The exit fill is folded in, so the result covers at least the
                            // realized move even if the bars miss it. Example: short entry 100,
                            // exit 103 gives exitFav -3, so Adv is at least 3.
                            decimal exitFav = isLong ? exit - entry : entry - exit;
                            if (exitFav > maxFav) {
                                maxFav = exitFav;
                            }
                            if (-exitFav > maxAdv) {
                                maxAdv = -exitFav;
                            }
                            tcs.TrySetResult(new Excursion {
                                Ok = true,
                                Fav = maxFav,
                                Adv = maxAdv,
                                Seen = count,
                                Used = used
                            });
                        }
                    }
                }
                catch (Exception ex) {
                    tcs.TrySetResult(Excursion.Fail("callback error: " + ex.Message));
                }
                finally {
                    try {
                        req?.Dispose();
                    }
                    catch {
                    }
                }
            });
            // On timeout the request is disposed and a fail is returned; a callback that arrives
            // later only sets a task nobody awaits.
            if (await Task.WhenAny(tcs.Task, Task.Delay(PerRequestTimeoutMs)).ConfigureAwait(false) != tcs.Task) {
                try {
                    request.Dispose();
                }
                catch {
                }
                return Excursion.Fail($"BarsRequest timed out ({periodType})");
            }
            return await tcs.Task.ConfigureAwait(false);
        }

        private static TimeSpan PeriodSpan(BarsPeriodType type, int value)
        {
            // A non-positive period is treated as one, and unlisted period types fall back to
            // minutes.
            int v = Math.Max(1, value);
            switch (type) {
                case BarsPeriodType.Second:
                    return TimeSpan.FromSeconds(v);
                case BarsPeriodType.Minute:
                    return TimeSpan.FromMinutes(v);
                case BarsPeriodType.Day:
                    return TimeSpan.FromDays(v);
                default:
                    return TimeSpan.FromMinutes(v);
            }
        }

        public static TimeZoneInfo NtTimeZone()
        {
            try {
                // Falls back to the machine's local zone when the general options give no zone or
                // cannot be read.
                return Globals.GeneralOptions.TimeZoneInfo ?? TimeZoneInfo.Local;
            }
            catch {
                return TimeZoneInfo.Local;
            }
        }
    }
}
