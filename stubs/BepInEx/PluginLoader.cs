// Stand-in for BepInEx's chainloader: puts the plugin on a live manager object, whose Awake runs at once.
using UnityEngine;

namespace BepInEx
{
    public static partial class PluginLoader
    {
        public static T Load<T>() where T : BaseUnityPlugin => new GameObject("BepInEx_Manager").AddComponent<T>();
    }
}
