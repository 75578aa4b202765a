// Stand-in for MonoMod's generated On.RoR2 hook events (only SetStateOnHurt.SetFrozen).
using HarmonyLib;
using MonoMod.RuntimeDetour;
using System.Collections.Generic;

namespace On.RoR2
{
    public static partial class SetStateOnHurt
    {
        public delegate void orig_SetFrozen(global::RoR2.SetStateOnHurt self, float duration);
        public delegate void hook_SetFrozen(orig_SetFrozen orig, global::RoR2.SetStateOnHurt self, float duration);

        private static readonly List<Hook> hooks = new List<Hook>();

        public static event hook_SetFrozen SetFrozen
        {
            add => hooks.Add(new Hook(AccessTools.Method(typeof(global::RoR2.SetStateOnHurt), nameof(global::RoR2.SetStateOnHurt.SetFrozen)), value));
            // Removing a handler does nothing here, unlike MonoMod's On events, which undo the
            // hook.
            remove { }
        }
    }
}
