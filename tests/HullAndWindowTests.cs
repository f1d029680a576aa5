using System.Linq;
using UnityEngine;
using Xunit;

namespace ShineFix.Tests {
    public class HullAndWindowTests {
        /// <summary>
        /// First throws when the part has no renderer of that name.
        /// </summary>
        internal static Renderer Find(Part part, string name) { return part.FindModelComponents<Renderer>().First(r => r.name == name); }
        /// <summary>
        /// The overlay is a child named "ShineFixGlass window". It is null when no overlay was
        /// built, as with ShineFix disabled.
        /// </summary>
        internal static Renderer Overlay(Part part) { return Find(part, "window").transform.Find("ShineFixGlass window")?.GetComponent<Renderer>(); }

        /// <summary>A flight with the test pod bound by the host's frames.</summary>
        internal static Part FlyPod(Game game, string modules = "") {
            // Config is written before the host starts and art is added after, because the art
            // needs the host's shaders. Thirty frames give the plug-in time to bind.
            Parts.WritePod(game.Folder, modules);
            var host = game.Start();
            Parts.PodArt(host);
            host.LoadScene(GameScenes.MAINMENU);
            host.LoadScene(GameScenes.FLIGHT);
            var pod = host.LaunchVessel("Test", "testPod").parts[0];
            host.Frames(30);
            return pod;
        }

        [Fact]
        public void FlightBindsHullAndGlassFromProfiles() {
            using (var game = new Game("zzz_Deferred")) {
                var pod = FlyPod(game);

                var hull = Find(pod, "hull").sharedMaterial;
                Assert.Equal("hull [ShineFix]", hull.name);
                Assert.Equal("ShineFix/DeferredHull", hull.shader.name);
                Assert.Equal(0.8f, hull.GetFloat("_Shininess"), 3);
                Assert.Equal(new Color(1, 0, 0, 1), hull.GetColor("_SpecColor"));
                Assert.All(Overlay(pod).sharedMaterials, m => Assert.Equal("ShineFix/Glass", m.shader.name));
                // Trim matches no profile, so it keeps its authored name and shader.
                Assert.Equal("trim", Find(pod, "trim").sharedMaterial.name);
                Assert.Equal("KSP/Specular", Find(pod, "trim").sharedMaterial.shader.name);
                Assert.False(game.Logged("[ShineFix.FreeIva]"));
            }
        }

        [Fact]
        public void StockLabBackingPushesVerticesNearAWindowTheFullWidening() {
            using (var game = new Game("zzz_Deferred")) {
                // The config declares Large_Crewed_Lab, while the profile and the launch use
                // Large.Crewed.Lab. All three must name the same part.
                game.Folder.Write("GameData/TestParts/lab.cfg", "PART\n{\n name = Large_Crewed_Lab\n MODEL\n {\n  model = TestParts/lab\n }\n}\n"
                    + "SHINEFIX_PROFILE\n{\n name = LabGlass\n part = Large.Crewed.Lab\n renderer = Lab\n kind = glass\n wholeGlass = true\n}\n");
                System.IO.Directory.CreateDirectory(game.Folder.PathOf("GameData/000_ShineFixDynamic/000_Stock/Meshes"));
                using (var writer = new System.IO.BinaryWriter(System.IO.File.Create(game.Folder.PathOf("GameData/000_ShineFixDynamic/000_Stock/Meshes/StockLabBacking.bytes")))) {
                    // The 7380 written into both files equals the vertex count of the Lab mesh
                    // built below.
                    foreach (var value in new[] { 0x53464C42, 7380, 1, 1, 0, 3 }) writer.Write(value);
                    foreach (var value in new[] { 1f, 0, 0, 0, 1, 0, 0, 0, 1 }) writer.Write(value);
                }
                using (var writer = new System.IO.BinaryWriter(System.IO.File.Create(game.Folder.PathOf("GameData/000_ShineFixDynamic/000_Stock/Meshes/StockLabWindowShape.bytes")))) {
                    foreach (var value in new[] { 0x53464C53, 7380, 6 }) writer.Write(value);
                    for (var w = 0; w < 6; w++)
                        foreach (var value in new[] { 0, w * 5, 0.5f, 0, 0, 1, 0.1f, 0.2f }) writer.Write(value);
                }
                var host = game.Start();
                var model = ShineFix.Example.Art.Model("TestParts/lab");
                // Every vertex sits far away at y = -2 except vertex 0, at x 0.08 and z 0.5. That
                // vertex is the only one expected to move.
                var vertices = Enumerable.Repeat(new Vector3(0, -2, 0), 7380).ToArray();
                vertices[0] = new Vector3(0.08f, 0, 0.5f);
                ShineFix.Example.Art.Renderer(model.transform, "Lab", host.Shaders["KSP/Specular"], Vector3.zero, Vector3.one)
                    .GetComponent<MeshFilter>().sharedMesh = new Mesh { vertices = vertices, triangles = new[] { 0, 1, 2 } };
                host.LoadScene(GameScenes.MAINMENU);
                host.LoadScene(GameScenes.FLIGHT);
                var lab = host.LaunchVessel("Lab", "Large.Crewed.Lab").parts[0];
                host.Frames(30);

                var cut = Find(lab, "Lab").GetComponent<MeshFilter>().sharedMesh.vertices;
                // Three vertices are added: 7380 + 3 = 7383. Vertex 0 and the first added vertex
                // both end at x 0.11, a push of 0.03. The far vertex 1 is unchanged.
                Assert.Equal(7383, cut.Length);
                Assert.Equal(0.11f, cut[0].x, 4);
                Assert.Equal(0.11f, cut[7380].x, 4);
                Assert.Equal(new Vector3(0, -2, 0), cut[1]);
            }
        }

