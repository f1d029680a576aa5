/*
 * Hooks three resolved camera lifecycle methods to switch mouse look: it leaves mouse look before
 * resetCamera, tears down the owner before OnDestroy, and enters mouse look after
 * SetFirstPersonCameraSettings.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace ShineFix
{
    [HarmonyPatch]
    internal static class ThroughTheEyesMouseLifecycle
    {
        private static bool Prepare()
        {
            return ThroughTheEyesControlApi.Resolve();
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return ThroughTheEyesControlApi.CameraEnter;
            yield return ThroughTheEyesControlApi.CameraExit;
            yield return ThroughTheEyesControlApi.OwnerDestroy;
        }

        private static void Prefix(object __instance, MethodBase __originalMethod)
        {
            // Mouse look is exited before resetCamera runs, so the reset starts from the state
            // that existed before mouse look.
            if (__originalMethod.Name == "resetCamera")
            {
                ThroughTheEyesControlApi.ExitMouseLook(__instance);
                return;
            }
            if (__originalMethod.Name == "OnDestroy")
            {
                ThroughTheEyesControlApi.DestroyOwner(__instance);
            }
        }

        private static void Postfix(object __instance, MethodBase __originalMethod)
        {
            // Entering runs after the original, so EnterMouseLook sees the first-person settings
            // already applied.
            if (__originalMethod.Name == "SetFirstPersonCameraSettings")
            {
                ThroughTheEyesControlApi.EnterMouseLook(__instance);
            }
        }
    }
}
