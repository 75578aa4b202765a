/*
 * Reworks the Brother boss encounter by editing shared game assets in place and by hooking game
 * methods through IL hooks, On hooks and MonoMod detours. Initialize runs once: it edits prefabs,
 * skill patterns and AI drivers, builds the fog and safe zone prefabs, and registers every hook.
 * OnLoad sets skill definition values once the game has loaded. During the fight, the phase hooks
 * spawn extra monsters, safe zones and a damaging fog, and the entity state hooks replace or
 * extend the boss attacks. Many of those attacks depend on PhaseCounter being in phase 3 and on
 * the effective karma from KarmaManager. Nested components carry per-object behaviour:
 * ground-hugging shockwave movers, sinking pillars, and a gravity debuff applied by an orb and
 * resolved by a manager.
 */
using System;
using BetterMithrix.Modules;
using EntityStates.Missions.BrotherEncounter;
using HarmonyLib;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using RoR2.Orbs;
using RoR2.PostProcessing;
using RoR2.Projectile;
using RoR2.Skills;
using GameAssetPathsBetter = RoR2BepInExPack.GameAssetPathsBetter;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using RoR2.UI;

namespace BetterMithrix.Changes
{
    /// <summary>
    /// Instance fields (fog controller, zone instances, phase 4 stopwatch) carry state between
    /// separate phase hooks. They only work if the hooks are bound to this same instance, which
    /// Initialize does by passing its own methods.
    /// </summary>
    public class Main
    {
        /// <summary>
        /// Every asset below loads when the class is first used, and WaitForCompletion blocks until
        /// the Addressables load finishes. Later code edits these loaded assets directly, so each
        /// edit applies to every later spawn of that asset.
        /// </summary>
        private static GameObject shockwavePrefab = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother.BrotherSunderWave_prefab).WaitForCompletion();
        private static GameObject shockwaveGhost = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother.BrotherSunderWaveGhost_prefab).WaitForCompletion();
        private static GameObject shockwavePrefab2 = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother.BrotherSunderWave__Energized_prefab).WaitForCompletion();
        private static GameObject shockwaveGhost2 = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother.BrotherSunderWave__Energized_Ghost_prefab).WaitForCompletion();
        private static GameObject shardPrefab = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother.LunarShardProjectile_prefab).WaitForCompletion();
        private static GameObject shardPrefab2 = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother_Karma.LunarShardProjectileKarma_prefab).WaitForCompletion();
        private static GameObject ultLineGhost = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother.BrotherUltLineGhost_prefab).WaitForCompletion();
        private static GameObject ultTubePrefab = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother.BrotherUltTubeProjectile_prefab).WaitForCompletion();
        private static GameObject flamePillarPrefab = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother.BrotherFirePillar_prefab).WaitForCompletion();
        private static GameObject crawlerPrefab1 = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother_Karma.LunarCrawlerLeft_prefab).WaitForCompletion();
        private static GameObject crawlerPrefab2 = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother_Karma.LunarCrawlerRight_prefab).WaitForCompletion();
        private static GameObject crawlerPrefab3 = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother_Karma.LunarCrawlerWeaponSlam_prefab).WaitForCompletion();
        private static GameObject crawlerGhost = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother_Karma.LunarCrawlerGhost_prefab).WaitForCompletion();
        private static GameObject crystalTrailPrefab = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother_Karma.KarmaSpikeCrawler__XXSmall__Spiraling_prefab).WaitForCompletion();
        private static GameObject crystalBlastPrefab = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother_Karma.KarmaSpikeBreakEffect_prefab).WaitForCompletion();
        private static GameObject crystalPrefab = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother_Karma.KarmaSpikeXSmall_prefab).WaitForCompletion();

        /// <summary>
        /// Master and body prefabs whose stats and AI skill drivers are edited in Initialize and
        /// ModifyAI.
        /// </summary>
        private static GameObject mithrixMaster = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother.BrotherMaster_prefab).WaitForCompletion();
        private static GameObject mithrixHurtMaster = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother.BrotherHurtMaster_prefab).WaitForCompletion();
        private static GameObject mithrixThroneMaster = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother.BrotherThroneMaster_prefab).WaitForCompletion();
        private static GameObject mithrixBody = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother.BrotherBody_prefab).WaitForCompletion();
        private static GameObject mithrixHurtBody = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_Brother.BrotherHurtBody_prefab).WaitForCompletion();
        /// <summary>
        /// Skill definitions whose recharge and stock values OnLoad overwrites.
        /// </summary>
        private static SkillDef bashSkill = Addressables.LoadAssetAsync<SkillDef>(GameAssetPathsBetter.RoR2_Base_Brother.SprintBash_asset).WaitForCompletion();
        private static SkillDef giftSkill = Addressables.LoadAssetAsync<SkillDef>(GameAssetPathsBetter.RoR2_Base_Brother.ItemGift_asset).WaitForCompletion();
        private static SkillDef fistSkill = Addressables.LoadAssetAsync<SkillDef>(GameAssetPathsBetter.RoR2_Base_Brother.FistSlam_asset).WaitForCompletion();
        private static SkillDef spikeSkill2 = Addressables.LoadAssetAsync<SkillDef>(GameAssetPathsBetter.RoR2_Base_Brother.FireLunarShardsHurt_asset).WaitForCompletion();
        private static SkillDef mortarSkill = Addressables.LoadAssetAsync<SkillDef>(GameAssetPathsBetter.RoR2_Base_Brother_Karma.LunarExploderMortarStorm_asset).WaitForCompletion();
        private static SkillDef wispSkill = Addressables.LoadAssetAsync<SkillDef>(GameAssetPathsBetter.RoR2_Base_Brother_Karma.LunarWispAttack_asset).WaitForCompletion();
        /// <summary>
        /// The default ult pattern asset; Initialize rewrites every one of its projectile entries,
        /// and OnUltFireWave uses it for stationary waves.
        /// </summary>
        private static BrotherUltPattern staticPattern = Addressables.LoadAssetAsync<BrotherUltPattern>(GameAssetPathsBetter.RoR2_Base_Brother.Ult_default_asset).WaitForCompletion();
        /// <summary>
        /// Spawn cards: the exploder card feeds ConstructManager, and the golem and wisp cards
        /// replace the phase 2 encounter spawns.
        /// </summary>
        private static CharacterSpawnCard exploderSpawnCard = Addressables.LoadAssetAsync<CharacterSpawnCard>(GameAssetPathsBetter.RoR2_Base_LunarExploder.cscLunarExploder_asset).WaitForCompletion();
        private static CharacterSpawnCard golemSpawnCard = Addressables.LoadAssetAsync<CharacterSpawnCard>(GameAssetPathsBetter.RoR2_Base_LunarGolem.cscLunarGolem_asset).WaitForCompletion();
        private static CharacterSpawnCard wispSpawnCard = Addressables.LoadAssetAsync<CharacterSpawnCard>(GameAssetPathsBetter.RoR2_Base_LunarWisp.cscLunarWisp_asset).WaitForCompletion();
        public static GameObject constructBody;
        public static GameObject constructMaster;
        public static SpawnCard constructCard;
        /// <summary>
        /// An empty prefab that OnPhase2Enter instantiates at fixed coordinates, only so that its
        /// transform can serve as an explicit spawn position.
        /// </summary>
        public static GameObject spawnPosPrefab = PrefabAPI.CreateEmptyPrefab("BraleriaMithrixSpawnPosPrefab");
        /// <summary>
        /// A clone of the arena fog damager, made so the clone can be retuned without touching the
        /// game's own prefab; CreateFogPrefab configures it and OnSpellEnter instantiates it.
        /// </summary>
        public static GameObject fogPrefab = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_arena.ArenaFogDamager_prefab).WaitForCompletion(), "BraleriaMithrixFogDamagePrefab");
        /// <summary>
        /// Assigned on the server by OnSpellEnter. OnPhase4Update ramps the fog multiplier only
        /// while this reference is set.
        /// </summary>
        public FogDamageController fogDamageController;
        /// <summary>
        /// Two separate clones of the same safe zone prefab, so that CreateFogPrefab can give each
        /// its own materials and radius.
        /// </summary>
        public static GameObject zonePrefab = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_DLC4.DreadFogSafeZone_prefab).WaitForCompletion(), "BraleriaMithrixFogSafeZonePrefab");
        /// <summary>
        /// Created once in OnPhase4Enter. OnSpellEnter reads its SphereZone to give the fog a safe
        /// area, so it relies on this object already existing.
        /// </summary>
        public GameObject safeZoneInstance;
        public static GameObject zonePrefab2 = PrefabAPI.InstantiateClone(Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_DLC4.DreadFogSafeZone_prefab).WaitForCompletion(), "BraleriaMithrixFogSafeZonePrefab2");
        public GameObject safeZoneInstance2;
        /// <summary>
        /// The live fog object; OnBossDeathEnter destroys it and clears this reference.
        /// </summary>
        public GameObject fogInstance;
        public static Material zoneMat = Addressables.LoadAssetAsync<Material>(GameAssetPathsBetter.RoR2_Base_moon.matMoonArenaWall_mat).WaitForCompletion();
        public static Material zoneMat2 = Addressables.LoadAssetAsync<Material>(GameAssetPathsBetter.RoR2_Base_Brother_Karma.matLunarTornado_mat).WaitForCompletion();
        /// <summary>
        /// Hold every detour and IL hook created in Initialize, so each one stays reachable after
        /// setup.
        /// </summary>
        public static List<Hook> hooks = new List<Hook>();
        public static List<ILHook> ILhooks = new List<ILHook>();
        /// <summary>
        /// Fixed world positions, one per construct slot. SpawnConstructs indexes this array by
        /// slot 0 to 3, so it needs at least four entries.
        /// </summary>
        public static Vector3[] exploderPositions = new Vector3[]
        {
            new Vector3(65f,524.3f,155f),
            new Vector3(65f,524.3f,-145f),
            new Vector3(-240f,524.3f,155f),
            new Vector3(-240f,524.3f,-145f),
        };
        /// <summary>
        /// Shared offset for FireFistCrystalWavesAuthority that cycles through 0, 1 and 2 across
        /// slams; OnPhase4Enter resets it to 0.
        /// </summary>
        public static int waveCounter = 0;
        /// <summary>
        /// Pillars per ring in FirePillarRingAuthority: 360 / 50 puts 7.2 degrees between pillars.
        /// </summary>
        public static int pillarRingCount = 50;
        /// <summary>
        /// Counts time in OnPhase4Update while any tracked body is in the fog; each full second
        /// adds one to the fog's extra damage multiplier.
        /// </summary>
        public float p4Stopwatch;
        /// <summary>
        /// Horizontal offsets from the target, one per mortar wave. OnMortarEnter shuffles them and
        /// MortarFireWave indexes them by projectilesFired, which is why OnMortarUpdate stops after
        /// three waves.
        /// </summary>
        public static Vector3[] pizzaLocations = new Vector3[]
        {
            new Vector3(10f, 0f, 30f),
            new Vector3(20f, 0f, -20f),
            new Vector3(-30f, 0f, -10f),
        };
        /// <summary>
        /// Counts golems and wisps accepted by OnPhase2MemberAdded; OnPhase2Enter resets it, and
        /// members that arrive after three have been counted are killed.
        /// </summary>
        public static int spawnCounter = 0;

        /// <summary>
        /// Keeps up to four exploder masters at fixed positions; each call to SpawnConstructs
        /// refills any empty slot.
        /// </summary>
        public static class ConstructManager
        {
            /// <summary>
            /// The list is built from the four fields when the class initialises, so it starts as
            /// four null slots. SpawnConstructs then writes spawned masters straight into the list
            /// entries.
            /// </summary>
            public static List<CharacterMaster> constructs = new List<CharacterMaster>
            {
                construct1,
                construct2,
                construct3,
                construct4
            };

            public static CharacterMaster construct1;
            public static CharacterMaster construct2;
            public static CharacterMaster construct3;
            public static CharacterMaster construct4;

            /// <summary>
            /// Called from OnSpawnEnter and OnSkyLeapEnter. A slot counts as empty while its entry
            /// compares equal to null; for a Unity object that also holds once the object is
            /// destroyed, so a destroyed construct is replaced on the next call.
            /// </summary>
            public static void SpawnConstructs()
            {
                // Only the server spawns masters; a client's spawn returns no instance.
                if (!NetworkServer.active) return;
                // The bound of 4 matches both the slot count and the length of exploderPositions.
                for (int i = 0; i < 4; i++)
                {
                    if (constructs[i] == null)
                    {
                        Vector3 position = exploderPositions[i];
                        Quaternion rotation = Quaternion.identity;
                        // Direct placement puts the spawn at the exact position passed to DoSpawn,
                        // and the run RNG is only carried in the request.
                        DirectorSpawnRequest spawnRequest = new DirectorSpawnRequest(exploderSpawnCard, new DirectorPlacementRule
                        {
                            placementMode = DirectorPlacementRule.PlacementMode.Direct
                        }, Run.instance.runRNG);
                        // Forces the Monster team so the construct fights on the boss's side.
                        spawnRequest.teamIndexOverride = TeamIndex.Monster;
                        SpawnCard.SpawnResult result = exploderSpawnCard.DoSpawn(position, rotation, spawnRequest);
                        GameObject spawnedMonster = result.spawnedInstance;
                        NetworkServer.Spawn(spawnedMonster);
                        // Stores the spawned master in the slot. If the component is missing, the
                        // slot stays null and the item setup below is skipped.
                        constructs[i] = spawnedMonster.gameObject.GetComponent<CharacterMaster>();
                        if (constructs[i])
                        {
                            Inventory inv = constructs[i].inventory;
                            if (inv)
                            {
                                // Each construct gets 5 BoostHp, 5 BoostDamage and 10
                                // BoostCharacterScale stacks, then the AffixLunar equipment.
                                inv.GiveItemPermanent(RoR2Content.Items.BoostHp, 5);
                                inv.GiveItemPermanent(RoR2Content.Items.BoostDamage, 5);
                                inv.GiveItemPermanent(DLC4Content.Items.BoostCharacterScale, 10);
                                inv.SetEquipmentIndex(RoR2Content.Equipment.AffixLunar.equipmentIndex);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Meant to run once per session. A second call would register every hook again, and the
        /// multiplicative prefab edits in ModifyProjectiles would compound.
        /// </summary>
        public void Initialize()
        {
            // Registers the subtitle token that OnMithrixSpawn assigns at karma 8 or above.
            LanguageAPI.Add("BRALERIA_MITHRIX_MAXKARMASUBTITLE", "God of Design");

            // Overwrites every entry of the default ult pattern with 4 projectiles and a 90 degree
            // angle offset; the log line records each count before it is overwritten.
            for (int i = 0; i < staticPattern.projectileData.Length; i++)
            {
                var data = staticPattern.projectileData[i];
                Log.Message(data.projectileCount);
                staticPattern.projectileData[i].projectileCount = 4;

                staticPattern.projectileData[i].angleOffset = 90f;
            }
            // Logs the hurt body's original move speed, then sets it to 2.
            Log.Message(mithrixHurtBody.GetComponent<CharacterBody>().baseMoveSpeed);
            mithrixHurtBody.GetComponent<CharacterBody>().baseMoveSpeed = 2f;

            // Raises the base body's maximum health to 1200, with 360 more per level.
            mithrixBody.GetComponent<CharacterBody>().baseMaxHealth = 1200;
            mithrixBody.GetComponent<CharacterBody>().levelMaxHealth = 360;
            // BuffDefs.CreateBuffs must run before CreateFogPrefab, because CreateFogPrefab
            // assigns BuffDefs.CrippleFogDebuff to the fog controller.
            new KarmaTriggerChanges().Initialize();
            BuffDefs.CreateBuffs();
            CreateFogPrefab();
            // OnRecalcStats adds the fog debuff slow and the hurt Brother damage bonus through
            // RecalculateStatsAPI.
            RecalculateStatsAPI.GetStatCoefficients += OnRecalcStats;
            var takedamagehook = AccessTools.Method(typeof(HealthComponent), nameof(HealthComponent.TakeDamageProcess));
            // IL hook that scales a constant near the adaptive armour code and reshapes incoming
            // damage to the Brother.
            ILhooks.Add(new ILHook(takedamagehook, IL_TakeDamageProcess));
            // Blocks freezing of Brother bodies on the server.
            On.RoR2.SetStateOnHurt.SetFrozen += OnSetFrozen;
            var recalchook = AccessTools.Method(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats));
            ILhooks.Add(new ILHook(recalchook, IL_RecalcStats));
            // RunRecharge is looked up by its (float, bool) overload, so that the detour's
            // signature matches OnSkillRecharge.
            var rechargehook = AccessTools.Method(typeof(GenericSkill), nameof(GenericSkill.RunRecharge), new Type[] { typeof(float), typeof(bool) });
            hooks.Add(new Hook(rechargehook, OnSkillRecharge));
            // Skill definition values are set in OnLoad, once the game has finished loading,
            // rather than here.
            RoR2Application.onLoad += OnLoad;
            var spawnhook = AccessTools.Method(typeof(BrotherEncounterPhaseBaseState), nameof(BrotherEncounterPhaseBaseState.OnMemberAddedServer));
            // Sets the karma 8 subtitle each time an encounter member is added on the server.
            hooks.Add(new Hook(spawnhook, OnMithrixSpawn));
            var phase2enter = AccessTools.Method(typeof(Phase2), nameof(Phase2.OnEnter));
            // The phase 2 enter and exit hooks subscribe and unsubscribe the member handler as a
            // pair.
            hooks.Add(new Hook(phase2enter, OnPhase2Enter));
            var phase2exit = AccessTools.Method(typeof(Phase2), nameof(Phase2.OnExit));
            hooks.Add(new Hook(phase2exit, OnPhase2Exit));
            var phase3spawn = AccessTools.Method(typeof(Phase3), nameof(Phase3.OnSpawnedServer));
            // OnPhase3Spawned never calls orig, so Phase3.OnSpawnedServer does nothing.
            hooks.Add(new Hook(phase3spawn, OnPhase3Spawned));
            var phase4enter = AccessTools.Method(typeof(Phase4), nameof(Phase4.OnEnter));
            // Phase 4 enter creates the safe zones and sinks the blocking pillars; phase 4 update
            // ramps the fog.
            hooks.Add(new Hook(phase4enter, OnPhase4Enter));
            var phase4update = AccessTools.Method(typeof(Phase4), nameof(Phase4.FixedUpdate));
            hooks.Add(new Hook(phase4update, OnPhase4Update));
            var bossdeathenter = AccessTools.Method(typeof(BossDeath), nameof(BossDeath.OnEnter));
            // On boss death, removes the fog and disables both zones.
            hooks.Add(new Hook(bossdeathenter, OnBossDeathEnter));

            #region EntityStates
            // Each entity state hook below receives the original method as orig. Hooks that never
            // call orig replace the game behaviour entirely, and those that call it add to it.
            var spawnenter = AccessTools.Method(typeof(EntityStates.BrotherMonster.SkySpawnState), nameof(EntityStates.BrotherMonster.SkySpawnState.OnEnter));
            hooks.Add(new Hook(spawnenter, OnSpawnEnter));

            var hammerslamupdate = AccessTools.Method(typeof(EntityStates.BrotherMonster.WeaponSlam), nameof(EntityStates.BrotherMonster.WeaponSlam.FixedUpdate));
            // IL hook that injects the multi-level slam blast and the custom waves into
            // WeaponSlam.FixedUpdate.
            ILhooks.Add(new ILHook(hammerslamupdate, IL_HammerSlamUpdate));
            var hammerslamfirewave = AccessTools.Method(typeof(EntityStates.BrotherMonster.WeaponSlam), nameof(EntityStates.BrotherMonster.WeaponSlam.FireWave));
            // Allows the game's own slam wave only in phase 3.
            hooks.Add(new Hook(hammerslamfirewave, OnHammerSlamWave));

            var bashattack = AccessTools.Method(typeof(EntityStates.BrotherMonster.SprintBash), nameof(EntityStates.BrotherMonster.SprintBash.AuthorityFireAttack));
            hooks.Add(new Hook(bashattack, OnBashFire));

            var baseslideupdate = AccessTools.Method(typeof(EntityStates.BrotherMonster.BaseSlideState), nameof(EntityStates.BrotherMonster.BaseSlideState.FixedUpdate));
            // OnDashUpdate replaces the slide update entirely.
            hooks.Add(new Hook(baseslideupdate, OnDashUpdate));
            
            var firelunarshardsenter = AccessTools.Method(typeof(EntityStates.BrotherMonster.Weapon.FireLunarShards), nameof(EntityStates.BrotherMonster.Weapon.FireLunarShards.OnEnter));
            hooks.Add(new Hook(firelunarshardsenter, OnFireShardsEnter));
            
            var exitskyleapenter = AccessTools.Method(typeof(EntityStates.BrotherMonster.ExitSkyLeap), nameof(EntityStates.BrotherMonster.ExitSkyLeap.OnEnter));
            // The ExitSkyLeap enter, update and ring hooks work together: enter fires a ring,
            // update re-fires it on a timer, and each ring can add pillars and crawlers.
            hooks.Add(new Hook(exitskyleapenter, OnSkyLeapEnter));
            var exitskyleapupdate = AccessTools.Method(typeof(EntityStates.BrotherMonster.ExitSkyLeap), nameof(EntityStates.BrotherMonster.ExitSkyLeap.FixedUpdate));
            hooks.Add(new Hook(exitskyleapupdate, OnSkyLeapUpdate));
            var exitskyleapfire = AccessTools.Method(typeof(EntityStates.BrotherMonster.ExitSkyLeap), nameof(EntityStates.BrotherMonster.ExitSkyLeap.FireRingAuthority));
            hooks.Add(new Hook(exitskyleapfire, OnSkyLeapFire));
            var exitskyleapcrawlers = AccessTools.Method(typeof(EntityStates.BrotherMonster.ExitSkyLeap), nameof(EntityStates.BrotherMonster.ExitSkyLeap.FireCrawlersAuthority));
            // OnSkyLeapCrawlers never calls orig, so ExitSkyLeap fires no crawlers of its own.
            hooks.Add(new Hook(exitskyleapcrawlers, OnSkyLeapCrawlers));
            var skyleapbombfire = AccessTools.Method(typeof(EntityStates.BrotherMonster.SkyLeapBomb), nameof(EntityStates.BrotherMonster.SkyLeapBomb.FireRingAuthority));
            hooks.Add(new Hook(skyleapbombfire, OnBombFire));
            
            var ultfirewave = AccessTools.Method(typeof(EntityStates.BrotherMonster.UltChannelState), nameof(EntityStates.BrotherMonster.UltChannelState.FireWave));
            // Replaces the ult wave firing so the pattern density depends on karma.
            hooks.Add(new Hook(ultfirewave, OnUltFireWave));
            
            var ultexitenter = AccessTools.Method(typeof(EntityStates.BrotherMonster.UltExitState), nameof(EntityStates.BrotherMonster.UltExitState.OnEnter));
            hooks.Add(new Hook(ultexitenter, OnUltExit));
            
            var spellenter = AccessTools.Method(typeof(EntityStates.BrotherMonster.SpellChannelState), nameof(EntityStates.BrotherMonster.SpellChannelState.OnEnter));
            hooks.Add(new Hook(spellenter, OnSpellEnter));
            
            var staggerenter = AccessTools.Method(typeof(EntityStates.BrotherMonster.StaggerEnter), nameof(EntityStates.BrotherMonster.StaggerEnter.OnEnter));
            hooks.Add(new Hook(staggerenter, OnStaggerEnter));

            var fistenter = AccessTools.Method(typeof(EntityStates.BrotherMonster.FistSlam), nameof(EntityStates.BrotherMonster.FistSlam.OnEnter));
            hooks.Add(new Hook(fistenter, OnFistSlamEnter));
            var fistupdate = AccessTools.Method(typeof(EntityStates.BrotherMonster.FistSlam), nameof(EntityStates.BrotherMonster.FistSlam.FixedUpdate));
            hooks.Add(new Hook(fistupdate, OnFistSlamUpdate));

            var wispattackenter = AccessTools.Method(typeof(EntityStates.BrotherMonster.Weapon.LunarWispAttack), nameof(EntityStates.BrotherMonster.Weapon.LunarWispAttack.OnEnter));
            // The wisp attack is turned into a buff that the next fist slam consumes: enter adds
            // FireWaveBuff and update ends the state at once.
            hooks.Add(new Hook(wispattackenter, OnFireRingSkillEnter));
            var wispattackupdate = AccessTools.Method(typeof(EntityStates.BrotherMonster.Weapon.LunarWispAttack), nameof(EntityStates.BrotherMonster.Weapon.LunarWispAttack.FixedUpdate));
            hooks.Add(new Hook(wispattackupdate, OnFireRingSkillUpdate));

            var stormenter = AccessTools.Method(typeof(EntityStates.BrotherMonster.Weapon.LunarExploderMortarStorm), nameof(EntityStates.BrotherMonster.Weapon.LunarExploderMortarStorm.OnEnter));
            // The mortar storm becomes gravity orbs plus three ult pattern waves near the target.
            hooks.Add(new Hook(stormenter, OnMortarEnter));
            var stormupdate = AccessTools.Method(typeof(EntityStates.BrotherMonster.Weapon.LunarExploderMortarStorm), nameof(EntityStates.BrotherMonster.Weapon.LunarExploderMortarStorm.FixedUpdate));
            hooks.Add(new Hook(stormupdate, OnMortarUpdate));

            var itemgift = AccessTools.Method(typeof(EntityStates.BrotherMonster.GiftItem), nameof(EntityStates.BrotherMonster.GiftItem.SendItemServer));
            // OnGiftItem never calls orig, so the gift sends gravity orbs to the players instead
            // of giving them an item.
            hooks.Add(new Hook(itemgift, OnGiftItem));
            #endregion
            var buffvis = AccessTools.Method(typeof(CharacterBody), nameof(CharacterBody.UpdateAllTemporaryVisualEffects));
            // ORs the custom debuffs into the game's temporary visual effect checks.
            ILhooks.Add(new ILHook(buffvis, IL_UpdateVisualEffect));
            var handlescreen = AccessTools.Method(typeof(RoR2.CharacterBody), nameof(RoR2.CharacterBody.HandleDisableAllSkillsDebuff));
            // Replaces the screen effect while the fog debuff is active.
            hooks.Add(new Hook(handlescreen, OnHandleScreen));
            var gravfall = AccessTools.Method(typeof(RoR2.GlobalEventManager), nameof(RoR2.GlobalEventManager.IsImmuneToFallDamage));
            // Bodies under the gravity debuff are treated as immune to fall damage.
            hooks.Add(new Hook(gravfall, OnCheckFallDamage));
            var armor = AccessTools.Method(typeof(BrotherSuperArmorController), nameof(BrotherSuperArmorController.OnDamageDealtServer));
            // RemoveArmor and RemoveMeteors never call orig, so both methods do nothing;
            // RemoveGravZone replaces the grav zone with gravity orbs.
            hooks.Add(new Hook(armor, RemoveArmor));
            var skyleapgravzone = AccessTools.Method(typeof(EntityStates.BrotherMonster.EnterSkyLeap), nameof(EntityStates.BrotherMonster.EnterSkyLeap.AttemptFireGravZoneAuthority));
            hooks.Add(new Hook(skyleapgravzone, RemoveGravZone));
            var skyleapmeteors = AccessTools.Method(typeof(EntityStates.BrotherMonster.ExitSkyLeap), nameof(EntityStates.BrotherMonster.ExitSkyLeap.AttemptFireMeteorStormServer));
            hooks.Add(new Hook(skyleapmeteors, RemoveMeteors));
            // The prefab and AI edits run last, after every hook is registered.
            ModifyProjectiles();
            ModifyAI();
        }

        /// <summary>
        /// Runs from RoR2Application.onLoad. These values go on shared SkillDef assets, so they
        /// apply to every user of those skills.
        /// </summary>
        public void OnLoad()
        {
            bashSkill.baseRechargeInterval = 8f;
            giftSkill.baseRechargeInterval = 10f;
            fistSkill.baseRechargeInterval = 5.5f;
            // Fist slam holds 3 charges, and each recharge refills all 3, every 5.5 seconds;
            // fullRestockOnAssign fills them when the skill is assigned.
            fistSkill.baseMaxStock = 3;
            fistSkill.rechargeStock = 3;
            fistSkill.fullRestockOnAssign = true;
            // The hurt shard skill holds 5 charges, and each 8 second recharge refills all 5.
            spikeSkill2.baseRechargeInterval = 8f;
            spikeSkill2.baseMaxStock = 5;
            spikeSkill2.rechargeStock = 5;

            
            wispSkill.baseRechargeInterval = 40f;
            mortarSkill.baseRechargeInterval = 20f;

            // Static tuning fields on the entity state classes, read by those states when they
            // run.
            EntityStates.BrotherMonster.EnterSkyLeap.extraFusePerSkyLeapBomb = 5f;
            EntityStates.BrotherMonster.UltExitState.requiredKarmaForSpires = 8;
        }

        /// <summary>
        /// Edits shared projectile and effect prefabs in place. Some edits multiply existing
        /// values, so this must run only once.
        /// </summary>
        public void ModifyProjectiles()
        {
            // The fire pillar's damage-over-time zone no longer ends because of its own lifetime.
            flamePillarPrefab.GetComponent<ProjectileDotZone>().lifetime = float.PositiveInfinity;

            // Every particle system under the shockwave ghost gets a 6 second duration, matching
            // the 6 second shockwave lifetime set below, and twice its particle budget.
            foreach (ParticleSystem ps in shockwaveGhost.GetComponentsInChildren<ParticleSystem>())
            {
                ParticleSystem.MainModule main = ps.main;
                main.duration = 6f;
                main.maxParticles *= 2;

            }
            // Tints every material on each particle renderer of the ghost blue, and doubles the
            // minimum and maximum particle size.
            foreach (ParticleSystemRenderer psr in shockwaveGhost.GetComponentsInChildren<ParticleSystemRenderer>())
            {
                Color color = new Color(0.4f, 0.6f, 1f, 1f);
                Color originalColor = new Color(0.3f, 0.4f, 1f, 1f);
                foreach (Material material in psr.materials)
                {
                    material.color = color;
                    material.SetColor("_MainColor", color);
                    material.SetColor("_Color", color);
                    material.SetColor("_TintColor", originalColor);

                }

                psr.maxParticleSize *= 2f;
                psr.minParticleSize *= 2f;
            }

            // Order matters: ConvertToShockwave copies the old controller's lifetime before
            // destroying it, and the next line then overrides that lifetime with 6 seconds.
            ConvertToShockwave(shockwavePrefab);
            shockwavePrefab.GetComponent<ProjectileShockwaveController>().lifetime = 6f;
            ShockwaveScale(shockwavePrefab);
            // The ghost inherits the projectile's scale, so the visual grows with ShockwaveScale.
            shockwaveGhost.GetComponent<ProjectileGhostController>().inheritScaleFromProjectile = true;
            
            // The same light, acceleration and steering tuning is applied to the normal, karma and
            // hurt shard prefabs.
            ModifyShard(shardPrefab);
            ModifyShard(shardPrefab2);
            ModifyShard(Projectiles.hurtSpikePrefab);
            // Removes the first ProjectileIncreaseSpeedOverTime found on the hurt spike. When the
            // prefab had none before ModifyShard, this is the one just added, leaving the hurt
            // spike with only the light and steering changes.
            GameObject.DestroyImmediate(Projectiles.hurtSpikePrefab.GetComponent<ProjectileIncreaseSpeedOverTime>());

            // Walks Size, then IndicatorFX, then Decal under the ult line ghost and destroys only
            // the Decal object. A missing level simply ends the search, and each level found is
            // logged.
            var size = ultLineGhost.transform.Find("Size");
            if (size != null)
            {
                Log.Message("Success!");
                var indicatorFX = size.Find("IndicatorFX");
                if (indicatorFX != null)
                {
                    Log.Message("Success!");
                    var decal = indicatorFX.Find("Decal");
                    if (decal != null)
                    {
                        Log.Message("Success!");
                        GameObject.DestroyImmediate(decal.gameObject);
                    }
                }
            }
            // Halves the screen shake amplitude of the crystal break effect.
            var shake = crystalBlastPrefab.GetComponent<ShakeEmitter>();
            shake.wave.amplitude *= 0.5f;
        }

        /// <summary>
        /// Replaces character-controller movement with the nested ProjectileShockwaveController
        /// moving at 60 units per second. It reads the lifetime from the old
        /// ProjectileCharacterController, so the prefab must still have one; this is why it can
        /// only run once per prefab.
        /// </summary>
        public void ConvertToShockwave(GameObject wavePrefab)
        {
            var controller = wavePrefab.AddComponent<ProjectileShockwaveController>();
            controller.velocity = 60f;
            controller.lifetime = wavePrefab.GetComponent<ProjectileCharacterController>().lifetime;
            GameObject.DestroyImmediate(wavePrefab.GetComponent<ProjectileCharacterController>());
            GameObject.DestroyImmediate(wavePrefab.GetComponent<CharacterController>());
        }

        /// <summary>
        /// The wave starts 0.1 wide on X and Z with full height. ProjectileScaleOverLifetime is set
        /// to grow X and Z up to 5, and the Y limit of 1 keeps the height unchanged.
        /// </summary>
        public void ShockwaveScale(GameObject wavePrefab)
        {
            wavePrefab.transform.localScale = new Vector3(0.1f, 1f, 0.1f);
            var scaleOverLifetime = wavePrefab.AddComponent<ProjectileScaleOverLifetime>();
            scaleOverLifetime.expandX = true;
            scaleOverLifetime.expandY = false;
            scaleOverLifetime.expandZ = true;
            scaleOverLifetime.scaleRate = 1f;
            scaleOverLifetime.maxXScale = 5f;
            scaleOverLifetime.maxYScale = 1f;
            scaleOverLifetime.maxZScale = 5f;

        }

        /// <summary>
        /// Adds a blue light and a speed-over-time component (base 50, max 150, acceleration 200),
        /// then retunes the existing ProjectileSteerTowardTarget. The prefab must already have that
        /// steering component, or the steer lines throw.
        /// </summary>
        public void ModifyShard(GameObject prefab)
        {
            var light = prefab.AddComponent<Light>();
            light.color = new Color(0.4f, 0.7f, 1f);
            light.range = 7f;
            light.intensity = 10f;
            var speedOverTime = prefab.AddComponent<ProjectileIncreaseSpeedOverTime>();
            speedOverTime.baseSpeed = 50f;
            speedOverTime.maxSpeed = 150f;
            speedOverTime.acceleration = 200f;
            var steer = prefab.GetComponent<ProjectileSteerTowardTarget>();
            // Lets the steering component take the changing speed into account, with rotation
            // speed ranging from 0 to 200.
            steer.modifySpeedOverTime = true;
            steer.minRotationSpeed = 0f;
            steer.maxRotationSpeed = 200;
            steer.rotationSpeed = 200f;
            steer.rotationChangePerSecond = -450f;
        }

        /// <summary>
        /// Both Brother masters prioritise players. Skill drivers are matched by customName, and
        /// each name is logged; a driver whose name does not match keeps its game defaults.
        /// </summary>
        public void ModifyAI()
        {
            mithrixMaster.GetComponent<RoR2.CharacterAI.BaseAI>().prioritizePlayers = true;
            mithrixHurtMaster.GetComponent<RoR2.CharacterAI.BaseAI>().prioritizePlayers = true;
            RoR2.CharacterAI.AISkillDriver[] mithrixSkillDrivers = mithrixMaster.GetComponents<RoR2.CharacterAI.AISkillDriver>();
            foreach (RoR2.CharacterAI.AISkillDriver skillDriver in mithrixSkillDrivers)
            {
                string name = skillDriver.customName;
                Log.Debug("Mithrix " + name);
                // Leap to Center becomes usable only at or below 85% health, CastUlt at or below
                // 90%, and SprintBash reaches out to 70 units.
                if (name == "Leap to Center") skillDriver.maxUserHealthFraction = 0.85f;
                if (name == "CastUlt") skillDriver.maxUserHealthFraction = 0.9f;
                if (name == "SprintBash") skillDriver.maxDistance = 70f;
            }
            RoR2.CharacterAI.AISkillDriver[] hurtMithrixSkillDrivers = mithrixHurtMaster.GetComponents<RoR2.CharacterAI.AISkillDriver>();
            foreach (RoR2.CharacterAI.AISkillDriver skillDriver in hurtMithrixSkillDrivers)
            {
                string name = skillDriver.customName;
                Log.Debug("MithrixHurt " + name);
                // An infinite health ceiling lets SlamGround be used at any health.
                if (name == "SlamGround") skillDriver.maxUserHealthFraction = Mathf.Infinity;
                // The heal beam, mortar storm and laser storm drivers unlock at or below 65%
                // health.
                if (name == "HealBeam") skillDriver.maxUserHealthFraction = 0.65f;
                if (name == "MortarStorm") skillDriver.maxUserHealthFraction = 0.65f;
                if (name == "LaserStorm") skillDriver.maxUserHealthFraction = 0.65f;
            }

            // Throne drivers are only logged, not changed.
            RoR2.CharacterAI.AISkillDriver[] mithrixThroneSkillDrivers = mithrixThroneMaster.GetComponents<RoR2.CharacterAI.AISkillDriver>();
            foreach (RoR2.CharacterAI.AISkillDriver skillDriver in mithrixThroneSkillDrivers)
            {
                string name = skillDriver.customName;
                Log.Debug("MithrixThrone " + name);
            }
        }

        /// <summary>
        /// Tunes the fog clone and both safe zone clones. The fog takes 5% of health per second in
        /// ticks every 0.25 seconds, with a ramp coefficient of 0.025 per second. Its danger buff
        /// is the cripple fog debuff, with a 0.5 second duration, twice the tick period.
        /// </summary>
        public void CreateFogPrefab()
        {
            FogDamageController fogComponent = fogPrefab.GetComponent<FogDamageController>();
            fogComponent.healthFractionPerSecond = 0.05f;
            fogComponent.tickPeriodSeconds = 0.25f;
            fogComponent.healthFractionRampCoefficientPerSecond = 0.025f;
            fogComponent.tickDamageColorIndex = (DamageColorIndex)16;
            fogComponent.dangerBuffDef = BuffDefs.CrippleFogDebuff;
            fogComponent.dangerBuffDuration = 0.5f;

            // Logs each original material name and swaps every mesh of the first zone to the arena
            // wall material.
            foreach (MeshRenderer mesh in zonePrefab.GetComponentsInChildren<MeshRenderer>())
            {
                Log.Message(mesh.material.name);
                mesh.material = zoneMat;
            }
            var zoneComponent = zonePrefab.GetComponent<SphereZone>();
            // The indicator scale and the radius are set to the same value so the visual matches
            // the zone: 10 here and 300 for the second zone. OnPhase4Enter later sets both
            // instance radii to 145.
            zoneComponent.rangeIndicator.localScale = Vector3.one * 10f;
            zoneComponent.radius = 10f;
            zoneComponent.indicatorSmoothTime = 2f;
            // The second zone uses the tornado material tinted pure blue.
            foreach (MeshRenderer mesh in zonePrefab2.GetComponentsInChildren<MeshRenderer>())
            {
                mesh.material = zoneMat2;
                mesh.material.color = new Color(0f, 0f, 1f);
            }
            var zoneComponent2 = zonePrefab2.GetComponent<SphereZone>();
            zoneComponent2.rangeIndicator.localScale = Vector3.one * 300f;
            zoneComponent2.radius = 300f;
            zoneComponent2.indicatorSmoothTime = 2f;
        }

        /// <summary>
        /// Applies two stat hooks. A body with the fog debuff but without vanilla Cripple gets half
        /// move speed and 20 less armour, so the fog slow never stacks with Cripple. The hurt
        /// Brother at karma 8 or above gets a damage multiplier from its combined health fraction.
        /// </summary>
        private void OnRecalcStats(RoR2.CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (sender)
            {
                if (sender.HasBuff(BuffDefs.CrippleFogDebuff) && !sender.HasBuff(RoR2.RoR2Content.Buffs.Cripple))
                {
                    args.moveSpeedTotalMult *= 0.5f;
                    args.armorAdd -= 20;
                }
                if (BrotherKarmaUtils.IsBrotherHurt(sender) && KarmaManager.instance.GetEffectiveKarma() >= 8)
                {
                    // Thresholds are checked lowest first. Example: with full combined health
                    // 10000 and current health 5000, 3000 >= 5000 fails and 6500 >= 5000 passes,
                    // giving ×1.25; at 2500 current health, 3000 >= 2500 passes, giving ×2.
                    if (sender.healthComponent)
                        if ((sender.healthComponent.fullCombinedHealth * 0.3f) >= (sender.healthComponent.combinedHealth))
                        {
                            args.damageTotalMult *= 2f;
                        }
                        else if ((sender.healthComponent.fullCombinedHealth * 0.65f) >= (sender.healthComponent.combinedHealth))
                        {
                            args.damageTotalMult *= 1.25f;
                        }
                }
            }
        }

        /// <summary>
        /// Patches two constants in CharacterBody.RecalculateStats that follow calls to
        /// BrotherKarmaUtils.IsBrother. Each patch logs an error and leaves the constant alone if
        /// its pattern is not found.
        /// </summary>
        public void IL_RecalcStats(ILContext il)
        {
            ILCursor c = new ILCursor(il);

            ILLabel jumpLabel = il.DefineLabel();
            // The first anchor is an IsBrother call, followed by brfalse, a local load and the
            // integer 6. The next 0.5f after that anchor becomes 0.75f.
            if (c.TryGotoNext(
                    MoveType.After,
                    x => x.MatchCall(typeof(BrotherKarmaUtils), nameof(BrotherKarmaUtils.IsBrother)),
                    x => x.MatchBrfalse(out jumpLabel),
                    x => x.MatchLdloc(out int num),
                    x => x.MatchLdcI4(6)
                ))
            {
                if (c.TryGotoNext(
                    x => x.MatchLdcR4(0.5f)
                ))
                {
                    // c.Next is the matched ldc.r4. Changing its Operand rewrites the constant in
                    // place without adding instructions.
                    c.Next.Operand = 0.75f;
                }
                else
                {
                    Log.Error(il.Method.Name + " Hook 1.2 failed!");
                }
            }

            else
            {
                Log.Error(il.Method.Name + " Hook 1.1 failed!");
            }

            // Searches onward from where the first patch left the cursor, so it finds a later
            // IsBrother call. If the first search failed, the cursor has not moved and this search
            // starts from the top.
            if (c.TryGotoNext(
                    MoveType.After,
                    x => x.MatchCall(typeof(BrotherKarmaUtils), nameof(BrotherKarmaUtils.IsBrother))
                ))
            {
                if (c.TryGotoNext(
                        x => x.MatchLdcI4(2)
                    ))
                {
                    // Rewrites the next integer constant 2 after that call to 1.
                    c.Next.Operand = 1;
                }
                else
                {
                    Log.Error(il.Method.Name + " Hook 2.2 failed!");
                }
            }

            else
            {
                Log.Error(il.Method.Name + " Hook 2.1 failed!");
            }
        }

        /// <summary>
        /// Two patches to HealthComponent.TakeDamageProcess: one scales the 400 constant that
        /// follows the adaptive armour sum, and one reshapes a damage local for Brother bodies.
        /// Each logs an error if its pattern is not found.
        /// </summary>
        public void IL_TakeDamageProcess(ILContext il)
        {
            ILCursor c = new ILCursor(il);

            ILLabel jumpLabel = il.DefineLabel();

            // The cursor lands just after ldc.r4 400. The emitted delegate pushes a multiplier and
            // Mul combines the two, so the constant becomes 600 for the Brother at positive karma,
            // 500 for the Brother at karma 0, and stays 400 for anything else.
            if (c.TryGotoNext(
                MoveType.After,
                x => x.MatchLdfld<HealthComponent>("adaptiveArmorValue"),
                x => x.MatchLdloc(out int num),
                x => x.MatchAdd(),
                x => x.MatchLdcR4(400f)
                ))
            {
                c.Emit(OpCodes.Ldarg_0);
                c.EmitDelegate<Func<HealthComponent, float>>(self =>
                {
                    if (self.body && BrotherKarmaUtils.IsBrother(self.body))
                    {
                        if (KarmaManager.instance.GetEffectiveKarma() > 0)
                        {
                            return 1.5f;
                        }

                        else
                        {
                            return 1.25f;
                        }
                    }
                    return 1f;

                });
                c.Emit(OpCodes.Mul);
            }

            else
            {
                Log.Error(il.Method.Name + " Hook 1 failed!");
            }

            // Receives the index of the stored local through the out parameter of MatchStloc; -1
            // is only its value until a match succeeds.
            int loc1 = -1;

            // Matches the first ldloc and stloc pair after the first patch. The code treats that
            // local as the incoming damage.
            if (c.TryGotoNext(
                    MoveType.After,
                    x => x.MatchLdloc(out int num),
                    x => x.MatchStloc(out loc1)
                ))
            {
                // Loads this HealthComponent and the local, runs the delegate, and stores the
                // result back into the same local.
                c.Emit(OpCodes.Ldarg_0);
                c.Emit(OpCodes.Ldloc, loc1);
                c.EmitDelegate<Func<HealthComponent, float, float>>((self, damage) =>
                {
                    // Only the Brother at positive karma is changed. Other bodies, or karma 0,
                    // return the damage unchanged.
                    if (self.body && BrotherKarmaUtils.IsBrother(self.body) && KarmaManager.instance.GetEffectiveKarma() > 0)
                    {
                        // At karma 8 or above, the hurt Brother first cuts damage to a quarter at
                        // or below 30% combined health, or to half at or below 65%.
                        if (BrotherKarmaUtils.IsBrotherHurt(self.body) && (KarmaManager.instance.GetEffectiveKarma() >= 8))
                        {
                            if ((self.fullCombinedHealth * 0.3f) >= (self.combinedHealth))
                            {
                                damage *= 0.25f;
                            }

                            else if ((self.fullCombinedHealth * 0.65f) >= (self.combinedHealth))
                            {
                                damage *= 0.5f;
                            }
                        }
                        // A threshold of 1.5 at karma 8 or above shrinks the cap to 8% / 1.5,
                        // about 5.33% of full combined health; below karma 8 the cap is 8%.
                        float threshold;
                        if (KarmaManager.instance.GetEffectiveKarma() >= 8)
                        {
                            threshold = 1.5f;
                        }

                        else
                        {
                            threshold = 1f;
                        }

                        // Soft cap: damage above the cap counts at 25%. If that reduced excess is
                        // still above the cap, the part beyond the cap is cut to 25% again.
                        // Example: cap 800 and damage 2000 gives excess 1200 → 300, for 1100 in
                        // total. Damage 20000 gives excess 19200 → 4800, then (4800 − 800) × 0.25
                        // + 800 = 1800, for 2600 in total.
                        float damageCap = (self.fullCombinedHealth * 0.08f) / threshold;
                        if (damage >= damageCap)
                        {
                            float excessDamage = damage - damageCap;
                            excessDamage *= 0.25f;
                            if (excessDamage > damageCap)
                            {
                                float excessOverCap = excessDamage - damageCap;
                                excessOverCap *= 0.25f;
                                excessDamage = excessOverCap + damageCap;
                            }
                            damage = damageCap + excessDamage;

                        }

                        return damage;
                    }

                    else
                    {
                        return damage;
                    }
                });
                c.Emit(OpCodes.Stloc, loc1);
            }

            else
            {
                Log.Error(il.Method.Name + " Hook 2 failed!");
            }
        }

        /// <summary>
        /// Scales the recharge time step for any body whose object name contains LunarGolem and
        /// that holds both BoostAttackSpeed and AdaptiveArmor: dt × stacks × 0.1. The karma 7 phase
        /// 2 golem has 10 stacks, giving ×1.0; 5 stacks would halve recharge speed.
        /// </summary>
        private void OnSkillRecharge(Action<GenericSkill, float, bool> orig, GenericSkill self, float dt, bool continuous)
        {
            if (self && self.characterBody && self.characterBody.inventory && self.characterBody.name.Contains("LunarGolem"))
            {
                int attackSpeedStacks = self.characterBody.inventory.GetItemCountEffective(RoR2Content.Items.BoostAttackSpeed);
                if (attackSpeedStacks > 0 && self.characterBody.inventory.GetItemCountEffective(RoR2Content.Items.AdaptiveArmor) > 0)
                {
                    dt *= attackSpeedStacks * 0.10f;
                }
            }

            orig(self, dt, continuous);
        }

        /// <summary>
        /// On the server, a Brother body skips freezing entirely. Clients and all other bodies go
        /// through the game's SetFrozen.
        /// </summary>
        private void OnSetFrozen(On.RoR2.SetStateOnHurt.orig_SetFrozen orig, RoR2.SetStateOnHurt self, float duration)
        {
            if (NetworkServer.active && self.gameObject)
            {
                CharacterBody body = self.gameObject.GetComponent<CharacterBody>();
                if (body != null && BrotherKarmaUtils.IsBrother(body))
                {
                    return;
                }
            }
            orig(self, duration);
        }

        /// <summary>
        /// Injects custom slam logic right after WeaponSlam.FixedUpdate stores hasDoneBlastAttack.
        /// It then adds an unconditional branch after the next comparison with 3 and bne.un, so the
        /// block that runs when that value equals 3 is always skipped.
        /// </summary>
        public void IL_HammerSlamUpdate(ILContext il)
        {
            ILCursor c = new ILCursor(il);
            ILLabel label = c.DefineLabel();

            if (c.TryGotoNext(
                MoveType.After,
                x => x.MatchStfld<EntityStates.BrotherMonster.WeaponSlam>(nameof(EntityStates.BrotherMonster.WeaponSlam.hasDoneBlastAttack))
                ))
            {
                c.Emit(OpCodes.Ldarg_0);
                // The delegate runs on every peer at the point where the slam lands. The blast
                // attack and effect section has no authority check, while the wave and fire
                // sections below are limited to the authority.
                c.EmitDelegate<Action<EntityStates.BrotherMonster.WeaponSlam>>((self) =>
                {
                    // These are static fields on WeaponSlam, so the crystal radius of 13 and count
                    // of 10 apply to every slam from this point on.
                    EntityStates.BrotherMonster.WeaponSlam.crystalRadiusFromImpactPoint = 13f;
                    EntityStates.BrotherMonster.WeaponSlam.crystalProjectileCount = 10;
                    Transform modelTransform = self.FindModelChild(EntityStates.BrotherMonster.WeaponSlam.muzzleString);
                    if (modelTransform != null)
                    {
                        // Spawns the hammer blast effect at the muzzle and calls each DelayedEvent
                        // in it immediately, so those events fire now instead of after their
                        // delay.
                        GameObject hammerPositionCheck = UnityEngine.Object.Instantiate(Effects.hammerBlastPrefab, modelTransform.position, Quaternion.identity);

                        foreach (RoR2.EntityLogic.DelayedEvent delayedEvent in hammerPositionCheck.GetComponentsInChildren<RoR2.EntityLogic.DelayedEvent>())
                        {
                            delayedEvent.Call();
                        }
                        ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = CharacterMaster.readOnlyInstancesList;
                        // A body is a candidate when its vertical distance from the muzzle is
                        // between the slam radius and 100. It must also lie within 1.3 × radius
                        // horizontally, which is checked in squared form. Example: with radius 10,
                        // reach is 13, compared against 169, so a body 20 above and 12 away (144)
                        // is hit.
                        float minHeightGap = EntityStates.BrotherMonster.WeaponSlam.radius;
                        float reachSquared = EntityStates.BrotherMonster.WeaponSlam.radius * 1.3f;
                        reachSquared *= reachSquared;
                        Vector3 position = modelTransform.position;
                        List<Vector3> firedPositions = new List<Vector3>();
                        foreach (CharacterMaster characterMaster in readOnlyInstancesList)
                        {
                            if (!(characterMaster == null) && !(characterMaster.GetBody() == null))
                            {
                                Vector3 corePosition = characterMaster.GetBody().corePosition;
                                float heightGap = Mathf.Abs(corePosition.y - modelTransform.position.y);
                                if (heightGap <= 100f && heightGap >= minHeightGap)
                                {
                                    // Copies the body's height into the blast position, so the
                                    // distance check is horizontal and the blast centre sits at
                                    // the body's level while keeping the muzzle's X and Z.
                                    position.y = corePosition.y;
                                    // DidWeAlreadyFireNearThisPosition keeps one blast per
                                    // cluster: the first body within reach of an earlier blast
                                    // point suppresses blasts for bodies near it.
                                    if ((corePosition - position).sqrMagnitude <= reachSquared && !DidWeAlreadyFireNearThisPosition(corePosition, reachSquared, ref firedPositions))
                                    {
                                        new BlastAttack
                                        {
                                            attacker = self.attackerObject,
                                            inflictor = self.attackerObject,
                                            teamIndex = TeamComponent.GetObjectTeam(self.attackerObject),
                                            baseDamage = self.attackerBody.damage * EntityStates.BrotherMonster.WeaponSlam.damageCoefficient,
                                            baseForce = EntityStates.BrotherMonster.WeaponSlam.forceMagnitude,
                                            position = position,
                                            radius = EntityStates.BrotherMonster.WeaponSlam.radius,
                                            bonusForce = new Vector3(0f, EntityStates.BrotherMonster.WeaponSlam.upwardForce, 0f)
                                        }.Fire();
                                        EffectData effectData = new EffectData
                                        {
                                            origin = corePosition,
                                            networkSoundEventIndex = EntityStates.BrotherMonster.WeaponSlam.weaponImpactSound.index
                                        };
                                        // The impact effect is tied to the hit body's main hurt
                                        // box and carries the weapon impact sound.
                                        effectData.SetHurtBoxReference(characterMaster.GetBody().mainHurtBox);
                                        EffectManager.SpawnEffect(EntityStates.BrotherMonster.WeaponSlam.weaponHitEffectPrefab, effectData, true);
                                    }
                                }
                            }
                        }

                        // Phase 3 adds a fire projectile at the muzzle, raised by the exploder
                        // death state's spawn offset, dealing 3× damage with IgniteOnHit.
                        bool phase3 = PhaseCounter.instance && PhaseCounter.instance.phase == 3;
                        if (self.isAuthority)
                        {

                            if (phase3)
                            {
                                FireProjectileInfo fireProjectileInfo = default;
                                fireProjectileInfo.projectilePrefab = Projectiles.hammerFirePrefab;
                                fireProjectileInfo.position = modelTransform.position + Vector3.up * EntityStates.LunarExploderMonster.DeathState.projectileVerticalSpawnOffset;
                                fireProjectileInfo.rotation = Quaternion.identity;
                                fireProjectileInfo.owner = self.gameObject;
                                fireProjectileInfo.damage = 3f * self.damageStat;
                                fireProjectileInfo.crit = Util.CheckRoll(self.critStat, self.characterBody.master);
                                fireProjectileInfo.damageTypeOverride = new DamageTypeCombo(DamageType.IgniteOnHit, DamageTypeExtended.Generic, DamageSource.Primary);
                                ProjectileManager.instance.FireProjectile(fireProjectileInfo);
                            }
                            // Phase 3 fires a full 360 degree ring using the sky leap wave count.
                            // Other phases spread the slam's count across its arc.
                            int waveNum = phase3 ? EntityStates.BrotherMonster.ExitSkyLeap.waveProjectileCount : EntityStates.BrotherMonster.WeaponSlam.waveProjectileCount;
                            float angleInterval = phase3 ? 360f / waveNum : EntityStates.BrotherMonster.WeaponSlam.waveProjectileArc / waveNum;
                            Vector3 forward = Vector3.ProjectOnPlane(self.characterDirection.forward, Vector3.up);
                            Vector3 position2 = self.characterBody.footPosition;
                            if (modelTransform)
                            {
                                position2 = modelTransform.position;
                            }
                            for (int i = 0; i < waveNum; i++)
                            {
                                // Angles are measured from the character's flattened forward,
                                // starting half of WeaponSlam's count below zero. Example: count 4
                                // and arc 40 give a 10 degree interval and angles of −20, −10, 0
                                // and 10.
                                Vector3 forward2 = Quaternion.AngleAxis(angleInterval * (i - EntityStates.BrotherMonster.WeaponSlam.waveProjectileCount / 2f), Vector3.up) * forward;
                                ProjectileManager.instance.FireProjectileWithoutDamageType(
                                    EntityStates.BrotherMonster.WeaponSlam.waveProjectilePrefab,
                                    position2,
                                    Util.QuaternionSafeLookRotation(forward2),
                                    self.attackerObject,
                                    self.attackerBody.damage * EntityStates.BrotherMonster.WeaponSlam.waveProjectileDamageCoefficient,
                                    EntityStates.BrotherMonster.WeaponSlam.waveProjectileForce,
                                    Util.CheckRoll(self.attackerBody.crit, self.attackerBody.master));
                            }
                        }
                    }
                });

                if (c.TryGotoNext(
                    MoveType.After,
                    x => x.MatchLdcI4(3),
                    x => x.MatchBneUn(out label)
                    ))
                {
                    // Emitted directly after bne.un, so execution that reaches this point jumps to
                    // the same target as the not-equal path.
                    c.Emit(OpCodes.Br, label);
                }

                else
                {
                    Log.Error(il.Method.Name + " Hook 1.2 failed!");
                }
            }

            else
            {
                Log.Error(il.Method.Name + " Hook 1.1 failed!");
            }
        }

        /// <summary>
        /// Returns true when newPos is within the square root of rangeSquared of any recorded
        /// position. Otherwise it records newPos and returns false, so an empty list always records
        /// the first position and reports no earlier blast.
        /// </summary>
        internal static bool DidWeAlreadyFireNearThisPosition(Vector3 newPos, float rangeSquared, ref List<Vector3> positions)
        {
            foreach (Vector3 position in positions)
            {
                if ((newPos - position).sqrMagnitude <= rangeSquared)
                {
                    return true;
                }
            }
            positions.Add(newPos);
            return false;
        }

        public void OnHammerSlamUpdate(Action<EntityStates.BrotherMonster.WeaponSlam> orig, EntityStates.BrotherMonster.WeaponSlam self)
        {
            orig(self);
        }

        /// <summary>
        /// The game's slam wave fires only in phase 3; in every other phase it is suppressed, and
        /// the IL-injected code fires its own waves.
        /// </summary>
        public void OnHammerSlamWave(Action<EntityStates.BrotherMonster.WeaponSlam> orig, EntityStates.BrotherMonster.WeaponSlam self)
        {
            if (PhaseCounter.instance && PhaseCounter.instance.phase == 3)
            {
                orig(self);
            }
        }

        /// <summary>
        /// Sets the static wave arc to 90 and offset to 13 on every call. On the first call within
        /// a bash, it adds gravity orbs and, in phase 3, flame pillars. It then calls orig and
        /// marks hasFiredWaves, so later calls within the same state skip these extras.
        /// </summary>
        public void OnBashFire(Action<EntityStates.BrotherMonster.SprintBash> orig, EntityStates.BrotherMonster.SprintBash self)
        {
            EntityStates.BrotherMonster.SprintBash.waveProjectileArc = 90f;
            EntityStates.BrotherMonster.SprintBash.waveProjectileOffset = 13f;
            if (!self.hasFiredWaves)
            {
                Transform modelTransform = self.FindModelChild(EntityStates.BrotherMonster.SprintBash.muzzleString);
                Vector3 position2 = self.characterBody.footPosition;
                if (modelTransform) position2 = modelTransform.position;

                // Each living player gets a GravityManager aimed at this attacker, created on
                // first use, plus a gravity orb from the muzzle that applies the debuff on
                // arrival.
                foreach (PlayerCharacterMasterController instance in PlayerCharacterMasterController.instances)
                {
                    if (instance != null)
                    {
                        CharacterBody body = instance.master.GetBody();
                        if (body != null && body.healthComponent && body.healthComponent.alive)
                        {
                            GravityManager manager = body.gameObject.GetComponent<GravityManager>();
                            if (manager == null)
                            {
                                manager = body.gameObject.AddComponent<GravityManager>();
                            }
                            manager.body = body;
                            manager.attackerBody = self.characterBody;

                            GravityOrb orb = new GravityOrb();
                            orb.origin = position2;
                            orb.target = body.mainHurtBox;
                            orb.targetBody = body;
                            orb.attackerBody = self.characterBody;
                            OrbManager.instance.AddOrb(orb);
                        }
                    }
                }

                if (PhaseCounter.instance && PhaseCounter.instance.phase == 3 && self.isAuthority)
                {
                    // 3 pillars, or 5 at karma 3 and above, spaced 18 degrees apart around the
                    // flattened forward. Example with 3: i − 1.5 gives −1.5, −0.5 and 0.5, so the
                    // angles are −27, −9 and 9.
                    int pillarCount = KarmaManager.instance.GetEffectiveKarma() >= 3 ? 5 : 3;
                    float angleInterval = 360f / 20;
                    Vector3 forward = Vector3.ProjectOnPlane(self.characterDirection.forward, Vector3.up);
                    Vector3 position = position2;
                    position.y = self.characterBody.footPosition.y;
                    for (int i = 0; i < pillarCount; i++)
                    {
                        Vector3 forward2 = Quaternion.AngleAxis(angleInterval * (i - pillarCount / 2f), Vector3.up) * forward;
                        // Each pillar deals 5× body damage with no force; the final argument is
                        // 30.
                        ProjectileManager.instance.FireProjectileWithoutDamageType(
                            Projectiles.flamePillarMovingPrefab,
                            position,
                            Util.QuaternionSafeLookRotation(forward2),
                            self.gameObject,
                            self.characterBody.damage * 5f,
                            0f,
                            Util.CheckRoll(self.characterBody.crit, self.characterBody.master), 
                            DamageColorIndex.Default, 
                            null, 
                            30f);
                    }
                }
            }
            orig(self);
            self.hasFiredWaves = true;
        }

        /// <summary>
        /// Replaces BaseSlideState.FixedUpdate without calling orig. Age advances on every peer,
        /// but movement and the state exit happen only on the authority.
        /// </summary>
        public void OnDashUpdate(Action<EntityStates.BrotherMonster.BaseSlideState> orig, EntityStates.BrotherMonster.BaseSlideState self)
        {
            self.fixedAge += self.GetDeltaTime();
            if (!self.isAuthority)
            {
                return;
            }
            Vector3 direction = Vector3.zero;
            if (self.inputBank && self.characterDirection)
            {
                direction = self.characterDirection.forward;
            }

            // Flattens the facing so the slide stays horizontal. With no input bank or direction
            // component the vector stays zero, and the slide does not move.
            direction.y = 0f;
            if (self.characterMotor)
            {
                float speedCoefficient = EntityStates.BrotherMonster.BaseSlideState.speedCoefficientCurve.Evaluate(self.fixedAge / EntityStates.BrotherMonster.BaseSlideState.duration);
                // Per step: slideRotation × (curve value at fixedAge / duration × 15) × direction
                // × dt. Example: a curve value of 1 and dt 0.02 gives 0.3 units per step.
                self.characterMotor.rootMotion += self.slideRotation * ((speedCoefficient * 15f) * direction * self.GetDeltaTime());
            }
            if (self.fixedAge >= EntityStates.BrotherMonster.BaseSlideState.duration)
            {
                self.outer.SetNextStateToMain();
                return;
            }
        }

        /// <summary>
        /// Only FireLunarShardsHurt gets the custom volley. Plain shard states get a damage
        /// coefficient of 0.8 and then the game's OnEnter.
        /// </summary>
        public void OnFireShardsEnter(Action<EntityStates.BrotherMonster.Weapon.FireLunarShards> orig, EntityStates.BrotherMonster.Weapon.FireLunarShards self)
        {
            if (self is EntityStates.BrotherMonster.Weapon.FireLunarShardsHurt)
            {
                self.OrigOnEnter();
                // Duration = 0.75 / min(attackSpeed / 4 + 0.75, 1.5). Attack speed 1 gives 0.75
                // seconds, 2 gives 0.6, and 3 or more hits the cap for 0.5.
                self.duration = 0.75f / Mathf.Min((self.attackSpeedStat / 4) + 0.75f, 1.5f);
                if (self.isAuthority)
                {
                    Ray aimRay = self.GetAimRay();
                    Transform modelTransform = self.FindModelChild(EntityStates.BrotherMonster.Weapon.FireLunarShards.muzzleString);
                    if (modelTransform)
                    {
                        aimRay.origin = modelTransform.position;
                    }
                    float bonusYaw = 0;
                    float bonusPitch = 0;
                    // Fires three shards from the muzzle, with each i choosing its own yaw and
                    // pitch offset added to the aim: (−5, −20), (25, 0) and (−5, 20).
                    for (int i = 3; i > 0; i--)
                    {
                        switch (i)
                        {
                            case 1:
                                bonusYaw = -5f;
                                bonusPitch = 20f;
                                break;
                            case 2:
                                bonusYaw = 25f;
                                bonusPitch = 0f;
                                break;
                            case 3:
                                bonusYaw = -5f;
                                bonusPitch = -20f;
                                break;
                            default:
                                break;
                        }
                        Vector3 direction = Util.ApplySpread(aimRay.direction, 0f, 0f, 1f, 1f, bonusYaw, bonusPitch);
                        // Damage, crit and ownership come from the body responsible for damage, so
                        // each shard deals 0.25× that body's damage at a fixed speed of 80.
                        CharacterBody characterBody = BrotherKarmaUtils.GetBodyResponsibleForDamage(self.characterBody);
                        GameObject owner = characterBody.gameObject;
                        FireProjectileInfo fireProjectileInfo = new FireProjectileInfo
                        {
                            position = aimRay.origin,
                            rotation = Quaternion.LookRotation(direction),
                            crit = characterBody.RollCrit(),
                            damage = characterBody.damage * 0.25f,
                            damageColorIndex = DamageColorIndex.Default,
                            owner = owner,
                            procChainMask = default(ProcChainMask),
                            force = 0f,
                            useFuseOverride = false,
                            useSpeedOverride = true,
                            speedOverride = 80f,
                            target = null,
                            projectilePrefab = Projectiles.hurtSpikePrefab
                        };
                        ProjectileManager.instance.FireProjectile(fireProjectileInfo);
                    }
                }

                // The animation, recoil, bloom, muzzle flash and sound run on every peer after the
                // authority-only firing.
                self.PlayAnimation("Gesture, Additive", EntityStates.BrotherMonster.Weapon.FireLunarShards.FireLunarShardsStateHash);
                self.PlayAnimation("Gesture, Override", EntityStates.BrotherMonster.Weapon.FireLunarShards.FireLunarShardsStateHash);
                self.AddRecoil(-0.4f * EntityStates.BrotherMonster.Weapon.FireLunarShards.recoilAmplitude, -0.8f * EntityStates.BrotherMonster.Weapon.FireLunarShards.recoilAmplitude, -0.3f * EntityStates.BrotherMonster.Weapon.FireLunarShards.recoilAmplitude, 0.3f * EntityStates.BrotherMonster.Weapon.FireLunarShards.recoilAmplitude);
                self.characterBody.AddSpreadBloom(EntityStates.BrotherMonster.Weapon.FireLunarShards.spreadBloomValue);
                EffectManager.SimpleMuzzleFlash(EntityStates.BrotherMonster.Weapon.FireLunarShards.muzzleFlashEffectPrefab, self.gameObject, EntityStates.BrotherMonster.Weapon.FireLunarShards.muzzleString, false);
                Util.PlaySound(EntityStates.BrotherMonster.Weapon.FireLunarShards.fireSound, self.gameObject);
            }

            else
            {
                self.damageCoefficient = 0.8f;
                orig(self);
            }
        }

        public void OnFireShardsEnter2(Action<EntityStates.BrotherMonster.Weapon.FireLunarShardsHurt> orig, EntityStates.BrotherMonster.Weapon.FireLunarShardsHurt self)
        {
        }

        /// <summary>
        /// After the game's sky spawn, refills the constructs (on the server only). In phase 3 the
        /// authority also fires a wave ring, a ring of flame pillars and, at karma 6 or above,
        /// crawler pairs, all from the foot position.
        /// </summary>
        private void OnSpawnEnter(Action<EntityStates.BrotherMonster.SkySpawnState> orig, EntityStates.BrotherMonster.SkySpawnState self)
        {
            orig(self);
            ConstructManager.SpawnConstructs();
            bool phase3 = PhaseCounter.instance && PhaseCounter.instance.phase == 3;
            if (phase3)
            {
                if (self.isAuthority)
                {
                    // One wave for each of the sky leap's wave count, evenly spread around the
                    // flattened aim direction and owned by the body responsible for damage.
                    float waveAngleInterval = 360f / EntityStates.BrotherMonster.ExitSkyLeap.waveProjectileCount;
                    Vector3 forward = Vector3.ProjectOnPlane(self.inputBank.aimDirection, Vector3.up);
                    Vector3 position2 = self.characterBody.footPosition;
                    for (int i = 0; i < EntityStates.BrotherMonster.ExitSkyLeap.waveProjectileCount; i++)
                    {
                        Vector3 forward2 = Quaternion.AngleAxis(waveAngleInterval * i, Vector3.up) * forward;
                        if (self.isAuthority)
                        {
                            CharacterBody skyleapBody = BrotherKarmaUtils.GetBodyResponsibleForDamage(self.characterBody);

                            ProjectileManager.instance.FireProjectileWithoutDamageType(
                                EntityStates.BrotherMonster.ExitSkyLeap.waveProjectilePrefab,
                                position2,
                                Util.QuaternionSafeLookRotation(forward2),
                                skyleapBody.gameObject,
                                skyleapBody.damage * EntityStates.BrotherMonster.ExitSkyLeap.waveProjectileDamageCoefficient,
                                EntityStates.BrotherMonster.ExitSkyLeap.waveProjectileForce,
                                Util.CheckRoll(skyleapBody.crit, skyleapBody.master));
                        }
                    }

                    // 12 pillars 30 degrees apart, all rotated by one random offset in [0, 30), so
                    // the ring's placement varies per spawn; each deals 5× damage with 60 as the
                    // final argument.
                    float angleInterval = 360f / 12;
                    float randomOffset = UnityEngine.Random.Range(0f, angleInterval);
                    for (int i = 0; i < 12; i++)
                    {
                        Vector3 forward2 = Quaternion.AngleAxis(angleInterval * i + randomOffset, Vector3.up) * forward;
                        ProjectileManager.instance.FireProjectileWithoutDamageType(
                        Projectiles.flamePillarMovingPrefab,
                        position2,
                        Util.QuaternionSafeLookRotation(forward2),
                        self.gameObject,
                        self.characterBody.damage * 5f,
                        0f,
                        Util.CheckRoll(self.characterBody.crit, self.characterBody.master),
                        DamageColorIndex.Default,
                        null,
                        60f);
                    }

                    // At karma 6 or above, a left and a right crawler shockwave go out along each
                    // of the same 12 pillar directions, 24 in total.
                    if (KarmaManager.instance.GetEffectiveKarma() >= 6)
                    {
                        for (int i = 0; i < 12; i++)
                        {
                            Vector3 forward2 = Quaternion.AngleAxis(angleInterval * i + randomOffset, Vector3.up) * forward;

                            if (self.isAuthority)
                            {
                                CharacterBody skyleapBody = BrotherKarmaUtils.GetBodyResponsibleForDamage(self.characterBody);
                                ProjectileManager.instance.FireProjectileWithoutDamageType(
                                    Projectiles.shockwaveCrawlerLeft,
                                    position2,
                                    Util.QuaternionSafeLookRotation(forward2),
                                    skyleapBody.gameObject,
                                    skyleapBody.damage * EntityStates.BrotherMonster.ExitSkyLeap.waveProjectileDamageCoefficient,
                                    0f,
                                    Util.CheckRoll(skyleapBody.crit, skyleapBody.master),
                                    DamageColorIndex.Default,
                                    null,
                                    0f);

                                ProjectileManager.instance.FireProjectileWithoutDamageType(
                                    Projectiles.shockwaveCrawlerRight,
                                    position2,
                                    Util.QuaternionSafeLookRotation(forward2),
                                    skyleapBody.gameObject,
                                    skyleapBody.damage * EntityStates.BrotherMonster.ExitSkyLeap.waveProjectileDamageCoefficient,
                                    0f,
                                    Util.CheckRoll(skyleapBody.crit, skyleapBody.master),
                                    DamageColorIndex.Default,
                                    null,
                                    0f);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces ExitSkyLeap.OnEnter. It gives a random flat spire direction, a duration of 3.5
        /// seconds at karma 4 or above (otherwise 2.9), and an armour boost on the server. It fires
        /// the first ring on the authority, swaps in the ult as the special skill in phase 3, then
        /// refills the constructs.
        /// </summary>
        private void OnSkyLeapEnter(Action<EntityStates.BrotherMonster.ExitSkyLeap> orig, EntityStates.BrotherMonster.ExitSkyLeap self)
        {
            self.OrigOnEnter();
            self.spireForward = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, Vector3.up).normalized;
            if (KarmaManager.instance.GetEffectiveKarma() >= 4)
                self.duration = 3.5f;
            else
                self.duration = 2.9f;
            self.spiresToSpawn = 0;
            CharacterMaster characterMaster = self.characterBody.master;
            // Written before the spawn count is worked out, so the static karma requirement for
            // spires is always 8 once this state has entered.
            EntityStates.BrotherMonster.ExitSkyLeap.requiredKarmaForSpires = 8;
            // Spires are limited to the free room in that deployable slot, and to at most 2.
            // Example: a limit of 3 and a count of 2 leave room for 1.
            if (characterMaster && characterMaster.GetDeployableCount((DeployableSlot)44) < characterMaster.GetDeployableSameSlotLimit((DeployableSlot)44))
            {
                int cachedRemainder = characterMaster.GetDeployableSameSlotLimit((DeployableSlot)44) - characterMaster.GetDeployableCount((DeployableSlot)44);
                self.spiresToSpawn = Math.Min(cachedRemainder, 2);
            }

            Util.PlaySound(EntityStates.BrotherMonster.ExitSkyLeap.soundString, self.gameObject);
            self.PlayAnimation("Body", EntityStates.BrotherMonster.ExitSkyLeap.ExitSkyLeapStateHash, EntityStates.BrotherMonster.ExitSkyLeap.SkyLeapParamHash, self.duration);
            self.PlayAnimation("FullBody Override", EntityStates.BrotherMonster.ExitSkyLeap.BufferEmptyStateHash);
            if (NetworkServer.active)
            {
                self.characterBody.AddTimedBuff(RoR2Content.Buffs.ArmorBoost, EntityStates.BrotherMonster.ExitSkyLeap.baseDuration);
            }
            AimAnimator aimAnimator = self.GetAimAnimator();
            if (aimAnimator)
            {
                aimAnimator.enabled = true;
            }
            if (self.isAuthority)
            {
                self.FireRingAuthority();

                // A phantom copy kills itself right after its ring, giving credit to its owner.
                // The early return skips the skill override, the timer reset and the construct
                // refill for it.
                if (BrotherKarmaUtils.IsBrotherPhantom(self.characterBody))
                {
                    BrotherKarmaUtils.SuicideAndMakeOwnerKiller(self.healthComponent);
                    return;
                }
            }
            bool phase3 = PhaseCounter.instance && PhaseCounter.instance.phase == 3;
            if (phase3)
            {
                GenericSkill specialSkill = self.skillLocator ? self.skillLocator.special : null;
                if (specialSkill)
                {
                    // In phase 3, the special skill is overridden at Contextual priority with the
                    // ult replacement skill.
                    specialSkill.SetSkillOverride(self.outer, EntityStates.BrotherMonster.UltChannelState.replacementSkillDef, GenericSkill.SkillOverridePriority.Contextual);
                }
            }
            // Resets the timer that OnSkyLeapUpdate uses to re-fire the ring.
            self.durationUntilRecastInterrupt = 0f;
            ConstructManager.SpawnConstructs();
        }

        /// <summary>
        /// After the game's update, the authority re-fires the ring each time more than 1.2 seconds
        /// (at karma 4 or above) or 1.5 seconds have passed since the last one, measured in fixed
        /// steps.
        /// </summary>
        private void OnSkyLeapUpdate(Action<EntityStates.BrotherMonster.ExitSkyLeap> orig, EntityStates.BrotherMonster.ExitSkyLeap self)
        {
            orig(self);
            if (self.isAuthority)
            {
                self.durationUntilRecastInterrupt += Time.fixedDeltaTime;
                if (self.durationUntilRecastInterrupt > (KarmaManager.instance.GetEffectiveKarma() >= 4 ? 1.2f : 1.5f))
                {
                    self.durationUntilRecastInterrupt = 0f;
                    self.FireRingAuthority();
                }
            }
            
        }

        /// <summary>
        /// Calls the game's ring first. In phase 3, or at karma 6 or above, it then adds 12 flame
        /// pillars 30 degrees apart with a random offset; phase 3 combined with karma 6 or above
        /// also adds a left and right crawler pair along each of those directions.
        /// </summary>
        private void OnSkyLeapFire(Action<EntityStates.BrotherMonster.ExitSkyLeap> orig, EntityStates.BrotherMonster.ExitSkyLeap self)
        {
            // Phase is read once before orig, and that same value gates both additions.
            bool phase3 = PhaseCounter.instance && PhaseCounter.instance.phase == 3;
            orig(self);
            if (phase3 || KarmaManager.instance.GetEffectiveKarma() >= 6)
            {
                float angleInterval = 30f;
                Vector3 direction = Vector3.ProjectOnPlane(self.inputBank.aimDirection, Vector3.up);
                Vector3 position2 = self.characterBody.footPosition;
                float randomOffset = UnityEngine.Random.Range(0f, angleInterval);
                for (int i = 0; i < 12; i++)
                {
                    Vector3 forward2 = Quaternion.AngleAxis(angleInterval * i + randomOffset, Vector3.up) * direction;
                    ProjectileManager.instance.FireProjectileWithoutDamageType(
                    Projectiles.flamePillarMovingPrefab,
                    position2,
                    Util.QuaternionSafeLookRotation(forward2),
                    self.gameObject,
                    self.characterBody.damage * 5f,
                    0f,
                    Util.CheckRoll(self.characterBody.crit, self.characterBody.master), 
                    DamageColorIndex.Default, 
                    null, 
                    60f);
                }
                {
                    if (phase3 && KarmaManager.instance.GetEffectiveKarma() >= 6)
                    {
                        for (int i = 0; i < 12; i++)
                        {
                            Vector3 forward2 = Quaternion.AngleAxis(angleInterval * i + randomOffset, Vector3.up) * direction;

                            if (self.isAuthority)
                            {
                                CharacterBody skyleapBody = BrotherKarmaUtils.GetBodyResponsibleForDamage(self.characterBody);
                                ProjectileManager.instance.FireProjectileWithoutDamageType(
                                    Projectiles.shockwaveCrawlerLeft,
                                    position2,
                                    Util.QuaternionSafeLookRotation(forward2),
                                    skyleapBody.gameObject,
                                    skyleapBody.damage * EntityStates.BrotherMonster.ExitSkyLeap.waveProjectileDamageCoefficient,
                                    0f,
                                    Util.CheckRoll(skyleapBody.crit, skyleapBody.master),
                                    DamageColorIndex.Default,
                                    null,
                                    0f);

                                ProjectileManager.instance.FireProjectileWithoutDamageType(
                                    Projectiles.shockwaveCrawlerRight,
                                    position2,
                                    Util.QuaternionSafeLookRotation(forward2),
                                    skyleapBody.gameObject,
                                    skyleapBody.damage * EntityStates.BrotherMonster.ExitSkyLeap.waveProjectileDamageCoefficient,
                                    0f,
                                    Util.CheckRoll(skyleapBody.crit, skyleapBody.master),
                                    DamageColorIndex.Default,
                                    null,
                                    0f);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Never calls orig, so ExitSkyLeap fires no crawlers itself. Crawler shockwaves come from
        /// OnSkyLeapFire, OnSpawnEnter and OnBombFire instead.
        /// </summary>
        private void OnSkyLeapCrawlers(Action<EntityStates.BrotherMonster.ExitSkyLeap> orig, EntityStates.BrotherMonster.ExitSkyLeap self)
        {
        }

        /// <summary>
        /// After the game's bomb ring, phase 3 combined with karma 6 or above adds 12 crawler pairs
        /// 30 degrees apart, owned by the bomb's owner body.
        /// </summary>
        private void OnBombFire(Action<EntityStates.BrotherMonster.SkyLeapBomb> orig, EntityStates.BrotherMonster.SkyLeapBomb self)
        {
            bool phase3 = PhaseCounter.instance && PhaseCounter.instance.phase == 3;
            orig(self);
            if (phase3 && KarmaManager.instance.GetEffectiveKarma() >= 6)
            {
                float angleInterval = 30f;
                Vector3 direction = Vector3.ProjectOnPlane(self.transform.forward, Vector3.up);
                Vector3 position2 = self.outer.transform.position;
                Vector3 position = self.outer.transform.position;
                Vector3 down = Vector3.down;
                float maxDistance = EntityStates.BrotherMonster.SkyLeapBomb.groundRaycastDistance;
                RaycastHit raycastHit;
                // Drops a ray straight down from the bomb, no farther than the bomb's ground
                // raycast distance, on the world layer. The crawlers start at the hit point, or at
                // the bomb itself if nothing is hit.
                if (Physics.Raycast(position, down, out raycastHit, maxDistance, LayerIndex.world.mask))
                {
                    position2 = raycastHit.point;
                }

                float randomOffset = UnityEngine.Random.Range(0f, angleInterval);
                for (int i = 0; i < 12; i++)
                {
                    Vector3 forward2 = Quaternion.AngleAxis(angleInterval * i + randomOffset, Vector3.up) * direction;
                    

                    {
                        if (self.isAuthority)
                        {
                            CharacterBody skyleapBody = self.ownerBody;
                            ProjectileManager.instance.FireProjectileWithoutDamageType(
                                Projectiles.shockwaveCrawlerLeft,
                                position2,
                                Util.QuaternionSafeLookRotation(forward2),
                                skyleapBody.gameObject,
                                skyleapBody.damage * EntityStates.BrotherMonster.ExitSkyLeap.waveProjectileDamageCoefficient,
                                0f,
                                Util.CheckRoll(skyleapBody.crit, skyleapBody.master),
                                DamageColorIndex.Default,
                                null,
                                0f);

                            ProjectileManager.instance.FireProjectileWithoutDamageType(
                                Projectiles.shockwaveCrawlerRight,
                                position2,
                                Util.QuaternionSafeLookRotation(forward2),
                                skyleapBody.gameObject,
                                skyleapBody.damage * EntityStates.BrotherMonster.ExitSkyLeap.waveProjectileDamageCoefficient,
                                0f,
                                Util.CheckRoll(skyleapBody.crit, skyleapBody.master),
                                DamageColorIndex.Default,
                                null,
                                0f);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces UltChannelState.FireWave. The left and right patterns are shared assets, so
        /// each call rewrites their first entry just before use: 12 projectiles and a 30 degree
        /// offset at karma 7 or above, otherwise 9 and 40. This overwrites whatever MortarFireWave
        /// last wrote there.
        /// </summary>
        public void OnUltFireWave(Action<EntityStates.BrotherMonster.UltChannelState, Vector3, bool, bool> orig, EntityStates.BrotherMonster.UltChannelState self, Vector3 position, bool useStationary, bool incrementCount)
        {
            if (incrementCount)
            {
                self.wavesFired++;
            }
            var left = EntityStates.BrotherMonster.UltChannelState.patternLeft;
            var right = EntityStates.BrotherMonster.UltChannelState.patternRight;
            left.projectileData[0].projectileCount = KarmaManager.instance.GetEffectiveKarma() >= 7 ? 12 : 9;
            left.projectileData[0].angleOffset = KarmaManager.instance.GetEffectiveKarma() >= 7 ? 30f : 40f;
            right.projectileData[0].projectileCount = KarmaManager.instance.GetEffectiveKarma() >= 7 ? 12 : 9;
            right.projectileData[0].angleOffset = KarmaManager.instance.GetEffectiveKarma() >= 7 ? 30f : 40f;
            // A stationary wave evaluates only the static pattern, which Initialize set to 4
            // projectiles at 90 degrees; a moving wave evaluates both left and right. Both are
            // centred on the given position.
            if (useStationary)
            {
                left = EntityStates.BrotherMonster.UltChannelState.patternStatic;
                BrotherUltUtils.EvaluatePattern(left, new BrotherUltUtils.BrotherUltContext
                {
                    owner = self.outer.gameObject,
                    useOriginOverride = true,
                    originOverride = position
                });
            }
            else
            {
                BrotherUltUtils.EvaluatePattern(left, new BrotherUltUtils.BrotherUltContext
                {
                    owner = self.outer.gameObject,
                    useOriginOverride = true,
                    originOverride = position
                });

                BrotherUltUtils.EvaluatePattern(right, new BrotherUltUtils.BrotherUltContext
                {
                    owner = self.outer.gameObject,
                    useOriginOverride = true,
                    originOverride = position
                });
            }
        }

        /// <summary>
        /// Sets the static spire karma requirement to 8 before orig so that orig reads it, then
        /// limits the spawn count orig worked out to at most 3.
        /// </summary>
        public void OnUltExit(Action<EntityStates.BrotherMonster.UltExitState> orig, EntityStates.BrotherMonster.UltExitState self)
        {
            EntityStates.BrotherMonster.UltExitState.requiredKarmaForSpires = 8;
            orig(self);
            self.spiresToSpawn = Math.Min(self.spiresToSpawn, 3);
        }

        /// <summary>
        /// Adds a 4 second armour boost on the server whenever the Brother enters stagger.
        /// </summary>
        public void OnStaggerEnter(Action<EntityStates.BrotherMonster.StaggerEnter> orig, EntityStates.BrotherMonster.StaggerEnter self)
        {
            orig(self);
            if (NetworkServer.active)
            {
                self.characterBody.AddTimedBuff(RoR2Content.Buffs.ArmorBoost, 4f);
            }
        }

        /// <summary>
        /// Replaces FistSlam.OnEnter. It first overwrites the FistSlam static tuning fields shared
        /// by every fist slam, then runs the base enter, then sets up timing, animation and the
        /// charge effect. The fire wave buff turns the slam into the 5 second fire ring version.
        /// </summary>
        public void OnFistSlamEnter(Action<EntityStates.BrotherMonster.FistSlam> orig, EntityStates.BrotherMonster.FistSlam self)
        {
            EntityStates.BrotherMonster.FistSlam.baseDuration = 2f;
            EntityStates.BrotherMonster.FistSlam.waveProjectileCount = 10;
            EntityStates.BrotherMonster.FistSlam.healthCostFraction = 0.02f;
            EntityStates.BrotherMonster.FistSlam.damageCoefficient = 10f;
            EntityStates.BrotherMonster.FistSlam.waveProjectileDamageCoefficient = 5f;
            EntityStates.BrotherMonster.FistSlam.waveProjectileForce = 0.5f;
            EntityStates.BrotherMonster.FistSlam.forceMagnitude = 10f;

            self.OrigOnEnter();
            bool hasfireWaveBuff = self.characterBody.HasBuff(BuffDefs.FireWaveBuff);
            self.modelAnimator = self.GetModelAnimator();
            self.modelTransform = self.GetModelTransform();
            
            // The 5 second buffed duration overrides the 2 second base set above; the crossfade
            // uses the same duration.
            self.duration = hasfireWaveBuff ? 5f : 2f;
            Util.PlaySound(EntityStates.BrotherMonster.FistSlam.attackSoundString, self.gameObject);
            self.PlayCrossfade("FullBody Override", "FistSlam", "FistSlam.playbackRate", self.duration, 0.1f);
            if (self.characterDirection)
            {
                self.characterDirection.moveVector = self.characterDirection.forward;
            }
            if (self.modelTransform)
            {
                AimAnimator aimAnimator = self.modelTransform.GetComponent<AimAnimator>();
                if (aimAnimator)
                {
                    aimAnimator.enabled = true;
                }
            }
            // On the server, the buffed slam shows the fire wave effect and gives a 3 second
            // armour boost.
            if (hasfireWaveBuff && NetworkServer.active)
            {
                EffectData effectData = new EffectData
                {
                    origin = self.transform.position
                };
                EffectManager.SpawnEffect(Effects.fireWaveEffect, effectData, true);
                self.characterBody.AddTimedBuff(RoR2Content.Buffs.ArmorBoost, 3f);

            }
            Transform muzzleTransform = self.FindModelChild("MuzzleRight");
            if (muzzleTransform && EntityStates.BrotherMonster.FistSlam.chargeEffectPrefab)
            {
                self.chargeInstance = UnityEngine.Object.Instantiate<GameObject>(EntityStates.BrotherMonster.FistSlam.chargeEffectPrefab, muzzleTransform.position, muzzleTransform.rotation);
                self.chargeInstance.transform.parent = muzzleTransform;
                ScaleParticleSystemDuration scaleParticleSystemDuration = self.chargeInstance.GetComponent<ScaleParticleSystemDuration>();
                if (scaleParticleSystemDuration)
                {
                    // The charge effect's particle duration is scaled to duration / 2.8: about
                    // 0.71 seconds for a normal slam and about 1.79 for a buffed one.
                    scaleParticleSystemDuration.newDuration = self.duration / 2.8f;
                }
            }
        }

        /// <summary>
        /// Replaces FistSlam.FixedUpdate. The slam resolves once, on the first step where the
        /// animator's hitbox float exceeds 0.5. hasAttacked is set after either branch, and also
        /// when neither runs, so the slam can never resolve twice within one state.
        /// </summary>
        public void OnFistSlamUpdate(Action<EntityStates.BrotherMonster.FistSlam> orig, EntityStates.BrotherMonster.FistSlam self)
        {
            bool hasfireWaveBuff = self.characterBody.HasBuff(BuffDefs.FireWaveBuff);
            self.fixedAge += self.GetDeltaTime();
            if (self.modelAnimator && self.modelAnimator.GetFloat("fist.hitBoxActive") > 0.5f && !self.hasAttacked)
            {
                // The fire ring version runs on the authority alone; other peers fire nothing.
                if (hasfireWaveBuff && self.isAuthority)
                {
                    // Consumes the buff and starts the two pillar rings as a coroutine on the
                    // character body, so the delayed second ring still fires after this state
                    // ends.
                    self.characterBody.RemoveBuff(BuffDefs.FireWaveBuff);
                    self.characterBody.StartCoroutine(FirePillarWaves(self));
                    // 12 fire ring crystals are placed 20 units out from the feet at 30 degree
                    // steps around the flattened aim, each facing outward.
                    int crystalCount = 12;
                    float angleInterval = 360f / crystalCount;
                    Vector3 forward2 = Vector3.ProjectOnPlane(self.inputBank.aimDirection, Vector3.up);
                    Vector3 position2 = self.characterBody.footPosition;
                    for (int j = 0; j < crystalCount; j++)
                    {
                        Vector3 forward3 = Quaternion.AngleAxis(angleInterval * j, Vector3.up) * forward2;
                        ProjectileManager.instance.FireProjectileWithoutDamageType(
                            Projectiles.fireRingCrystalPrefab,
                            position2 + forward3 * 20f,
                            Util.QuaternionSafeLookRotation(forward3),
                            self.gameObject,
                            self.characterBody.damage * EntityStates.BrotherMonster.FistSlam.crystalDamageCoefficient,
                            EntityStates.BrotherMonster.FistSlam.crystalForce,
                            Util.CheckRoll(self.characterBody.crit, self.characterBody.master));
                    }
                    // Refunds one secondary charge, so the buffed slam does not use up a stock.
                    self.skillLocator.secondary.AddOneStock();
                }

                else if (!hasfireWaveBuff)
                {
                    if (self.chargeInstance)
                    {
                        UnityEngine.Object.Destroy(self.chargeInstance);
                    }
                    EffectManager.SimpleMuzzleFlash(EntityStates.BrotherMonster.FistSlam.slamImpactEffect, self.gameObject, EntityStates.BrotherMonster.FistSlam.muzzleString, false);
                    // Below the karma threshold, the server charges 2% of current combined health
                    // as armour-bypassing, non-lethal self-damage with no attacker. Example: 10000
                    // combined health costs 200.
                    if (NetworkServer.active && KarmaManager.instance.GetEffectiveKarma() < EntityStates.BrotherMonster.FistSlam.requiredKarmaForNoSelfDamage)
                    {
                        if (self.healthComponent)
                        {
                            DamageInfo damageInfo = new DamageInfo();
                            damageInfo.damage = self.healthComponent.combinedHealth * EntityStates.BrotherMonster.FistSlam.healthCostFraction;
                            damageInfo.position = self.characterBody.corePosition;
                            damageInfo.force = Vector3.zero;
                            damageInfo.damageColorIndex = DamageColorIndex.Default;
                            damageInfo.crit = false;
                            damageInfo.attacker = null;
                            damageInfo.inflictor = null;
                            damageInfo.damageType = DamageType.BypassArmor | DamageType.NonLethal;
                            damageInfo.procCoefficient = 0f;
                            damageInfo.procChainMask = default;
                            self.healthComponent.TakeDamage(damageInfo);
                        }
                    }
                    if (self.isAuthority)
                    {
                        if (self.modelTransform)
                        {
                            Transform modelChild = self.FindModelChild(EntityStates.BrotherMonster.FistSlam.muzzleString);
                            if (modelChild)
                            {
                                // The slam blast deals 10× damage at the muzzle, with the radius
                                // and upward force taken from the FistSlam statics.
                                self.attack = new BlastAttack();
                                self.attack.attacker = self.gameObject;
                                self.attack.inflictor = self.gameObject;
                                self.attack.teamIndex = TeamComponent.GetObjectTeam(self.gameObject);
                                self.attack.baseDamage = self.damageStat * EntityStates.BrotherMonster.FistSlam.damageCoefficient;
                                self.attack.baseForce = EntityStates.BrotherMonster.FistSlam.forceMagnitude;
                                self.attack.position = modelChild.position;
                                self.attack.radius = EntityStates.BrotherMonster.FistSlam.radius;
                                self.attack.bonusForce = new Vector3(0f, EntityStates.BrotherMonster.FistSlam.upwardForce, 0f);
                                self.attack.Fire();
                            }
                        }
                        // At or above the crawler karma threshold, some of the ground waves are
                        // swapped for crystal waves. An extra ring of sky leap shockwaves always
                        // follows.
                        if (KarmaManager.instance.GetEffectiveKarma() >= EntityStates.BrotherMonster.FistSlam.requiredKarmaForCrawlers)
                        {
                            FireFistCrystalWavesAuthority(self);
                        }
                        else
                        {
                            FireFistWavesAuthority(self);
                        }
                        FireFistShockwaveAuthority(self);
                    }
                }
                self.hasAttacked = true;
            }
            // The state ends on the authority once fixedAge reaches duration: 2 seconds normally,
            // 5 when buffed.
            if (self.fixedAge >= self.duration && self.isAuthority)
            {
                self.outer.SetNextStateToMain();
                return;
            }
        }

        /// <summary>
        /// A full ring of FistSlam's wave count, 10 as set on enter, giving 36 degree steps from
        /// the flattened aim direction.
        /// </summary>
        private void FireFistWavesAuthority(EntityStates.BrotherMonster.FistSlam self)
        {
            int waveCount = EntityStates.BrotherMonster.FistSlam.waveProjectileCount;
            float angleInterval = 360f / waveCount;
            Vector3 forward = Vector3.ProjectOnPlane(self.inputBank.aimDirection, Vector3.up);
            Vector3 position2 = self.characterBody.footPosition;
            for (int i = 0; i < waveCount; i++)
            {
                Vector3 forward2 = Quaternion.AngleAxis(angleInterval * i, Vector3.up) * forward;
                ProjectileManager.instance.FireProjectileWithoutDamageType(EntityStates.BrotherMonster.FistSlam.waveProjectilePrefab, position2, Util.QuaternionSafeLookRotation(forward2), self.gameObject, self.characterBody.damage * EntityStates.BrotherMonster.FistSlam.waveProjectileDamageCoefficient, EntityStates.BrotherMonster.FistSlam.waveProjectileForce, Util.CheckRoll(self.characterBody.crit, self.characterBody.master));
            }
        }

        /// <summary>
        /// Fires 12 waves at 30 degree steps, with every third one a crystal wave. The counter's
        /// starting value shifts which ones: with waveCounter 0 the crystals sit at 60, 150, 240
        /// and 330 degrees; with 1 at 30, 120, 210 and 300; with 2 at 0, 90, 180 and 270. The
        /// counter then advances, wrapping to 0 at 3.
        /// </summary>
        private void FireFistCrystalWavesAuthority(EntityStates.BrotherMonster.FistSlam self)
        {
            if (waveCounter >= 3) waveCounter = 0;
            int waveCount = 12;
            float angleInterval = 360f / waveCount;
            Vector3 forward = Vector3.ProjectOnPlane(self.inputBank.aimDirection, Vector3.up);
            Vector3 position2 = self.characterBody.footPosition;
            int counter = waveCounter;
            for (int i = 0; i < waveCount; i++)
            {
                counter++;
                GameObject prefab = EntityStates.BrotherMonster.FistSlam.waveProjectilePrefab;
                if (counter >= 3)
                {
                    counter = 0;
                    prefab = Projectiles.fistCrystalWavePrefab;
                }

                Vector3 forward2 = Quaternion.AngleAxis(angleInterval * i, Vector3.up) * forward;
                ProjectileManager.instance.FireProjectileWithoutDamageType(prefab, position2, Util.QuaternionSafeLookRotation(forward2), self.gameObject, self.characterBody.damage * EntityStates.BrotherMonster.FistSlam.waveProjectileDamageCoefficient, EntityStates.BrotherMonster.FistSlam.waveProjectileForce, Util.CheckRoll(self.characterBody.crit, self.characterBody.master));
            }
            waveCounter++;
        }

        /// <summary>
        /// Fires a full ring of sky leap wave projectiles from the muzzle, or from the feet, at
        /// 2.5× damage and 0.5 force, using FireProjectile rather than the variant without a damage
        /// type.
        /// </summary>
        private void FireFistShockwaveAuthority(EntityStates.BrotherMonster.FistSlam self)
        {

            int waveCount = EntityStates.BrotherMonster.ExitSkyLeap.waveProjectileCount;
            Transform modelTransform = self.FindModelChild(EntityStates.BrotherMonster.FistSlam.muzzleString);
            float angleInterval = 360f / waveCount;
            Vector3 forward = Vector3.ProjectOnPlane(self.characterDirection.forward, Vector3.up);
            Vector3 position2 = self.characterBody.footPosition;
            if (modelTransform)
            {
                position2 = modelTransform.position;
            }
            for (int i = 0; i < waveCount; i++)
            {
                Vector3 forward2 = Quaternion.AngleAxis(angleInterval * i, Vector3.up) * forward;
                ProjectileManager.instance.FireProjectile(
                    EntityStates.BrotherMonster.ExitSkyLeap.waveProjectilePrefab,
                    position2,
                    Util.QuaternionSafeLookRotation(forward2),
                    self.gameObject,
                    self.characterBody.damage * 2.5f,
                    0.5f,
                    Util.CheckRoll(self.characterBody.crit, self.characterBody.master));
            }

        }

        /// <summary>
        /// Never calls orig. The wisp attack only adds FireWaveBuff, which the next fist slam
        /// consumes.
        /// </summary>
        public void OnFireRingSkillEnter(Action<EntityStates.BrotherMonster.Weapon.LunarWispAttack> orig, EntityStates.BrotherMonster.Weapon.LunarWispAttack self)
        {
            self.characterBody.AddBuff(BuffDefs.FireWaveBuff);
        }

        /// <summary>
        /// Ends the state on its first update on the authority, so the skill is instant.
        /// </summary>
        public void OnFireRingSkillUpdate(Action<EntityStates.BrotherMonster.Weapon.LunarWispAttack> orig, EntityStates.BrotherMonster.Weapon.LunarWispAttack self)
        {
            if (self.isAuthority) self.outer.SetNextStateToMain();
        }

        /// <summary>
        /// Fires two rings 0.6 seconds apart. The second ring is offset by half the spacing, 3.6
        /// degrees, so together they cover 100 directions 3.6 degrees apart. Both rings share one
        /// random offset in [0, 7.2).
        /// </summary>
        public IEnumerator FirePillarWaves(EntityStates.BrotherMonster.FistSlam self)
        {
            float angleInterval = 360f / pillarRingCount;
            float randomOffset = UnityEngine.Random.Range(0f, angleInterval);
            FirePillarRingAuthority(self, 0, randomOffset);
            yield return new WaitForSeconds(0.6f);
            FirePillarRingAuthority(self, 1, randomOffset);
            yield break;
        }

        /// <summary>
        /// Reads the aim and foot position at the moment each ring fires, so the second ring
        /// centres on where the body stands 0.6 seconds later. Each pillar deals 14× damage with 70
        /// as the final argument.
        /// </summary>
        public void FirePillarRingAuthority(EntityStates.BrotherMonster.FistSlam self, int ringIndex, float randomOffset)
        {
            if (self.isAuthority)
            {
                float angleInterval = 360f / pillarRingCount;
                Vector3 forward = Vector3.ProjectOnPlane(self.inputBank.aimDirection, Vector3.up);
                Vector3 position2 = self.characterBody.footPosition;
                float angleOffset = randomOffset + ringIndex * (angleInterval / 2);
                for (int j = 0; j < pillarRingCount; j++)
                {
                    Vector3 forward3 = Quaternion.AngleAxis(angleInterval * j + angleOffset, Vector3.up) * forward;
                    ProjectileManager.instance.FireProjectileWithoutDamageType(
                        Projectiles.flamePillarMovingPrefab,
                        position2,
                        Util.QuaternionSafeLookRotation(forward3),
                        self.gameObject,
                        self.characterBody.damage * 14f,
                        0f,
                        Util.CheckRoll(self.characterBody.crit, self.characterBody.master),
                        DamageColorIndex.Default,
                        null,
                        70f);
                }
            }
        }

        /// <summary>
        /// Replaces the mortar storm enter. It resets the shot count, plays the animation and
        /// warning, finds the muzzle, sends a gravity orb to each living player, and reshuffles the
        /// shared offset order for this cast.
        /// </summary>
        public void OnMortarEnter(Action<EntityStates.BrotherMonster.Weapon.LunarExploderMortarStorm> orig, EntityStates.BrotherMonster.Weapon.LunarExploderMortarStorm self)
        {
            self.OrigOnEnter();
            self.projectilesFired = 0;
            self.initialRay = self.GetAimRay();
            self.PlayCrossfade("Gesture, Override", EntityStates.BrotherMonster.Weapon.LunarExploderMortarStorm.AnimationHash, EntityStates.BrotherMonster.Weapon.LunarExploderMortarStorm.PlaybackHash, self.animationLength, 0.1f);
            if (self.isAuthority)
            {
                Util.PlaySound(self.warningSound, self.outer.gameObject);
            }
            // Falls back to the core transform when there is no child locator.
            self.muzzleTransform = self.characterBody.coreTransform;
            ChildLocator childLocator = self.GetModelChildLocator();
            if (childLocator)
            {
                self.muzzleTransform = childLocator.FindChild(EntityStates.BrotherMonster.Weapon.LunarExploderMortarStorm.projectileMuzzle);
            }

            foreach (PlayerCharacterMasterController instance in PlayerCharacterMasterController.instances)
            {
                if (instance != null)
                {
                    CharacterBody body = instance.master.GetBody();
                    if (body != null && body.healthComponent && body.healthComponent.alive)
                    {
                        GravityManager manager = body.gameObject.GetComponent<GravityManager>();
                        if (manager == null)
                        {
                            manager = body.gameObject.AddComponent<GravityManager>();
                        }
                        manager.body = body;
                        manager.attackerBody = self.characterBody;

                        GravityOrb orb = new GravityOrb();
                        orb.origin = self.muzzleTransform.position;
                        orb.target = body.mainHurtBox;
                        orb.targetBody = body;
                        orb.attackerBody = self.characterBody;
                        OrbManager.instance.AddOrb(orb);
                    }
                }
            }

            Util.ShuffleArray(pizzaLocations);
        }
        
        /// <summary>
        /// Replaces the mortar update: a wave every 0.75 seconds, up to 3, then the state ends at
        /// 2.75 seconds. Subtracting rather than zeroing keeps the leftover time, so the waves land
        /// near 0.75, 1.5 and 2.25.
        /// </summary>
        public void OnMortarUpdate(Action<EntityStates.BrotherMonster.Weapon.LunarExploderMortarStorm> orig, EntityStates.BrotherMonster.Weapon.LunarExploderMortarStorm self)
        {
            self.fixedAge += self.GetDeltaTime();
            self.firingStopwatch += self.GetDeltaTime();
            if (self.firingStopwatch >= 0.75f && self.projectilesFired < 3)
            {
                self.firingStopwatch -= 0.75f;
                MortarFireWave(self);
            }
            if (self.fixedAge >= 2.75f && self.isAuthority)
            {
                self.outer.SetNextStateToMain();
                return;
            }
        }

        /// <summary>
        /// On the authority only, places one ult pattern wave near the chosen target and advances
        /// projectilesFired, which also selects the next offset in pizzaLocations.
        /// </summary>
        public void MortarFireWave(EntityStates.BrotherMonster.Weapon.LunarExploderMortarStorm self)
        {
            if (self.isAuthority)
            {
                CharacterBody target = null;
                if (self.characterBody.master.GetComponent<RoR2.CharacterAI.BaseAI>() != null && self.characterBody.master.GetComponent<RoR2.CharacterAI.BaseAI>().currentEnemy != null)
                {
                    target = self.characterBody.master.GetComponent<RoR2.CharacterAI.BaseAI>().currentEnemy.characterBody;
                }
                // Falls back to the first player's body when the master's AI has no enemy.
                if (target == null && PlayerCharacterMasterController.instances.Count > 0)
                {
                    target = PlayerCharacterMasterController.instances[0].master.GetBody();
                }
                if (target != null)
                {
                    float num = UnityEngine.Random.Range(-180f, 180f);
                    // The offset for this shot is added to the target's position, then snapped to
                    // the ground by a ray that starts 10 units above and reaches up to 150 down,
                    // ignoring triggers.
                    Vector3 position2 = pizzaLocations[self.projectilesFired];
                    self.projectilesFired++;
                    position2 += target.transform.position;

                    RaycastHit raycastHit = new RaycastHit();
                    Ray ray = new Ray(position2 + Vector3.up * 10f, Vector3.down);
                    float maxDistance = 150f;
                    if (Physics.Raycast(ray, out raycastHit, maxDistance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    {
                        position2 = raycastHit.point;
                    }

                    BrotherUltPattern pattern = EntityStates.BrotherMonster.UltChannelState.patternLeft;

                    // Left or right pattern by a coin flip. Its shared first entry is set to 6
                    // projectiles with a 60 degree offset, overwriting the values OnUltFireWave
                    // last wrote.
                    if (UnityEngine.Random.value <= 0.5f) pattern = EntityStates.BrotherMonster.UltChannelState.patternRight;
                    pattern.projectileData[0].projectileCount = 6;
                    pattern.projectileData[0].angleOffset = 60f;
                    BrotherUltUtils.EvaluatePattern(pattern, new BrotherUltUtils.BrotherUltContext
                    {
                        owner = self.outer.gameObject,
                        useOriginOverride = true,
                        originOverride = position2
                    });
                }
            }
        }

        /// <summary>
        /// Never calls orig, so no item is gifted. On the server, each living player instead gets a
        /// gravity orb from the caster's core with a minimum travel time of 1 second.
        /// </summary>
        public void OnGiftItem(Action<EntityStates.BrotherMonster.GiftItem> orig, EntityStates.BrotherMonster.GiftItem self)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            foreach (PlayerCharacterMasterController instance in PlayerCharacterMasterController.instances)
            {
                if (instance != null)
                {
                    CharacterBody body = instance.master.GetBody();
                    if (body != null && body.healthComponent && body.healthComponent.alive)
                    {
                        GravityManager manager = body.gameObject.GetComponent<GravityManager>();
                        if (manager == null)
                        {
                            manager = body.gameObject.AddComponent<GravityManager>();
                        }
                        manager.body = body;
                        manager.attackerBody = self.characterBody;

                        GravityOrb orb = new GravityOrb();
                        orb.origin = self.characterBody.corePosition;
                        orb.duration = 1f;
                        orb.target = body.mainHurtBox;
                        orb.targetBody = body;
                        orb.attackerBody = self.characterBody;
                        OrbManager.instance.AddOrb(orb);
                    }
                }
            }
        }

        /// <summary>
        /// Moves a projectile along its forward direction on the server, keeping it glued to the
        /// ground, and removes it after lifetime seconds or as soon as no ground is found below it.
        /// </summary>
        public class ProjectileShockwaveController : MonoBehaviour
        {
            /// <summary>
            /// Units per second; ConvertToShockwave sets 60, so the full 6 second life covers up to
            /// 360 units.
            /// </summary>
            public float velocity;
            public float distanceStopwatch;
            private float timer;
            public float lifetime = 6f;
            private ProjectileController projectileController;

            public GameObject projectileCloneUp;
            public GameObject projectileCloneDown;

            private void Awake()
            {
                projectileController = GetComponent<ProjectileController>();
            }

            private void FixedUpdate()
            {
                if (NetworkServer.active)
                {
                    // Steps forward by velocity × fixed dt.
                    Vector3 a = base.transform.forward * (this.velocity * Time.fixedDeltaTime);
                    base.transform.position += a;

                    // The ray starts 5 units above and is 30 long, so the wave follows ground from
                    // 5 above down to 25 below its current height. Anything lower, such as a ledge
                    // drop, destroys it.
                    Ray ray = new Ray(transform.position + Vector3.up*5f, Vector3.down);
                    float maxDistance = 30f;
                    RaycastHit raycastHit;
                    if (Physics.Raycast(ray, out raycastHit, maxDistance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    {
                        transform.position = raycastHit.point;
                    }

                    else
                    {
                        Destroy(gameObject);
                    }
                }

                if (NetworkServer.active)
                {
                    // The lifetime timer also runs only on the server.
                    timer += Time.fixedDeltaTime;
                    if (timer > lifetime)
                    {
                        Destroy(this.gameObject);
                    }
                }
            }

            private FireProjectileInfo CloneProjectile()
            {
                var component = gameObject.GetComponent<ProjectileDamage>();
                FireProjectileInfo fireProjectileInfo = new FireProjectileInfo
                {
                    force = component.force,
                    crit = component.crit,
                    damage = component.damage,
                    speedOverride = velocity,
                    owner = projectileController.owner,
                    damageTypeOverride = component.damageType,
                    damageColorIndex = component.damageColorIndex,
                    rotation = Util.QuaternionSafeLookRotation(base.transform.forward),
                    procChainMask = projectileController.procChainMask,
                    projectilePrefab = gameObject
                };
                return fireProjectileInfo;
            }
        }

        /// <summary>
        /// Moves a projectile outward on a spiral around its spawn point on the server: each step
        /// the angle grows by rotationSpeed × dt and the radius by velocity × dt. The ground snap
        /// and lifetime work as in ProjectileShockwaveController.
        /// </summary>
        public class ProjectileShockwaveRotationController : MonoBehaviour
        {
            public float velocity;
            public float currentRadius = 0f;
            public float rotationSpeed;
            public float currentAngle;

            private float timer;
            public float lifetime = 6f;

            private ProjectileController projectileController;

            private Vector3 orbitPoint;

            private void Awake()
            {
                projectileController = GetComponent<ProjectileController>();
                orbitPoint = transform.position;

                // Atan2(z, x) measures from +X toward +Z, the same convention GetPointOnCircle
                // uses, so the spiral starts out along the spawn forward direction.
                currentAngle = Mathf.Atan2(transform.forward.z, transform.forward.x) * Mathf.Rad2Deg;
            }

            /// <summary>
            /// Returns a point on a flat circle at the center's height, with X from the cosine and
            /// Z from the sine. Example: center at the origin, radius 2 and angle 90 give about (0,
            /// 0, 2).
            /// </summary>
            public Vector3 GetPointOnCircle(Vector3 center, float radius, float angle)
            {
                float angleRad = angle * Mathf.Deg2Rad;
                float x = center.x + radius * Mathf.Cos(angleRad);
                float z = center.z + radius * Mathf.Sin(angleRad);
                return new Vector3(x, center.y, z);
            }

            private void FixedUpdate()
            {
                if (NetworkServer.active)
                {
                    currentAngle += rotationSpeed * Time.fixedDeltaTime;
                    currentRadius += velocity * Time.fixedDeltaTime;
                    // Example: velocity 10 and rotationSpeed 90 put the projectile 10 units out
                    // after one second, a quarter turn from its start.
                    transform.position = GetPointOnCircle(orbitPoint, currentRadius, currentAngle);

                    Ray ray = new Ray(transform.position + Vector3.up * 5f, Vector3.down);
                    float maxDistance = 30f;
                    RaycastHit raycastHit;
                    if (Physics.Raycast(ray, out raycastHit, maxDistance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    {
                        transform.position = raycastHit.point;
                    }

                    else
                    {
                        Destroy(gameObject);
                    }
                }

                if (NetworkServer.active)
                {
                    timer += Time.fixedDeltaTime;
                    if (timer > lifetime)
                    {
                        Destroy(gameObject);
                    }
                }
            }
        }

        /// <summary>
        /// Sinks a blocking pillar once delay seconds have passed and deactivates it 4 seconds
        /// later. The sinking speed is 20 + 10 × (time since delay) per second, so the pillar
        /// covers about 20×4 + 10×4²/2 = 160 units in those 4 seconds.
        /// </summary>
        public class PillarManager : MonoBehaviour
        {
            public float stopwatch;
            public float delay;
            /// <summary>
            /// Stays inert until OnPhase4Enter sets this after assigning the delay.
            /// </summary>
            public bool active = false;

            public void FixedUpdate()
            {
                if (!active)
                {
                    return;
                }

                stopwatch += Time.fixedDeltaTime;
                if (stopwatch > (4f + delay))
                {
                    gameObject.SetActive(false);
                }

                else if (stopwatch > delay)
                {
                    Vector3 pos = transform.position;
                    pos.y -= (20f + ((stopwatch - delay) * 10f)) * Time.fixedDeltaTime;
                    transform.position = pos;
                }
            }
        }

        /// <summary>
        /// Plays the cleanse sound once and keeps the effect at the tracked body's feet; it stays
        /// in place if the body is gone.
        /// </summary>
        public class GravityCleanseEffectManager : MonoBehaviour
        {
            public CharacterBody body;

            public void Start()
            {
                Util.PlaySound("Play_env_meridian_geode_cleanse_debuff", gameObject);
            }

            public void FixedUpdate()
            {
                if (body == null) return;
                gameObject.transform.position = body.footPosition;
            }
        }

        /// <summary>
        /// Server-side resolver for the gravity debuff. While the body has the debuff, it times how
        /// long the body stays airborne and pulls it down after 4 seconds. On landing it removes
        /// the debuff, then either deals impact damage, if the body was airborne for 4 seconds or
        /// more, or shows a cleanse effect.
        /// </summary>
        public class GravityManager : MonoBehaviour
        {
            public CharacterBody body;
            public CharacterBody attackerBody;
            public float stopwatch;
            public void FixedUpdate()
            {
                if (!NetworkServer.active) return;
                if (!body) return;
                if (!body.HasBuff(BuffDefs.GravityDebuff)) return;
                
                // A body without a motor cannot be pulled or land, so the debuff is simply
                // removed.
                if (!body.characterMotor)
                {
                    body.RemoveBuff(BuffDefs.GravityDebuff);
                    stopwatch = 0f;
                }

                else
                {
                    // A stopwatch of exactly zero marks the first step of a new debuff, because
                    // every path that ends one resets it to 0.
                    if (stopwatch == 0f)
                    {
                        EffectData arrivalData = new EffectData {
                            origin = body.transform.position,
                            scale = 6f,
                        };
                        arrivalData.SetNetworkedObjectReference(body.gameObject);
                        EffectManager.SpawnEffect(Effects.gravityOrbArrivalEffect, arrivalData, true);
                    }
                    stopwatch += Time.fixedDeltaTime;

                    bool hit = body.characterMotor.isGrounded;
                    if (hit)
                    {
                        body.RemoveBuff(BuffDefs.GravityDebuff);
                        // Impact damage = (4 + (airtime − 4) × 8) × attacker damage. Example: 5
                        // seconds airborne gives 12×, and 4.5 seconds gives 8×. It needs a living
                        // body and a known attacker.
                        if (stopwatch >= 4f && attackerBody != null && body.healthComponent && body.healthComponent.alive)
                        {
                            float extraDamageCoefficient = stopwatch - 4f;
                            extraDamageCoefficient *= 8f;
                            Log.Message(extraDamageCoefficient);
                            DamageInfo damageInfo = new DamageInfo
                            {
                                damage = (4f + (extraDamageCoefficient)) * attackerBody.damage,
                                position = body.transform.position,
                                attacker = attackerBody.gameObject,
                                crit = false,
                                damageType = new DamageTypeCombo((DamageType)4194304, DamageTypeExtended.Generic, DamageSource.NoneSpecified),
                                damageColorIndex = (DamageColorIndex)16,
                                inflictor = attackerBody.gameObject,
                                procCoefficient = 0f,
                                procChainMask = default,
                            };
                            EffectData impactdata = new EffectData { 
                                origin = body.transform.position,
                            };
                            EffectManager.SpawnEffect(Effects.gravityImpactEffect, impactdata, true);
                            body.healthComponent.TakeDamage(damageInfo);
                        }

                        else if (body.modelLocator != null && body.modelLocator.modelTransform != null)
                        {
                            GameObject fx = UnityEngine.Object.Instantiate<GameObject>(Effects.gravityCleanseEffect, body.transform.position, Quaternion.identity);
                            fx.GetComponent<GravityCleanseEffectManager>().body = body;
                            NetworkServer.Spawn(fx);
                        }

                        stopwatch = 0f;
                    }

                    else
                    {
                        if (stopwatch >= 4f)
                        {
                            // After 4 seconds airborne, applies a downward force of 30000 × dt
                            // each step; at a 0.02 second step that is 600.
                            body.characterMotor.ApplyForce(Vector3.down * 30000 * Time.fixedDeltaTime);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Orb that carries the gravity debuff to a target. Begin makes sure the target has a
        /// GravityManager tied to the attacker and spawns the travel effect; OnArrival applies the
        /// debuff or shows the cleanse.
        /// </summary>
        public class GravityOrb : Orb
        {
            public CharacterBody targetBody;
            public CharacterBody attackerBody;
            private static GameObject orbEffect = Addressables.LoadAssetAsync<GameObject>(GameAssetPathsBetter.RoR2_Base_LunarSkillReplacements.LunarDetonatorOrbEffect_prefab).WaitForCompletion();

            public override void Begin()
            {
                // Without a target body, its object or an attacker, Begin returns before setting
                // up the manager or the effect.
                if (this.targetBody == null
                    || this.targetBody.gameObject == null
                    || this.attackerBody == null) return;

                GravityManager manager = this.targetBody.gameObject.GetComponent<GravityManager>();
                if (manager == null)
                {
                    manager = this.targetBody.gameObject.AddComponent<GravityManager>();
                }
                manager.body = this.targetBody;
                manager.attackerBody = this.attackerBody;


                // Travel time is at least 0.02 seconds per unit of distance: 100 units gives 2
                // seconds, unless the preset duration is longer.
                this.duration = Mathf.Max(0.02f * distanceToTarget, this.duration);
                EffectData effectData = new EffectData
                {
                    origin = this.origin,
                    genericFloat = this.duration
                };
                effectData.SetHurtBoxReference(this.target);
                EffectManager.SpawnEffect(Effects.gravityOrbEffect, effectData, true);
            }

            public override void OnArrival()
            {
                if (targetBody != null)
                {
                    // Only an airborne target gets the debuff. A grounded target, or one without a
                    // motor, gets the networked cleanse effect instead.
                    if (targetBody.characterMotor && !targetBody.characterMotor.isGrounded)
                    {

                        targetBody.AddBuff(BuffDefs.GravityDebuff);
                    }

                    else
                    {
                        GameObject fx = UnityEngine.Object.Instantiate<GameObject>(Effects.gravityCleanseEffect, targetBody.transform.position, Quaternion.identity);
                        
                        fx.GetComponent<GravityCleanseEffectManager>().body = targetBody;
                        NetworkServer.Spawn(fx);
                    }
                }

                else return;
            }
        }

        /// <summary>
        /// Screen effect installed by OnHandleScreen while the fog debuff is active. Each call
        /// recomputes distortion, desaturation and tint from the target's health and how recently
        /// it was hit, with the debug overrides winning when they are set.
        /// </summary>
        public class ScreenCrippleFog : ScreenDamageCalculator
        {
            private const float deathWeight = 0.5f;
            private const float hitTintDecayTime = 0.6f;
            private const float hitTintScale = 0.9f;
            private const float deSaturationBase = 0.7f;
            private const float tintBase = 0.2f;
            private const float tintMaximum = 0.6f;

            public override ScreenDamageData screenDamageData => _screenDamageData;
            /// <summary>
            /// Blue screen damage data; CalculateScreenDamage overwrites its three strength values
            /// on every call.
            /// </summary>
            private ScreenDamageData _screenDamageData = new ScreenDamageData(Color.blue, 0.1f, 0.3f, 0.6f, false);
            public bool combineAdditively => false;

            private float healthPercentage;
            private float totalStrength;
            private float hitTint;

            public override void CalculateScreenDamage(ScreenDamage screenDamage, HealthComponent targetHealthComponent)
            {
                totalStrength = deathWeight;
                hitTint = 0f;
                if (targetHealthComponent)
                {
                    healthPercentage = Mathf.Clamp(targetHealthComponent.health / targetHealthComponent.fullHealth, 0f, 1f);
                    // Hit tint fades linearly to zero over 0.6 seconds from the last hit and is
                    // scaled by 0.9: 0.9 just after a hit, 0.45 at 0.3 seconds.
                    hitTint = Mathf.Clamp01(1f - targetHealthComponent.timeSinceLastHit / hitTintDecayTime) * hitTintScale;
                    if (targetHealthComponent.health <= 0f)
                    {
                        totalStrength = 0f;
                    }
                }
                if (screenDamage.debugHealthPercentage != 0f)
                {
                    healthPercentage = screenDamage.debugHealthPercentage;
                }
                // Distortion = 0.5 × DistortionScale × (1 − health fraction) raised to
                // DistortionPower; it is zero at full health, and also zero once health reaches 0.
                float strength = totalStrength * screenDamage.DistortionScale * Mathf.Pow(1f - healthPercentage, screenDamage.DistortionPower);
                if (screenDamage.useDebugValues)
                {
                    strength = screenDamage.debugDistortionValue;
                }
                _screenDamageData.distortionStrength = strength;
                // Desaturation is fixed at 0.8 unless the debug value is in use.
                strength = 0.8f;
                if (screenDamage.useDebugValues)
                {
                    strength = screenDamage.debugDesatValue;
                }
                _screenDamageData.desaturationStrength = strength;
                strength = deathWeight;
                // Tint = 0.5 + (totalStrength × TintScale + 0.2) × ((1 − health
                // fraction)^TintPower + hitTint), capped at 0.8. At full health and with no recent
                // hit this comes to 0.5.
                strength += (totalStrength * screenDamage.TintScale + tintBase) * (Mathf.Pow(1f - healthPercentage, screenDamage.TintPower) + hitTint);
                strength = Mathf.Min(strength, 0.8f);
                if (screenDamage.useDebugValues)
                {
                    strength = screenDamage.debugTintValue;
                }
                _screenDamageData.tintStrength = strength;
                ScreenDamagePPRenderer.ExtendTemporaryProps();
            }

            public override void End()
            {
                ScreenDamagePPRenderer.ClearTemporaryProps(this);
            }
        }

        /// <summary>
        /// Replaces the phase 2 encounter's spawn list with one golem and two wisps at fixed
        /// points, resets the counter, and subscribes the member handler. Subscribing before orig
        /// means any member added while orig runs is already handled.
        /// </summary>
        private void OnPhase2Enter(Action<Phase2> orig, Phase2 self)
        {
            ChildLocator childLocator = self.GetComponent<ChildLocator>();
            ScriptedCombatEncounter encounterController = childLocator.FindChild(self.phaseControllerChildString).gameObject.GetComponent<ScriptedCombatEncounter>();
            
            // Each spawn point is a fresh instance of the empty prefab; only its transform is
            // used, as the explicit spawn position.
            GameObject golemSpawn = UnityEngine.Object.Instantiate<GameObject>(spawnPosPrefab, new Vector3(-88.5f, 491.9f, .8f), Quaternion.identity);
            ScriptedCombatEncounter.SpawnInfo golemInfo = new ScriptedCombatEncounter.SpawnInfo
            {
                spawnCard = golemSpawnCard,
                explicitSpawnPosition =
                golemSpawn.transform
            };

            GameObject wispSpawn = UnityEngine.Object.Instantiate<GameObject>(spawnPosPrefab, new Vector3(-128.3f, 527f, -31.8f), Quaternion.identity);
            ScriptedCombatEncounter.SpawnInfo wispInfo = new ScriptedCombatEncounter.SpawnInfo
            {
                spawnCard = wispSpawnCard,
                explicitSpawnPosition =
                wispSpawn.transform
            };

            GameObject wispSpawn2 = UnityEngine.Object.Instantiate<GameObject>(spawnPosPrefab, new Vector3(-51.7f, 530.3f, 38.3f), Quaternion.identity);
            ScriptedCombatEncounter.SpawnInfo wispInfo2 = new ScriptedCombatEncounter.SpawnInfo
            {
                spawnCard = wispSpawnCard,
                explicitSpawnPosition =
                wispSpawn2.transform
            };

            ScriptedCombatEncounter.SpawnInfo[] spawns = new ScriptedCombatEncounter.SpawnInfo[]
            {
                golemInfo,
                wispInfo,
                wispInfo2
            };

            encounterController.spawns = spawns;

            spawnCounter = 0;
            encounterController.combatSquad.onMemberAddedServer += OnPhase2MemberAdded;
            orig(self);
        }

        /// <summary>
        /// Finds the same encounter through the same child lookup and unsubscribes, so the handler
        /// stops acting on later members and a later phase 2 entry does not subscribe it twice.
        /// </summary>
        private void OnPhase2Exit(Action<Phase2> orig, Phase2 self)
        {
            ChildLocator childLocator = self.GetComponent<ChildLocator>();
            ScriptedCombatEncounter encounterController = childLocator.FindChild(self.phaseControllerChildString).gameObject.GetComponent<ScriptedCombatEncounter>();
            encounterController.combatSquad.onMemberAddedServer -= OnPhase2MemberAdded;
            orig(self);

        }
        /// <summary>
        /// The first three golem or wisp members are equipped; any member arriving after three have
        /// been counted is killed at once. A golem or wisp arriving that late is still counted and
        /// given items after the kill call, and any other master is killed as well.
        /// </summary>
        protected virtual void OnPhase2MemberAdded(CharacterMaster master)
        {
            if (spawnCounter >= 3)
            {
                if (master != null && master.GetBody() && master.GetBody().healthComponent)
                {
                    master.GetBody().healthComponent.Suicide();
                }
            }

            if (master.name.Contains("LunarGolem"))
            {
                spawnCounter++;
                if (master.inventory)
                {
                    // At karma 7 or above the golem gets 10 BoostAttackSpeed plus AdaptiveArmor,
                    // the pair that OnSkillRecharge checks, which together give its skills normal
                    // recharge speed.
                    if (KarmaManager.instance && KarmaManager.instance.GetEffectiveKarma() >= 7)
                    {
                        master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, 6);
                        master.inventory.GiveItemPermanent(DLC1Content.Items.MissileVoid, 1);
                        master.inventory.GiveItemPermanent(RoR2Content.Items.BoostAttackSpeed, 10);
                        master.inventory.GiveItemPermanent(RoR2Content.Items.BoostDamage, 15);
                        master.inventory.GiveItemPermanent(DLC4Content.Items.BoostCharacterScale, 40);
                        master.inventory.GiveItemPermanent(RoR2Content.Items.AdaptiveArmor, 1);
                    }

                    else
                    {
                        master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, 10);
                        master.inventory.GiveItemPermanent(RoR2Content.Items.BoostDamage, 15);
                        master.inventory.GiveItemPermanent(DLC4Content.Items.BoostCharacterScale, 35);
                    }
                    master.inventory.SetEquipmentIndex(RoR2Content.Equipment.AffixLunar.equipmentIndex);
                }
            }

            else if (master.name.Contains("LunarWisp"))
            {
                spawnCounter++;
                // Wisps are changed only at karma 7 or above: 170 BoostHp, 50 BoostDamage, slight
                // growth, and the bead elite equipment.
                if (master.inventory && KarmaManager.instance && KarmaManager.instance.GetEffectiveKarma() >= 7)
                {
                    master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, 170);
                    master.inventory.GiveItemPermanent(RoR2Content.Items.BoostDamage, 50);
                    master.inventory.GiveItemPermanent(DLC4Content.Items.BoostCharacterScale, 5);
                    master.inventory.SetEquipmentIndex(DLC2Content.Equipment.EliteBeadEquipment.equipmentIndex);
                }     
            }

            else
            {
                if (master != null && master.GetBody() && master.GetBody().healthComponent)
                {
                    master.GetBody().healthComponent.Suicide();
                }
            }
        }

        private void OnPhase3Spawned(Action<Phase3, GameObject> orig, Phase3 self, GameObject master)
        {
        }

        /// <summary>
        /// On the server, spawns the fog and registers the first safe zone with it, then runs the
        /// game's spell enter. The fog instance and controller are kept for OnPhase4Update and
        /// OnBossDeathEnter.
        /// </summary>
        public void OnSpellEnter(Action<EntityStates.BrotherMonster.SpellChannelState> orig, EntityStates.BrotherMonster.SpellChannelState self)
        {
            if (NetworkServer.active)
            {
                fogInstance = UnityEngine.Object.Instantiate<GameObject>(fogPrefab);
                fogDamageController = fogInstance.GetComponent<FogDamageController>();
                fogDamageController.AddSafeZone(safeZoneInstance.GetComponent<SphereZone>());
                NetworkServer.Spawn(fogInstance);
            }

            orig(self);
        }

        private void OnPhase4Enter(Action<Phase4> orig, Phase4 self)
        {
            // Resets the crystal wave rotation so every phase 4 starts at offset 0.
            waveCounter = 0;
            orig(self);
            // Both zones are created only once, on the server, at the arena centre, with their radius
            // set to 145 before spawning. Later phase 4 entries reuse them.
            if (NetworkServer.active && !safeZoneInstance)
            {
                safeZoneInstance = UnityEngine.Object.Instantiate<GameObject>(zonePrefab, self.childLocator.FindChild("CenterOfArena").position, self.childLocator.FindChild("CenterOfArena").rotation);
                safeZoneInstance.GetComponent<SphereZone>().radius = 145f;
                safeZoneInstance2 = UnityEngine.Object.Instantiate<GameObject>(zonePrefab2, self.childLocator.FindChild("CenterOfArena").position, self.childLocator.FindChild("CenterOfArena").rotation);
                safeZoneInstance2.GetComponent<SphereZone>().radius = 145f;
                NetworkServer.Spawn(safeZoneInstance);
                NetworkServer.Spawn(safeZoneInstance2);
            }

            // Every child of the blocking pillars object gets a PillarManager, staggered by 0.2
            // seconds per index; child 10 starts sinking at 2 seconds and disappears at 6.
            GameObject blockingObject = self.childLocator.FindChild("BlockingPillars").gameObject;
            if (blockingObject)
            {
                for (int i = 0; i < blockingObject.transform.childCount; i++)
                {
                    PillarManager manager = blockingObject.transform.GetChild(i).gameObject.AddComponent<PillarManager>();
                    manager.delay = i * .2f;
                    manager.active = true;
                }
            }
        }

        /// <summary>
        /// After the game's update, while the fog tracks at least one live body, every full second
        /// raises the fog's extra damage multiplier by one. When none is tracked, both the
        /// stopwatch and the multiplier go back to 0. Example: 3.5 seconds inside gives 3.
        /// </summary>
        private void OnPhase4Update(Action<Phase4> orig, Phase4 self)
        {
            orig(self);
            if (fogDamageController != null)
            {
                bool anyBodyInFog = false;
                List<KeyValuePair<CharacterBody, int>> list = new List<KeyValuePair<CharacterBody, int>>();
                foreach (KeyValuePair<CharacterBody, int> keyValuePair in fogDamageController.characterBodyToStacks)
                {
                    CharacterBody key = keyValuePair.Key;
                    if (key && key.transform && key.healthComponent)
                    {
                        anyBodyInFog = true;
                    }
                }
                if (anyBodyInFog)
                {
                    
                    p4Stopwatch += self.GetDeltaTime();
                    if (p4Stopwatch >= 1)
                    {
                        // Subtracting 1 keeps the leftover fraction, so ticks stay one second
                        // apart.
                        p4Stopwatch -= 1;

                        fogDamageController.UpdateExtraDamageMultiplier(fogDamageController.extraVoidFieldsDamageMultiplier + 1);
                    }
                }

                else
                {
                    p4Stopwatch = 0f;
                    fogDamageController.UpdateExtraDamageMultiplier(0);
                }
            }
        }

        /// <summary>
        /// After the game's boss death enter, destroys the fog and disables both zones' SphereZone
        /// components. The zone objects themselves remain.
        /// </summary>
        private void OnBossDeathEnter(Action<BossDeath> orig, BossDeath self)
        {
            orig(self);

            if (fogInstance)
            {
                UnityEngine.Object.Destroy(fogInstance);
                fogInstance = null;
            }
            if (safeZoneInstance)
            {
                safeZoneInstance.GetComponent<SphereZone>().enabled = false;
            }
            if (safeZoneInstance2)
            {
                safeZoneInstance2.GetComponent<SphereZone>().enabled = false;
            }
        }

        /// <summary>
        /// After the game adds a member, a Brother body gets the custom subtitle when effective
        /// karma is 8 or above.
        /// </summary>
        private void OnMithrixSpawn(Action<BrotherEncounterPhaseBaseState, CharacterMaster> orig, BrotherEncounterPhaseBaseState self, CharacterMaster master)
        {
            orig(self, master);

            CharacterBody body = master.GetBody();

            {
                if (body && BrotherKarmaUtils.IsBrother(body))
                {
                    if (KarmaManager.instance.GetEffectiveKarma() >= 8)
                    {
                        body.subtitleNameToken = "BRALERIA_MITHRIX_MAXKARMASUBTITLE";
                    }
                }
            }
        }

        /// <summary>
        /// ORs custom debuffs into three HasBuff checks in
        /// CharacterBody.UpdateAllTemporaryVisualEffects: the fog debuff into the Cripple and
        /// VoidFogStrong checks, and the gravity debuff into the TransferDebuffOnHit check. Each
        /// search continues from the previous match, so the three checks must appear in that order.
        /// </summary>
        public void IL_UpdateVisualEffect(ILContext il)
        {
            ILCursor c = new ILCursor(il);

            if (c.TryGotoNext(
                MoveType.After,
                x => x.MatchLdsfld(typeof(RoR2Content.Buffs), nameof(RoR2Content.Buffs.Cripple)),
                x => x.MatchCall<CharacterBody>("HasBuff")
                ))
            {
                // Loads the body, runs the delegate, and ORs its result with the game's HasBuff
                // result already on the stack, so either buff turns that effect on.
                c.Emit(OpCodes.Ldarg_0);
                c.EmitDelegate<Func<CharacterBody, bool>>(self =>
                {
                    return self.HasBuff(BuffDefs.CrippleFogDebuff);
                });
                c.Emit(OpCodes.Or);
            }
            else
            {
                Log.Error(il.Method.Name + " Hook 1 failed!");
            }

            if (c.TryGotoNext(
                MoveType.After,
                x => x.MatchLdsfld(typeof(RoR2Content.Buffs), nameof(RoR2Content.Buffs.VoidFogStrong)),
                x => x.MatchCall<CharacterBody>("HasBuff")
                ))
            {
                c.Emit(OpCodes.Ldarg_0);
                c.EmitDelegate<Func<CharacterBody, bool>>(self =>
                {
                    return self.HasBuff(BuffDefs.CrippleFogDebuff);
                });
                c.Emit(OpCodes.Or);
            }

            else
            {
                Log.Error(il.Method.Name + " Hook 2 failed!");
            }

            if (c.TryGotoNext(
                MoveType.After,
                x => x.MatchLdsfld(typeof(DLC3Content.Buffs), nameof(DLC3Content.Buffs.TransferDebuffOnHit)),
                x => x.MatchCall<CharacterBody>("HasBuff")
                ))
            {
                c.Emit(OpCodes.Ldarg_0);
                c.EmitDelegate<Func<CharacterBody, bool>>(self =>
                {
                    return self.HasBuff(BuffDefs.GravityDebuff);
                });
                c.Emit(OpCodes.Or);
            }
            else
            {
                Log.Error(il.Method.Name + " Hook 3 failed!");
            }
        }

        /// <summary>
        /// While the fog debuff is active, installs a ScreenCrippleFog once and skips the game's
        /// handler. Otherwise it removes only a ScreenCrippleFog, leaving any other calculator in
        /// place, and lets the game's handler run.
        /// </summary>
        private void OnHandleScreen(Action<CharacterBody> orig, CharacterBody self)
        {
            if (self.HasBuff(BuffDefs.CrippleFogDebuff))
            {
                if (!(self.healthComponent.screenDamageCalculator is ScreenCrippleFog))
                {
                    var calc = new ScreenCrippleFog();
                    self.healthComponent.screenDamageCalculator = calc;
                }
            }
            else
            {
                if (self.healthComponent.screenDamageCalculator != null && (self.healthComponent.screenDamageCalculator is ScreenCrippleFog))
                {
                    self.healthComponent.screenDamageCalculator = null;
                }
                orig(self);
            }
        }

        /// <summary>
        /// Bodies carrying the gravity debuff take no fall damage; GravityManager's impact damage
        /// applies instead when they land.
        /// </summary>
        private bool OnCheckFallDamage(Func<GlobalEventManager, CharacterBody, bool> orig, GlobalEventManager self, CharacterBody body)
        {
            if (body.HasBuff(BuffDefs.GravityDebuff)) return true;
            return orig(self, body);
        }

        /// <summary>
        /// Never calls orig, so BrotherSuperArmorController reacts to no damage report.
        /// </summary>
        private void RemoveArmor(Action<BrotherSuperArmorController, DamageReport> orig, BrotherSuperArmorController self, DamageReport dmgReport)
        {
        }

        /// <summary>
        /// Never calls orig, so no grav zone is fired. At or above the grav zone karma threshold,
        /// each living airborne player instead gets a gravity orb that lasts at least the hold sky
        /// leap duration.
        /// </summary>
        private void RemoveGravZone(Action<EntityStates.BrotherMonster.EnterSkyLeap> orig, EntityStates.BrotherMonster.EnterSkyLeap self)
        {
            if (KarmaManager.instance.GetEffectiveKarma() >= EntityStates.BrotherMonster.EnterSkyLeap.requiredKarmaForGravZone)
            {
                foreach (PlayerCharacterMasterController instance in PlayerCharacterMasterController.instances)
                {
                    if (instance != null)
                    {
                        CharacterBody body = instance.master.GetBody();
                        if (body != null && body.healthComponent && body.healthComponent.alive && body.characterMotor && !body.characterMotor.isGrounded)
                        {
                            GravityManager manager = body.gameObject.GetComponent<GravityManager>();
                            if (manager == null)
                            {
                                manager = body.gameObject.AddComponent<GravityManager>();
                            }
                            manager.body = body;
                            manager.attackerBody = self.characterBody;
                            GravityOrb orb = new GravityOrb();
                            orb.origin = self.transform.position;
                            orb.target = body.mainHurtBox;
                            orb.duration = EntityStates.BrotherMonster.HoldSkyLeap.duration;
                            orb.targetBody = body;
                            orb.attackerBody = self.characterBody;
                            OrbManager.instance.AddOrb(orb);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Never calls orig, so ExitSkyLeap fires no meteor storm.
        /// </summary>
        private void RemoveMeteors(Action<EntityStates.BrotherMonster.ExitSkyLeap> orig, EntityStates.BrotherMonster.ExitSkyLeap self)
        {
        }
    }
}
