/*
 * Loads with a legacy config file present and checks that every feature is enabled, that each
 * default is written to PoVTreeHelper.cfg, and that SortByDistance carries over.
 */
using System.IO;
using BepInEx;
using Xunit;

namespace PoVTreePlanner.Tests
{
    public sealed class LoadTests : Host
    {
        [Fact]
        public void LoadEnablesEveryFeatureAndMovesTheLegacySettings()
        {
            SkillTree();
            Directory.CreateDirectory(Paths.ConfigPath);
            // The file under the older name holds only the sort setting; finding it true
            // afterwards shows the value was moved.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "dorvotix.povtreeplanner.cfg"), "[Display]\nSortByDistance = true\n");
            Load();

            Assert.Contains("Ready: catalogue enabled; routing enabled; distance sorting enabled.", Log);
            string saved = File.ReadAllText(Path.Combine(Paths.ConfigPath, "PoVTreeHelper.cfg"));
            foreach (string setting in new[] { "UnallocatedEffects = true", "AutoRouteOnClick = true", "EffectContentView = true", "SortByDistance = true" })
                Assert.Contains(setting, saved);
            Assert.True(Plugin.SortByDistance.Value);
        }
    }
}
