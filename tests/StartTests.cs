/*
 * Checks the plugin's start path and its start gate. With zzz_Deferred and FreeIva present,
 * loading the main menu must enable the runtime, log the dynamic profile count, attach the helper
 * components to the runtime's object and install every listed Harmony patch; entering flight must
 * then bind the FreeIva bridge with no logged exception. Each gate test breaks one start condition
 * and expects the runtime to stay off with a matching warning.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ShineFix.Tests {
    public class StartTests {
        [Fact]
        public void MainMenuStartsThePluginFromTheShippedDataAndFlightBindsTheBridge() {
            using (var game = new Game("zzz_Deferred", "FreeIva")) {
                var host = game.Start();
                host.LoadScene(GameScenes.MAINMENU);
                host.Frames(5);

                Assert.True(Runtime.IsEnabled);
                Assert.True(game.Logged("[ShineFix] Dynamic profiles="));
                var runtime = Object.FindObjectOfType<Runtime>();
                // Every listed component must sit on the same object as the single Runtime found
                // in the scene.
                foreach (var component in new[] { typeof(ToolbarMenu), typeof(InteriorView), typeof(InteriorEvents), typeof(CrewTransferRefresh), typeof(CrewSpawnPreparation), typeof(MenuVisors), typeof(SuitGlassOpacity), typeof(ShadowStability), typeof(PortraitCompatibility), typeof(WindowCrewActors) })
                    Assert.NotNull(runtime.GetComponent(component));
                // Patched methods are compared as declaring type name plus method name, so the
                // list below must use that form; extra patches do not fail the test, only missing
                // ones.
                var patched = HarmonyLib.Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
                foreach (var method in new[] { "Kerbal.<Start>b__46_0", "Kerbal.Start", "Kerbal.Awake", "Kerbal.OnDestroy", "Kerbal.SetVisibleInPortrait", "ProtoCrewMember._Spawn",
                        "CrewTransfer.MoveCrewTo", "CrewTransfer.waitAndCompleteTransfer", "KerbalPortraitGallery.onCrewTransferred", "KerbalSeat.OnStartFinished",
                        "CameraManager.SetCameraIVA", "CameraManager.SetCameraInternal", "EditorLogic.highlightSelected", "ModulePartVariants.ApplyVariant",
                        "ModuleColorChanger.UpdateColor", "Part.SpawnIVA", "Part.DespawnIVA", "Part.AddCrewmember", "Part.RemoveCrewmember",
                        "InternalModel.SpawnCrew", "InternalModel.DespawnCrew", "InternalModel.OnDestroy", "KerbalEVA.HandleMovementInput",
                        "KerbalEVA.UpdateHeading", "KerbalEVA.AnchorUpdate", "ModuleSeeThroughObject.SetOpacity", "FairingPanel.SetOpacity", "ModuleProceduralFairing.onVariantApplied" })
                    Assert.Contains(method, patched);
                Assert.False(game.Logged("shape changed"));
                Assert.False(game.Logged("Instantiate changed"));

                host.LoadScene(GameScenes.FLIGHT);
                host.Frames(5);
                // Checked only after the flight load and five frames; the same run must also leave
                // no log line starting with Exception.
                Assert.True(game.Logged("[ShineFix.FreeIva] Bound native interiors"));
                Assert.DoesNotContain(host.Log, line => line.StartsWith("Exception"));
            }
        }
    }

    public class StartGateTests {
        /// <summary>
        /// Starts the host, loads the main menu and runs two frames, then requires the runtime off,
        /// the given warning logged and no Dynamic profiles= line logged.
        /// </summary>
        private static void AssertDisabledWith(Game game, string warning) {
            var host = game.Start();
            host.LoadScene(GameScenes.MAINMENU);
            host.Frames(2);
            Assert.False(Runtime.IsEnabled);
            Assert.True(game.Logged(warning), warning);
            Assert.False(game.Logged("Dynamic profiles="));
        }

        [Fact]
        public void DeferredAbsent() {
            // A Game built with no arguments lacks zzz_Deferred, which must trip the gate.
            using (var game = new Game()) AssertDisabledWith(game, "Deferred is absent");
        }

        [Fact]
        public void LegacyFolderPresent() {
            using (var game = new Game("zzz_Deferred")) {
                // A config in the legacy 000_ShineFix folder is enough to keep the plugin off.
                game.Folder.Write("GameData/000_ShineFix/ShineFix.cfg", "SHINEFIX_LEGACY { }\n");
                AssertDisabledWith(game, "Legacy 000_ShineFix is still active");
            }
        }

        [Fact]
        public void ReceiptMissing() {
            using (var game = new Game("zzz_Deferred")) {
                // Deleting the shipped ShaderValidation.json leaves no record of a validated
                // shader build.
                File.Delete(game.Folder.PathOf("GameData/000_ShineFixDynamic/Shaders/ShaderValidation.json"));
                AssertDisabledWith(game, "Missing validated shader build");
            }
        }

        [Fact]
        public void BundleDiffersFromReceipt() {
            using (var game = new Game("zzz_Deferred")) {
                // Appending one line to the shader bundle changes its hash, so it no longer
                // matches the receipt.
                File.AppendAllText(game.Folder.PathOf("GameData/000_ShineFixDynamic/Shaders/shinefixshaders"), "# changed\n");
                AssertDisabledWith(game, "Shader bundle hash differs");
            }
        }

        [Fact]
        public void ReceiptListsOtherShaders() {
            using (var game = new Game("zzz_Deferred")) {
                var receipt = game.Folder.PathOf("GameData/000_ShineFixDynamic/Shaders/ShaderValidation.json");
                // Dropping the ShineFix/AlphaCompose entry from the receipt's shader list makes
                // the receipt invalid even though the bundle itself is untouched.
                File.WriteAllText(receipt, File.ReadAllText(receipt).Replace("\"ShineFix/AlphaCompose\",", ""));
                AssertDisabledWith(game, "Invalid shader validation receipt");
            }
        }
    }
}
