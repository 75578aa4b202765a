// Stand-in for the game's (RoR2) brother leap and spawn states: sky spawn, the sky leap (enter, hold, exit) and its bomb.
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using P = RoR2BepInExPack.GameAssetPathsBetter;

namespace EntityStates.BrotherMonster
{
    public partial class SkySpawnState : BaseState
    {
        private float duration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            duration = 4f;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }
    }

    public partial class EnterSkyLeap : BaseState
    {
        public static float baseDuration = 0.5f, extraFusePerSkyLeapBomb = 1f;
        public static int requiredKarmaForGravZone = 3;
        public static GameObject gravZonePrefab = MakeGravZone();
        private float duration;

        private static GameObject MakeGravZone()
        {
            GameObject zone = Simulation.CreatePrefab("BrotherGravZone");
            zone.AddComponent<ProjectileController>();
            zone.AddComponent<ProjectileDotZone>().lifetime = HoldSkyLeap.duration;
            return zone;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration;
            if (isAuthority) AttemptFireGravZoneAuthority();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority) outer.SetNextState(new HoldSkyLeap());
        }

        // From the karma on, a gravity zone is left where the leap starts.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AttemptFireGravZoneAuthority()
        {
            if (StateWork.Karma() < requiredKarmaForGravZone) return;
            ProjectileManager.instance.FireProjectileWithoutDamageType(gravZonePrefab, characterBody.footPosition, Quaternion.identity, gameObject, damageStat, 0f, false);
        }
    }

    public partial class HoldSkyLeap : BaseState
    {
        public static float duration = 3f;

        /// <summary>
        /// In this stub holding only waits out the duration; the game's HoldSkyLeap also hides the
        /// brother and turns off his hurt boxes while he is in the sky.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority) outer.SetNextState(new ExitSkyLeap());
        }
    }

    public partial class ExitSkyLeap : BaseState
    {
        public static float baseDuration = 2.9f, waveProjectileDamageCoefficient = 1f, waveProjectileForce = 10f;
        public static int waveProjectileCount = 12, requiredKarmaForSpires = 5;
        public static string soundString = "Play_brother_sky_leap_end";
        public static int ExitSkyLeapStateHash = 101, SkyLeapParamHash = 102, BufferEmptyStateHash = 103;
        public static GameObject waveProjectilePrefab = StateWork.Load(P.RoR2_Base_Brother.BrotherSunderWave__Energized_prefab);
        public static GameObject leftCrawlerPrefab = StateWork.Load(P.RoR2_Base_Brother_Karma.LunarCrawlerLeft_prefab);
        public static GameObject rightCrawlerPrefab = StateWork.Load(P.RoR2_Base_Brother_Karma.LunarCrawlerRight_prefab);
        public static GameObject meteorPrefab = StateWork.Load(P.RoR2_Base_Brother_Karma.LunarShardProjectileKarma_prefab);

        public float duration, durationUntilRecastInterrupt;
        public int spiresToSpawn;
        public Vector3 spireForward;

        // Lands: armor, a ring of waves and crawlers, meteors over the players, and spires from the karma on.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration / attackSpeedStat;
            durationUntilRecastInterrupt = duration * 0.5f;
            spireForward = Vector3.ProjectOnPlane(Random.onUnitSphere, Vector3.up).normalized;
            spiresToSpawn = StateWork.Karma() >= requiredKarmaForSpires ? 4 : 0;
            Util.PlaySound(soundString, gameObject);
            PlayAnimation("Body", ExitSkyLeapStateHash, SkyLeapParamHash, duration);
            if (NetworkServer.active)
            {
                characterBody.AddTimedBuff(RoR2Content.Buffs.ArmorBoost, baseDuration);
                AttemptFireMeteorStormServer();
            }
            if (isAuthority)
            {
                FireRingAuthority();
                FireCrawlersAuthority();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StateWork.SpawnSpire(this, ref spiresToSpawn, spireForward);
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireRingAuthority()
        {
            StateWork.FireSpread(waveProjectilePrefab, characterBody.footPosition, inputBank.aimDirection, waveProjectileCount, 360f,
                BrotherKarmaUtils.GetBodyResponsibleForDamage(characterBody), waveProjectileDamageCoefficient, waveProjectileForce);
        }

        // A left and a right crawler along each wave direction.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireCrawlersAuthority()
        {
            CharacterBody owner = BrotherKarmaUtils.GetBodyResponsibleForDamage(characterBody);
            StateWork.FireSpread(leftCrawlerPrefab, characterBody.footPosition, inputBank.aimDirection, waveProjectileCount, 360f, owner, waveProjectileDamageCoefficient, 0f);
            StateWork.FireSpread(rightCrawlerPrefab, characterBody.footPosition, inputBank.aimDirection, waveProjectileCount, 360f, owner, waveProjectileDamageCoefficient, 0f);
        }

        // A meteor falls on each living player.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AttemptFireMeteorStormServer()
        {
            if (!NetworkServer.active) return;
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                CharacterBody body = player.master ? player.master.GetBody() : null;
                if (!body || !body.healthComponent.alive) continue;
                ProjectileManager.instance.FireProjectileWithoutDamageType(meteorPrefab, body.footPosition + Vector3.up * 40f,
                    Quaternion.LookRotation(Vector3.down), gameObject, damageStat, 0f, characterBody.RollCrit());
            }
        }
    }

    // The state of a bomb dropped by the leap; its projectile's owner is the brother.
    public partial class SkyLeapBomb : BaseState
    {
        public static float groundRaycastDistance = 100f, fuseDuration = 1f;
        public CharacterBody ownerBody;

        public override void OnEnter()
        {
            base.OnEnter();
            ProjectileController controller = GetComponent<ProjectileController>();
            if (controller && controller.owner) ownerBody = controller.owner.GetComponent<CharacterBody>();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge < fuseDuration) return;
            if (isAuthority) FireRingAuthority();
            Object.Destroy(gameObject);
        }

        // A ring of leap waves from the ground below the bomb, or from the bomb where no ground is in reach.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireRingAuthority()
        {
            if (!ownerBody) return;
            Vector3 position = transform.position;
            if (Physics.Raycast(position, Vector3.down, out RaycastHit hit, groundRaycastDistance, LayerIndex.world.mask)) position = hit.point;
            StateWork.FireSpread(ExitSkyLeap.waveProjectilePrefab, position, transform.forward, ExitSkyLeap.waveProjectileCount, 360f,
                ownerBody, ExitSkyLeap.waveProjectileDamageCoefficient, ExitSkyLeap.waveProjectileForce);
        }
    }
}
