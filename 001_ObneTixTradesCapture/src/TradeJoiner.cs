/*
 * Turns one account's fills into closed round trips and flat-to-flat position episodes through one
 * shared walk. Join and Episodes each run Walk and keep only the list they asked for, throwing the
 * other away. Walk handles each instrument on its own. It feeds that instrument's fills in time
 * order through a FIFO queue of open lots: a fill against the position takes lots from the front,
 * and a fill in the same direction adds a lot at the back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObneTix.Trades
{
    /// <summary>
    /// Pairs one account's fills FIFO per instrument: each closing fill is matched against the
    /// oldest open lots, one round trip per lot matched. A fill that reverses the position closes
    /// it and opens the rest in the new direction.
    /// </summary>
    public static class TradeJoiner
    {
        public static List<RoundTripTrade> Join(IEnumerable<Execution> fills, IDictionary<string, decimal> pointValues)
        {
            var trips = new List<RoundTripTrade>();
            Walk(fills, pointValues, trips, new List<PositionEpisode>());
            return trips;
        }

        /// <summary>The flat-to-flat episodes of the same fills; a still-open position is not one.</summary>
        public static List<PositionEpisode> Episodes(IEnumerable<Execution> fills, IDictionary<string, decimal> pointValues)
        {
            var episodes = new List<PositionEpisode>();
            Walk(fills, pointValues, new List<RoundTripTrade>(), episodes);
            return episodes;
        }

        private sealed class Lot
        {
            public DateTimeOffset Time;
            public decimal Price;
            public int Quantity;
        }

        private static void Walk(IEnumerable<Execution> fills, IDictionary<string, decimal> pointValues,
                                 List<RoundTripTrade> trips, List<PositionEpisode> episodes)
        {
            // Null fills and fills with a zero or negative quantity are dropped. Instruments are
            // grouped by exact, case-sensitive name, so each one keeps its own queue and
            // direction.
            foreach (var byInstrument in fills.Where(f => f != null && f.Quantity > 0)
                         .GroupBy(f => f.Instrument, StringComparer.Ordinal))
            {
                // An instrument missing from pointValues, or a null map, uses a point value of 1,
                // so its P&L is in raw price points.
                decimal pv = pointValues != null && pointValues.TryGetValue(byInstrument.Key, out var v) ? v : 1m;
                var open = new Queue<Lot>();
                Direction dir = Direction.Long;
                PositionEpisode episode = null;
                foreach (var f in byInstrument.OrderBy(f => f.TimeUtc))
                {
                    var fillDir = f.Side == Side.Buy ? Direction.Long : Direction.Short;
                    int left = f.Quantity;
                    // Only a fill against the current direction closes lots. A fill in the same
                    // direction falls through and is queued as another lot.
                    while (left > 0 && open.Count > 0 && fillDir != dir)
                    {
                        var lot = open.Peek();
                        int q = Math.Min(left, lot.Quantity);
                        // Worked example with point value 50: buy 2 at 100, buy 1 at 102, then
                        // sell 4 at 105. The sell gives trips of 2 x 5 x 50 = 500 and 1 x 3 x 50 =
                        // 150, closes the long episode at 650, and leaves 1 to open a short at
                        // 105.
                        decimal move = dir == Direction.Long ? f.Price - lot.Price : lot.Price - f.Price;
                        var trip = new RoundTripTrade
                        {
                            Account = f.Account, Instrument = f.Instrument, Direction = dir, Quantity = q,
                            EntryTimeUtc = lot.Time, ExitTimeUtc = f.TimeUtc,
                            EntryPrice = lot.Price, ExitPrice = f.Price,
                            PointValue = pv, Pnl = move * q * pv
                        };
                        trips.Add(trip);
                        episode.Pnl += trip.Pnl;
                        left -= q;
                        lot.Quantity -= q;
                        if (lot.Quantity == 0) open.Dequeue();
                        // Emptying the queue closes the episode at this fill's time. Any quantity
                        // left over then reaches the code below and opens a new position.
                        if (open.Count == 0)
                        {
                            episode.ExitTimeUtc = f.TimeUtc;
                            episodes.Add(episode);
                            episode = null;
                        }
                    }
                    if (left == 0) continue;
                    // With no open lots this fill starts a position, so the direction flips to its
                    // side and a fresh episode begins. An episode still open when the fills run
                    // out is never added.
                    if (open.Count == 0)
                    {
                        dir = fillDir;
                        episode = new PositionEpisode
                        {
                            Account = f.Account, Instrument = f.Instrument, Direction = dir, EntryTimeUtc = f.TimeUtc
                        };
                    }
                    open.Enqueue(new Lot { Time = f.TimeUtc, Price = f.Price, Quantity = left });
                }
            }
        }
    }
}
