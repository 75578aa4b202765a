/*
 * Finds the mod's asset bundle in the folder holding the plugin DLL and loads it into mainBundle
 * when Init is called.
 */
using System.IO;
using UnityEngine;

namespace BetterMithrix.Modules
{
	public static class Assets
	{
		public static AssetBundle mainBundle;

		public const string bundleName = "BetterMithrixAssets.bundle";

		public const string assetBundleFolder = "assetbundles";

		public static string AssetBundlePath
		{
			get
			{
				// Needs BetterMithrixPlugin.PInfo set first, otherwise this throws.
				return Path.Combine(Path.GetDirectoryName(BetterMithrixPlugin.PInfo.Location), bundleName);
			}
		}

		public static string AssetString
		{
			get
			{
				return "Assets/BetterMithrixAssets/";
			}
		}

		public static void Init()
		{
			mainBundle = AssetBundle.LoadFromFile(AssetBundlePath);
		}
	}
}
