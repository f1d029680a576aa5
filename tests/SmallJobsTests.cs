/*
 * Exercises several smaller runtime features, one class each: reflective copies for main-menu
 * kerbal visors, tinting of EVA and IVA visors, the flight shadow projection, fade materials on
 * see-through fairings in the editor, and a per-nozzle RCS glow. Every test builds a Game with
 * zzz_Deferred present, starts the host, loads scenes in order and lets frames or seconds pass
 * before reading material properties. Most tests then turn the feature off, leave the scene or
 * remove a component, and check that the original materials or values are back.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace ShineFix.Tests {
    public class MenuVisorTests {
        /// <summary>
        /// Only visors whose root object name starts with MenuKerbal are counted, so visors on any
        /// other kerbal in the scene do not change the count.
        /// </summary>
        static SkinnedMeshRenderer[] Visors() { return Object.FindObjectsOfType<SkinnedMeshRenderer>().Where(r => r.name == "visor" && r.transform.root.name.StartsWith("MenuKerbal")).ToArray(); }

        [Fact]
        public void MenuKerbalsVisorsGetReflectiveCopiesAndACapturedReflection() {
            using (var game = new Game("zzz_Deferred")) {
                var host = game.Start();
                host.LoadScene(GameScenes.MAINMENU);
                // Runs 1.2 seconds of time before checking, giving the menu feature time to swap
                // materials and capture a reflection.
                host.Run(1.2f);

                var visors = Visors();
                Assert.Equal(2, visors.Length);
                foreach (var visor in visors) {
                    var material = visor.sharedMaterial;
                    Assert.Equal("Standard (Specular setup)", material.shader.name);
                    Assert.Equal("visor [ShineFix Menu Visor]", material.name);
                    // Expected alpha is the source 0.5 scaled by 1.6, so 0.8, compared to four
                    // decimals.
                    Assert.Equal(0.5f * 1.6f, material.color.a, 4);
                    Assert.Equal(0.95f, material.GetFloat("_Glossiness"), 4);
                    // The specular colour uses the same 1, 0.78, 0.38 ratios that tint the suit
                    // glass in the next test class.
                    Assert.Equal(new Color(1f, 0.78f, 0.38f, 1f), material.GetColor("_SpecColor"));
                    Assert.Equal(ReflectionProbeUsage.BlendProbes, visor.reflectionProbeUsage);
                }
                // The scene had no probe of its own, so exactly one must exist afterwards: the
                // plugin's one-time capture, backed by a 128-pixel cubemap.
                var probe = Object.FindObjectsOfType<ReflectionProbe>().Single();
                Assert.Equal("ShineFix menu reflection (once)", probe.name);
                Assert.Equal(128, probe.customBakedTexture.width);
            }
        }

        [Fact]
        public void AnExistingProbeOrCustomReflectionIsUsedAndLeavingTheMenuPutsTheVisorsBack() {
            // Three separate games cover three cases: a probe already in the scene, a custom
            // default reflection, and the feature switched off in settings.
            using (var game = new Game("zzz_Deferred")) {
                var host = game.Start();
                host.LoadScene(GameScenes.MAINMENU);
                var probe = new GameObject("scene probe").AddComponent<ReflectionProbe>();
                probe.mode = ReflectionProbeMode.Custom;
                probe.customBakedTexture = new Cubemap(64, TextureFormat.RGBA32, false);
                probe.transform.position = new Vector3(0, 0, -6);
                host.Run(1.2f);
                // The scene's own custom probe is reused, so the count stays at one and no capture
                // probe is added.
                Assert.Single(Object.FindObjectsOfType<ReflectionProbe>());

                var visor = Visors()[0];
                // The reference material comes from the kerbalEVA prefab's visor; the menu visor
                // must end up holding that very object again, not an equal copy.
                var original = PartLoader.getPartInfoByName("kerbalEVA").partPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == "visor").sharedMaterial;
                // Keeping the visor's root alive across the scene load lets it be inspected after
                // the menu is left.
                Object.DontDestroyOnLoad(visor.transform.root.gameObject);
                host.LoadScene(GameScenes.SPACECENTER);
                host.Frames(2);
                Assert.Same(original, visor.sharedMaterial);
            }
            using (var game = new Game("zzz_Deferred")) {
                var host = game.Start();
                host.LoadScene(GameScenes.MAINMENU);
                RenderSettings.defaultReflectionMode = DefaultReflectionMode.Custom;
                RenderSettings.customReflection = new Cubemap(64, TextureFormat.RGBA32, false);
                // The visors still switch shader with a custom default reflection, yet no probe is
                // created; the finally block puts the global RenderSettings back even if Run
                // throws, so other tests do not inherit the cubemap.
                try { host.Run(1.2f); } finally { RenderSettings.customReflection = null; RenderSettings.defaultReflectionMode = DefaultReflectionMode.Skybox; }
                Assert.Equal("Standard (Specular setup)", Visors()[0].sharedMaterial.shader.name);
                Assert.Empty(Object.FindObjectsOfType<ReflectionProbe>());
            }
            using (var game = new Game("zzz_Deferred")) {
                game.Folder.Write("GameData/Options/off.cfg", "SHINEFIX_SETTINGS\n{\n reflectMenuVisors = false\n}\n");
                var host = game.Start();
                host.LoadScene(GameScenes.MAINMENU);
                host.Run(1.2f);
                // With reflectMenuVisors = false the visor keeps its plain material name, meaning
                // no copy was made.
                Assert.Equal("visor", Visors()[0].sharedMaterial.name);
            }
        }
    }

    public class SuitGlassTests {
        [Fact]
        public void VisorsOfEvaAndIvaKerbalsAreTintedAndPutBack() {
            using (var game = new Game("zzz_Deferred")) {
                game.Folder.Write("GameData/Options/awake.cfg", "SHINEFIX_SETTINGS\n{\n dormantNativeCrew = false\n}\n");
                var pod = InteriorTests.Fly(game, new[] { "Jebediah Kerman" }).parts[0];
                var iva = pod.protoModuleCrew[0].KerbalRef.GetComponentsInChildren<Renderer>(true).First(r => r.name == "visor").sharedMaterial;
                var eva = game.Host.LaunchEva("kerbalEVA", new ProtoCrewMember("Bill Kerman"));
                var evaVisor = eva.GetComponentsInChildren<Renderer>(true).First(r => r.name == "visor").sharedMaterial;
                game.Host.Run(1.2f);

                foreach (var material in new[] { iva, evaVisor }) {
                    // Expected while tinted: alpha 0.96, shininess 0.95, and a reflect colour of
                    // the 0.8 grey multiplied by 1, 0.78, 0.38, so 0.8, 0.624, 0.304.
                    Assert.Equal(0.96f, material.color.a, 4);
                    Assert.Equal(0.95f, material.GetFloat("_Shininess"), 4);
                    Assert.Equal(new Color(0.8f, 0.8f * 0.78f, 0.8f * 0.38f, 1f), material.GetColor("_ReflectColor"));
                }
                // Flipping the option at runtime must restore the same material objects within two
                // frames: alpha back to 0.5 and the reflect colour back to plain 0.8 grey.
                Runtime.Options.tintSuitGlass = false;
                game.Host.Frames(2);
                foreach (var material in new[] { iva, evaVisor }) {
                    Assert.Equal(0.5f, material.color.a, 4);
                    Assert.Equal(new Color(0.8f, 0.8f, 0.8f, 1f), material.GetColor("_ReflectColor"));
                }
            }
        }
    }

    public class ShadowTests {
        [Fact]
        public void FlightUsesStableFitAndLeavingPutsTheEarlierValueBack() {
            using (var game = new Game("zzz_Deferred")) {
                var host = game.Start();
                host.LoadScene(GameScenes.MAINMENU);
                host.Frames(1);
                // Close fit holds in the menu, stable fit replaces it in flight, and leaving
                // flight for the space centre puts close fit back.
                Assert.Equal(ShadowProjection.CloseFit, QualitySettings.shadowProjection);
                host.LoadScene(GameScenes.FLIGHT);
                host.Frames(1);
                Assert.Equal(ShadowProjection.StableFit, QualitySettings.shadowProjection);
                host.LoadScene(GameScenes.SPACECENTER);
                host.Frames(1);
                Assert.Equal(ShadowProjection.CloseFit, QualitySettings.shadowProjection);
            }
        }
    }

    public class FairingFadeTests {
        [Fact]
        public void SeeThroughFairingsGetFadeCopiesAndTheirOwnMaterialsBack() {
            using (var game = new Game("zzz_Deferred")) {
                // One part uses ModuleProceduralFairing and the other ModuleSeeThroughObject, so
                // both fade paths are covered by a single ship.
                game.Folder.Write("GameData/Squad/Parts/fairing.cfg", "PART\n{\n name = testFairing\n MODEL\n {\n  model = TestParts/fairing\n }\n MODULE\n {\n  name = ModuleProceduralFairing\n }\n}\n");
                game.Folder.Write("GameData/ProceduralFairings/Parts/side.cfg", "PART\n{\n name = testSide\n MODEL\n {\n  model = TestParts/side\n }\n MODULE\n {\n  name = ModuleSeeThroughObject\n }\n}\n");
                var host = game.Start();
                var fairing = ShineFix.Example.Art.Model("TestParts/fairing");
                ShineFix.Example.Art.Renderer(fairing.transform, "panel1", host.Shaders["KSP/Bumped Specular (Mapped)"], Vector3.left, Vector3.one);
                ShineFix.Example.Art.Renderer(fairing.transform, "panel2", host.Shaders["KSP/Bumped Specular (Mapped)"], Vector3.right, Vector3.one);
                var side = ShineFix.Example.Art.Model("TestParts/side");
                ShineFix.Example.Art.Renderer(side.transform, "shell", host.Shaders["KSP/Bumped Specular"], Vector3.zero, Vector3.one);
                host.LoadScene(GameScenes.MAINMENU);
                host.LoadScene(GameScenes.EDITOR);
                var ship = host.EditorShip("testFairing", "testSide");
                host.Frames(2);
                var panels = ship.parts[0].FindModelComponents<MeshRenderer>();
                // The original panel and shell materials are recorded before any opacity change so
                // the restore can be compared by identity.
                var originals = panels.Select(p => p.sharedMaterial).ToArray();
                var shell = ship.parts[1].FindModelComponents<MeshRenderer>().Single();
                var shellOriginal = shell.sharedMaterial;

                ship.parts[0].FindModuleImplementing<ModuleProceduralFairing>().SetOpacity(0.4f);
                ship.parts[1].FindModuleImplementing<ModuleSeeThroughObject>().SetOpacity(0.4f);
                // At opacity 0.4 all three renderers, two panels and the shell, are moved onto the
                // fade shader.
                foreach (var renderer in panels.Append(shell)) Assert.Equal("ShineFix/EditorFairingFade", renderer.sharedMaterial.shader.name);
                // The panels came from the Mapped specular shader, so their fade copies carry
                // _UseMappedSpecular = 1, and the requested 0.4 lands in _Opacity.
                Assert.Equal(1f, panels[0].sharedMaterial.GetFloat("_UseMappedSpecular"));
                Assert.Equal(0.4f, panels[1].sharedMaterial.GetFloat("_Opacity"));

                // Opacity 1 on the fairing gives its panels their own materials back; the side
                // stays at 0.2, so its shell is restored only because its FairingEditorFade
                // component is destroyed.
                ship.parts[0].FindModuleImplementing<ModuleProceduralFairing>().SetOpacity(1f);
                ship.parts[1].FindModuleImplementing<ModuleSeeThroughObject>().SetOpacity(0.2f);
                Object.Destroy(shell.GetComponent<FairingEditorFade>());
                host.Frames(1);
                Assert.Equal(originals, panels.Select(p => p.sharedMaterial));
                Assert.Same(shellOriginal, shell.sharedMaterial);
            }
        }
    }

    public class NozzleGlowTests {
        /// <summary>
        /// The animation name BrickEMM here must match the clip added to the model in FlyRcs;
        /// SharedRcsNozzleEmission is the module under test.
        /// </summary>
        const string Rcs = "PART\n{\n name = testRcs\n MODEL\n {\n  model = TestParts/rcs\n }\n MODULE\n {\n  name = ModuleRCS\n }\n"
            + " MODULE\n {\n  name = FXModuleAnimateRCS\n  animationName = BrickEMM\n  responseSpeed = 0.5\n }\n MODULE\n {\n  name = SharedRcsNozzleEmission\n }\n}\n";

        /// <summary>
        /// Builds an RCS model with two RCSthruster children, Nozzle1 at the left and Nozzle2 at
        /// the right, each on the emissive specular shader, then loads the menu and flight and
        /// launches the part.
        /// </summary>
        static Part FlyRcs(Game game) {
            game.Folder.Write("GameData/TestParts/rcs.cfg", Rcs);
            var host = game.Start();
            var model = ShineFix.Example.Art.Model("TestParts/rcs");
            model.AddComponent<Animation>().AddClip(new AnimationClip { name = "BrickEMM" }, "BrickEMM");
            for (int i = 0; i < 2; ++i) {
                var thruster = new GameObject("RCSthruster").transform;
                thruster.SetParent(model.transform, false);
                thruster.localPosition = new Vector3(i == 0 ? -0.3f : 0.3f, 0, 0);
                ShineFix.Example.Art.Renderer(thruster, "Nozzle" + (i + 1), host.Shaders["KSP/Emissive/Specular"], Vector3.zero, Vector3.one * 0.1f);
            }
            host.LoadScene(GameScenes.MAINMENU);
            host.LoadScene(GameScenes.FLIGHT);
            return host.LaunchVessel("Rcs", "testRcs").parts[0];
        }

        [Fact]
        public void EachNozzleGlowsWithItsOwnThrustersForce() {
            using (var game = new Game("zzz_Deferred")) {
                var part = FlyRcs(game);
                var rcs = part.FindModuleImplementing<ModuleRCS>();
                // Force 1 on thruster 0 and 0 on thruster 1; the nozzles, sorted by name, must
                // follow their own thruster, so Nozzle1 glows and Nozzle2 stays dark.
                rcs.thrustForces[0] = 1f;
                rcs.thrustForces[1] = 0f;
                // Two seconds let the glow settle, so the hot nozzle's green and alpha are
                // expected between 0.95 and 1.
                game.Host.Run(2f);
                var nozzles = part.FindModelComponents<Renderer>().Where(r => r.name.StartsWith("Nozzle")).OrderBy(r => r.name).ToArray();
                var hot = nozzles[0].sharedMaterial.GetColor("_EmissiveColor");
                var cold = nozzles[1].sharedMaterial.GetColor("_EmissiveColor");
                Assert.InRange(hot.g, 0.95f, 1f);
                Assert.InRange(hot.a, 0.95f, 1f);
                Assert.Equal(new Color(1, 0, 0, 0), cold);

                rcs.thrustForces[0] = 0f;
                rcs.thrustForces[1] = 0.8f;
                game.Host.Run(2f);
                // After the forces swap, Nozzle1 fades to an alpha of at most 0.05.
                Assert.InRange(nozzles[0].sharedMaterial.GetColor("_EmissiveColor").a, 0f, 0.05f);
                var warm = nozzles[1].sharedMaterial.GetColor("_EmissiveColor");
                // The expected alpha for Nozzle2 is this three-key curve evaluated at the force of
                // 0.8, compared to two decimals.
                Assert.Equal(new AnimationCurve(new Keyframe(0f, 0f, 1.492553f, 1.492553f), new Keyframe(0.669993f, 1f, 0.746276f, 0.746276f), new Keyframe(1f, 1f, 0f, 0f)).Evaluate(0.8f), warm.a, 2);
            }
        }

        [Fact]
        public void NozzlesStayDarkWithThePluginOff() {
            using (var game = new Game("zzz_Deferred")) {
                // Writing enabled = false into the dynamic Settings.cfg turns the plugin off, so
                // even full thrust must leave every nozzle's emissive colour black.
                game.Folder.Write("GameData/000_ShineFixDynamic/Settings.cfg", "SHINEFIX_SETTINGS\n{\n\tenabled = false\n}\n");
                var part = FlyRcs(game);
                part.FindModuleImplementing<ModuleRCS>().thrustForces[0] = 1f;
                game.Host.Run(1f);
                Assert.All(part.FindModelComponents<Renderer>().Where(r => r.name.StartsWith("Nozzle")), r => Assert.Equal(Color.black, r.sharedMaterial.GetColor("_EmissiveColor")));
            }
        }
    }
}
