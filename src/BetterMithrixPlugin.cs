/*
 * Boots the mod. Awake stores plugin info and the logger, initializes content packs, and points
 * bundled materials that use stub shaders at the game's real shaders. It then binds config before
 * starting Main. Log wraps the BepInEx log source for static use.
 */
using BepInEx;
using HG;
using RoR2;
using System;
using UnityEngine;
using BetterMithrix.Changes;
using On;
using BetterMithrix.Modules;
using UnityEngine.AddressableAssets;

namespace BetterMithrix
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    public class BetterMithrixPlugin : BaseUnityPlugin
	{
		public const string Guid = "com.Renvirix.BetterMithrix";
		public const string Name = "BetterMithrix";
		public const string Version = "1.0.0";

		public static BepInEx.PluginInfo PInfo { get; private set; }
		public void Awake()
        {
			// Set first because Assets.AssetBundlePath reads PInfo.Location.
			PInfo = Info;
			Log.Init(Logger);
			new ContentPacks().Initialize();
			// Assets.mainBundle must already be loaded here, or this loop throws.
			foreach (var m in Assets.mainBundle.LoadAllAssets<Material>())
			{
				if (m.shader.name.StartsWith("StubbedRoR2"))
                {
					// A shader named StubbedRoR2/Foo becomes the address RoR2/Foo.shader.
					var replace = (m.shader.name.Replace("StubbedRoR2", "RoR2")) + ".shader";
					var s = Addressables.LoadAssetAsync<Shader>(replace).WaitForCompletion();
					if (s)
                    {
						// Assigning a shader resets the material's render queue, so the bundled
						// value is kept and put back.
						var cachedRenderQueue = m.renderQueue;
						m.shader = s;
						m.renderQueue = cachedRenderQueue;
					}
				}
			}
			var main = new Main();
			// Config is bound before main.Initialize runs.
			Changes.Config.SetupConfig(Config);
			main.Initialize();
		}
    }
	internal static class Log
	{
		private static BepInEx.Logging.ManualLogSource _logSource;
		internal static void Init(BepInEx.Logging.ManualLogSource logSource)
		{
			_logSource = logSource;
		}
		internal static void Debug(object data) => _logSource.LogDebug(data);
		internal static void Error(object data) => _logSource.LogError(data);
		internal static void Fatal(object data) => _logSource.LogFatal(data);
		internal static void Info(object data) => _logSource.LogInfo(data);
		internal static void Message(object data) => _logSource.LogMessage(data);
		internal static void Warning(object data) => _logSource.LogWarning(data);
	}
}
