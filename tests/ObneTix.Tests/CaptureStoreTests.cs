/*
 * Checks that the first CaptureStore load merges three older capture files into one shared
 * captures.json, and that later loads read only that shared file. The test writes a legacy Hansei
 * capture file, an executions file and an excursions file. It loads once and checks the merged
 * executions, point values and excursions. It then deletes two of the source files and loads
 * again.
 */
using System;
using System.IO;
using System.Linq;
using ObneTix.Trades;
using ObneTix.Trades.Capture;
using Xunit;

namespace ObneTix.Tests
{
    public class CaptureStoreTests
    {
        [Fact]
        public void FirstRunMergesLegacyFilesIntoSharedAndLaterLoadsReadShared()
        {
            TestHost.Reset();
            string root = Path.Combine(TestHost.Nt8, "ObneTix");
            var t0 = new DateTimeOffset(2026, 3, 2, 14, 30, 0, TimeSpan.Zero);
            // The legacy file writes Side as a name and carries point values per instrument. The
            // executions file writes Side as a number and repeats e2 with another price and point
            // value.
            string legacy = Path.Combine(root, "Hansei", "captures.json");
            string fills = Path.Combine(root, "sensei-executions.json");
            string excursions = Path.Combine(root, "sensei-excursion.json");
            TestHost.Write(legacy, "{\"Executions\":[" +
                $"{{\"Id\":\"e1\",\"Account\":\"Sim101\",\"Instrument\":\"MES\",\"TimeUtc\":\"{t0:o}\",\"Side\":\"Buy\",\"Quantity\":1,\"Price\":100}}," +
                $"{{\"Id\":\"e2\",\"Account\":\"Sim101\",\"Instrument\":\"MES\",\"TimeUtc\":\"{t0.AddMinutes(5):o}\",\"Side\":\"Sell\",\"Quantity\":1,\"Price\":102}}]," +
                "\"PointValues\":{\"MES\":5}}");
            // e2 again (the legacy one wins), and a second trip; the same id on another account is another fill.
            TestHost.Write(fills, "[" +
                $"{{\"Id\":\"e2\",\"Account\":\"Sim101\",\"Instrument\":\"MES\",\"TimeUtc\":\"{t0.AddMinutes(5):o}\",\"Side\":1,\"Quantity\":1,\"Price\":999,\"PointValue\":50}}," +
                $"{{\"Id\":\"e3\",\"Account\":\"Sim101\",\"Instrument\":\"MES\",\"TimeUtc\":\"{t0.AddMinutes(10):o}\",\"Side\":0,\"Quantity\":2,\"Price\":101}}," +
                $"{{\"Id\":\"e4\",\"Account\":\"Sim101\",\"Instrument\":\"MES\",\"TimeUtc\":\"{t0.AddMinutes(20):o}\",\"Side\":1,\"Quantity\":2,\"Price\":99}}," +
                $"{{\"Id\":\"e1\",\"Account\":\"Sim102\",\"Instrument\":\"MES\",\"TimeUtc\":\"{t0:o}\",\"Side\":0,\"Quantity\":1,\"Price\":100}}]");
            // Builds the key the excursions file is matched by: instrument, entry and exit UTC
            // ticks, both prices, quantity and direction, joined by bars.
            string Sig(DateTimeOffset entry, DateTimeOffset exit, decimal p1, decimal p2, int q) =>
                "MES|" + entry.UtcTicks + "|" + exit.UtcTicks + "|" + p1 + "|" + p2 + "|" + q + "|" + Direction.Long;
            TestHost.Write(excursions, "{" +
                $"\"{Sig(t0, t0.AddMinutes(5), 100m, 102m, 1)}\":{{\"Ver\":2,\"MaeUsd\":12.5,\"MfeUsd\":20}}," +
                $"\"{Sig(t0.AddMinutes(10), t0.AddMinutes(20), 101m, 99m, 2)}\":{{\"Ver\":1,\"MaeUsd\":30,\"MfeUsd\":5}}}}");

            var snap = new CaptureStore().Load();

            // Executions are keyed by account and id, so Sim102|e1 stays beside Sim101|e1 while
            // the repeated Sim101|e2 collapses to one, giving five.
            Assert.Equal(new[] { "Sim101|e1", "Sim101|e2", "Sim101|e3", "Sim101|e4", "Sim102|e1" },
                snap.Executions.Select(e => e.Account + "|" + e.Id).OrderBy(k => k));
            Assert.Equal(102m, snap.Executions.Single(e => e.Account == "Sim101" && e.Id == "e2").Price);
            Assert.Equal(5m, snap.PointValues["MES"]);
            // Only the Ver 2 entry for the e1-e2 trip is kept; its stored MaeUsd of 12.5 comes
            // back as a Mae of -12.5, marked precise.
            var x = Assert.Single(snap.Excursions);
            Assert.Equal((-12.5m, 20m, true, t0), (x.Mae, x.Mfe, x.Precise, x.OpenUtc));
            Assert.True(File.Exists(Path.Combine(CaptureStore.Dir, "captures.json")));
            // The merge leaves all three source files on disk.
            Assert.True(File.Exists(legacy) && File.Exists(fills) && File.Exists(excursions));

            // With two sources gone, a fresh load still finds all five fills, so it reads the
            // shared file.
            File.Delete(legacy);
            File.Delete(fills);
            Assert.Equal(5, new CaptureStore().Load().Executions.Count);
        }
    }
}
