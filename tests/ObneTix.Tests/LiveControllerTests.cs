/*
 * Tests LiveController against Sim101, a Practice account added for the test, and Live7, which
 * Accounts sets up alike. Each gets four orders of different states and ages and one long position
 * of 2. Snapshot counts, sweeps, cancels and flattens act on the sim accounts and leave Live7 as
 * it was.
 */
using System;
using System.Linq;
using NinjaTrader.Cbi;
using ObneTix.Souji.AddOns;
using Xunit;

namespace ObneTix.Tests
{
    public class LiveControllerTests
    {
        private static (Account sim, Account byProvider, Account real) Accounts()
        {
            TestHost.Reset();
            var es = TestHost.Instrument("ES 12-26", 50);
            var (sim, real) = (TestHost.Sim101, TestHost.Live7);
            var byProvider = TestHost.NewAccount("Practice");
            Account.All.Add(byProvider);
            foreach (var a in new[] { sim, byProvider, real })
            {
                // Two orders five minutes old (accepted and working), a submitted one from now and
                // a filled one. Only the three unfilled orders count as working, and at a limit of
                // 30 the two old ones count as stuck.
                TestHost.AddOrder(a, a.Name + "-old", es, OrderState.Accepted, DateTime.Now.AddMinutes(-5));
                TestHost.AddOrder(a, a.Name + "-new", es, OrderState.Submitted, DateTime.Now);
                TestHost.AddOrder(a, a.Name + "-done", es, OrderState.Filled, DateTime.Now.AddMinutes(-5));
                TestHost.AddOrder(a, a.Name + "-resting", es, OrderState.Working, DateTime.Now.AddMinutes(-5));
                a.Positions.Add(new Position { Instrument = es, MarketPosition = MarketPosition.Long, Quantity = 2 });
            }
            return (sim, byProvider, real);
        }

        [Fact]
        public void SnapshotListsSimAccountsFirstWithTheirCounts()
        {
            Accounts();
            var rows = new LiveController().Snapshot(30);
            // Sim accounts, Practice among them, come before the real one. Sim102 is listed with
            // no orders or positions.
            Assert.Equal(new[] { "Practice", "Sim101", "Sim102", "Live7" }, rows.Select(r => r.Name));
            Assert.Equal(new[] { true, true, true, false }, rows.Select(r => r.IsSim));
            Assert.Equal(new[] { (3, 2, 1), (3, 2, 1), (0, 0, 0), (3, 2, 1) },
                rows.Select(r => (r.WorkingOrders, r.StuckOrders, r.Positions)));
        }

        [Fact]
        public void ActionsChangeSimAccountsAndLeaveTheRealOneUntouched()
        {
            var (sim, byProvider, real) = Accounts();
            var ctl = new LiveController();

            // Two stuck orders in each of Sim101 and Practice make 4; the fresh submitted order
            // survives.
            Assert.Equal(4, ctl.SweepStuckSim(30));
            Assert.Equal(OrderState.Cancelled, sim.Orders[0].OrderState);
            Assert.Equal(OrderState.Submitted, sim.Orders[1].OrderState);
            Assert.Equal(OrderState.Cancelled, sim.Orders[3].OrderState);
            // Names match regardless of case, and one working order and one position remain to act
            // on.
            Assert.Equal((1, 1), (ctl.CancelWorking("sim101"), ctl.Flatten("Sim101")));
            Assert.Equal(0, sim.Positions[0].Quantity);
            Assert.Equal((3, 1, 1), ctl.PrepSimSession());
            Assert.Equal(MarketPosition.Flat, byProvider.Positions[0].MarketPosition);

            // Live7 is not sim, so both actions return 0 and its orders and position keep their
            // states.
            Assert.Equal((0, 0), (ctl.CancelWorking("Live7"), ctl.Flatten("Live7")));
            Assert.Equal(new[] { OrderState.Accepted, OrderState.Submitted, OrderState.Filled, OrderState.Working }, real.Orders.Select(o => o.OrderState).ToArray());
            Assert.Equal(2, real.Positions[0].Quantity);
        }
    }
}
