using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Cbi;

namespace ObneTix.Souji.AddOns
{
    /// <summary>
    /// Live-session maintenance. Management actions - cancel working
    /// orders, flatten - apply to SIM accounts only. Real-account orders
    /// and positions are never touched.
    /// </summary>
    public sealed class LiveController
    {
        public sealed class Row
        {
            public string Name = "";
            public bool IsSim;
            public string Connection = "-";
            public int WorkingOrders;
            public int Positions;
            public int StuckOrders;
        }

        /// <summary>A SIM account is one whose name starts with "Sim" or
        /// whose provider is the built-in Simulation feed.</summary>
        public static bool IsSim(Account a)
        {
            if (a?.Name == null)
                return false;
            // Name match wins first, so any account named "Sim..." is treated as SIM regardless of
            // its provider; this gates every cancel and flatten.
            if (a.Name.StartsWith("Sim", StringComparison.OrdinalIgnoreCase))
                return true;
            try
            {
                // Any failure reading the provider counts as not SIM, so an unreadable account is
                // shown but never managed.
                return string.Equals(a.Provider.ToString(), "Simulation", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        public List<Row> Snapshot(int stuckSeconds)
        {
            List<Row> rows = new List<Row>();
            foreach (Account a in AllAccounts())
            {
                List<Order> working = WorkingOrders(a);
                // Age uses strict greater-than: with a 30 s threshold an order exactly 30 s old is
                // not stuck; one at 30.5 s is.
                int stuck = working.Count(o => AgeSeconds(o) > stuckSeconds);
                int positions = 0;
                // Only non-zero quantities count, so closed positions still listed by the account
                // are not reported; a read failure shows 0.
                try { positions = a.Positions.Count(p => p.Quantity != 0); } catch { }
                rows.Add(new Row
                {
                    Name = a.Name,
                    IsSim = IsSim(a),
                    Connection = ConnectionText(a),
                    WorkingOrders = working.Count,
                    Positions = positions,
                    StuckOrders = stuck
                });
            }
            // SIM accounts sort ahead of real ones (true orders after false in descending order),
            // then alphabetically within each group.
            return rows.OrderByDescending(r => r.IsSim).ThenBy(r => r.Name).ToList();
        }

        /// <summary>Cancel working orders that have sat longer than the
        /// threshold - but only on SIM accounts. Returns count cancelled.</summary>
        public int SweepStuckSim(int stuckSeconds)
        {
            int n = 0;
            foreach (Account a in AllAccounts())
            {
                // Real accounts are skipped before any order is collected, so nothing is cancelled
                // on them.
                if (!IsSim(a))
                    continue;
                List<Order> stuck = WorkingOrders(a).Where(o => AgeSeconds(o) > stuckSeconds).ToList();
                if (stuck.Count > 0)
                {
                    // The count only grows when Cancel does not throw; it is the number of cancel
                    // requests sent, not confirmed cancellations.
                    try { a.Cancel(stuck); n += stuck.Count; } catch { }
                }
            }
            return n;
        }

        /// <summary>Cancel every working order on a specific account -
        /// SIM accounts only. Returns count cancelled.</summary>
        public int CancelWorking(string accountName)
        {
            Account a = Find(accountName);
            // Unknown names and real accounts both return 0, the same as an account with nothing
            // working.
            if (a == null || !IsSim(a))
                return 0;
            List<Order> working = WorkingOrders(a);
            if (working.Count == 0)
                return 0;
            try { a.Cancel(working); } catch { return 0; }
            return working.Count;
        }

        /// <summary>Flatten every non-zero position on a specific account -
        /// SIM accounts only. Returns instruments flattened.</summary>
        public int Flatten(string accountName)
        {
            Account a = Find(accountName);
            if (a == null || !IsSim(a))
                return 0;
            Instrument[] held;
            try
            {
                held = a.Positions.Where(p => p.Quantity != 0)
                    .Select(p => p.Instrument)
                    .Distinct().ToArray();
            }
            catch { return 0; }
            if (held.Length > 0)
            {
                try { a.Flatten(held); } catch { return 0; }
            }
            return held.Length;
        }

        /// <summary>Session prep: cancel leftover working orders and flatten
        /// all non-zero SIM positions. Returns (accounts, cancelled, flattened).</summary>
        public (int accounts, int cancelled, int flattened) PrepSimSession()
        {
            int accounts = 0;
            int cancelled = 0;
            int flattened = 0;
            foreach (Account a in AllAccounts())
            {
                if (!IsSim(a))
                    continue;
                accounts++;
                // Each call looks the account up again by name and rechecks that it is SIM; orders
                // are cancelled before positions are flattened.
                cancelled += CancelWorking(a.Name);
                flattened += Flatten(a.Name);
            }
            return (accounts, cancelled, flattened);
        }

        private static List<Account> AllAccounts()
        {
            try { return Account.All.ToList(); }
            catch { return new List<Account>(); }
        }

        private static Account Find(string name)
        {
            // Name lookup ignores case; if two accounts differ only in case, the first one listed
            // is used.
            return AllAccounts().FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static List<Order> WorkingOrders(Account a)
        {
            try
            {
                // Submitted, Accepted, Working and PartFilled are the states counted as working;
                // other states are neither shown nor cancelled.
                return a.Orders.Where(o =>
                    o.OrderState == OrderState.Submitted ||
                    o.OrderState == OrderState.Accepted ||
                    o.OrderState == OrderState.Working ||
                    o.OrderState == OrderState.PartFilled).ToList();
            }
            catch { return new List<Order>(); }
        }

        private static double AgeSeconds(Order o)
        {
            // Compares against local time; a failure yields age 0, which never counts as stuck.
            try { return (DateTime.Now - o.Time).TotalSeconds; } catch { return 0; }
        }

        private static string ConnectionText(Account a)
        {
            try
            {
                if (a.Connection == null)
                    return "not connected";
                return a.Connection.Status.ToString();
            }
            catch { return "-"; }
        }
    }
}
