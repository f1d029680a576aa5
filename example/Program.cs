/*
 * Lays out a temporary KSP folder by copying the repository's GameData and then stubs/GameData,
 * skipping top-level folders listed after --without, and writes the example part and profile
 * configs into it. It then starts a Host with the plug-in assemblies, registers the example models
 * and walks through the main menu, toolbar window, editor, flight, EVA and a crew transfer, plus
 * an IVA walk when that addon is present, printing what each step produced. The configs must be
 * written before the host is made, because its constructor reloads GameData. The models must be
 * registered before the first LoadScene, because that is when part prefabs copy them. The folder
 * is deleted in a finally block however the run ends.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ShineFix.Example {
    /// <summary>
    /// The start command. It lays out a KSP folder from the repository's GameData and the
    /// stand-ins' stubs/GameData (leaving out any folder named with --without), starts the
    /// plug-in at the main menu as KSP does, then flies a small vessel, printing what it sees.
    /// </summary>
    public static class Program {
        public static int Main(string[] args) {
            // Takes the arguments after --without up to the next argument starting with "--":
            // "--without A B --x" gives A and B. With no --without, the list is empty.
            var without = args.SkipWhile(a => a != "--without").Skip(1).TakeWhile(a => !a.StartsWith("--")).ToArray();
            var repository = FindRepository();
            // A new folder for every run, named with a GUID, so runs never share files.
            var root = Path.Combine(Path.GetTempPath(), "shinefix-example-" + Guid.NewGuid().ToString("N"));
            try {
                Copy(Path.Combine(repository, "GameData"), Path.Combine(root, "GameData"), without);
                // The second copy overwrites any same-named files from the first, so files under
                // stubs/GameData take precedence.
                Copy(Path.Combine(repository, "stubs/GameData"), Path.Combine(root, "GameData"), without);
                // Written before the host exists, so the database reload in its constructor reads
                // these configs.
                WriteParts(root);
                Console.WriteLine("KSP folder: " + root);
                using (var host = new Host(root, typeof(Runtime).Assembly, typeof(ShineFixFreeIva.Bridge).Assembly) { Echo = true }) {
                    // The models are registered before the first scene load, because LoadParts
                    // copies them then.
                    MakeArt(host);
                    Console.WriteLine("== Main menu");
                    host.LoadScene(GameScenes.MAINMENU);
                    // Ten frames give the main-menu addons time to start before their state is
                    // read.
                    host.Frames(10);
                    // Null when no Runtime addon was created; the component list is then skipped.
                    var runtime = UnityEngine.Object.FindObjectOfType<Runtime>();
                    Console.WriteLine("ShineFix enabled: " + Runtime.IsEnabled);
                    if (runtime != null) Console.WriteLine("Components: " + string.Join(", ", runtime.GetComponents<MonoBehaviour>().Select(c => c.GetType().Name)));
                    // Patched methods are sorted by name, so the output order does not depend on
                    // patch order.
                    Console.WriteLine("Patched: " + string.Join(", ", HarmonyLib.Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n)));
                    host.Run(1.2f);
                    // FindObjectsOfType returns only active objects, so this lists the menu
                    // figures' visors and not those of the inactive prefabs.
                    foreach (var visor in UnityEngine.Object.FindObjectsOfType<SkinnedMeshRenderer>().Where(r => r.name == "visor"))
                        Console.WriteLine("Menu visor of " + visor.transform.root.name + ": " + visor.sharedMaterial.name + " on " + visor.sharedMaterial.shader.name + ", alpha " + visor.sharedMaterial.color.a);
                    // A probe without a texture prints an empty width.
                    Console.WriteLine("Menu reflection: " + string.Join(", ", UnityEngine.Object.FindObjectsOfType<ReflectionProbe>().Select(p => p.name + " " + p.texture?.width + " px")));
                    Console.WriteLine("== Toolbar menu");
                    // The toolbar section runs only when some addon has added a button.
                    var button = KSP.UI.Screens.ApplicationLauncher.Instance.buttons.FirstOrDefault();
                    if (button != null) {
                        // The first click opens the window; a frame later its shown controls are
                        // listed, a slider is moved, and a second click closes it.
                        button.Click();
                        host.Frames(1);
                        foreach (var control in GUIHost.shown)
                            Console.WriteLine("  " + control.kind + " \"" + control.text + "\"" + (control.enabled ? "" : " (disabled)"));
                        GUIHost.Slide("Window opacity", 60);
                        host.Frames(1);
                        button.Click();
                        var saved = Path.Combine(root, "GameData/000_ShineFixDynamic/PluginData/UserSettings.cfg");
                        // The saved settings are printed only when the file was written.
                        if (File.Exists(saved)) Console.WriteLine("Saved UserSettings.cfg: " + string.Join("; ", File.ReadAllLines(saved)));
                    }
                    Console.WriteLine("== Editor");
                    host.LoadScene(GameScenes.EDITOR);
                    var ship = host.EditorShip("examplePod", "exampleSeats", "exampleFairing");
                    // Crew are matched to parts by craftID: one kerbal goes to the pod and two to
                    // the seats part.
                    host.AssignCrew(ship.parts[0], new ProtoCrewMember("Valentina Kerman"));
                    host.AssignCrew(ship.parts[1], new ProtoCrewMember("Bob Kerman"), new ProtoCrewMember("Bill Kerman"));
                    host.Run(2f);
                    foreach (var pivot in new[] { "PivotLeft", "PivotRight" }) {
                        // Each pivot's first child, if it has one, is taken to be the seated
                        // figure, and its mesh names are listed.
                        var t = ship.parts[1].FindModelTransform(pivot);
                        Console.WriteLine("Seat " + pivot + ": " + (t.childCount == 0 ? "empty" : t.GetChild(0).name + " (" + string.Join(", ", t.GetChild(0).GetComponentsInChildren<MeshFilter>().Select(f => f.name)) + ")"));
                    }
                    // FindObjectsOfTypeAll also finds inactive objects, so a hidden cabin is still
                    // reported.
                    var editorCabin = Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g.name == "ShineFixInteriorRoot examplePod");
                    // Skip(1) drops the root, because GetComponentsInChildren includes the
                    // object's own transform.
                    Console.WriteLine("Pod cabin in the editor: " + (editorCabin == null ? "none" : string.Join(", ", editorCabin.GetComponentsInChildren<Transform>().Skip(1).Select(t => t.name))));
                    Console.WriteLine("Pod hull: " + ship.parts[0].FindModelComponents<Renderer>().First(r => r.name == "hull").sharedMaterial.shader.name);
                    var fairingModule = ship.parts[2].FindModuleImplementing<ModuleProceduralFairing>();
                    // The fairing is made see-through at 0.4 and then solid again at 1, and the
                    // panel shaders are printed after each change.
                    fairingModule.SetOpacity(0.4f);
                    Console.WriteLine("Fairing see-through: " + string.Join(", ", fairingModule.Panels.Select(p => p.go.name + " on " + p.go.GetComponent<Renderer>().sharedMaterial.shader.name)));
                    fairingModule.SetOpacity(1f);
                    Console.WriteLine("Fairing solid again: " + string.Join(", ", fairingModule.Panels.Select(p => p.go.name + " on " + p.go.GetComponent<Renderer>().sharedMaterial.shader.name)));
                    Console.WriteLine("== Flight");
                    host.LoadScene(GameScenes.FLIGHT);
                    // With capacities 2, 2 and 0, Jebediah and Bill sit in the first pod and
                    // Valentina in the second.
                    var vessel = host.LaunchVessel("Example", new[] { "Jebediah Kerman", "Bill Kerman", "Valentina Kerman" }.Select(n => new ProtoCrewMember(n)).ToArray(), "examplePod", "examplePod", "exampleRcs");
                    host.Run(2f);
                    Console.WriteLine("Shadow projection in flight: " + QualitySettings.shadowProjection);
                    var thrusters = vessel.parts[2].FindModuleImplementing<ModuleRCS>();
                    // Two thrust values are set by hand, and a second of frames follows so any
                    // emission change can show on the nozzles.
                    thrusters.thrustForces[0] = 1f;
                    thrusters.thrustForces[1] = 0.3f;
                    host.Run(1f);
                    foreach (var nozzle in vessel.parts[2].FindModelComponents<Renderer>())
                        Console.WriteLine("RCS " + nozzle.name + " _EmissiveColor=" + nozzle.sharedMaterial.GetColor("_EmissiveColor"));
                    Console.WriteLine("Vessel " + vessel.vesselName + ": " + string.Join(", ", vessel.parts.Select(p => p.partInfo.name)));
                    var pod = vessel.parts[0];
                    foreach (var renderer in pod.FindModelComponents<Renderer>())
                        foreach (var material in renderer.sharedMaterials)
                            Console.WriteLine("  " + renderer.name + ": " + material.name + " on " + material.shader.name
                                + (material.HasProperty("_Shininess") ? " _Shininess=" + material.GetFloat("_Shininess") : "")
                                + (material.HasProperty("_WindowOpacity") ? " _WindowOpacity=" + material.GetFloat("_WindowOpacity") : ""));
                    // The cabin checks run only when a renderer named with the ShineFixGlass
                    // prefix exists on the pod.
                    var overlay = pod.FindModelComponents<Renderer>().FirstOrDefault(r => r.name.StartsWith("ShineFixGlass"));
                    if (overlay != null) {
                        PrintCabin("Camera 10 m away", pod, overlay);
                        // The first crew member of the first pod.
                        var kerbal = pod.protoModuleCrew[0].KerbalRef;
                        // Prints whether the kerbal object is active, then does so again while
                        // SetVisibleInPortrait(true) is in effect, before setting it back to
                        // false.
                        Console.WriteLine("Native kerbal " + kerbal.name + ": " + (kerbal.gameObject.activeSelf ? "awake" : "asleep, drawn by its window character"));
                        kerbal.SetVisibleInPortrait(true);
                        Console.WriteLine("Its portrait shown: " + (kerbal.gameObject.activeSelf ? "awake" : "asleep"));
                        kerbal.SetVisibleInPortrait(false);
                        // The vessel is at the origin, so z -60 puts the camera 60 m away and z
                        // -10 puts it back at 10 m.
                        host.MainCamera.transform.position = new Vector3(0, 0, -60);
                        host.Run(1f);
                        PrintCabin("Camera 60 m away", pod, overlay);
                        host.MainCamera.transform.position = new Vector3(0, 0, -10);
                        host.Run(1f);
                        PrintCabin("Camera back at 10 m", pod, overlay);
                        // The view switches to IVA and then back to flight, with the cabin printed
                        // in between.
                        CameraManager.Instance.SetCameraIVA();
                        host.Run(0.5f);
                        PrintCabin("Camera in IVA", pod, overlay);
                        CameraManager.Instance.SetCameraFlight();
                        host.Run(1f);
                    }
                    Console.WriteLine("== EVA");
                    // The EVA vessel becomes the active vessel in place of the launched one.
                    var eva = host.LaunchEva("kerbalEVA", new ProtoCrewMember("Bob Kerman"));
                    host.Frames(5);
                    // Null when no first-person addon is running, in which case the camera setup
                    // is skipped.
                    var firstPerson = FirstPerson.FirstPersonEVA.instance;
                    if (firstPerson != null) {
                        firstPerson.fpCameraManager.SetFirstPersonCameraSettings(eva);
                        host.Frames(1);
                    }
                    Console.WriteLine("First person: " + (firstPerson != null) + ", mouse look " + CameraMouseLook.MouseLocked);
                    // The heading is read before the key is held, so the turn shows as before →
                    // after.
                    var heading = eva.transform.rotation.eulerAngles.y;
                    Input.Press(KeyCode.A);
                    host.Run(0.5f);
                    Input.Release(KeyCode.A);
                    Console.WriteLine("Left key held 0.5 s: heading " + heading.ToString("F1") + " -> " + eva.transform.rotation.eulerAngles.y.ToString("F1") + ", moved " + eva.transform.position.ToString("F2"));
                    // The mouse axis is set for one frame and then cleared, so only that frame
                    // sees the movement.
                    Input.SetAxis("Mouse X", 4f);
                    host.Frames(1);
                    Input.SetAxis("Mouse X", 0f);
                    host.Frames(1);
                    Console.WriteLine("Mouse moved right: heading " + eva.transform.rotation.eulerAngles.y.ToString("F1"));
                    // khCap is the prop part written by WriteParts.
                    var cap = new KIS.KIS_Item(PartLoader.getPartInfoByName("khCap"), eva);
                    cap.Equip(KIS.KIS_Item.ActorType.Player);
                    var capMaterial = cap.equippedGameObj.GetComponentInChildren<Renderer>().sharedMaterial;
                    Console.WriteLine("KIS prop worn: " + capMaterial.name + " on " + capMaterial.shader.name);
                    cap.Unequip(KIS.KIS_Item.ActorType.Player);
                    Console.WriteLine("== Crew transfer");
                    // The launched vessel is made active again, because the EVA launch replaced
                    // it.
                    FlightGlobals.ActiveVessel = vessel;
                    CameraManager.Instance.SetCameraFlight();
                    var jeb = vessel.GetVesselCrew().First(c => c.name == "Jebediah Kerman");
                    // Records each crew member's kerbal object before the transfer, so it can be
                    // compared afterwards.
                    var before = vessel.GetVesselCrew().ToDictionary(c => c, c => c.KerbalRef);
                    CrewTransfer.Create(vessel.parts[0], jeb).Transfer(vessel.parts[1]);
                    host.Frames(3);
                    foreach (var crew in vessel.GetVesselCrew())
                        Console.WriteLine("  " + crew.name + " in part " + (vessel.parts.IndexOf(crew.KerbalRef.InPart) + 1) + ": " + (crew.KerbalRef == before[crew] ? "kerbal kept" : "kerbal spawned"));
                    // Null unless that addon's assembly was loaded and the addon created.
                    var addon = FreeIva.KerbalIvaAddon.Instance;
                    if (addon != null) {
                        Console.WriteLine("== FreeIva");
                        CameraManager.Instance.SetCameraIVA();
                        host.Frames(1);
                        // Hatches on the first two parts are refreshed after the IVA switch,
                        // before a kerbal is unbuckled.
                        foreach (var hatch in vessel.parts.Take(2).SelectMany(p => FreeIva.InternalModuleFreeIva.GetForModel(p.internalModel).Hatches)) hatch.RefreshConnection();
                        addon.ActiveKerbal = vessel.parts[0].protoModuleCrew[0];
                        addon.Unbuckle();
                        host.Frames(2);
                        Console.WriteLine(addon.ActiveKerbal.name + " unbuckled: session " + Runtime.FreeIvaSessionActive + ", block " + string.Join(", ", vessel.parts.Where(p => Runtime.InFreeIvaBlock(p.internalModel)).Select(p => "part " + (vessel.parts.IndexOf(p) + 1))));
                        var bridge = UnityEngine.Object.FindObjectOfType<ShineFixFreeIva.Bridge>();
                        Input.Press(KeyCode.W);
                        host.Frames(3);
                        // AvatarRoot may be null; the name then prints empty.
                        Console.WriteLine("Walking: avatar " + bridge.AvatarRoot?.name + " plays " + bridge.AvatarAnimation);
                        Input.Release(KeyCode.W);
                        host.Frames(3);
                        Console.WriteLine("Still: avatar plays " + bridge.AvatarAnimation);
                        addon.BuckleInternal();
                        host.Frames(1);
                        Console.WriteLine("Buckled: session " + Runtime.FreeIvaSessionActive);
                    }

                }
                // The temporary folder is deleted whether the run returns or throws.
                return 0;
            } finally {
                // An IOException while deleting is ignored, so a leftover file does not replace
                // the run's own result or exception.
                try { Directory.Delete(root, true); } catch (IOException) { }
            }
        }

        private static void PrintCabin(string when, Part pod, Renderer overlay) {
            // Looks the cabin root up by name among all objects, including inactive ones. It
            // counts as shown only when it is active in the hierarchy.
            var root = Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g.name == "ShineFixInteriorRoot " + pod.partInfo.name);
            var shown = root != null && root.activeInHierarchy;
            // The panes count as open when the window material's _GlassMask is Unity's white
            // texture.
            var panes = pod.FindModelComponents<Renderer>().First(r => r.name == "window").sharedMaterial.GetTexture("_GlassMask") == Texture2D.whiteTexture;
            Console.WriteLine(when + ": window _WindowOpacity=" + overlay.sharedMaterial.GetFloat("_WindowOpacity") + ", cabin " + (shown ? "shown" : "hidden")
                + ", panes " + (panes ? "open" : "closed")
                + (shown ? ", proxies: " + string.Join(", ", root.GetComponentsInChildren<Renderer>().Select(r => r.name + " (" + r.sharedMaterial.shader.name + ")")) : ""));
        }

        /// <summary>The example's own part, written into the KSP folder as a mod would ship it.</summary>
        private static void WriteParts(string root) {
            // The prop part's config also carries a SHINEFIX_PROFILE for the same part.
            var props = Path.Combine(root, "GameData/KerbalHacks/KISProps");
            Directory.CreateDirectory(props);
            File.WriteAllText(Path.Combine(props, "khCap.cfg"), "PART\n{\n\tname = khCap\n\tMODEL\n\t{\n\t\tmodel = ExampleParts/cap\n\t}\n}\n"
                + "SHINEFIX_PROFILE\n{\n\tname = ExampleProp\n\tpart = khCap\n\tkind = part\n\tlegacyShader = KSP/Specular\n}\n");
            var folder = Path.Combine(root, "GameData/ExampleParts");
            Directory.CreateDirectory(folder);
            // The pod refers to an internal named exampleCabin. The cabin's two seats name the
            // Seat and Seat2 transforms made in MakeArt, and its hatches use the top and bottom
            // node ids that LaunchVessel gives stacked parts.
            File.WriteAllText(Path.Combine(folder, "examplePod.cfg"),
                "PART\n{\n\tname = examplePod\n\ttitle = Example Pod\n\tCrewCapacity = 2\n\tMODEL\n\t{\n\t\tmodel = ExampleParts/pod\n\t}\n\tINTERNAL\n\t{\n\t\tname = exampleCabin\n\t}\n}\n"
                + "INTERNAL\n{\n\tname = exampleCabin\n\tMODEL\n\t{\n\t\tmodel = ExampleParts/cabin\n\t}\n\tMODULE\n\t{\n\t\tname = InternalSeat\n\t\tseatTransformName = Seat\n\t}\n\tMODULE\n\t{\n\t\tname = InternalSeat\n\t\tseatTransformName = Seat2\n\t}\n\tMODULE\n\t{\n\t\tname = InternalModuleFreeIva\n\t\tHATCH\n\t\t{\n\t\t\tattachNodeId = top\n\t\t}\n\t\tHATCH\n\t\t{\n\t\t\tattachNodeId = bottom\n\t\t}\n\t}\n}\n");
            // The two KerbalSeat modules name the pivots that MakeArt places on the seats model.
            File.WriteAllText(Path.Combine(folder, "exampleSeats.cfg"),
                "PART\n{\n\tname = exampleSeats\n\ttitle = Example Seats\n\tCrewCapacity = 2\n\tMODEL\n\t{\n\t\tmodel = ExampleParts/seats\n\t}\n"
                + "\tMODULE\n\t{\n\t\tname = KerbalSeat\n\t\tseatPivotName = PivotLeft\n\t}\n\tMODULE\n\t{\n\t\tname = KerbalSeat\n\t\tseatPivotName = PivotRight\n\t}\n}\n");
            // BrickEMM matches the clip that MakeArt adds to the rcs model.
            File.WriteAllText(Path.Combine(folder, "exampleRcs.cfg"),
                "PART\n{\n\tname = exampleRcs\n\tMODEL\n\t{\n\t\tmodel = ExampleParts/rcs\n\t}\n\tMODULE\n\t{\n\t\tname = ModuleRCS\n\t}\n"
                + "\tMODULE\n\t{\n\t\tname = FXModuleAnimateRCS\n\t\tanimationName = BrickEMM\n\t}\n\tMODULE\n\t{\n\t\tname = SharedRcsNozzleEmission\n\t}\n}\n");
            File.WriteAllText(Path.Combine(folder, "exampleFairing.cfg"),
                "PART\n{\n\tname = exampleFairing\n\tMODEL\n\t{\n\t\tmodel = ExampleParts/fairing\n\t}\n\tMODULE\n\t{\n\t\tname = ModuleProceduralFairing\n\t}\n}\n");
            // The profiles refer to the pod's renderers by name, hull and window, which are the
            // names MakeArt uses.
            File.WriteAllText(Path.Combine(folder, "profiles.cfg"),
                "SHINEFIX_PROFILE\n{\n\tname = ExampleHull\n\tpart = examplePod\n\trenderer = hull\n\tkind = part\n\tlegacyShader = KSP/Specular\n\tshininess = 0.8\n\tspecColor = #d0d8ff\n}\n"
                + "SHINEFIX_PROFILE\n{\n\tname = ExampleGlass\n\tpart = examplePod\n\trenderer = window\n\tkind = glass\n\twholeGlass = true\n}\n");
        }

        /// <summary>The host's placeholder art for the example's part: a hull and a window.</summary>
        private static void MakeArt(Host host) {
            // The urls match the MODEL values written by WriteParts, so AddModels can find them.
            var pod = Art.Model("ExampleParts/pod");
            Art.Renderer(pod.transform, "hull", host.Shaders["KSP/Diffuse"], Vector3.zero, new Vector3(1.25f, 1f, 1.25f));
            Art.Renderer(pod.transform, "window", host.Shaders["KSP/Alpha/Translucent Specular"], new Vector3(0, 0.2f, -0.63f), new Vector3(0.4f, 0.3f, 0.02f));
            var seats = Art.Model("ExampleParts/seats");
            Art.Renderer(seats.transform, "frame", host.Shaders["KSP/Specular"], Vector3.zero, new Vector3(1f, 0.1f, 1f));
            foreach (var (pivot, x) in new[] { ("PivotLeft", -0.3f), ("PivotRight", 0.3f) }) {
                var t = new GameObject(pivot).transform;
                t.SetParent(seats.transform, false);
                t.localPosition = new Vector3(x, 0.1f, 0);
            }
            var rcs = Art.Model("ExampleParts/rcs");
            // The clip is empty; it exists so the animation name in the RCS config resolves.
            rcs.AddComponent<Animation>().AddClip(new AnimationClip { name = "BrickEMM" }, "BrickEMM");
            // Two thrusters named RCSthruster at x -0.3 and 0.3, with renderers Nozzle1 and
            // Nozzle2.
            for (int i = 0; i < 2; ++i) {
                var thruster = new GameObject("RCSthruster").transform;
                thruster.SetParent(rcs.transform, false);
                thruster.localPosition = new Vector3(i == 0 ? -0.3f : 0.3f, 0, 0);
                Art.Renderer(thruster, "Nozzle" + (i + 1), host.Shaders["KSP/Emissive/Specular"], Vector3.zero, Vector3.one * 0.1f);
            }
            var fairing = Art.Model("ExampleParts/fairing");
            Art.Renderer(fairing.transform, "panel1", host.Shaders["KSP/Bumped Specular (Mapped)"], Vector3.left, Vector3.one);
            Art.Renderer(fairing.transform, "panel2", host.Shaders["KSP/Bumped Specular (Mapped)"], Vector3.right, Vector3.one);
            Art.Renderer(Art.Model("ExampleParts/cap").transform, "cap", host.Shaders["KSP/Diffuse"], Vector3.zero, Vector3.one * 0.3f);
            var cabin = Art.Model("ExampleParts/cabin");
            Art.Renderer(cabin.transform, "bulkhead", host.Shaders["KSP/Specular"], new Vector3(0, 0, 0.5f), new Vector3(1f, 1f, 0.05f));
            Art.Renderer(cabin.transform, "console", host.Shaders["KSP/Emissive/Specular"], new Vector3(0, -0.2f, -0.3f), new Vector3(0.5f, 0.2f, 0.2f));
            foreach (var (name, x) in new[] { ("Seat", -0.2f), ("Seat2", 0.2f) }) {
                var seat = new GameObject(name);
                seat.transform.SetParent(cabin.transform, false);
                seat.transform.localPosition = new Vector3(x, -0.4f, 0);
            }
        }

        /// <summary>Copies a folder's files, leaving out the top-level folders named in without.</summary>
        public static void Copy(string from, string to, params string[] without) {
            // A missing source folder copies nothing and throws nothing.
            if (!Directory.Exists(from)) return;
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) {
                var relative = Path.GetRelativePath(from, file);
                // The filter checks only the first segment of the relative path:
                // "Mod/Plugins/x.dll" gives "Mod". A file directly in the source folder is skipped
                // when its own name is in the list.
                if (without.Contains(relative.Split(Path.DirectorySeparatorChar)[0])) continue;
                var target = Path.Combine(to, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Existing files at the target are overwritten.
                File.Copy(file, target, true);
            }
        }

        /// <summary>
        /// Walks up from the build output folder to the first folder holding ShineFix.slnx, and
        /// falls back to the current directory when none is found.
        /// </summary>
        public static string FindRepository() {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "ShineFix.slnx"))) return dir.FullName;
            return Directory.GetCurrentDirectory();
        }
    }
}
