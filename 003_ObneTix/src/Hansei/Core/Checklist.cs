using System;
using System.Collections.Generic;

namespace ObneTix.Hansei.Core
{
    public enum ItemType { Checkbox, AutoVerified, YesNo, Scale, Choice, Text, RequiredText }

    public enum JournalPhase { PreMarket, PostMarket }

    /// <summary>Whether an item counts toward the readiness score.</summary>
    public sealed class ItemScore
    {
        public bool Enabled { get; set; }
    }

    /// <summary>What answer blocks the day: a scale answer at or below Cutoff, or a yes/no answer
    /// equal to BlockingAnswer.</summary>
    public sealed class ItemBlock
    {
        public int? Cutoff { get; set; }
        public bool? BlockingAnswer { get; set; }
        public bool IsActive => Cutoff.HasValue || BlockingAnswer.HasValue;
    }

    public sealed class ChecklistItem
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Prompt { get; set; } = "";
        public bool Required { get; set; }
        public ItemType Type { get; set; }
        public int ScaleMax { get; set; } = 5;
        public string ScaleMinLabel { get; set; } = "";
        public string ScaleMaxLabel { get; set; } = "";
        public List<string> Options { get; set; } = new List<string>();
        public ItemScore Score { get; set; } = new ItemScore();
        public ItemBlock Block { get; set; } = new ItemBlock();
    }

    public sealed class ChecklistTemplate
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "";
        public JournalPhase Phase { get; set; }
        public List<ChecklistItem> Items { get; set; } = new List<ChecklistItem>();
        public bool ReadinessEnabled { get; set; }
        public int Threshold { get; set; } = 60;
    }

    public sealed class ItemAnswer
    {
        public string ItemId { get; set; } = "";
        public bool? Bool { get; set; }
        public int? Number { get; set; }
        public string Text { get; set; }
        public string Choice { get; set; }
    }

    /// <summary>One day's pre-market checklist or post-market review.</summary>
    public sealed class JournalEntry
    {
        public string Id { get; set; } = "";
        public string TradingDay { get; set; } = "";
        public JournalPhase Phase { get; set; }
        public DateTimeOffset UpdatedAt { get; set; }
        public List<ItemAnswer> Answers { get; set; } = new List<ItemAnswer>();

        // Pre-market: the lockout anchor it was locked in for, its readiness score and verdict.
        public string GateAnchor { get; set; } = "";
        public int ReadinessScore { get; set; }
        public bool Cleared { get; set; }

        // Post-market: the trader's notes, each trade's tags by trade key, and Sensei's day review.
        public string Notes { get; set; } = "";
        public Dictionary<string, List<string>> TradeTags { get; set; } = new Dictionary<string, List<string>>();
        public string SenseiReview { get; set; } = "";
    }
}
