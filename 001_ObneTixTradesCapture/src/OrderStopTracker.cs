using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using NinjaTrader.Cbi;

namespace ObneTix.Trades.Capture
{
    /// <summary>
    /// "Stop loosened": NinjaTrader's trade parser only rebuilds position episodes from FILLS,
    /// so an order MODIFY that moves a stop further from price during a round trip is invisible
    /// there. This tracker watches Account.OrderUpdate while NT is open and records every distinct
    /// price an order passed through; at episode-resolve time a stop that moved away from price
    /// while the episode was live means the stop was loosened. Best-effort like every NT-side
    /// signal — an episode from before tracking started stays unknown.
    /// </summary>
    public sealed class OrderStopTracker
    {
        private sealed class PricePoint
        {
            public DateTimeOffset Time;
            public double Price;
        }

        private sealed class TrackedOrder
        {
            public bool IsStop;
            public bool IsBuy;
            public DateTimeOffset First;
            public DateTimeOffset Last;
            public string Account = "";
            public string Instrument = "";
            public readonly List<PricePoint> Prices = new List<PricePoint>();
        }

        private DispatcherTimer _timer;
        /// <summary>
        /// Key is account name plus OrderId.
        /// </summary>
        private readonly Dictionary<string, TrackedOrder> _orders = new Dictionary<string, TrackedOrder>(StringComparer.Ordinal);
        /// <summary>
        /// Accounts are hooked once by name; no handler is ever removed.
        /// </summary>
        private readonly HashSet<string> _hooked = new HashSet<string>(StringComparer.Ordinal);
        private readonly object _gate = new object();
        /// <summary>
        /// Episodes that entered before this instant resolve as unknown.
        /// </summary>
        private DateTimeOffset _startUtc;

        public void Start(Dispatcher dispatcher)
        {
            // A second Start is ignored, so handlers are never attached twice.
            if (_timer != null)
                return;
            _startUtc = DateTimeOffset.UtcNow;
            HookAll();
            _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
            {
                Interval = TimeSpan.FromSeconds(8)
            };
            // Polling picks up accounts that connect after Start.
            _timer.Tick += delegate { try { HookAll(); } catch { } };
            _timer.Start();
        }

        private void HookAll()
        {
            var all = Account.All;
            if (all == null)
                return;
            foreach (var acct in all)
            {
                if (acct == null || _hooked.Contains(acct.Name))
                    continue;
                acct.OrderUpdate += OnOrder;
                _hooked.Add(acct.Name);
            }
        }

        private void OnOrder(object sender, OrderEventArgs e)
        {
            try
            {
                var o = e?.Order;
                if (o == null)
                    return;
                var type = o.OrderType;
                bool isStop = type == OrderType.StopMarket || type == OrderType.StopLimit;
                // Non-stop orders record their limit price; a market order's price points are
                // recorded but never used, since Resolve reads only stops.
                double px = isStop ? o.StopPrice : o.LimitPrice;
                string key = (o.Account?.Name ?? "") + "|" + o.OrderId;
                var now = DateTimeOffset.UtcNow;
                lock (_gate)
                {
                    if (!_orders.TryGetValue(key, out var rec))
                    {
                        rec = new TrackedOrder
                        {
                            Account = o.Account?.Name ?? "",
                            Instrument = o.Instrument?.FullName ?? "",
                            First = now
                        };
                        _orders[key] = rec;
                    }
                    // Overwritten on every update, so a type or action change relabels the whole history.
                    rec.IsStop = isStop;
                    rec.IsBuy = o.OrderAction == OrderAction.Buy || o.OrderAction == OrderAction.BuyToCover;
                    rec.Last = now;
                    int n = rec.Prices.Count;
                    // Only price changes beyond 1e-9 are appended, so repeated status updates at
                    // the same price add nothing.
                    if (n == 0 || Math.Abs(rec.Prices[n - 1].Price - px) > 1e-9)
                        rec.Prices.Add(new PricePoint { Time = now, Price = px });
                    // Caps memory: above 8000 orders, 2000 are dropped in dictionary enumeration
                    // order, which is not guaranteed oldest-first.
                    if (_orders.Count > 8000)
                    {
                        foreach (var k in _orders.Keys.Take(2000).ToList())
                            _orders.Remove(k);
                    }
                }
            }
            catch { /* never throw on NT's callback thread */ }
        }

        /// <summary>Label the episode: did an active NT stop ever pull back from price.</summary>
        public void Resolve(PositionEpisode e)
        {
            try
            {
                if (e == null)
                    return;
                // Orders before _startUtc were never seen, so "no stop" cannot be claimed.
                if (e.EntryTimeUtc < _startUtc)
                {
                    e.StopInfoKnown = false; // episode predates this tracking session
                    return;
                }
                e.StopInfoKnown = true;
                // A 3 second margin on each side absorbs the gap between order-update times and
                // fill times.
                var from = e.EntryTimeUtc.AddSeconds(-3);
                var to = e.ExitTimeUtc.AddSeconds(3);
                List<TrackedOrder> cand;
                lock (_gate)
                    cand = _orders.Values
                        // Only a stop on the closing side protects: a sell stop for a long, a buy
                        // stop for a short; a stop on the entry side is an entry order.
                        .Where(o => o.IsStop && o.IsBuy == (e.Direction == Direction.Short)
                                    && o.Instrument == e.Instrument && o.Account == e.Account
                                    && o.Last >= from && o.First <= to)
                        .ToList();
                e.HadStop = cand.Count > 0;
                // A long's stop moving down, or a short's moving up, moved away from price.
                bool loosened = false;
                foreach (var o in cand)
                {
                    List<PricePoint> pts;
                    lock (_gate)
                        pts = o.Prices.Where(p => p.Time >= from && p.Time <= to).ToList();
                    // Each step is compared with the previous point, so a move down then back up
                    // still counts as loosened.
                    for (int i = 1; i < pts.Count; i++)
                    {
                        if (e.Direction == Direction.Long && pts[i].Price < pts[i - 1].Price - 1e-9)
                            loosened = true;
                        if (e.Direction == Direction.Short && pts[i].Price > pts[i - 1].Price + 1e-9)
                            loosened = true;
                    }
                }
                e.StopLoosened = loosened;
            }
            catch
            {
                if (e != null)
                    e.StopInfoKnown = false;
            }
        }
    }
}
