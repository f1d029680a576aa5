using HarmonyLib;
using UnityEngine;

namespace ShineFix {
	/// Every destruction path converges here, whether Kerbal.Die removes the
	/// character or the portrait view is replaced. Releasing the transparency
	/// weakreference immediately returns its cache slot.
	[HarmonyPatch(typeof(Kerbal), "OnDestroy")]
	internal static class RemoveWindowCharacter {
		private static void Postfix(Kerbal __instance) {
			// Both registries are cleared on every destruction path, so neither keeps a destroyed
			// Kerbal.
			SuitGlassOpacity.Unregister(__instance);
			WindowCrewActors.Unregister(__instance);
		}
	}
}
