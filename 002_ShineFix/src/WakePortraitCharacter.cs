using HarmonyLib;
using UnityEngine;

namespace ShineFix {
	/// A shared portrait wakes only for its own capture. A high-priority prefix
	/// records visibility before other prefixes may change it, so cleanup can
	/// restore the game's original value.
	[HarmonyPatch(typeof(Kerbal), "SetVisibleInPortrait")]
	internal static class WakePortraitCharacter {
		[HarmonyPriority(Priority.First)]
		private static void Prefix(Kerbal __instance, bool __0) {
			// The prefix passes true to record state before other prefixes run; the postfix passes
			// false after the game has applied it.
			WindowCrewActors.Visibility(__instance, __0, true);
		}
		private static void Postfix(Kerbal __instance, bool __0) {
			WindowCrewActors.Visibility(__instance, __0, false);
		}
	}
}
