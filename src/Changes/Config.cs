using BepInEx.Configuration;

namespace BetterMithrix.Changes
{
	public static class Config
	{
		/// <summary>
		/// No setting is read anywhere, so none is bound.
		/// </summary>
		public static void SetupConfig(ConfigFile config)
		{
		}
	}
}
