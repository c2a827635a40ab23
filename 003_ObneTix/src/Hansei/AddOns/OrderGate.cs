using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using NinjaTrader.Cbi;

namespace ObneTix.Hansei.AddOns
{
    /// <summary>
    /// Cancels new entry orders on every account while entries are blocked. Accounts are
    /// (re)hooked at start and every few seconds so newly connected ones are covered; exits
    /// are never touched.
    /// </summary>
    public sealed class OrderGate
    {
        private readonly Func<bool> _entriesBlocked;
        private readonly Action<string, string> _emit;
        private DispatcherTimer _timer;
        private readonly HashSet<string> _hooked = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _acted = new HashSet<string>(StringComparer.Ordinal);

        public OrderGate(Func<bool> entriesBlocked, Action<string, string> emit)
        {
            _entriesBlocked = entriesBlocked;
            _emit = emit;
        }

        public void Start(Dispatcher dispatcher)
        {
            // A second Start does nothing, so accounts are never hooked twice.
            if (_timer != null) return;
            HookAll();
            _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromSeconds(8) };
            _timer.Tick += (_, __) =>
            {
                // An exception inside HookAll would otherwise escape the timer tick on the
                // dispatcher.
                try { HookAll(); } catch { }
            };
            _timer.Start();
        }

        private void HookAll()
        {
            foreach (var account in Account.All ?? Enumerable.Empty<Account>())
            {
                // Tracked by account name, so an account object that is rebuilt under a name
                // already hooked is not hooked again.
                if (account == null || _hooked.Contains(account.Name)) continue;
                account.OrderUpdate += OnOrder;
                _hooked.Add(account.Name);
            }
        }

        private void OnOrder(object sender, OrderEventArgs e)
        {
            try
            {
                // The blocked state is checked on every update, so lifting the block takes effect
                // at once.
                if (!_entriesBlocked()) return;
                var order = e?.Order;
                if (order == null) return;
                var state = e.OrderState;
                // Only orders that are not yet working or are just working are cancelled; fills
                // and terminal states pass.
                if (state != OrderState.Initialized && state != OrderState.Accepted && state != OrderState.Submitted
                    && state != OrderState.Working) return;
                // One order raises several updates; recording its id means Cancel and the message
                // happen once per order.
                if (_acted.Contains(order.OrderId)) return;
                var account = order.Account;
                if (account == null) return;
                if (!IsEntry(account, order)) return;

                _acted.Add(order.OrderId);
                // The id is recorded before the cancel; a cancel that fails forgets it, says
                // nothing, and is tried again on the order's next update.
                try { account.Cancel(new[] { order }); } catch { _acted.Remove(order.OrderId); return; }
                _emit("Blocked", string.Format("Pre-market gate: {0} {1} cancelled - trading not cleared today.",
                    order.OrderAction, order.Instrument?.FullName));
            }
            catch
            {
            }
        }

        /// <summary>An order opens or adds to a position: the account is flat in the instrument,
        /// or the order buys into a long / sells into a short.</summary>
        private static bool IsEntry(Account account, Order order)
        {
            // Matched on instrument FullName; with no position the account counts as flat.
            var position = account.Positions?.FirstOrDefault(p => p.Instrument?.FullName == order.Instrument?.FullName);
            var marketPosition = position == null ? MarketPosition.Flat : position.MarketPosition;
            if (marketPosition == MarketPosition.Flat) return true;
            bool buying = order.OrderAction == OrderAction.Buy || order.OrderAction == OrderAction.BuyToCover;
            // BuyToCover counts as buying; every other action counts as selling. Buying into a
            // short or selling into a long is an exit and passes.
            return (marketPosition == MarketPosition.Long && buying) || (marketPosition == MarketPosition.Short && !buying);
        }
    }
}
