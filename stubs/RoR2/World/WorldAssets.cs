// Stand-in for the game's (RoR2) non-character assets in the addressable catalog: projectiles, ghosts, effects, fog, safe zone, materials, shader, spawn cards and the ult pattern.
using RoR2.Projectile;
using Rewired.ComponentControls.Effects;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Paths = RoR2BepInExPack.GameAssetPathsBetter;

namespace RoR2
{
    public static partial class GameAssets
    {
        static void RegisterWorldAssets() => WorldAssets.Register();
    }

    internal static class WorldAssets
    {
        private const string shaderAddress = "RoR2/Base/Shaders/HGStandard.shader";

        /// <summary>
        /// Each address is tied to a builder here; Unity's Addressables have no such registration
        /// and load prebuilt assets listed in the content catalog.
        /// </summary>
        internal static void Register()
        {
            Addressables.Register(shaderAddress, () => new Shader { name = "RoR2/Base/Shaders/HGStandard" });
            Addressables.Register(Paths.RoR2_Base_moon.matMoonArenaWall_mat, () => Mat("matMoonArenaWall"));
            Addressables.Register(Paths.RoR2_Base_Brother_Karma.matLunarTornado_mat, () => Mat("matLunarTornado"));

            // Projectiles.
            Addressables.Register(Paths.RoR2_Base_Brother.BrotherSunderWave_prefab, () => SunderWave("BrotherSunderWave", Paths.RoR2_Base_Brother.BrotherSunderWaveGhost_prefab));
            Addressables.Register(Paths.RoR2_Base_Brother.BrotherSunderWave__Energized_prefab, () => SunderWave("BrotherSunderWave, Energized", Paths.RoR2_Base_Brother.BrotherSunderWave__Energized_Ghost_prefab));
            Addressables.Register(Paths.RoR2_Base_Brother.BrotherFirePillar_prefab, () => DotZone(Projectile("BrotherFirePillar", Paths.RoR2_Base_Brother.BrotherFirePillarGhost_prefab), 10f));
            Addressables.Register("RoR2/DLC2/FalseSonBoss/FalseSonFissurePillar.prefab", () =>
            {
                GameObject pillar = DotZone(Projectile("FalseSonFissurePillar", null), 5f);
                pillar.GetComponent<ProjectileController>().ghostPrefabAddress = "RoR2/DLC2/FalseSonBoss/FalseSonFissurePillarGhost.prefab";
                return pillar;
            });
            Addressables.Register(Paths.RoR2_Base_Brother.BrotherUltTubeProjectile_prefab, () => Projectile("BrotherUltTubeProjectile", Paths.RoR2_Base_Brother.BrotherUltTubeGhost_prefab));
            Addressables.Register(Paths.RoR2_Base_Brother.LunarShardProjectile_prefab, () => Shard("LunarShardProjectile"));
            Addressables.Register(Paths.RoR2_Base_Brother_Karma.LunarShardProjectileKarma_prefab, () => Shard("LunarShardProjectileKarma"));
            Addressables.Register(Paths.RoR2_Base_Brother_Karma.KarmaSpikeXSmall_prefab, () => Projectile("KarmaSpikeXSmall", null));
            Addressables.Register(Paths.RoR2_Base_Brother_Karma.KarmaSpikeCrawler__XXSmall__Spiraling_prefab, () =>
            {
                GameObject crawler = Projectile("KarmaSpikeCrawler (XXSmall) Spiraling", null);
                var children = crawler.AddComponent<ProjectileFireChildren>();
                children.count = 8;
                children.duration = 1.5f;
                children.childProjectilePrefab = Load(Paths.RoR2_Base_Brother_Karma.KarmaSpikeXSmall_prefab);
                children.spawnEffect = Load(Paths.RoR2_Base_Brother_Karma.KarmaSpikeBreakEffect_prefab);
                children.alignChildWithOverrideSpawn = true;
                crawler.AddComponent<RotateAroundAxis>().slowRotationSpeed = 90f;
                return crawler;
            });
            Addressables.Register(Paths.RoR2_Base_Brother_Karma.LunarCrawlerLeft_prefab, () => Crawler("LunarCrawlerLeft"));
            Addressables.Register(Paths.RoR2_Base_Brother_Karma.LunarCrawlerRight_prefab, () => Crawler("LunarCrawlerRight"));
            Addressables.Register(Paths.RoR2_Base_Brother_Karma.LunarCrawlerWeaponSlam_prefab, () => Crawler("LunarCrawlerWeaponSlam"));
            Addressables.Register(Paths.RoR2_Base_LunarExploder.LunarExploderProjectileDotZone_prefab, () => DotZone(Projectile("LunarExploderProjectileDotZone", null), 6f));

            // Ghosts.
            Addressables.Register(Paths.RoR2_Base_Brother.BrotherSunderWaveGhost_prefab, () => Ghost("BrotherSunderWaveGhost", "Wave", "Debris"));
            Addressables.Register(Paths.RoR2_Base_Brother.BrotherSunderWave__Energized_Ghost_prefab, () => Ghost("BrotherSunderWave, Energized_Ghost", "Wave", "Debris"));
            Addressables.Register(Paths.RoR2_Base_Brother.BrotherFirePillarGhost_prefab, () => Ghost("BrotherFirePillarGhost", "Flames"));
            Addressables.Register(Paths.RoR2_Base_Brother.BrotherUltLineGhost_prefab, () =>
            {
                GameObject ghost = Ghost("BrotherUltLineGhost");
                Particles(Child(Child(Child(ghost, "Size"), "IndicatorFX"), "Decal"));
                return ghost;
            });
            Addressables.Register(Paths.RoR2_Base_Brother.BrotherUltTubeGhost_prefab, () =>
            {
                GameObject ghost = Ghost("BrotherUltTubeGhost");
                ghost.AddComponent<EntityLogic.DelayedEvent>();
                GameObject size = Child(ghost, "Size");
                Particles(Child(size, "IndicatorFX"));
                Child(size, "EarlySFX");
                return ghost;
            });
            Addressables.Register(Paths.RoR2_Base_Brother_Karma.LunarCrawlerGhost_prefab, () =>
            {
                GameObject ghost = Ghost("LunarCrawlerGhost");
                GameObject container = Child(ghost, "Container");
                Particles(Child(container, "Dust"));
                Particles(Child(container, "Debris"));
                return ghost;
            });

            // Effects.
            Addressables.Register(Paths.RoR2_Base_Common_VFX.OmniExplosionVFXSoft_prefab, () => Effect("OmniExplosionVFXSoft", true));
            Addressables.Register(Paths.RoR2_Base_Common_VFX.OmniImpactVFXLightning_prefab, () => Effect("OmniImpactVFXLightning", true));
            Addressables.Register(Paths.RoR2_DLC2_Items_ExtraStatsOnLevelUp.ExtraStatsOnLevelUpEffect_prefab, () => Effect("ExtraStatsOnLevelUpEffect", false, "Ring"));
            Addressables.Register(Paths.RoR2_DLC2_Seeker.Meditate7thGateVFX_prefab, () => Effect("Meditate7thGateVFX", true, "Gate"));
            Addressables.Register(Paths.RoR2_Base_LunarSkillReplacements.LunarDetonatorOrbEffect_prefab, () =>
            {
                GameObject orb = Effect("LunarDetonatorOrbEffect", true);
                orb.AddComponent<TrailRenderer>().sharedMaterial = Mat("matLunarDetonatorOrbTrail");
                return orb;
            });
            Addressables.Register(Paths.RoR2_Base_Brother_Karma.LunarGolemDisappearFX_prefab, () => Effect("LunarGolemDisappearFX", false, "Flash", "Sparks"));
            Addressables.Register(Paths.RoR2_Base_Bandit2.Bandit2ResetEffect_prefab, () => Effect("Bandit2ResetEffect", false));
            Addressables.Register(Paths.RoR2_Base_Brother.BrotherRing_prefab, () => Effect("BrotherRing", false));
            Addressables.Register(Paths.RoR2_Base_Brother_Karma.KarmaSpikeBreakEffect_prefab, () =>
            {
                GameObject effect = Effect("KarmaSpikeBreakEffect", false);
                effect.AddComponent<ShakeEmitter>().wave = new Wave { amplitude = 2f, frequency = 10f };
                return effect;
            });

            // Fog, safe zone, spawn cards, the ult pattern.
            Addressables.Register(Paths.RoR2_Base_arena.ArenaFogDamager_prefab, () =>
            {
                GameObject fog = Simulation.CreatePrefab("ArenaFogDamager");
                fog.AddComponent<FogDamageController>();
                return fog;
            });
            Addressables.Register(Paths.RoR2_DLC4.DreadFogSafeZone_prefab, () =>
            {
                GameObject zone = Simulation.CreatePrefab("DreadFogSafeZone");
                GameObject indicator = Child(zone, "RangeIndicator");
                indicator.AddComponent<MeshRenderer>().sharedMaterial = Mat("matDreadFogSafeZone");
                zone.AddComponent<SphereZone>().rangeIndicator = indicator.transform;
                return zone;
            });
            // Spawn cards set only the name and master prefab; fields such as hull size and node
            // graph type stay at defaults, unlike the game's cards, which set them.
            Addressables.Register(Paths.RoR2_Base_LunarGolem.cscLunarGolem_asset, () => Card("cscLunarGolem", StandInHost.LunarGolemMaster));
            Addressables.Register(Paths.RoR2_Base_LunarWisp.cscLunarWisp_asset, () => Card("cscLunarWisp", StandInHost.LunarWispMaster));
            Addressables.Register(Paths.RoR2_Base_LunarExploder.cscLunarExploder_asset, () => Card("cscLunarExploder", StandInHost.LunarExploderMaster));
            Addressables.Register(Paths.RoR2_Base_Brother.Ult_default_asset, () =>
            {
                var pattern = ScriptableObject.CreateInstance<BrotherUltPattern>();
                pattern.name = "Ult_default";
                GameObject line = Projectile("BrotherUltLineProjectile", Paths.RoR2_Base_Brother.BrotherUltLineGhost_prefab);
                var entry = new BrotherUltPattern.ProjectileData { projectilePrefab = line, projectileCount = 6, angleOffset = 60f };
                pattern.projectileData = new[] { entry, entry };
                return pattern;
            });
        }

