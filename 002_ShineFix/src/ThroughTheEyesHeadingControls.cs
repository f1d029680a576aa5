/*
 * Runs one shared prefix on five methods that ThroughTheEyesControlApi resolves, and decides per
 * method by its name. ResetControlOrientation is rebased and then runs. ApplyModifiedDeltaHeading
 * runs unless lateral input is held without forward or back. The other three get the mouse heading
 * applied, and only Replacement_UpdateHeading still runs afterwards.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ShineFix
{
    [HarmonyPatch]
    internal static class ThroughTheEyesHeadingControls
    {
        /// <summary>
        /// A false result makes Harmony skip this whole patch, so TargetMethods is never read when
        /// resolution fails.
        /// </summary>
        private static bool Prepare()
        {
            return ThroughTheEyesControlApi.Resolve();
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return ThroughTheEyesControlApi.ResetOrientation;
            yield return ThroughTheEyesControlApi.UpdateHeading;
            yield return ThroughTheEyesControlApi.ModifiedHeading;
            yield return ThroughTheEyesControlApi.ApplyForward;
            yield return ThroughTheEyesControlApi.ApplyNoForward;
        }

        private static bool Prefix(object __instance, KerbalEVA eva, MethodBase __originalMethod)
        {
            // When Applies returns false, every target runs unchanged.
            if (!ThroughTheEyesControlApi.Applies(__instance, eva))
            {
                return true;
            }
            if (__originalMethod.Name == "ResetControlOrientation")
            {
                ThroughTheEyesControlApi.Rebase(__instance, eva);
                return true;
            }
            if (__originalMethod.Name == "ApplyModifiedDeltaHeading")
            {
                // Lateral input with no forward or back key skips the original; no lateral input,
                // or lateral input with forward or back held, lets it run.
                return !EvaControls.LateralInput()
                    || GameSettings.EVA_forward.GetKey(false) || GameSettings.EVA_back.GetKey(false);
            }

            // The third argument is true only for Replacement_UpdateHeading, and that same test
            // decides whether the original runs.
            ThroughTheEyesControlApi.ApplyMouseHeading(
                __instance, eva, __originalMethod.Name == "Replacement_UpdateHeading");
            return __originalMethod.Name == "Replacement_UpdateHeading";
        }
    }
}
