/*
 * Harmony postfixes on FreeIva make the active Bridge, when one exists, refresh its connected
 * block after buckling, camera, vessel or current-part changes and interior refreshes. They also
 * tell ShineFix's runtime about door and topology changes. Hatch reconnections trigger a refresh
 * only when the connected hatch reference changes.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ShineFixFreeIva {
[HarmonyPatch]
internal static class FreeIvaSessionEvents {
    /// <summary>
    /// Yields every declared overload with a matching name, so each gets the same Postfix.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods() {
        foreach (var method in AccessTools.GetDeclaredMethods(typeof(FreeIva.KerbalIvaAddon))) {
            if (method.Name == "Unbuckle" || method.Name == "BuckleInternal" ||
                method.Name == "OnCameraChange" || method.Name == "OnVesselChange") yield return method;
        }
        foreach (var method in AccessTools.GetDeclaredMethods(typeof(FreeIva.FreeIva))) {
            if (method.Name == "SetCurrentPart") yield return method;
        }
    }

    static void Postfix() {
        if (Bridge.current != null) Bridge.current.RefreshConnectedBlock();
    }
}

[HarmonyPatch(typeof(FreeIva.FreeIvaHatch), "RefreshConnection")]
internal static class FreeIvaConnectionEvent {
    static readonly FieldInfo connected = AccessTools.Field(
        typeof(FreeIva.FreeIvaHatch), "_connectedHatch");

    /// <summary>
    /// Harmony hands this captured value to Postfix as __state, giving it the before-call hatch to
    /// compare against.
    /// </summary>
    static void Prefix(FreeIva.FreeIvaHatch __instance, out object __state) {
        __state = connected.GetValue(__instance);
    }

    static void Postfix(FreeIva.FreeIvaHatch __instance, object __state) {
        // Changes to or from null also count, so losing a connection refreshes too.
        if (Bridge.current != null && !System.Object.ReferenceEquals(
            __state, connected.GetValue(__instance))) Bridge.current.RefreshConnectedBlock();
    }
}

[HarmonyPatch(typeof(FreeIva.FreeIvaHatch), "SetOpened")]
internal static class FreeIvaDoorEvent {
    static void Postfix(FreeIva.FreeIvaHatch __instance) {
        ShineFix.Runtime.NotifyInteriorGeometry(__instance.internalModel);
    }
}

[HarmonyPatch(typeof(FreeIva.InternalModuleFreeIva), "RefreshInternals")]
internal static class FreeIvaTopologyEvent {
    static void Postfix() {
        if (Bridge.current != null) Bridge.current.RefreshConnectedBlock();
        // Runs even when no Bridge is active.
        ShineFix.Runtime.NotifyInteriorTopology();
    }
}
}