        private static GameObject Load(string address) => Addressables.LoadAssetAsync<GameObject>(address).WaitForCompletion();

        /// <summary>
        /// Every material is a bare HGStandard material with only a name, whereas the game's
        /// materials carry textures and settings, and many particle ones use other shaders.
        /// </summary>
        private static Material Mat(string name) => new Material(Addressables.LoadAssetAsync<Shader>(shaderAddress).WaitForCompletion()) { name = name };

        private static GameObject Child(GameObject parent, string name)
        {
            GameObject child = Simulation.CreatePrefab(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        private static GameObject Particles(GameObject go)
        {
            go.AddComponent<ParticleSystem>();
            go.AddComponent<ParticleSystemRenderer>().sharedMaterial = Mat("mat" + go.name);
            return go;
        }

        private static GameObject Projectile(string name, string ghostAddress)
        {
            // Projectiles get only a controller and a damage component, without the team filter
            // and network identity that the game's projectile prefabs carry.
            GameObject projectile = Simulation.CreatePrefab(name);
            var controller = projectile.AddComponent<ProjectileController>();
            if (ghostAddress != null) controller.ghostPrefab = Load(ghostAddress);
            projectile.AddComponent<ProjectileDamage>();
            return projectile;
        }

        private static GameObject DotZone(GameObject projectile, float lifetime)
        {
            projectile.AddComponent<ProjectileDotZone>().lifetime = lifetime;
            return projectile;
        }

        private static GameObject SunderWave(string name, string ghostAddress)
        {
            GameObject wave = Projectile(name, ghostAddress);
            var mover = wave.AddComponent<ProjectileCharacterController>();
            mover.lifetime = 5f;
            mover.velocity = 40f;
            wave.AddComponent<CharacterController>();
            return wave;
        }

        private static GameObject Shard(string name)
        {
            GameObject shard = Projectile(name, null);
            shard.AddComponent<ProjectileSteerTowardTarget>();
            return shard;
        }

        private static GameObject Crawler(string name)
        {
            GameObject crawler = SunderWave(name, Paths.RoR2_Base_Brother_Karma.LunarCrawlerGhost_prefab);
            crawler.GetComponent<ProjectileController>().ghostPrefabAddress = Paths.RoR2_Base_Brother_Karma.LunarCrawlerGhost_prefab;
            crawler.AddComponent<RotateAroundAxis>().slowRotationSpeed = 30f;
            DotZone(crawler, 5f);
            return crawler;
        }

        private static GameObject Ghost(string name, params string[] particleChildren)
        {
            GameObject ghost = Particles(Simulation.CreatePrefab(name));
            ghost.AddComponent<ProjectileGhostController>();
            foreach (string child in particleChildren) Particles(Child(ghost, child));
            return ghost;
        }

        // An effect with particles (on the object and on the named children), optionally a light.
        private static GameObject Effect(string name, bool light, params string[] particleChildren)
        {
            GameObject effect = Particles(Simulation.CreatePrefab(name));
            effect.AddComponent<EffectComponent>();
            effect.AddComponent<VFXAttributes>();
            if (light) effect.AddComponent<Light>();
            foreach (string child in particleChildren) Particles(Child(effect, child));
            return effect;
        }

        private static SpawnCard Card(string name, string masterAddress)
        {
            var card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            card.name = name;
            card.prefab = Load(masterAddress);
            return card;
        }
    }
}
