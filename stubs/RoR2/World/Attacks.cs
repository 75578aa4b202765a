// Stand-in for the game's (RoR2) area attacks: the blast attack and the brother's ult wave patterns.
using System.Collections.Generic;
using RoR2.Projectile;
using UnityEngine;

namespace RoR2
{
    // Hits every living body of another team whose core is within the radius.
    public partial class BlastAttack
    {
        /// <summary>
        /// falloffModel is never read here, so every body in range takes the full baseDamage; the
        /// game instead scales blast damage down with distance under the Linear and SweetSpot
        /// models.
        /// </summary>
        public enum FalloffModel { None, Linear, SweetSpot }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public float baseDamage;
        public float baseForce;
        public Vector3 position;
        public float radius;
        public Vector3 bonusForce;
        public FalloffModel falloffModel;
        public bool crit;
        public DamageTypeCombo damageType;
        public float procCoefficient = 1f;

        // Every fired blast, in order (tests read and clear it).
        public static readonly List<BlastAttack> fired = new List<BlastAttack>();

        public void Fire()
        {
            fired.Add(this);
            foreach (CharacterBody body in WorldQueries.LivingBodies())
            {
                Vector3 offset = body.corePosition - position;
                // Range is judged only from each body's core position, whereas the game finds the
                // hurtbox colliders that overlap the blast sphere, so a large body whose core lies
                // outside the radius can still be hit there.
                if (TeamComponent.GetObjectTeam(body.gameObject) == teamIndex || offset.sqrMagnitude > radius * radius) continue;
                body.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage, crit = crit, position = body.corePosition,
                    force = offset.normalized * baseForce + bonusForce, damageType = damageType, procCoefficient = procCoefficient,
                });
            }
        }
    }

    public partial class BrotherUltPattern : ScriptableObject
    {
        [System.Serializable]
        public partial struct ProjectileData
        {
            public GameObject projectilePrefab;
            public int projectileCount;
            public float angleOffset;
        }

        public ProjectileData[] projectileData = new ProjectileData[0];
    }

    public static partial class BrotherUltUtils
    {
        public partial struct BrotherUltContext
        {
            public GameObject owner;
            public bool useOriginOverride;
            public Vector3 originOverride;
        }

        // Each entry fires projectileCount projectiles, angleOffset degrees apart, from the origin along the owner's flat facing.
        public static void EvaluatePattern(BrotherUltPattern pattern, BrotherUltContext context)
        {
            if (!pattern || !context.owner) return;
            Vector3 origin = context.useOriginOverride ? context.originOverride : context.owner.transform.position;
            Vector3 forward = Vector3.ProjectOnPlane(context.owner.transform.forward, Vector3.up);
            if (forward.sqrMagnitude < 1e-6f) forward = Vector3.forward;
            CharacterBody body = context.owner.GetComponent<CharacterBody>();
            foreach (var data in pattern.projectileData)
            {
                for (int i = 0; i < data.projectileCount; i++)
                {
                    Vector3 direction = Quaternion.AngleAxis(data.angleOffset * i, Vector3.up) * forward;
                    ProjectileManager.instance.FireProjectile(data.projectilePrefab, origin, Quaternion.LookRotation(direction), context.owner,
                        body ? body.damage : 0f, 0f, body && body.RollCrit());
                }
            }
        }
    }

    internal static class WorldQueries
    {
        // The bodies of every master that are alive.
        internal static IEnumerable<CharacterBody> LivingBodies()
        {
            foreach (CharacterMaster master in new List<CharacterMaster>(CharacterMaster.readOnlyInstancesList))
            {
                CharacterBody body = master ? master.GetBody() : null;
                if (body && body.healthComponent && body.healthComponent.alive) yield return body;
            }
        }
    }
}
