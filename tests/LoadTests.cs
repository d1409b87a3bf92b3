/*
 * Starts a host seeded with an out-of-range setting, then checks the load log, the clamped and
 * rewritten settings file, the Harmony patch on EatFood and a resolved prefab.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace VikingMushrooms.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadBindsWritesClampsPatchesAndResolves()
        {
            using var t = new TestHost("[HelVision]", "MaxMarkedEnemies = 200");
            Assert.Contains("Viking mushrooms 1.0.0 loaded.", t.Log);
            Assert.DoesNotContain("Patch installation failed", t.Log);
            // The seeded 200 must read back clamped to 128.
            Assert.Equal(128f, ModConfig.F("HelVision.MaxMarkedEnemies"));
            string cfg = File.ReadAllText(t.Host.ConfigPath);
            Assert.Contains("MaxMarkedEnemies = 128", cfg);
            // Sections and keys missing from the seed file must be added on load.
            Assert.Contains("[VisualFX]", cfg);
            Assert.Contains("Gamma = ", cfg);
            MethodBase eat = AccessTools.Method(typeof(Player), "EatFood");
            // Harmony lists patch owners by ID, so the plug-in's GUID here shows it patched
            // EatFood.
            Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(eat).Owners);
            Assert.Contains("Prefab verified: MushroomBzerker | $item_mushroombzerker -> Delirium", t.Log);
        }
    }
}
