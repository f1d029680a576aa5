/*
 * Wraps the resolved camera update. The prefix saves state from BeginCamera, and the postfix
 * passes it to EndCamera. The finalizer writes the saved maxRot, maxPitch and minPitch back to the
 * camera, even when the update throws.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace ShineFix
{
    [HarmonyPatch]
    internal static class ThroughTheEyesMouseHeading
    {
        private static bool Prepare()
        {
            return ThroughTheEyesControlApi.Resolve();
        }

        private static MethodBase TargetMethod()
        {
            return ThroughTheEyesControlApi.CameraUpdate;
        }

        /// <summary>
        /// __state is shared by the postfix and finalizer of the same call.
        /// </summary>
        private static void Prefix(object __instance, out ThroughTheEyesControlApi.CameraState __state)
        {
            __state = ThroughTheEyesControlApi.BeginCamera(__instance);
        }

        private static void Postfix(ThroughTheEyesControlApi.CameraState __state)
        {
            ThroughTheEyesControlApi.EndCamera(__state);
        }

        /// <summary>
        /// This also runs after a normal postfix, and a null state or camera leaves the limits as
        /// they are; the exception is returned unchanged so it still propagates.
        /// </summary>
        private static Exception Finalizer(
            ThroughTheEyesControlApi.CameraState __state, Exception __exception)
        {
            if (__state != null && __state.camera != null)
            {
                __state.camera.maxRot = __state.maxRot;
                __state.camera.maxPitch = __state.maxPitch;
                __state.camera.minPitch = __state.minPitch;
            }
            return __exception;
        }
    }
}
