/*
 * Makes the mod's projectile prefabs by cloning base-game projectiles under new names with
 * PrefabAPI.InstantiateClone and retuning their components. Each source is loaded synchronously
 * with WaitForCompletion. RegisterProjectiles runs every setup method and appends each result,
 * seven prefabs in all, to projectilePrefabs, so the public fields are filled only after that
 * call. The shockwave crawlers borrow Effects.crawlerGhostPrefab, so Effects must hold that ghost
 * before registration.
 */
using BetterMithrix.Changes;
using On;
using R2API;
using Rewired.ComponentControls.Effects;
using RoR2;
using RoR2.Projectile;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using GameAssetPathsBetter = RoR2BepInExPack.GameAssetPathsBetter;

namespace BetterMithrix.Modules
{
    public static class Projectiles
    {
		/// <summary>
		/// Filled in RegisterProjectiles in a fixed order; calling it twice adds every prefab
		/// again.
		/// </summary>
		internal static List<GameObject> projectilePrefabs = new List<GameObject>();
		public static GameObject flamePillarMovingPrefab;
		public static GameObject hammerFirePrefab;
		public static GameObject hurtSpikePrefab;
		public static GameObject shockwaveCrawlerLeft;
		public static GameObject shockwaveCrawlerRight;
		public static GameObject fistCrystalWavePrefab;
		public static GameObject fireRingCrystalPrefab;

		public static void RegisterProjectiles()
		{
			SetupFlamePillarMoving();
			projectilePrefabs.Add(flamePillarMovingPrefab);

			SetupHammerFire();
			projectilePrefabs.Add(hammerFirePrefab);

			SetupHurtSpike();
			projectilePrefabs.Add(hurtSpikePrefab);

			SetupShockwaveCrawlers();
			projectilePrefabs.Add(shockwaveCrawlerLeft);
			projectilePrefabs.Add(shockwaveCrawlerRight);

			SetupFistCrystalWave();
			projectilePrefabs.Add(fistCrystalWavePrefab);

			SetupFireRingCrystal();
			projectilePrefabs.Add(fireRingCrystalPrefab);
		}

