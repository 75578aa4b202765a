/*
 * Drives BetterMithrix the way the game would: it loads the plugin, runs the content load and
 * picks out the plugin's pack, and fires onLoad. It then prints the pack's effect prefabs, buffs
 * and projectile prefabs, how many of the mod's hooks and IL hooks are applied, and the max karma
 * subtitle text.
 */
using System;
using System.Linq;
using BepInEx;
using BetterMithrix;
using RoR2;
using RoR2.ContentManagement;

namespace Example
{
    // Does the host's part: BepInEx loads the plugin, the game collects content packs and fires onLoad.
    public static class Program
    {
        public static void Main()
        {
            PluginLoader.Load<BetterMithrixPlugin>();
            // First throws InvalidOperationException when no collected pack has the plugin's Guid
            // as its identifier.
            ContentPack pack = StandInHost.RunContentLoad().First(p => p.identifier == BetterMithrixPlugin.Guid);
            StandInHost.FireOnLoad();

            Console.WriteLine($"Content pack {pack.identifier}:");
            for (int i = 0; i < pack.effectDefs.Length; i++) Console.WriteLine("  effect     " + pack.effectDefs[i].prefab.name);
            for (int i = 0; i < pack.buffDefs.Length; i++) Console.WriteLine("  buff       " + pack.buffDefs[i].name);
            for (int i = 0; i < pack.projectilePrefabs.Length; i++) Console.WriteLine("  projectile " + pack.projectilePrefabs[i].name);
            Console.WriteLine($"Hooks installed: {BetterMithrix.Changes.Main.hooks.Count(h => h.IsApplied)} hooks, {BetterMithrix.Changes.Main.ILhooks.Count(h => h.IsApplied)} IL hooks");
            Console.WriteLine("Max karma subtitle: " + Language.GetString("BRALERIA_MITHRIX_MAXKARMASUBTITLE"));
        }
    }
}
