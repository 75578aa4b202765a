// Stand-in for the game's (RoR2) brother melee states: hammer slam, sprint bash, dash slide and fist slam.
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using P = RoR2BepInExPack.GameAssetPathsBetter;

namespace EntityStates.BrotherMonster
{
    public partial class WeaponSlam : BaseState
    {
        public static float baseDuration = 3.5f, damageCoefficient = 4f, forceMagnitude = 16f, upwardForce = 10f, radius = 10f;
        public static string muzzleString = "Hammer";
        public static GameObject weaponHitEffectPrefab = StateWork.Load(P.RoR2_Base_Common_VFX.OmniImpactVFXLightning_prefab);
        public static NetworkSoundEventDef weaponImpactSound = MakeSound();
        public static GameObject waveProjectilePrefab = StateWork.Load(P.RoR2_Base_Brother.BrotherSunderWave_prefab);
        public static int waveProjectileCount = 6;
        public static float waveProjectileArc = 120f, waveProjectileDamageCoefficient = 1f, waveProjectileForce = 10f;
        public static GameObject crystalProjectilePrefab = StateWork.Load(P.RoR2_Base_Brother_Karma.KarmaSpikeCrawler__XXSmall__Spiraling_prefab);
        public static int crystalProjectileCount = 6;
        public static float crystalRadiusFromImpactPoint = 8f;

        public float duration;
        public bool hasDoneBlastAttack;
        public GameObject attackerObject;
        public CharacterBody attackerBody;

        private static NetworkSoundEventDef MakeSound()
        {
            var sound = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
            sound.index = (NetworkSoundEventIndex)1;
            return sound;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            attackerBody = BrotherKarmaUtils.GetBodyResponsibleForDamage(characterBody);
            attackerObject = attackerBody.gameObject;
        }

        // The blast at 40% of the duration; in phase 3 a ring of crystals around the impact follows it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!hasDoneBlastAttack && fixedAge >= duration * 0.4f)
            {
                hasDoneBlastAttack = true;
                Transform muzzle = FindModelChild(muzzleString);
                Vector3 impact = muzzle ? muzzle.position : characterBody.footPosition;
                if (isAuthority)
                {
                    new BlastAttack
                    {
                        attacker = attackerObject, inflictor = attackerObject, teamIndex = TeamComponent.GetObjectTeam(attackerObject),
                        baseDamage = attackerBody.damage * damageCoefficient, baseForce = forceMagnitude, position = impact, radius = radius,
                        bonusForce = new Vector3(0f, upwardForce, 0f),
                    }.Fire();
                    FireWave();
                }
                if (PhaseCounter.instance && PhaseCounter.instance.phase == 3)
                {
                    for (int i = 0; isAuthority && i < crystalProjectileCount; i++)
                    {
                        Vector3 direction = Quaternion.AngleAxis(360f / crystalProjectileCount * i, Vector3.up) * Vector3.forward;
                        ProjectileManager.instance.FireProjectileWithoutDamageType(crystalProjectilePrefab, impact + direction * crystalRadiusFromImpactPoint,
                            Util.QuaternionSafeLookRotation(direction), attackerObject, attackerBody.damage, 0f, attackerBody.RollCrit());
                    }
                }
            }
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        // A fan of waves from the hammer.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireWave()
        {
            Transform muzzle = FindModelChild(muzzleString);
            StateWork.FireSpread(waveProjectilePrefab, muzzle ? muzzle.position : characterBody.footPosition, characterDirection.forward,
                waveProjectileCount, waveProjectileArc, attackerBody, waveProjectileDamageCoefficient, waveProjectileForce);
        }
    }

    public partial class SprintBash : BaseState
    {
        public static float baseDuration = 1.5f, waveProjectileArc = 60f, waveProjectileOffset = 5f;
        public static int waveProjectileCount = 3;
        public static string muzzleString = "MuzzleWeapon";
        public bool hasFiredWaves;
        private float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
        }

