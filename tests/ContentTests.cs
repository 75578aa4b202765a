/*
 * Checks, once the game has started, the content the plugin registers and the edits it makes to
 * stock assets. These are skill, AI, body, projectile and effect values, each read back from the
 * loaded prefab or asset. Stock assets are fetched synchronously through Addressables. Plugin-made
 * objects are read from the static fields of Effects, Projectiles and BuffDefs. Every test calls
 * Game.Start first, so those fields and the content pack are filled before any lookup. Values said
 * to be doubled or scaled are measured against a freshly created default component rather than a
 * hard-coded number.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BetterMithrix.Changes;
using BetterMithrix.Modules;
using EntityStates.BrotherMonster;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using K = RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Brother_Karma;
using P = RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Brother;
using Spin = Rewired.ComponentControls.Effects.RotateAroundAxis;

namespace BetterMithrix.Tests
{
    public class ContentTests
    {
        /// <summary>
        /// Expected tint of recoloured ghost materials and the gravity orb's particles and light.
        /// </summary>
        static readonly Color Blue = new Color(0.4f, 0.6f, 1f, 1f);
        /// <summary>
        /// Blocks on WaitForCompletion, so each asset is fully loaded before its fields are read.
        /// </summary>
        static T Load<T>(string a) => Addressables.LoadAssetAsync<T>(a).WaitForCompletion();
        static GameObject Go(string a) => Load<GameObject>(a);
        /// <summary>
        /// Builds a default component on a new object, giving the baseline that scaled values are
        /// compared against.
        /// </summary>
        static T Fresh<T>() where T : Component => Simulation.CreatePrefab("fresh").AddComponent<T>();
        /// <summary>
        /// Copies a NamedAssetCollection into an array by index so it can be handed to SameSet.
        /// </summary>
        static T[] Items<T>(NamedAssetCollection<T> c) => Enumerable.Range(0, c.Length).Select(i => c[i]).ToArray();
        /// <summary>
        /// The ten effect prefabs the plugin must build and register; shared by the pack and effect
        /// tests.
        /// </summary>
        static GameObject[] AllEffects => new[] { Effects.hammerBlastPrefab, Effects.pillarWarningEffect, Effects.gravityImpactEffect,
            Effects.gravityCleanseEffect, Effects.gravityOrbEffect, Effects.gravityOrbArrivalEffect, Effects.fireWaveEffect,
            Effects.fireWaveEffect2, Effects.crawlerGhostPrefab, Effects.shockwaveEffect };

        /// <summary>
        /// Asserts that got holds exactly the elements of want, in any order.
        /// </summary>
        static void SameSet<T>(T[] want, T[] got)
        {
            // Rejects duplicates in want; without this, equal length plus containment would not
            // prove the two sets are equal.
            Assert.Equal(want.Length, want.Distinct().Count());
            Assert.Equal(want.Length, got.Length);
            Assert.All(want, w => { Assert.NotNull(w); Assert.Contains(w, got); });
        }

        [Fact]
        public void PackHoldsPluginEffectsBuffsAndProjectiles()
        {
            Game.Start();
            Assert.Equal(BetterMithrixPlugin.Guid, Game.pack.identifier);
            // Effect defs are compared by their prefab, since the fields hold prefabs rather than
            // defs.
            SameSet(AllEffects, Items(Game.pack.effectDefs).Select(d => d.prefab).ToArray());
            SameSet(new[] { BuffDefs.CrippleFogDebuff, BuffDefs.GravityDebuff, BuffDefs.FireWaveBuff }, Items(Game.pack.buffDefs));
            SameSet(new[] { Projectiles.flamePillarMovingPrefab, Projectiles.hammerFirePrefab, Projectiles.hurtSpikePrefab, Projectiles.shockwaveCrawlerLeft,
                Projectiles.shockwaveCrawlerRight, Projectiles.fistCrystalWavePrefab, Projectiles.fireRingCrystalPrefab }, Items(Game.pack.projectilePrefabs));
        }

        [Fact]
        public void OnLoadTunesSkillDefsAndStateStatics()
        {
            Game.Start();
            // Checks recharge time, max stock and recharge stock in one tuple, where recharge
            // stock must equal max stock. For example, FistSlam recharges every 5.5 s and refills
            // all 3 charges at once.
            void Skill(string a, float recharge, int stock = 1)
            {
                var s = Load<SkillDef>(a);
                Assert.Equal((recharge, stock, stock), (s.baseRechargeInterval, s.baseMaxStock, s.rechargeStock));
            }
            Skill(P.SprintBash_asset, 8f); Skill(P.ItemGift_asset, 10f); Skill(P.FistSlam_asset, 5.5f, 3);
            Skill(P.FireLunarShardsHurt_asset, 8f, 5); Skill(K.LunarWispAttack_asset, 40f); Skill(K.LunarExploderMortarStorm_asset, 20f);
            Assert.True(Load<SkillDef>(P.FistSlam_asset).fullRestockOnAssign);
            // Static fields on entity state classes, set while the plugin loads.
            Assert.Equal(5f, EnterSkyLeap.extraFusePerSkyLeapBomb);
            Assert.Equal(8, UltExitState.requiredKarmaForSpires);
        }

        [Fact]
        public void BossPatternBodiesAndAIAreTuned()
        {
            Game.Start();
            var data = Load<BrotherUltPattern>(P.Ult_default_asset).projectileData;
            Assert.NotEmpty(data);
            // Every entry of the ult pattern must fire 4 projectiles spaced 90 degrees apart.
            Assert.All(data, d => Assert.Equal((4, 90f), (d.projectileCount, d.angleOffset)));
            Assert.Equal(2f, Go(P.BrotherHurtBody_prefab).GetComponent<CharacterBody>().baseMoveSpeed);
            var body = Go(P.BrotherBody_prefab).GetComponent<CharacterBody>();
            Assert.Equal((1200f, 360f), (body.baseMaxHealth, body.levelMaxHealth));
            // Marks a driver limit that is left unbounded, for health fraction or distance.
            float inf = float.PositiveInfinity;
            void Drivers(string master, bool prioritize, params (string, float, float)[] want)
            {
                var go = Go(master);
                Assert.Equal(prioritize, go.GetComponent<BaseAI>().prioritizePlayers);
                // Compares the full sequence in GetComponents order, so both the set of drivers
                // and their order are fixed.
                Assert.Equal(want, go.GetComponents<AISkillDriver>().Select(d => (d.customName, d.maxUserHealthFraction, d.maxDistance)));
            }
            Drivers(P.BrotherMaster_prefab, true, ("Leap to Center", 0.85f, inf), ("CastUlt", 0.9f, inf), ("SprintBash", inf, 70f), ("WeaponSlam", inf, 15f));
            Drivers(P.BrotherHurtMaster_prefab, true, ("SlamGround", inf, 20f), ("HealBeam", 0.65f, inf), ("MortarStorm", 0.65f, inf),
                ("LaserStorm", 0.65f, inf), ("FireShards", inf, 100f));
            Drivers(P.BrotherThroneMaster_prefab, false, ("WaitOnThrone", inf, inf));
        }

        [Fact]
        public void ModifyProjectilesTunesStockProjectiles()
        {
            Game.Start();
            Assert.Equal(float.PositiveInfinity, Go(P.BrotherFirePillar_prefab).GetComponent<ProjectileDotZone>().lifetime);
            var wave = Go(P.BrotherSunderWave_prefab);
            // Velocity 60 over a 6 s lifetime gives a reach of 360 units.
            var mover = wave.GetComponent<Main.ProjectileShockwaveController>();
            Assert.Equal((60f, 6f), (mover.velocity, mover.lifetime));
            // The cast lets ?? chain two unrelated component types; the result is null only if
            // both are absent.
            Assert.Null(wave.GetComponent<ProjectileCharacterController>() ?? (Component)wave.GetComponent<CharacterController>());
            // The wave starts thin in X and Z and, per the next check, grows in those axes up to a
            // scale of 5.
            Assert.Equal(new Vector3(0.1f, 1f, 0.1f), wave.transform.localScale);
            var grow = wave.GetComponent<ProjectileScaleOverLifetime>();
            Assert.Equal((true, false, true, 5f, 5f), (grow.expandX, grow.expandY, grow.expandZ, grow.maxXScale, grow.maxZScale));
            var ghost = Go(P.BrotherSunderWaveGhost_prefab);
            Assert.True(ghost.GetComponent<ProjectileGhostController>().inheritScaleFromProjectile);
            var ps0 = Fresh<ParticleSystem>().main;
            var r0 = Fresh<ParticleSystemRenderer>();
            // Each ghost particle system must last 6 s, matching the wave's lifetime, and hold
            // twice the default particle cap.
            Assert.All(ghost.GetComponentsInChildren<ParticleSystem>(), p => Assert.Equal((6f, ps0.maxParticles * 2), (p.main.duration, p.main.maxParticles)));
            Assert.All(ghost.GetComponentsInChildren<ParticleSystemRenderer>(), r =>
            {
                Assert.Equal(r0.maxParticleSize * 2f, r.maxParticleSize);
                Assert.Equal(Blue, r.sharedMaterial.color);
            });
            // Covers the two stock shard prefabs plus the plugin's hurt spike, which must share
            // the same light and steering.
            foreach (var shard in new[] { Go(P.LunarShardProjectile_prefab), Go(K.LunarShardProjectileKarma_prefab), Projectiles.hurtSpikePrefab })
            {
                Assert.Equal(new Color(0.4f, 0.7f, 1f), Assert.Single(shard.GetComponents<Light>()).color);
                var s = shard.GetComponent<ProjectileSteerTowardTarget>();
                Assert.Equal((true, 0f, 200f, 200f, -450f), (s.modifySpeedOverTime, s.minRotationSpeed, s.maxRotationSpeed, s.rotationSpeed, s.rotationChangePerSecond));
                // Only the stock shards keep ProjectileIncreaseSpeedOverTime; the hurt spike must
                // lack it.
                Assert.Equal(shard != Projectiles.hurtSpikePrefab, shard.GetComponent<ProjectileIncreaseSpeedOverTime>() != null);
            }
            Assert.Null(Go(P.BrotherUltLineGhost_prefab).transform.Find("Size/IndicatorFX/Decal"));
            // The break effect's shake amplitude must come out at 1.
            Assert.Equal(2f * 0.5f, Go(K.KarmaSpikeBreakEffect_prefab).GetComponent<ShakeEmitter>().wave.amplitude);
        }

        [Fact]
        public void RegisterProjectilesBuildsSevenPrefabs()
        {
            Game.Start();
            var flame = Projectiles.flamePillarMovingPrefab;
            var fc = flame.GetComponent<ProjectileController>();
            // The ghost is set as a direct prefab reference with no address, on the moving flame
            // pillar.
            Assert.Equal((Go(P.BrotherFirePillarGhost_prefab), null), (fc.ghostPrefab, fc.ghostPrefabAddress));
            var fz = flame.GetComponent<ProjectileDotZone>();
            Assert.Equal((20f, 3f, 0.5f), (fz.fireFrequency, fz.resetFrequency, fz.overlapProcCoefficient));
            var hammer = Projectiles.hammerFirePrefab;
            Assert.Equal(Vector3.one * 1.25f, hammer.transform.localScale);
            var hz = hammer.GetComponent<ProjectileDotZone>();
            Assert.Equal((10f, 2f, 60f), (hz.fireFrequency, hz.resetFrequency, hz.lifetime));
            Assert.Equal(Vector3.one * 1.25f, Projectiles.hurtSpikePrefab.transform.localScale);
            // The two crawlers are mirrored: the left one turns at -20 and the right one at +20.
            foreach (var (crawler, sign) in new[] { (Projectiles.shockwaveCrawlerLeft, -1f), (Projectiles.shockwaveCrawlerRight, 1f) })
            {
                // Chained ?? with a final cast, so the assertion fails if any of the three
                // components remains.
                Assert.Null(crawler.GetComponent<ProjectileCharacterController>() ?? crawler.GetComponent<CharacterController>() ?? (Component)crawler.GetComponent<Spin>());
                var cc = crawler.GetComponent<ProjectileController>();
                Assert.Equal((Effects.crawlerGhostPrefab, null), (cc.ghostPrefab, cc.ghostPrefabAddress));
                var z = crawler.GetComponent<ProjectileDotZone>();
                Assert.Equal((20f, 2f, 5f, null), (z.fireFrequency, z.resetFrequency, z.lifetime, z.impactEffect));
                var rot = crawler.GetComponent<Main.ProjectileShockwaveRotationController>();
                Assert.Equal((sign * 20f, 60f, 5f), (rot.rotationSpeed, rot.velocity, rot.lifetime));
            }
            var stock = Go(K.KarmaSpikeCrawler__XXSmall__Spiraling_prefab).GetComponent<ProjectileFireChildren>();
            var fist = Projectiles.fistCrystalWavePrefab.GetComponent<ProjectileFireChildren>();
            // The fist wave fires three more children than the stock crawler.
            Assert.Equal(stock.count + 3, fist.count);
            // Duration is stretched in proportion to count, so the spacing between children stays
            // the same. If the stock fired 8 over 2 s, the fist would fire 11 over 2.75 s, still
            // one every 0.25 s.
            Assert.Equal(stock.duration * (stock.count + 3) / stock.count, fist.duration, 5);
            Assert.Equal((0.6f, true), (fist.childDamageCoefficient, fist.doNotDestroyOnDuration));
            Assert.Same(stock.childProjectilePrefab, fist.childProjectilePrefab);
            var ring = Projectiles.fireRingCrystalPrefab;
            var rc = ring.GetComponent<ProjectileFireChildren>();
            // The ring fires three fewer children than the stock crawler and runs 0.5 s longer.
            Assert.Equal((stock.count - 3, stock.duration + 0.5f), (rc.count, rc.duration));
            var spin = ring.GetComponent<Spin>();
            // The ring spins in reverse, with its slow rotation 25% faster than the stock
            // crawler's.
            Assert.Equal((true, stock.GetComponent<Spin>().slowRotationSpeed * 1.25f), (spin.reverse, spin.slowRotationSpeed));
        }

        [Fact]
        public void RegisterEffectsMakesTenEffectsAndSkipsMissingAddress()
        {
            Game.Start();
            Assert.All(AllEffects, e =>
            {
                var vfx = e.GetComponent<VFXAttributes>();
                // Each effect must have an EffectComponent, a DestroyOnTimer, Always priority, and
                // pooling disabled. Each must also appear in exactly one effect def, so none is
                // registered twice.
                Assert.Equal((true, true, VFXAttributes.VFXPriority.Always, true, 1), (e.GetComponent<EffectComponent>() != null,
                    e.GetComponent<DestroyOnTimer>() != null, vfx.vfxPriority, vfx.DoNotPool, Effects.effectDefs.Count(d => d.prefab == e)));
            });
            var orb = Effects.gravityOrbEffect.GetComponent<ParticleSystem>().main;
            var light = Effects.gravityOrbEffect.GetComponent<Light>();
            var ps0 = Fresh<ParticleSystem>().main;
            // The orb's particle start colour and light are blue, and its start size and light
            // range are double the defaults.
            Assert.Equal((Blue, Blue, ps0.startSize.constant * 2f, Fresh<Light>().range * 2f), (orb.startColor.color, light.color, orb.startSize.constant, light.range));
            // The default start colour, taken as the untinted baseline.
            Color white = ps0.startColor.color;
            // These three effects must keep the default particle colour and not be tinted.
            foreach (var off in new[] { Effects.pillarWarningEffect, Effects.crawlerGhostPrefab, Effects.hammerBlastPrefab })
                Assert.All(off.GetComponentsInChildren<ParticleSystem>(), p => Assert.Equal(white, p.main.startColor.color));
            Assert.NotNull(Effects.gravityCleanseEffect.GetComponent<Main.GravityCleanseEffectManager>());

            // The pillar warning must still exist after 0.48 s and be gone one step later, which
            // pins its DestroyOnTimer to that window.
            var warning = UnityEngine.Object.Instantiate(Effects.pillarWarningEffect);
            Simulation.Run(0.48f);
            Assert.True(warning);
            Simulation.Step();
            Assert.False(warning);

            const string missing = "RoR2/Base/NoSuch/NoSuchEffect.prefab";
            int defs = Effects.effectDefs.Count;
            // CloneObject is private and static, so it is reached through reflection.
            var clone = typeof(Effects).GetMethod("CloneObject", BindingFlags.NonPublic | BindingFlags.Static);
            TextWriter console = Console.Out;
            var log = new StringWriter();
            // Console output is captured to read the warning that CloneObject logs.
            Console.SetOut(log);
            object result;
            // The finally block restores the console even if the invoked method throws.
            try { result = clone.Invoke(null, new object[] { missing, "X", Blue, Blue, 1f, 0f, true, "", false, true, false }); }
            finally { Console.SetOut(console); }
            // An address that loads nothing yields null, logs a warning naming the address, and
            // adds no effect def.
            Assert.Null(result);
            Assert.Contains(log.ToString().Split('\n'), l => l.StartsWith("[Warning") && l.Contains(missing + " is null!"));
            Assert.Equal(defs, Effects.effectDefs.Count);
        }
    }
}
