/*
 * Checks the gravity orb and the shockwave projectiles through simulated time, using
 * Simulation.Run and Step on a fixed clock. An orb reaches its target after its duration or its
 * travel time, whichever is longer. It then either cleanses a grounded target or gives an airborne
 * one the gravity debuff. That debuff pulls the body down each step and, on landing, deals damage
 * that depends on how long the body was airborne. Shockwaves and crawlers are fired through
 * ProjectileManager onto a floor whose height Physics.floorHeight sets; they end at their lifetime
 * or when no floor is found.
 */
using System.Linq;
using BetterMithrix.Changes;
using BetterMithrix.Modules;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using Paths = RoR2BepInExPack.GameAssetPathsBetter;

namespace BetterMithrix.Tests
{
    public class GravityTests
    {
        /// <summary>
        /// Queues a GravityOrb from the brother to the target with the given duration.
        /// </summary>
        static void Orb(CharacterBody brother, CharacterBody target, float duration) => OrbManager.instance.AddOrb(new Main.GravityOrb
        { origin = brother.transform.position, target = target.mainHurtBox, targetBody = target, attackerBody = brother, duration = duration });

        /// <summary>
        /// Finds the cleanse effect managers that belong to one body.
        /// </summary>
        static Main.GravityCleanseEffectManager[] Cleanse(CharacterBody b) => Object.FindObjectsOfType<Main.GravityCleanseEffectManager>().Where(c => c.body == b).ToArray();

        static GameObject Fire(GameObject prefab, Vector3 position, Vector3 facing)
        {
            ProjectileManager.instance.FireProjectile(prefab, position, Quaternion.LookRotation(facing), null, 10f, 0f, false);
            // Takes the last projectile fired, which is the one this call just fired.
            return ProjectileManager.instance.fired.Last().instance;
        }

        static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.02f) => Assert.True(Vector3.Distance(expected, actual) < tolerance, $"{expected} vs {actual}");

        [Fact]
        public void OrbTravelsThenDebuffsAirborneOrCleansesGrounded()
        {
            Game.Start();
            var brother = StandInHost.SpawnBrother();
            var air = StandInHost.AddPlayer(new Vector3(0f, 0f, 100f), false); // 100 units: 2 s
            var ground = StandInHost.AddPlayer(new Vector3(0f, 0f, 10f)); // 0.2 s, but its duration is 1 s
            Orb(brother, air, 0.5f);
            Orb(brother, ground, 1f);
            // The ground orb's cleanse appears at 1 s, its duration, and not before.
            Simulation.Run(0.96f);
            Assert.Empty(Cleanse(ground));
            Simulation.Run(0.04f);
            var fx = Assert.Single(Cleanse(ground));
            Assert.False(ground.HasBuff(BuffDefs.GravityDebuff));
            ground.transform.position = new Vector3(5f, 0f, 5f);
            Simulation.Step();
            // The cleanse effect follows the body's foot position after it moves.
            Assert.Equal(ground.footPosition, fx.transform.position);
            Simulation.Run(0.94f);
            Assert.False(air.HasBuff(BuffDefs.GravityDebuff));
            Simulation.Run(0.04f);
            // The airborne target gets the debuff at about 2 s and no cleanse.
            Assert.True(air.HasBuff(BuffDefs.GravityDebuff));
            Assert.Empty(Cleanse(air));
        }

