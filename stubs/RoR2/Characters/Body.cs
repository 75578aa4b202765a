// Stand-in for the game's (RoR2) character body, master and health: stats, buffs, damage, death, masters and players.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public partial class CharacterBody : MonoBehaviour
    {
        public enum BrotherForm { None, Brother, Hurt, Phantom }
        public BrotherForm brotherForm;
        public CharacterBody phantomOwnerBody;

        public float baseMaxHealth, levelMaxHealth, baseMoveSpeed, baseDamage, levelDamage, baseArmor, baseCrit, baseAttackSpeed = 1f;
        public float level = 1f;
        public float maxHealth, moveSpeed, armor, damage, crit, attackSpeed;
        // Brother-only stats from karma: a cooldown scale and a count of extra stocks.
        public float brotherCooldownScale = 1f;
        public int brotherExtraStocks;
        public bool crippleEffectActive, voidFogEffectActive, transferDebuffEffectActive;
        public bool ignoreFallDamage;
        public float spreadBloomAngle;

        public CharacterMaster master;
        public HealthComponent healthComponent;
        public CharacterMotor characterMotor;
        public InputBankTest inputBank;
        public SkillLocator skillLocator;
        public TeamComponent teamComponent;
        public ModelLocator modelLocator;
        public HurtBox mainHurtBox;
        public Transform coreTransform;
        public string subtitleNameToken;

        private readonly Dictionary<BuffDef, int> buffCounts = new Dictionary<BuffDef, int>();
        private readonly List<KeyValuePair<BuffDef, float>> timedBuffs = new List<KeyValuePair<BuffDef, float>>();

        public Inventory inventory => master ? master.inventory : null;
        public Vector3 footPosition => transform.position;
        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;

        private void Start() => RecalculateStats();

        private void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var timed = timedBuffs[i];
                timedBuffs[i] = new KeyValuePair<BuffDef, float>(timed.Key, timed.Value - Time.fixedDeltaTime);
                if (timed.Value - Time.fixedDeltaTime > 0f) continue;
                timedBuffs.RemoveAt(i);
                RemoveBuff(timed.Key);
            }
        }

        public int GetBuffCount(BuffDef buffDef) => buffDef != null && buffCounts.TryGetValue(buffDef, out int count) ? count : 0;

        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        public void AddBuff(BuffDef buffDef) => SetBuffCount(buffDef, buffDef.canStack ? GetBuffCount(buffDef) + 1 : 1);

        public void RemoveBuff(BuffDef buffDef) => SetBuffCount(buffDef, Mathf.Max(GetBuffCount(buffDef) - 1, 0));

        // A buff that cannot stack keeps one timer, refreshed to the longer duration.
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef.canStack)
            {
                int i = timedBuffs.FindIndex(t => t.Key == buffDef);
                if (i >= 0)
                {
                    timedBuffs[i] = new KeyValuePair<BuffDef, float>(buffDef, Mathf.Max(timedBuffs[i].Value, duration));
                    return;
                }
            }
            timedBuffs.Add(new KeyValuePair<BuffDef, float>(buffDef, duration));
            AddBuff(buffDef);
        }

        private void SetBuffCount(BuffDef buffDef, int count)
        {
            if (GetBuffCount(buffDef) == count) return;
            buffCounts[buffDef] = count;
            RecalculateStats();
            UpdateAllTemporaryVisualEffects();
            HandleDisableAllSkillsDebuff();
        }

        public bool RollCrit() => Util.CheckRoll(crit, master);

        public void AddSpreadBloom(float value) => spreadBloomAngle += value;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            int karma = KarmaManager.instance ? KarmaManager.instance.GetEffectiveKarma() : 0;
            var inv = inventory;
            int hpStacks = inv ? inv.GetItemCountEffective(RoR2Content.Items.BoostHp) : 0;
            int damageStacks = inv ? inv.GetItemCountEffective(RoR2Content.Items.BoostDamage) : 0;
            int attackSpeedStacks = inv ? inv.GetItemCountEffective(RoR2Content.Items.BoostAttackSpeed) : 0;
            float oldMaxHealth = maxHealth;
            maxHealth = (baseMaxHealth + levelMaxHealth * (level - 1f)) * (1f + 0.1f * hpStacks);
            // Health follows a rise of max health and is capped by a fall; a new body starts full.
            if (healthComponent && healthComponent.alive) healthComponent.health = Mathf.Min(healthComponent.health + Mathf.Max(maxHealth - oldMaxHealth, 0f), maxHealth);
            else if (healthComponent && oldMaxHealth == 0f) healthComponent.health = maxHealth;
            damage = (baseDamage + levelDamage * (level - 1f)) * (1f + 0.1f * damageStacks);
            attackSpeed = baseAttackSpeed * (1f + 0.1f * attackSpeedStacks);
            moveSpeed = baseMoveSpeed;
            armor = baseArmor;
            crit = baseCrit;
            if (HasBuff(RoR2Content.Buffs.Cripple))
            {
                moveSpeed *= 0.5f;
                armor -= 20f;
            }
            if (HasBuff(RoR2Content.Buffs.ArmorBoost)) armor += 200f;
            brotherCooldownScale = 1f;
            if (BrotherKarmaUtils.IsBrother(this) && karma >= 6) brotherCooldownScale = 0.5f;
            var args = R2API.RecalculateStatsAPI.Collect(this);
            moveSpeed *= args.moveSpeedTotalMult;
            armor += args.armorAdd;
            damage *= args.damageTotalMult;
            brotherExtraStocks = 0;
            if (BrotherKarmaUtils.IsBrother(this)) brotherExtraStocks = 2;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateAllTemporaryVisualEffects()
        {
            UpdateSingleTemporaryVisualEffect(ref crippleEffectActive, HasBuff(RoR2Content.Buffs.Cripple));
            UpdateSingleTemporaryVisualEffect(ref voidFogEffectActive, HasBuff(RoR2Content.Buffs.VoidFogStrong));
            UpdateSingleTemporaryVisualEffect(ref transferDebuffEffectActive, HasBuff(DLC3Content.Buffs.TransferDebuffOnHit));
        }

        /// <summary>
        /// This stub only records the flag, while the game creates or destroys a temporary visual
        /// effect object on the body.
        /// </summary>
        private void UpdateSingleTemporaryVisualEffect(ref bool effectActive, bool active) => effectActive = active;

        // The game's disable-all-skills debuff is not part of the stand-in, so no calculator is installed here.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleDisableAllSkillsDebuff()
        {
        }
    }

    public partial class HealthComponent : MonoBehaviour
    {
        public CharacterBody body;
        public float health, shield, fullShield;
        public float adaptiveArmorValue;
        public float timeSinceLastHit = float.PositiveInfinity;
        public GameObject lastHitAttacker;
        private RoR2.UI.ScreenDamageCalculator calculator;

        public float fullHealth => body ? body.maxHealth : 0f;
        public float combinedHealth => health + shield;
        public float fullCombinedHealth => fullHealth + fullShield;
        public bool alive => health > 0f;

        // A replaced calculator is ended.
        public RoR2.UI.ScreenDamageCalculator screenDamageCalculator
        {
            get => calculator;
            set
            {
                if (calculator != null && calculator != value) calculator.End();
                calculator = value;
            }
        }

        // The dead are removed on the next step: the body, and its master unless a player's.
        private void FixedUpdate()
        {
            timeSinceLastHit += Time.fixedDeltaTime;
            if (alive) return;
            if (body && body.master && !body.master.GetComponent<PlayerCharacterMasterController>()) Destroy(body.master.gameObject);
            Destroy(gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null || !alive) return;
            TakeDamageProcess(damageInfo);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamageProcess(DamageInfo damageInfo)
        {
            // This stub ignores damageInfo.crit and raises no damage report or global damage
            // events, while the game raises the damage of a crit and notifies the global event
            // handlers.
            float damage = damageInfo.damage;
            bool adaptive = body && body.inventory && body.inventory.GetItemCountEffective(RoR2Content.Items.AdaptiveArmor) > 0;
            if ((damageInfo.damageType.damageType & DamageType.BypassArmor) == 0 && body)
            {
                float armor = body.armor + (adaptive ? adaptiveArmorValue : 0f);
                damage *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }
            if (adaptive)
            {
                // Each hit adds armor for the share of full health it took, up to the cap.
                float armorGain = damage / fullCombinedHealth * 100f * 30f;
                // Nothing in this stub lowers adaptiveArmorValue again, while the game decays it
                // over time.
                adaptiveArmorValue = Mathf.Min(adaptiveArmorValue + armorGain, 400f);
            }
            float damageDealt = damage;
            float absorbed = Mathf.Min(shield, damageDealt);
            shield -= absorbed;
            damageDealt -= absorbed;
            health -= damageDealt;
            if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0) health = Mathf.Max(health, 1f);
            timeSinceLastHit = 0f;
            lastHitAttacker = damageInfo.attacker;
        }

        public void Suicide(GameObject killerOverride = null)
        {
            // The game kills by sending a damage hit through TakeDamage, but this stub sets health
            // and shield to zero directly, so no hit is processed and timeSinceLastHit is left
            // unchanged.
            if (!alive) return;
            lastHitAttacker = killerOverride;
            health = 0f;
            shield = 0f;
        }
    }

    public enum DeployableSlot { BrotherSpire = 44 }

    public partial class CharacterMaster : MonoBehaviour
    {
        private static readonly List<CharacterMaster> instancesList = new List<CharacterMaster>();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = instancesList.AsReadOnly();

        public Inventory inventory;
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        private CharacterBody body;
        private readonly Dictionary<DeployableSlot, int> deployables = new Dictionary<DeployableSlot, int>();

        private void Awake() => instancesList.Add(this);
        private void OnDestroy() => instancesList.Remove(this);

        public CharacterBody GetBody() => body;

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            body = Instantiate(bodyPrefab, position, rotation).GetComponent<CharacterBody>();
            body.master = this;
            if (body.teamComponent) body.teamComponent.teamIndex = teamIndex;
            body.RecalculateStats();
            return body;
        }

        public void AddDeployable(DeployableSlot slot) => deployables[slot] = GetDeployableCount(slot) + 1;
        public int GetDeployableCount(DeployableSlot slot) => deployables.TryGetValue(slot, out int count) ? count : 0;
        public int GetDeployableSameSlotLimit(DeployableSlot slot) => slot == DeployableSlot.BrotherSpire ? 5 : 0;
    }

    public partial class PlayerCharacterMasterController : MonoBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> instancesList = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = instancesList.AsReadOnly();

        public CharacterMaster master;

        private void Awake() => instancesList.Add(this);
        private void OnDestroy() => instancesList.Remove(this);
    }
}