        [Fact]
        public void OverlayFadesPastTheFadeEndAndReturnsNearAndFollowsTheSourceColour() {
            using (var game = new Game("zzz_Deferred")) {
                var pod = FlyPod(game);
                var camera = game.Host.MainCamera.transform;
                var overlay = Overlay(pod).sharedMaterial;
                var baseOpacity = overlay.GetFloat("_WindowOpacity");
                Assert.True(baseOpacity < 1f);

                // After two frames at 60 the opacity lies strictly between the base value and 1.
                // The fade is gradual, and it reaches 1 only after 60 more frames.
                camera.position = new Vector3(0, 0, -60);
                game.Host.Frames(2);
                var fading = overlay.GetFloat("_WindowOpacity");
                Assert.InRange(fading, baseOpacity + 0.001f, 0.999f);
                game.Host.Frames(60);
                Assert.Equal(1f, overlay.GetFloat("_WindowOpacity"), 3);

                // Moving back to 10 must restore the base opacity, not leave the faded value.
                camera.position = new Vector3(0, 0, -10);
                game.Host.Frames(60);
                Assert.Equal(baseOpacity, overlay.GetFloat("_WindowOpacity"), 3);

                // A new colour on the source window reaches the overlay within one frame.
                Find(pod, "window").sharedMaterial.SetColor("_Color", new Color(0.1f, 0.2f, 0.3f, 0.4f));
                game.Host.Frames(1);
                Assert.Equal(new Color(0.1f, 0.2f, 0.3f, 0.4f), Overlay(pod).sharedMaterial.GetColor("_Color"));
            }
        }

        [Fact]
        public void DisabledInSettingsLeavesEveryMaterialAsAuthored() {
            using (var game = new Game("zzz_Deferred")) {
                // A Settings.cfg with enabled = false leaves names unchanged and builds no
                // overlay.
                game.Folder.Write("GameData/000_ShineFixDynamic/Settings.cfg", "SHINEFIX_SETTINGS\n{\n\tenabled = false\n}\n");
                var pod = FlyPod(game);
                Assert.Equal("hull", Find(pod, "hull").sharedMaterial.name);
                Assert.Equal("window", Find(pod, "window").sharedMaterial.name);
                Assert.Null(Overlay(pod));
            }
        }

        [Fact]
        public void EditorGhostingGivesBackTheOriginalsAndLaterPatchesAgain() {
            using (var game = new Game("zzz_Deferred")) {
                Parts.WritePod(game.Folder);
                var host = game.Start();
                Parts.PodArt(host);
                host.LoadScene(GameScenes.MAINMENU);
                host.LoadScene(GameScenes.EDITOR);
                var ship = host.EditorShip("testPod", "testPod");
                host.Frames(30);
                var picked = ship.parts[1];
                Assert.Equal("hull [ShineFix]", Find(picked, "hull").sharedMaterial.name);

                // Ghosting restores the originals at once, and 30 more frames must not repatch
                // them while the part stays ghosted.
                EditorLogic.highlightSelected(picked, false);
                Assert.Equal("hull", Find(picked, "hull").sharedMaterial.name);
                host.Frames(30);
                Assert.Equal("hull", Find(picked, "hull").sharedMaterial.name);

                // Ending the highlight repatches the hull and rebuilds the overlay after some
                // frames.
                EditorLogic.highlightSelected(picked, true);
                host.Frames(30);
                Assert.Equal("hull [ShineFix]", Find(picked, "hull").sharedMaterial.name);
                Assert.NotNull(Overlay(picked));
            }
        }

