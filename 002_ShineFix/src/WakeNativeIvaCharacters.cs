/*
 * Patches every CameraManager instance method named SetCameraIVA or SetCameraInternal, overloads
 * included, so WindowCrewActors.WakeAll runs before each IVA camera switch.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ShineFix {
	/// Wakes the window crew characters whenever the camera switches to IVA.
	[HarmonyPatch]
	internal static class WakeNativeIvaCharacters {
		private static IEnumerable<MethodBase> TargetMethods() {
			const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
			MethodInfo[] methods = typeof(CameraManager).GetMethods(flags);
			for(int i = 0; i < methods.Length; i++) {
				MethodInfo method = methods[i];
				if(method.Name == "SetCameraIVA" || method.Name == "SetCameraInternal") yield return method;
			}
		}

		/// <summary>
		/// Priority.First places this prefix ahead of other prefixes on these methods.
		/// </summary>
		[HarmonyPriority(Priority.First)]
		private static void Prefix() { WindowCrewActors.WakeAll(); }
	}
}
