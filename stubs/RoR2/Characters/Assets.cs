// Stand-in for the game's (RoR2) character assets (the brother's bodies, masters and skills, lunar monsters, a player) and the host's part in making them.
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using P = RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Brother;
using K = RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Brother_Karma;

namespace RoR2
{
    public static partial class GameAssets
    {
        static void RegisterCharacterAssets()
        {
            Skill(P.SprintBash_asset, "SprintBash", 10f, 1, false);
            Skill(P.ItemGift_asset, "ItemGift", 20f, 1, false);
            Skill(P.FistSlam_asset, "FistSlam", 6f, 1, false);
            Skill(P.FireLunarShardsHurt_asset, "FireLunarShardsHurt", 6f, 3, true);
            Skill(K.LunarExploderMortarStorm_asset, "LunarExploderMortarStorm", 15f, 1, false);
            Skill(K.LunarWispAttack_asset, "LunarWispAttack", 30f, 1, false);

            // Each address gets a factory here that builds the asset in code, whereas the game's
            // Addressables loads these assets from content catalogs.
            Addressables.Register(P.BrotherBody_prefab, () =>
            {
                var body = Body("BrotherBody", 1000f, 15f, 16f, NewSkill("FireLunarShards", 3f), NewSkill("WeaponSlam", 5f), Load<SkillDef>(P.SprintBash_asset), NewSkill("SkyLeap", 30f));
                body.brotherForm = CharacterBody.BrotherForm.Brother;
                body.subtitleNameToken = "BROTHER_BODY_SUBTITLE";
                body.gameObject.AddComponent<BrotherSuperArmorController>();
                return body.gameObject;
            });
            Addressables.Register(P.BrotherHurtBody_prefab, () =>
            {
                var body = Body("BrotherHurtBody", 1000f, 5f, 16f, Load<SkillDef>(P.FireLunarShardsHurt_asset), Load<SkillDef>(P.FistSlam_asset), Load<SkillDef>(P.ItemGift_asset), Load<SkillDef>(K.LunarExploderMortarStorm_asset));
                body.brotherForm = CharacterBody.BrotherForm.Hurt;
                body.subtitleNameToken = "BROTHER_BODY_SUBTITLE";
                return body.gameObject;
            });
            Addressables.Register(P.BrotherMaster_prefab, () =>
            {
                var go = Master("BrotherMaster", P.BrotherBody_prefab, TeamIndex.Monster);
                Driver(go, "Leap to Center", 0.7f, float.PositiveInfinity);
                Driver(go, "CastUlt", 0.5f, float.PositiveInfinity);
                Driver(go, "SprintBash", float.PositiveInfinity, 40f);
                Driver(go, "WeaponSlam", float.PositiveInfinity, 15f);
                return go;
            });
            Addressables.Register(P.BrotherHurtMaster_prefab, () =>
            {
                var go = Master("BrotherHurtMaster", P.BrotherHurtBody_prefab, TeamIndex.Monster);
                Driver(go, "SlamGround", 0.5f, 20f);
                Driver(go, "HealBeam", 0.4f, float.PositiveInfinity);
                Driver(go, "MortarStorm", 0.4f, float.PositiveInfinity);
                Driver(go, "LaserStorm", 0.4f, float.PositiveInfinity);
                Driver(go, "FireShards", float.PositiveInfinity, 100f);
                return go;
            });
            Addressables.Register(P.BrotherThroneMaster_prefab, () =>
            {
                var go = Master("BrotherThroneMaster", P.BrotherBody_prefab, TeamIndex.Monster);
                Driver(go, "WaitOnThrone", float.PositiveInfinity, float.PositiveInfinity);
                return go;
            });
            Character("LunarGolem", StandInHost.LunarGolemMaster, TeamIndex.Monster, 1000f, 7f, 15f, 5f);
            Character("LunarWisp", StandInHost.LunarWispMaster, TeamIndex.Monster, 1000f, 10f, 15f, 2f);
            Character("LunarExploder", StandInHost.LunarExploderMaster, TeamIndex.Monster, 500f, 8f, 12f, 4f);
            Character("Player", StandInHost.PlayerMaster, TeamIndex.Player, 110f, 7f, 12f, 1f);
        }

        private static T Load<T>(string address) => Addressables.LoadAssetAsync<T>(address).WaitForCompletion();

        private static SkillDef NewSkill(string name, float rechargeInterval)
        {
            var skill = ScriptableObject.CreateInstance<SkillDef>();
            skill.name = skill.skillName = name;
            skill.baseRechargeInterval = rechargeInterval;
            return skill;
        }

        private static void Skill(string address, string name, float rechargeInterval, int maxStock, bool fullRestockOnAssign)
        {
            Addressables.Register(address, () =>
            {
                var skill = NewSkill(name, rechargeInterval);
                skill.baseMaxStock = skill.rechargeStock = maxStock;
                skill.fullRestockOnAssign = fullRestockOnAssign;
                return skill;
            });
        }

        // A master "<name>Master" and its body "<name>Body" at the same folder; players get a player controller.
        private static void Character(string name, string masterAddress, TeamIndex team, float health, float moveSpeed, float damage, float rechargeInterval)
        {
            string bodyAddress = masterAddress.Replace("Master.prefab", "Body.prefab");
            Addressables.Register(bodyAddress, () => Body(name + "Body", health, moveSpeed, damage, NewSkill(name + "Primary", rechargeInterval)).gameObject);
            Addressables.Register(masterAddress, () =>
            {
                var go = Master(name + "Master", bodyAddress, team);
                if (team == TeamIndex.Player) go.AddComponent<PlayerCharacterMasterController>().master = go.GetComponent<CharacterMaster>();
                return go;
            });
        }

