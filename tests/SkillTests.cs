/*
 * Drives the brother's weapon and body skill states, plus one private Main helper called through
 * reflection, and checks what they fire. Each test starts a game, spawns the brother and players
 * through StandInHost, sets a state on the "Weapon" or "Body" machine, advances the simulation,
 * and reads the recorded projectiles, blasts and effects. Angles between projectiles are compared
 * by yaw only, and positions within a small tolerance, because both come out of floating-point
 * math.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BetterMithrix.Changes;
using BetterMithrix.Modules;
using EntityStates;
using EntityStates.BrotherMonster;
using EntityStates.BrotherMonster.Weapon;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace BetterMithrix.Tests
{
    public class SkillTests
    {
        /// <summary>
        /// Defaults to the "Weapon" machine. Body-driven skills such as the sprint bash and the
        /// slide pass "Body".
        /// </summary>
        static EntityStateMachine M(CharacterBody b, string name = "Weapon") => b.GetComponents<EntityStateMachine>().First(m => m.customName == name);
        static List<ProjectileManager.Fired> Of(GameObject prefab) => ProjectileManager.instance.fired.Where(f => f.prefab == prefab).ToList();
        /// <summary>
        /// Yaw of the forward vector in degrees, measured from +Z toward +X. Pitch is ignored.
        /// </summary>
        static float Yaw(Quaternion q) { Vector3 f = q * Vector3.forward; return Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg; }
        /// <summary>
        /// Smallest yaw difference, wrapped into [0, 180]. For example, yaws 170 and -170 give d =
        /// 340 and a gap of 20.
        /// </summary>
        static float Gap(Quaternion a, Quaternion b) { float d = Math.Abs(Yaw(b) - Yaw(a)) % 360f; return Math.Min(d, 360f - d); }
        /// <summary>
        /// Passes when the vectors differ by less than 0.001 in length. On failure the message
        /// prints both vectors.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, $"{expected.x},{expected.y},{expected.z} vs {actual.x},{actual.y},{actual.z}");

        [Fact]
        public void HammerSlamBlastsBodiesAboveAndFiresRingOrFan()
        {
            GameObject wave = WeaponSlam.waveProjectilePrefab;
            // Phases 1 and 3 at karma 0.
            foreach (int phase in new[] { 1, 3 })
            {
                Game.Start(0, phase);
                CharacterBody brother = StandInHost.SpawnBrother();
                // Hammer at (0, 0, 3): two bodies 20 up share a blast, 60 up and 20 down get one each; too high, too far across, too low get none.
                foreach (var y in new[] { 20f, 21f, 60f, -20f, 150f, 5f }) StandInHost.AddPlayer(new Vector3(y == 21f ? 1f : 0f, y, 3f), false);
                StandInHost.AddPlayer(new Vector3(20f, 20f, 3f), false);
                var slam = new WeaponSlam();
                M(brother).SetState(slam);
                Simulation.Run(1.5f);
                // Blast heights, sorted: one blast at 0, plus the body blasts at -20, 20 and 60.
                Assert.Equal(new[] { -20f, 0f, 20f, 60f }, BlastAttack.fired.Select(b => b.position.y).OrderBy(y => y));
                bool p3 = phase == 3;
                // Phase 3 spaces a full ExitSkyLeap ring at 360 / n and then adds the usual fan.
                // Phase 1 spreads only the fan at arc / n. Only the first n projectiles have their
                // spacing checked.
                int n = p3 ? ExitSkyLeap.waveProjectileCount : WeaponSlam.waveProjectileCount;
                float step = p3 ? 360f / n : WeaponSlam.waveProjectileArc / n;
                var waves = Of(wave);
                Assert.Equal(n + (p3 ? WeaponSlam.waveProjectileCount : 0), waves.Count);
                for (int i = 1; i < n; i++) Assert.Equal(step, Gap(waves[i - 1].rotation, waves[i].rotation), 1);
                var fire = Of(Projectiles.hammerFirePrefab);
                // Phase 3 adds one hammer fire projectile at 3 × damageStat that ignites.
                Assert.Equal(p3 ? 1 : 0, fire.Count);
                if (p3) Assert.Equal((3f * slam.damageStat, DamageType.IgniteOnHit), (fire[0].damage, fire[0].damageTypeOverride.Value.damageType));
                Assert.Equal(0, Game.Fired(WeaponSlam.crystalProjectilePrefab));
                // A direct FireWave call adds nothing in phase 1 and another fan in phase 3.
                slam.FireWave();
                Assert.Equal(waves.Count + (p3 ? WeaponSlam.waveProjectileCount : 0), Game.Fired(wave));
            }
        }

        [Fact]
        public void NearPositionRuleSharesWithinRangeOnly()
        {
            // Private static Main helper called with a position, 100 and the list of earlier
            // positions. The list is read back from the argument array after each call and carried
            // forward.
            MethodInfo rule = typeof(Main).GetMethod("DidWeAlreadyFireNearThisPosition", BindingFlags.Static | BindingFlags.NonPublic);
            var list = new List<Vector3>();
            bool Seen(Vector3 p) { var args = new object[] { p, 100f, list }; bool r = (bool)rule.Invoke(null, args); list = (List<Vector3>)args[2]; return r; }
            // Trace: the origin is new and is stored. (10, 0, 0) lies within 10 of it. (0, 0,
            // 10.1) lies farther than 10 from both earlier points and is stored. (0, 0, 19) is 8.9
            // from it. So 100 acts as a 10-unit radius, and only new positions are appended.
            Assert.False(Seen(Vector3.zero));
            Assert.True(Seen(new Vector3(10f, 0f, 0f)));
            Assert.False(Seen(new Vector3(0f, 0f, 10.1f)));
            Assert.True(Seen(new Vector3(0f, 0f, 19f)));
            Assert.Equal(new[] { Vector3.zero, new Vector3(0f, 0f, 10.1f) }, list);
        }

        [Fact]
        public void SprintBashOrbsPlayersOnceAndFiresPillarsByKarma()
        {
            // Karma 0 and 3 in phase 3, with a living player nearby, an airborne player far away,
            // and one at zero health.
            foreach (int karma in new[] { 0, 3 })
            {
                Game.Start(karma, 3);
                CharacterBody brother = StandInHost.SpawnBrother();
                StandInHost.AddPlayer(new Vector3(0f, 0f, 10f));
                StandInHost.AddPlayer(new Vector3(500f, 40f, 0f), false);
                StandInHost.AddPlayer(new Vector3(5f, 0f, 0f)).healthComponent.health = 0f;
                var bash = new SprintBash();
                M(brother, "Body").SetState(bash);
                // After two fires there are still only two orbs: each living player gets one once,
                // near or far, and the dead player none.
                bash.AuthorityFireAttack();
                bash.AuthorityFireAttack();
                Assert.Equal(2, Game.Spawned(Effects.gravityOrbEffect));
                var pillars = Of(Projectiles.flamePillarMovingPrefab);
                // Pillars fan 18° apart: 3 below karma 3 and 5 from karma 3 up, so 5 pillars span
                // 72°.
                Assert.Equal(karma >= 3 ? 5 : 3, pillars.Count);
                for (int i = 1; i < pillars.Count; i++) Assert.Equal(18f, Gap(pillars[i - 1].rotation, pillars[i].rotation), 1);
            }
        }

        [Fact]
        public void DashMovesAuthorityFlatAlongFacingAndEndsAtDuration()
        {
            Game.Start();
            CharacterBody brother = StandInHost.SpawnBrother();
            // Facing (3, 4, 0) normalised is (0.6, 0.8, 0). The expected motion drops the 0.8
            // without renormalising, and the downward aim does not steer the slide.
            brother.GetComponent<CharacterDirection>().forward = new Vector3(3f, 4f, 0f);
            brother.inputBank.aimDirection = new Vector3(0f, -1f, 1f);
            EntityStateMachine machine = M(brother, "Body");
            var slide = new BaseSlideState();
            machine.SetState(slide);
            Simulation.Step();
            float dt = Time.fixedDeltaTime, d = BaseSlideState.duration;
            // The first step moves 0.6 × curve(dt / duration) × 15 × dt along x, with nothing
            // vertical.
            Near(new Vector3(0.6f * BaseSlideState.speedCoefficientCurve.Evaluate(dt / d) * 15f * dt, 0f, 0f), brother.characterMotor.rootMotion);
            // Steps until the slide leaves, with a cap of 100 steps.
            for (int i = 0; i < 100 && machine.state == slide; i++) Simulation.Step();
            Assert.IsType<Idle>(machine.state);
            // The slide ends on the first step at or past its duration.
            Assert.InRange(slide.fixedAge, d - 1e-4f, d + dt);
            // Without authority the slide neither ends nor moves the body: after 1 s it is still
            // current and root motion is still zero.
            machine.hasAuthority = false;
            brother.characterMotor.rootMotion = Vector3.zero;
            var other = new BaseSlideState();
            machine.SetState(other);
            Simulation.Run(1f);
            Assert.Same(other, machine.state);
            Assert.InRange(other.fixedAge, 0.99f, 1.01f);
            Assert.Equal(Vector3.zero, brother.characterMotor.rootMotion);
        }

        [Fact]
        public void LunarShardsFireHurtSpikesAndScaleDuration()
        {
            Game.Start();
            CharacterBody owner = StandInHost.SpawnBrother(true);
            CharacterBody phantom = StandInHost.SpawnBrother(true, new Vector3(10f, 0f, 0f));
            phantom.brotherForm = CharacterBody.BrotherForm.Phantom;
            phantom.phantomOwnerBody = owner;
            // The owner's damage of 40 feeds the phantom's spikes, each of which deals 10.
            owner.damage = 40f;
            // Duration shrinks as attack speed rises: 0.6 s at speed 2 and 0.5 s at speed 5.
            foreach (var (speed, duration) in new[] { (2f, 0.6f), (5f, 0.5f) })
            {
                phantom.attackSpeed = speed;
                var hurt = new FireLunarShardsHurt();
                M(phantom).SetState(hurt);
                Assert.Equal(duration, hurt.duration, 4);
            }
            var spikes = Of(Projectiles.hurtSpikePrefab);
            // The two entries fire 6 spikes in all, each at speed 80 and damage 10, and owned by
            // the owner rather than the phantom.
            Assert.Equal(6, spikes.Count);
            Assert.All(spikes, s => Assert.Equal((80f, 10f, owner.gameObject), (s.speedOverride, s.damage, s.owner)));
            var shards = new FireLunarShards();
            M(owner).SetState(shards);
            // The owner's shards use coefficient 0.8 and fire one projectile at 0.8 × damageStat.
            Assert.Equal(0.8f, shards.damageCoefficient);
            Assert.Equal(0.8f * shards.damageStat, Of(FireLunarShards.projectilePrefab).Single().damage, 4);
        }

        [Fact]
        public void StaggerGivesFourSecondsOfArmorBoostOnServer()
        {
            Game.Start();
            CharacterBody brother = StandInHost.SpawnBrother();
            // ArmorBoost is still on at 3.9 s and gone by 4.1 s. With the server flag off, a new
            // entry adds none.
            M(brother, "Body").SetState(new StaggerEnter());
            Simulation.Run(3.9f);
            Assert.True(brother.HasBuff(RoR2Content.Buffs.ArmorBoost));
            Simulation.Run(0.2f);
            Assert.False(brother.HasBuff(RoR2Content.Buffs.ArmorBoost));
            NetworkServer.active = false;
            M(brother, "Body").SetState(new StaggerEnter());
            NetworkServer.active = true;
            Assert.False(brother.HasBuff(RoR2Content.Buffs.ArmorBoost));
        }

        [Fact]
        public void WispAttackGivesFireWaveBuffAndEndsAtOnce()
        {
            Game.Start();
            CharacterBody brother = StandInHost.SpawnBrother(true);
            EntityStateMachine machine = M(brother);
            // Entry grants the FireWaveBuff that FistSlam uses. One step later the machine is Idle
            // and no lunar shard has fired.
            machine.SetState(new LunarWispAttack());
            Assert.True(brother.HasBuff(BuffDefs.FireWaveBuff));
            Simulation.Step();
            Assert.IsType<Idle>(machine.state);
            Assert.Equal(0, Game.Fired(FireLunarShards.projectilePrefab));
        }

        [Fact]
        public void MortarStormOrbsPlayersAndFiresThreeGroundWaves()
        {
            Game.Start();
            CharacterBody brother = StandInHost.SpawnBrother(true);
            CharacterBody player = StandInHost.AddPlayer(new Vector3(40f, 30f, -20f), false);
            // A copy taken before entry. The storm reorders the shared static array without
            // changing its members, which is shown by comparing both after sorting by x.
            Vector3[] before = (Vector3[])Main.pizzaLocations.Clone();
            EntityStateMachine machine = M(brother);
            var storm = new LunarExploderMortarStorm();
            machine.SetState(storm);
            // One gravity orb, for the single airborne player.
            Assert.Equal(1, Game.Spawned(Effects.gravityOrbEffect));
            Assert.NotEqual(before, Main.pizzaLocations);
            Assert.Equal(before.OrderBy(v => v.x), Main.pizzaLocations.OrderBy(v => v.x));
            GameObject line = UltChannelState.patternLeft.projectileData[0].projectilePrefab;
            var times = new List<float>();
            // Counts fires of the first patternLeft prefab at each step and records the state's
            // age whenever the count rises, for at most 200 steps.
            for (int i = 0; i < 200 && machine.state == storm; i++)
            {
                int n = Game.Fired(line);
                Simulation.Step();
                if (Game.Fired(line) > n) times.Add(storm.fixedAge);
            }
            // The storm ends near 2.76 s after three volleys near 0.75, 1.5 and 2.25 s, each at
            // most 0.03 s late.
            Assert.InRange(storm.fixedAge, 2.75f - 1e-4f, 2.77f);
            Assert.Equal(3, times.Count);
            var fired = Of(line);
            // 18 projectiles make 3 volleys of 6. Volley k lands at the player's position plus the
            // reordered pizzaLocations[k], with y set to 0. Neighbours in a volley are 60° apart,
            // so the 6 cover a full circle.
            Assert.Equal(18, fired.Count);
            for (int k = 0; k < 3; k++)
            {
                Assert.InRange(times[k], 0.75f * (k + 1) - 1e-4f, 0.75f * (k + 1) + 0.03f);
                Vector3 spot = player.transform.position + Main.pizzaLocations[k];
                Near(new Vector3(spot.x, 0f, spot.z), fired[6 * k].position);
                Assert.Equal(60f, Gap(fired[6 * k].rotation, fired[6 * k + 1].rotation), 1);
            }
        }

        [Fact]
        public void GiftGivesNoItemButGravityOrbsOfAtLeastASecond()
        {
            Game.Start();
            CharacterBody brother = StandInHost.SpawnBrother(true);
            CharacterBody near = StandInHost.AddPlayer(new Vector3(0f, 0f, 10f));
            CharacterBody far = StandInHost.AddPlayer(new Vector3(200f, 0f, 0f), false);
            StandInHost.AddPlayer(new Vector3(5f, 0f, 0f)).healthComponent.health = 0f;
            // No BoostHp is given. Orbs appear in player order: 1 s for the near player, about 4 s
            // for the far one, and none for the dead player.
            M(brother).SetState(new GiftItem());
            var orbs = EffectManager.spawned.Where(s => s.prefab == Effects.gravityOrbEffect).ToList();
            Assert.Equal(2, orbs.Count);
            Assert.Equal(1f, orbs[0].data.genericFloat);
            Assert.Equal(4f, orbs[1].data.genericFloat, 3);
            Assert.All(new[] { near, far }, p => Assert.Equal(0, p.inventory.GetItemCountEffective(RoR2Content.Items.BoostHp)));
        }
    }
}
