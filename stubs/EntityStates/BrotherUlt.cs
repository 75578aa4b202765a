// Stand-in for the game's (RoR2) brother ult, channel, stagger and item gift states.
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using P = RoR2BepInExPack.GameAssetPathsBetter;

namespace EntityStates.BrotherMonster
{
    public partial class UltChannelState : BaseState
    {
        public static int totalWaves = 4;
        public static float maxDuration = 6f;
        public static BrotherUltPattern patternStatic = Addressables.LoadAssetAsync<BrotherUltPattern>(P.RoR2_Base_Brother.Ult_default_asset).WaitForCompletion();
        public static BrotherUltPattern patternLeft = MakePattern("UltLeft"), patternRight = MakePattern("UltRight");
        public static SkillDef replacementSkillDef = MakeSkill();
        public int wavesFired;

        // One entry of the default pattern's line projectile.
        private static BrotherUltPattern MakePattern(string name)
        {
            var pattern = ScriptableObject.CreateInstance<BrotherUltPattern>();
            pattern.name = name;
            pattern.projectileData = new[] { new BrotherUltPattern.ProjectileData { projectilePrefab = patternStatic.projectileData[0].projectilePrefab, projectileCount = 8, angleOffset = 45f } };
            return pattern;
        }

        private static SkillDef MakeSkill()
        {
            var skill = ScriptableObject.CreateInstance<SkillDef>();
            skill.name = skill.skillName = "UltChannel";
            return skill;
        }

        // A stationary wave at once, then totalWaves moving waves over maxDuration, then the exit.
        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority) FireWave(characterBody.footPosition, true, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            if (wavesFired < totalWaves && fixedAge >= maxDuration / totalWaves * (wavesFired + 1)) FireWave(characterBody.footPosition, false, true);
            if (fixedAge >= maxDuration) outer.SetNextState(new UltExitState());
        }

        // Stationary waves use the static pattern; moving ones alternate left and right.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireWave(Vector3 position, bool useStationary, bool incrementCount)
        {
            if (incrementCount) wavesFired++;
            BrotherUltPattern pattern = useStationary ? patternStatic : wavesFired % 2 == 0 ? patternLeft : patternRight;
            BrotherUltUtils.EvaluatePattern(pattern, new BrotherUltUtils.BrotherUltContext { owner = outer.gameObject, useOriginOverride = true, originOverride = position });
        }
    }

    public partial class UltExitState : BaseState
    {
        public static int requiredKarmaForSpires = 5;
        public static GameObject spirePrefab = StateWork.Load(P.RoR2_Base_Brother.BrotherFirePillar_prefab);
        public int spiresToSpawn;
        private float duration;

        // From the karma on, 5 spires rise one a step around the brother.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            duration = 2f;
            spiresToSpawn = StateWork.Karma() >= requiredKarmaForSpires ? 5 : 0;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StateWork.SpawnSpire(this, ref spiresToSpawn, characterDirection.forward);
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }
    }

    public partial class SpellChannelState : BaseState
    {
        private float duration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            duration = 5f;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }
    }

    public partial class StaggerEnter : BaseState
    {
        private float duration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            duration = 1f;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Here the stagger returns to the main state after a fixed 1 s; in the game
            // StaggerEnter leads on to a stagger loop state.
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }
    }

    public partial class GiftItem : BaseState
    {
        private float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = 1f;
            SendItemServer();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        // Every living player gets an item, on the server.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendItemServer()
        {
            if (!NetworkServer.active) return;
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                CharacterBody body = player.master ? player.master.GetBody() : null;
                if (body && body.healthComponent.alive && player.master.inventory) player.master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, 1);
            }
        }
    }
}
