/*
 * Builds BuffDef instances from a parameter list and keeps each one in buffDefs.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using RoR2.ContentManagement;

namespace BetterMithrix.Modules
{
	public static class Buffs
	{
		internal static List<BuffDef> buffDefs = new List<BuffDef>();
		/// <summary>
		/// Every call creates and appends a new BuffDef, even if buffName repeats. The returned
		/// object is the same one stored in the list.
		/// </summary>
		internal static RoR2.BuffDef AddNewBuff(string buffName, Sprite buffIcon, Color buffColor, bool canStack = false, bool isDebuff = false, bool isCooldown = false, bool isHidden = false, bool ignoreNectar = false, bool isPercent = false, bool isDOT = false, BuffDef.Flags buffFlag = BuffDef.Flags.None)
		{
			BuffDef buffDef = ScriptableObject.CreateInstance<BuffDef>();
			buffDef.name = buffName;
			buffDef.buffColor = buffColor;
			buffDef.canStack = canStack;
			buffDef.isDebuff = isDebuff;
			// No elite link is ever set here.
			buffDef.eliteDef = null;
			buffDef.iconSprite = buffIcon;
			buffDef.isCooldown = isCooldown;
			buffDef.isHidden = isHidden;
			buffDef.ignoreGrowthNectar = ignoreNectar;
			buffDef.flags = buffFlag;
			// isPercent only picks Percentage display; otherwise Standard is used.
			buffDef.stackingDisplayMethod = isPercent ? BuffDef.StackingDisplayMethod.Percentage : BuffDef.StackingDisplayMethod.Standard;
			buffDef.isDOT = isDOT;
			buffDefs.Add(buffDef);
			return buffDef;
		}
	}
}
