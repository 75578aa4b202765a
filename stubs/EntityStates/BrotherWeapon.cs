// Stand-in for the game's (RoR2) brother weapon states (lunar shards, wisp attack, mortar storm) and the lunar exploder's death state.
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using P = RoR2BepInExPack.GameAssetPathsBetter;

namespace EntityStates.BrotherMonster.Weapon
{
    public partial class FireLunarShards : BaseState
    {
        public static float baseDuration = 0.5f, recoilAmplitude = 1f, spreadBloomValue = 0.3f;
        public static string muzzleString = "MuzzleLeft", fireSound = "Play_brother_shard_fire";
        public static int FireLunarShardsStateHash = 201;
        public static GameObject projectilePrefab = StateWork.Load(P.RoR2_Base_Brother.LunarShardProjectile_prefab);
        public static GameObject muzzleFlashEffectPrefab = StateWork.Load(P.RoR2_Base_Common_VFX.OmniImpactVFXLightning_prefab);
        public float duration, damageCoefficient = 0.3f;

        // One shard from the muzzle along the aim.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            if (isAuthority)
            {
                Ray aimRay = GetAimRay();
                Transform muzzle = FindModelChild(muzzleString);
                if (muzzle) aimRay.origin = muzzle.position;
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {
                    projectilePrefab = projectilePrefab, position = aimRay.origin, rotation = Quaternion.LookRotation(aimRay.direction), owner = gameObject,
                    damage = damageStat * damageCoefficient, crit = Util.CheckRoll(critStat, characterBody.master),
                });
            }
            PlayAnimation("Gesture, Additive", FireLunarShardsStateHash);
            AddRecoil(-0.4f * recoilAmplitude, -0.8f * recoilAmplitude, -0.3f * recoilAmplitude, 0.3f * recoilAmplitude);
            characterBody.AddSpreadBloom(spreadBloomValue);
            EffectManager.SimpleMuzzleFlash(muzzleFlashEffectPrefab, gameObject, muzzleString, false);
            Util.PlaySound(fireSound, gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }
    }

    public partial class FireLunarShardsHurt : FireLunarShards { }

    public partial class LunarWispAttack : BaseState
    {
        private float duration;

        // A spread of three shards along the aim; the state lasts 2 s.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            duration = 2f;
            if (!isAuthority) return;
            Ray aimRay = GetAimRay();
            StateWork.FireSpread(FireLunarShards.projectilePrefab, aimRay.origin, aimRay.direction, 3, 30f, characterBody, 1f, 0f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }
    }

    public partial class LunarExploderMortarStorm : BaseState
    {
        public static int AnimationHash = 301, PlaybackHash = 302, projectileCount = 3;
        public static string projectileMuzzle = "MuzzleCenter";
        public static float fireInterval = 0.5f;
        public static GameObject projectilePrefab = StateWork.Load(P.RoR2_Base_LunarExploder.LunarExploderProjectileDotZone_prefab);
        public int projectilesFired;
        public Ray initialRay;
        public float animationLength = 2f, firingStopwatch;
        public string warningSound = "Play_brother_mortar_warning";
        public Transform muzzleTransform;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            projectilesFired = 0;
            initialRay = GetAimRay();
            PlayCrossfade("Gesture, Override", AnimationHash, PlaybackHash, animationLength, 0.1f);
            if (isAuthority) Util.PlaySound(warningSound, gameObject);
            muzzleTransform = FindModelChild(projectileMuzzle);
            if (!muzzleTransform) muzzleTransform = characterBody.coreTransform;
        }

        // Every fireInterval one mortar lands on the ground further along the first aim, projectileCount in all.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            firingStopwatch += GetDeltaTime();
            if (firingStopwatch >= fireInterval && projectilesFired < projectileCount)
            {
                firingStopwatch -= fireInterval;
                projectilesFired++;
                Vector3 point = initialRay.GetPoint(15f * projectilesFired);
                if (Physics.Raycast(point + Vector3.up * 10f, Vector3.down, out RaycastHit hit, 150f, LayerIndex.world.mask)) point = hit.point;
                if (isAuthority)
                    ProjectileManager.instance.FireProjectileWithoutDamageType(projectilePrefab, point, Quaternion.identity, gameObject, damageStat, 0f, characterBody.RollCrit());
            }
            if (fixedAge >= animationLength && isAuthority) outer.SetNextStateToMain();
        }
    }
}

namespace EntityStates.LunarExploderMonster
{
    public partial class DeathState : BaseState
    {
        /// <summary>
        /// In this stub the state holds only this offset and keeps BaseState's behaviour; the
        /// game's lunar exploder death state also explodes and fires its projectiles.
        /// </summary>
        public static float projectileVerticalSpawnOffset = 1f;
    }
}
