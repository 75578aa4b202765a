// Stand-in for the game's (RoR2) effects: the effect manager that spawns them into the scene, effect data and defs, and effect components.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum EffectIndex { Invalid = -1 }

    public enum NetworkSoundEventIndex { Invalid = -1 }

    public partial class NetworkSoundEventDef : ScriptableObject
    {
        public NetworkSoundEventIndex index = NetworkSoundEventIndex.Invalid;
    }

    public partial class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public float genericFloat;
        public NetworkSoundEventIndex networkSoundEventIndex = NetworkSoundEventIndex.Invalid;
        public HurtBox hurtBoxReference;
        public GameObject networkedObjectReference;

        public void SetHurtBoxReference(HurtBox hurtBox) => hurtBoxReference = hurtBox;
        public void SetNetworkedObjectReference(GameObject obj) => networkedObjectReference = obj;
    }

    public partial class EffectDef
    {
        public GameObject prefab;
        public EffectDef(GameObject prefab) { this.prefab = prefab; }
    }

    public static partial class EffectManager
    {
        // One record per spawned effect (tests read and clear it); muzzleName is set for muzzle flashes.
        public partial class Spawned
        {
            public GameObject prefab, instance;
            public EffectData data;
            public string muzzleName;
        }

        public static readonly List<Spawned> spawned = new List<Spawned>();

        /// <summary>
        /// transmit is ignored, so the effect is always instantiated locally and only recorded in
        /// spawned; the game sends the effect over the network when transmit is true.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            GameObject instance = Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            spawned.Add(new Spawned { prefab = effectPrefab, data = effectData, instance = instance });
        }

        // Spawns the effect at the named muzzle of the object's model (or at the object when there is none).
        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
        {
            // transmit is ignored here as well; the flash is only instantiated locally and is
            // never sent to other clients.
            if (!effectPrefab || !obj) return;
            Transform muzzle = obj.transform;
            ModelLocator modelLocator = obj.GetComponent<ModelLocator>();
            ChildLocator childLocator = modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<ChildLocator>() : null;
            Transform child = childLocator ? childLocator.FindChild(muzzleName) : null;
            if (child) muzzle = child;
            var data = new EffectData { origin = muzzle.position, rotation = muzzle.rotation };
            GameObject instance = Object.Instantiate(effectPrefab, data.origin, data.rotation);
            spawned.Add(new Spawned { prefab = effectPrefab, data = data, instance = instance, muzzleName = muzzleName });
        }
    }

    public partial class EffectComponent : MonoBehaviour
    {
        public bool applyScale;
        public EffectIndex effectIndex = EffectIndex.Invalid;
        public bool parentToReferencedTransform;
        public bool positionAtReferencedTransform;
        public string soundName;
    }

    public partial class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low, Medium, Always }
        public VFXPriority vfxPriority;
        public bool DoNotPool;
    }

    // Destroys its object once it has lived `duration` seconds.
    public partial class DestroyOnTimer : MonoBehaviour
    {
        public float duration;
        private float age;

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= duration - 1e-4f) Destroy(gameObject);
        }
    }

    public partial struct Wave
    {
        public float amplitude;
        public float frequency;
    }

    public partial class ShakeEmitter : MonoBehaviour
    {
        public Wave wave;
    }

    public partial class ScaleParticleSystemDuration : MonoBehaviour
    {
        public float newDuration = 1f;
    }

    public partial class PulseController : MonoBehaviour
    {
        public float finalRadius;
        public float duration;
    }

    public partial class Tracer : MonoBehaviour
    {
        public float speed;
        public float length;
    }
}

namespace RoR2.EntityLogic
{
    // The event a DelayedEvent raises; it counts its calls.
    public partial class DelayedEventAction
    {
        public int invokeCount;
        public void Invoke() => invokeCount++;
    }

    public partial class DelayedEvent : MonoBehaviour
    {
        public DelayedEventAction action = new DelayedEventAction();
        public void Call() => action.Invoke();
    }
}
