/*
 * Harmony patches that change EVA movement, heading and camera behaviour while the ThroughTheEyes
 * first-person mod drives the active kerbal, plus one editor highlight hook.
 * ThroughTheEyesControlApi resolves that mod's types, fields and methods once by reflection. The
 * patch classes then ask it whether first-person view currently shows a grounded kerbal the
 * overrides apply to. When it does, movement input runs in character-frame mode with
 * rotate-on-move off, and BeginCamera and EndCamera fold the internal camera's yaw into the
 * kerbal's body. The mod's own walk turning, idle anchoring and jetpack input are also replaced.
 * Heading and mouse-lock state per camera manager live in weak tables keyed by that object, so
 * they go away with it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ShineFix
{
    /// <summary>
    /// The prefix returns void, so the stock highlightSelected always runs after the part and reset
    /// flag are passed to Runtime.SetEditorPartHighlight.
    /// </summary>
    [HarmonyPatch(typeof(EditorLogic), "highlightSelected")]
    static class EditorPartHighlight
    {
        static void Prefix(Part part, bool reset) { Runtime.SetEditorPartHighlight(part, reset); }
    }

    /// <summary>
    /// The target is chosen at runtime, and Prepare decides whether the patch is applied at all.
    /// </summary>
    [HarmonyPatch]
    static class ThroughTheEyesBoundStartup
    {
        static MethodInfo target;

        /// <summary>
        /// The patch is applied only when settings ask for ThroughTheEyes and
        /// FirstPerson.EVABoundFix.Hook(KerbalEVA) exists as a static void method in an assembly
        /// named ThroughTheEyes. The found method is cached in target, both for TargetMethod and
        /// for deferral.
        /// </summary>
        static bool Prepare()
        {
            if (!Settings.Needs("ThroughTheEyes")) return false;
            var owner = AccessTools.TypeByName("FirstPerson.EVABoundFix");
            target = owner == null ? null : AccessTools.Method(owner, "Hook", new[] { typeof(KerbalEVA) });
            return target != null && target.IsStatic && target.ReturnType == typeof(void) &&
                owner.Assembly.GetName().Name == "ThroughTheEyes";
        }

        static MethodBase TargetMethod() { return target; }

        /// <summary>
        /// Hook may run only once the kerbal's state machine has started and the bound fall and
        /// land events and the bound and idle floating states exist. Any null in that chain counts
        /// as not ready.
        /// </summary>
        internal static bool Ready(KerbalEVA actor)
        {
            return actor != null && actor.fsm != null && actor.fsm.Started && actor.On_bound_fall != null &&
                actor.On_bound_land != null && actor.st_bound_fl != null && actor.st_idle_fl != null;
        }

        /// <summary>
        /// __0 binds by position to Hook's single KerbalEVA argument. With the feature off, the
        /// original runs untouched; a null kerbal skips it. A kerbal that is not ready is handed,
        /// together with the cached method, to Runtime.DeferEvaBoundStartup, and the original is
        /// skipped for now.
        /// </summary>
        static bool Prefix(KerbalEVA __0)
        {
            if (!Runtime.IsEnabled || !Runtime.Options.evaStrafeOverride) return true;
            if (__0 == null) return false;
            if (Ready(__0)) return true;
            Runtime.DeferEvaBoundStartup(__0, target);
            return false;
        }
    }


    [HarmonyPatch(typeof(KerbalEVA), "HandleMovementInput")]
    static class EvaControls
    {
        /// <summary>
        /// If the private field tgtFwd cannot be found, Applies returns false, so every movement
        /// override stays off.
        /// </summary>
        static readonly FieldInfo TargetForward = AccessTools.Field(typeof(KerbalEVA), "tgtFwd");

        /// <summary>
        /// True only in flight, for the active vessel's kerbal when it is landed or splashed, off
        /// jetpack, ladder and ragdoll, with a started state machine, and shown in first person by
        /// ThroughTheEyes. It also requires one of the listed ground idle, walk, run, bound,
        /// heading-acquire or swim states; any other state leaves the stock controls alone.
        /// </summary>
        internal static bool Applies(KerbalEVA actor)
        {
            if (actor == null || Runtime.Options == null || !Runtime.Options.enabled || !Runtime.Options.evaStrafeOverride ||
                TargetForward == null || !HighLogic.LoadedSceneIsFlight || actor.vessel == null ||
                actor.vessel != FlightGlobals.ActiveVessel || !actor.vessel.LandedOrSplashed ||
                actor.JetpackDeployed || actor.OnALadder || actor.isRagdoll || actor.fsm == null ||
                !actor.fsm.Started || !ThroughTheEyesControlApi.FirstPersonActor(actor)) return false;
            var state = actor.fsm.CurrentState;
            return state == actor.st_idle_gr || state == actor.st_idle_b_gr ||
                state == actor.st_walk_acd || state == actor.st_walk_fps ||
                state == actor.st_run_acd || state == actor.st_run_fps ||
                state == actor.st_bound_gr_acd || state == actor.st_bound_gr_fps ||
                state == actor.st_heading_acquire || state == actor.st_swim_idle || state == actor.st_swim_fwd;
        }

        /// <summary>
        /// Checks whether either stock sideways EVA key is held this frame.
        /// </summary>
        internal static bool LateralInput()
        {
            return GameSettings.EVA_left.GetKey() || GameSettings.EVA_right.GetKey();
        }

        internal static void HoldForward(KerbalEVA actor)
        {
            if (TargetForward != null) TargetForward.SetValue(actor, actor.transform.forward);
        }

        /// <summary>
        /// A snapshot taken by Prefix that Harmony passes to Postfix and Finalizer of the same
        /// call; null means the override did not apply.
        /// </summary>
        internal sealed class State
        {
            internal bool toggle, frame, rotate, lateral;
        }

        /// <summary>
        /// Saves the kerbal's toggle and frame flags, the global rotate-on-move setting and whether
        /// a sideways key is held. It then forces character-frame movement with rotate-on-move off
        /// for the stock method. The toggle flag is false only on the frame the toggle key goes
        /// down and true otherwise. EVA_ROTATE_ON_MOVE is a shared game setting, so Finalizer has
        /// to put it back.
        /// </summary>
        static void Prefix(KerbalEVA __instance, out State __state)
        {
            __state = null;
            if (!Applies(__instance)) return;
            __state = new State {
                toggle = __instance.CharacterFrameModeToggle,
                frame = __instance.CharacterFrameMode,
                rotate = GameSettings.EVA_ROTATE_ON_MOVE,
                lateral = LateralInput()
            };
            __instance.CharacterFrameModeToggle = !GameSettings.EVA_ToggleMovementMode.GetKeyDown();
            __instance.CharacterFrameMode = true;
            GameSettings.EVA_ROTATE_ON_MOVE = false;
        }

        /// <summary>
        /// Forces character-frame mode on again after the stock method. If the first-person view
        /// owns the kerbal, the mouse heading becomes tgtFwd and deltaHdg is left alone. Otherwise
        /// a held sideways key pins tgtFwd to the current forward, so the step does not swing the
        /// body.
        /// </summary>
        static void Postfix(KerbalEVA __instance, State __state)
        {
            if (__state == null) return;
            __instance.CharacterFrameMode = true;
            if (ThroughTheEyesControlApi.Owns(__instance)) ThroughTheEyesControlApi.ApplyNativeMouseHeading(__instance, false);
            else if (__state.lateral) HoldForward(__instance);
        }

        /// <summary>
        /// Runs whether or not the stock method threw, so the global rotate-on-move setting and the
        /// toggle flag are always restored. The frame flag is restored only after an exception,
        /// because a normal run keeps it forced on. Returning __exception rethrows it; it is null
        /// after a normal run, which lets the call finish.
        /// </summary>
        static Exception Finalizer(KerbalEVA __instance, State __state, Exception __exception)
        {
            if (__state != null)
            {
                GameSettings.EVA_ROTATE_ON_MOVE = __state.rotate;
                __instance.CharacterFrameModeToggle = __state.toggle;
                if (__exception != null) __instance.CharacterFrameMode = __state.frame;
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(KerbalEVA), "UpdateHeading")]
    static class EvaHeadingControls
    {
        static readonly FieldInfo DeltaHeading = AccessTools.Field(typeof(KerbalEVA), "deltaHdg");

        /// <summary>
        /// For an owned kerbal, the mouse heading sets tgtFwd, tgtUp and deltaHdg, and the stock
        /// UpdateHeading still runs. For other overridden kerbals with a sideways key held, the
        /// stock method is skipped whenever SuppressYaw succeeds.
        /// </summary>
        static bool Prefix(KerbalEVA __instance)
        {
            if (ThroughTheEyesControlApi.Owns(__instance)) { ThroughTheEyesControlApi.ApplyNativeMouseHeading(__instance, true); return true; }
            if (!EvaControls.Applies(__instance) || !EvaControls.LateralInput()) return true;
            return !SuppressYaw(__instance);
        }

        /// <summary>
        /// Zeroes deltaHdg and removes only the spin about the kerbal's up axis, keeping any
        /// tilting spin. Returns false, so stock heading code runs, when there is no rigidbody or
        /// fUp has zero length. Normalizing a zero vector gives zero, which fails the 0.5
        /// squared-length test that any unit vector passes.
        /// </summary>
        internal static bool SuppressYaw(KerbalEVA actor)
        {
            var body = actor.part.Rigidbody;
            Vector3 up = actor.fUp.normalized;
            if (body == null || up.sqrMagnitude < 0.5f) return false;
            if (DeltaHeading != null) DeltaHeading.SetValue(actor, 0f);
            body.angularVelocity = Vector3.ProjectOnPlane(body.angularVelocity, up);
            return true;
        }
    }

    /// <summary>
    /// Reflection bridge to the ThroughTheEyes mod, plus the heading and mouse-look bookkeeping the
    /// patches share.
    /// </summary>
    static class ThroughTheEyesControlApi
    {
        /// <summary>
        /// For each camera manager view, the world direction the mouse is steering toward.
        /// </summary>
        static readonly ConditionalWeakTable<object, Heading> headings = new ConditionalWeakTable<object, Heading>();
        /// <summary>
        /// For each view, whether mouse look was locked before EnterMouseLook and whether
        /// EnterMouseLook changed it.
        /// </summary>
        static readonly ConditionalWeakTable<object, MouseLease> mouseLeases = new ConditionalWeakTable<object, MouseLease>();
        static readonly ConditionalWeakTable<object, Heading>.CreateValueCallback createHeading = CreateHeading;
        static readonly FieldInfo CameraYaw = AccessTools.Field(typeof(InternalCamera), "currentRot");
        static readonly FieldInfo TargetForward = AccessTools.Field(typeof(KerbalEVA), "tgtFwd");
        static readonly FieldInfo TargetUp = AccessTools.Field(typeof(KerbalEVA), "tgtUp");
        static readonly FieldInfo DeltaHeading = AccessTools.Field(typeof(KerbalEVA), "deltaHdg");
        static readonly FieldInfo PackTarget = AccessTools.Field(typeof(KerbalEVA), "packTgtRPos");
        static readonly FieldInfo CommandRotation = AccessTools.Field(typeof(KerbalEVA), "cmdRot");
        static readonly FieldInfo ManualAxis = AccessTools.Field(typeof(KerbalEVA), "manualAxisControl");
        static readonly MethodInfo RemoveAnchor = AccessTools.Method(typeof(KerbalEVA), "RemoveRBAnchor", Type.EmptyTypes);

        /// <summary>
        /// Mod methods used as Harmony targets. FloatingInput is optional and is left out of the
        /// availability check.
        /// </summary>
        internal static MethodInfo FixedUpdate;
        internal static MethodInfo ResetOrientation;
        internal static MethodInfo UpdateHeading;
        internal static MethodInfo ModifiedHeading;
        internal static MethodInfo ApplyForward;
        internal static MethodInfo ApplyNoForward;
        internal static MethodInfo CameraUpdate;
        internal static MethodInfo CameraEnter;
        internal static MethodInfo CameraExit;
        internal static MethodInfo OwnerDestroy;
        internal static MethodInfo FloatingInput;

        static FieldInfo manager, camera, firstPerson, actor, walkForward, currentTurn, ownerInstance;
        /// <summary>
        /// attempted makes Resolve do its work once; available caches the result.
        /// </summary>
        static bool attempted, available;

        sealed class Heading
        {
            internal KerbalEVA actor;
            internal Vector3 forward;
            /// <summary>
            /// The camera yaw at the moment forward was last written; BeginCamera uses it to notice
            /// yaw changes made elsewhere.
            /// </summary>
            internal float lastYaw;
        }

        sealed class MouseLease
        {
            internal bool originalLocked, changed;
        }

        static Heading CreateHeading(object key) { return new Heading(); }

        /// <summary>
        /// After the first call, this returns the cached result even if settings change later. The
        /// walk/run state type must come from the ThroughTheEyes assembly. Every required field
        /// must have the expected type: imgr of the owner type, a static instance, a bool
        /// isFirstPerson, a KerbalEVA currentfpeva, a Vector3 walk_start_fwd and a float
        /// current_turn. Every required method must be a void instance method. A single mismatch
        /// disables all dependent patches.
        /// </summary>
        internal static bool Resolve()
        {
            if (attempted) return available;
            attempted = true;
            if (!Settings.Needs("ThroughTheEyes")) return false;
            var fsm = AccessTools.TypeByName("FirstPerson.FPStateWalkRun");
            var owner = AccessTools.TypeByName("FirstPerson.FirstPersonEVA");
            var view = AccessTools.TypeByName("FirstPerson.FirstPersonCameraManager");
            if (fsm == null || owner == null || view == null || fsm.Assembly.GetName().Name != "ThroughTheEyes") return false;
            manager = AccessTools.Field(fsm, "imgr");
            camera = AccessTools.Field(owner, "fpCameraManager");
            ownerInstance = AccessTools.Field(owner, "instance");
            firstPerson = AccessTools.Field(view, "isFirstPerson");
            actor = AccessTools.Field(view, "currentfpeva");
            walkForward = AccessTools.Field(fsm, "walk_start_fwd");
            currentTurn = AccessTools.Field(fsm, "current_turn");
            FixedUpdate = AccessTools.Method(fsm, "evt_OnFixedUpdate", new[] { typeof(object), typeof(EventArgs) });
            ResetOrientation = AccessTools.Method(fsm, "ResetControlOrientation", new[] { typeof(KerbalEVA) });
            UpdateHeading = AccessTools.Method(fsm, "Replacement_UpdateHeading", new[] { typeof(KerbalEVA) });
            ModifiedHeading = AccessTools.Method(fsm, "ApplyModifiedDeltaHeading", new[] { typeof(KerbalEVA) });
            ApplyForward = AccessTools.Method(fsm, "ApplyKerbalForwardTarget", new[] { typeof(KerbalEVA) });
            ApplyNoForward = AccessTools.Method(fsm, "ApplyNoForwardTarget", new[] { typeof(KerbalEVA) });
            CameraUpdate = AccessTools.Method(view, "update", Type.EmptyTypes);
            CameraEnter = AccessTools.Method(view, "SetFirstPersonCameraSettings", new[] { typeof(KerbalEVA) });
            CameraExit = AccessTools.Method(view, "resetCamera", new[] { typeof(Vessel) });
            OwnerDestroy = AccessTools.Method(owner, "OnDestroy", Type.EmptyTypes);
            FloatingInput = AccessTools.Method(AccessTools.TypeByName("FirstPerson.FPStateFloating"),
                "evtHook_PreOnFixedUpdate", new[] { typeof(KerbalEVA) });
            available = manager != null && manager.FieldType == owner &&
                camera != null && camera.FieldType == view && ownerInstance != null &&
                ownerInstance.IsStatic && ownerInstance.FieldType == owner &&
                firstPerson != null && firstPerson.FieldType == typeof(bool) &&
                actor != null && actor.FieldType == typeof(KerbalEVA) && walkForward != null &&
                walkForward.FieldType == typeof(Vector3) && currentTurn != null && currentTurn.FieldType == typeof(float) &&
                CameraYaw != null && TargetForward != null && TargetUp != null && DeltaHeading != null &&
                Valid(FixedUpdate) && Valid(ResetOrientation) && Valid(UpdateHeading) &&
                Valid(ModifiedHeading) && Valid(ApplyForward) && Valid(ApplyNoForward) &&
                Valid(CameraUpdate) && Valid(CameraEnter) && Valid(CameraExit) && Valid(OwnerDestroy);
            return available;
        }

        static bool Valid(MethodInfo method) { return method != null && !method.IsStatic && method.ReturnType == typeof(void); }
        static bool MouseLookEnabled() { return Runtime.Options != null && Runtime.Options.enabled && Runtime.Options.evaStrafeOverride && Runtime.Options.evaMouseLook; }

        /// <summary>
        /// Acts at most once per view, because an existing lease returns early. It records the lock
        /// state and locks mouse look only if it was unlocked, marking the lease changed. A lock
        /// the player already had is therefore never undone later.
        /// </summary>
        internal static void EnterMouseLook(object view)
        {
            if (!Resolve() || view == null || !MouseLookEnabled() || !(bool)firstPerson.GetValue(view)) return;
            MouseLease existing;
            if (mouseLeases.TryGetValue(view, out existing)) return;
            var actor = ThroughTheEyesControlApi.actor.GetValue(view) as KerbalEVA;
            if (!EvaControls.Applies(actor)) return;
            var lease = new MouseLease { originalLocked = CameraMouseLook.MouseLocked };
            lease.changed = !lease.originalLocked;
            mouseLeases.Add(view, lease);
            if (lease.changed) CameraMouseLook.SetMouseLook(true);
        }

        /// <summary>
        /// Drops the lease and the stored heading, so the next entry rebuilds the heading from the
        /// camera. It unlocks only if this lease did the locking and the mouse is still locked. In
        /// that case originalLocked is false.
        /// </summary>
        internal static void ExitMouseLook(object view)
        {
            MouseLease lease;
            if (view == null || !mouseLeases.TryGetValue(view, out lease)) return;
            mouseLeases.Remove(view);
            headings.Remove(view);
            if (lease.changed && CameraMouseLook.MouseLocked) CameraMouseLook.SetMouseLook(lease.originalLocked);
        }

        /// <summary>
        /// Releases the lease for the camera manager of the given owner object.
        /// </summary>
        internal static void DestroyOwner(object owner) { if (owner != null && camera != null) ExitMouseLook(camera.GetValue(owner)); }
        /// <summary>
        /// Releases the lease for the camera manager of the mod's static owner instance.
        /// </summary>
        internal static void ReleaseMouseLook() { if (Resolve()) { var owner = ownerInstance.GetValue(null); if (owner != null) ExitMouseLook(camera.GetValue(owner)); } }

        /// <summary>
        /// Unlike Owns, this does not call EvaControls.Applies, which itself calls this method, so
        /// the two never recurse.
        /// </summary>
        internal static bool FirstPersonActor(KerbalEVA eva)
        {
            if (!Resolve() || eva == null) return false;
            var owner = ownerInstance.GetValue(null);
            var view = owner == null ? null : camera.GetValue(owner);
            return view != null && (bool)firstPerson.GetValue(view) && actor.GetValue(view) as KerbalEVA == eva;
        }

        /// <summary>
        /// Reaches the view through the state instance's imgr field rather than the static owner;
        /// returns null when the view is not in first person.
        /// </summary>
        internal static KerbalEVA ActiveActor(object instance)
        {
            var view = View(instance);
            return view == null || !(bool)firstPerson.GetValue(view) ? null : actor.GetValue(view) as KerbalEVA;
        }

        static object View(object instance)
        {
            if (!Resolve() || instance == null) return null;
            var owner = manager.GetValue(instance);
            return owner == null ? null : camera.GetValue(owner);
        }

        /// <summary>
        /// The FirstPersonActor match plus every EvaControls.Applies condition.
        /// </summary>
        internal static bool Owns(KerbalEVA eva)
        {
            if (!Resolve() || !EvaControls.Applies(eva)) return false;
            var owner = ownerInstance.GetValue(null);
            var view = owner == null ? null : camera.GetValue(owner);
            return view != null && (bool)firstPerson.GetValue(view) && actor.GetValue(view) as KerbalEVA == eva;
        }

        /// <summary>
        /// The same first-person match, but for a deployed jetpack on the unpacked active vessel;
        /// it also requires the mouse-look option.
        /// </summary>
        internal static bool JetpackOwns(KerbalEVA eva)
        {
            if (!Resolve() || !MouseLookEnabled() || !HighLogic.LoadedSceneIsFlight || eva == null ||
                eva.vessel == null || eva.vessel.packed || !eva.JetpackDeployed || eva.vessel != FlightGlobals.ActiveVessel ||
                eva.OnALadder || eva.isRagdoll) return false;
            var owner = ownerInstance.GetValue(null);
            var view = owner == null ? null : camera.GetValue(owner);
            return view != null && (bool)firstPerson.GetValue(view) && actor.GetValue(view) as KerbalEVA == eva;
        }

        /// <summary>
        /// Pause or an EVA input lock zeroes both translation and roll. Example: forward plus right
        /// gives (1,0,1), length about 1.414, which is clamped to about (0.707,0,0.707) so
        /// diagonals are not faster. The result is then turned into world space. cmdRot is the
        /// kerbal's up axis scaled by a roll of -1, 0 or 1.
        /// </summary>
        internal static void JetpackInput(KerbalEVA eva)
        {
            bool locked = FlightDriver.Pause || InputLockManager.IsLocked(ControlTypes.EVA_INPUT);
            Vector3 axis = Vector3.zero;
            if (!locked)
            {
                axis.x = (GameSettings.EVA_Pack_right.GetKey() ? 1f : 0f) - (GameSettings.EVA_Pack_left.GetKey() ? 1f : 0f);
                axis.y = (GameSettings.EVA_Pack_up.GetKey() ? 1f : 0f) - (GameSettings.EVA_Pack_down.GetKey() ? 1f : 0f);
                axis.z = (GameSettings.EVA_Pack_forward.GetKey() ? 1f : 0f) - (GameSettings.EVA_Pack_back.GetKey() ? 1f : 0f);
            }
            float roll = locked ? 0f :
                (GameSettings.ROLL_RIGHT.GetKey() ? 1f : 0f) - (GameSettings.ROLL_LEFT.GetKey() ? 1f : 0f);
            PackTarget.SetValue(eva, eva.transform.TransformDirection(Vector3.ClampMagnitude(axis, 1f)));
            ManualAxis.SetValue(eva, true);
            CommandRotation.SetValue(eva, eva.transform.up * roll);
        }

        internal static bool Applies(object instance, KerbalEVA eva)
        {
            return eva != null && ActiveActor(instance) == eva && EvaControls.Applies(eva);
        }

        /// <summary>
        /// Resets the mod's walk start direction to the body's current forward and its turn to
        /// zero, so no turn accumulates in the mod while these controls apply.
        /// </summary>
        internal static void Rebase(object instance, KerbalEVA eva)
        {
            walkForward.SetValue(instance, eva.transform.forward);
            currentTurn.SetValue(instance, 0f);
        }

        /// <summary>
        /// Falls back to the transform's up when fUp has zero length.
        /// </summary>
        static Vector3 Up(KerbalEVA eva)
        {
            Vector3 up = eva.fUp.normalized;
            return up.sqrMagnitude > 0.5f ? up : eva.transform.up;
        }

        /// <summary>
        /// True for an owned idle kerbal, with input neither paused nor locked, when the body's
        /// forward and the stored heading differ by more than 0.25 degrees on the ground plane.
        /// </summary>
        internal static bool IdleMouseTurn(KerbalEVA eva)
        {
            if (!Owns(eva) || FlightDriver.Pause || InputLockManager.IsLocked(ControlTypes.EVA_INPUT)) return false;
            if (eva.fsm.CurrentState != eva.st_idle_gr && eva.fsm.CurrentState != eva.st_idle_b_gr) return false;
            var owner = ownerInstance.GetValue(null);
            var view = owner == null ? null : camera.GetValue(owner);
            if (view == null) return false;
            Vector3 up = Up(eva);
            return Vector3.Angle(Vector3.ProjectOnPlane(eva.transform.forward, up), Vector3.ProjectOnPlane(GetHeading(view, eva).forward, up)) > 0.25f;
        }

        /// <summary>
        /// The entry is created on first use and reseeded whenever the kerbal changes. The new
        /// forward is the body's flat forward rotated by the current camera yaw, or by 0 without an
        /// InternalCamera. For example, a yaw of 20 gives a heading 20 degrees around up from the
        /// body.
        /// </summary>
        static Heading GetHeading(object view, KerbalEVA eva)
        {
            Heading heading = headings.GetValue(view, createHeading);
            if (heading.actor != eva)
            {
                Vector3 up = Up(eva), local = Vector3.ProjectOnPlane(eva.transform.forward, up).normalized;
                float yaw = InternalCamera.Instance == null ? 0f : (float)CameraYaw.GetValue(InternalCamera.Instance);
                heading.actor = eva; heading.forward = Quaternion.AngleAxis(yaw, up) * local; heading.lastYaw = yaw;
            }
            return heading;
        }
        internal static void ApplyMouseHeading(object instance, KerbalEVA eva, bool updateDelta) { ApplyHeading(View(instance), eva, updateDelta); }
        internal static void ApplyNativeMouseHeading(KerbalEVA eva, bool updateDelta) { var owner = ownerInstance.GetValue(null); if (owner != null) ApplyHeading(camera.GetValue(owner), eva, updateDelta); }
        /// <summary>
        /// If the stored heading lies along up, its flat projection is zero and the body's forward
        /// is used instead. deltaHdg gets the unsigned angle between body and target; a heading 40
        /// degrees to either side gives 40.
        /// </summary>
        static void ApplyHeading(object view, KerbalEVA eva, bool updateDelta)
        {
            if (view == null) return;
            Vector3 up = Up(eva), forward = Vector3.ProjectOnPlane(GetHeading(view, eva).forward, up).normalized;
            if (forward.sqrMagnitude < 0.5f) forward = eva.transform.forward;
            TargetUp.SetValue(eva, up); TargetForward.SetValue(eva, forward);
            if (updateDelta) DeltaHeading.SetValue(eva, Vector3.Angle(Vector3.ProjectOnPlane(eva.transform.forward, up), forward));
        }

        /// <summary>
        /// The camera limits as BeginCamera found them, plus the view, kerbal and up axis that
        /// EndCamera needs.
        /// </summary>
        internal sealed class CameraState
        {
            internal InternalCamera camera;
            internal float maxRot, maxPitch, minPitch;
            internal object view;
            internal KerbalEVA actor;
            internal Vector3 up;
        }

        internal static CameraState BeginCamera(object view)
        {
            if (!Resolve() || view == null) return null;
            // Without mouse look, outside flight or outside first person, any lease is released
            // and null is returned.
            if (!MouseLookEnabled() || !HighLogic.LoadedSceneIsFlight || !(bool)firstPerson.GetValue(view)) { ExitMouseLook(view); return null; }
            var actor = (bool)firstPerson.GetValue(view) ? ThroughTheEyesControlApi.actor.GetValue(view) as KerbalEVA : null;
            if (!EvaControls.Applies(actor) || InternalCamera.Instance == null) {
                ExitMouseLook(view);
                // A first-person jetpack kerbal gets the mouse unlocked.
                if (JetpackOwns(actor) && CameraMouseLook.MouseLocked) CameraMouseLook.SetMouseLook(false);
                return null;
            }
            EnterMouseLook(view);
            Vector3 up = Up(actor), local = Vector3.ProjectOnPlane(actor.transform.forward, up).normalized;
            Heading heading = GetHeading(view, actor);
            InternalCamera camera = InternalCamera.Instance;
            float yaw = (float)CameraYaw.GetValue(camera);
            // A yaw change of more than 0.001 degrees since the last write means the camera was
            // turned elsewhere, so the heading is rebuilt from that yaw relative to the body.
            if (Mathf.Abs(Mathf.DeltaAngle(heading.lastYaw, yaw)) > 0.001f) heading.forward = Quaternion.AngleAxis(yaw, up) * local;
            // Re-expresses the heading relative to the current body. For example, a heading 30
            // degrees right with the body since turned 10 degrees right gives a yaw of 20.
            CameraYaw.SetValue(camera, Vector3.SignedAngle(local, heading.forward, up));
            CameraState state = new CameraState {
                camera = camera, maxRot = camera.maxRot, maxPitch = camera.maxPitch,
                minPitch = camera.minPitch, view = view, actor = actor, up = up
            };
            // Yaw becomes unlimited and pitch is limited to 89.9 degrees either way; the earlier
            // limits are kept in the returned state.
            camera.maxRot = float.MaxValue; camera.maxPitch = 89.9f; camera.minPitch = -89.9f;
            return state;
        }

        internal static void EndCamera(CameraState state)
        {
            if (state == null || state.actor == null || state.camera == null) return;
            // The yaw the camera ended with; the heading is rebuilt from it before anything else.
            float yaw = (float)CameraYaw.GetValue(state.camera);
            Vector3 body = Vector3.ProjectOnPlane(state.actor.transform.forward, state.up), local = body.normalized;
            Heading heading = GetHeading(state.view, state.actor);
            heading.forward = Quaternion.AngleAxis(yaw, state.up) * local; heading.lastYaw = yaw;
            // When the controls do not apply or input is paused or locked, the camera keeps its
            // yaw, the heading remembers it and the body is not turned.
            if (!EvaControls.Applies(state.actor) || FlightDriver.Pause || InputLockManager.IsLocked(ControlTypes.EVA_INPUT)) return;
            var rigidbody = state.actor.part.Rigidbody;
            if (rigidbody == null || rigidbody.isKinematic) return;
            // Example: a yaw of 15 removes the anchor and rotates the body 15 degrees about up.
            // Both rigidbody and transform are set, so they agree at once, and the body is woken.
            if (Mathf.Abs(yaw) > 0.001f) {
                if (RemoveAnchor != null) RemoveAnchor.Invoke(state.actor, null);
                Quaternion rotation = Quaternion.AngleAxis(yaw, state.up) * state.actor.transform.rotation;
                rigidbody.rotation = rotation; state.actor.transform.rotation = rotation; rigidbody.WakeUp();
            }
            rigidbody.angularVelocity = Vector3.ProjectOnPlane(rigidbody.angularVelocity, state.up);
            // The body now faces where the camera looked, so the yaw returns to zero and the view
            // direction stays the same.
            CameraYaw.SetValue(state.camera, 0f);
            heading.forward = Vector3.ProjectOnPlane(state.actor.transform.forward, state.up).normalized; heading.lastYaw = 0f;
            // A target equal to the new forward with zero deltaHdg keeps stock heading code from
            // turning the body back.
            TargetForward.SetValue(state.actor, heading.forward); DeltaHeading.SetValue(state.actor, 0f);
            // Updates the internal camera and copies its rotation to the flight camera so the new
            // orientation shows right away.
            state.camera.UpdateState(); FlightCamera.fetch.transform.localRotation = state.camera.transform.localRotation;
        }
    }

    /// <summary>
    /// Replaces the mod's floating input hook while JetpackOwns holds, writing translation and roll
    /// straight into the kerbal and skipping the original.
    /// </summary>
    [HarmonyPatch]
    static class ThroughTheEyesJetpackControls
    {
        static bool Prepare() { return ThroughTheEyesControlApi.Resolve() && ThroughTheEyesControlApi.FloatingInput != null; }
        static MethodBase TargetMethod() { return ThroughTheEyesControlApi.FloatingInput; }
        static bool Prefix(KerbalEVA eva)
        {
            if (!ThroughTheEyesControlApi.JetpackOwns(eva)) return true;
            ThroughTheEyesControlApi.JetpackInput(eva);
            return false;
        }
    }

    /// <summary>
    /// While IdleMouseTurn holds, the rigidbody anchor is removed and stock anchoring is skipped,
    /// so an idle body can turn toward the mouse heading.
    /// </summary>
    [HarmonyPatch(typeof(KerbalEVA), "AnchorUpdate")]
    static class ThroughTheEyesIdleAnchor
    {
        static readonly MethodInfo RemoveAnchor = AccessTools.Method(typeof(KerbalEVA), "RemoveRBAnchor", Type.EmptyTypes);
        static bool Prefix(KerbalEVA __instance)
        {
            if (RemoveAnchor == null || !ThroughTheEyesControlApi.IdleMouseTurn(__instance)) return true;
            RemoveAnchor.Invoke(__instance, null);
            return false;
        }
    }

    /// <summary>
    /// While the overrides apply, the mod's walk/run fixed update is skipped and only its turn
    /// state is rebased; otherwise it runs normally.
    /// </summary>
    [HarmonyPatch]
    static class ThroughTheEyesTurnAccumulator
    {
        static bool Prepare() { return ThroughTheEyesControlApi.Resolve(); }
        static MethodBase TargetMethod() { return ThroughTheEyesControlApi.FixedUpdate; }

        static bool Prefix(object __instance)
        {
            var eva = ThroughTheEyesControlApi.ActiveActor(__instance);
            if (!ThroughTheEyesControlApi.Applies(__instance, eva)) return true;
            ThroughTheEyesControlApi.Rebase(__instance, eva);
            return false;
        }
    }

}
