/*
 * Exercises the Fine-tune tab of the Hansei service: adding checklist items from the form and the
 * library, refusing blank prompts and duplicate tags, and the tilt-proof lock on enforcement
 * settings. Each test resets TestHost, builds a service and edits its FineTune view model. It then
 * reads settings, templates, library or tags back through a new LocalStore to see what
 * SaveFineTune persisted.
 */
using System;
using System.Globalization;
using System.Linq;
using ObneTix.Hansei.AddOns;
using ObneTix.Hansei.Core;
using Xunit;

namespace ObneTix.Tests
{
    public class HanseiFineTuneTests
    {
        [Fact]
        public void ItemsAddedByTheFormAndFromTheLibraryAreSavedAndShownOnToday()
        {
            TestHost.Reset();
            var s = TestHost.Hansei();
            var ft = s.Vm.FineTune;
            ft.NewPrompt = "Slept at least seven hours?";
            ft.NewType = "Yes / No";
            ft.NewScored = ft.NewCanBlock = ft.NewBlockOnNo = ft.NewSaveToLibrary = true;
            Assert.True(s.AddNewItem());
            Assert.Equal(("", "Checkbox", false), (ft.NewPrompt, ft.NewType, ft.NewCanBlock));
            s.AddFromLibrary(ft.Library.SelectMany(g => g.Items).Single(c => c.Prompt == "Set my daily loss limit"));
            // Adding changes only the view model; Saved stays false until SaveFineTune runs.
            Assert.False(ft.Saved);

            s.SaveFineTune();

            Assert.True(ft.Saved);
            var pre = new LocalStore().LoadTemplates().Single(t => t.Phase == JournalPhase.PreMarket);
            var added = pre.Items.Single(i => i.Prompt == "Slept at least seven hours?");
            // Yes / No maps to ItemType.YesNo, and ticking block-on-no stores false as the
            // blocking answer.
            Assert.Equal((ItemType.YesNo, true, (bool?)false), (added.Type, added.Score.Enabled, added.Block.BlockingAnswer));
            Assert.Contains(pre.Items, i => i.Prompt == "Set my daily loss limit" && i.Type == ItemType.Checkbox);
            Assert.Equal(pre.Items.Select(i => i.Prompt), s.Vm.Today.Items.Select(i => i.Prompt));
            // NewSaveToLibrary also put the prompt in the "My library" group, which is the single
            // entry LoadLibrary returns.
            Assert.Contains(ft.Library.Single(g => g.Category == "My library").Items, c => c.Prompt == "Slept at least seven hours?");
            Assert.Single(new LocalStore().LoadLibrary());
        }

        [Fact]
        public void ABlankPromptAddsNothing()
        {
            TestHost.Reset();
            var s = TestHost.Hansei();
            int before = s.Vm.FineTune.Items.Count;
            s.Vm.FineTune.NewPrompt = "   ";
            // A whitespace-only prompt is refused, leaving the item count unchanged and the tab
            // still marked saved.
            Assert.False(s.AddNewItem());
            Assert.Equal(before, s.Vm.FineTune.Items.Count);
            Assert.True(s.Vm.FineTune.Saved);
        }

        [Fact]
        public void TiltProofKeepsTheGateFromLooseningAndADisableLiftsOnlyAfterFourHours()
        {
            TestHost.Reset();
            new LocalStore().SaveSettings(new HanseiSettings { EnforceEnabled = true });
            var s = TestHost.Hansei();
            var ft = s.Vm.FineTune;
            ft.TiltProofOn = true;
            // With enforcement already on, switching tilt-proof on locks the controls and persists
            // TiltProof at once, with no save.
            Assert.False(ft.ControlsEnabled);
            Assert.True(new LocalStore().LoadSettings().TiltProof);

            ft.EnforceEnabled = false;
            ft.Threshold = 40;
            // The attempt to turn enforcement off and drop the threshold from 60 to 40 is ignored
            // on save, both on disk and in the view model.
            s.SaveFineTune();
            Assert.True(new LocalStore().LoadSettings().EnforceEnabled);
            Assert.Equal(60, new LocalStore().LoadTemplates().Single(t => t.Phase == JournalPhase.PreMarket).Threshold);
            Assert.Equal((true, 60), (ft.EnforceEnabled, ft.Threshold));

            // Switching off only schedules the lift: the switch stays on, pending is set and the
            // request time is stored as TiltProofDisableAtUtc.
            ft.TiltProofOn = false;
            Assert.Equal((true, true), (ft.TiltProofOn, ft.TiltProofPending));
            Assert.Contains("lifts", ft.TiltProofStatus);
            var asked = DateTimeOffset.Parse(new LocalStore().LoadSettings().TiltProofDisableAtUtc, CultureInfo.InvariantCulture);
            // One second short of four hours after the request nothing changes. At exactly four
            // hours the lock lifts, the controls unlock and TiltProof is saved as false.
            s.TickTiltProof(asked.AddHours(4).AddSeconds(-1));
            Assert.True(ft.TiltProofOn);
            s.TickTiltProof(asked.AddHours(4));
            Assert.Equal((false, true, false), (ft.TiltProofOn, ft.ControlsEnabled, new LocalStore().LoadSettings().TiltProof));

            ft.EnforceEnabled = false;
            s.SaveFineTune();
            Assert.False(new LocalStore().LoadSettings().EnforceEnabled);
        }

        [Fact]
        public void AddedTagsReachTheReviewRowsButDuplicatesAndBlanksAreRefused()
        {
            TestHost.Reset();
            TestHost.StartRegister();
            var ym = TestHost.Instrument("YM TAGS", 5);
            TestHost.Fill(TestHost.Sim101, "tg1", ym, DateTimeOffset.UtcNow.AddSeconds(-20), true, 1, 40000);
            TestHost.Fill(TestHost.Sim101, "tg2", ym, DateTimeOffset.UtcNow, false, 1, 40002);
            var s = TestHost.Hansei();
            var ft = s.Vm.FineTune;
            // The padded tag is trimmed and added. The lowercase repeat is refused as a duplicate
            // and the blank one as empty, leaving only Chased.
            foreach (var tag in new[] { "  Chased  ", "chased", " " })
            {
                ft.NewTradeTag = tag;
                s.AddTradeTag();
            }
            ft.NewPositiveTag = "Waited for my setup";
            s.AddPositiveTag();
            // The positive tag is kept out of CustomTags, yet the review row lists it after the
            // custom tags.
            Assert.Equal(new[] { "Chased" }, ft.CustomTags);

            s.SaveFineTune();

            Assert.Equal(new[] { "Chased" }, new LocalStore().LoadCustomTags());
            var row = s.Vm.Review.Trades.First(r => r.Instrument == "YM TAGS");
            Assert.Equal(new[] { "Chased", "Waited for my setup" }, row.Tags.Select(t => t.Name));
        }
    }
}
