// Stand-in for NinjaTrader 8's historical data request (NinjaTrader.Data), part of the host
// program that is not rebuilt here. A BarsRequest answers from the bars a caller stored for an
// instrument with BarsRequest.Store, limited to the requested span: tick bars stamped at their
// trade, 1-minute bars stamped at their close.
using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Cbi;

namespace NinjaTrader.Data
{
    public enum BarsPeriodType { Tick, Second, Minute, Day }
    public enum MergePolicy { DoNotMerge }

    public class TradingHours { }

    public class BarsPeriod
    {
        public BarsPeriodType BarsPeriodType { get; set; }
        public int Value { get; set; }
    }

    public class Bars
    {
        private readonly List<(DateTime Time, double High, double Low)> _bars;
        internal Bars(List<(DateTime, double, double)> bars) { _bars = bars; }

        public int Count => _bars.Count;
        public DateTime GetTime(int index) => _bars[index].Time;
        public double GetHigh(int index) => _bars[index].High;
        public double GetLow(int index) => _bars[index].Low;
    }

    public class BarsRequest : IDisposable
    {
        private static readonly Dictionary<(string, BarsPeriodType), List<(DateTime, double, double)>> Stored =
            new Dictionary<(string, BarsPeriodType), List<(DateTime, double, double)>>();

        private readonly Instrument _instrument;
        private readonly DateTime _from, _to;

        public BarsRequest(Instrument instrument, DateTime from, DateTime to)
        {
            _instrument = instrument;
            _from = from;
            _to = to;
        }

        public BarsPeriod BarsPeriod { get; set; }
        public MergePolicy MergePolicy { get; set; }
        public TradingHours TradingHours { get; set; }
        public Bars Bars { get; private set; }

        /// <summary>Stores an instrument's bars of one period type (Tick, or 1-minute Minute bars),
        /// times in the host's time zone.</summary>
        public static void Store(string instrument, BarsPeriodType type, IEnumerable<(DateTime Time, double High, double Low)> bars)
        {
            lock (Stored) Stored[(instrument, type)] = bars.OrderBy(b => b.Time).ToList();
        }

        public void Request(Action<BarsRequest, ErrorCode, string> callback)
        {
            var type = BarsPeriod.BarsPeriodType;
            // A minute bar stamped at its close covers the minute before its stamp.
            var last = type == BarsPeriodType.Tick ? _to : _to.AddMinutes(1);
            List<(DateTime, double, double)> all;
            lock (Stored) Stored.TryGetValue((_instrument.FullName, type), out all);
            Bars = new Bars((all ?? new List<(DateTime, double, double)>())
                .Where(b => b.Item1 >= _from && b.Item1 <= last).ToList());
            callback(this, ErrorCode.NoError, "");
        }

        public void Dispose() { }
    }
}
