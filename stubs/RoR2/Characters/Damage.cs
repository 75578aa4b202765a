// Stand-in for the game's (RoR2) damage types: damage info and report, damage type flags and combos, colors, proc chains.
using System;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Only four flags exist here, while the game's DamageType has many more, so these bit values
    /// are this stub's own.
    /// </summary>
    [Flags]
    public enum DamageType : uint { Generic = 0, NonLethal = 1, BypassArmor = 2, IgniteOnHit = 4 }

    public enum DamageTypeExtended : ulong { Generic = 0 }

    public enum DamageSource { NoneSpecified = 0, Primary = 1 }

    public enum DamageColorIndex : byte { Default = 0 }

    public partial struct ProcChainMask { }

    public partial struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageTypeExtended = damageTypeExtended;
            this.damageSource = damageSource;
        }

        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo(damageType, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
    }

    public partial class DamageInfo
    {
        public float damage;
        public Vector3 position;
        public Vector3 force;
        public DamageColorIndex damageColorIndex;
        public bool crit;
        public GameObject attacker;
        public GameObject inflictor;
        public DamageTypeCombo damageType;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
    }

    public partial class DamageReport
    {
        public DamageInfo damageInfo;
        public CharacterBody victimBody;
        public CharacterBody attackerBody;
        public float damageDealt;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            victimBody = victim ? victim.body : null;
            attackerBody = damageInfo?.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            this.damageDealt = damageDealt;
        }
    }
}
