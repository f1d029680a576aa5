/*
 * Checks how seated crew appear inside a cabin in flight. It covers kerbals baked into window
 * characters, a timed build of one character per frame, and native kerbals that sleep until a
 * portrait or the inside camera needs them. It also covers the fallback when baking fails, live
 * rigs that follow the native pose, and posed copies for visible portraits. Characters are found
 * by name under InteriorTests.CabinRoot, and settings nodes written before the flight switch
 * between baked window crew and animation-only rigs.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ShineFix.Tests {
    public class CrewTests {
        /// <summary>
        /// Transform.Find returns null when no character of that name exists under the cabin root.
        /// </summary>
        static Transform Character(Part part, string name) { return InteriorTests.CabinRoot(part).transform.Find("ShineFix independent crew " + name); }

        [Fact]
        public void SeatedKerbalIsBakedIntoAWindowCharacterShownInTheCabin() {
            using (var game = new Game("zzz_Deferred")) {
                var pod = InteriorTests.Fly(game, new[] { "Jebediah Kerman" }).parts[0];
                game.Host.Run(1.5f);

                var character = Character(pod, "Jebediah Kerman");
                Assert.NotNull(character);
                Assert.True(character.gameObject.activeInHierarchy);
                var renderer = character.GetComponentInChildren<Renderer>();
                // Every material of the baked character uses the WindowCrew shader.
                Assert.All(renderer.sharedMaterials, m => Assert.Equal("ShineFix/WindowCrew", m.shader.name));
                var block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);
                // The per-renderer property block must carry a non-zero phase and a non-zero head
                // vector.
                Assert.NotEqual(0f, block.GetFloat("_CrewPhase"));
                Assert.NotEqual(Vector4.zero, block.GetVector("_CrewHead"));
                // The native kerbal's object is switched off while its baked character is shown.
                Assert.False(pod.protoModuleCrew[0].KerbalRef.gameObject.activeSelf);
            }
        }

        [Fact]
        public void CharactersWaitOneAndAHalfSecondsAndAreBuiltOneAFrame() {
            using (var game = new Game("zzz_Deferred")) {
                var pod = InteriorTests.Fly(game, new[] { "Jebediah Kerman", "Bill Kerman" }).parts[0];
                var actors = Object.FindObjectOfType<WindowCrewActors>();
                // At 0.3 seconds nothing is built yet. Stepping frame by frame up to the first
                // build lets the next check show that the second build comes exactly one frame
                // later.
                game.Host.Run(0.3f);
                Assert.Equal(0, actors.prepared);
                while (actors.prepared == 0) game.Host.Frames(1);
                Assert.Equal(1, actors.prepared);
                game.Host.Frames(1);
                Assert.Equal(2, actors.prepared);
                // Two more frames before both characters are found in the cabin.
                game.Host.Frames(2);
                Assert.NotNull(Character(pod, "Jebediah Kerman"));
                Assert.NotNull(Character(pod, "Bill Kerman"));
            }
        }

        [Fact]
        public void DormantKerbalSleepsUntilItsPortraitShowsOrTheCameraGoesInside() {
            using (var game = new Game("zzz_Deferred")) {
                var pod = InteriorTests.Fly(game, new[] { "Jebediah Kerman" }).parts[0];
                game.Host.Run(1.5f);
                var kerbal = pod.protoModuleCrew[0].KerbalRef;
                Assert.False(kerbal.gameObject.activeSelf);

                // Portrait visibility switches the native object on and off at once, without a
                // frame step.
                kerbal.SetVisibleInPortrait(true);
                Assert.True(kerbal.gameObject.activeSelf);
                kerbal.SetVisibleInPortrait(false);
                Assert.False(kerbal.gameObject.activeSelf);

                // Switching the camera inside the cabin wakes the kerbal as well.
                CameraManager.Instance.SetCameraIVA();
                Assert.True(kerbal.gameObject.activeSelf);
            }
        }

        [Fact]
        public void AFailedBakeKeepsTheNativeKerbalDrawn() {
            using (var game = new Game("zzz_Deferred")) {
                var host = Parts.StartWithCabin(game);
                host.LoadScene(GameScenes.MAINMENU);
                // UploadMeshData(true) makes the prefab's body mesh no longer readable before the
                // flight loads, and the test expects baking from that mesh to fall back.
                ProtoCrewMember.kerbalPrefab.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMesh.UploadMeshData(true);
                host.LoadScene(GameScenes.FLIGHT);
                var pod = host.LaunchVessel("Test", new[] { new ProtoCrewMember("Jebediah Kerman") }, "testPod").parts[0];
                host.Run(2.5f);

                // The fallback is logged, no character is made, and the native kerbal stays active
                // so it is still drawn.
                Assert.True(game.Logged("Independent window crew fallback Jebediah Kerman"));
                Assert.Null(Character(pod, "Jebediah Kerman"));
                Assert.True(pod.protoModuleCrew[0].KerbalRef.gameObject.activeSelf);
            }
        }

        [Fact]
        public void LiveCabinRigFollowsTheNativePose() {
            using (var game = new Game("zzz_Deferred")) {
                // independentWindowCrew = false selects the animation-only rig instead of baked
                // characters.
                game.Folder.Write("GameData/TestParts/crew.cfg", "SHINEFIX_SETTINGS\n{\n independentWindowCrew = false\n}\n");
                var pod = InteriorTests.Fly(game, new[] { "Jebediah Kerman" }).parts[0];
                var rig = InteriorTests.CabinRoot(pod).transform.Find("ShineFix animation-only crew Jebediah Kerman");
                Assert.NotNull(rig);
                var neck = pod.protoModuleCrew[0].KerbalRef.transform.Find("bn_pelvis/bn_neck");
                // A 40 degree neck yaw on the native kerbal must appear on the rig's matching bone
                // after one frame, equal to two decimal places.
                neck.localRotation = Quaternion.Euler(0, 40, 0);
                game.Host.Frames(1);
                Assert.Equal(40f, rig.Find("bn_pelvis/bn_neck").localRotation.eulerAngles.y, 2);
            }
        }

        [Fact]
        public void CrewProxiesRebuiltAfterAMergeKeepTheirPartOwner() {
            using (var game = new Game("zzz_Deferred")) {
                game.Folder.Write("GameData/TestParts/crew.cfg", "SHINEFIX_SETTINGS\n{\n independentWindowCrew = false\n}\n");
                var pod = InteriorTests.Fly(game, new[] { "Jebediah Kerman" }).parts[0];
                var neck = pod.protoModuleCrew[0].KerbalRef.transform.Find("bn_pelvis/bn_neck");
                // Reads _ShineFixInteriorOwner from the property block of the first cabin renderer
                // with the given name; First throws if no such renderer exists.
                System.Func<string, float> owner = name => {
                    var block = new MaterialPropertyBlock();
                    InteriorTests.CabinRoot(pod).GetComponentsInChildren<Renderer>(true).First(r => r.name == name).GetPropertyBlock(block);
                    return block.GetFloat("_ShineFixInteriorOwner");
                };
                var id = owner("ShineFix fallback crew body01");
                Assert.NotEqual(0f, id);

                // Destroying the helmet renderer and hiding the face parts changes the kerbal's
                // visible parts. The test expects the proxies to be rebuilt as one unified crew
                // renderer that keeps the same owner id.
                Object.Destroy(neck.Find("helmet").GetComponent<MeshRenderer>());
                var face = new[] { "headMesh01", "eyeballLeft", "pupilLeft", "upTeeth01" }.Select(n => neck.Find(n).gameObject).ToArray();
                foreach (var part in face) part.SetActive(false);
                game.Host.Frames(5);
                Assert.Equal(id, owner("ShineFix unified crew"));
                // Restoring the face brings back separate body and visor proxies, and both keep
                // the owner id captured at the start.
                foreach (var part in face) part.SetActive(true);
                game.Host.Frames(5);

                Assert.Equal(id, owner("ShineFix fallback crew body01"));
                Assert.Equal(id, owner("ShineFix fallback crew visor"));
            }
        }

        [Fact]
        public void VisiblePortraitSwapsInAPosedCopyAndALeavingKerbalTakesItsCopy() {
            using (var game = new Game("zzz_Deferred")) {
                // mirrorVisiblePortraits = true turns on the posed copy that is used while the
                // portrait is visible.
                game.Folder.Write("GameData/TestParts/crew.cfg", "SHINEFIX_SETTINGS\n{\n mirrorVisiblePortraits = true\n}\n");
                var pod = InteriorTests.Fly(game, new[] { "Jebediah Kerman" }).parts[0];
                game.Host.Run(1.5f);
                var kerbal = pod.protoModuleCrew[0].KerbalRef;
                var character = Character(pod, "Jebediah Kerman");

                // While the portrait is visible the posed copy replaces the character, and when it
                // is hidden the character returns.
                kerbal.SetVisibleInPortrait(true);
                game.Host.Frames(2);
                var pose = InteriorTests.CabinRoot(pod).transform.Find("ShineFix portrait pose Jebediah Kerman");
                Assert.True(pose.gameObject.activeSelf);
                Assert.False(character.gameObject.activeSelf);
                kerbal.SetVisibleInPortrait(false);
                game.Host.Frames(2);
                Assert.False(pose.gameObject.activeSelf);
                Assert.True(character.gameObject.activeSelf);

                // After the crew member leaves, the character must be destroyed or inactive within
                // 30 frames. The Unity == null check also catches a destroyed object.
                pod.RemoveCrewmember(pod.protoModuleCrew[0]);
                game.Host.Frames(30);
                Assert.True(character == null || !character.gameObject.activeInHierarchy);
            }
        }
    }
}
