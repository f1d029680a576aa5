using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace ShineFix.Tests {
    public class InteriorTests {
        /// <summary>A flight with crewed (or empty) test pods in front of the camera, run until their cabins settle.</summary>
        internal static Vessel Fly(Game game, string[] crew, params string[] parts) {
            // Crew are spread per part, rounding up: 3 crew over 2 parts gives (3 + 2 - 1) / 2 = 2
            // seats. There is at least one seat, and an empty part list launches one testPod.
            var partCount = System.Math.Max(1, parts.Length);
            var host = Parts.StartWithCabin(game, System.Math.Max(1, (crew.Length + partCount - 1) / partCount));
            host.LoadScene(GameScenes.MAINMENU);
            host.LoadScene(GameScenes.FLIGHT);
            var vessel = host.LaunchVessel("Test", crew.Select(n => new ProtoCrewMember(n)).ToArray(), parts.Length == 0 ? new[] { "testPod" } : parts);
            host.Frames(60);
            return vessel;
        }

        /// <summary>The part's own cabin root, from the running view's cabins by part.</summary>
        internal static GameObject CabinRoot(Part part) {
            var view = Object.FindObjectOfType<InteriorView>();
            // cabins and root are private and read by reflection. The result is null when there is
            // no view or no cabin for the part.
            var cabins = view == null ? null : (System.Collections.IDictionary)HarmonyLib.AccessTools.Field(typeof(InteriorView), "cabins").GetValue(view);
            var cabin = cabins == null || !cabins.Contains(part) ? null : cabins[part];
            return cabin == null ? null : (GameObject)HarmonyLib.AccessTools.Field(cabin.GetType(), "root").GetValue(cabin);
        }
        /// <summary>
        /// A cabin that exists but is inactive does not count as shown.
        /// </summary>
        internal static bool Shown(Part part) { var root = CabinRoot(part); return root != null && root.activeInHierarchy; }
        /// <summary>
        /// Panes count as open only when the mask is the white texture itself, compared by
        /// reference.
        /// </summary>
        internal static bool PanesOpen(Part part) { return HullAndWindowTests.Find(part, "window").sharedMaterial.GetTexture("_GlassMask") == Texture2D.whiteTexture; }
        /// <summary>The cabin's drawn proxies.</summary>
        internal static string[] Proxies(Part part) { return CabinRoot(part).GetComponentsInChildren<Renderer>().Where(r => r.enabled).Select(r => r.name).ToArray(); }

        [Fact]
        public void WindowPartInViewShowsItsCabinAndOpensItsPanes() {
            using (var game = new Game("zzz_Deferred")) {
                var pod = Fly(game, new[] { "Jebediah Kerman" }).parts[0];

                Assert.True(Shown(pod));
                var proxies = CabinRoot(pod).GetComponentsInChildren<Renderer>(true);
                Assert.Contains(proxies, r => r.name == "ShineFixInterior wall");
                Assert.Contains(proxies, r => r.name == "ShineFixInterior console");
                Assert.All(proxies, r => Assert.All(r.sharedMaterials, m => Assert.StartsWith("ShineFix/Interior", m.shader.name)));
                Assert.True(PanesOpen(pod));
                // The aperture command buffer must be on the main camera before the G-buffer pass.
                Assert.Contains(game.Host.MainCamera.GetCommandBuffers(CameraEvent.BeforeGBuffer), b => b.name == "ShineFix window apertures");
            }
        }

        [Fact]
        public void CabinHidesOutOfRangeTurnedAwayAndInIvaThenReturns() {
            using (var game = new Game("zzz_Deferred")) {
                var pod = Fly(game, new[] { "Jebediah Kerman" }).parts[0];
                var camera = game.Host.MainCamera.transform;
                Assert.True(Shown(pod));

                // At 80 the cabin hides and the panes close. At 10 both return.
                camera.position = new Vector3(0, 0, -80);
                game.Host.Frames(60);
                Assert.False(Shown(pod));
                Assert.False(PanesOpen(pod));
                camera.position = new Vector3(0, 0, -10);
                game.Host.Frames(60);
                Assert.True(Shown(pod));

                // Facing away hides the cabin, even within range.
                camera.rotation = Quaternion.Euler(0, 180, 0);
                game.Host.Frames(60);
                Assert.False(Shown(pod));
                camera.rotation = Quaternion.identity;
                game.Host.Frames(60);
                Assert.True(Shown(pod));

                // IVA hides the cabin and closes the panes within 10 frames. Returning to flight
                // restores both.
                CameraManager.Instance.SetCameraIVA();
                game.Host.Frames(10);
                Assert.False(Shown(pod));
                Assert.False(PanesOpen(pod));
                CameraManager.Instance.SetCameraFlight();
                game.Host.Frames(60);
                Assert.True(Shown(pod));
                Assert.True(PanesOpen(pod));
            }
        }

        [Fact]
        public void CabinLimitsAndStaticEmptyCabins() {
            using (var game = new Game("zzz_Deferred")) {
                // Even with both limits at 0, one cabin is kept: the part in view gets it.
                game.Folder.Write("GameData/TestParts/limits.cfg", "SHINEFIX_SETTINGS\n{\n maxInteriorParts = 0\n maxStaticInteriorParts = 0\n}\n");
                var host = Parts.StartWithCabin(game);
                host.LoadScene(GameScenes.MAINMENU);
                host.LoadScene(GameScenes.FLIGHT);
                var vessel = host.LaunchVessel("Test", new[] { new ProtoCrewMember("Jebediah Kerman"), new ProtoCrewMember("Bill Kerman") }, "testPod", "testPod");
                Part first = vessel.parts[0], second = vessel.parts[1];
                second.transform.position = new Vector3(10, 0, -10);
                host.Frames(60);
                Assert.NotNull(CabinRoot(first));
                Assert.Null(CabinRoot(second));

                // Turning toward the second part moves the single cabin to it, and the first
                // part's cabin is dropped.
                host.MainCamera.transform.rotation = Quaternion.Euler(0, 90, 0);
                host.Frames(60);
                Assert.NotNull(CabinRoot(second));
                Assert.Null(CabinRoot(first));
            }
            using (var game = new Game("zzz_Deferred")) {
                var vessel = Fly(game, new[] { "Jebediah Kerman" }, "testPod", "testPod");
                Part crewed = vessel.parts[0], empty = vessel.parts[1];
                Assert.True(Shown(crewed) && Shown(empty));
                Assert.NotNull(crewed.internalModel);
                // The empty part has no internal model, yet still gets a cabin parented to its
                // transform and drawn as a static batch.
                Assert.Null(empty.internalModel);
                Assert.Same(empty.transform, CabinRoot(empty).transform.parent);
                Assert.Contains("ShineFix static batch", Proxies(empty));
            }
        }

        [Fact]
        public void IvaChangesReachTheCabin() {
            using (var game = new Game("zzz_Deferred")) {
                var pod = Fly(game, new[] { "Jebediah Kerman" }, "testPod", "testPod").parts[0];
                Assert.Contains(Proxies(pod), n => n.Contains("headMesh01"));

                var crew = pod.protoModuleCrew[0];
                pod.RemoveCrewmember(crew);
                game.Host.Frames(60);
                Assert.DoesNotContain(Proxies(pod), n => n.Contains("headMesh01"));
                pod.AddCrewmember(crew);
                // The crew is added back, and the head proxy returns only after SpawnCrew.
                pod.vessel.SpawnCrew();
                game.Host.Frames(60);
                Assert.Contains(Proxies(pod), n => n.Contains("headMesh01"));

                var view = Object.FindObjectOfType<InteriorView>();
                var refreshes = view.geometryRefreshes;
                var variants = pod.gameObject.AddComponent<ModulePartVariants>();
                pod.AddModule(variants);
                variants.variantList.Add(new PartVariant("Plain"));
                variants.SetVariant("Plain");
                game.Host.Frames(30);
                // One variant change must cause exactly one geometry refresh.
                Assert.Equal(refreshes + 1, view.geometryRefreshes);

                var root = CabinRoot(pod);
                pod.Die();
                game.Host.Frames(30);
                // Unity's == reports a destroyed object as null. Assert.Null would not, so the
                // cabin's destruction is checked this way.
                Assert.True(root == null);
            }
        }

        [Fact]
        public void EditorShipWindowPartsGetStaticCabins() {
            using (var game = new Game("zzz_Deferred")) {
                var host = Parts.StartWithCabin(game);
                host.LoadScene(GameScenes.MAINMENU);
                host.LoadScene(GameScenes.EDITOR);
                var ship = host.EditorShip("testPod", "testPod");
                host.Run(2f);
                foreach (var part in ship.parts) {
                    Assert.True(Shown(part));
                    Assert.Same(part.transform, CabinRoot(part).transform.parent);
                }
            }
        }

        [Fact]
        public void SourcePaneClearanceAndPlacementRules() {
            using (var game = new Game("zzz_Deferred")) {
                // The source rule swaps the cabin for otherCabin, so bulkhead replaces wall. The
                // clearance arrives through the property block, and the profile moves the cabin up
                // 0.25.
                game.Folder.Write("GameData/TestParts/rules.cfg",
                    "INTERNAL\n{\n name = otherCabin\n MODEL\n {\n  model = TestParts/other\n }\n}\n" +
                    "SHINEFIX_INTERIOR_SOURCE\n{\n part = testPod\n internal = otherCabin\n}\n" +
                    "SHINEFIX_INTERIOR_PANE_CLEARANCE\n{\n part = testPod\n clearance = 0.05\n}\n" +
                    "SHINEFIX_INTERIOR_PROFILE\n{\n part = testPod\n position = 0, 0.25, 0\n}\n");
                var host = Parts.StartWithCabin(game);
                var other = ShineFix.Example.Art.Model("TestParts/other");
                ShineFix.Example.Art.Renderer(other.transform, "bulkhead", host.Shaders["KSP/Specular"], Vector3.zero, Vector3.one * 0.8f);
                host.LoadScene(GameScenes.MAINMENU);
                host.LoadScene(GameScenes.FLIGHT);
                var pod = host.LaunchVessel("Test", "testPod").parts[0];
                host.Frames(60);

                Assert.Contains("ShineFixInterior bulkhead", Proxies(pod));
                Assert.DoesNotContain("ShineFixInterior wall", Proxies(pod));
                var block = new MaterialPropertyBlock();
                CabinRoot(pod).GetComponentsInChildren<Renderer>(true).First(r => r.name == "ShineFixInterior bulkhead").GetPropertyBlock(block);
                Assert.Equal(0.05f, block.GetFloat("_InteriorPaneClearance"));
                Assert.Equal(0.25f, CabinRoot(pod).transform.localPosition.y, 3);
            }
        }
    }
}