        private static GameObject Master(string name, string bodyAddress, TeamIndex team)
        {
            var go = Simulation.CreatePrefab(name);
            var master = go.AddComponent<CharacterMaster>();
            master.inventory = go.AddComponent<Inventory>();
            master.bodyPrefab = Load<GameObject>(bodyAddress);
            master.teamIndex = team;
            if (team != TeamIndex.Player) go.AddComponent<BaseAI>();
            return go;
        }

        private static void Driver(GameObject master, string name, float maxUserHealthFraction, float maxDistance)
        {
            var driver = master.AddComponent<AISkillDriver>();
            driver.customName = name;
            driver.maxUserHealthFraction = maxUserHealthFraction;
            driver.maxDistance = maxDistance;
        }

        private static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            var child = Simulation.CreatePrefab(name).transform;
            child.SetParent(parent, false);
            child.localPosition = localPosition;
            return child;
        }

        // A body with health, motor, direction, aim, team, hurt box, freeze handling, a model (animator, aim animator, muzzles),
        // skills in the order primary, secondary, utility, special, and the "Body" and "Weapon" state machines.
        private static CharacterBody Body(string name, float health, float moveSpeed, float damage, params SkillDef[] skills)
        {
            var go = Simulation.CreatePrefab(name);
            var body = go.AddComponent<CharacterBody>();
            body.baseMaxHealth = health;
            body.levelMaxHealth = health * 0.3f;
            body.baseMoveSpeed = moveSpeed;
            body.baseDamage = damage;
            body.levelDamage = damage * 0.2f;
            body.healthComponent = go.AddComponent<HealthComponent>();
            body.healthComponent.body = body;
            body.characterMotor = go.AddComponent<CharacterMotor>();
            go.AddComponent<CharacterDirection>();
            body.inputBank = go.AddComponent<InputBankTest>();
            body.teamComponent = go.AddComponent<TeamComponent>();
            body.mainHurtBox = go.AddComponent<HurtBox>();
            body.mainHurtBox.healthComponent = body.healthComponent;
            go.AddComponent<SetStateOnHurt>();
            body.modelLocator = go.AddComponent<ModelLocator>();
            var model = body.modelLocator.modelTransform = Child(go.transform, "mdl" + name, Vector3.zero);
            model.gameObject.AddComponent<Animator>();
            model.gameObject.AddComponent<AimAnimator>();
            var childLocator = model.gameObject.AddComponent<ChildLocator>();
            childLocator.names = new[] { "MuzzleLeft", "MuzzleRight", "MuzzleCenter", "MuzzleWeapon", "Hammer" };
            childLocator.transforms = new[]
            {
                Child(model, "MuzzleLeft", new Vector3(-1f, 2f, 1f)), Child(model, "MuzzleRight", new Vector3(1f, 2f, 1f)),
                Child(model, "MuzzleCenter", new Vector3(0f, 2f, 1f)), Child(model, "MuzzleWeapon", new Vector3(1f, 1f, 2f)),
                Child(model, "Hammer", new Vector3(0f, 0f, 3f)),
            };
            var slots = new GenericSkill[4];
            for (int i = 0; i < skills.Length; i++)
            {
                slots[i] = go.AddComponent<GenericSkill>();
                slots[i].characterBody = body;
                slots[i].skillDef = skills[i];
            }
            body.skillLocator = go.AddComponent<SkillLocator>();
            body.skillLocator.primary = slots[0];
            body.skillLocator.secondary = slots[1];
            body.skillLocator.utility = slots[2];
            body.skillLocator.special = slots[3];
            go.AddComponent<EntityStates.EntityStateMachine>().customName = "Body";
            go.AddComponent<EntityStates.EntityStateMachine>().customName = "Weapon";
            return body;
        }
    }

    // The host's part: the game's managers, the brother, players and other characters, karma, phase, and a clean scene for tests.
    public static partial class StandInHost
    {
        public const string PlayerMaster = "RoR2/Base/Player/PlayerMaster.prefab";
        public const string LunarGolemMaster = "RoR2/Base/LunarGolem/LunarGolemMaster.prefab";
        public const string LunarWispMaster = "RoR2/Base/LunarWisp/LunarWispMaster.prefab";
        public const string LunarExploderMaster = "RoR2/Base/LunarExploder/LunarExploderMaster.prefab";
        private static GameObject managers;

        public static CharacterBody SpawnBrother(bool hurt = false, Vector3 position = default) => SpawnCharacter(hurt ? P.BrotherHurtMaster_prefab : P.BrotherMaster_prefab, position);

        public static CharacterBody AddPlayer(Vector3 position, bool grounded = true)
        {
            var body = SpawnCharacter(PlayerMaster, position);
            body.characterMotor.isGrounded = grounded;
            return body;
        }

        // A live master from the prefab at the address, with its body spawned at the position.
        public static CharacterBody SpawnCharacter(string masterAddress, Vector3 position)
        {
            Manager<KarmaManager>();
            Manager<GlobalEventManager>();
            var prefab = Addressables.LoadAssetAsync<GameObject>(masterAddress).WaitForCompletion();
            return Object.Instantiate(prefab).GetComponent<CharacterMaster>().SpawnBody(position, Quaternion.identity);
        }

        public static void SetKarma(int karma) => Manager<KarmaManager>().karma = karma;

        public static void SetPhase(int phase) => Manager<PhaseCounter>().phase = phase;

        public static void Reset()
        {
            Simulation.Reset();
            managers = null;
            KarmaManager.instance = null;
            PhaseCounter.instance = null;
            GlobalEventManager.instance = null;
        }

        private static T Manager<T>() where T : Component
        {
            if (!managers) managers = new GameObject("GameManagers");
            var component = managers.GetComponent<T>();
            return component ? component : managers.AddComponent<T>();
        }
    }
}
