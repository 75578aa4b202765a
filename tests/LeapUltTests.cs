/*
 * Drives the sky-leap and ultimate states by setting them on the brother's "Body" machine,
 * stepping the simulation, and counting what ProjectileManager and EffectManager recorded.
 * Game.Start takes karma first and phase second where given, and StandInHost spawns the brother
 * and players and changes karma or phase mid-test. Counts build up through a test unless the fired
 * list is cleared, so each expected number includes everything fired earlier in that test.
 * Main.ConstructManager's constructs list is shared state: SkySpawnState fills it and later
 * refills only its empty slots.
 */
using System.Collections.Generic;
using System.Linq;
using BetterMithrix.Changes;
using BetterMithrix.Modules;
using EntityStates;
using EntityStates.BrotherMonster;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace BetterMithrix.Tests
{
    public class LeapUltTests
    {
        /// <summary>
        /// Picks the first state machine named "Body". First throws if there is none, so every
        /// spawned brother is expected to carry one.
        /// </summary>
        static EntityStateMachine M(CharacterBody b) => b.GetComponents<EntityStateMachine>().First(m => m.customName == "Body");
        /// <summary>
        /// Filters the shared fired list by prefab and copies it with ToList, so later firing does
        /// not change a list already taken.
        /// </summary>
        static List<ProjectileManager.Fired> F(GameObject prefab) => ProjectileManager.instance.fired.Where(f => f.prefab == prefab).ToList();
        /// <summary>
        /// Read again on every access, so after a respawn it shows the current masters. Indexing 0
        /// to 3 relies on four construct slots.
        /// </summary>
        static List<CharacterMaster> C => Main.ConstructManager.constructs;
        /// <summary>
        /// Angle in degrees between the forward vectors of two rotations. The dot product is
        /// clamped to [-1, 1] because rounding can push it just outside, which would make Acos
        /// return NaN. Roll about the forward axis is ignored.
        /// </summary>
        static float Deg(Quaternion a, Quaternion b) => (float)System.Math.Acos(Mathf.Clamp(Vector3.Dot(a * Vector3.forward, b * Vector3.forward), -1f, 1f)) * Mathf.Rad2Deg;
        /// <summary>
        /// Left and right shockwave crawlers added together.
        /// </summary>
        static int Crawlers => Game.Fired(Projectiles.shockwaveCrawlerLeft) + Game.Fired(Projectiles.shockwaveCrawlerRight);

        [Fact]
        public void SkySpawnFillsConstructsAndPhase3Ring()
        {
            Game.Start(5, 3);
            var b = StandInHost.SpawnBrother();
            M(b).SetState(new SkySpawnState());
            // At karma 5 in phase 3, each of the four slots gets a live body at its
            // exploderPositions entry, with 5 BoostHp, 5 BoostDamage, 10 BoostCharacterScale and
            // the lunar affix equipment.
            for (int i = 0; i < 4; i++)
            {
                Assert.True(C[i] && C[i].GetBody());
                Assert.Equal(Main.exploderPositions[i], C[i].GetBody().transform.position);
                Inventory inv = C[i].inventory;
                Assert.Equal(new[] { 5, 5, 10 }, new[] { RoR2Content.Items.BoostHp, RoR2Content.Items.BoostDamage, DLC4Content.Items.BoostCharacterScale }.Select(inv.GetItemCountEffective));
                Assert.Equal(RoR2Content.Equipment.AffixLunar.equipmentIndex, inv.currentEquipmentIndex);
            }
            // The first entry fires one full wave ring and 12 moving flame pillars but no
            // crawlers. Crawlers appear only after karma is raised to 6.
            Assert.Equal(ExitSkyLeap.waveProjectileCount, Game.Fired(ExitSkyLeap.waveProjectilePrefab));
            Assert.Equal(12, Game.Fired(Projectiles.flamePillarMovingPrefab));
            Assert.Equal(0, Crawlers);
            // Snapshot of the masters, so that after the refill only slot 0 can differ.
            var before = C.ToArray();
            C[0].GetBody().healthComponent.Suicide();
            // One step lets the kill take effect. A destroyed Unity object then tests false, so
            // slot 0 reads as empty.
            Simulation.Step();
            NetworkServer.active = false; // a client's sky spawn leaves the slot to the server
            M(b).SetState(new SkySpawnState());
            NetworkServer.active = true;
            Assert.False(C[0]);
            // Karma 6 server entry: slot 0 gets a new master, while the other three stay the same
            // objects.
            StandInHost.SetKarma(6);
            M(b).SetState(new SkySpawnState());
            Assert.True(C[0] && C[0] != before[0]);
            Assert.Equal(before.Skip(1), C.Skip(1));
            // Exactly four monster masters besides the brother, so the refill replaced the dead
            // construct and did not add a fifth.
            Assert.Equal(4, CharacterMaster.readOnlyInstancesList.Count(m => m.teamIndex == TeamIndex.Monster && m.GetBody() != b));
            // Cumulative totals: pillars reach 24 and the first crawlers appear, 12 on each side.
            Assert.Equal(24, Game.Fired(Projectiles.flamePillarMovingPrefab));
            Assert.Equal(12, Game.Fired(Projectiles.shockwaveCrawlerLeft));
            Assert.Equal(12, Game.Fired(Projectiles.shockwaveCrawlerRight));
            StandInHost.SetPhase(1);
            M(b).SetState(new SkySpawnState());
            Assert.Equal(24, Game.Fired(ExitSkyLeap.waveProjectilePrefab));
        }

        [Fact]
        public void LeapExitAtKarma4InPhase3()
        {
            // Karma 4, phase 3, with one player 30 units ahead of the brother.
            Game.Start(4, 3);
            var b = StandInHost.SpawnBrother();
            StandInHost.AddPlayer(new Vector3(0f, 0f, 30f));
            var s = new ExitSkyLeap();
            M(b).SetState(s);
            // At this karma and phase the exit lasts 3.5 s, plans two spires, grants ArmorBoost
            // and swaps the special skill to the ult channel skill def.
            Assert.Equal(3.5f, s.duration);
            Assert.Equal(2, s.spiresToSpawn);
            Assert.True(b.HasBuff(RoR2Content.Buffs.ArmorBoost));
            Assert.Same(UltChannelState.replacementSkillDef, b.skillLocator.special.skillDef);
            // Every construct slot is filled on entry, and a ring of 12 waves plus 12 moving
            // pillars fires at once.
            Assert.All(C, m => Assert.True(m));
            Assert.Equal(12, Game.Fired(ExitSkyLeap.waveProjectilePrefab));
            Assert.Equal(12, Game.Fired(Projectiles.flamePillarMovingPrefab));
            // Timing trace: still 12 waves at 1.16 s, 24 by 1.26 s, and 36 by 3.56 s. Pillars rise
            // to 36 alongside the waves.
            Simulation.Run(1.16f);
            Assert.Equal(12, Game.Fired(ExitSkyLeap.waveProjectilePrefab));
            Simulation.Run(0.1f);
            Assert.Equal(24, Game.Fired(ExitSkyLeap.waveProjectilePrefab));
            Simulation.Run(2.3f);
            Assert.Equal(36, Game.Fired(ExitSkyLeap.waveProjectilePrefab));
            Assert.Equal(36, Game.Fired(Projectiles.flamePillarMovingPrefab));
            // By 3.56 s, just past the 3.5 s duration, no crawlers have fired, both spires have,
            // and the machine is back in Idle.
            Assert.Equal(0, Crawlers);
            Assert.Equal(2, Game.Fired(UltExitState.spirePrefab));
            Assert.IsType<Idle>(M(b).state);
            // Calling the crawler and meteor methods directly after the exit fires none of
            // ExitSkyLeap's own crawler, meteor or wave-side prefabs.
            s.FireCrawlersAuthority();
            s.AttemptFireMeteorStormServer();
            Assert.Equal(0, Game.Fired(ExitSkyLeap.leftCrawlerPrefab) + Game.Fired(ExitSkyLeap.rightCrawlerPrefab) + Game.Fired(ExitSkyLeap.meteorPrefab));
        }

        [Fact]
        public void LeapExitBelowKarma4PhantomAndRingExtras()
        {
            // Karma 3, phase 1, with a second brother 20 units away made into b's phantom.
            Game.Start(3, 1);
            var b = StandInHost.SpawnBrother();
            var ph = StandInHost.SpawnBrother(false, new Vector3(20f, 0f, 0f));
            ph.brotherForm = CharacterBody.BrotherForm.Phantom;
            ph.phantomOwnerBody = b;
            // On entry the phantom kills itself and records b as the last attacker. Every wave it
            // fired is owned by b.
            M(ph).SetState(new ExitSkyLeap());
            Assert.False(ph.healthComponent.alive);
            Assert.Same(b.gameObject, ph.healthComponent.lastHitAttacker);
            Assert.All(F(ExitSkyLeap.waveProjectilePrefab), f => Assert.Same(b.gameObject, f.owner));
            // Below karma 4, no construct is spawned.
            Assert.All(C, m => Assert.False(m));
            // With four spire deployables already on the master, the exit lasts 2.9 s and plans
            // one spire.
            for (int i = 0; i < 4; i++) b.master.AddDeployable(DeployableSlot.BrotherSpire);
            var s = new ExitSkyLeap();
            M(b).SetState(s);
            Assert.Equal(2.9f, s.duration);
            Assert.Equal(1, s.spiresToSpawn);
            // 24 counts the phantom's waves together with this entry's ring.
            Assert.Equal(24, Game.Fired(ExitSkyLeap.waveProjectilePrefab));
            // Trace: unchanged at 1.46 s, one more ring of 12 by 1.56 s, then nothing more through
            // 2.96 s. No moving pillars fire at this karma.
            Simulation.Run(1.46f);
            Assert.Equal(24, Game.Fired(ExitSkyLeap.waveProjectilePrefab));
            Simulation.Run(0.1f);
            Assert.Equal(36, Game.Fired(ExitSkyLeap.waveProjectilePrefab));
            Simulation.Run(1.4f);
            Assert.Equal(36, Game.Fired(ExitSkyLeap.waveProjectilePrefab));
            Assert.Equal(0, Game.Fired(Projectiles.flamePillarMovingPrefab));
            // FireRingAuthority reads karma and phase on each call. At karma 6 in phase 1 it adds
            // 12 pillars and no crawlers. After switching to phase 3, another call adds 12 more
            // pillars and 24 crawlers.
            StandInHost.SetKarma(6);
            s.FireRingAuthority();
            Assert.Equal((12, 0), (Game.Fired(Projectiles.flamePillarMovingPrefab), Crawlers));
            StandInHost.SetPhase(3);
            s.FireRingAuthority();
            Assert.Equal((24, 24), (Game.Fired(Projectiles.flamePillarMovingPrefab), Crawlers));
        }

        [Fact]
        public void LeapBombCrawlersFromGroundOrFromBomb()
        {
            // Karma 6, phase 3. A bomb 50 units up is tried with the floor at 0, with no floor,
            // and with the floor at -200.
            Game.Start(6, 3);
            var b = StandInHost.SpawnBrother();
            var at = new Vector3(5f, 50f, 5f);
            foreach (float? floor in new float?[] { 0f, null, -200f })
            {
                // Only the floor at 0 moves the crawlers down to (5, 0, 5) below the bomb. With
                // null or -200 they start at the bomb's own (5, 50, 5), so a floor 250 below
                // counts the same as none.
                Physics.floorHeight = floor;
                var bomb = new GameObject("Bomb");
                bomb.transform.position = at;
                bomb.AddComponent<ProjectileController>().owner = b.gameObject;
                bomb.AddComponent<EntityStateMachine>().SetState(new SkyLeapBomb());
                // Cleared after setup so that only this bomb's crawlers are counted.
                ProjectileManager.instance.fired.Clear();
                // Runs just past the fuse so that detonation has happened.
                Simulation.Run(SkyLeapBomb.fuseDuration + 0.04f);
                var crawlers = F(Projectiles.shockwaveCrawlerLeft).Concat(F(Projectiles.shockwaveCrawlerRight)).ToList();
                // 24 crawlers, both sides together, all owned by the bomb's owner and not by the
                // bomb object.
                Assert.Equal(24, crawlers.Count);
                Vector3 from = floor == 0f ? new Vector3(5f, 0f, 5f) : at;
                Assert.All(crawlers, f => Assert.True(f.position == from && f.owner == b.gameObject));
            }
            // Puts the static floor back for later tests.
            Physics.floorHeight = 0f;
        }

        [Fact]
        public void LeapGravityOrbsForAirbornePlayers()
        {
            // Runs once just below the gravity-zone karma threshold and once at it.
            int k = EnterSkyLeap.requiredKarmaForGravZone;
            Game.Start(k - 1);
            var b = StandInHost.SpawnBrother();
            StandInHost.AddPlayer(new Vector3(0f, 10f, 20f), false);
            M(b).SetState(new EnterSkyLeap());
            // Below the threshold, even an airborne player gets no gravity orb.
            Assert.Equal(0, Game.Spawned(Effects.gravityOrbEffect));
            Game.Start(k);
            b = StandInHost.SpawnBrother();
            // AddPlayer's last argument marks a grounded player. Only the living airborne player
            // gets an orb and a GravityManager; the grounded and dead players get neither.
            var air = StandInHost.AddPlayer(new Vector3(0f, 10f, 20f), false);
            var ground = StandInHost.AddPlayer(new Vector3(0f, 0f, 20f), true);
            var dead = StandInHost.AddPlayer(new Vector3(0f, 10f, -20f), false);
            dead.healthComponent.Suicide();
            M(b).SetState(new EnterSkyLeap());
            var orb = Assert.Single(EffectManager.spawned, e => e.prefab == Effects.gravityOrbEffect);
            // The orb's genericFloat carries HoldSkyLeap.duration, and no grav-zone projectile is
            // fired.
            Assert.Equal(HoldSkyLeap.duration, orb.data.genericFloat);
            Assert.True(air.GetComponent<Main.GravityManager>());
            Assert.False(ground.GetComponent<Main.GravityManager>() || dead.GetComponent<Main.GravityManager>());
            Assert.Equal(0, Game.Fired(EnterSkyLeap.gravZonePrefab));
        }

        [Fact]
        public void UltWavePatternsAndSpires()
        {
            // Karma 7.
            Game.Start(7);
            var b = StandInHost.SpawnBrother();
            var u = new UltChannelState();
            var fired = ProjectileManager.instance.fired;
            M(b).SetState(u);
            // Each patternStatic entry fires 4 projectiles 90° apart, so entering fires entries ×
            // 4 projectiles and counts no wave.
            Assert.Equal(UltChannelState.patternStatic.projectileData.Length * 4, fired.Count);
            Assert.All(UltChannelState.patternStatic.projectileData, d => Assert.Equal((4, 90f), (d.projectileCount, d.angleOffset)));
            Assert.Equal(0, u.wavesFired);
            fired.Clear();
            // With the last flag true at karma 7, FireWave fires 24 projectiles 30° apart. That
            // matches two rings of 12.
            u.FireWave(b.footPosition, false, true);
            Assert.Equal((24, 1), (fired.Count, u.wavesFired));
            Assert.Equal(30f, Deg(fired[0].rotation, fired[1].rotation), 2);
            StandInHost.SetKarma(6);
            fired.Clear();
            // With the last flag false at karma 6, it fires 18 projectiles 40° apart, which
            // matches two rings of 9. wavesFired stays at 1.
            u.FireWave(b.footPosition, false, false);
            Assert.Equal((18, 1), (fired.Count, u.wavesFired));
            Assert.Equal(40f, Deg(fired[0].rotation, fired[1].rotation), 2);
            StandInHost.SetKarma(8);
            // At karma 8 the exit plans three spires and fires all three within 0.5 s.
            var exit = new UltExitState();
            M(b).SetState(exit);
            Assert.Equal(3, exit.spiresToSpawn);
            Simulation.Run(0.5f);
            Assert.Equal(3, Game.Fired(UltExitState.spirePrefab));
        }

        [Fact]
        public void FistSlamWithFireWaveBuff()
        {
            Game.Start();
            var b = StandInHost.SpawnBrother(true);
            // With FireWaveBuff and zero secondary stock, the slam lasts 5 s and spawns one
            // fire-wave effect on entry.
            b.AddBuff(BuffDefs.FireWaveBuff);
            b.skillLocator.secondary.stock = 0;
            var s = new FistSlam();
            M(b).SetState(s);
            Assert.Equal(5f, s.duration);
            Assert.Equal(1, Game.Spawned(Effects.fireWaveEffect));
            // Setting fist.hitBoxActive to 1 before a step triggers the impact here.
            s.modelAnimator.SetFloat("fist.hitBoxActive", 1f);
            Simulation.Step();
            // The buffed impact fires 12 crystals at 20 units from the feet, refunds one secondary
            // stock and removes the buff. It fires no blast and none of the slam's own waves, only
            // 50 moving pillars.
            var crystals = F(Projectiles.fireRingCrystalPrefab);
            Assert.Equal(12, crystals.Count);
            Assert.All(crystals, f => Assert.Equal(20f, Vector3.Distance(f.position, b.footPosition), 3));
            Assert.Equal(1, b.skillLocator.secondary.stock);
            Assert.False(b.HasBuff(BuffDefs.FireWaveBuff));
            Assert.Empty(BlastAttack.fired);
            Assert.Equal(0, Game.Fired(FistSlam.waveProjectilePrefab));
            Assert.Equal(50, Game.Fired(Projectiles.flamePillarMovingPrefab));
            // Leaving the slam does not cancel the follow-up. A second volley of 50 pillars comes
            // between 0.54 and 0.64 s later, turned 3.6° from the first.
            M(b).SetState(new Idle());
            Simulation.Run(0.54f);
            Assert.Equal(50, Game.Fired(Projectiles.flamePillarMovingPrefab));
            Simulation.Run(0.1f);
            var pillars = F(Projectiles.flamePillarMovingPrefab);
            Assert.Equal(100, pillars.Count);
            Assert.Equal(3.6f, Deg(pillars[0].rotation, pillars[50].rotation), 2);
            // ArmorBoost is still on at 2.74 s after the switch to Idle and gone by 3.04 s.
            Simulation.Run(2.1f);
            Assert.True(b.HasBuff(RoR2Content.Buffs.ArmorBoost));
            Simulation.Run(0.3f);
            Assert.False(b.HasBuff(RoR2Content.Buffs.ArmorBoost));
            NetworkServer.active = false; // a client's slam fires no ring and leaves buff and stock
            b.AddBuff(BuffDefs.FireWaveBuff);
            M(b).SetState(new FistSlam());
            Simulation.Step();
            NetworkServer.active = true;
            // Only the first 12 crystals exist, stock stays at 1, and the buff re-added before the
            // client slam is still there.
            Assert.Equal((12, 1, true), (F(Projectiles.fireRingCrystalPrefab).Count, b.skillLocator.secondary.stock, b.HasBuff(BuffDefs.FireWaveBuff)));
        }

        [Fact]
        public void FistSlamWithoutBuffAndCrystalWavesShifting()
        {
            Game.Start();
            var b = StandInHost.SpawnBrother(true);
            // The hitbox is active before entry, so the first step lands the impact.
            b.modelLocator.modelTransform.GetComponent<Animator>().SetFloat("fist.hitBoxActive", 1f);
            float health = b.healthComponent.combinedHealth;
            var s = new FistSlam();
            M(b).SetState(s);
            // Without the buff, the slam at karma 0 lasts 2 s and costs 2% of combined health. It
            // fires one blast, 10 slam waves and a full ExitSkyLeap ring.
            Assert.Equal(2f, s.duration);
            Simulation.Step();
            Assert.Equal(health * 0.98f, b.healthComponent.combinedHealth, 2);
            Assert.Single(BlastAttack.fired);
            Assert.Equal(10, Game.Fired(FistSlam.waveProjectilePrefab));
            Assert.Equal(ExitSkyLeap.waveProjectileCount, Game.Fired(ExitSkyLeap.waveProjectilePrefab));
            // Still in the slam at 1.94 s and Idle by 2.0 s.
            Simulation.Run(1.94f);
            Assert.Same(s, M(b).state);
            Simulation.Run(0.06f);
            Assert.IsType<Idle>(M(b).state);
            // At the crawler karma, the health cost goes away and each slam fires 12 waves.
            StandInHost.SetKarma(FistSlam.requiredKarmaForCrawlers);
            health = b.healthComponent.combinedHealth;
            // waveCounter is shared static state. Zeroing it fixes the pattern, where every third
            // wave is a crystal wave. The first crystal index goes 2, 1, 0 on successive slams,
            // for example 2, 5, 8, 11 on the first.
            Main.waveCounter = 0;
            foreach (int first in new[] { 2, 1, 0 })
            {
                ProjectileManager.instance.fired.Clear();
                M(b).SetState(new FistSlam());
                Simulation.Step();
                var waves = ProjectileManager.instance.fired.Where(f => f.prefab == FistSlam.waveProjectilePrefab || f.prefab == Projectiles.fistCrystalWavePrefab).ToList();
                Assert.Equal(12, waves.Count);
                Assert.Equal(new[] { first, first + 3, first + 6, first + 9 }, Enumerable.Range(0, 12).Where(i => waves[i].prefab == Projectiles.fistCrystalWavePrefab));
            }
            // No health is lost over the three slams at this karma.
            Assert.Equal(health, b.healthComponent.combinedHealth);
        }
    }
}
