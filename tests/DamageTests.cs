/*
 * Drives damage through real TakeDamage and RecalculateStats calls on spawned bodies to check the
 * plugin's changes to combat numbers. These cover the brother's per-hit damage cap by karma, hurt
 * form and health, the adaptive armor ceiling, and the hurt form's damage boost when low. They
 * also cover golem recharge with attack-speed stacks, a server-side freeze that is ignored, inert
 * super armor, and fall damage immunity from the gravity debuff. Game.Start takes the karma value
 * for each case and must run before spawning, because the tests rerun it to switch karma between
 * spawns.
 */
using System;
using BetterMithrix.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace BetterMithrix.Tests
{
    public class DamageTests
    {
        static CharacterBody Golem() => StandInHost.SpawnCharacter(StandInHost.LunarGolemMaster, Vector3.zero);

        // 10000 full health, as the damage cap's worked example in Main assumes.
        static CharacterBody Big(CharacterBody b)
        {
            // Zero level growth stops level-ups from changing the 10000 total; RecalculateStats
            // applies the new base before the check.
            b.baseMaxHealth = 10000f;
            b.levelMaxHealth = 0f;
            b.RecalculateStats();
            Assert.Equal(10000f, b.healthComponent.health);
            return b;
        }

        // The health a hit takes from the body at the given health.
        static float Hit(CharacterBody b, float damage, float health = 10000f)
        {
            // Health is reset before every hit so successive calls on the same body do not affect
            // one another.
            b.healthComponent.health = health;
            // BypassArmor keeps armor out of the result, leaving only the cap to shape the damage
            // taken.
            b.healthComponent.TakeDamage(new DamageInfo { damage = damage, damageType = DamageType.BypassArmor });
            return health - b.healthComponent.health;
        }

        [Fact]
        public void BrotherDamageIsCappedByKarmaAndHurtForm()
        {
            // Karma 1 to 7 share one cap. A 2000 hit takes 1100 and a 20000 hit takes 2600, so
            // damage taken grows far slower than the hit.
            for (int k = 1; k <= 7; k++)
            {
                Game.Start(k);
                var b = Big(StandInHost.SpawnBrother());
                Assert.Equal(1100f, Hit(b, 2000f), 1);
                Assert.Equal(2600f, Hit(b, 20000f), 1);
            }
            // Below karma 8, the hurt form at 2500 health is capped the same as at full health.
            Assert.Equal(1100f, Hit(Big(StandInHost.SpawnBrother(true)), 2000f, 2500f), 1);
            Game.Start(8);
            // At karma 8 the cap tightens, so a 2000 hit takes 900.
            Assert.Equal(900f, Hit(Big(StandInHost.SpawnBrother()), 2000f), 1);
            var hurt = Big(StandInHost.SpawnBrother(true));
            Assert.Equal(900f, Hit(hurt, 2000f), 1);
            // The hurt form's cap shrinks as health drops: 900 at 10000, 650 at 6000 and 500 at
            // 2500.
            Assert.Equal(650f, Hit(hurt, 2000f, 6000f), 1);
            Assert.Equal(500f, Hit(hurt, 2000f, 2500f), 1);
            // A lunar golem at karma 8 is uncapped and takes the full 2000.
            Assert.Equal(2000f, Hit(Big(Golem()), 2000f), 1);
            Game.Start(0);
            // At karma 0 the brother is uncapped.
            Assert.Equal(2000f, Hit(Big(StandInHost.SpawnBrother()), 2000f), 1);
        }

        /// <summary>
        /// Lands forty 100-damage hits on a body with adaptive armor and returns the armor reached,
        /// which the callers treat as the ceiling.
        /// </summary>
        static float ArmorCap(int karma, Func<CharacterBody> spawn)
        {
            Game.Start(karma);
            var b = Big(spawn());
            b.master.inventory.GiveItemPermanent(RoR2Content.Items.AdaptiveArmor, 1);
            for (int i = 0; i < 40; i++) Hit(b, 100f);
            return b.healthComponent.adaptiveArmorValue;
        }

        [Fact]
        public void AdaptiveArmorCapIsRaisedForTheBrother()
        {
            // At karma 1 the brother's ceiling reaches 600, against 500 at karma 0 and 400 for a
            // golem.
            Assert.Equal(600f, ArmorCap(1, () => StandInHost.SpawnBrother()), 2);
            Assert.Equal(500f, ArmorCap(0, () => StandInHost.SpawnBrother()), 2);
            Assert.Equal(400f, ArmorCap(1, Golem), 2);
        }

        [Fact]
        public void BrotherStatsArePatched()
        {
            Game.Start(6);
            var b = StandInHost.SpawnBrother();
            b.RecalculateStats();
            // At karma 6 the brother's cooldowns are scaled to 0.75 and he gets one extra stock.
            Assert.Equal(0.75f, b.brotherCooldownScale);
            Assert.Equal(1, b.brotherExtraStocks);
        }

        // Damage as a multiple of base damage at the given share of full health.
        static float DamageAt(CharacterBody b, float share)
        {
            // Health is set as a share of fullCombinedHealth, and stats are recalculated so damage
            // reflects that health.
            b.healthComponent.health = b.healthComponent.fullCombinedHealth * share;
            b.RecalculateStats();
            return b.damage / b.baseDamage;
        }

        [Fact]
        public void HurtFormDealsMoreDamageWhenLowAtKarma8()
        {
            Game.Start(8);
            var hurt = StandInHost.SpawnBrother(true);
            // At karma 8 the hurt form deals 1x damage at full health, 1.25x at half and 2x at a
            // quarter.
            Assert.Equal(1f, DamageAt(hurt, 1f), 4);
            Assert.Equal(1.25f, DamageAt(hurt, 0.5f), 4);
            Assert.Equal(2f, DamageAt(hurt, 0.25f), 4);
            Game.Start(7);
            // At karma 7 there is no boost even at a quarter health.
            Assert.Equal(1f, DamageAt(StandInHost.SpawnBrother(true), 0.25f), 4);
        }

        static float Recharge(bool adaptive)
        {
            Game.Start(7);
            var g = Golem();
            g.master.inventory.GiveItemPermanent(RoR2Content.Items.BoostAttackSpeed, 5);
            if (adaptive) g.master.inventory.GiveItemPermanent(RoR2Content.Items.AdaptiveArmor, 1);
            var skill = g.skillLocator.primary;
            // Empty stock and a zeroed stopwatch mean the stopwatch afterwards shows exactly what
            // one 0.2 s RunRecharge added.
            skill.stock = 0;
            skill.rechargeStopwatch = 0f;
            skill.RunRecharge(0.2f, true);
            return skill.rechargeStopwatch;
        }

        [Fact]
        public void GolemRechargeScalesWithAttackSpeedStacks()
        {
            // With five attack-speed stacks plus adaptive armor, a 0.2 s tick advances only 0.2 ×
            // 5 × 0.1 = 0.1 s. Without adaptive armor the full 0.2 s passes.
            Assert.Equal(0.2f * 5 * 0.1f, Recharge(true), 4);
            Assert.Equal(0.2f, Recharge(false), 4);
        }

        [Fact]
        public void BrotherIsNeverFrozenOnTheServer()
        {
            Game.Start(8);
            var brother = StandInHost.SpawnBrother().GetComponent<SetStateOnHurt>();
            var player = StandInHost.AddPlayer(new Vector3(20f, 0f, 0f)).GetComponent<SetStateOnHurt>();
            // On the server the brother's freeze is ignored while the player's takes effect.
            brother.SetFrozen(2f);
            player.SetFrozen(2f);
            Assert.False(brother.isFrozen);
            Assert.True(player.isFrozen);
            // This line sets NetworkServer.active to false before the freeze.
            NetworkServer.active = false; // a client goes through the game's freeze
            brother.SetFrozen(2f);
            // Server state is restored before the assertion so later code runs as the server
            // again.
            NetworkServer.active = true;
            Assert.True(brother.isFrozen);
        }

        [Fact]
        public void SuperArmorDoesNothing()
        {
            Game.Start(8);
            var brother = StandInHost.SpawnBrother();
            var player = StandInHost.AddPlayer(new Vector3(20f, 0f, 0f));
            var info = new DamageInfo { damage = 10f, attacker = brother.gameObject };
            // The handler is called directly with a damage report, and must not give the brother
            // ArmorBoost.
            brother.GetComponent<BrotherSuperArmorController>().OnDamageDealtServer(new DamageReport(info, player.healthComponent, 10f));
            Assert.False(brother.HasBuff(RoR2Content.Buffs.ArmorBoost));
        }

        [Fact]
        public void GravityDebuffGivesFallDamageImmunity()
        {
            Game.Start();
            var player = StandInHost.AddPlayer(Vector3.zero, false);
            var events = GlobalEventManager.instance;
            Assert.False(events.IsImmuneToFallDamage(player));
            player.AddBuff(BuffDefs.GravityDebuff);
            // The gravity debuff alone grants fall damage immunity.
            Assert.True(events.IsImmuneToFallDamage(player));
            player.RemoveBuff(BuffDefs.GravityDebuff);
            player.ignoreFallDamage = true;
            // After the debuff is removed, the body's own ignoreFallDamage still grants immunity.
            Assert.True(events.IsImmuneToFallDamage(player));
        }
    }
}
