/*
 * Drives the brother encounter through its phase states and checks what the plugin does at each
 * step. In phase 2 it fills out the squad and gives items by karma. In phase 3 it handles spawns
 * and the karma-8 subtitle. In phase 4 it resets waves, builds two safe zones once and sinks the
 * pillars, then runs the fog that hurts players outside the zones until BossDeath. The fog debuff
 * and its screen filter are also checked. Zone and fog objects are read from the plugin's Main
 * instance, found through the onLoad delegate. The simulated clock is advanced by Simulation.Run
 * in steps, so each check sees the state at a known elapsed time.
 */
using System.Linq;
using BetterMithrix.Changes;
using BetterMithrix.Modules;
using EntityStates;
using EntityStates.BrotherMonster;
using EntityStates.Missions.BrotherEncounter;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace BetterMithrix.Tests
{
    public class EncounterTests
    {
        // The plugin's Main instance, the target of its onLoad handler.
        private static Main M => (Main)RoR2Application.onLoad.GetInvocationList().First(d => d.Target is Main).Target;

        /// <summary>
        /// Returns effective item counts in the same order as defs, so they can be compared to a
        /// literal array.
        /// </summary>
        private static int[] Items(CharacterMaster m, params ItemDef[] defs) => defs.Select(d => m.inventory.GetItemCountEffective(d)).ToArray();

        private static CharacterMaster Spawn(string address) => StandInHost.SpawnCharacter(address, Vector3.zero).master;

        [Fact]
        public void Phase2SpawnsGolemAndWispsWithKarmaItemsKillsExtrasAndUnsubscribesOnExit()
        {
            // Column order here matches the expected count arrays below.
            var golemItems = new[] { RoR2Content.Items.BoostHp, DLC1Content.Items.MissileVoid, RoR2Content.Items.BoostAttackSpeed,
                RoR2Content.Items.BoostDamage, DLC4Content.Items.BoostCharacterScale, RoR2Content.Items.AdaptiveArmor };
            var wispItems = new[] { RoR2Content.Items.BoostHp, RoR2Content.Items.BoostDamage, DLC4Content.Items.BoostCharacterScale };
            // Karma 6 and 7 take different item paths in the same phase 2 flow.
            foreach (int karma in new[] { 6, 7 })
            {
                Game.Start(karma, 2);
                GameObject enc = StandInHost.CreateEncounter();
                StandInHost.EnterPhase<Phase2>(enc);
                var squad = enc.GetComponent<ChildLocator>().FindChild("Phase2").GetComponent<CombatSquad>();
                var m = squad.membersList.ToArray();
                Assert.Equal(3, m.Length);
                // Master names are cut before "Master", leaving a golem and two wisps in spawn
                // order.
                Assert.Equal(new[] { "LunarGolem", "LunarWisp", "LunarWisp" }, m.Select(x => x.name.Substring(0, x.name.IndexOf("Master"))));
                Assert.Equal(new[] { new Vector3(-88.5f, 491.9f, .8f), new Vector3(-128.3f, 527f, -31.8f), new Vector3(-51.7f, 530.3f, 38.3f) },
                    m.Select(x => x.GetBody().transform.position));
                Assert.All(m, x => Assert.True(x.GetBody().healthComponent.alive));
                // At karma 6 the golem gets only BoostHp, BoostDamage and scale, the wisps get
                // nothing, and the rest of the loop is skipped.
                if (karma == 6)
                {
                    Assert.Equal(new[] { 10, 0, 0, 15, 35, 0 }, Items(m[0], golemItems));
                    Assert.Equal(new[] { 0, 0, 0 }, Items(m[1], wispItems));
                    continue;
                }
                // At karma 7 the golem gets all six items and AffixLunar, and each wisp gets
                // health, damage, scale and EliteBeadEquipment.
                Assert.Equal(new[] { 6, 1, 10, 15, 40, 1 }, Items(m[0], golemItems));
                Assert.Equal(RoR2Content.Equipment.AffixLunar.equipmentIndex, m[0].inventory.currentEquipmentIndex);
                Assert.All(m.Skip(1), w =>
                {
                    Assert.Equal(new[] { 170, 50, 5 }, Items(w, wispItems));
                    Assert.Equal(DLC2Content.Equipment.EliteBeadEquipment.equipmentIndex, w.inventory.currentEquipmentIndex);
                });
                // A fourth wisp and a non-wisp member that join the squad are killed at once.
                CharacterMaster fourth = Spawn(StandInHost.LunarWispMaster), other = Spawn(StandInHost.LunarExploderMaster);
                squad.AddMember(fourth);
                squad.AddMember(other);
                Assert.False(fourth.GetBody().healthComponent.alive);
                Assert.False(other.GetBody().healthComponent.alive);
                // After phase 3 starts, a wisp that joins the squad lives and gets no items.
                StandInHost.EnterPhase<Phase3>(enc);
                CharacterMaster late = Spawn(StandInHost.LunarWispMaster);
                squad.AddMember(late);
                Assert.True(late.GetBody().healthComponent.alive);
                Assert.Equal(new[] { 0, 0, 0 }, Items(late, wispItems));
            }
        }

        [Fact]
        public void Phase3OnSpawnedServerDoesNothing()
        {
            Game.Start(0, 3);
            Phase3 phase = StandInHost.EnterPhase<Phase3>(StandInHost.CreateEncounter());
            phase.OnSpawnedServer(StandInHost.SpawnBrother().master.gameObject);
            // OnSpawnedServer leaves spawnedServer empty.
            Assert.Empty(phase.spawnedServer);
        }

        [Fact]
        public void BrotherAddedAtKarma8GetsMaxKarmaSubtitle()
        {
            foreach (int karma in new[] { 7, 8 })
            {
                Game.Start(karma, 3);
                GameObject enc = StandInHost.CreateEncounter();
                StandInHost.EnterPhase<Phase3>(enc);
                CharacterBody brother = StandInHost.SpawnBrother();
                string before = brother.subtitleNameToken;
                enc.GetComponent<ChildLocator>().FindChild("Phase3").GetComponent<CombatSquad>().AddMember(brother.master);
                // The subtitle token changes only at karma 8; at karma 7 it stays as it was.
                Assert.Equal(karma == 8 ? "BRALERIA_MITHRIX_MAXKARMASUBTITLE" : before, brother.subtitleNameToken);
            }
        }

        [Fact]
        public void Phase4ResetsWavesMakesZonesOnceAndSinksPillars()
        {
            Game.Start(0, 4);
            // Set to a nonzero value so its reset on phase 4 entry is visible.
            Main.waveCounter = 2;
            GameObject enc = StandInHost.CreateEncounter();
            var loc = enc.GetComponent<ChildLocator>();
            Transform[] pillars = Enumerable.Range(0, 4).Select(i => loc.FindChild("BlockingPillars").GetChild(i)).ToArray();
            // Starting heights, to detect sinking later.
            float[] y0 = pillars.Select(p => p.position.y).ToArray();
            StandInHost.EnterPhase<Phase4>(enc);
            Assert.Equal(0, Main.waveCounter);
            GameObject zone = M.safeZoneInstance, zone2 = M.safeZoneInstance2;
            Assert.All(new[] { zone, zone2 }, z =>
            {
                // Both safe zones have a radius of 145 and sit at the arena centre.
                Assert.Equal(145f, z.GetComponent<SphereZone>().radius);
                Assert.Equal(loc.FindChild("CenterOfArena").position, z.transform.position);
            });
            Simulation.Run(0.3f);
            // After 0.3 s only the first two pillars have begun to sink, so the pillars are
            // staggered.
            Assert.Equal(new[] { true, true, false, false }, Enumerable.Range(0, 4).Select(i => pillars[i].position.y < y0[i]));
            Simulation.Run(4.2f);
            // After 4.5 s the first three are disabled and the fourth is still active.
            Assert.Equal(new[] { false, false, false, true }, pillars.Select(p => p.gameObject.activeSelf));
            Simulation.Run(0.2f);
            Assert.All(Enumerable.Range(0, 4), i =>
            {
                Assert.False(pillars[i].gameObject.activeSelf);
                // After 4.7 s all four are disabled and about 160 units lower.
                Assert.Equal(y0[i] - 160f, pillars[i].position.y, 2f);
            });
            // Entering phase 4 again reuses the same zone objects instead of creating new ones.
            StandInHost.EnterPhase<Phase4>(enc);
            Assert.Same(zone, M.safeZoneInstance);
            Assert.Same(zone2, M.safeZoneInstance2);
        }

        [Fact]
        public void FogTicksOutsideZoneRampsMultiplierAndEndsAtBossDeath()
        {
            Game.Start(0, 4);
            GameObject enc = StandInHost.CreateEncounter();
            StandInHost.EnterPhase<Phase4>(enc);
            Vector3 c = enc.GetComponent<ChildLocator>().FindChild("CenterOfArena").position;
            // One player at the centre, the other 200 units out, beyond the 145 radius.
            CharacterBody inside = StandInHost.AddPlayer(c), outside = StandInHost.AddPlayer(c + new Vector3(200f, 0f, 0f));
            StandInHost.SpawnBrother(false, c).GetComponent<EntityStateMachine>().SetState(new SpellChannelState());
            FogDamageController fog = M.fogDamageController;
            Assert.True(fog);
            Simulation.Run(1.5f);
            // The damage multiplier is 1 after 1.5 s and 2 after 2.5 s.
            Assert.Equal(1f, fog.extraVoidFieldsDamageMultiplier);
            Simulation.Run(1f);
            Assert.Equal(2f, fog.extraVoidFieldsDamageMultiplier);
            Assert.True(outside.HasBuff(BuffDefs.CrippleFogDebuff));
            // The outside player has taken damage but is still alive; the inside player is
            // untouched.
            Assert.InRange(outside.healthComponent.health, 1f, outside.maxHealth - 1f);
            Assert.False(inside.HasBuff(BuffDefs.CrippleFogDebuff));
            Assert.Equal(inside.maxHealth, inside.healthComponent.health);
            outside.transform.position = c;
            Simulation.Run(0.6f);
            // Within 0.6 s of moving inside, the multiplier falls to 0 and the debuff is gone.
            Assert.Equal(0f, fog.extraVoidFieldsDamageMultiplier);
            Assert.False(outside.HasBuff(BuffDefs.CrippleFogDebuff));
            // Entering BossDeath destroys the fog controller and disables both zones.
            enc.GetComponent<EntityStateMachine>().SetState(new BossDeath());
            Assert.False(fog);
            Assert.False(M.safeZoneInstance.GetComponent<SphereZone>().enabled);
            Assert.False(M.safeZoneInstance2.GetComponent<SphereZone>().enabled);
        }

        [Fact]
        public void FogDebuffSlowsWeakensShowsVisualsAndScreenFilter()
        {
            Game.Start();
            CharacterBody p = StandInHost.AddPlayer(Vector3.zero);
            float speed = p.moveSpeed, armor = p.armor;
            // Buff changes run RecalculateStats, UpdateAllTemporaryVisualEffects and HandleDisableAllSkillsDebuff.
            p.AddTimedBuff(BuffDefs.CrippleFogDebuff, 0.5f);
            // The fog debuff halves speed and takes 20 armor.
            Assert.Equal(speed * 0.5f, p.moveSpeed);
            Assert.Equal(armor - 20f, p.armor);
            Assert.True(p.crippleEffectActive && p.voidFogEffectActive && !p.transferDebuffEffectActive);
            Assert.IsType<Main.ScreenCrippleFog>(p.healthComponent.screenDamageCalculator);
            // Adding the game's Cripple on top changes neither value.
            p.AddBuff(RoR2Content.Buffs.Cripple);
            Assert.Equal(speed * 0.5f, p.moveSpeed);
            Assert.Equal(armor - 20f, p.armor);
            p.RemoveBuff(RoR2Content.Buffs.Cripple);
            // The gravity debuff turns on the transfer debuff visual.
            p.AddTimedBuff(BuffDefs.GravityDebuff, 5f);
            Assert.True(p.transferDebuffEffectActive);
            // By 0.6 s the 0.5 s fog debuff has expired, and speed, visuals and the screen filter
            // are cleared.
            Simulation.Run(0.6f);
            Assert.Null(p.healthComponent.screenDamageCalculator);
            Assert.Equal(speed, p.moveSpeed);
            Assert.False(p.crippleEffectActive || p.voidFogEffectActive);
        }

        [Fact]
        public void ScreenCrippleFogCapsTintFixesDesaturationAndDropsDistortionAtDeath()
        {
            Game.Start();
            HealthComponent h = StandInHost.AddPlayer(Vector3.zero).healthComponent;
            var calc = new Main.ScreenCrippleFog();
            // Sets health and reruns the calculator, returning its data.
            ScreenDamageData Calc(float health)
            {
                h.health = health;
                calc.CalculateScreenDamage(new ScreenDamage(), h);
                return calc.screenDamageData;
            }
            ScreenDamageData d = Calc(h.fullHealth * 0.01f);
            // At 1% health, tint and desaturation sit at 0.8 and distortion is near 0.495.
            Assert.Equal((0.8f, 0.8f), (d.tintStrength, d.desaturationStrength));
            Assert.Equal(0.495f, d.distortionStrength, 3);
            d = Calc(0f);
            // At zero health distortion drops to 0 and tint is 0.7.
            Assert.Equal(0f, d.distortionStrength);
            Assert.Equal(0.7f, d.tintStrength, 4);
        }
    }
}
