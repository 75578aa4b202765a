// Stand-in for the game's (RoR2) arena fog and safe zones: the fog ticks the players' bodies that are outside every safe zone.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public partial class FogDamageController : MonoBehaviour
    {
        public float healthFractionPerSecond = 0.1f;
        public float tickPeriodSeconds = 0.2f;
        public float healthFractionRampCoefficientPerSecond;
        public DamageColorIndex tickDamageColorIndex;
        public BuffDef dangerBuffDef;
        public float dangerBuffDuration;
        // The bodies in the fog, with the ticks they have taken in a row.
        public readonly Dictionary<CharacterBody, int> characterBodyToStacks = new Dictionary<CharacterBody, int>();
        public float extraVoidFieldsDamageMultiplier { get; private set; }
        private readonly List<SphereZone> safeZones = new List<SphereZone>();
        private float stopwatch;

        public void UpdateExtraDamageMultiplier(float multiplier) => extraVoidFieldsDamageMultiplier = multiplier;

        public void AddSafeZone(SphereZone zone) => safeZones.Add(zone);

        private void FixedUpdate()
        {
            stopwatch += Time.fixedDeltaTime;
            if (stopwatch < tickPeriodSeconds - 1e-4f) return;
            stopwatch -= tickPeriodSeconds;
            foreach (CharacterBody gone in new List<CharacterBody>(characterBodyToStacks.Keys))
                if (!gone || !gone.healthComponent || !gone.healthComponent.alive) characterBodyToStacks.Remove(gone);
            foreach (CharacterBody body in WorldQueries.LivingBodies())
            {
                if (TeamComponent.GetObjectTeam(body.gameObject) != TeamIndex.Player) continue;
                if (safeZones.Exists(zone => zone && zone.enabled && zone.IsInBounds(body.corePosition)))
                {
                    characterBodyToStacks.Remove(body);
                    continue;
                }
                characterBodyToStacks.TryGetValue(body, out int stacks);
                characterBodyToStacks[body] = ++stacks;
                HealthComponent health = body.healthComponent;
                health.TakeDamage(new DamageInfo
                {
                    damage = health.fullCombinedHealth * (healthFractionPerSecond + healthFractionRampCoefficientPerSecond * stacks) * tickPeriodSeconds * (1f + extraVoidFieldsDamageMultiplier),
                    position = body.corePosition, damageType = DamageType.BypassArmor, damageColorIndex = tickDamageColorIndex, procCoefficient = 0f,
                });
                if (dangerBuffDef) body.AddTimedBuff(dangerBuffDef, dangerBuffDuration);
            }
        }
    }

    public partial class SphereZone : MonoBehaviour
    {
        public float radius = 10f;
        public Transform rangeIndicator;
        public float indicatorSmoothTime;

        public bool IsInBounds(Vector3 position) => (position - transform.position).sqrMagnitude <= radius * radius;
    }
}
