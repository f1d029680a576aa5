using System.Linq;
using FirstPerson;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ShineFix.Tests {
    public class EvaControlTests {
        /// <summary>
        /// Loads the main menu before flight, then runs five frames so the kerbal has settled
        /// before a test reads its heading or position.
        /// </summary>
        static KerbalEVA Eva(Game game) {
            var host = game.Start();
            host.LoadScene(GameScenes.MAINMENU);
            host.LoadScene(GameScenes.FLIGHT);
            var eva = host.LaunchEva("kerbalEVA", new ProtoCrewMember("Jebediah Kerman"));
            host.Frames(5);
            return eva;
        }
        /// <summary>
        /// Yaw in degrees, 0 to 360. Callers compare headings with Mathf.DeltaAngle so a wrap does
        /// not read as a big turn; 359 to 1 gives 2.
        /// </summary>
        static float Heading(KerbalEVA eva) { return eva.transform.rotation.eulerAngles.y; }

        [Fact]
        public void WithoutThroughTheEyesTheSideKeysTurnTheKerbal() {
            using (var game = new Game("zzz_Deferred")) {
                var eva = Eva(game);
                var before = Heading(eva);
                Input.Press(KeyCode.A);
                // Releasing in finally keeps the key from staying held if Run throws.
                try { game.Host.Run(0.5f); } finally { Input.Release(KeyCode.A); }
                // A turn of more than 10 degrees in half a second shows that A steers the kerbal
                // when first-person controls are off.
                Assert.True(Mathf.Abs(Mathf.DeltaAngle(before, Heading(eva))) > 10f);
            }
        }

        [Fact]
        public void InFirstPersonTheSideKeysStrafeAndTheMouseTurnsTheKerbal() {
            using (var game = new Game("zzz_Deferred", "ThroughTheEyes")) {
                var eva = Eva(game);
                FirstPersonEVA.instance.fpCameraManager.SetFirstPersonCameraSettings(eva);
                // The mouse lock is only expected after a frame has run in first person.
                game.Host.Frames(1);
                Assert.True(CameraMouseLook.MouseLocked);
                var before = Heading(eva);
                var position = eva.transform.position;
                Input.Press(KeyCode.A);
                try { game.Host.Run(0.5f); } finally { Input.Release(KeyCode.A); }
                // Heading is unchanged to two places while the kerbal moves more than 0.2, so A
                // strafes instead of turning.
                Assert.Equal(0f, Mathf.DeltaAngle(before, Heading(eva)), 2);
                Assert.True((eva.transform.position - position).magnitude > 0.2f);
                // deltaHdg is private and read by reflection. It must stay zero, so the stock turn
                // input is not fed while strafing.
                Assert.Equal(0f, (float)AccessTools.Field(typeof(KerbalEVA), "deltaHdg").GetValue(eva), 3);
                // The game's rotate-on-move setting stays on, so strafing does not depend on
                // turning that setting off.
                Assert.True(GameSettings.EVA_ROTATE_ON_MOVE);

                // An axis value of 2 for a single frame must turn the heading by exactly 10
                // degrees. The axis is reset in finally so no later frame adds to it.
                Input.SetAxis("Mouse X", 2f);
                try { game.Host.Frames(1); } finally { Input.SetAxis("Mouse X", 0f); }
                game.Host.Frames(2);
                Assert.Equal(10f, Mathf.DeltaAngle(before, Heading(eva)), 2);

                game.Host.Frames(1);
                // Single requires that the launcher holds exactly one button. The label pressed
                // must match the window's toggle text.
                KSP.UI.Screens.ApplicationLauncher.Instance.buttons.Single().Click();
                GUIHost.Press("Enable first-person EVA controls");
                game.Host.Frames(1);
                Assert.False(Runtime.Options.evaStrafeOverride);
                Assert.False(Runtime.Options.evaMouseLook);
                Assert.False(CameraMouseLook.MouseLocked);
                Input.Press(KeyCode.A);
                try { game.Host.Run(0.5f); } finally { Input.Release(KeyCode.A); }
                // The baseline is before + 10 because the mouse turn above already moved the
                // heading.
                Assert.True(Mathf.Abs(Mathf.DeltaAngle(before + 10f, Heading(eva))) > 10f);
            }
        }

        [Fact]
        public void BoundStartupHookWaitsForTheStateMachineForThreeSecondsAtMost() {
            using (var game = new Game("zzz_Deferred", "ThroughTheEyes")) {
                var host = game.Start();
                host.LoadScene(GameScenes.MAINMENU);
                host.LoadScene(GameScenes.FLIGHT);
                // Clears whatever scene loading recorded, so the checks below see only these
                // launches.
                EVABoundFix.hooked.Clear();
                var eva = host.LaunchEva("kerbalEVA", new ProtoCrewMember("Jebediah Kerman"));
                // Hooking waits for the kerbal's state machine, so nothing is recorded at launch
                // and the kerbal appears only after two frames.
                Assert.Empty(EVABoundFix.hooked);
                host.Frames(2);
                Assert.Equal(new[] { eva }, EVABoundFix.hooked);

                var late = host.LaunchEva("kerbalEVA", new ProtoCrewMember("Bill Kerman"));
                // Disabled, the kerbal's state machine does not start. After 3.1 s the 3-second
                // wait has expired, so re-enabling it leaves it unhooked until Hook is called
                // directly.
                late.enabled = false;
                host.Run(3.1f);
                late.enabled = true;
                host.Frames(2);
                Assert.DoesNotContain(late, EVABoundFix.hooked);
                EVABoundFix.Hook(late);
                Assert.Contains(late, EVABoundFix.hooked);
            }
        }

        [Fact]
        public void OverrideAppliesOnlyToALandedFirstPersonWalkerOfTheActiveVessel() {
            using (var game = new Game("zzz_Deferred", "ThroughTheEyes")) {
                var eva = Eva(game);
                Assert.False(EvaControls.Applies(eva));
                FirstPersonEVA.instance.fpCameraManager.SetFirstPersonCameraSettings(eva);
                Assert.True(EvaControls.Applies(eva));
                // Each of these ground, walk, run, bound and swim states counts. The state name
                // labels a failure.
                foreach (var state in new[] { eva.st_idle_gr, eva.st_walk_fps, eva.st_run_acd, eva.st_bound_gr_fps, eva.st_swim_fwd }) {
                    eva.fsm.CurrentState = state;
                    Assert.True(EvaControls.Applies(eva), state.name);
                }
                // Each condition below is set on its own and reset before the next, so every False
                // comes from that condition alone. Clearing the active vessel comes last because
                // it is not restored.
                eva.fsm.CurrentState = eva.st_idle_fl;
                Assert.False(EvaControls.Applies(eva));
                eva.fsm.CurrentState = eva.st_idle_gr;
                eva.JetpackDeployed = true;
                Assert.False(EvaControls.Applies(eva));
                eva.JetpackDeployed = false;
                eva.OnALadder = true;
                Assert.False(EvaControls.Applies(eva));
                eva.OnALadder = false;
                eva.vessel.LandedOrSplashed = false;
                Assert.False(EvaControls.Applies(eva));
                eva.vessel.LandedOrSplashed = true;
                FlightGlobals.ActiveVessel = null;
                Assert.False(EvaControls.Applies(eva));
            }
        }

        [Fact]
        public void HidingTheKerbalForFirstPersonKeepsRenderersUnderACamera() {
            using (var game = new Game("zzz_Deferred", "ThroughTheEyes")) {
                var eva = Eva(game);
                // The Camera component is disabled, so only having a camera above the renderer,
                // not an active one, keeps the backdrop shown.
                var camera = new GameObject("portrait camera");
                camera.transform.SetParent(eva.transform, false);
                camera.AddComponent<Camera>().enabled = false;
                var shown = ShineFix.Example.Art.Renderer(camera.transform, "portrait backdrop", game.Host.Shaders["KSP/Unlit"], Vector3.zero, Vector3.one);
                FirstPersonEVA.instance.fpCameraManager.SetFirstPersonCameraSettings(eva);
                Assert.True(shown.enabled);
                Assert.False(eva.GetComponentsInChildren<Renderer>().First(r => r.name == "body01").enabled);
            }
        }
    }
}