        // Runs forward; the bash hits in the second half of the dash.
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            if (characterMotor) characterMotor.rootMotion += characterDirection.forward * (moveSpeedStat * GetDeltaTime());
            // In this stub the bash is only its fan of waves; the game's SprintBash is a melee
            // attack that also hits what the brother runs into.
            if (fixedAge >= duration * 0.5f) AuthorityFireAttack();
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }

        // The first hit sends a fan of waves ahead of the weapon.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AuthorityFireAttack()
        {
            if (hasFiredWaves) return;
            hasFiredWaves = true;
            Transform muzzle = FindModelChild(muzzleString);
            Vector3 forward = Vector3.ProjectOnPlane(characterDirection.forward, Vector3.up);
            Vector3 position = (muzzle ? muzzle.position : characterBody.footPosition) + forward * waveProjectileOffset;
            StateWork.FireSpread(WeaponSlam.waveProjectilePrefab, position, forward, waveProjectileCount, waveProjectileArc, characterBody, 1f, 0f);
        }
    }

    public partial class BaseSlideState : BaseState
    {
        public static float duration = 0.5f;
        public static AnimationCurve speedCoefficientCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
        public Quaternion slideRotation = Quaternion.identity;

        // The authority slides along its aim at its move speed, scaled by the curve.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            if (inputBank && characterMotor)
            {
                Vector3 direction = Vector3.ProjectOnPlane(inputBank.aimDirection, Vector3.up).normalized;
                float speed = speedCoefficientCurve.Evaluate(fixedAge / duration) * moveSpeedStat;
                characterMotor.rootMotion += slideRotation * (direction * (speed * GetDeltaTime()));
            }
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }
    }

    public partial class FistSlam : BaseState
    {
        public static float baseDuration = 3.5f, damageCoefficient = 8f, forceMagnitude = 16f, upwardForce = 10f, radius = 12f, healthCostFraction = 0.05f;
        public static float waveProjectileDamageCoefficient = 1f, waveProjectileForce = 10f, crystalDamageCoefficient = 1f, crystalForce = 0f;
        public static int waveProjectileCount = 8, requiredKarmaForNoSelfDamage = 5, requiredKarmaForCrawlers = 6;
        public static string muzzleString = "MuzzleCenter", attackSoundString = "Play_brother_fist_slam";
        public static GameObject waveProjectilePrefab = StateWork.Load(P.RoR2_Base_Brother.BrotherSunderWave_prefab);
        public static GameObject slamImpactEffect = StateWork.Load(P.RoR2_Base_Common_VFX.OmniExplosionVFXSoft_prefab);
        public static GameObject chargeEffectPrefab = MakeChargeEffect();

        public Animator modelAnimator;
        public Transform modelTransform;
        public float duration;
        public GameObject chargeInstance;
        public bool hasAttacked;
        public BlastAttack attack;

        private static GameObject MakeChargeEffect()
        {
            GameObject charge = Simulation.CreatePrefab("BrotherFistSlamCharge");
            charge.AddComponent<ScaleParticleSystemDuration>();
            return charge;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            modelAnimator = GetModelAnimator();
            modelTransform = GetModelTransform();
            duration = baseDuration / attackSpeedStat;
            Util.PlaySound(attackSoundString, gameObject);
            PlayCrossfade("FullBody Override", "FistSlam", "FistSlam.playbackRate", duration, 0.1f);
            Transform hand = FindModelChild("MuzzleRight");
            if (!hand) return;
            chargeInstance = Object.Instantiate(chargeEffectPrefab, hand.position, hand.rotation);
            chargeInstance.transform.parent = hand;
            chargeInstance.GetComponent<ScaleParticleSystemDuration>().newDuration = duration / 2.8f;
        }

        // The hit comes when the animation raises "fist.hitBoxActive": self damage below the karma, the blast and a ring of waves.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!hasAttacked && modelAnimator && modelAnimator.GetFloat("fist.hitBoxActive") > 0.5f)
            {
                hasAttacked = true;
                if (chargeInstance) Object.Destroy(chargeInstance);
                EffectManager.SimpleMuzzleFlash(slamImpactEffect, gameObject, muzzleString, false);
                if (NetworkServer.active && healthComponent && StateWork.Karma() < requiredKarmaForNoSelfDamage)
                {
                    healthComponent.TakeDamage(new DamageInfo
                    {
                        damage = healthComponent.combinedHealth * healthCostFraction, position = characterBody.corePosition,
                        damageType = DamageType.BypassArmor | DamageType.NonLethal, procCoefficient = 0f,
                    });
                }
                Transform muzzle = FindModelChild(muzzleString);
                if (isAuthority && muzzle)
                {
                    attack = new BlastAttack
                    {
                        attacker = gameObject, inflictor = gameObject, teamIndex = TeamComponent.GetObjectTeam(gameObject), baseDamage = damageStat * damageCoefficient,
                        baseForce = forceMagnitude, position = muzzle.position, radius = radius, bonusForce = new Vector3(0f, upwardForce, 0f),
                    };
                    attack.Fire();
                    StateWork.FireSpread(waveProjectilePrefab, characterBody.footPosition, inputBank.aimDirection, waveProjectileCount, 360f,
                        characterBody, waveProjectileDamageCoefficient, waveProjectileForce);
                }
            }
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }
    }
}
