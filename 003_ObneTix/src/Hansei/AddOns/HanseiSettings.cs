namespace ObneTix.Hansei.AddOns
{
    /// <summary>
    /// The user's per-platform Hansei settings, persisted locally so the journal works on its own
    /// with no cloud; <see cref="AccountEmail"/> binds them to one account.
    /// </summary>
    public sealed class HanseiSettings
    {
        /// <summary>User's enforcement choice: whether entries are blocked.</summary>
        public bool EnforceEnabled { get; set; }
        /// <summary>Which engine blocks entries: "Hansei" or "Fudoshin".</summary>
        public string EnforceSource { get; set; } = "Hansei";
        /// <summary>
        /// Any scope text containing "session" in any case becomes "Per trading session", and
        /// everything else, null included, becomes "Per day". A blank engine becomes "Hansei".
        /// </summary>
        public HanseiSettings Normalize() { LockoutScope = (LockoutScope ?? "").IndexOf("session", System.StringComparison.OrdinalIgnoreCase) >= 0 ? "Per trading session" : "Per day"; if (string.IsNullOrWhiteSpace(EnforceSource)) EnforceSource = "Hansei"; return this; }
        /// <summary>
        /// Empty until an account is bound.
        /// </summary>
        public string AccountEmail { get; set; } = "";
        public string PreTemplateId { get; set; } = "";
        public string PostTemplateId { get; set; } = "";
        /// <summary>Whether sim accounts are included in the journal.</summary>
        public bool IncludeSimAccounts { get; set; } = true;
        /// <summary>Whether a trade's tags are carried over to the next trade.</summary>
        public bool CopyTagPropagation { get; set; } = true;
        /// <summary>When the readiness lockout resets: "Per day" = the 5pm ET prop-day rollover
        /// (matches TradeCapture.PropDay), "Per trading session" = the ET session open
        /// (Asia 18:00 / London 03:00 / New York 09:30).</summary>
        public string LockoutScope { get; set; } = "Per day";

        /// <summary>Tilt-proof: while on, the Hansei settings are locked against loosening;
        /// turning it off goes through a delayed disable.</summary>
        public bool TiltProof { get; set; }
        /// <summary>When the delayed disable was requested (UTC) — empty until then.</summary>
        public string TiltProofDisableAtUtc { get; set; }
    }
}
