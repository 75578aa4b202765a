using RoR2;
using UnityEngine;

namespace BetterMithrix.Modules
{
	public static class BuffDefs
	{
		public static BuffDef CrippleFogDebuff;
		public static BuffDef GravityDebuff;
		public static BuffDef FireWaveBuff;

		/// <summary>
		/// Makes the plugin's three buffs. No icons ship, so each has none.
		/// </summary>
		public static void CreateBuffs()
		{
			Color blue = new Color(0.3f, 0.5f, 1, 1);
			CrippleFogDebuff = Buffs.AddNewBuff("BraleriaMithrixCrippleFogDebuff", null, blue, false, true);
			GravityDebuff = Buffs.AddNewBuff("BraleriaMithrixGravityDebuff", null, blue, false, true);
			// The marker the wisp attack gives and the next fist slam uses up.
			FireWaveBuff = Buffs.AddNewBuff("BraleriaMithrixFireWaveBuff", null, blue);
		}
	}
}
