// Stand-in for the ThroughTheEyes mod (assembly ThroughTheEyes, namespace FirstPerson): a
// first-person EVA camera, written from the members ShineFix reaches by reflection and patches
// (not copied from the mod). In first person the camera follows the kerbal, the mouse turns the
// view, and each fixed update the walk state steers the kerbal toward where the view looks.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FirstPerson {
    /// <summary>The mod's start: it binds the bound-state fix to each EVA kerbal that becomes active and drives the camera and states.</summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class FirstPersonEVA : MonoBehaviour {
        public static FirstPersonEVA instance;
        public FirstPersonCameraManager fpCameraManager = new FirstPersonCameraManager();
        public FPStateWalkRun walkRun;
        public FPStateFloating floating = new FPStateFloating();
        private void Awake() { instance = this; walkRun = new FPStateWalkRun { imgr = this }; GameEvents.onVesselChange.Add(VesselChange); }
        private void VesselChange(Vessel vessel) {
            if (vessel != null && vessel.isEVA && vessel.evaController != null) EVABoundFix.Hook(vessel.evaController);
            else if (fpCameraManager.isFirstPerson) fpCameraManager.resetCamera(vessel);
        }
        private void FixedUpdate() {
            var eva = fpCameraManager.isFirstPerson ? fpCameraManager.currentfpeva : null;
            if (eva == null) return;
            if (eva.JetpackDeployed) floating.evtHook_PreOnFixedUpdate(eva);
            else walkRun.evt_OnFixedUpdate(this, EventArgs.Empty);
        }
        private void LateUpdate() { fpCameraManager.update(); }
        public void OnDestroy() { GameEvents.onVesselChange.Remove(VesselChange); if (instance == this) instance = null; }
    }

    public class FirstPersonCameraManager {
        public bool isFirstPerson;
        public KerbalEVA currentfpeva;
        /// <summary>Enters first person on the kerbal: the flight camera sits at its eyes.</summary>
        public void SetFirstPersonCameraSettings(KerbalEVA eva) {
            isFirstPerson = true;
            currentfpeva = eva;
            if (FlightCamera.fetch != null && eva != null) FlightCamera.fetch.transform.SetParent(eva.transform, false);
            if (eva != null) enableRenderers(eva.transform, false);
        }
        /// <summary>Leaves first person: the kerbal is drawn again and the camera let go.</summary>
        public void resetCamera(Vessel vessel) {
            if (currentfpeva != null) enableRenderers(currentfpeva.transform, true);
            if (FlightCamera.fetch != null) FlightCamera.fetch.transform.SetParent(null, true);
            isFirstPerson = false;
            currentfpeva = null;
        }
        /// <summary>Each frame in first person, the mouse turns the view.</summary>
        public void update() {
            if (!isFirstPerson || currentfpeva == null || InternalCamera.Instance == null) return;
            InternalCamera.Instance.MouseLook(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
        }
        /// <summary>Shows or hides every renderer of the kerbal, so the first-person view is not blocked by its own head.</summary>
        public static void enableRenderers(Transform transform, bool enable) {
            foreach (var renderer in transform.GetComponentsInChildren<Renderer>(true)) renderer.enabled = enable;
        }
    }

    /// <summary>The walking state: each fixed update it resets its control frame and steers the kerbal's heading.</summary>
    public class FPStateWalkRun {
        private static readonly FieldInfo TargetForward = typeof(KerbalEVA).GetField("tgtFwd", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo DeltaHeading = typeof(KerbalEVA).GetField("deltaHdg", BindingFlags.Instance | BindingFlags.NonPublic);
        public FirstPersonEVA imgr;
        public Vector3 walk_start_fwd;
        public float current_turn;
        public void evt_OnFixedUpdate(object sender, EventArgs e) {
            var eva = imgr == null ? null : imgr.fpCameraManager.currentfpeva;
            if (eva == null) return;
            ResetControlOrientation(eva);
            Replacement_UpdateHeading(eva);
            ApplyModifiedDeltaHeading(eva);
            if (GameSettings.EVA_forward.GetKey() || GameSettings.EVA_back.GetKey()) ApplyKerbalForwardTarget(eva); else ApplyNoForwardTarget(eva);
        }
        public void ResetControlOrientation(KerbalEVA eva) { if (walk_start_fwd == Vector3.zero) walk_start_fwd = eva.transform.forward; }
        /// <summary>The turn so far is the view's yaw away from where the walk started.</summary>
        public void Replacement_UpdateHeading(KerbalEVA eva) {
            current_turn = Vector3.SignedAngle(walk_start_fwd, eva.transform.forward, eva.fUp);
        }
        public void ApplyModifiedDeltaHeading(KerbalEVA eva) { DeltaHeading.SetValue(eva, current_turn); }
        public void ApplyKerbalForwardTarget(KerbalEVA eva) { TargetForward.SetValue(eva, Quaternion.AngleAxis(current_turn, eva.fUp) * walk_start_fwd); }
        public void ApplyNoForwardTarget(KerbalEVA eva) { TargetForward.SetValue(eva, eva.transform.forward); }
    }

    /// <summary>The jetpack state: before each fixed update it turns the pack input into the view's frame.</summary>
    public class FPStateFloating {
        private static readonly FieldInfo PackTarget = typeof(KerbalEVA).GetField("packTgtRPos", BindingFlags.Instance | BindingFlags.NonPublic);
        public void evtHook_PreOnFixedUpdate(KerbalEVA eva) {
            var view = FlightCamera.fetch == null ? eva.transform : FlightCamera.fetch.transform;
            var axis = new Vector3((GameSettings.EVA_Pack_right.GetKey() ? 1f : 0f) - (GameSettings.EVA_Pack_left.GetKey() ? 1f : 0f),
                (GameSettings.EVA_Pack_up.GetKey() ? 1f : 0f) - (GameSettings.EVA_Pack_down.GetKey() ? 1f : 0f),
                (GameSettings.EVA_Pack_forward.GetKey() ? 1f : 0f) - (GameSettings.EVA_Pack_back.GetKey() ? 1f : 0f));
            PackTarget.SetValue(eva, view.TransformDirection(axis));
        }
    }

    /// <summary>Hooks the bound (low-gravity hop) states so a falling bound lands back in idle; run once for each EVA kerbal.</summary>
    public static class EVABoundFix {
        public static readonly List<KerbalEVA> hooked = new List<KerbalEVA>();
        public static void Hook(KerbalEVA eva) {
            eva.On_bound_fall.GoToStateOnEvent = eva.st_bound_fl;
            eva.On_bound_land.GoToStateOnEvent = eva.st_idle_gr;
            hooked.Add(eva);
        }
    }
}
