// Stand-in for R2API's PrefabAPI: prefab clones and empty prefabs, outside the scene.
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static partial class PrefabAPI
    {
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            GameObject clone = Simulation.ClonePrefab(g, nameToSet);
            // With registerNetwork, this stub only adds a NetworkIdentity and registers nothing
            // with the network's spawnable prefabs.
            if (registerNetwork && !clone.GetComponent<NetworkIdentity>()) clone.AddComponent<NetworkIdentity>();
            return clone;
        }

        public static GameObject CreateEmptyPrefab(string name)
        {
            GameObject prefab = Simulation.CreatePrefab(name);
            prefab.AddComponent<NetworkIdentity>();
            return prefab;
        }
    }
}
