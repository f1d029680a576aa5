/*
 * Checks crew figures in the vessel editor: baked figures for crew assigned to external seats,
 * rebuilds limited to the seat whose crew changed, figures cleared when a part leaves the ship, a
 * retry after a failed build, and IVA characters standing in a pod after a wait. Editor writes a
 * seat part config, builds its model in code, and then loads the editor scene. Figure treats the
 * first child of a pivot as that seat's figure.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ShineFix.Tests {
    public class EditorCrewTests {
        /// <summary>
        /// Each KerbalSeat names its own pivot, so the two seat figures attach under Pivot1 and
        /// Pivot2.
        /// </summary>
        const string SeatsPart = "PART\n{\n name = testSeats\n CrewCapacity = 2\n MODEL\n {\n  model = TestParts/seats\n }\n"
            + " MODULE\n {\n  name = KerbalSeat\n  seatPivotName = Pivot1\n }\n MODULE\n {\n  name = KerbalSeat\n  seatPivotName = Pivot2\n }\n}\n";

        static ShineFix.Example.Host Editor(Game game) {
            game.Folder.Write("GameData/TestParts/seats.cfg", SeatsPart);
            var host = Parts.StartWithCabin(game);
            // The seats model is built in code with a thin frame renderer and two pivots 0.6 apart
            // on x and 0.1 up.
            var seats = ShineFix.Example.Art.Model("TestParts/seats");
            ShineFix.Example.Art.Renderer(seats.transform, "frame", host.Shaders["KSP/Specular"], Vector3.zero, new Vector3(1f, 0.1f, 1f));
            foreach (var (pivot, x) in new[] { ("Pivot1", -0.3f), ("Pivot2", 0.3f) }) {
                var t = new GameObject(pivot).transform;
                t.SetParent(seats.transform, false);
                t.localPosition = new Vector3(x, 0.1f, 0);
            }
            host.LoadScene(GameScenes.MAINMENU);
            host.LoadScene(GameScenes.EDITOR);
            return host;
        }
        /// <summary>
        /// Returns null when the pivot has no child, which the tests read as no figure built.
        /// </summary>
        static Transform Figure(Part part, string pivot) { var t = part.FindModelTransform(pivot); return t.childCount == 0 ? null : t.GetChild(0); }

        [Fact]
        public void AssignedExternalSeatGetsItsBakedFigure() {
            using (var game = new Game("zzz_Deferred")) {
                var host = Editor(game);
                var part = host.EditorShip("testSeats").parts[0];
                host.AssignCrew(part, new ProtoCrewMember("Jebediah Kerman"), new ProtoCrewMember("Bill Kerman"));
                host.Frames(2);

                var first = Figure(part, "Pivot1");
                Assert.Equal("ShineFix external seat Jebediah Kerman", first.name);
                Assert.Equal("ShineFix external seat Bill Kerman", Figure(part, "Pivot2").name);
                var body = first.GetComponentsInChildren<MeshFilter>().Single(f => f.name == "body01").sharedMesh;
                Assert.True(body.vertexCount > 0);
                // The baked body mesh must have vertices, and its top must stay below 1.05 in the
                // mesh's own space.
                Assert.True(body.bounds.max.y < 0.8f + 0.2f + 0.05f);
            }
        }

        [Fact]
        public void ChangingOneAssignmentRebuildsOnlyThatSeatAndRemovingThePartClearsItsFigures() {
            using (var game = new Game("zzz_Deferred")) {
                var host = Editor(game);
                var part = host.EditorShip("testSeats").parts[0];
                var jeb = new ProtoCrewMember("Jebediah Kerman");
                host.AssignCrew(part, jeb, new ProtoCrewMember("Bill Kerman"));
                host.Frames(2);
                var kept = Figure(part, "Pivot1");

                host.AssignCrew(part, jeb, new ProtoCrewMember("Valentina Kerman"));
                host.Frames(2);
                // The first seat keeps the same crew member, so its figure is the very same
                // object; only the second seat is rebuilt for the new crew member.
                Assert.Same(kept, Figure(part, "Pivot1"));
                Assert.Equal("ShineFix external seat Valentina Kerman", Figure(part, "Pivot2").name);

                // Removing the part from the ship's list is enough to clear both figures within
                // two frames.
                EditorLogic.fetch.ship.parts.Remove(part);
                host.Frames(2);
                Assert.Null(Figure(part, "Pivot1"));
                Assert.Null(Figure(part, "Pivot2"));
            }
        }

        [Fact]
        public void AFailedSeatBuildIsTriedAgainOnALaterRefresh() {
            using (var game = new Game("zzz_Deferred")) {
                var host = Editor(game);
                var skins = PartLoader.getPartInfoByName("kerbalEVA").partPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                // Disabling every skinned renderer on the EVA prefab makes the seat build fail.
                // The failure is logged and no figure is built.
                foreach (var skin in skins) skin.enabled = false;
                var part = host.EditorShip("testSeats").parts[0];
                host.AssignCrew(part, new ProtoCrewMember("Jebediah Kerman"));
                host.Frames(2);
                Assert.True(game.Logged("Editor external seat Jebediah Kerman"));
                Assert.Null(Figure(part, "Pivot1"));

                // Re-enabling the renderers lets a later refresh build the figure within two
                // frames, without assigning the crew again.
                foreach (var skin in skins) skin.enabled = true;
                host.Frames(2);
                Assert.Equal("ShineFix external seat Jebediah Kerman", Figure(part, "Pivot1").name);
            }
        }

        [Fact]
        public void AssignedIvaCrewStandsAtTheSeatAfterTheWait() {
            using (var game = new Game("zzz_Deferred")) {
                var host = Editor(game);
                var pod = host.EditorShip("testPod").parts[0];
                host.AssignCrew(pod, new ProtoCrewMember("Jebediah Kerman"));
                // There is no character after one second, and there is one after two.
                host.Run(1f);
                Assert.Null(CharacterIn(pod, "Jebediah Kerman"));
                host.Run(1f);
                Assert.NotNull(CharacterIn(pod, "Jebediah Kerman"));

                // An empty seat removes the character within two frames, and a new crew member
                // gets one after a further two-second wait.
                host.AssignCrew(pod, new ProtoCrewMember[] { null });
                host.Frames(2);
                Assert.Null(CharacterIn(pod, "Jebediah Kerman"));
                host.AssignCrew(pod, new ProtoCrewMember("Bill Kerman"));
                host.Run(2f);
                Assert.NotNull(CharacterIn(pod, "Bill Kerman"));
            }
        }
        static Transform CharacterIn(Part part, string name) {
            var root = InteriorTests.CabinRoot(part);
            // Only active characters count, so an inactive leftover reads as absent.
            return root == null ? null : root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "ShineFix independent crew " + name && t.gameObject.activeInHierarchy);
        }
    }
}