        [Fact]
        public void DebuffLandingEarlyIsHarmlessLateHurtsNoMotorLosesIt()
        {
            Game.Start();
            var brother = StandInHost.SpawnBrother();
            var early = StandInHost.AddPlayer(new Vector3(10f, 0f, 0f), false);
            var late = StandInHost.AddPlayer(new Vector3(0f, 0f, 10f), false);
            var noMotor = StandInHost.AddPlayer(new Vector3(-10f, 0f, 0f), false);
            foreach (var p in new[] { early, late, noMotor }) Orb(brother, p, 1f);
            Simulation.Run(1f);
            Assert.True(noMotor.HasBuff(BuffDefs.GravityDebuff));
            // Removing the motor makes the body lose the debuff.
            Object.DestroyImmediate(noMotor.characterMotor);
            Simulation.Run(3.9f); // 3.9 s with the debuff
            Assert.False(noMotor.HasBuff(BuffDefs.GravityDebuff));
            // Only two arrival effects have been spawned at this point.
            Assert.Equal(2, Game.Spawned(Effects.gravityOrbArrivalEffect));
            Assert.Equal(0f, late.characterMotor.velocity.y);
            float hp = early.healthComponent.health;
            early.characterMotor.isGrounded = true;
            Simulation.Step();
            Assert.False(early.HasBuff(BuffDefs.GravityDebuff));
            Assert.Single(Cleanse(early));
            // Landing early clears the debuff and spawns a cleanse, with no damage.
            Assert.Equal(hp, early.healthComponent.health);
            Simulation.Run(1.04f);
            float v = late.characterMotor.velocity.y;
            Simulation.Step(); // 4.98 s airborne
            // While airborne, each step adds -600 / mass to vertical velocity.
            Assert.Equal(-600f / late.characterMotor.mass, late.characterMotor.velocity.y - v, 3);
            hp = late.healthComponent.health;
            late.characterMotor.isGrounded = true;
            Simulation.Step(); // lands at 5 s
            Assert.False(late.HasBuff(BuffDefs.GravityDebuff));
            // Landing at 5 s deals 12 times the brother's damage and spawns one impact effect and
            // no cleanse.
            Assert.Equal(12f * brother.damage, hp - late.healthComponent.health, 0.01f * brother.damage);
            Assert.Equal(1, Game.Spawned(Effects.gravityImpactEffect));
            Assert.Empty(Cleanse(late));
        }

        [Fact]
        public void ShockwaveSlidesAlongFloorUntilLifetimeOrGap()
        {
            Game.Start();
            var wave = Addressables.LoadAssetAsync<GameObject>(Paths.RoR2_Base_Brother.BrotherSunderWave_prefab).WaitForCompletion();
            // The wave is held at this floor height as it moves.
            Physics.floorHeight = 2f;
            var a = Fire(wave, Vector3.zero, Vector3.right);
            Assert.NotNull(a.GetComponent<Main.ProjectileShockwaveController>());
            Simulation.Step();
            // One step moves it 1.2 units, which is velocity 60 times a 0.02 s step.
            Near(new Vector3(1.2f, 2f, 0f), a.transform.position, 1e-3f);
            Simulation.Run(5.88f);
            // After 295 steps it has travelled 1.2 × 295 units.
            Near(new Vector3(1.2f * 295, 2f, 0f), a.transform.position, 0.1f);
            Simulation.Run(0.2f); // past 6 s
            Assert.False(a);
            // Clearing the floor height destroys a new wave on its next step.
            var b = Fire(wave, Vector3.zero, Vector3.right);
            Physics.floorHeight = null;
            Simulation.Step(); // over a gap
            Assert.False(b);
        }

        [Fact]
        public void CrawlersSpiralOutFromSpawnFacing()
        {
            Game.Start();
            Physics.floorHeight = 1.5f;
            Vector3 s1 = new Vector3(0f, 0f, 0f), s2 = new Vector3(200f, 0f, 0f);
            var l = Fire(Projectiles.shockwaveCrawlerLeft, s1, Vector3.forward);
            var r = Fire(Projectiles.shockwaveCrawlerRight, s1, Vector3.forward);
            var x = Fire(Projectiles.shockwaveCrawlerRight, s2, Vector3.right);
            Simulation.Step();
            var up = new Vector3(0f, 1.5f, 0f);
            // Each crawler first moves 1.2 units along the direction it was fired.
            Near(s1 + up + Vector3.forward * 1.2f, l.transform.position);
            Near(s1 + up + Vector3.forward * 1.2f, r.transform.position);
            Near(s2 + up + Vector3.right * 1.2f, x.transform.position);
            Simulation.Run(0.98f); // 1 s: radius 60, angle 90 -+ 20 degrees
            // After 1 s a crawler is 60 units out at 20 degrees from its facing: about 56.4 along
            // it and 20.5 across, with left and right on opposite sides.
            float c = 60f * Mathf.Cos(20f * Mathf.Deg2Rad), s = 60f * Mathf.Sin(20f * Mathf.Deg2Rad);
            Near(new Vector3(s, 1.5f, c), l.transform.position, 0.1f);
            Near(new Vector3(-s, 1.5f, c), r.transform.position, 0.1f);
            Near(s2 + new Vector3(c, 1.5f, s), x.transform.position, 0.1f);
            Simulation.Run(3.9f);
            // Both crawlers still exist at 4.9 s, and all three are gone past their 5 s lifetime.
            Assert.True(l && r);
            Simulation.Run(0.2f); // past 5 s
            Assert.False(l || r || x);
        }
    }
}
