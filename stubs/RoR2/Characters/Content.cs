// Stand-in for the game's (RoR2) items, equipment, buffs and inventory, with the content defs the plugin names.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public partial class ItemDef : ScriptableObject { }

    /// <summary>
    /// Here a change recalculates the master's body at once, whereas the game's Inventory raises
    /// its inventory-changed event and the body only marks its stats dirty for a later
    /// recalculation.
    /// </summary>
    public enum EquipmentIndex { None = -1 }

    public partial class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex;
    }

    public partial class EliteDef : ScriptableObject { }

    public partial class BuffDef : ScriptableObject
    {
        public enum Flags { None = 0 }
        public enum StackingDisplayMethod { Standard, Percentage }

        public Color buffColor;
        public bool canStack, isDebuff, isCooldown, isHidden, ignoreGrowthNectar, isDOT;
        public EliteDef eliteDef;
        public Sprite iconSprite;
        public Flags flags;
        public StackingDisplayMethod stackingDisplayMethod;
    }

    // On a master; a change recalculates the stats of the master's body.
    public partial class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemDef, int> items = new Dictionary<ItemDef, int>();
        public EquipmentIndex currentEquipmentIndex = EquipmentIndex.None;

        public int GetItemCountEffective(ItemDef itemDef) => itemDef != null && items.TryGetValue(itemDef, out int count) ? count : 0;

        public void GiveItemPermanent(ItemDef itemDef, int count)
        {
            items[itemDef] = GetItemCountEffective(itemDef) + count;
            Changed();
        }

        public void SetEquipmentIndex(EquipmentIndex equipmentIndex)
        {
            currentEquipmentIndex = equipmentIndex;
            Changed();
        }

        private void Changed()
        {
            var master = GetComponent<CharacterMaster>();
            if (master && master.GetBody()) master.GetBody().RecalculateStats();
        }
    }

    internal static class ContentDefs
    {
        private static int equipmentCount;

        public static T Make<T>(string name) where T : ScriptableObject
        {
            var def = ScriptableObject.CreateInstance<T>();
            def.name = name;
            // Equipment indices here are handed out in creation order, which follows which content
            // class is touched first; in the game the equipment catalog assigns them when it is
            // built.
            if (def is EquipmentDef equipment) equipment.equipmentIndex = (EquipmentIndex)equipmentCount++;
            return def;
        }
    }

    public static partial class RoR2Content
    {
        public static partial class Items
        {
            public static ItemDef BoostHp = ContentDefs.Make<ItemDef>("BoostHp");
            public static ItemDef BoostDamage = ContentDefs.Make<ItemDef>("BoostDamage");
            public static ItemDef BoostAttackSpeed = ContentDefs.Make<ItemDef>("BoostAttackSpeed");
            public static ItemDef AdaptiveArmor = ContentDefs.Make<ItemDef>("AdaptiveArmor");
        }

        public static partial class Buffs
        {
            public static BuffDef Cripple = ContentDefs.Make<BuffDef>("bdCripple");
            public static BuffDef VoidFogStrong = ContentDefs.Make<BuffDef>("bdVoidFogStrong");
            public static BuffDef ArmorBoost = ContentDefs.Make<BuffDef>("bdArmorBoost");
        }

        public static partial class Equipment
        {
            public static EquipmentDef AffixLunar = ContentDefs.Make<EquipmentDef>("EliteLunarEquipment");
        }
    }

    public static partial class DLC1Content
    {
        public static partial class Items
        {
            public static ItemDef MissileVoid = ContentDefs.Make<ItemDef>("MissileVoid");
        }
    }

    public static partial class DLC2Content
    {
        public static partial class Equipment
        {
            public static EquipmentDef EliteBeadEquipment = ContentDefs.Make<EquipmentDef>("EliteBeadEquipment");
        }
    }

    public static partial class DLC3Content
    {
        public static partial class Buffs
        {
            public static BuffDef TransferDebuffOnHit = ContentDefs.Make<BuffDef>("bdTransferDebuffOnHit");
        }
    }

    public static partial class DLC4Content
    {
        public static partial class Items
        {
            public static ItemDef BoostCharacterScale = ContentDefs.Make<ItemDef>("BoostCharacterScale");
        }
    }
}
