// Stand-in for the game's (RoR2) entity state machine and base states.
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public partial class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public EntityState state;
        // The host sets false to run a copy that is not the authority (another player's view).
        public bool hasAuthority = true;

        public void SetState(EntityState newState)
        {
            state?.OnExit();
            state = newState;
            newState.outer = this;
            newState.OnEnter();
        }

        /// <summary>
        /// SetNextState switches states at once here, unlike RoR2, which stores the new state and
        /// only swaps to it on the machine's next update.
        /// </summary>
        public void SetNextState(EntityState newState) => SetState(newState);
        /// <summary>
        /// This always returns to Idle, unlike RoR2, which goes back to the machine's own main
        /// state type.
        /// </summary>
        public void SetNextStateToMain() => SetState(new Idle());

        private void FixedUpdate() => state?.FixedUpdate();
    }

    public partial class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;

        public GameObject gameObject => outer.gameObject;
        public Transform transform => outer.transform;
        /// <summary>
        /// Authority here needs an active server, so a client's copy never counts as authority,
        /// unlike RoR2, where a client holding authority over its body does.
        /// </summary>
        public bool isAuthority => NetworkServer.active && (outer == null || outer.hasAuthority);
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += GetDeltaTime();
        public float GetDeltaTime() => Time.fixedDeltaTime;

        public T GetComponent<T>() where T : Component => outer ? outer.GetComponent<T>() : null;

        public Transform GetModelTransform()
        {
            ModelLocator locator = GetComponent<ModelLocator>();
            return locator ? locator.modelTransform : null;
        }

        public ChildLocator GetModelChildLocator()
        {
            Transform model = GetModelTransform();
            return model ? model.GetComponent<ChildLocator>() : null;
        }

        public Transform FindModelChild(string childName)
        {
            ChildLocator locator = GetModelChildLocator();
            return locator ? locator.FindChild(childName) : null;
        }

        public Animator GetModelAnimator()
        {
            Transform model = GetModelTransform();
            return model ? model.GetComponent<Animator>() : null;
        }

        public AimAnimator GetAimAnimator()
        {
            Transform model = GetModelTransform();
            return model ? model.GetComponent<AimAnimator>() : null;
        }

        public Ray GetAimRay() => inputBank ? new Ray(inputBank.aimOrigin, inputBank.aimDirection) : new Ray(transform.position, transform.forward);

        // Animation and camera recoil have no simulated effect.
        public void PlayAnimation(string layerName, int stateHash) { }
        public void PlayAnimation(string layerName, int stateHash, int playbackRateParamHash, float duration) { }
        public void PlayCrossfade(string layerName, string stateName, string playbackRateParam, float duration, float crossfadeDuration) { }
        public void PlayCrossfade(string layerName, int stateHash, int playbackRateParamHash, float duration, float crossfadeDuration) { }
        public void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) { }
    }

    public partial class BaseState : EntityState
    {
        public float damageStat, attackSpeedStat, critStat, moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = characterBody;
            if (!body) return;
            damageStat = body.damage;
            attackSpeedStat = body.attackSpeed;
            critStat = body.crit;
            moveSpeedStat = body.moveSpeed;
        }
    }

    // The main state a machine returns to when a skill state ends.
    public partial class Idle : EntityState { }
}

namespace EntityStates.BrotherMonster
{
    // Shared plain work of the brother's states.
    internal static class StateWork
    {
        internal static GameObject Load(string address) => UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(address).WaitForCompletion();

        internal static int Karma() => KarmaManager.instance ? KarmaManager.instance.GetEffectiveKarma() : 0;

        // count projectiles spread evenly over arc degrees, centred on the flat forward.
        internal static void FireSpread(GameObject prefab, Vector3 position, Vector3 forward, int count, float arc, CharacterBody owner, float damageCoefficient, float force)
        {
            forward = Vector3.ProjectOnPlane(forward, Vector3.up);
            for (int i = 0; i < count; i++)
            {
                Vector3 direction = Quaternion.AngleAxis(arc / count * (i - (count - 1) / 2f), Vector3.up) * forward;
                RoR2.Projectile.ProjectileManager.instance.FireProjectileWithoutDamageType(prefab, position, Util.QuaternionSafeLookRotation(direction),
                    owner.gameObject, owner.damage * damageCoefficient, force, owner.RollCrit());
            }
        }

        // One spire a call on the server, around the body, counted as the master's deployable.
        internal static void SpawnSpire(EntityState state, ref int spiresToSpawn, Vector3 forward)
        {
            if (!NetworkServer.active || spiresToSpawn <= 0) return;
            spiresToSpawn--;
            CharacterBody body = state.characterBody;
            Vector3 direction = Quaternion.AngleAxis(72f * spiresToSpawn, Vector3.up) * forward;
            RoR2.Projectile.ProjectileManager.instance.FireProjectileWithoutDamageType(UltExitState.spirePrefab, body.footPosition + direction * 15f,
                Quaternion.identity, body.gameObject, body.damage, 0f, false);
            if (body.master) body.master.AddDeployable(DeployableSlot.BrotherSpire);
        }
    }
}
