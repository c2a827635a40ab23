using System;
using System.Collections.Generic;

namespace ObneTix.Trades.Capture
{
    /// <summary>
    /// What captures.json holds: deduplicated executions, instrument point values
    /// and exact excursion records.
    /// </summary>
    public sealed class CaptureSnapshot
    {
        /// <summary>
        /// Deduplicated on account plus execution Id when seeded from legacy files; Save writes
        /// whatever list it is given.
        /// </summary>
        public List<Execution> Executions { get; set; } = new List<Execution>();
        public Dictionary<string, decimal> PointValues { get; set; } = new Dictionary<string, decimal>();
        public List<ExcursionRecordDto> Excursions { get; set; } = new List<ExcursionRecordDto>();
    }

    /// <summary>MAE/MFE of one round trip, keyed by account, instrument and open/close span.</summary>
    public sealed class ExcursionRecordDto
    {
        public DateTimeOffset OpenUtc { get; set; }
        public DateTimeOffset CloseUtc { get; set; }
        /// <summary>
        /// Negative USD by convention; migrated values are sign-flipped to match.
        /// </summary>
        public decimal Mae { get; set; }
        public decimal Mfe { get; set; }
        /// <summary>
        /// True only for records migrated from the addon's exact values or computed from bars.
        /// </summary>
        public bool Precise { get; set; }
        public string Account { get; set; } = "";
        public string Instrument { get; set; } = "";
    }
}
