/*
 * Keeps a process-wide record of fills from every platform account and turns it into trades and
 * episodes on request. Start loads the saved snapshot, seeds the dedup set from it, starts the
 * stop tracker and hooks the accounts, then rechecks every eight seconds for new accounts. Each
 * hooked account's existing and later fills pass through Capture, which converts them, drops
 * repeats and saves the snapshot when something new arrived. Trades and Episodes join the snapshot
 * per account under the lock, then attach excursion records or stop labels. Missing excursions are
 * computed on a background task that writes back into the same snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using NinjaTrader.Cbi;

namespace ObneTix.Trades.Capture
{
    /// <summary>
    /// The live round-trip register: captures every account's fills into the shared
    /// captures.json, joins them into round trips and flat-to-flat episodes, labels the episodes'
    /// stops and fills in exact MAE/MFE from bars.
    /// </summary>
    public sealed class TradeRegister
    {
        /// <summary>One register per process.</summary>
        public static TradeRegister Shared { get; } = new TradeRegister();

        private readonly CaptureStore _store = new CaptureStore();
        private readonly OrderStopTracker _stops = new OrderStopTracker();
        /// <summary>
        /// Guards _snap, _seen and _asked, which the platform's execution callback and the
        /// background excursion tasks both touch.
        /// </summary>
        private readonly object _gate = new object();
        private CaptureSnapshot _snap = new CaptureSnapshot();
        /// <summary>Account plus execution Id, as CaptureStore deduplicates.</summary>
        private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Names of accounts whose ExecutionUpdate is already subscribed, so a rescan never adds a
        /// second handler.
        /// </summary>
        private readonly HashSet<string> _hooked = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>When each trip's excursion was last asked for; a failed one is asked again after RetryAfter.</summary>
        private readonly Dictionary<string, DateTimeOffset> _asked = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        private static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(15);
        private DispatcherTimer _timer;

        public void Start(Dispatcher dispatcher)
        {
            // Once the timer exists a second Start is ignored, so the snapshot is loaded and the
            // accounts are hooked only once.
            if (_timer != null)
                return;
            lock (_gate)
            {
                _snap = _store.Load();
                foreach (var e in _snap.Executions)
                    _seen.Add(e.Account + "|" + e.Id);
            }
            _stops.Start(dispatcher);
            HookAll();
            _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromSeconds(8) };
            // Errors in the periodic rescan are swallowed so that one failure doesn't stop the
            // timer.
            _timer.Tick += delegate { try { HookAll(); } catch { } };
            _timer.Start();
        }

        private void HookAll()
        {
            foreach (var acct in Account.All ?? Enumerable.Empty<Account>())
            {
                if (acct == null || _hooked.Contains(acct.Name))
                    continue;
                // Subscribing before reading the account's existing fills means a fill that
                // arrives in between is not lost. If the same fill comes through both paths, the
                // dedup set keeps one copy.
                acct.ExecutionUpdate += OnExecution;
                _hooked.Add(acct.Name);
                // Fills the account already holds are captured too.
                Capture(acct.Executions.ToList());
            }
        }

        private void OnExecution(object sender, ExecutionEventArgs e)
        {
            try
            {
                if (e?.Execution != null)
                    Capture(new[] { e.Execution });
            }
            catch { /* never throw on NT's callback thread */ }
        }

        private void Capture(IEnumerable<NinjaTrader.Cbi.Execution> fills)
        {
            var zone = PreciseExcursion.NtTimeZone();
            lock (_gate)
            {
                bool added = false;
                foreach (var x in fills)
                {
                    // The platform's time is read as a wall-clock time in its configured zone and
                    // converted to UTC, so stored times don't depend on the machine's zone. A long
                    // market position maps to Buy and anything else to Sell.
                    var e = new Execution
                    {
                        Id = x.ExecutionId,
                        Account = x.Account?.Name ?? "",
                        Instrument = x.Instrument?.FullName ?? "",
                        TimeUtc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(x.Time, DateTimeKind.Unspecified), zone),
                        Side = x.MarketPosition == MarketPosition.Long ? Side.Buy : Side.Sell,
                        Quantity = x.Quantity,
                        Price = (decimal)x.Price
                    };
                    // Fills without an id are skipped. The key is account plus id, so the same id
                    // on two accounts counts as two fills.
                    if (string.IsNullOrEmpty(e.Id) || !_seen.Add(e.Account + "|" + e.Id))
                        continue;
                    _snap.Executions.Add(e);
                    // A point value is stored only when the platform gives a positive one. An
                    // instrument that never got one falls back to 1 in the joiner.
                    double pv = x.Instrument?.MasterInstrument?.PointValue ?? 0;
                    if (pv > 0)
                        _snap.PointValues[e.Instrument] = (decimal)pv;
                    added = true;
                }
                if (added)
                    _store.Save(_snap);
            }
        }

        /// <summary>True for an account named "Sim..." or fed by the Simulation provider.</summary>
        public bool IsSim(string account)
        {
            if (account == null)
                return false;
            // Any name starting with Sim, in any case, counts as simulated without looking up the
            // account. A failed lookup counts as live.
            if (account.StartsWith("Sim", StringComparison.OrdinalIgnoreCase))
                return true;
            try
            {
                var a = Account.All?.FirstOrDefault(x => x?.Name == account);
                return a != null && string.Equals(a.Provider.ToString(), "Simulation", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>Every captured round trip, with MAE/MFE where an excursion record holds it.</summary>
        public IReadOnlyList<RoundTripTrade> Trades()
        {
            List<RoundTripTrade> trips;
            List<ExcursionRecordDto> records;
            lock (_gate)
            {
                trips = Join(TradeJoiner.Join);
                // Precise records sort first, so the lookup below prefers a precise excursion over
                // any other record for the same trip.
                records = _snap.Excursions.OrderByDescending(x => x.Precise).ToList();
            }
            foreach (var t in trips)
            {
                // A record belongs to a trip when account, instrument and both times match
                // exactly. Matching runs outside the lock, on the copied lists.
                var rec = records.FirstOrDefault(x => x.Account == t.Account && x.Instrument == t.Instrument
                                                      && x.OpenUtc == t.EntryTimeUtc && x.CloseUtc == t.ExitTimeUtc);
                if (rec != null)
                {
                    t.Mae = rec.Mae;
                    t.Mfe = rec.Mfe;
                }
                // A trip with no record, or with only an imprecise one, gets a request.
                // RequestExcursion throttles the repeats.
                if (rec == null || !rec.Precise)
                    RequestExcursion(t);
            }
            return trips;
        }

        /// <summary>Every flat-to-flat episode, labelled by the stop tracker.</summary>
        public IReadOnlyList<PositionEpisode> Episodes()
        {
            List<PositionEpisode> episodes;
            lock (_gate)
                episodes = Join(TradeJoiner.Episodes);
            foreach (var e in episodes)
                _stops.Resolve(e);
            return episodes;
        }

        /// <summary>Joins each account's fills on its own, so accounts never pair up.</summary>
        private List<T> Join<T>(Func<IEnumerable<Execution>, IDictionary<string, decimal>, List<T>> join)
        {
            // Each group holds one account's fills, so a buy on one account never closes a sell on
            // another.
            return _snap.Executions.GroupBy(e => e.Account, StringComparer.Ordinal)
                .SelectMany(g => join(g, _snap.PointValues)).ToList();
        }

        /// <summary>Computes a trip's exact excursion in the background and saves it; a failed
        /// request leaves the trip to be tried again on a call after RetryAfter.</summary>
        private void RequestExcursion(RoundTripTrade t)
        {
            string key = t.Account + "|" + t.Instrument + "|" + t.EntryTimeUtc.UtcTicks + "|" + t.ExitTimeUtc.UtcTicks;
            if (!PreciseExcursion.SafeToRequest())
                return;
            lock (_gate)
            {
                if (_asked.TryGetValue(key, out var at) && DateTimeOffset.UtcNow - at < RetryAfter)
                    return;
                // The time is stamped before the task starts. Another Trades call within
                // RetryAfter (15 minutes) therefore skips this trip, whether the request is still
                // running or has failed. A success ends the asking, because the saved record is
                // precise.
                _asked[key] = DateTimeOffset.UtcNow;
            }
            Task.Run(async () =>
            {
                try
                {
                    var r = await PreciseExcursion.ComputeAsync(t.Instrument, t.EntryTimeUtc, t.ExitTimeUtc,
                        t.EntryPrice, t.ExitPrice, t.Direction, t.Quantity).ConfigureAwait(false);
                    // A failed computation, or any exception, saves nothing and leaves only the
                    // timestamp. The trip is then requested again on the first call after
                    // RetryAfter.
                    if (!r.Ok)
                        return;
                    lock (_gate)
                    {
                        _snap.Excursions.Add(new ExcursionRecordDto
                        {
                            Account = t.Account, Instrument = t.Instrument,
                            OpenUtc = t.EntryTimeUtc, CloseUtc = t.ExitTimeUtc,
                            Mae = r.MaeUsd, Mfe = r.MfeUsd, Precise = true
                        });
                        _store.Save(_snap);
                    }
                }
                catch { }
            });
        }
    }
}
