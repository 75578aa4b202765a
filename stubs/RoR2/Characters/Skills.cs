// Stand-in for the game's (RoR2) skills: skill defs, a body's skill slots and their stock and recharge.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.Skills
{
    public partial class SkillDef : ScriptableObject
    {
        public string skillName;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public bool fullRestockOnAssign = true;
    }
}

namespace RoR2
{
    public partial class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
    }

    public partial class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Default, Loadout, Upgrade, Replacement, Contextual, Network }

        public CharacterBody characterBody;
        public Skills.SkillDef skillDef;
        public int stock, maxStock;
        public float rechargeStopwatch;

        private void Awake()
        {
            AssignSkill();
            stock = maxStock;
        }

        private void FixedUpdate() => RunRecharge(Time.fixedDeltaTime, true);

        private void AssignSkill()
        {
            if (!skillDef) return;
            maxStock = skillDef.baseMaxStock;
            if (skillDef.fullRestockOnAssign) stock = maxStock;
        }

        // While below its max stock the skill recharges; each full interval restocks rechargeStock.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RunRecharge(float dt, bool continuous)
        {
            // This stub uses baseRechargeInterval alone and ignores continuous, while the game
            // times recharge by the skill's cooldown-scaled final interval.
            if (!skillDef || stock >= maxStock) return;
            rechargeStopwatch += dt;
            if (rechargeStopwatch < skillDef.baseRechargeInterval) return;
            rechargeStopwatch -= skillDef.baseRechargeInterval;
            stock = Mathf.Min(stock + skillDef.rechargeStock, maxStock);
        }

        // The override becomes the active skill def.
        public void SetSkillOverride(object source, Skills.SkillDef skillDef, SkillOverridePriority priority)
        {
            // This stub ignores source and priority, while the game keeps stacked overrides and
            // picks the one with the highest priority.
            this.skillDef = skillDef;
            AssignSkill();
        }

        public void AddOneStock() => stock++;
    }
}