		private static void SetupFireRingCrystal()
        {
			// The clone is edited, so the base-game spiraling crawler keeps its own values.
			var fireRingCrystal = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother_Karma.KarmaSpikeCrawler__XXSmall__Spiraling_prefab).WaitForCompletion(), "BraleriaMithrixFireRingCrystalPrefab", true);
			ProjectileFireChildren karmaFireChildren = fireRingCrystal.GetComponent<ProjectileFireChildren>();
			// Three fewer children and half a second more; e.g. a base count of 6 becomes 3, over
			// the base duration plus 0.5 s.
			karmaFireChildren.count -= 3;
			karmaFireChildren.duration += 0.5f;
			RotateAroundAxis karmaRotateAxis = fireRingCrystal.GetComponent<RotateAroundAxis>();
			// Forces reverse on and raises slowRotationSpeed by a quarter, e.g. 40 becomes 50.
			karmaRotateAxis.reverse = true;
			karmaRotateAxis.slowRotationSpeed *= 1.25f;
			fireRingCrystalPrefab = fireRingCrystal;
		}
		private static void SetupFistCrystalWave()
        {
			var fistCrystalWave = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother.BrotherSunderWave__Energized_prefab).WaitForCompletion(), "BraleriaMithrixFistCrystalWave", true);
			// The uncloned asset only serves as a template here; nothing on it is changed.
			ProjectileFireChildren karmaFireChildren = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother_Karma.KarmaSpikeCrawler__XXSmall__Spiraling_prefab).WaitForCompletion().GetComponent<ProjectileFireChildren>();
			// The sunder wave gets a new ProjectileFireChildren that copies the spiraling
			// crawler's settings, except where set below.
			ProjectileFireChildren fistFireChildren = fistCrystalWave.AddComponent<ProjectileFireChildren>();
			fistFireChildren.alignChildWithOverrideSpawn = karmaFireChildren.alignChildWithOverrideSpawn;
			// Set to 0.6 instead of copied from the template.
			fistFireChildren.childDamageCoefficient = 0.6f;
			fistFireChildren.childProjectilePrefab = karmaFireChildren.childProjectilePrefab;
			fistFireChildren.childProcCoefficient = karmaFireChildren.childProcCoefficient;
			// Three more children than the template. The duration below scales by the same ratio,
			// so duration divided by count matches the template's.
			fistFireChildren.count = karmaFireChildren.count + 3;
			// The ratio is taken as a float, so a base of 6 gives 9 / 6 = 1.5 times the duration.
			fistFireChildren.duration = karmaFireChildren.duration * ((float)fistFireChildren.count / karmaFireChildren.count);
			// The wave is not destroyed when the children's duration ends.
			fistFireChildren.doNotDestroyOnDuration = true;
			fistFireChildren.ignoreParentForChainController = karmaFireChildren.ignoreParentForChainController;
			fistFireChildren.spawnEffect = karmaFireChildren.spawnEffect;
			fistFireChildren.useSeparateDurationForFiring = false;
			fistFireChildren.useIdentityRotationForSpawnEffect = karmaFireChildren.useIdentityRotationForSpawnEffect;
			fistCrystalWavePrefab = fistCrystalWave;
		}
		private static void SetupShockwaveCrawlers()
        {
			GameObject left = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother_Karma.LunarCrawlerLeft_prefab).WaitForCompletion(), "BraleriaMithrixShockwaveCrawlerLeft", true);
			// DestroyImmediate removes these components from the clone at once, so the prefab no
			// longer carries them; Destroy would defer removal.
			Object.DestroyImmediate(left.GetComponent<ProjectileCharacterController>());
			Object.DestroyImmediate(left.GetComponent<CharacterController>());
			Object.DestroyImmediate(left.GetComponent<RotateAroundAxis>());
			ProjectileController leftController = left.GetComponent<ProjectileController>();
			// Uses Effects.crawlerGhostPrefab as it is at this moment. The address is cleared so
			// only that reference is set.
			leftController.ghostPrefab = Effects.crawlerGhostPrefab;
			leftController.ghostPrefabAddress = null;
			ProjectileDotZone leftZone = left.GetComponent<ProjectileDotZone>();
			leftZone.damageCoefficient = 1f;
			// At fireFrequency 20 and resetFrequency 2, the zone ticks 20 times a second but can
			// hit the same target only twice a second, for 5 seconds.
			leftZone.fireFrequency = 20f;
			leftZone.resetFrequency = 2f;
			leftZone.overlapProcCoefficient = 0.5f;
			leftZone.lifetime = 5f;
			leftZone.impactEffect = null;
			Main.ProjectileShockwaveRotationController leftRotation = left.AddComponent<Main.ProjectileShockwaveRotationController>();
			// The left crawler turns at -20 and the right at +20, so the pair mirror each other.
			// Lifetime matches the zone's 5 s.
			leftRotation.rotationSpeed = -20f;
			leftRotation.velocity = 60f;
			leftRotation.lifetime = 5f;
			shockwaveCrawlerLeft = left;

			GameObject right = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother_Karma.LunarCrawlerRight_prefab).WaitForCompletion(), "BraleriaMithrixShockwaveCrawlerRight", true);
			Object.DestroyImmediate(right.GetComponent<ProjectileCharacterController>());
			Object.DestroyImmediate(right.GetComponent<CharacterController>());
			Object.DestroyImmediate(right.GetComponent<RotateAroundAxis>());
			ProjectileController rightController = right.GetComponent<ProjectileController>();
			rightController.ghostPrefab = Effects.crawlerGhostPrefab;
			rightController.ghostPrefabAddress = null;
			ProjectileDotZone rightZone = right.GetComponent<ProjectileDotZone>();
			rightZone.damageCoefficient = 1f;
			rightZone.fireFrequency = 20f;
			rightZone.resetFrequency = 2f;
			rightZone.overlapProcCoefficient = 0.5f;
			rightZone.lifetime = 5f;
			rightZone.impactEffect = null;
			Main.ProjectileShockwaveRotationController rightRotation = right.AddComponent<Main.ProjectileShockwaveRotationController>();
			rightRotation.rotationSpeed = 20f;
			rightRotation.velocity = 60f;
			rightRotation.lifetime = 5f;
			shockwaveCrawlerRight = right;
		}
		private static void SetupFlamePillarMoving()
        {
			var flamePillarMoving = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>("RoR2/DLC2/FalseSonBoss/FalseSonFissurePillar.prefab").WaitForCompletion(), "BraleriaMithrixFlamePillarMoving", true);
			ProjectileController pillarController = flamePillarMoving.GetComponent<ProjectileController>();
			// Swaps the fissure pillar's visual for the Brother fire pillar ghost. The address is
			// cleared so the direct reference alone is set.
			pillarController.ghostPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Brother/BrotherFirePillarGhost.prefab").WaitForCompletion();
			pillarController.ghostPrefabAddress = null;
			ProjectileDotZone pillarZone = flamePillarMoving.GetComponent<ProjectileDotZone>();
			pillarZone.damageCoefficient = 1f;
			pillarZone.fireFrequency = 20f;
			// Same 20 ticks a second as the crawlers, but a target can be hit again three times a
			// second instead of two. Lifetime is left as cloned.
			pillarZone.resetFrequency = 3f;
			pillarZone.overlapProcCoefficient = 0.5f;
			flamePillarMovingPrefab = flamePillarMoving;
		}
		private static void SetupHammerFire()
        {
			var hammerFirePool = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_LunarExploder.LunarExploderProjectileDotZone_prefab).WaitForCompletion(), "BraleriaMithrixHammerFirePool", true);
			// localScale is multiplied per axis, so (1, 1, 1) becomes (1.25, 1.25, 1.25).
			hammerFirePool.transform.localScale *= 1.25f;
			ProjectileDotZone poolZone = hammerFirePool.GetComponent<ProjectileDotZone>();
			poolZone.damageCoefficient = 1f;
			// Half the tick rate of the crawlers and pillar, but the pool lasts 60 seconds; the
			// int 60 converts to float.
			poolZone.fireFrequency = 10f;
			poolZone.resetFrequency = 2f;
			poolZone.overlapProcCoefficient = 0.5f;
			poolZone.lifetime = 60;
			hammerFirePrefab = hammerFirePool;
		}
		private static void SetupHurtSpike()
        {
			var hurtSpike = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother.LunarShardProjectile_prefab).WaitForCompletion(), "BraleriaMithrixHurtSpike", true);
			hurtSpike.transform.localScale *= 1.25f;
			hurtSpikePrefab = hurtSpike;
		}
		/// <summary>
		/// Sets every listed field to a one-hit baseline: impact on enemy or world, blast radius 1,
		/// no falloff, no children, no timers. It needs a ProjectileDamage on the same object;
		/// without one, GetComponent returns null and the last line throws.
		/// </summary>
		private static void InitializeImpactExplosion(RoR2.Projectile.ProjectileImpactExplosion projectileImpactExplosion)
		{
			projectileImpactExplosion.blastDamageCoefficient = 1f;
			projectileImpactExplosion.blastProcCoefficient = 1f;
			projectileImpactExplosion.blastRadius = 1f;
			projectileImpactExplosion.bonusBlastForce = new Vector3(0f, 0f, 0f);
			projectileImpactExplosion.childrenCount = 0;
			projectileImpactExplosion.childrenDamageCoefficient = 0f;
			projectileImpactExplosion.childrenProjectilePrefab = null;
			projectileImpactExplosion.destroyOnEnemy = true;
			projectileImpactExplosion.destroyOnWorld = true;
			projectileImpactExplosion.detonateOnEnemy = true;
			projectileImpactExplosion.impactOnWorld = true;
			projectileImpactExplosion.falloffModel = RoR2.BlastAttack.FalloffModel.None;
			projectileImpactExplosion.fireChildren = false;
			projectileImpactExplosion.lifetime = 0f;
			projectileImpactExplosion.lifetimeAfterImpact = 0f;
			projectileImpactExplosion.lifetimeRandomOffset = 0f;
			projectileImpactExplosion.offsetForLifetimeExpiredSound = 0f;
			projectileImpactExplosion.timerAfterImpact = false;
			projectileImpactExplosion.GetComponent<ProjectileDamage>().damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary);
		}
	}
}