        [Fact]
        public void AppliedVariantRepatchesThePartWithItsNewMaterials() {
            using (var game = new Game("zzz_Deferred")) {
                var pod = FlyPod(game, " MODULE\n {\n  name = ModulePartVariants\n }\n");
                var variant = new PartVariant("Dark");
                var dark = new Texture2D(4, 4) { name = "darkHull" };
                // The variant's material is named hull like the pod's renderer. The patched result
                // must keep the variant's texture by reference.
                var template = new Material(game.Host.Shaders["KSP/Diffuse"]) { name = "hull" };
                template.mainTexture = dark;
                variant.Materials.Add(template);
                pod.variants.variantList.Add(variant);

                pod.variants.SetVariant("Dark");
                game.Host.Frames(30);

                var hull = Find(pod, "hull").sharedMaterial;
                Assert.Equal("hull [ShineFix]", hull.name);
                Assert.Equal("ShineFix/DeferredHull", hull.shader.name);
                Assert.Same(dark, hull.mainTexture);
            }
        }

        [Fact]
        public void WindowLightFollowsTheLightModule() {
            using (var game = new Game("zzz_Deferred")) {
                // control must equal the light module's lightName. The file is written before
                // FlyPod starts the host.
                game.Folder.Write("GameData/TestParts/light.cfg", "SHINEFIX_WINDOW_LIGHT\n{\n part = testPod\n control = cabinLight\n}\n");
                var pod = FlyPod(game, " MODULE\n {\n  name = ModuleLight\n  lightName = cabinLight\n }\n");
                var lamp = pod.FindModuleImplementing<ModuleLight>();
                var overlay = Overlay(pod).sharedMaterial;

                lamp.LightsOn();
                game.Host.Frames(2);
                Assert.Equal(1f, overlay.GetFloat("_ControlledWindowLight"));
                lamp.LightsOff();
                game.Host.Frames(2);
                // The overlay's _ControlledWindowLight is 1 with the lamp on and 0 with it off,
                // each within two frames.
                Assert.Equal(0f, overlay.GetFloat("_ControlledWindowLight"));
            }
        }

        [Fact]
        public void SuitRenderersOfAKerbalInTheSceneArePatched() {
            using (var game = new Game("zzz_Deferred")) {
                game.Folder.Write("GameData/TestParts/kerbalEVA.cfg", "PART\n{\n name = kerbalEVA\n MODEL\n {\n  model = TestParts/kerbal\n }\n MODULE\n {\n  name = KerbalEVA\n }\n}\n");
                var host = game.Start();
                var kerbal = ShineFix.Example.Art.Model("TestParts/kerbal");
                var suit = ShineFix.Example.Art.Renderer(kerbal.transform, "body01", host.Shaders["KSP/Specular"], Vector3.zero, Vector3.one);
                // Only body01 is expected to be patched. headMesh01 keeps its authored material
                // name.
                suit.sharedMaterial.mainTexture = new Texture2D(4, 4) { name = "orangeSuit_diffuse" };
                ShineFix.Example.Art.Renderer(kerbal.transform, "headMesh01", host.Shaders["KSP/Specular"], Vector3.up, Vector3.one * 0.5f);
                host.LoadScene(GameScenes.MAINMENU);
                host.LoadScene(GameScenes.FLIGHT);
                var eva = host.LaunchEva("kerbalEVA", new ProtoCrewMember("Jebediah Kerman"));
                // A longer run than for parts before the suit is checked.
                host.Frames(120);

                var body = eva.part.FindModelComponents<Renderer>().First(r => r.name == "body01").sharedMaterial;
                Assert.Equal("body01 [ShineFix]", body.name);
                Assert.Equal(Runtime.Options.suitShininess, body.GetFloat("_Shininess"));
                Assert.Equal("headMesh01", eva.part.FindModelComponents<Renderer>().First(r => r.name == "headMesh01").sharedMaterial.name);
            }
        }
    }

