using System;
using EntityStates;
using HarmonyLib;

namespace BetterMithrix.Changes
{
	public static class StateExtensions
	{
		// A non-virtual call, so the state's own (hooked) OnEnter is not entered again.
		private static readonly Action<BaseState> baseOnEnter = AccessTools.MethodDelegate<Action<BaseState>>(AccessTools.Method(typeof(BaseState), nameof(BaseState.OnEnter)), null, false);

		/// <summary>
		/// Runs BaseState.OnEnter on the state, never the state's own OnEnter.
		/// </summary>
		public static void OrigOnEnter(this BaseState self)
		{
			baseOnEnter(self);
		}
	}
}
