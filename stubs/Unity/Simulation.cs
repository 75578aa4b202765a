// Stand-in for the Unity engine's player loop: the host-driven fixed step, message calls, coroutines, Instantiate copies and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Simulation
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static long steps;
        internal static bool inStep;
        private static bool coroutinePhase;

        // A GameObject outside the scene: AddComponent runs no Awake and nothing ticks; children attached to it are prefab too.
        public static GameObject CreatePrefab(string name) => new GameObject(name, true);

        // A deep copy like Instantiate, kept as a prefab.
        public static GameObject ClonePrefab(GameObject original, string name) => (GameObject)Copy(original, name, true, null);

        // One fixed step of Time.fixedDeltaTime: Start/FixedUpdate, coroutines, deferred destroys, then time advances.
        public static void Step()
        {
            // Each step sends only Start and FixedUpdate; Unity's frame callbacks such as Update
            // and LateUpdate are never called here, and deferred destroys run at the end of this
            // step rather than at the end of a frame.
            inStep = true;
            try
            {
                objects.RemoveAll(g => g.destroyed);
                foreach (var go in objects.ToArray())
                {
                    if (go.destroyed || !go.live) continue;
                    foreach (var c in go.components.ToArray())
                    {
                        if (c is not MonoBehaviour mb || mb.destroyed || !mb.enabled || !go.activeInHierarchy) continue;
                        if (!mb.awake) Wake(mb);
                        if (!mb.started) { mb.started = true; Send(mb, "Start"); }
                        if (!mb.destroyed && mb.enabled && go.activeInHierarchy) Send(mb, "FixedUpdate");
                    }
                }
                coroutinePhase = true;
                foreach (var co in coroutines.ToArray())
                {
                    if (Stopped(co)) continue;
                    if (co.waitingFor is not null ? co.waitingFor.done : steps >= co.resumeStep) Advance(co);
                }
                coroutines.RemoveAll(co => co.done);
                coroutinePhase = false;
                while (pendingDestroy.Count > 0)
                {
                    var o = pendingDestroy[0];
                    pendingDestroy.RemoveAt(0);
                    Destroy(o, false);
                }
            }
            finally
            {
                inStep = false;
                coroutinePhase = false;
            }
            steps++;
        }

        public static void Run(float seconds)
        {
            int n = (int)Math.Ceiling(seconds / Time.fixedDeltaTime - 1e-3);
            for (int i = 0; i < n; i++) Step();
        }

        // For tests: destroys every live scene object, clears coroutines and pending destroys, time 0.
        // Also puts the host settings back: floor at 0, server active, random seed.
        public static void Reset()
        {
            pendingDestroy.Clear();
            coroutines.Clear();
            foreach (var go in objects.ToArray())
                if (!go.destroyed && go.live && go.transform.parent is null) Destroy(go, false);
            objects.RemoveAll(g => g.destroyed);
            steps = 0;
            Physics.floorHeight = 0f;
            Networking.NetworkServer.active = true;
            Random.rng = new System.Random(1234);
        }

        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        // Calls a message method (Awake, Start, FixedUpdate, OnEnable, OnDisable, OnDestroy) of any access level.
        internal static void Send(MonoBehaviour mb, string message)
        {
            var key = (mb.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var t = mb.GetType(); method is null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            method?.Invoke(mb, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        internal static void Wake(MonoBehaviour mb)
        {
            mb.awake = true;
            Send(mb, "Awake");
            if (mb.enabled && !mb.destroyed) Send(mb, "OnEnable");
        }

        internal static void ActivationChanged(GameObject go, bool active)
        {
            foreach (var c in go.components.ToArray())
            {
                if (c is not MonoBehaviour mb || mb.destroyed) continue;
                if (active && !mb.awake) Wake(mb);
                else if (mb.awake && mb.enabled) Send(mb, active ? "OnEnable" : "OnDisable");
            }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) ActivationChanged(child.gameObject, active);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            Advance(co);
            if (!co.done) coroutines.Add(co);
            return co;
        }

        private static bool Stopped(Coroutine co)
        {
            if (!co.done && (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy)) co.done = true;
            return co.done;
        }

        // Step positions: outside a step or in FixedUpdate of step k the moment is k; in the coroutine phase it is k + 1.
        // A coroutine resumes in the coroutine phase of step j, the moment j + 1.
        private static void Advance(Coroutine co)
        {
            co.waitingFor = null;
            while (co.stack.Count > 0)
            {
                var e = co.stack.Peek();
                if (!e.MoveNext()) { co.stack.Pop(); continue; }
                long now = coroutinePhase ? steps + 1 : steps;
                switch (e.Current)
                {
                    case IEnumerator nested:
                        co.stack.Push(nested);
                        continue;
                    case WaitForSeconds w:
                        // WaitForSeconds is counted in whole fixed steps here, rounding the
                        // quotient up and taking at least one, so 0.05 s at a 0.02 s step is 3
                        // steps; Unity instead compares elapsed scaled time each frame.
                        co.resumeStep = now + Math.Max(1, (long)Math.Ceiling(w.seconds / Time.fixedDeltaTime - 1e-3)) - 1;
                        return;
                    case Coroutine other:
                        co.waitingFor = other;
                        return;
                    default:
                        // Any other yielded value, null included, waits for the next fixed step
                        // here, and WaitForFixedUpdate or WaitForEndOfFrame are handled the same
                        // way; in Unity a yielded null waits one frame and resumes after Update.
                        co.resumeStep = inStep ? steps + 1 : steps;
                        return;
                }
            }
            co.done = true;
        }

        internal static void Destroy(Object obj, bool deferred)
        {
            if (obj is null || obj.destroyed) return;
            if (deferred) { if (!pendingDestroy.Contains(obj)) pendingDestroy.Add(obj); return; }
            switch (obj)
            {
                case GameObject go:
                    foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject, false);
                    bool active = go.activeInHierarchy;
                    foreach (var c in go.components.ToArray()) DestroyComponent(c, active);
                    go.transform.SetParent(null, false);
                    go.destroyed = true;
                    break;
                case Transform:
                    // Destroying a Transform is silently ignored here; Unity refuses it and logs
                    // an error.
                    break;
                case Component c:
                    DestroyComponent(c, c.gameObject.activeInHierarchy);
                    c.gameObject.components.Remove(c);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        private static void DestroyComponent(Component c, bool active)
        {
            if (c is MonoBehaviour mb && mb.awake && !mb.destroyed)
            {
                if (active && mb.enabled) Send(mb, "OnDisable");
                Send(mb, "OnDestroy");
            }
            c.destroyed = true;
        }

        // Instantiate / ClonePrefab. GameObjects and components copy the whole hierarchy; other objects are copied shallowly.
        internal static Object Copy(Object original, string name, bool asPrefab, (Vector3, Quaternion)? pose)
        {
            if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is not GameObject && original is not Component)
            {
                var shallow = original is Material m ? new Material(m) : (Object)CloneMemberwise(original);
                shallow.name = name;
                return shallow;
            }
            var source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var root = CopyTree(source, map);
            root.name = name;
            foreach (var pair in map)
                if (pair.Key is Component from && pair.Key is not Transform) CopyFields(from, (Component)pair.Value, map);
            if (pose.HasValue) { root.transform.position = pose.Value.Item1; root.transform.rotation = pose.Value.Item2; }
            foreach (var copy in map.Values) if (copy is GameObject g) g.prefab = asPrefab;
            if (!asPrefab && root.activeInHierarchy) ActivationChanged(root, true);
            return map[original];
        }

        private static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static Object CloneMemberwise(Object o) => (Object)memberwiseClone.Invoke(o, null);

        private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(src.name, true) { layer = src.layer };
            copy.SetActive(src.activeSelf);
            map[src] = copy;
            map[src.transform] = copy.transform;
            copy.transform.localPosition = src.transform.localPosition;
            copy.transform.localRotation = src.transform.localRotation;
            copy.transform.localScale = src.transform.localScale;
            foreach (var c in src.components)
            {
                if (c is Transform) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.gameObject = copy;
                if (c is Behaviour b) ((Behaviour)nc).enabled = b.enabled;
                copy.components.Add(nc);
                map[c] = nc;
            }
            foreach (var child in src.transform.children)
            {
                var cc = CopyTree(child.gameObject, map);
                cc.transform.parentTransform = copy.transform;
                copy.transform.children.Add(cc.transform);
            }
            return copy;
        }

        private static readonly Dictionary<Type, FieldInfo[]> copiedFields = new Dictionary<Type, FieldInfo[]>();

        // Public instance fields and [SerializeField] fields, walking up the base types until Component.
        private static FieldInfo[] CopiedFields(Type type)
        {
            if (copiedFields.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t != typeof(Component) && t != null; t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute))));
            return copiedFields[type] = list.ToArray();
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            foreach (var f in CopiedFields(from.GetType())) f.SetValue(to, Remap(f.GetValue(from), map));
        }

        // References into the copied hierarchy point at the copy; arrays, List<T> and structs holding references are copied element-wise.
        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array a:
                    var array = (Array)a.Clone();
                    if (NeedsRemap(a.GetType().GetElementType()))
                        for (int i = 0; i < array.Length; i++) array.SetValue(Remap(a.GetValue(i), map), i);
                    return array;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) newList.Add(Remap(item, map));
                    return newList;
            }
            var type = value.GetType();
            // Plain class instances other than arrays and List<T> end up shared with the copy, not
            // duplicated; Unity gives a clone its own copy of a [Serializable] class field and
            // leaves fields of types it cannot serialize, such as Dictionary, at their initial
            // values.
            if (!type.IsValueType || !NeedsRemap(type)) return value;
            value = System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(value);
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                f.SetValue(value, Remap(f.GetValue(value), map));
            return value;
        }

        private static readonly Dictionary<Type, bool> needsRemap = new Dictionary<Type, bool>();

        private static bool NeedsRemap(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return false;
            if (!t.IsValueType) return t == typeof(object) || t.IsInterface || t.IsArray || typeof(Object).IsAssignableFrom(t)
                || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>));
            if (needsRemap.TryGetValue(t, out bool result)) return result;
            needsRemap[t] = false;
            return needsRemap[t] = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Any(f => NeedsRemap(f.FieldType));
        }
    }
}
