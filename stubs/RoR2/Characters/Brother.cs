// Stand-in for the game's (RoR2) moon fight managers and the brother's helpers: karma, phase counter, brother checks, freeze, fall damage, super armor.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class KarmaManager : MonoBehaviour
    {
        public static KarmaManager instance;
        public int karma;

        private void Awake() => instance = this;
        public int GetEffectiveKarma() => karma;
    }

    public partial class PhaseCounter : MonoBehaviour
    {
        public static PhaseCounter instance;
        public int phase;

        private void Awake() => instance = this;
    }

    public static partial class BrotherKarmaUtils
    {
        public static bool IsBrother(CharacterBody body) => body && (body.brotherForm == CharacterBody.BrotherForm.Brother || body.brotherForm == CharacterBody.BrotherForm.Hurt);

        public static bool IsBrotherHurt(CharacterBody body) => body && body.brotherForm == CharacterBody.BrotherForm.Hurt;

        public static bool IsBrotherPhantom(CharacterBody body) => body && body.brotherForm == CharacterBody.BrotherForm.Phantom;

        // A phantom's damage belongs to its owner.
        public static CharacterBody GetBodyResponsibleForDamage(CharacterBody body) => IsBrotherPhantom(body) && body.phantomOwnerBody ? body.phantomOwnerBody : body;

        public static void SuicideAndMakeOwnerKiller(HealthComponent healthComponent)
        {
            var owner = GetBodyResponsibleForDamage(healthComponent.body);
            healthComponent.Suicide(owner ? owner.gameObject : null);
        }
    }

    public partial class SetStateOnHurt : MonoBehaviour
    {
        // Seconds of freeze left.
        public float frozenTimer;
        public bool isFrozen => frozenTimer > 0f;

        private void FixedUpdate() => frozenTimer = Mathf.Max(frozenTimer - Time.fixedDeltaTime, 0f);

        /// <summary>
        /// Only the timer is kept here, extended to the longer duration, while the game interrupts
        /// the body's state machine with a frozen state.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetFrozen(float duration) => frozenTimer = Mathf.Max(frozenTimer, duration);
    }

    public partial class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;

        private void Awake() => instance = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsImmuneToFallDamage(CharacterBody body) => body.ignoreFallDamage;
    }

    // Dealing damage braces the brother: a short armor boost.
    public partial class BrotherSuperArmorController : MonoBehaviour
    {
        public float armorDuration = 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDamageDealtServer(DamageReport report)
        {
            var body = GetComponent<CharacterBody>();
            if (body) body.AddTimedBuff(RoR2Content.Buffs.ArmorBoost, armorDuration);
        }
    }
}
