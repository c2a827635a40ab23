using System;

namespace ObneTix.Trades
{
    public enum Side { Buy, Sell }

    public enum Direction { Long, Short }

    /// <summary>One fill on one account.</summary>
    public sealed class Execution
    {
        public string Id { get; set; } = "";
        public string Account { get; set; } = "";
        public string Instrument { get; set; } = "";
        public DateTimeOffset TimeUtc { get; set; }
        public Side Side { get; set; }
        public int Quantity { get; set; }
        public decimal Price { get; set; }
    }

    /// <summary>An entry lot paired with the fill that closed it.</summary>
    public sealed class RoundTripTrade
    {
        public string Account { get; set; } = "";
        public string Instrument { get; set; } = "";
        public Direction Direction { get; set; }
        public int Quantity { get; set; }
        public DateTimeOffset EntryTimeUtc { get; set; }
        public DateTimeOffset ExitTimeUtc { get; set; }
        public decimal EntryPrice { get; set; }
        public decimal ExitPrice { get; set; }
        public decimal PointValue { get; set; }
        /// <summary>USD: price move times quantity and point value, signed by direction.</summary>
        public decimal Pnl { get; set; }
        /// <summary>Negative USD; null until an excursion record is known for the trip.</summary>
        public decimal? Mae { get; set; }
        public decimal? Mfe { get; set; }
    }

    /// <summary>A position from flat back to flat, however it was scaled.</summary>
    public sealed class PositionEpisode
    {
        public string Account { get; set; } = "";
        public string Instrument { get; set; } = "";
        public Direction Direction { get; set; }
        public DateTimeOffset EntryTimeUtc { get; set; }
        public DateTimeOffset ExitTimeUtc { get; set; }
        public bool StopInfoKnown { get; set; }
        public bool HadStop { get; set; }
        public bool StopLoosened { get; set; }
        public decimal Pnl { get; set; }
    }
}
