// Stand-in for Unity's Addressables and AssetBundle: a registry of asset builders keyed by address, and the placeholder bundle format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public partial struct AsyncOperationHandle<TObject>
    {
        public TObject Result { get; }
        internal AsyncOperationHandle(TObject result) { Result = result; }
        public TObject WaitForCompletion() => Result;
    }
}

namespace UnityEngine.AddressableAssets
{
    public static partial class Addressables
    {
        private static readonly Dictionary<string, Func<object>> builders = new Dictionary<string, Func<object>>();
        private static readonly Dictionary<string, object> cache = new Dictionary<string, object>();
        private static bool registered;

        // The asset is built on its first load and cached: every load returns the same object.
        public static void Register(string address, Func<object> build)
        {
            builders[address] = build;
            cache.Remove(address);
        }

        // Unknown address or wrong type: a handle whose result is null.
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            if (!registered)
            {
                registered = true;
                RoR2.GameAssets.RegisterAll();
            }
            string address = key?.ToString();
            if (address is null || !cache.TryGetValue(address, out var asset))
            {
                if (address is null || !builders.TryGetValue(address, out var build)) return default;
                asset = cache[address] = build();
            }
            return new AsyncOperationHandle<TObject>(asset is TObject t ? t : default);
        }
    }
}

namespace UnityEngine
{
    // Placeholder bundle: a text file, one asset a line: "material <name> <shaderName> <renderQueue>"; "#" lines are comments.
    public partial class AssetBundle : Object
    {
        private readonly List<Object> assets = new List<Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (var line in File.ReadAllLines(path))
            {
                var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0 || parts[0].StartsWith("#")) continue;
                if (parts[0] == "material" && parts.Length >= 4)
                    bundle.assets.Add(new Material(new Shader { name = parts[2] }) { name = parts[1], renderQueue = int.Parse(parts[3]) });
            }
            return bundle;
        }

        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().ToArray();
    }
}
