using HarmonyLib;
using UnityEngine;

namespace ShineFix {
	/// Postfix on the deferred callback that Kerbal.Start schedules; it runs once
	/// that portrait's creation has finished.
	[HarmonyPatch]
	internal static class CompleteNativePortraitStartup {
		private static System.Reflection.MethodBase target;

		private static bool Prepare() {
			// The compiler-generated lambda name is looked up by string; if it is absent, Prepare
			// returns false and Harmony skips this patch.
			target = AccessTools.Method(typeof(Kerbal), "<Start>b__46_0");
			return target != null;
		}

		private static System.Reflection.MethodBase TargetMethod() { return target; }

		private static void Postfix(Kerbal __instance) {
			// Transfer refresh runs before the startup hook so both see the finished portrait.
			CrewTransferRefresh.PortraitReady(__instance);
			WindowCrewActors.StartupFinished(__instance);
		}
	}
}