    public class WindowCountTests {
        [Fact]
        public void FailedSplitLeavesThePartsOtherWindowCounted() {
            using (var game = new Game("zzz_Deferred")) {
                game.Folder.Write("GameData/TestParts/deepSearch.cfg", "PART\n{\n name = CJDeepSearch\n CrewCapacity = 1\n MODEL\n {\n  model = TestParts/deepSearch\n }\n}\n"
                    + "SHINEFIX_PROFILE\n{\n name = DeepGlass\n part = CJDeepSearch\n renderer = pane | Window\n kind = glass\n wholeGlass = true\n}\n");
                var host = game.Start();
                var model = ShineFix.Example.Art.Model("TestParts/deepSearch");
                var glass = host.Shaders["KSP/Alpha/Translucent Specular"];
                ShineFix.Example.Art.Renderer(model.transform, "pane", glass, Vector3.zero, Vector3.one);
                ShineFix.Example.Art.Renderer(model.transform, "Window", glass, Vector3.up, Vector3.one);
                host.LoadScene(GameScenes.MAINMENU);
                host.LoadScene(GameScenes.FLIGHT);
                var part = host.LaunchVessel("Deep", "CJDeepSearch").parts[0];
                host.Frames(30);

                // The Window split fails and is logged. pane still gets its overlay, and the part
                // still counts as having windows.
                Assert.True(game.Logged("Unknown window mesh CJDeepSearch Window"));
                Assert.NotNull(HullAndWindowTests.Find(part, "pane").transform.Find("ShineFixGlass pane"));
                Assert.True(Object.FindObjectOfType<Runtime>().HasWindows(part));
            }
        }
    }

    public class ProfileRuleTests {
        /// <summary>
        /// Wraps the text in a single SHINEFIX_PROFILE node. nodes[0] is that node.
        /// </summary>
        private static Profile Rule(string text) { return new Profile(ConfigNode.Parse("SHINEFIX_PROFILE\n{\n" + text + "\n}\n").nodes[0]); }
        private static Renderer Renderer(string name, string material, string texture) {
            var go = new GameObject(name);
            var renderer = go.AddComponent<MeshRenderer>();
            var shader = Shader.Create("KSP/Specular", 1, ("_MainTex", UnityEngine.Rendering.ShaderPropertyType.Texture));
            renderer.sharedMaterial = new Material(shader) { name = material };
            if (texture != null) renderer.sharedMaterial.mainTexture = new Texture2D(2, 2) { name = texture };
            return renderer;
        }

        [Fact]
        public void PatternsAlternativesAndNeeds() {
            UnityEngine.EngineLoop.Reset();
            var r = Renderer("Window_1", "glass (Instance)", "cockpit_tex");
            var m = r.sharedMaterial;
            // Here * matches a run of characters ("_3"), ? matches exactly one, and | separates
            // alternatives. Material "glass" matches "glass (Instance)".
            Assert.True(Rule("part = mk1*pod | other\nrenderer = Window_?\nmaterial = glass").Matches("mk1_3pod", r, m));
            // Any one alternative is enough, even when an earlier one fails.
            Assert.True(Rule("part = nope | mk1*").Matches("mk1pod", r, m));
            Assert.False(Rule("part = mk1*pod\nrenderer = Window_??").Matches("mk1pod", r, m));
            Assert.False(Rule("texture = other*").Matches("mk1pod", r, m));
            // Texture matching ignores case, as does excludeRenderer below.
            Assert.True(Rule("texture = COCKPIT*").Matches("mk1pod", r, m));
            Assert.False(Rule("excludeRenderer = window*").Matches("mk1pod", r, m));
            // The renderer has no parent, so a rendererParent condition cannot match.
            Assert.False(Rule("rendererParent = frame").Matches("mk1pod", r, m));

            using (var ksp = new KspFolder("zzz_Deferred")) {
                // needs lists mods that must all be present, and ! requires a mod to be absent.
                // With only zzz_Deferred present, just WithDeferred loads.
                ksp.Write("GameData/Rules/rules.cfg",
                    "SHINEFIX_PROFILE\n{\n name = WithDeferred\n needs = zzz_Deferred\n}\n" +
                    "SHINEFIX_PROFILE\n{\n name = WithoutDeferred\n needs = !zzz_Deferred\n}\n" +
                    "SHINEFIX_PROFILE\n{\n name = WithMissing\n needs = zzz_Deferred, SomeMissingMod\n}\n");
                var names = Settings.Load().profiles.Select(p => p.name).ToList();
                Assert.Equal(new[] { "WithDeferred" }, names);
            }
        }
    }
}
