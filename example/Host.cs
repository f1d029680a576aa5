/*
 * Builds a small simulated game process that plug-ins can run inside, with plain box meshes in
 * place of real art. The constructor loads the given assemblies plus the assemblies of each listed
 * mod whose GameData folder exists, clears shared game state, hooks the Unity log, reloads the
 * game database from the root folder and registers the game's shaders. The first LoadScene builds
 * part and internal prefabs from the loaded configs, so models registered through Art.Model must
 * exist before that call. Each LoadScene then tears down the old scene, makes a camera and the
 * scene's own objects, and creates the matching [KSPAddon] types. LaunchVessel, EditorShip and
 * LaunchEva copy those prefabs into vessels or ships, Frames and Run advance the engine loop, and
 * Dispose unhooks the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace ShineFix.Example {
    /// <summary>
    /// The host's part, as KSP plays it for the plug-in: it points KSPUtil.ApplicationRootPath at a
    /// KSP folder, reads its GameData, makes the game's own shaders and the parts of the PART
    /// configs, loads scenes (creating the [KSPAddon] classes of the plug-in assemblies as each
    /// scene loads) and runs frames. Art is a blank placeholder: named renderers with small meshes.
    /// </summary>
    public sealed class Host : IDisposable {
        /// <summary>
        /// The KSP folder this host was started on; KSPUtil.ApplicationRootPath is set to it, and
        /// GameData is read from under it.
        /// </summary>
        public readonly string Root;
        /// <summary>
        /// Every Unity log message received while the host is alive, one entry per message, plus
        /// the host's own warnings about unknown modules.
        /// </summary>
        public readonly List<string> Log = new List<string>();
        /// <summary>
        /// When true, each log line is also written to the console as it arrives.
        /// </summary>
        public bool Echo;
        /// <summary>
        /// The caller's assemblies first, then the mod assemblies that were found; FindType and
        /// LoadScene search them in that order.
        /// </summary>
        private readonly Assembly[] plugins;
        /// <summary>
        /// [KSPAddon] types marked once that have already been created, so a later scene of the
        /// same host skips them.
        /// </summary>
        private readonly HashSet<Type> createdOnce = new HashSet<Type>();
        /// <summary>
        /// The shaders made in the constructor, keyed by name, for callers that build art on them.
        /// </summary>
        public readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();
        /// <summary>
        /// Replaced by a new camera on every LoadScene; the old one goes with the unloaded scene.
        /// </summary>
        public Camera MainCamera { get; private set; }

        /// <summary>The shaders the game itself has, with the properties they declare.</summary>
        private static readonly (string name, string[] properties)[] GameShaders = {
            ("KSP/Specular", new[] { "_MainTex", "_Color", "_SpecColor", "_Shininess", "_Opacity", "_RimFalloff", "_RimColor", "_TemperatureColor", "_BurnColor" }),
            ("KSP/Bumped Specular", new[] { "_MainTex", "_BumpMap", "_Color", "_SpecColor", "_Shininess", "_Opacity", "_RimFalloff", "_RimColor", "_TemperatureColor", "_BurnColor" }),
            ("KSP/Emissive/Specular", new[] { "_MainTex", "_Emissive", "_EmissiveColor", "_Color", "_SpecColor", "_Shininess", "_Opacity", "_RimFalloff", "_RimColor", "_TemperatureColor", "_BurnColor" }),
            ("KSP/Emissive/Bumped Specular", new[] { "_MainTex", "_BumpMap", "_Emissive", "_EmissiveColor", "_Color", "_SpecColor", "_Shininess", "_Opacity", "_RimFalloff", "_RimColor", "_TemperatureColor", "_BurnColor" }),
            ("KSP/Alpha/Translucent Specular", new[] { "_MainTex", "_Color", "_SpecColor", "_ReflectColor", "_Shininess", "_Opacity", "_Fresnel", "_RimFalloff", "_RimColor" }),
            ("KSP/Bumped Specular (Mapped)", new[] { "_MainTex", "_BumpMap", "_SpecMap", "_Color", "_SpecColor", "_Shininess", "_Opacity", "_RimFalloff", "_RimColor", "_TemperatureColor", "_BurnColor" }),
            ("KSP/Diffuse", new[] { "_MainTex", "_Color", "_Opacity", "_RimFalloff", "_RimColor", "_TemperatureColor", "_BurnColor" }),
            ("KSP/Unlit", new[] { "_MainTex", "_Color" }),
            ("Standard (Specular setup)", new[] { "_MainTex", "_Color", "_SpecColor", "_SpecGlossMap", "_Glossiness", "_GlossMapScale", "_BumpMap", "_EmissionColor", "_EmissionMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" }),
        };

        /// <summary>The stand-in mods' assemblies, loaded as KSP loads a mod's plug-ins when its folder is in GameData.</summary>
        private static readonly (string folder, string assembly)[] Mods = { ("ThroughTheEyes", "ThroughTheEyes"), ("FreeIva", "FreeIva"), ("KIS", "KIS"), ("Firespitter", "Firespitter"), ("000_TexturesUnlimited", "TexturesUnlimited") };

        public Host(string root, params Assembly[] plugins) {
            Root = root;
            // A mod assembly is loaded by name only when its folder exists under GameData, so
            // leaving a folder out of the KSP folder leaves that assembly out of type and addon
            // searches.
            this.plugins = plugins.Concat(Mods.Where(m => System.IO.Directory.Exists(System.IO.Path.Combine(root, "GameData", m.folder))).Select(m => Assembly.Load(m.assembly))).ToArray();
            // The engine loop is reset before any object is made, matching Dispose, so a host made
            // after another in the same process starts from an empty loop.
            EngineLoop.Reset();
            ResetGame();
            // The handler is attached before the database reload, so messages written while
            // GameData is read also land in Log.
            Application.logMessageReceived += OnLog;
            // The root path has to be set before Reload, because the reload reads GameData under
            // it.
            KSPUtil.ApplicationRootPath = root;
            GameDatabase.Instance.Reload();
            foreach (var (name, properties) in GameShaders) {
                // Each property gets its type from TypeOf, so a shader's Texture, Color and Float
                // slots follow the suffix rules there.
                var shader = Shader.Create(name, 2, properties.Select(p => (p, TypeOf(p))).ToArray());
                Shaders[name] = shader;
                // The shader is registered with the shader registry as well as stored in Shaders,
                // so lookups by name elsewhere find the same object.
                Shader.Register(shader);
            }
        }

        /// <summary>
        /// Types a property by its name. For example "_BumpMap" and "_SpecGlossMap" end in Map and
        /// become Texture, "_EmissiveColor" becomes Color, and "_Shininess" becomes Float.
        /// "_Emissive" is listed by itself because it ends in neither Tex nor Map.
        /// </summary>
        private static ShaderPropertyType TypeOf(string property) {
            if (property.EndsWith("Tex") || property.EndsWith("Map") || property == "_Emissive") return ShaderPropertyType.Texture;
            if (property.EndsWith("Color")) return ShaderPropertyType.Color;
            return ShaderPropertyType.Float;
        }

        /// <summary>KSP's state from a previous game in this process is forgotten.</summary>
        private static void ResetGame() {
            // These statics outlive a host, so each is set back to a start value here; otherwise
            // vessels, parts, prefabs or locks from an earlier host would still be seen.
            HighLogic.LoadedScene = GameScenes.LOADING;
            SceneManager.activeName = "Loading";
            FlightGlobals.ActiveVessel = null;
            FlightGlobals.VesselsLoaded.Clear();
            FlightGlobals.ready = true;
            PartLoader.LoadedPartsList.Clear();
            PartLoader.internalParts.Clear();
            // Cleared so that LoadParts builds a fresh kerbal prefab for this host.
            ProtoCrewMember.kerbalPrefab = null;
            GameDatabase.Instance.textures.Clear();
            GameDatabase.Instance.models.Clear();
            ShipConstruction.ShipManifest = null;
            InputLockManager.lockStack.Clear();
            CameraMouseLook.SetMouseLook(false);
            GameSettings.EVA_ROTATE_ON_MOVE = true;
            // Shadow projection is a process-wide quality setting, so it is put back to CloseFit
            // in case an earlier game changed it.
            QualitySettings.shadowProjection = ShadowProjection.CloseFit;
        }

        private void OnLog(string message, string stack, LogType type) {
            // Plain Log messages are kept as they are; other types get a prefix, so a warning
            // becomes "Warning: text".
            var line = (type == LogType.Log ? "" : type + ": ") + message;
            Log.Add(line);
            if (Echo) Console.WriteLine(line);
        }

        /// <summary>
        /// Set once parts are built, so scenes after the first reuse the same prefabs instead of
        /// adding a second copy of every part.
        /// </summary>
        private bool partsLoaded;
        /// <summary>Makes an AvailablePart and its inactive prefab for every PART config, as KSP's loader does before the main menu.</summary>
        private void LoadParts() {
            // The flag is set before loading, so a load that throws partway is not retried by the
            // next LoadScene.
            partsLoaded = true;
            foreach (var url in GameDatabase.Instance.GetConfigs("PART")) {
                var config = url.config;
                // A missing name becomes an empty string, and underscores are turned into dots, so
                // a config named "a_b" is registered as "a.b".
                var name = (config.GetValue("name") ?? "").Replace('_', '.');
                // The title falls back to the part name when the config has no title.
                var info = new AvailablePart { name = name, title = config.GetValue("title") ?? name, partUrl = url.url, partConfig = config, internalConfig = config.GetNode("INTERNAL") };
                var prefab = new GameObject(name);
                // The prefab is kept inactive so its components never run as a live part, and it
                // is kept across scene unloads so copies can be made in any later scene.
                prefab.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(prefab);
                var part = prefab.AddComponent<Part>();
                part.partInfo = info;
                // CrewCapacity stays 0 when the value is missing or not an integer.
                int.TryParse(config.GetValue("CrewCapacity"), out part.CrewCapacity);
                // The art copies sit under a child named "model", apart from the part's own root
                // object.
                var model = new GameObject("model");
                model.transform.SetParent(prefab.transform, false);
                AddModels(config, model.transform, null);
                foreach (var node in config.GetNodes("MODULE")) {
                    // Module names are resolved against the game, plug-in and loaded assemblies. A
                    // name that matches nothing, or matches a type that is not a PartModule, is
                    // logged and skipped, so one unknown module does not stop the part from
                    // loading.
                    var type = FindType(node.GetValue("name"));
                    if (type == null || !typeof(PartModule).IsAssignableFrom(type)) { Log.Add("Warning: unknown module " + node.GetValue("name") + " on " + name); continue; }
                    var module = (PartModule)prefab.AddComponent(type);
                    part.AddModule(module);
                    // When a part declares more than one ModulePartVariants, the last one is kept
                    // as its variants.
                    if (module is ModulePartVariants variants) part.variants = variants;
                    // OnLoad runs only after the module has been added to the part, so the module
                    // can reach its part while it reads its node.
                    module.OnLoad(node);
                }
                info.partPrefab = part;
                PartLoader.LoadedPartsList.Add(info);
            }
            // Top-level INTERNAL configs become shared internal prefabs; a part only names one
            // through its own INTERNAL node.
            foreach (var config in GameDatabase.Instance.GetConfigNodes("INTERNAL")) {
                var prefab = new GameObject(config.GetValue("name") ?? "internal");
                prefab.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(prefab);
                var model = prefab.AddComponent<InternalModel>();
                model.internalName = prefab.name;
                model.internalConfig = config;
                // Unlike part art, each copied model here is renamed "model", directly under the
                // prefab root.
                AddModels(config, prefab.transform, "model");
                foreach (var node in config.GetNodes("MODULE")) {
                    // InternalSeat entries are read as seat data rather than added as components.
                    // A seat allows a helmet unless the value is exactly "false", so "False" or a
                    // missing value both allow it.
                    if (node.GetValue("name") == "InternalSeat") {
                        model.seats.Add(new InternalSeat { seatTransformName = node.GetValue("seatTransformName") ?? "", allowCrewHelmet = node.GetValue("allowCrewHelmet") != "false" });
                        continue;
                    }
                    var type = FindType(node.GetValue("name"));
                    if (type == null || !typeof(InternalModule).IsAssignableFrom(type)) { Log.Add("Warning: unknown internal module " + node.GetValue("name") + " in " + model.internalName); continue; }
                    var module = (InternalModule)prefab.AddComponent(type);
                    module.internalModel = model;
                    module.OnLoad(node);
                }
                // Initialize runs after all seats and modules are in place, so it sees the full
                // set.
                model.Initialize();
                PartLoader.internalParts.Add(model);
            }
            // Made only when no kerbal prefab is set; ResetGame clears it, so each host builds
            // one.
            if (ProtoCrewMember.kerbalPrefab == null) ProtoCrewMember.kerbalPrefab = Art.Kerbal(Shaders["KSP/Specular"], Shaders["KSP/Alpha/Translucent Specular"]);
            // A built-in EVA part is added only when no loaded config already defines kerbalEVA.
            // It gets an empty PART node as its config.
            if (PartLoader.getPartInfoByName("kerbalEVA") == null) {
                var eva = Art.EvaKerbal("kerbalEVA", Shaders["KSP/Specular"], Shaders["KSP/Alpha/Translucent Specular"]);
                var info = new AvailablePart { name = "kerbalEVA", title = "Kerbal", partUrl = "kerbalEVA", partConfig = new ConfigNode("PART"), partPrefab = eva.GetComponent<Part>() };
                info.partPrefab.partInfo = info;
                PartLoader.LoadedPartsList.Add(info);
            }
        }

        /// <summary>Puts a copy of each MODEL node's model under the parent, named as given or as its source, at the node's position.</summary>
        private static void AddModels(ConfigNode config, Transform parent, string name) {
            // MODEL nodes whose model is not in the database are skipped silently.
            foreach (var node in config.GetNodes("MODEL")) {
                var source = GameDatabase.Instance.GetModelPrefab(node.GetValue("model"));
                if (source == null) continue;
                // The copy keeps its local layout under the new parent rather than its world
                // position.
                var copy = UnityEngine.Object.Instantiate(source, parent, false);
                copy.name = name ?? source.name;
                // Model prefabs from Art.Model are inactive, so the copy is switched on; it still
                // stays dormant while the part prefab above it is inactive.
                copy.SetActive(true);
                // The position string is parsed only when the node has one; otherwise the copy
                // stays at the parent's origin.
                if (node.HasValue("position")) copy.transform.localPosition = ConfigNode.ParseVector3(node.GetValue("position"));
            }
        }

        /// <summary>
        /// Matches on the simple type name, and the first match wins in search order: the game
        /// assembly, then the plug-ins, then every loaded assembly. For example, if both the game
        /// and a plug-in define "Foo", the game's type is returned. An assembly can be searched
        /// twice, which changes nothing.
        /// </summary>
        private Type FindType(string name) {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (var assembly in new[] { typeof(Part).Assembly }.Concat(plugins).Concat(AppDomain.CurrentDomain.GetAssemblies()))
                foreach (var type in SafeTypes(assembly))
                    if (type.Name == name) return type;
            return null;
        }
        private static IEnumerable<Type> SafeTypes(Assembly assembly) {
            // When some types of an assembly cannot load, the ones that did load are still
            // returned, so one broken type does not hide the rest.
            try { return assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        /// <summary>
        /// Loads a scene as KSP does: what is not kept is destroyed, the scene's own objects are made,
        /// then the [KSPAddon] classes for the scene are created and the toolbar says it is ready.
        /// </summary>
        public void LoadScene(GameScenes scene) {
            // Parts are built on the first scene load rather than in the constructor, so models
            // registered after the host was made are already in the database when they are copied.
            if (!partsLoaded) LoadParts();
            // The destroyed event fires only when a launcher from the previous scene still exists,
            // so addons drop their buttons before the scene goes.
            if (KSP.UI.Screens.ApplicationLauncher.Instance != null) GameEvents.onGUIApplicationLauncherDestroyed.Fire();
            EngineLoop.UnloadScene();
            HighLogic.LoadedScene = scene;
            SceneManager.activeName = scene.ToString();
            FlightGlobals.ActiveVessel = null;
            FlightGlobals.VesselsLoaded.Clear();
            // The flight camera is named "Camera 00"; other scenes use "Main Camera". Both are
            // tagged MainCamera.
            var camera = new GameObject(scene == GameScenes.FLIGHT ? "Camera 00" : "Main Camera");
            camera.tag = "MainCamera";
            MainCamera = camera.AddComponent<Camera>();
            // The camera sits 10 units back on -z and looks along +z at the origin, where vessels
            // are placed.
            camera.transform.position = new Vector3(0, 0, -10);
            if (scene == GameScenes.MAINMENU) {
                // The menu's kerbals: two EVA kerbal figures standing in front of the camera.
                var eva = PartLoader.getPartInfoByName("kerbalEVA")?.partPrefab;
                // When no EVA prefab exists, no figures are made.
                for (int i = 0; eva != null && i < 2; ++i) {
                    var figure = UnityEngine.Object.Instantiate(eva.gameObject);
                    figure.name = "MenuKerbal" + (i + 1);
                    // The EVA module and Part are removed from each copy, so the figures are only
                    // scenery and not vessels.
                    UnityEngine.Object.DestroyImmediate(figure.GetComponent<KerbalEVA>());
                    UnityEngine.Object.DestroyImmediate(figure.GetComponent<Part>());
                    // Figures are placed at x = -0.6 + 1.2·i, which gives -0.6 and 0.6, 4 units in
                    // front of the camera. The 180° turn faces them back toward it.
                    figure.transform.position = new Vector3(-0.6f + 1.2f * i, -0.9f, -6f);
                    figure.transform.rotation = Quaternion.Euler(0, 180, 0);
                    figure.SetActive(true);
                }
            } else if (scene == GameScenes.FLIGHT) {
                camera.AddComponent<FlightCamera>();
                new GameObject("CameraManager").AddComponent<CameraManager>();
                new GameObject("InternalSpace").AddComponent<InternalSpace>();
                var internalCamera = new GameObject("InternalCamera");
                // The IVA camera starts disabled, and the flight camera draws until the view is
                // switched.
                internalCamera.AddComponent<Camera>().enabled = false;
                internalCamera.AddComponent<InternalCamera>();
                KSP.UI.Screens.Flight.KerbalPortraitGallery.Instance = new GameObject("KerbalPortraitGallery").AddComponent<KSP.UI.Screens.Flight.KerbalPortraitGallery>();
            } else if (scene == GameScenes.EDITOR) {
                var editor = new GameObject("EditorLogic").AddComponent<EditorLogic>();
                editor.editorCamera = MainCamera;
            }
            // A new launcher is made in every scene after the scene's own objects, so addons
            // created next can find it.
            new GameObject("ApplicationLauncher").AddComponent<KSP.UI.Screens.ApplicationLauncher>();
            var startup = Startup(scene);
            foreach (var assembly in plugins)
                foreach (var type in SafeTypes(assembly)) {
                    var addon = type.GetCustomAttribute<KSPAddon>();
                    // An addon is created when its startup matches this scene's or is EveryScene.
                    // Types without the attribute are skipped.
                    if (addon == null || addon.startup != startup && addon.startup != KSPAddon.Startup.EveryScene) continue;
                    // HashSet.Add returns false for a type already created, so a once addon
                    // appears only in the first scene that matches it.
                    if (addon.once && !createdOnce.Add(type)) continue;
                    // Each addon gets its own GameObject, named after its type.
                    new GameObject(type.Name).AddComponent(type);
                }
            // The ready event fires only after all addons exist, so each of them receives it.
            GameEvents.onGUIApplicationLauncherReady.Fire();
        }

        /// <summary>
        /// Scenes with no case here, such as LOADING, map to Instantly, so only Instantly and
        /// EveryScene addons are created for them.
        /// </summary>
        private static KSPAddon.Startup Startup(GameScenes scene) {
            switch (scene) {
                case GameScenes.MAINMENU: return KSPAddon.Startup.MainMenu;
                case GameScenes.FLIGHT: return KSPAddon.Startup.Flight;
                case GameScenes.EDITOR: return KSPAddon.Startup.EditorAny;
                case GameScenes.SPACECENTER: return KSPAddon.Startup.SpaceCentre;
                case GameScenes.TRACKSTATION: return KSPAddon.Startup.TrackingStation;
                default: return KSPAddon.Startup.Instantly;
            }
        }

        /// <summary>Makes a part from its loaded prefab, as KSP does when it builds a ship.</summary>
        public Part MakePart(string name) {
            // Throws ArgumentException when no loaded part has that name.
            var info = PartLoader.getPartInfoByName(name) ?? throw new ArgumentException("No PART named " + name);
            // The copy of the inactive prefab is also inactive, so partInfo and craftID are set
            // before its components wake on SetActive.
            var go = UnityEngine.Object.Instantiate(info.partPrefab.gameObject);
            go.name = info.name;
            var part = go.GetComponent<Part>();
            part.partInfo = info;
            // The instance id is cast to uint, so a negative id wraps: -1234 becomes 4294966062.
            // AssignCrew uses this value as the key for crew manifest entries.
            part.craftID = (uint)go.GetInstanceID();
            go.SetActive(true);
            return part;
        }

        /// <summary>Puts a vessel of the named parts, stacked along y, into flight as the active vessel; crew sit in the first crewed parts.</summary>
        public Vessel LaunchVessel(string vesselName, params string[] partNames) { return LaunchVessel(vesselName, new ProtoCrewMember[0], partNames); }
        public Vessel LaunchVessel(string vesselName, ProtoCrewMember[] crew, params string[] partNames) { return Launch(vesselName, crew, partNames, null); }
        /// <summary>
        /// Builds the vessel, then seats crew, starts modules and runs the optional preparation
        /// step before the vessel becomes active and its events fire.
        /// </summary>
        private Vessel Launch(string vesselName, ProtoCrewMember[] crew, string[] partNames, Action<Vessel> prepare) {
            var root = new GameObject(vesselName);
            var vessel = root.AddComponent<Vessel>();
            vessel.vesselName = vesselName;
            Part previous = null;
            for (int i = 0; i < partNames.Length; ++i) {
                var part = MakePart(partNames[i]);
                part.transform.SetParent(root.transform, false);
                // Parts are stacked 2 units apart downward: part 0 at y 0, part 1 at -2, part 2 at
                // -4.
                part.transform.localPosition = new Vector3(0, -2f * i, 0);
                part.vessel = vessel;
                part.Rigidbody = part.gameObject.AddComponent<Rigidbody>();
                foreach (var module in part.Modules) module.vessel = vessel;
                if (previous != null) {
                    part.parent = previous;
                    previous.children.Add(part);
                    // The upper part gets a "bottom" node and the lower part a "top" node, each
                    // pointing at the other, so code that looks up neighbours by node id finds
                    // them.
                    previous.attachNodes.Add(new AttachNode { id = "bottom", attachedPart = part });
                    part.attachNodes.Add(new AttachNode { id = "top", attachedPart = previous });
                }
                vessel.parts.Add(part);
                previous = part;
            }
            // With no part names, the root part is null.
            vessel.rootPart = vessel.parts.FirstOrDefault();
            // Crew fill parts in order up to each CrewCapacity. With capacities 2, 2, 0 and three
            // crew, the first part gets two and the second gets one. Crew left over when all seats
            // are full are not seated.
            var seating = new Queue<ProtoCrewMember>(crew);
            foreach (var part in vessel.parts)
                while (seating.Count > 0 && part.protoModuleCrew.Count < part.CrewCapacity) part.AddCrewmember(seating.Dequeue());
            // Every module's OnStart runs before any module's OnStartFinished, so finishing steps
            // can rely on all parts having started.
            foreach (var part in vessel.parts)
                foreach (var module in part.Modules) module.OnStart(PartModule.StartState.Flying);
            foreach (var part in vessel.parts)
                foreach (var module in part.Modules) module.OnStartFinished(PartModule.StartState.Flying);
            // The preparation step runs before the vessel is registered and its crew spawned, so
            // the changes made for EVA are in place when SpawnCrew and the events run.
            prepare?.Invoke(vessel);
            FlightGlobals.VesselsLoaded.Add(vessel);
            FlightGlobals.ActiveVessel = vessel;
            vessel.SpawnCrew();
            GameEvents.onVesselLoaded.Fire(vessel);
            GameEvents.onVesselChange.Fire(vessel);
            return vessel;
        }

        /// <summary>Builds the editor's ship of the named parts, as the player would by placing them.</summary>
        public ShipConstruct EditorShip(params string[] partNames) {
            // Needs an editor scene, because it uses EditorLogic.fetch. Each new part goes 2 units
            // below the last, based on how many parts the ship already has.
            var ship = EditorLogic.fetch.ship;
            foreach (var name in partNames) {
                var part = MakePart(name);
                part.transform.position = new Vector3(0, -2f * ship.parts.Count, 0);
                ship.parts.Add(part);
                // Each part's modules are started in Editor state, and the placed event fires for
                // that part before the next one is made.
                foreach (var module in part.Modules) module.OnStart(PartModule.StartState.Editor);
                GameEvents.onEditorPartPlaced.Fire(part);
            }
            // The modified event fires once, after all parts are placed.
            GameEvents.onEditorShipModified.Fire(ship);
            return ship;
        }

        /// <summary>Assigns crew to a part's seats in the editor's crew dialog, as the player would; null leaves a seat empty.</summary>
        public void AssignCrew(Part part, params ProtoCrewMember[] crew) {
            // The manifest is made on first use; ResetGame clears it, so crew from an earlier host
            // are not carried over.
            if (ShipConstruction.ShipManifest == null) ShipConstruction.ShipManifest = new VesselCrewManifest();
            var manifest = ShipConstruction.ShipManifest;
            // Entries are keyed by craftID. Calling again for the same part replaces its crew list
            // rather than adding to it.
            var entry = manifest.GetPartCrewManifest(part.craftID);
            if (entry == null) manifest.parts.Add(entry = new PartCrewManifest { PartID = part.craftID });
            entry.crew = crew.ToList();
        }

        /// <summary>Puts a kerbal on EVA as the active vessel: a vessel of one EVA part.</summary>
        public KerbalEVA LaunchEva(string partName, ProtoCrewMember crew) {
            // The EVA vessel is launched with no crew to seat and is named after the kerbal. The
            // crew member is added straight to the part's crew list in the preparation step,
            // without checking CrewCapacity.
            return Launch(crew.name, new ProtoCrewMember[0], new[] { partName }, vessel => {
                vessel.isEVA = true;
                vessel.LandedOrSplashed = vessel.Landed = true;
                vessel.evaController = vessel.rootPart.GetComponent<KerbalEVA>();
                // Each EVA kerbal gets its own 128×128 avatar texture with a 24-bit depth buffer.
                vessel.evaController.AvatarTexture = new RenderTexture(128, 128, 24) { name = crew.name + " avatar" };
                vessel.rootPart.protoModuleCrew.Add(crew);
            }).evaController;
        }

        /// <summary>Runs frames of 1/60 s.</summary>
        public void Frames(int count) { for (int i = 0; i < count; ++i) EngineLoop.Frame(); }
        /// <summary>Runs frames until the given time has passed.</summary>
        public void Run(float seconds) { EngineLoop.Run(seconds); }

        /// <summary>
        /// Restores the engine loop and stops collecting log lines; objects made by this host are
        /// not destroyed here.
        /// </summary>
        public void Dispose() {
            EngineLoop.Reset();
            Application.logMessageReceived -= OnLog;
        }
    }
}

namespace ShineFix.Example {
    /// <summary>The host's blank placeholder art: named objects with small box meshes and plain materials.</summary>
    public static class Art {
        /// <summary>A closed box mesh of the given size, centred on the origin.</summary>
        public static Mesh Box(string name, Vector3 size) {
            // Half extents: each corner is a unit offset scaled by this, so a size of (1, 2, 1)
            // gives corners at ±0.5, ±1, ±0.5.
            var e = size * 0.5f;
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            foreach (var axis in new[] { Vector3.right, Vector3.up, Vector3.forward })
                foreach (var sign in new[] { 1f, -1f }) {
                    var n = axis * sign;
                    // For each face normal n, u is n with its components rotated and v is n×u, so
                    // u and v span that face. For n = right, u = forward and v = (0, -1, 0).
                    var u = new Vector3(n.y, n.z, n.x);
                    var v = Vector3.Cross(n, u);
                    int start = vertices.Count;
                    foreach (var (a, b) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
                        vertices.Add(Vector3.Scale(n + u * a + v * b, e));
                    triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
                }
            var mesh = new Mesh { name = name };
            mesh.vertices = vertices.ToArray();
            // Normals point from the centre through each corner rather than along the face
            // normals.
            mesh.normals = vertices.Select(p => p.normalized).ToArray();
            // UVs are the vertex x and y positions, and every tangent is +x, so the mesh carries
            // the channels that bumped and mapped shaders read.
            mesh.uv = vertices.Select(p => new Vector2(p.x, p.y)).ToArray();
            mesh.tangents = vertices.Select(p => new Vector4(1, 0, 0, 1)).ToArray();
            mesh.triangles = triangles.ToArray();
            return mesh;
        }

        /// <summary>Adds a child with a box mesh and a material on the given shader.</summary>
        public static MeshRenderer Renderer(Transform parent, string name, Shader shader, Vector3 position, Vector3 size) {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            // Each renderer gets its own mesh and its own material, both named after the object,
            // so changing one never changes another.
            go.AddComponent<MeshFilter>().sharedMesh = Box(name, size);
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material(shader) { name = name };
            return renderer;
        }

        /// <summary>
        /// The IVA kerbal: a small skinned body on two bones (pelvis and neck), with head, eye,
        /// pupil and teeth parts under the neck, a helmet, a portrait camera and an animator.
        /// </summary>
        public static GameObject Kerbal(Shader shader, Shader glass) {
            var kerbal = new GameObject("kerbalMale");
            // The prefab is inactive and survives scene unloads, like the part prefabs, and is
            // only used through copies.
            kerbal.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(kerbal);
            var actor = kerbal.AddComponent<global::Kerbal>();
            var pelvis = new GameObject("bn_pelvis").transform;
            pelvis.SetParent(kerbal.transform, false);
            // The pelvis sits 0.4 above the root and the neck 0.4 above the pelvis, so the neck
            // ends up at y 0.8 in kerbal space.
            pelvis.localPosition = new Vector3(0, 0.4f, 0);
            var neck = new GameObject("bn_neck").transform;
            neck.SetParent(pelvis, false);
            neck.localPosition = new Vector3(0, 0.4f, 0);
            var body = new GameObject("body01");
            body.transform.SetParent(kerbal.transform, false);
            var mesh = Box("body01", new Vector3(0.4f, 0.8f, 0.3f));
            var vertices = mesh.vertices;
            // The body box is 0.8 tall and centred on the origin, so its top vertices (y 0.4)
            // follow the neck (bone 1) and its bottom vertices follow the pelvis (bone 0).
            mesh.boneWeights = vertices.Select(v => new BoneWeight { boneIndex0 = v.y > 0 ? 1 : 0, weight0 = 1f }).ToArray();
            // Each bind pose maps kerbal space into the bone's space as the bones stand now, so
            // the skin starts undeformed.
            mesh.bindposes = new[] { pelvis.worldToLocalMatrix * kerbal.transform.localToWorldMatrix, neck.worldToLocalMatrix * kerbal.transform.localToWorldMatrix };
            var skin = body.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = mesh;
            skin.bones = new[] { pelvis, neck };
            skin.rootBone = pelvis;
            skin.sharedMaterial = new Material(shader) { name = "kerbalSuit" };
            skin.sharedMaterial.mainTexture = new Texture2D(4, 4) { name = "orangeSuite_diffuse" };
            Renderer(neck, "headMesh01", shader, new Vector3(0, 0.2f, 0), new Vector3(0.35f, 0.35f, 0.35f));
            Renderer(neck, "eyeballLeft", shader, new Vector3(-0.08f, 0.25f, 0.17f), Vector3.one * 0.06f);
            Renderer(neck, "pupilLeft", shader, new Vector3(-0.08f, 0.25f, 0.2f), Vector3.one * 0.02f);
            Renderer(neck, "upTeeth01", shader, new Vector3(0, 0.12f, 0.16f), new Vector3(0.1f, 0.02f, 0.02f));
            // The helmet is a 0.45 box around the 0.35 head, centred at the same point, so it
            // encloses the head.
            actor.helmet = Renderer(neck, "helmet", shader, new Vector3(0, 0.2f, 0), Vector3.one * 0.45f).gameObject;
            var visor = new GameObject("visor");
            visor.transform.SetParent(actor.helmet.transform, false);
            var visorMesh = Box("visor", new Vector3(0.3f, 0.2f, 0.02f));
            // All visor vertices follow bone 0, which is the neck, the only bone in its list.
            visorMesh.boneWeights = visorMesh.vertices.Select(v => new BoneWeight { weight0 = 1f }).ToArray();
            // The visor's bind pose adds a fixed offset of (0, 1, 0.2) on top of the neck pose.
            visorMesh.bindposes = new[] { neck.worldToLocalMatrix * kerbal.transform.localToWorldMatrix * Matrix4x4.Translate(new Vector3(0, 1f, 0.2f)) };
            var visorSkin = visor.AddComponent<SkinnedMeshRenderer>();
            visorSkin.sharedMesh = visorMesh;
            visorSkin.bones = new[] { neck };
            visorSkin.rootBone = neck;
            visorSkin.sharedMaterial = new Material(glass) { name = "visor" };
            visorSkin.sharedMaterial.color = new Color(0.2f, 0.2f, 0.25f, 0.5f);
            // _ReflectColor is one of the properties the translucent glass shader declares, so the
            // call has a slot to set.
            visorSkin.sharedMaterial.SetColor("_ReflectColor", new Color(0.8f, 0.8f, 0.8f, 1f));
            actor.headTransform = neck;
            // Found by name among the neck's children, which is where the eyeball renderer was
            // added above.
            actor.eyeTransform = neck.Find("eyeballLeft");
            var portrait = new GameObject("kerbalCam");
            portrait.transform.SetParent(kerbal.transform, false);
            portrait.transform.localPosition = new Vector3(0, 0.9f, 0.6f);
            portrait.transform.localRotation = Quaternion.Euler(0, 180, 0);
            actor.kerbalCam = portrait.AddComponent<Camera>();
            // The portrait camera starts disabled and draws only when something enables it.
            actor.kerbalCam.enabled = false;
            actor.animator = kerbal.AddComponent<Animator>();
            return kerbal;
        }

        /// <summary>
        /// The EVA kerbal part: the same small skinned body with a visor and a jetpack, a KerbalEVA
        /// module and an Animation whose clips move the pelvis and neck for each of KSP's animation
        /// roles (seat_idle lowers the pelvis as if seated).
        /// </summary>
        public static GameObject EvaKerbal(string name, Shader shader, Shader glass) {
            // Starts from the IVA kerbal, which is already inactive and kept across scenes, then
            // removes the IVA-only Kerbal, Animator and portrait camera.
            var go = Kerbal(shader, glass);
            go.name = name;
            UnityEngine.Object.DestroyImmediate(go.GetComponent<global::Kerbal>());
            UnityEngine.Object.DestroyImmediate(go.GetComponent<Animator>());
            UnityEngine.Object.DestroyImmediate(go.transform.Find("kerbalCam").gameObject);
            var part = go.AddComponent<Part>();
            var eva = go.AddComponent<KerbalEVA>();
            part.AddModule(eva);
            var neck = go.transform.Find("bn_pelvis/bn_neck");
            eva.helmetTransform = neck.Find("helmet");
            eva.JetpackTransform = Renderer(go.transform.Find("bn_pelvis"), "jetpack", shader, new Vector3(0, 0.3f, -0.25f), new Vector3(0.4f, 0.5f, 0.2f)).transform;
            var animation = go.AddComponent<Animation>();
            var roles = new KerbalAnimationManager();
            // Each role gets a one-second looping clip. The pelvis holds a fixed height, and the
            // neck turns from 0 to neckYaw at 0.5 s and back to 0; the walk clip, for example,
            // peaks at 10°.
            KerbalAnimationState Role(string clipName, float pelvis, float neckYaw) {
                var clip = new AnimationClip { name = clipName, length = 1f, wrapMode = WrapMode.Loop };
                clip.SetCurve("bn_pelvis", typeof(Transform), "localPosition.y", new AnimationCurve(new Keyframe(0, pelvis), new Keyframe(1, pelvis)));
                clip.SetCurve("bn_pelvis/bn_neck", typeof(Transform), "localEulerAngles.y", new AnimationCurve(new Keyframe(0, 0), new Keyframe(0.5f, neckYaw), new Keyframe(1, 0)));
                animation.AddClip(clip, clipName);
                return new KerbalAnimationState { animationName = clipName };
            }
            roles.idle = Role("idle", 0.4f, 5f);
            roles.walkFwd = Role("walk", 0.42f, 10f);
            roles.walkBack = Role("walk_back", 0.42f, -10f);
            roles.run = Role("run", 0.45f, 15f);
            roles.strafeLeft = Role("strafe_left", 0.41f, -20f);
            roles.strafeRight = Role("strafe_right", 0.41f, 20f);
            roles.suspendedIdle = Role("suspended", 0.4f, 2f);
            roles.ladderIdle = Role("ladder_idle", 0.4f, 0f);
            roles.ladderClimb = Role("ladder_up", 0.43f, 3f);
            roles.ladderDescend = Role("ladder_down", 0.37f, -3f);
            // seat_idle holds the pelvis at 0.2 against the usual 0.4, and its state starts at
            // 0.5.
            roles.seatIdle = Role("seat_idle", 0.2f, 0f);
            roles.seatIdle.start = 0.5f;
            eva.Animations = roles;
            return go;
        }

        /// <summary>A model prefab kept across scenes and registered with the game database under its url.</summary>
        public static GameObject Model(string url) {
            // The object is named after the last path segment: "ExampleParts/pod" becomes "pod",
            // and a url with no slash keeps its whole name.
            var model = new GameObject(url.Substring(url.LastIndexOf('/') + 1));
            model.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(model);
            // A model registered under the same url replaces the earlier one.
            GameDatabase.Instance.models[url] = model;
            return model;
        }
    }
}
