using System.Collections.Generic;
using System.Linq;
using FreeIva;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ShineFix.Tests {
    public class FreeIvaTests {
        /// <summary>
        /// One seat and two hatches, on nodes top and bottom. Hatch() picks by node id with Single,
        /// so each id may appear only once.
        /// </summary>
        const string Cabin = "INTERNAL\n{\n name = freeCabin\n MODEL\n {\n  model = TestParts/cabin\n }\n MODULE\n {\n  name = InternalSeat\n  seatTransformName = Seat\n }\n"
            + " MODULE\n {\n  name = InternalModuleFreeIva\n  HATCH\n  {\n   attachNodeId = top\n  }\n  HATCH\n  {\n   attachNodeId = bottom\n  }\n }\n}\n";

        /// <summary>A three-part crewed vessel in flight, each part with a FreeIva interior, viewed from Jebediah's seat in IVA.</summary>
        static Vessel Station(Game game, string settings = null) {
            // Written before the host starts, because Start reads the folder as it stands.
            if (settings != null) game.Folder.Write("GameData/TestParts/bridge.cfg", "SHINEFIX_SETTINGS\n{\n" + settings + "\n}\n");
            var host = Parts.StartWithCabin(game, internalName: "freeCabin", cabin: Cabin);
            host.LoadScene(GameScenes.MAINMENU);
            host.LoadScene(GameScenes.FLIGHT);
            var vessel = host.LaunchVessel("Station", new[] { "Jebediah Kerman", "Bill Kerman", "Valentina Kerman" }.Select(n => new ProtoCrewMember(n)).ToArray(), "testPod", "testPod", "testPod");
            host.Frames(5);
            CameraManager.Instance.SetCameraIVA();
            // The first part's first crew member is the one who unbuckles, so block membership is
            // reckoned from part A.
            KerbalIvaAddon.Instance.ActiveKerbal = vessel.parts[0].protoModuleCrew[0];
            return vessel;
        }
        static FreeIvaHatch Hatch(Part part, string node) { return InternalModuleFreeIva.GetForModel(part.internalModel).Hatches.Single(h => h.attachNodeId == node); }
        /// <summary>
        /// Labels parts by index into "ABC", so it only works for vessels of at most three parts. A
        /// fourth part would throw.
        /// </summary>
        static string[] Block(Vessel vessel) { return vessel.parts.Where(p => Runtime.InFreeIvaBlock(p.internalModel)).Select(p => "ABC"[vessel.parts.IndexOf(p)].ToString()).ToArray(); }
        static ShineFixFreeIva.Bridge Bridge() { return Object.FindObjectOfType<ShineFixFreeIva.Bridge>(); }

        [Fact]
        public void UnbuckledKerbalsBlockFollowsTheConnectedHatches() {
            using (var game = new Game("zzz_Deferred", "FreeIva")) {
                var vessel = Station(game);
                Part a = vessel.parts[0], b = vessel.parts[1], c = vessel.parts[2];
                Hatch(a, "bottom").RefreshConnection();
                Hatch(b, "top").RefreshConnection();
                KerbalIvaAddon.Instance.Unbuckle();
                Assert.True(Runtime.FreeIvaSessionActive);
                Assert.Equal(new[] { "A", "B" }, Block(vessel));
                Assert.True(Runtime.InteriorInUse(b.internalModel));
                Assert.False(Runtime.InteriorInUse(c.internalModel));

                // Connecting B's bottom hatch brings C into the block.
                Hatch(b, "bottom").RefreshConnection();
                Assert.Equal(new[] { "A", "B", "C" }, Block(vessel));

                // Both sides of the A to B link are cleared, but only A's hatch is refreshed. That
                // alone must drop B and C.
                a.FindAttachNode("bottom").attachedPart = null;
                b.FindAttachNode("top").attachedPart = null;
                Hatch(a, "bottom").RefreshConnection();
                Assert.Equal(new[] { "A" }, Block(vessel));

                KerbalIvaAddon.Instance.BuckleInternal();
                Assert.False(Runtime.FreeIvaSessionActive);
                Assert.Empty(Block(vessel));

                // dirtyParts is private. Clearing it first lets Contains show that opening C's
                // hatch marks C, even with no session active.
                var dirty = (HashSet<Part>)AccessTools.Field(typeof(InteriorView), "dirtyParts").GetValue(Object.FindObjectOfType<InteriorView>());
                dirty.Clear();
                Hatch(c, "top").SetOpened(true);
                Assert.Contains(c, dirty);
            }
        }

        [Fact]
        public void ConnectionEventsRefreshOnlyWhenTheConnectedHatchChanges() {
            using (var game = new Game("zzz_Deferred", "FreeIva")) {
                var vessel = Station(game);
                Part a = vessel.parts[0], b = vessel.parts[1];
                Hatch(a, "bottom").RefreshConnection();
                KerbalIvaAddon.Instance.Unbuckle();
                game.Host.Frames(2);
                var avatarBody = Bridge().AvatarRoot.GetComponentsInChildren<Renderer>(true).First(r => r.name == "body01");
                var suit = a.protoModuleCrew[0].KerbalRef.GetComponentsInChildren<Renderer>(true).First(r => r.name == "body01");
                // A new material is assigned rather than edited, so Same and NotSame tell whether
                // the avatar copied the suit again.
                var recoloured = new Material(suit.sharedMaterial) { name = "recoloured suit" };
                suit.sharedMaterial = recoloured;

                // A's bottom hatch is already connected, so this refresh changes nothing and must
                // not rebuild the avatar. B's top refresh is a change, and the rebuild picks up
                // the recoloured suit.
                Hatch(a, "bottom").RefreshConnection();
                Assert.NotSame(recoloured, avatarBody.sharedMaterial);
                Hatch(b, "top").RefreshConnection();
                Assert.Same(recoloured, avatarBody.sharedMaterial);
            }
        }

        [Fact]
        public void AvatarStandsAtTheCameraAnchorAndPlaysTheClipOfItsMotion() {
            using (var game = new Game("zzz_Deferred", "FreeIva")) {
                var vessel = Station(game);
                KerbalIvaAddon.Instance.Unbuckle();
                game.Host.Frames(2);
                Assert.True(game.Logged("[ShineFix.FreeIva] Visual rig built prefab=kerbalEVA"));
                var bridge = Bridge();
                var avatar = bridge.AvatarRoot;
                var model = vessel.parts[0].internalModel;
                Assert.Same(model.transform, avatar.parent);
                // Every avatar renderer is disabled and on layer 16, and each one is counted as an
                // extra interior renderer of the cabin.
                Assert.All(avatar.GetComponentsInChildren<Renderer>(true), r => { Assert.False(r.enabled); Assert.Equal(16, r.gameObject.layer); });
                Assert.Equal(avatar.GetComponentsInChildren<Renderer>(true).Length, Runtime.ExtraInteriorRenderers(model).Count());
                // The avatar's eye must sit within 1 mm of the IVA camera anchor.
                Assert.True((bridge.AvatarEyePosition - KerbalIvaAddon.Instance.KerbalIva.CameraAnchor.position).magnitude < 0.001f);
                Assert.Equal("idle", bridge.AvatarAnimation);

                // Keys are held for three frames and released in finally. No frame runs after the
                // release, so the check reads the clip chosen while they were held.
                void Moving(string expected, params KeyCode[] keys) {
                    foreach (var key in keys) Input.Press(key);
                    try { game.Host.Frames(3); } finally { foreach (var key in keys) Input.Release(key); }
                    Assert.Equal(expected, bridge.AvatarAnimation);
                }
                Moving("walk", KeyCode.W);
                Moving("run", KeyCode.W, KeyCode.LeftShift);
                Moving("strafe_left", KeyCode.A);
                Moving("strafe_right", KeyCode.D);
                Moving("walk_back", KeyCode.S);
                Moving("idle");
                var controller = KerbalIvaAddon.Instance.KerbalIva;
                controller.IsOnLadder = true;
                Moving("ladder_up", KeyCode.W);
                Moving("ladder_down", KeyCode.S);
                Moving("ladder_idle");
                controller.IsOnLadder = false;
                // Off the ladder with relativeMovement off, moving selects "suspended" instead of
                // "walk".
                controller.relativeMovement = false;
                Moving("suspended", KeyCode.W);

                KerbalIvaAddon.Instance.BuckleInternal();
                game.Host.Frames(1);
                Assert.False(avatar.gameObject.activeSelf);
            }
        }

        [Fact]
        public void WithTheBridgeSwitchedOffNothingBinds() {
            using (var game = new Game("zzz_Deferred", "FreeIva")) {
                var vessel = Station(game, "freeIvaBridge = false");
                Hatch(vessel.parts[0], "bottom").RefreshConnection();
                KerbalIvaAddon.Instance.Unbuckle();
                game.Host.Frames(2);
                Assert.False(game.Logged("[ShineFix.FreeIva] Bound"));
                Assert.False(Runtime.FreeIvaSessionActive);
                // InteriorInUse is only assigned when the bridge binds, so it stays null here.
                Assert.Null(Runtime.InteriorInUse);
                Assert.Null(Bridge().AvatarRoot);
            }
        }
    }
}
