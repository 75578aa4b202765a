/*
 * Checks one full load: no failure text in the load log, 34 hooks and 4 IL hooks applied, one
 * Harmony prefix on SetStateOnHurt.SetFrozen, a registered subtitle string, and shader swaps on
 * bundle materials.
 */
using System.Linq;
using BetterMithrix.Changes;
using HarmonyLib;
using RoR2;
using UnityEngine;
using Xunit;

namespace BetterMithrix.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadInstallsEveryHookAndSwapsBundleShaders()
        {
            Game.Start();
            // Lowercased so that any casing of "failed" is caught.
            Assert.DoesNotContain("failed", Game.loadLog.ToLowerInvariant());
            Assert.Equal(34, Main.hooks.Count(h => h.IsApplied));
            Assert.Equal(4, Main.ILhooks.Count(h => h.IsApplied));
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(SetStateOnHurt), nameof(SetStateOnHurt.SetFrozen))).Prefixes);
            Assert.Equal("God of Design", Language.GetString("BRALERIA_MITHRIX_MAXKARMASUBTITLE"));
            Material[] materials = Modules.Assets.mainBundle.LoadAllAssets<Material>();
            // A swapped bundle material ends up on HGStandard with render queue 3000.
            // matMissingShader still reports Game.MissingShader, so an unresolved shader is left
            // as it was.
            Material swapped = materials.Single(m => m.name == "matBraleriaMithrixBlank");
            Assert.Equal("RoR2/Base/Shaders/HGStandard", swapped.shader.name);
            Assert.Equal(3000, swapped.renderQueue);
            Assert.Equal(Game.MissingShader, materials.Single(m => m.name == "matMissingShader").shader.name);
        }
    }
}
