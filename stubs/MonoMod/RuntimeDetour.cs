// Stand-in for MonoMod.RuntimeDetour (Hook, ILHook): the patching is handed to Lib.Harmony (prefix / transpiler).
using HarmonyLib;
using MonoMod.Cil;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;

namespace MonoMod.RuntimeDetour
{
    // Replaces `from` with `to(orig, self, args...)`; orig runs the method's own (possibly IL-patched) body.
    public partial class Hook
    {
        public bool IsApplied { get; private set; }

        /// <summary>
        /// The hook applies at once and can't be undone, because this stub has no Undo or Dispose,
        /// unlike MonoMod's Hook.
        /// </summary>
        public Hook(MethodBase from, Delegate to)
        {
            Detours.AddHook(from, to);
            IsApplied = true;
        }
    }

    // Rewrites the instructions of `from` with the manipulator.
    public partial class ILHook
    {
        public bool IsApplied { get; private set; }

        public ILHook(MethodBase from, ILContext.Manipulator manipulator)
        {
            Detours.AddILHook(from, manipulator);
            IsApplied = true;
        }
    }

    internal static class Detours
    {
        private sealed class Entry
        {
            public int id;
            public Delegate hook, orig;
        }

        private static readonly Harmony harmony = new Harmony("stubs.monomod");
        private static readonly Dictionary<RuntimeMethodHandle, Entry> hooks = new Dictionary<RuntimeMethodHandle, Entry>();
        private static readonly Dictionary<RuntimeMethodHandle, ILContext.Manipulator> manipulators = new Dictionary<RuntimeMethodHandle, ILContext.Manipulator>();

        // Id of the hooked method whose orig is being called on this thread: its prefix lets the body run.
        [ThreadStatic] private static int bypass;

        internal static void AddHook(MethodBase from, Delegate to)
        {
            if (!(from is MethodInfo target)) throw new ArgumentException("Hook target must be a method", nameof(from));
            lock (hooks)
            {
                // A second hook on the same method throws here, unlike MonoMod, which chains
                // several hooks on one method.
                if (hooks.ContainsKey(from.MethodHandle)) throw new InvalidOperationException($"{from.DeclaringType}.{from.Name} is already hooked");
                var entry = new Entry { id = hooks.Count + 1, hook = to };
                entry.orig = MakeOrig(to.Method.GetParameters()[0].ParameterType, target, entry.id);
                hooks[from.MethodHandle] = entry;
            }
            string prefix = target.ReturnType == typeof(void) ? nameof(PrefixVoid) : nameof(PrefixResult);
            harmony.Patch(from, prefix: new HarmonyMethod(typeof(Detours), prefix));
        }

        internal static void AddILHook(MethodBase from, ILContext.Manipulator manipulator)
        {
            lock (manipulators)
            {
                // A second ILHook on the same method throws here, unlike MonoMod, which applies
                // several manipulators to one method in turn.
                if (manipulators.ContainsKey(from.MethodHandle)) throw new InvalidOperationException($"{from.DeclaringType}.{from.Name} already has an ILHook");
                manipulators[from.MethodHandle] = manipulator;
            }
            harmony.Patch(from, transpiler: new HarmonyMethod(typeof(Detours), nameof(Transpiler)));
        }

        // orig: a delegate of the hook's first parameter type that marks the bypass and calls the
        // original non-virtually (as MonoMod's trampoline does), so the patched method runs its own body.
        private static Delegate MakeOrig(Type origType, MethodInfo target, int id)
        {
            MethodInfo invoke = origType.GetMethod("Invoke");
            ParameterInfo[] ps = invoke.GetParameters();
            var types = new Type[ps.Length];
            for (int i = 0; i < ps.Length; i++) types[i] = ps[i].ParameterType;
            var dm = new DynamicMethod("orig_" + target.Name, invoke.ReturnType, types, typeof(Detours).Module, true);
            ILGenerator il = dm.GetILGenerator();
            il.Emit(OpCodes.Ldc_I4, id);
            il.Emit(OpCodes.Stsfld, typeof(Detours).GetField(nameof(bypass), BindingFlags.NonPublic | BindingFlags.Static));
            for (short i = 0; i < types.Length; i++) il.Emit(OpCodes.Ldarg, i);
            il.Emit(OpCodes.Call, target);
            il.Emit(OpCodes.Ret);
            return dm.CreateDelegate(origType);
        }

        private static bool PrefixVoid(MethodBase __originalMethod, object __instance, object[] __args)
        {
            return Run(__originalMethod, __instance, __args, out _);
        }

        private static bool PrefixResult(MethodBase __originalMethod, object __instance, object[] __args, ref object __result)
        {
            if (Run(__originalMethod, __instance, __args, out object result)) return true;
            __result = result;
            return false;
        }

        private static bool Run(MethodBase method, object instance, object[] args, out object result)
        {
            result = null;
            Entry entry;
            lock (hooks) entry = hooks[method.MethodHandle];
            if (bypass == entry.id)
            {
                bypass = 0;
                return true;
            }
            int first = method.IsStatic ? 1 : 2;
            var all = new object[args.Length + first];
            all[0] = entry.orig;
            if (!method.IsStatic) all[1] = instance;
            args.CopyTo(all, first);
            try
            {
                result = entry.hook.DynamicInvoke(all);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            return false;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase original)
        {
            ILContext.Manipulator manipulator;
            lock (manipulators) manipulator = manipulators[original.MethodHandle];
            var context = new ILContext(original, generator, instructions);
            manipulator(context);
            return context.Export();
        }
    }
}
