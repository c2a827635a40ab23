/*
 * Checks how TradeJoiner pairs fills on one instrument with a point value of 5, both into round
 * trips and into flat-to-flat episodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObneTix.Trades;
using Xunit;

namespace ObneTix.Tests
{
    public class TradeJoinerTests
    {
        [Fact]
        public void FillsPairFifoAndAReversalClosesThenOpensTheRest()
        {
            var t0 = new DateTimeOffset(2026, 3, 2, 14, 0, 0, TimeSpan.Zero);
            Execution F(int min, Side side, int qty, decimal price) => new Execution
            { Id = "x" + min, Account = "Sim101", Instrument = "MES", TimeUtc = t0.AddMinutes(min), Side = side, Quantity = qty, Price = price };
            var fills = new[]
            {
                F(0, Side.Buy, 1, 100), F(1, Side.Buy, 1, 102),
                F(2, Side.Sell, 3, 104),   // closes both longs, opens one short
                F(3, Side.Buy, 1, 101),
            };
            var pv = new Dictionary<string, decimal> { ["MES"] = 5 };

            var trips = TradeJoiner.Join(fills, pv);
            // Under FIFO the 3-lot sell closes the 100 long for (104-100)*5=20 and the 102 long
            // for 10, and its third lot opens a short that closes at 101 for (104-101)*5=15.
            Assert.Equal(new[] { (Direction.Long, 100m, 104m, 20m), (Direction.Long, 102m, 104m, 10m), (Direction.Short, 104m, 101m, 15m) },
                trips.Select(t => (t.Direction, t.EntryPrice, t.ExitPrice, t.Pnl)).ToArray());

            var episodes = TradeJoiner.Episodes(fills, pv);
            // The two longs make one episode worth 30 that ends at the reversal fill, and the
            // short is a second episode that starts at that same fill.
            Assert.Equal(new[] { (Direction.Long, t0, t0.AddMinutes(2), 30m), (Direction.Short, t0.AddMinutes(2), t0.AddMinutes(3), 15m) },
                episodes.Select(e => (e.Direction, e.EntryTimeUtc, e.ExitTimeUtc, e.Pnl)).ToArray());
        }
    }
}
