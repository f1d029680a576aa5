/*
 * Exercises crew handling in flight through a simulated game host: transfers between two pods,
 * staged crew clones reused by later spawns, portrait rendering and links, and external seats at
 * launch. Each test builds its own Game inside a using block and writes any settings or part
 * configs into the game folder before the game starts. It then advances frames or seconds on the
 * host and checks object identity and counters on behaviours found with FindObjectOfType.
 * Assert.Same is the main tool: a reference that stays the same shows that a kerbal or interior
 * was not rebuilt.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ShineFix.Tests {
    public class CrewTransferTests {
        /// <summary>
        /// The optional settings block is written to a config file before InteriorTests.Fly starts
        /// the game, since settings are only seen if they are on disk first; null keeps the
        /// defaults. The three crew fly in a vessel built from two testPod parts.
        /// </summary>
        static Vessel ThreeCrew(Game game, string settings = null) {
            if (settings != null) game.Folder.Write("GameData/TestParts/transfers.cfg", "SHINEFIX_SETTINGS\n{\n" + settings + "\n}\n");
            return InteriorTests.Fly(game, new[] { "Jebediah Kerman", "Bill Kerman", "Valentina Kerman" }, "testPod", "testPod");
        }
        /// <summary>
        /// First throws when no crew member has the name, which fails the test instead of returning
        /// null.
        /// </summary>
        static ProtoCrewMember Crew(Vessel vessel, string name) { return vessel.GetVesselCrew().First(c => c.name == name); }

        [Fact]
        public void TransferSpawnsOnlyTheDestinationSeat() {
            using (var game = new Game("zzz_Deferred")) {
                var vessel = ThreeCrew(game);
                Part from = vessel.parts[0], to = vessel.parts[1];
                var jeb = Crew(vessel, "Jebediah Kerman");
                // References captured before the transfer. Afterwards the mover must have a new
                // Kerbal in the destination part, while the two who stayed keep the very same
                // objects, so only the destination seat was spawned.
                Kerbal bill = Crew(vessel, "Bill Kerman").KerbalRef, val = Crew(vessel, "Valentina Kerman").KerbalRef, old = jeb.KerbalRef;
                // Both interiors must survive the transfer as the same objects.
                InternalModel fromModel = from.internalModel, toModel = to.internalModel;

                CrewTransfer.Create(from, jeb).Transfer(to);
                // Three frames let any refresh queued by the transfer run before the checks.
                game.Host.Frames(3);

                Assert.NotNull(jeb.KerbalRef);
                Assert.NotSame(old, jeb.KerbalRef);
                Assert.Same(to, jeb.KerbalRef.InPart);
                Assert.Same(bill, Crew(vessel, "Bill Kerman").KerbalRef);
                Assert.Same(val, Crew(vessel, "Valentina Kerman").KerbalRef);
                Assert.Same(fromModel, from.internalModel);
                Assert.Same(toModel, to.internalModel);
                // Exactly one transfer is counted as targeted on the CrewTransferRefresh
                // behaviour.
                Assert.Equal(1, Object.FindObjectOfType<CrewTransferRefresh>().targetedTransfers);
            }
        }

        [Fact]
        public void IneligibleTransfersTakeTheNativeVesselWidePath() {
            // Each call runs a fresh game under one condition that makes the transfer ineligible,
            // then expects the native vessel-wide path. The crew member who stayed is respawned,
            // the mover lands in the destination, and the refresh counts one native fallback and
            // no targeted transfer.
            void Check(string settings, System.Action before) {
                using (var game = new Game("zzz_Deferred")) {
                    var vessel = ThreeCrew(game, settings);
                    var bill = Crew(vessel, "Bill Kerman").KerbalRef;
                    // The condition is applied after the flight starts and before the transfer, so
                    // it is in force when the transfer is judged.
                    before();
                    try {
                        CrewTransfer.Create(vessel.parts[0], Crew(vessel, "Jebediah Kerman")).Transfer(vessel.parts[1]);
                        game.Host.Frames(3);
                    } finally { Runtime.InteriorInUse = null; }
                    Assert.NotSame(bill, Crew(vessel, "Bill Kerman").KerbalRef);
                    Assert.Same(vessel.parts[1], Crew(vessel, "Jebediah Kerman").KerbalRef.InPart);
                    var refresh = Object.FindObjectOfType<CrewTransferRefresh>();
                    Assert.Equal(0, refresh.targetedTransfers);
                    Assert.Equal(1, refresh.nativeFallbacks);
                }
            }
            // Three conditions: the camera inside the cabin, an interior reported in use by the
            // Runtime.InteriorInUse hook, and targetedCrewTransfers turned off in settings.
            Check(null, () => CameraManager.Instance.SetCameraIVA());
            Check(null, () => Runtime.InteriorInUse = model => true);
            Check("targetedCrewTransfers = false", () => { });
        }

        [Fact]
        public void AFailedLocalRefreshRebuildsOnlyTheDestinationInteriorAFrameLater() {
            using (var game = new Game("zzz_Deferred")) {
                var host = Parts.StartWithCabin(game, 3);
                host.LoadScene(GameScenes.MAINMENU);
                host.LoadScene(GameScenes.FLIGHT);
                // Four crew fill two pods; the transfer below moves the first occupant of the
                // second part into the first part.
                var vessel = host.LaunchVessel("Test", new[] { "Val", "Bob", "Bill", "Jeb" }.Select(n => new ProtoCrewMember(n)).ToArray(), "testPod", "testPod");
                host.Frames(10);
                Part from = vessel.parts[1], to = vessel.parts[0];
                InternalModel fromModel = from.internalModel, toModel = to.internalModel;

                CrewTransfer.Create(from, from.protoModuleCrew[0]).Transfer(to);
                // Two single frames: by the second, the local refresh must have logged that it
                // failed because the native destination seat changed.
                host.Frames(1);
                host.Frames(1);
                Assert.True(game.Logged("Local crew refresh: Native destination seat changed"));
                // A few frames later only the destination interior is rebuilt. The source keeps
                // its model, and the destination gets a new model that is not null.
                host.Frames(3);
                Assert.Same(fromModel, from.internalModel);
                Assert.NotSame(toModel, to.internalModel);
                Assert.NotNull(to.internalModel);
            }
        }
    }

    public class CrewPreparationTests {
        [Fact]
        public void StagedClonesAreTakenByALaterSpawn() {
            using (var game = new Game("zzz_Deferred")) {
                var vessel = InteriorTests.Fly(game, new[] { "Jebediah Kerman" });
                // Despawning and spawning again, then five frames, gives staging time to fill the
                // inactive holder object with prepared clones.
                vessel.DespawnCrew();
                vessel.SpawnCrew();
                game.Host.Frames(5);
                // Single fails if the holder is missing or if there is more than one.
                var staged = Resources.FindObjectsOfTypeAll<GameObject>().Single(g => g.name == "ShineFix prepared crew (inactive)");
                Assert.True(staged.transform.childCount > 0);
                var clone = staged.transform.GetChild(0).gameObject;
                Assert.False(clone.activeInHierarchy);

                // The second spawn must reuse the staged clone itself as the kerbal's GameObject
                // and count exactly one taken preparation.
                vessel.DespawnCrew();
                game.Host.Frames(1);
                vessel.SpawnCrew();
                Assert.Same(clone, vessel.parts[0].protoModuleCrew[0].KerbalRef.gameObject);
                Assert.Equal(1, Object.FindObjectOfType<CrewSpawnPreparation>().takenPrepared);
            }
        }

        [Fact]
        public void OneFailureTurnsStagingOff() {
            using (var game = new Game("zzz_Deferred")) {
                var host = Parts.StartWithCabin(game);
                host.LoadScene(GameScenes.MAINMENU);
                host.LoadScene(GameScenes.FLIGHT);
                var vessel = host.LaunchVessel("Test", new[] { new ProtoCrewMember("Jebediah Kerman") }, "testPod");
                host.Frames(5);
                // Pointing the prefab's Kerbal at a part makes the prefab look initialised while
                // staging, and the test expects that to disable crew preparation.
                ProtoCrewMember.kerbalPrefab.GetComponent<Kerbal>().InPart = vessel.parts[0];
                vessel.DespawnCrew();
                vessel.SpawnCrew();
                host.Frames(5);
                Assert.True(game.Logged("Crew preparation disabled: Native prefab initialized while staging"));
                // After the single failure no holder exists, and the next spawn takes no prepared
                // clone.
                Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "ShineFix prepared crew (inactive)");
                vessel.DespawnCrew();
                vessel.SpawnCrew();
                Assert.Equal(0, Object.FindObjectOfType<CrewSpawnPreparation>().takenPrepared);
            }
        }
    }

    public class PortraitTests {
        [Fact]
        public void PortraitRenderShowsTheKerbalsHiddenRenderersAndHidesThemAfter() {
            using (var game = new Game("zzz_Deferred")) {
                // Registers testCabin as a portrait cabin through a settings node written before
                // the flight starts.
                game.Folder.Write("GameData/TestParts/portraits.cfg", "SHINEFIX_PORTRAIT_CABINS\n{\n internal = testCabin\n}\n");
                var pod = InteriorTests.Fly(game, new[] { "Jebediah Kerman" }).parts[0];
                var kerbal = pod.protoModuleCrew[0].KerbalRef;
                // After 1.1 seconds the gallery holds one portrait, and the kerbal's private
                // portrait field must point at that same portrait.
                game.Host.Run(1.1f);
                var gallery = KSP.UI.Screens.Flight.KerbalPortraitGallery.Instance;
                Assert.Same(gallery.Portraits.Single(), AccessTools.Field(typeof(Kerbal), "portrait").GetValue(kerbal));

                kerbal.SetVisibleInPortrait(true);
                var head = kerbal.GetComponentsInChildren<Renderer>(true).First(r => r.name == "headMesh01");
                var wall = pod.internalModel.GetComponentsInChildren<Renderer>(true).First(r => r.name == "wall");
                // Both renderers start hidden. The callback records their state only while the
                // kerbal's own portrait camera renders, so other cameras cannot affect the result.
                head.enabled = wall.enabled = false;
                bool headDuring = false, wallDuring = false;
                Camera.CameraCallback look = camera => { if (camera == kerbal.kerbalCam) { headDuring = head.enabled; wallDuring = wall.enabled; } };
                Camera.onPreRender += look;
                // The handler is removed in finally because Camera.onPreRender is static and would
                // otherwise stay attached in later tests.
                try { game.Host.Frames(2); } finally { Camera.onPreRender -= look; }

                // Both renderers are shown during the portrait render and hidden again afterwards.
                Assert.True(headDuring);
                Assert.True(wallDuring);
                Assert.False(head.enabled);
                Assert.False(wall.enabled);
            }
        }

        [Fact]
        public void EvaKerbalIsLinkedToItsPortrait() {
            using (var game = new Game("zzz_Deferred")) {
                var host = game.Start();
                host.LoadScene(GameScenes.MAINMENU);
                host.LoadScene(GameScenes.FLIGHT);
                var eva = host.LaunchEva("kerbalEVA", new ProtoCrewMember("Jebediah Kerman"));
                host.Run(1.5f);
                var portrait = KSP.UI.Screens.Flight.KerbalPortraitGallery.Instance.Portraits.Single();
                // The link must hold both ways: the portrait's crewEVAMember and the EVA kerbal's
                // private portrait field.
                Assert.Same(eva, portrait.crewEVAMember);
                Assert.Same(portrait, AccessTools.Field(typeof(KerbalEVA), "portrait").GetValue(eva));
            }
        }
    }

    public class ExternalSeatLaunchTests {
        [Fact]
        public void EachExternalSeatStartsWithItsOwnCrewMember() {
            using (var game = new Game("zzz_Deferred")) {
                // A part with room for two crew and two KerbalSeat modules, and no interior.
                game.Folder.Write("GameData/TestParts/seats.cfg", "PART\n{\n name = testSeats\n CrewCapacity = 2\n"
                    + " MODULE\n {\n  name = KerbalSeat\n }\n MODULE\n {\n  name = KerbalSeat\n }\n}\n");
                var host = game.Start();
                host.LoadScene(GameScenes.MAINMENU);
                host.LoadScene(GameScenes.FLIGHT);
                var part = host.LaunchVessel("Seats", new[] { new ProtoCrewMember("Jebediah Kerman"), new ProtoCrewMember("Bill Kerman") }, "testSeats").parts[0];

                var seats = part.FindModulesImplementing<KerbalSeat>();
                // Seat modules and protoModuleCrew both keep launch order, so the first crew
                // member sits in the first seat and the second in the second.
                Assert.Equal("Jebediah Kerman", seats[0].occupant.name);
                Assert.Equal("Bill Kerman", seats[1].occupant.name);
                Assert.Equal(new[] { "Jebediah Kerman", "Bill Kerman" }, part.protoModuleCrew.Select(c => c.name));
            }
        }
    }
}
