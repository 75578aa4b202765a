// Stand-in for the game's (RoR2) projectiles: the manager that spawns them into the scene, and their components.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Projectile
{
    public partial struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public GameObject target;
        public float damage;
        public float force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public bool useFuseOverride;
        public bool useSpeedOverride;
        public float speedOverride;
        public DamageTypeCombo? damageTypeOverride;
    }

    public partial class ProjectileManager
    {
        // One record per fired projectile (tests read and clear it).
        public partial class Fired
        {
            public GameObject prefab, owner, target, instance;
            public Vector3 position;
            public Quaternion rotation;
            public float damage, force, speedOverride;
            public bool crit;
            public DamageTypeCombo? damageTypeOverride;
        }

        private static ProjectileManager singleton;
        /// <summary>
        /// The manager is created on first access as a plain object, so instance is never null
        /// here; in the game, ProjectileManager is a MonoBehaviour whose instance exists only while
        /// that component is in the scene.
        /// </summary>
        public static ProjectileManager instance => singleton ??= new ProjectileManager();
        public readonly List<Fired> fired = new List<Fired>();

        public void FireProjectile(FireProjectileInfo info)
        {
            if (!info.projectilePrefab) return;
            // The projectile is only instantiated locally and never spawned on the network, unlike
            // the game, which spawns fired projectiles through the server.
            GameObject go = Object.Instantiate(info.projectilePrefab, info.position, info.rotation);
            var controller = go.GetComponent<ProjectileController>();
            if (controller)
            {
                controller.owner = info.owner;
                controller.procChainMask = info.procChainMask;
            }
            var damage = go.GetComponent<ProjectileDamage>();
            if (damage)
            {
                damage.damage = info.damage;
                damage.crit = info.crit;
                damage.force = info.force;
                damage.damageColorIndex = info.damageColorIndex;
                if (info.damageTypeOverride.HasValue) damage.damageType = info.damageTypeOverride.Value;
            }
            var mover = go.GetComponent<ProjectileCharacterController>();
            if (info.useSpeedOverride && mover) mover.velocity = info.speedOverride;
            fired.Add(new Fired
            {
                prefab = info.projectilePrefab, position = info.position, rotation = info.rotation, owner = info.owner, target = info.target,
                damage = info.damage, force = info.force, crit = info.crit, speedOverride = info.useSpeedOverride ? info.speedOverride : -1f,
                damageTypeOverride = info.damageTypeOverride, instance = go,
            });
        }

        public void FireProjectile(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force, bool crit,
            DamageColorIndex damageColorIndex = DamageColorIndex.Default, GameObject target = null, float speedOverride = -1f, DamageTypeCombo? damageType = null)
        {
            FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = prefab, position = position, rotation = rotation, owner = owner, damage = damage, force = force, crit = crit,
                damageColorIndex = damageColorIndex, target = target, useSpeedOverride = speedOverride != -1f, speedOverride = speedOverride,
                damageTypeOverride = damageType,
            });
        }

        public void FireProjectileWithoutDamageType(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force, bool crit,
            DamageColorIndex damageColorIndex = DamageColorIndex.Default, GameObject target = null, float speedOverride = -1f)
        {
            FireProjectile(prefab, position, rotation, owner, damage, force, crit, damageColorIndex, target, speedOverride, null);
        }
    }

    public partial class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public GameObject ghostPrefab;
        public string ghostPrefabAddress;
        public ProcChainMask procChainMask;
    }

    public partial class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
        public float force;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
    }

    // Counts its age and removes its projectile once past its lifetime.
    public partial class ProjectileDotZone : MonoBehaviour
    {
        /// <summary>
        /// The damage and frequency fields are never read; the game's zone repeatedly hits whatever
        /// overlaps it at fireFrequency, whereas this one only ages and is removed once its
        /// lifetime passes.
        /// </summary>
        public float damageCoefficient = 1f;
        public float fireFrequency = 1f;
        public float resetFrequency = 1f;
        public float overlapProcCoefficient = 1f;
        public float lifetime = 5f;
        public GameObject impactEffect;
        private float age;

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age > lifetime) Destroy(gameObject);
        }
    }

    public partial class ProjectileFireChildren : MonoBehaviour
    {
        public bool alignChildWithOverrideSpawn;
        public float childDamageCoefficient = 1f;
        public GameObject childProjectilePrefab;
        public float childProcCoefficient = 1f;
        public int count;
        public float duration;
        public bool doNotDestroyOnDuration;
        public bool ignoreParentForChainController;
        public GameObject spawnEffect;
        public bool useSeparateDurationForFiring;
        public bool useIdentityRotationForSpawnEffect;
    }

    public partial class ProjectileCharacterController : MonoBehaviour
    {
        /// <summary>
        /// No movement happens here: velocity is only stored, and lifetime is never read, whereas
        /// the game's controller moves the projectile itself.
        /// </summary>
        public float lifetime = 5f;
        public float velocity;
    }

    public partial class ProjectileGhostController : MonoBehaviour
    {
        public bool inheritScaleFromProjectile;
    }

    // Grows the chosen axes of its object's scale by scaleRate a second, up to the maxima.
    public partial class ProjectileScaleOverLifetime : MonoBehaviour
    {
        public bool expandX, expandY, expandZ;
        public float scaleRate;
        public float maxXScale, maxYScale, maxZScale;

        private void FixedUpdate()
        {
            Vector3 s = transform.localScale;
            float step = scaleRate * Time.fixedDeltaTime;
            if (expandX) s.x = Mathf.Min(s.x + step, maxXScale);
            if (expandY) s.y = Mathf.Min(s.y + step, maxYScale);
            if (expandZ) s.z = Mathf.Min(s.z + step, maxZScale);
            transform.localScale = s;
        }
    }

    public partial class ProjectileImpactExplosion : MonoBehaviour
    {
        /// <summary>
        /// These are settings only, and nothing here detonates; the game's component fires a blast
        /// on impact or when its lifetime runs out.
        /// </summary>
        public float blastDamageCoefficient, blastProcCoefficient, blastRadius;
        public Vector3 bonusBlastForce;
        public int childrenCount;
        public float childrenDamageCoefficient;
        public GameObject childrenProjectilePrefab;
        public bool destroyOnEnemy, destroyOnWorld, detonateOnEnemy, impactOnWorld, fireChildren, timerAfterImpact;
        public BlastAttack.FalloffModel falloffModel;
        public float lifetime, lifetimeAfterImpact, lifetimeRandomOffset, offsetForLifetimeExpiredSound;
    }

    public partial class ProjectileIncreaseSpeedOverTime : MonoBehaviour
    {
        /// <summary>
        /// The speeds are only stored and never change the projectile's motion, unlike the game's
        /// component, which accelerates the projectile over time.
        /// </summary>
        public float baseSpeed, maxSpeed, acceleration;
    }

    public partial class ProjectileSteerTowardTarget : MonoBehaviour
    {
        public bool modifySpeedOverTime;
        public float minRotationSpeed, maxRotationSpeed, rotationSpeed, rotationChangePerSecond;
    }
}
