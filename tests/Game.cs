using System;
using System.IO;
using System.Linq;
using BepInEx;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

// The scene, the hooks and the plugin's statics are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BetterMithrix.Tests
{
    // Starts the plugin once the way BepInEx and the game do, then gives each test a fresh scene.
    public static class Game
    {
        public const string MissingShader = "StubbedRoR2/Missing/NoSuchShader";
        public static readonly string loadLog;
        public static readonly Exception loadError;
        public static readonly ContentPack pack;

        static Game()
        {
            // A second bundle material whose shader address loads nothing.
            string bundle = Path.Combine(AppContext.BaseDirectory, Modules.Assets.bundleName);
            if (!File.ReadAllText(bundle).Contains(MissingShader))
                File.AppendAllText(bundle, $"material matMissingShader {MissingShader} 2500\n");
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                PluginLoader.Load<BetterMithrixPlugin>();
                pack = StandInHost.RunContentLoad().First(p => p.identifier == BetterMithrixPlugin.Guid);
                StandInHost.FireOnLoad();
            }
            catch (Exception e)
            {
                loadError = e;
            }
            finally
            {
                Console.SetOut(console);
            }
            loadLog = log.ToString();
        }

        // A fresh scene with the karma and phase the game would have set.
        public static void Start(int karma = 0, int phase = 1)
        {
            Assert.Null(loadError);
            StandInHost.Reset();
            ProjectileManager.instance.fired.Clear();
            EffectManager.spawned.Clear();
            BlastAttack.fired.Clear();
            StandInHost.SetKarma(karma);
            StandInHost.SetPhase(phase);
        }

        public static int Fired(GameObject prefab) => ProjectileManager.instance.fired.Count(f => f.prefab == prefab);

        public static int Spawned(GameObject effect) => EffectManager.spawned.Count(s => s.prefab == effect);
    }
}
