/*
 * Builds the starter checklist templates for the pre-market and post-market phases, and the
 * example items a user can copy into a checklist, grouped by category. Every call returns newly
 * built objects, so a caller can edit a result without changing what later calls return. The
 * starter items carry fixed Ids, while each example prototype takes a new Guid Id from the
 * ChecklistItem defaults.
 */
using System.Collections.Generic;

namespace ObneTix.Hansei.Core
{
    /// <summary>A library card: an item to copy into a checklist.</summary>
    public sealed class ExampleItem
    {
        /// <summary>
        /// Text the example cards are grouped by; several cards share one value.
        /// </summary>
        public string Category { get; set; } = "";
        /// <summary>
        /// The item to copy; only its Prompt and Type are set, and its Id is a new Guid for each
        /// ExampleItem built.
        /// </summary>
        public ChecklistItem Prototype { get; set; } = new ChecklistItem();
    }

    /// <summary>The starter checklists and the built-in example items.</summary>
    public static class ExampleLibrary
    {
        /// <summary>
        /// Readiness is on with a threshold of 60, and only the rested scale and the revenge yes/no
        /// count toward the score. They are also the only items whose Block is active, through
        /// Cutoff = 1 and BlockingAnswer = true.
        /// </summary>
        public static ChecklistTemplate StarterPre() => new ChecklistTemplate
        {
            Id = "starter-pre",
            Name = "Pre-market checklist",
            Phase = JournalPhase.PreMarket,
            ReadinessEnabled = true,
            Threshold = 60,
            Items =
            {
                new ChecklistItem { Id = "pre-rested", Prompt = "How rested and focused do I feel?", Type = ItemType.Scale, ScaleMax = 5,
                    ScaleMinLabel = "Drained", ScaleMaxLabel = "Sharp", Score = { Enabled = true }, Block = { Cutoff = 1 } },
                new ChecklistItem { Id = "pre-news", Prompt = "Checked today's economic calendar", Type = ItemType.Checkbox, Required = true },
                new ChecklistItem { Id = "pre-revenge", Prompt = "Am I trading to win back a loss?", Type = ItemType.YesNo,
                    Score = { Enabled = true }, Block = { BlockingAnswer = true } },
                new ChecklistItem { Id = "pre-bias", Prompt = "Market bias", Type = ItemType.Choice, Options = { "Bullish", "Bearish", "Neutral" } },
                new ChecklistItem { Id = "pre-plan", Prompt = "Today's plan: levels, setups and max loss", Type = ItemType.RequiredText, Required = true },
            }
        };

        /// <summary>
        /// ReadinessEnabled keeps its false default, and no item is scored or blocking, so this
        /// review never gates the day; Threshold keeps its default of 60.
        /// </summary>
        public static ChecklistTemplate StarterPost() => new ChecklistTemplate
        {
            Id = "starter-post",
            Name = "Post-market review",
            Phase = JournalPhase.PostMarket,
            Items =
            {
                new ChecklistItem { Id = "post-plan", Prompt = "Did I follow my plan?", Type = ItemType.YesNo },
                new ChecklistItem { Id = "post-discipline", Prompt = "Rate my discipline today", Type = ItemType.Scale, ScaleMax = 5,
                    ScaleMinLabel = "Poor", ScaleMaxLabel = "Excellent" },
                new ChecklistItem { Id = "post-well", Prompt = "What went well?", Type = ItemType.Text },
                new ChecklistItem { Id = "post-change", Prompt = "What will I do differently tomorrow?", Type = ItemType.Text },
            }
        };

        /// <summary>The example items for one phase, by category.</summary>
        public static List<ExampleItem> Examples(JournalPhase phase)
        {
            // Local helper that sets only category, prompt and type, so a Scale prototype keeps
            // ScaleMax 5 and empty labels, is not Required, and has scoring and blocking off.
            ExampleItem Ex(string category, string prompt, ItemType type) =>
                new ExampleItem { Category = category, Prototype = new ChecklistItem { Prompt = prompt, Type = type } };
            var pre = new List<ExampleItem>
            {
                Ex("Mindset", "How calm do I feel?", ItemType.Scale),
                Ex("Mindset", "Did anything outside trading upset me today?", ItemType.YesNo),
                Ex("Preparation", "Marked the key levels on my charts", ItemType.Checkbox),
                Ex("Preparation", "Which setups am I waiting for?", ItemType.Text),
                Ex("Risk", "Set my daily loss limit", ItemType.Checkbox),
            };
            var post = new List<ExampleItem>
            {
                Ex("Execution", "Did I take only my planned setups?", ItemType.YesNo),
                Ex("Execution", "Did I respect my stops?", ItemType.YesNo),
                Ex("Reflection", "How was my patience today?", ItemType.Scale),
                Ex("Reflection", "One lesson from today", ItemType.Text),
            };
            // Both lists are built on every call; since JournalPhase has two values, PostMarket
            // gets the post list.
            return phase == JournalPhase.PreMarket ? pre : post;
        }
    }
}
