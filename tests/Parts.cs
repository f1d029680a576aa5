using ShineFix.Example;
using UnityEngine;

namespace ShineFix.Tests {
    /// <summary>The tests' own part: a PART config in the KSP folder and the host's placeholder art for it.</summary>
    static class Parts {
        internal const string Profiles =
            "SHINEFIX_PROFILE\n{\n name = TestHull\n part = testPod\n renderer = hull\n kind = part\n legacyShader = KSP/Specular\n shininess = 0.8\n specColor = #ff0000\n}\n" +
            "SHINEFIX_PROFILE\n{\n name = TestGlass\n part = testPod\n renderer = window\n kind = glass\n wholeGlass = true\n}\n";

        /// <summary>Writes the pod's PART config (and the test profiles unless told otherwise) into the folder.</summary>
        internal static void WritePod(KspFolder folder, string extraModules = "", string internalName = null, bool profiles = true, int crewCapacity = 1) {
            folder.Write("GameData/TestParts/testPod.cfg", "PART\n{\n name = testPod\n CrewCapacity = " + crewCapacity + "\n MODEL\n {\n  model = TestParts/pod\n }\n"
                + (internalName == null ? "" : " INTERNAL\n {\n  name = " + internalName + "\n }\n") + extraModules + "}\n");
            if (profiles) folder.Write("GameData/TestParts/profiles.cfg", Profiles);
        }

        internal const string Cabin = "INTERNAL\n{\n name = testCabin\n MODEL\n {\n  model = TestParts/cabin\n }\n MODULE\n {\n  name = InternalSeat\n  seatTransformName = Seat\n }\n MODULE\n {\n  name = InternalSeat\n  seatTransformName = Seat2\n }\n}\n";

        /// <summary>Writes the pod with its cabin (or the given INTERNAL), starts the host and makes their art; no scene is loaded yet.</summary>
        internal static Host StartWithCabin(Game game, int crewCapacity = 1, string internalName = "testCabin", string cabin = Cabin) {
            WritePod(game.Folder, internalName: internalName, crewCapacity: crewCapacity);
            game.Folder.Write("GameData/TestParts/cabin.cfg", cabin);
            var host = game.Start();
            PodArt(host);
            CabinArt(host);
            return host;
        }

        /// <summary>The cabin's art: walls, a console and two seats.</summary>
        internal static GameObject CabinArt(Host host) {
            var cabin = Art.Model("TestParts/cabin");
            Art.Renderer(cabin.transform, "wall", host.Shaders["KSP/Specular"], new Vector3(0, 0, 0.5f), new Vector3(1f, 1f, 0.05f));
            Art.Renderer(cabin.transform, "console", host.Shaders["KSP/Emissive/Specular"], new Vector3(0, -0.2f, -0.3f), new Vector3(0.5f, 0.2f, 0.2f));
            var seat = new GameObject("Seat");
            seat.transform.SetParent(cabin.transform, false);
            seat.transform.localPosition = new Vector3(-0.2f, -0.4f, 0);
            var second = new GameObject("Seat2");
            second.transform.SetParent(cabin.transform, false);
            second.transform.localPosition = new Vector3(0.2f, -0.4f, 0);
            return cabin;
        }

        /// <summary>The pod's art: a hull on a diffuse shader, a window on a translucent one, and a trim no profile names.</summary>
        internal static GameObject PodArt(Host host) {
            var pod = Art.Model("TestParts/pod");
            Art.Renderer(pod.transform, "hull", host.Shaders["KSP/Diffuse"], Vector3.zero, new Vector3(1.25f, 1f, 1.25f));
            Art.Renderer(pod.transform, "window", host.Shaders["KSP/Alpha/Translucent Specular"], new Vector3(0, 0.2f, -0.63f), new Vector3(0.4f, 0.3f, 0.02f));
            Art.Renderer(pod.transform, "trim", host.Shaders["KSP/Specular"], new Vector3(0, -0.5f, 0), new Vector3(1.3f, 0.05f, 1.3f));
            return pod;
        }
    }
}
