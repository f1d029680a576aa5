/*
 * Replaces materials on part, equipment and kerbal suit renderers with configured copies, and adds
 * glass overlay renderers whose opacity, masks, meshes and live properties follow the patched
 * originals. Awake checks the shader bundle against its receipt, installs Harmony patches and only
 * then sets eventOwner, so every static hook does nothing while setup has failed. Update drives a
 * resumable scan in time-budgeted steps, either a full scan or queued per-part patches, and each
 * step calls PatchRenderer. PatchRenderer records its work in a Binding keyed by renderer.
 * LateUpdate fades panes by exterior camera distance, and a per-camera pre-cull callback copies
 * live state onto overlays. Release undoes one Binding, and ClearScene releases all of them at
 * every scene change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace ShineFix {
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public sealed class Runtime : MonoBehaviour {
        /// <summary>
        /// Reflection handles into the item type looked up by name. InstallKisWearableEvents fills
        /// them and installs the equip and unequip postfixes only when all five resolve, so the
        /// postfixes never run with an unresolved handle.
        /// </summary>
        private static FieldInfo kisAvailablePart, kisEquippedModel;
        private static PropertyInfo kisEquippedPart;

        /// <summary>
        /// Parts whose renderers editor highlighting currently ghosts. PatchPart skips them so that
        /// neither a scan nor a queued patch reapplies replacements while the ghosting is active.
        /// </summary>
        private readonly HashSet<Part> editorGhosts = new HashSet<Part>();
        /// <summary>
        /// On a highlight (reset false), records the part as a ghost once and tears down each
        /// binding on its model renderers. On a reset, forgets the ghost and queues a part patch to
        /// rebuild those bindings. The root part is never ghosted. A duplicate highlight returns at
        /// the Add check, so bindings are released only on the first call.
        /// </summary>
        internal static void SetEditorPartHighlight(Part part, bool reset)
        {
            if (eventOwner == null || !IsEnabled || !HighLogic.LoadedSceneIsEditor || part == null)
                return;
            if (reset) {
                // Only a part that was actually ghosted is requeued. A reset for a part that never
                // got highlighted does nothing.
                if (eventOwner.editorGhosts.Remove(part))
                    eventOwner.RequestPartPatch(part);
                return;
            }
            // HashSet.Add returns false when the part is already ghosted, so there is nothing
            // further to release.
            if (part == EditorLogic.RootPart || !eventOwner.editorGhosts.Add(part))
                return;
            // Unity reports destroyed parts as equal to null, so this drops ghosts whose part
            // objects no longer exist and keeps the set from growing across edits.
            eventOwner.editorGhosts.RemoveWhere(ghost => ghost == null);

            // Material ghosting never changes sharedMaterials or the renderer queue. EditorHighlighter still
            // owns MaterialPropertyBlock instances, so remove only non-undoable binding/material state.
            foreach (var model in part.FindModelComponents<Renderer>()) {
                if (model == null || !eventOwner.bindings.TryGetValue(model, out var binding))
                    continue;
                // The binding leaves the dictionary before Release, so no later lookup finds a
                // half torn-down binding. Release with restore true puts the originals back only
                // if the renderer still shows this binding's materials. It also destroys the
                // overlay, the window meshes and every material the binding owns.
                eventOwner.bindings.Remove(model);
                eventOwner.Release(binding, true);
            }
        }
        /// <summary>
        /// Starts at most one polling coroutine per EVA actor. deferredEvaBounds.Add rejects a
        /// second request while one is running, and the coroutine's finally clause frees the slot
        /// again.
        /// </summary>
        internal static void DeferEvaBoundStartup(KerbalEVA actor, MethodInfo hook)
        {
            if (eventOwner != null && deferredEvaBounds.Add(actor))
                eventOwner.StartCoroutine(eventOwner.FinishEvaBoundStartup(actor, hook));
        }
        /// <summary>
        /// Polls once per frame until ThroughTheEyesBoundStartup.Ready reports the actor ready,
        /// then calls the hook once and stops. Polling also ends when the actor is destroyed, the
        /// mod or the strafe option is turned off, the scene leaves flight, or three real-time
        /// seconds pass. Real time is used, so the limit does not stretch while game time is paused
        /// or scaled.
        /// </summary>
        private IEnumerator FinishEvaBoundStartup(KerbalEVA actor, MethodInfo hook)
        {
            // Example: a coroutine started at 100.0 s real time keeps polling on every frame
            // before 103.0 s and then gives up silently.
            float deadline = Time.realtimeSinceStartup + 3f;
            try {
                while (actor != null && IsEnabled && Options.evaStrafeOverride
                    && HighLogic.LoadedSceneIsFlight && Time.realtimeSinceStartup < deadline) {
                    if (ThroughTheEyesBoundStartup.Ready(actor)) {
                        // The leaving EVA camera task may still complete after scene
                        // unload or a Kerbal reboard.
                        if (actor.vessel == FlightGlobals.ActiveVessel)
                            hook.Invoke(null, new object[] { actor });
                        yield break;
                    }
                    yield return null;
                }
            } finally {
                // Clears the actor's entry on every exit path from the loop, including yield
                // break, so a later DeferEvaBoundStartup for the same actor can start a new
                // coroutine.
                deferredEvaBounds.Remove(actor);
            }
        }
        /// <summary>
        /// Null while no instance owns events. Otherwise this is the bundle's fairing fade shader,
        /// or null when that shader is missing or the GPU cannot run it.
        /// </summary>
        internal static Shader EditorFairingShader => eventOwner == null ? null
            : eventOwner.ShaderNamed("ShineFix/EditorFairingFade");

        /// <summary>
        /// Patches the Equip and Unequip(ActorType) overloads of the item type, and only when the
        /// integration is installed. Each early return leaves all patches off, so equipping never
        /// reaches the postfixes in a half-configured state.
        /// </summary>
        private static void InstallKisWearableEvents(Harmony harmony)
        {
            if (!Settings.Needs("KHWearableKISProps"))
                return;
            var type = AccessTools.TypeByName("KIS.KIS_Item");
            if (type == null)
                return;
            var actor = type.GetNestedType("ActorType");
            if (actor == null)
                return;
            var equip = AccessTools.Method(type, "Equip", new[] { actor });
            var unequip = AccessTools.Method(type, "Unequip", new[] { actor });
            kisAvailablePart = AccessTools.Field(type, "availablePart");
            kisEquippedModel = AccessTools.Field(type, "equippedGameObj");
            kisEquippedPart = AccessTools.Property(type, "equippedPart");
            // All five members must resolve. Otherwise neither postfix is installed, and the
            // static handles are never read.
            if (equip == null || unequip == null || kisAvailablePart == null
                || kisEquippedModel == null || kisEquippedPart == null) {
                return;
            }
            harmony.Patch(equip,
                postfix: new HarmonyMethod(typeof(Runtime), nameof(AfterKisEquip)));
            harmony.Patch(unequip,
                postfix: new HarmonyMethod(typeof(Runtime), nameof(AfterKisUnequip)));
        }
        /// <summary>
        /// Runs after Equip in flight. For a prop from the listed URL folder that has an equipped
        /// model and whose equippedPart property returns null, patches every renderer under the
        /// model that has at least one shared material matching any profile. The patch runs as a
        /// non-suit renderer under the definition name. An exception is caught per renderer and
        /// reported as a warning, so one failing renderer does not stop the rest.
        /// </summary>
        private static void AfterKisEquip(object __instance)
        {
            if (eventOwner == null || !IsEnabled || !HighLogic.LoadedSceneIsFlight) {
                return;
            }
            // The fields are read through the cached FieldInfo handles. These casts assume the
            // item's fields hold an AvailablePart and a GameObject.
            var definition = (AvailablePart)kisAvailablePart.GetValue(__instance);
            var model = (GameObject)kisEquippedModel.GetValue(__instance);
            // When equippedPart is not null the method returns here, and this postfix patches
            // nothing.
            if (!IsKerbalHacksProp(definition) || model == null
                || (Part)kisEquippedPart.GetValue(__instance, null) != null) {
                return;
            }
            // GetComponentsInChildren(true) includes inactive children, so renderers that are
            // hidden at equip time are patched too.
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true)) {
                try {
                    var materials = renderer.sharedMaterials;
                    if (materials.Any(material => material != null
                        && Options.profiles.Exists(profile =>
                            profile.Matches(definition.name, renderer, material)))) {
                        eventOwner.PatchRenderer(
                            definition.name, renderer, false);
                    }
                } catch (Exception error) {
                    eventOwner.Warn("KIS equipment " + definition.name + "/"
                        + renderer.name + ": " + error.Message);
                }
            }
        }
        /// <summary>
        /// Unequipping a prop only schedules a full scan. The scan's prune step releases bindings
        /// whose renderers have since been destroyed, without restoring materials on them.
        /// </summary>
        private static void AfterKisUnequip(object __instance)
        {
            if (eventOwner == null || !IsEnabled || !HighLogic.LoadedSceneIsFlight)
                return;
            var definition = (AvailablePart)kisAvailablePart.GetValue(__instance);
            if (IsKerbalHacksProp(definition))
                eventOwner.RequestMaterialScan();
        }
        /// <summary>
        /// Matches the part URL prefix without regard to case. A null definition or a null URL
        /// counts as not being a prop.
        /// </summary>
        private static bool IsKerbalHacksProp(AvailablePart definition)
        {
            return definition != null && definition.partUrl != null
                && definition.partUrl.StartsWith(
                    "KerbalHacks/KISProps/", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Per-renderer record of everything PatchRenderer changed. originals, applied,
        /// overlayMaterials, independentPanes, windowBaseOpacity, lightSlots and the applied*
        /// signature arrays all share the renderer's material slot index. The owned list holds the
        /// materials this binding created, and Release destroys them.
        /// </summary>
        internal sealed class Binding {
            internal Renderer renderer;
            /// <summary>
            /// originals holds the materials the renderer showed when the binding was built, which
            /// may be restored copies. applied starts as a clone of that array, with replacement
            /// copies put into the slots that a profile matched.
            /// </summary>
            internal Material[] originals, applied;
            /// <summary>
            /// The applied* arrays are recorded at the end of PatchRenderer and hold the shader,
            /// textures and tiling of each applied material. SignatureMatches compares against them
            /// to tell whether another component has changed a material. sourceTextures keeps each
            /// slot's original main texture, for use when the renderer is restored.
            /// </summary>
            internal Texture[] appliedTextures, sourceTextures, appliedNormals, appliedEmissions;
            internal Vector2[] appliedScales, appliedOffsets;
            /// <summary>
            /// glass is the child GameObject that DuplicateRenderer creates, and overlay is its
            /// renderer, which draws the glass pane materials over the hull.
            /// </summary>
            internal GameObject glass;
            internal Renderer overlay;
            /// <summary>
            /// closedOverlayMaterials is set only when some panes are independent and some are not.
            /// It replaces every non-independent slot with one shared blank Glass material while
            /// the window is hidden.
            /// </summary>
            internal Material[] overlayMaterials, closedOverlayMaterials;
            internal MeshFilter sourceMesh, overlayMesh;
            /// <summary>
            /// originalVisualMesh is the filter's mesh before patching. windowMesh is a cut or
            /// tangent-fixed mesh created here, and backedPaneMesh is the pane drawn by split or
            /// native-hull windows. Release puts the first back and destroys the other two.
            /// </summary>
            internal Mesh originalVisualMesh, windowMesh;
            /// <summary>
            /// Set only for backing renderers that have a deployment clip. SyncDeployedBacking then
            /// picks the cut mesh or the original mesh from the animation state of this pose.
            /// </summary>
            internal Animation backingAnimator;
            internal AnimationState backingPose;
            internal SkinnedMeshRenderer sourceSkin, overlaySkin;
            internal Shader[] appliedShaders;
            internal Part windowPart;
            /// <summary>
            /// windowVisible is true while the part's interior is shown through the glass.
            /// keepNativeHull marks painted windows, which keep their own material and hull mesh.
            /// splitWindowMesh is true when a hull split into window and pane meshes succeeded.
            /// </summary>
            internal bool windowVisible, keepNativeHull, splitWindowMesh, keepAnimatedWindowMaterial;
            internal Mesh backedPaneMesh;
            /// <summary>
            /// windowNeedsSync forces SetVisibleInteriors to rewrite the hull masks after an
            /// equivalent material array was adopted. materialReplaced makes the next PatchRenderer
            /// rebuild the binding outright. The two mode flags store the options in force when the
            /// binding was built, for comparison on later patches.
            /// </summary>
            internal bool windowNeedsSync, materialReplaced, transparencyMode, bodyReflectionMode, fadeFromGlass;
            /// <summary>
            /// Each slot's overlay _WindowOpacity, read right after ConfigureGlass set it.
            /// UpdatePaneOpacity scales from this value, so the profile's opacity cap survives
            /// later slider changes.
            /// </summary>
            internal float[] windowBaseOpacity;
            internal bool[] independentPanes;
            internal bool hasIndependentPanes;
            /// <summary>
            /// With fadeFromGlass, uses the squared distance to the nearest point of the overlay's
            /// bounds, which is zero inside them. Otherwise it uses the squared distance to the
            /// part's origin. LateUpdate takes the square root and calls this only when windowPart
            /// is set.
            /// </summary>
            internal float WindowDistanceSquared(Vector3 position)
            {
                return fadeFromGlass ? overlay.bounds.SqrDistance(position)
                    : (windowPart.transform.position - position).sqrMagnitude;
            }
            /// <summary>
            /// Split and native-hull windows may be showing the full hull mesh on the renderer, so
            /// the aperture is drawn from the pane mesh, or the original mesh, with the renderer's
            /// world matrix. Other windows draw the renderer itself, which keeps its skinning and
            /// current mesh.
            /// </summary>
            internal void DrawWindowAperture(CommandBuffer commands, Material material, int slot, int pass)
            {
                if (keepNativeHull || splitWindowMesh)
                    commands.DrawMesh(backedPaneMesh != null ? backedPaneMesh : originalVisualMesh,
                        renderer.localToWorldMatrix, material, slot, pass);
                else
                    commands.DrawRenderer(renderer, material, slot, pass);
            }
            /// <summary>
            /// A value of 1 means fully opaque panes with no interior showing. UpdatePaneOpacity
            /// lerps non-independent panes from the authored opacity toward 1 by this value.
            /// </summary>
            internal float windowFade = 1f;
            /// <summary>
            /// The frame on which windowFade reached 1. InteriorFadePending still reports that
            /// frame as pending, so the interior stays up for the frame on which the panes turn
            /// opaque.
            /// </summary>
            internal int opaqueFrame = -1;
            internal int syncFrame = -1;
            /// <summary>
            /// SyncWindow sets both frame stamps on every run. A gap of more than one frame since
            /// lastSyncFrame marks the window as returning into view, and textures are then copied
            /// again.
            /// </summary>
            internal int lastSyncFrame = -1;
            internal int mainSyncFrame = -1;
            /// <summary>
            /// Returns the raw control value, such as an animation time or a 0/1 lamp state.
            /// RefreshWindowLight clamps it and scales it by windowLightStrength.
            /// </summary>
            internal Func<float> windowLight;
            internal float windowLightStrength = 1f;
            /// <summary>
            /// Slots whose replacement and overlay got a _ControlledWindowMask. RefreshWindowLight
            /// writes the light amount only to these slots.
            /// </summary>
            internal bool[] lightSlots;
            /// <summary>
            /// The amount written is never negative, because the control is clamped to 0..1 and the
            /// strength to 0..1. Starting at -1 therefore forces the first refresh to write.
            /// </summary>
            internal float lastLight = -1f;
            /// <summary>
            /// liveKnown holds one bitmask per slot: bits 0-4 flag the LiveColours entries and bits
            /// 5-6 the LiveFloats entries that were copied. liveColours and liveFloats hold the
            /// last values copied, at index slot × list length + property index.
            /// </summary>
            internal int[] liveKnown;
            internal Color[] liveColours;
            internal float[] liveFloats;
            /// <summary>
            /// SyncWindow copies the property block on the first sync and while the source renderer
            /// has a block or had one on the previous sync. When a block is removed, that removal
            /// therefore reaches the overlay once before copying stops.
            /// </summary>
            internal bool blockInitialized, hadBlock;
            /// <summary>
            /// Reused buffer for copying the renderer's property block onto the overlay, which
            /// avoids an allocation on each sync.
            /// </summary>
            internal readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
            internal List<Material> owned = new List<Material>();
        }
        public static bool IsEnabled => Options != null && Options.enabled;
        public static bool IsTransparencyEnabled => IsEnabled && Options.transparentWindows;
        internal static Settings Options;
        /// <summary>
        /// Public delegate slots for other assemblies to assign. They stay null until assigned.
        /// </summary>
        public static Func<InternalModel, bool> FreeIvaOwnsInterior;
        public static Func<InternalModel, bool> InteriorInUse;
        public static Func<InternalModel, IEnumerable<Renderer>> ExtraInteriorRenderers;
        public static Func<Renderer, bool> InteriorRendererAllowed;
        /// <summary>
        /// While true, Update cancels and skips scans and SyncBeforeCamera does nothing.
        /// InteriorEvents notifications are limited to models in freeIvaBlock.
        /// </summary>
        public static bool FreeIvaSessionActive { get; private set; }
        public static bool InFreeIvaBlock(InternalModel model)
        {
            return model != null && freeIvaBlock.Contains(model);
        }
        /// <summary>
        /// Replaces the block set wholesale. Null models are dropped, duplicates collapse, and
        /// models are ignored when active is false. InteriorEvents is told about the previous set
        /// first and then the new one, so models that leave the block and models that join are both
        /// refreshed. Ending a session requests a full scan, because Update skipped scans while the
        /// session lasted.
        /// </summary>
        public static void NotifyFreeIvaBlock(IEnumerable<InternalModel> models, bool active)
        {
            // The copy is taken before Clear, since freeIvaBlock itself is about to be emptied.
            var previous = new List<InternalModel>(freeIvaBlock);
            freeIvaBlock.Clear();
            FreeIvaSessionActive = active;
            if (active && models != null) {
                foreach (var model in models)
                    if (model != null)
                        freeIvaBlock.Add(model);
            }
            if (InteriorEvents.current != null) {
                InteriorEvents.current.SessionChanged(previous);
                InteriorEvents.current.SessionChanged(freeIvaBlock);
            }
            // Only the end of a session rescans. Starting one leaves the bindings as they are
            // while Update stays idle.
            if (!active && eventOwner != null)
                eventOwner.RequestMaterialScan();
        }
        /// <summary>
        /// Outside a session every model's geometry change is forwarded. During a session, only
        /// models in the block are forwarded.
        /// </summary>
        public static void NotifyInteriorGeometry(InternalModel model)
        {
            if (model != null && InteriorEvents.current != null
                && (!FreeIvaSessionActive || InFreeIvaBlock(model)))
                InteriorEvents.current.Geometry(model.part);
        }
        /// <summary>
        /// The same rule as NotifyInteriorGeometry, keyed on the part's internal model. A part with
        /// no internal model is forwarded only outside a session.
        /// </summary>
        public static void NotifyInteriorAppearance(Part part)
        {
            if (part != null && InteriorEvents.current != null
                && (!FreeIvaSessionActive || InFreeIvaBlock(part.internalModel)))
                InteriorEvents.current.Appearance(part);
        }
        /// <summary>
        /// During a session, the block set is announced again as a session change. Otherwise
        /// geometry is announced for every part that has windows, followed by a full material scan.
        /// </summary>
        public static void NotifyInteriorTopology()
        {
            if (eventOwner == null || InteriorEvents.current == null)
                return;
            if (FreeIvaSessionActive)
                InteriorEvents.current.SessionChanged(freeIvaBlock);
            else {
                foreach (var part in eventOwner.PartsWithWindows)
                    InteriorEvents.current.Geometry(part);
                eventOwner.RequestMaterialScan();
            }
        }
        /// <summary>
        /// A part has windows while at least one binding with an overlay counts it in windowParts.
        /// </summary>
        internal bool HasWindows(Part part) => part != null && windowParts.ContainsKey(part);
        internal IEnumerable<Part> PartsWithWindows => windowParts.Keys;
        internal IEnumerable<Binding> AllWindowBindings => bindings.Values;
        /// <summary>
        /// At most one binding per renderer. PatchRenderer releases and removes an existing binding
        /// before it stores a new one for the same renderer.
        /// </summary>
        private readonly Dictionary<Renderer, Binding> bindings =
            new Dictionary<Renderer, Binding>();
        private AssetBundle bundle;
        private Harmony harmony;
        private readonly Dictionary<string, Shader> shaders =
            new Dictionary<string, Shader>();
        /// <summary>
        /// Filled once per scene by ScanSuits from the EVA prefabs and cleared in ClearScene.
        /// suitShaders maps a cleaned main texture name to the prefab's shader, and suitMaterials
        /// holds cleaned material names, compared without regard to case.
        /// </summary>
        private readonly Dictionary<string, Shader> suitShaders =
            new Dictionary<string, Shader>();
        private readonly HashSet<string> suitMaterials =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Warn logs each distinct message once for the lifetime of this object. The set is not
        /// cleared on a scene change.
        /// </summary>
        private readonly HashSet<string> warnings = new HashSet<string>();
        /// <summary>
        /// The count of overlay bindings per part. PatchRenderer increments it and Release
        /// decrements it, and Release removes the entry when the count would reach zero, so
        /// HasWindows means at least one window.
        /// </summary>
        private readonly Dictionary<Part, int> windowParts =
            new Dictionary<Part, int>();
        /// <summary>
        /// Holds at most one running job, a full scan or a part-patch run. Update advances it in
        /// steps bounded by Options.materialScanBudgetMs.
        /// </summary>
        private readonly MaterialScanWork materialScan =
            new MaterialScanWork();
        private GameScenes scene;
        private InteriorView interiors;
        private ReStockPbrAdapter restockPbr;
        /// <summary>
        /// Starts true, so the first enabled Update in a supported scene runs a full scan.
        /// </summary>
        private bool scanRequested = true;
        /// <summary>
        /// Parts waiting for an incremental patch. A full scan clears them because it visits every
        /// loaded part anyway.
        /// </summary>
        private readonly HashSet<Part> partPatchRequests = new HashSet<Part>();
        private static readonly HashSet<InternalModel> freeIvaBlock = new HashSet<InternalModel>();
        /// <summary>
        /// The EVA actors that currently have a polling coroutine, so a second request for the same
        /// actor is ignored.
        /// </summary>
        private static readonly HashSet<KerbalEVA> deferredEvaBounds = new HashSet<KerbalEVA>();
        /// <summary>
        /// Bindings whose backing mesh follows a deployment animation. LateUpdate syncs each of
        /// them on every frame.
        /// </summary>
        private readonly List<Binding> deployedBackings = new List<Binding>();
        private readonly Plane[] syncPlanes = new Plane[6];
        /// <summary>
        /// Set in Awake only after every check passed and the patches were installed. Every static
        /// entry point returns early while it is null.
        /// </summary>
        private static Runtime eventOwner;
        /// <summary>
        /// Counters incremented each time a full scan or a part-patch run starts.
        /// </summary>
        internal int materialScanStarts, partPatchStarts;
        /// <summary>
        /// A bitmask of the layers that hold overlays. LateUpdate rebuilds it from scratch each
        /// frame, and SyncBeforeCamera skips any camera whose culling mask shares no bit with it.
        /// </summary>
        private int overlayLayers;
        internal int visualSyncs;
        /// <summary>
        /// Reused list for GetSharedMaterials in SyncWindow, so checking overlay materials does not
        /// allocate on every sync.
        /// </summary>
        private readonly List<Material> paneMaterials = new List<Material>();
        private static readonly int ControlledWindowLight =
            Shader.PropertyToID("_ControlledWindowLight");
        private static readonly int ControlledWindowMask =
            Shader.PropertyToID("_ControlledWindowMask");
        private static readonly int TextureWindowOpacityAdjustment = Shader.PropertyToID(
            "_ShineFixTextureWindowOpacityAdjustment");
        private static readonly int EmissionStrength =
            Shader.PropertyToID("_ShineFixEmissionStrength");

        /// <summary>
        /// Loads settings and pushes the global shader values first, so the toolbar and the opacity
        /// adjustment exist even when later checks disable the mod. Each failed precondition clears
        /// Options.enabled and returns before any patch is installed and before eventOwner is set.
        /// eventOwner is assigned after interiors exists, because hooks reached through it can call
        /// PatchRenderer or SetTransparency, which use interiors.
        /// </summary>
        private void Awake() {
            // The addon is created once and survives scene loads. Update detects scene changes by
            // comparing the stored scene with HighLogic.LoadedScene.
            DontDestroyOnLoad(gameObject);
            Options = Settings.Load();
            // With transparent windows off, the global adjustment is set to 0.
            UpdateTextureWindowOpacity();
            // Example: an emissionPercent of 60 sets the global strength to 0.6.
            Shader.SetGlobalFloat(EmissionStrength, Options.emissionPercent / 100f);
            scene = HighLogic.LoadedScene;
            // The toolbar menu is added before the enabled check, so it is present even when setup
            // later disables the mod.
            gameObject.AddComponent<ToolbarMenu>();
            if (!Options.enabled)
                return;
            restockPbr = ReStockPbrAdapter.Create(Warn);
            // Settings.Needs reports whether the named integration is present. Without that one
            // nothing is patched, and enabled is cleared so every later hook stays idle.
            if (!Settings.Needs("zzz_Deferred")) {
                Warn("Deferred is absent; no material or control patches activated.");
                Options.enabled = false;
                return;
            }
            if (Settings.Needs("000_ShineFix")) {
                Warn("Legacy 000_ShineFix is still active. Remove it with Install.ps1 before using Dynamic; refusing double material patches.");
                Options.enabled = false;
                return;
            }
            var bundlePath = Path.Combine(KSPUtil.ApplicationRootPath,
                "GameData/000_ShineFixDynamic/Shaders/shinefixshaders");
            // Validation runs before the bundle is loaded. A bundle that fails the receipt or hash
            // check is never loaded at all.
            if (!ValidateShaderBuild(bundlePath)) {
                Options.enabled = false;
                return;
            }
            // Later shaders with the same name overwrite earlier ones in the dictionary.
            if (File.Exists(bundlePath)) {
                bundle = AssetBundle.LoadFromFile(bundlePath);
                if (bundle != null)
                    foreach (var shader in bundle.LoadAllAssets<Shader>())
                        shaders[shader.name] = shader;
            }
            // Only the hull and glass shaders are required. Missing aperture shaders merely turn
            // off exterior interiors below.
            if (ShaderNamed("ShineFix/DeferredHull") == null
                || ShaderNamed("ShineFix/Glass") == null) {
                Warn("Compatible shader bundle is unavailable. ShineFix is disabled rather than applying an incomplete replacement.");
                Options.enabled = false;
                return;
            }
            // Only exteriorInteriors is cleared here. Options.enabled stays true.
            if (Options.clipInteriorsToWindows
                && (ShaderNamed("ShineFix/WindowDepth") == null
                    || ShaderNamed("ShineFix/InteriorClip") == null
                    || ShaderNamed("ShineFix/InteriorTransparent") == null)) {
                Warn("Aperture shaders unsupported; exterior IVA disabled.");
                Options.exteriorInteriors = false;
            }
            // UnpatchAll in OnDestroy passes this instance's Id, so it removes only the patches
            // made through this Harmony instance.
            harmony = new Harmony("zaldezo.shinefix.dynamic");
            VostokLegacyTextures.Restore(Warn);
            InternalAxialOffset.Apply(Warn);
            // PatchAll applies the attribute-declared patches in this assembly. The integration
            // installers after it patch their targets by hand.
            harmony.PatchAll(typeof(Runtime).Assembly);
            InteriorFirespitterTextureEvent.Install(harmony);
            PaintedWindow.Load();
            TurdMaterialEvents.Install(harmony);
            InstallKisWearableEvents(harmony);
            // Unsubscribed in OnDestroy. The callback returns at once while disabled or during a
            // FreeIva session.
            Camera.onPreCull += SyncBeforeCamera;
            interiors = gameObject.AddComponent<InteriorView>();
            eventOwner = this;
            gameObject.AddComponent<InteriorEvents>();
            gameObject.AddComponent<CrewTransferRefresh>();
            gameObject.AddComponent<CrewSpawnPreparation>();
            gameObject.AddComponent<MenuVisors>();
            gameObject.AddComponent<SuitGlassOpacity>();
            gameObject.AddComponent<ShadowStability>();
            gameObject.AddComponent<PortraitCompatibility>();
            gameObject.AddComponent<WindowCrewActors>();
            Debug.Log("[ShineFix] Dynamic profiles=" + Options.profiles.Count
                + "; opaque materials retain Deferred shaders; EVA override=" + Options.evaStrafeOverride);
        }
        /// <summary>
        /// Returns null both for a missing shader and for one the GPU cannot run, so every caller
        /// treats null as unavailable.
        /// </summary>
        internal Shader ShaderNamed(string name) {
            return shaders.TryGetValue(name, out var shader) && shader.isSupported ? shader : null;
        }

        public static bool IntegrationPresent(string id)
        {
            return Settings.Needs(id);
        }

        /// <summary>
        /// Requires the bundle and a receipt file in the same folder. The receipt must record
        /// passing GPU tests, a Unity version with the expected prefix and exactly the eight listed
        /// shader names. Finally the SHA-256 of the bundle's bytes must equal the recorded hash,
        /// compared without regard to case. Any exception, such as malformed JSON or an unreadable
        /// file, becomes a warning and a false result.
        /// </summary>
        private bool ValidateShaderBuild(string path) {
            try {
                var receipt = Path.Combine(Path.GetDirectoryName(path), "ShaderValidation.json");
                if (!File.Exists(path) || !File.Exists(receipt)) {
                    Warn("Missing validated shader build; install the complete package.");
                    return false;
                }
                var build = JsonUtility.FromJson<ShaderBuild>(File.ReadAllText(receipt));
                // The Length check together with SetEquals rejects duplicates. Eight names
                // containing a repeat form fewer than eight distinct entries and cannot equal the
                // eight listed ones, while order does not matter.
                if (build == null || build.gpuTests != "PASS"
                    || build.unityVersion == null || !build.unityVersion.StartsWith("2019.4.")
                    || build.shaderNames == null || build.shaderNames.Length != 8
                    || !new HashSet<string>(build.shaderNames).SetEquals(new[] {
                        "ShineFix/AlphaCompose", "ShineFix/DeferredHull",
                        "ShineFix/EditorFairingFade", "ShineFix/Glass",
                        "ShineFix/InteriorClip", "ShineFix/InteriorTransparent",
                        "ShineFix/WindowCrew", "ShineFix/WindowDepth"
                    })) {
                    Warn("Invalid shader validation receipt.");
                    return false;
                }
                string hash;
                using (var sha = SHA256.Create())
                using (var file = File.OpenRead(path))
                    hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
                // OrdinalIgnoreCase lets the receipt store the hash in either lowercase or
                // uppercase hex.
                if (!string.Equals(hash, build.bundleSha256, StringComparison.OrdinalIgnoreCase)) {
                    Warn("Shader bundle hash differs from the validated build.");
                    return false;
                }
                return true;
            } catch (Exception e) {
                Warn("Shader validation: " + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Syncs the deployed backings first, then visits each binding. It refreshes the controlled
        /// window light where slots are flagged. For overlay bindings it syncs visibility, collects
        /// the layers and eases windowFade toward a distance-based target. Bindings without an
        /// overlay get only the light refresh.
        /// </summary>
        private void LateUpdate() {
            if (Options == null || !Options.enabled)
                return;
            foreach (var backing in deployedBackings)
                SyncDeployedBacking(backing);
            // Rebuilt from the live overlays each frame, so the layer of a released overlay drops
            // out of the mask.
            overlayLayers = 0;
            foreach (var binding in bindings.Values) {
                if (binding.renderer != null && binding.lightSlots != null)
                    RefreshWindowLight(binding);
                if (binding.renderer == null || binding.overlay == null)
                    continue;
                SyncPaneVisibility(binding);
                overlayLayers |= 1 << binding.overlay.gameObject.layer;
                var exterior = InteriorView.ExteriorCamera();
                var target = 1f;
                // With no exterior camera or no window part, the target stays 1 and the panes stay
                // opaque.
                if (exterior != null && binding.windowPart != null) {
                    var linear = Mathf.Sqrt(binding.WindowDistanceSquared(exterior.transform.position));
                    // Example: a fade start of 2, a fade end of 6 and a distance of 4 give 0.5.
                    // Closer than the start gives 0, and beyond the end gives 1.
                    var fade = Mathf.InverseLerp(Options.InteriorFadeStart,
                        Options.InteriorFadeEnd, linear);
                    // Smoothstep t²(3−2t) eases both ends. t = 0.5 stays 0.5, while t = 0.25
                    // becomes 0.15625.
                    target = fade * fade * (3f - 2f * fade);
                }
                var previous = binding.windowFade;
                // The step per frame is the elapsed unscaled time divided by interiorFadeSeconds,
                // capped at 0.25. Example: 0.02 s frames with 0.5 s fades move 0.04 per frame, or
                // 25 frames for a full fade. A long hitch still needs at least four frames.
                binding.windowFade = Mathf.MoveTowards(previous, target,
                    Mathf.Min(.25f, Time.unscaledDeltaTime / Options.interiorFadeSeconds));
                // Records the frame on which the panes become fully opaque, which
                // InteriorFadePending uses.
                if (binding.windowFade >= 1f && previous < 1f)
                    binding.opaqueFrame = Time.frameCount;
                // The material properties are written only when the fade actually moved.
                // Independent panes are excluded, since they do not follow the fade.
                if (!previous.Equals(binding.windowFade))
                    UpdatePaneOpacity(binding, false);
            }
        }
        /// <summary>
        /// Does nothing while disabled. The percent is clamped to 10..100, so a request of 150
        /// stores 100 and sets the global strength to 1.0.
        /// </summary>
        internal void SetEmissionStrength(int percent)
        {
            if (!IsEnabled)
                return;
            Options.emissionPercent = Mathf.Clamp(percent, 10, 100);
            Shader.SetGlobalFloat(EmissionStrength, Options.emissionPercent / 100f);
        }
        /// <summary>
        /// Ignored while disabled or with transparent windows off. The percent is clamped to
        /// 20..80, so 95 becomes 80. An unchanged value returns early, and otherwise every overlay
        /// is refreshed, independent panes included.
        /// </summary>
        internal void SetWindowOpacity(int percent)
        {
            if (!IsEnabled || !Options.transparentWindows)
                return;
            percent = Mathf.Clamp(percent, 20, 80);
            if (Options.windowOpacityPercent == percent)
                return;
            Options.windowOpacityPercent = percent;
            UpdateTextureWindowOpacity();
            foreach (var binding in bindings.Values) {
                if (binding.overlay != null)
                    UpdatePaneOpacity(binding, true);
            }
        }
        /// <summary>
        /// The adjustment is 1 − percent/80. Example: 80 gives 0, 40 gives 0.5 and 20 gives 0.75.
        /// With transparency off it is always 0.
        /// </summary>
        private static void UpdateTextureWindowOpacity()
        {
            var adjustment = Options.transparentWindows
                ? 1f - Options.windowOpacityPercent / 80f : 0f;
            Shader.SetGlobalFloat(TextureWindowOpacityAdjustment, adjustment);
        }
        /// <summary>
        /// Maps the slider percent onto the 0.2..0.8 range to get a 0..1 amount. That amount lerps
        /// each slot from 0.2 toward its authored base opacity, and non-independent panes are then
        /// lerped toward 1 by windowFade. Expects overlayMaterials, independentPanes and
        /// windowBaseOpacity to be allocated at the same length, which is true only for bindings
        /// with an overlay.
        /// </summary>
        private static void UpdatePaneOpacity(Binding binding, bool includeIndependentPanes)
        {
            const float minimum = .2f, maximum = .8f;
            // Example: 50% gives 0.5, and 0.5 of the way from 0.2 to 0.8 is an amount of 0.5.
            var amount = Mathf.InverseLerp(minimum, maximum, Options.windowOpacityPercent / 100f);
            for (var i = 0; i < binding.overlayMaterials.Length; i++) {
                var material = binding.overlayMaterials[i];
                var independent = binding.independentPanes[i];
                if (material == null || (independent && !includeIndependentPanes))
                    continue;
                // Example: a base of 0.8 and an amount of 0.5 give 0.5. With windowFade at 0.5 a
                // non-independent pane then gets 0.75, while an independent one keeps 0.5.
                var authored = Mathf.Lerp(minimum, binding.windowBaseOpacity[i], amount);
                material.SetFloat(WindowOpacity,
                    independent ? authored : Mathf.Lerp(authored, 1f, binding.windowFade));
            }
        }
        /// <summary>
        /// Walks the part's modules in order, and the first match wins. For the _EmissiveColor
        /// control it matches a colour changer with that shader property and returns its scalar. It
        /// matches a generic animation with that name and returns its animation time. It matches a
        /// light module whose animation or light name equals the control and returns 1 or 0 from
        /// isOn. Returns null for a null part or when nothing matches, and no light slots are then
        /// set.
        /// </summary>
        private static Func<float> WindowLightControl(Part part, string control)
        {
            if (part == null)
                return null;
            foreach (PartModule module in part.Modules) {
                var colour = module as ModuleColorChanger;
                // Only the exact _EmissiveColor control can match a colour changer. Any other
                // control falls through to the animation and light checks.
                if (control == "_EmissiveColor" && colour != null
                    && colour.shaderProperty == control)
                    return () => colour.GetScalar;
                var animation = module as ModuleAnimateGeneric;
                if (animation != null && animation.animationName == control)
                    return () => animation.animTime;
                var lamp = module as ModuleLight;
                if (lamp == null)
                    continue;
                var animationName = lamp.Fields["animationName"];
                var lightName = lamp.Fields["lightName"];
                var state = lamp.Fields["isOn"];
                // The lamp fields are read through the module's Fields list, and the value is
                // fetched when the delegate runs, so each call reflects the current on state.
                if (state != null && ((animationName != null && (string)animationName.GetValue(lamp) == control)
                    || (lightName != null && (string)lightName.GetValue(lamp) == control)))
                    return () => (bool)state.GetValue(lamp) ? 1f : 0f;
            }
            return null;
        }
        /// <summary>
        /// The amount is the clamped control value times the strength. Example: an animation time
        /// of 1.4 clamps to 1, and a strength of 0.6 gives 0.6. Exact equality with the last value
        /// skips the writes, and only flagged slots are touched. Callers reach this only when
        /// lightSlots is set, and that implies windowLight is set.
        /// </summary>
        private static void RefreshWindowLight(Binding binding)
        {
            // The control value is clamped before the strength is applied, so an animation that
            // overshoots its length cannot push the light beyond the strength.
            var amount = Mathf.Clamp01(binding.windowLight()) * binding.windowLightStrength;
            if (binding.lastLight.Equals(amount))
                return;
            binding.lastLight = amount;
            for (var i = 0; i < binding.lightSlots.Length; i++) {
                if (binding.lightSlots[i]) {
                    binding.applied[i].SetFloat(ControlledWindowLight, amount);
                    if (binding.overlayMaterials != null)
                        binding.overlayMaterials[i].SetFloat(ControlledWindowLight, amount);
                }
            }
        }
        /// <summary>
        /// Chooses the cut window mesh when the deployment pose is fully open and the mesh shown
        /// before it otherwise. It acts only while the filter shows one of those two meshes, so a
        /// mesh that another component assigned is left alone.
        /// </summary>
        private static void SyncDeployedBacking(Binding backing)
        {
            if (backing.sourceMesh == null || backing.backingAnimator == null || backing.backingPose == null)
                return;
            var current = backing.sourceMesh.sharedMesh;
            // Any other mesh on the filter means the mesh was replaced by something outside this
            // binding, so it is not overridden.
            if (current != backing.originalVisualMesh && current != backing.windowMesh)
                return;
            var pose = backing.backingPose;
            // Open means a normalized time of at least 0.999, and either playing forward or
            // stopped. A clip playing in reverse from the end therefore shows the original mesh at
            // once.
            var opening = pose.normalizedTime >= .999f
                && (pose.speed >= 0f || !backing.backingAnimator.IsPlaying(pose.name));
            var target = opening ? backing.windowMesh : backing.originalVisualMesh;
            if (current != target)
                backing.sourceMesh.sharedMesh = target;
        }
        /// <summary>
        /// Logs each distinct text once. Repeated failures on every scan step do not flood the log.
        /// </summary>
        internal void Warn(string text) {
            if (warnings.Add(text))
                Debug.LogWarning("[ShineFix] " + text);
        }
        internal void RequestMaterialScan()
        {
            scanRequested = true;
        }
        internal void RequestPartPatch(Part part)
        {
            if (part != null)
                partPatchRequests.Add(part);
        }
        /// <summary>
        /// Cancels the job when disabled. A scene change clears every binding and forces a full
        /// scan. Flight waits until FlightGlobals is ready, and a FreeIva session cancels work. A
        /// new job starts only after the previous one finishes: a full scan first, then queued
        /// parts, otherwise Update returns idle.
        /// </summary>
        private void Update() {
            if (Options == null || !Options.enabled) {
                materialScan.Cancel();
                return;
            }
            // ClearScene runs before the stored scene is updated, releasing the previous scene's
            // bindings before any scan of the new one.
            if (scene != HighLogic.LoadedScene) {
                ClearScene();
                scene = HighLogic.LoadedScene;
                scanRequested = true;
            }
            // Until FlightGlobals is ready, the scan waits and neither starts nor steps.
            if (HighLogic.LoadedSceneIsFlight && !FlightGlobals.ready)
                return;
            if (HighLogic.LoadedScene == GameScenes.MAINMENU
                || HighLogic.LoadedScene == GameScenes.SPACECENTER)
                interiors.PrepareInteriorCatalog();
            if (FreeIvaSessionActive) {
                materialScan.Cancel();
                return;
            }
            // A job that is still pending keeps stepping. Requests that arrive meanwhile wait for
            // it to finish.
            if (!materialScan.Pending) {
                if (scanRequested) {
                    scanRequested = false;
                    // A full scan visits every part, so any queued part patches are redundant and
                    // are dropped.
                    partPatchRequests.Clear();
                    materialScanStarts++;
                    materialScan.Start(ScanMaterials());
                } else if (partPatchRequests.Count > 0) {
                    partPatchStarts++;
                    materialScan.Start(PatchRequestedParts());
                } else {
                    return;
                }
            }
            // An exception from a step is logged with its type and message instead of escaping
            // Update.
            try {
                materialScan.Step(Options.materialScanBudgetMs);
            } catch (Exception e) {
                Warn("Material scan: " + e.GetType().Name + " " + e.Message);
            }
        }
        /// <summary>
        /// Prunes stale bindings first, then patches the parts of every loaded vessel in flight, or
        /// the ship's parts in the editor. Suits come last, only with shineSuits on and only in the
        /// main menu, flight or editor. Each yielded null is a point at which the budgeted Step can
        /// pause and resume on a later frame.
        /// </summary>
        private IEnumerator<object> ScanMaterials()
        {
            foreach (var step in PruneIncremental())
                yield return step;
            if (HighLogic.LoadedSceneIsFlight) {
                // The vessel and part lists are copied to arrays because the scan can pause
                // between steps while the live lists change.
                var vessels = FlightGlobals.VesselsLoaded.ToArray();
                yield return null;
                foreach (var v in vessels) {
                    if (v == null || !v.loaded)
                        continue;
                    var parts = v.parts.ToArray();
                    yield return null;
                    foreach (var p in parts) {
                        // After any pause the vessel may have unloaded or the part may have moved
                        // to another vessel, so both are checked again before patching.
                        if (v != null && v.loaded && p != null && p.vessel == v) {
                            foreach (var step in PatchPart(p))
                                yield return step;
                        }
                    }
                }
            } else if (HighLogic.LoadedSceneIsEditor && EditorLogic.fetch != null && EditorLogic.fetch.ship != null) {
                var parts = EditorLogic.fetch.ship.parts.ToArray();
                yield return null;
                foreach (var p in parts) {
                    foreach (var step in PatchPart(p))
                        yield return step;
                }
            }
            // Outside the main menu, flight and editor, or with suits off, the scan ends here.
            if (!Options.shineSuits
                || (HighLogic.LoadedScene != GameScenes.MAINMENU
                    && !HighLogic.LoadedSceneIsFlight
                    && !HighLogic.LoadedSceneIsEditor))
                yield break;
            foreach (var step in ScanSuits())
                yield return step;
        }
        /// <summary>
        /// Registers the part with InteriorEvents, applies two part-specific geometry adjustments
        /// when their profiles exist, and then patches each model renderer in turn. A part ghosted
        /// mid-run stops the loop. Null renderers and the overlay children this code created are
        /// skipped. A failure on one renderer is logged, and the loop continues with the rest.
        /// </summary>
        private IEnumerable<object> PatchPart(Part p)
        {
            if (p == null || p.partInfo == null || editorGhosts.Contains(p))
                yield break;
            // Every patched part is registered with InteriorEvents before its renderers are
            // touched, ghosted parts excepted.
            if (InteriorEvents.current != null)
                InteriorEvents.current.Watch(p);
            if (p.partInfo.name == "CJBlackBird"
                && Options.profiles.Exists(profile => profile.name == "ColdJSR71CabinGlass"))
                BlackBirdWindowGeometry.SeparateLampAndCanopy(p);
            // For this hull with its profile, two named renderers are added from all children,
            // inactive ones included, but only if their nearest Part is this part and they are not
            // already listed.
            var renderersBeforeLlmg = p.FindModelComponents<Renderer>();
            var renderers = renderersBeforeLlmg;
            if (p.partInfo.name == "LLL2x1Hull"
                && Options.profiles.Exists(profile => profile.name == "LllHullGlazing")) {
                var authoredWindows = new List<Renderer>(renderersBeforeLlmg);
                foreach (var candidate in p.GetComponentsInChildren<Renderer>(true)) {
                    if ((candidate.name == "i_003_011" || candidate.name == "i_003_004")
                        && candidate.GetComponentInParent<Part>() == p
                        && !authoredWindows.Contains(candidate))
                        authoredWindows.Add(candidate);
                }
                renderers = authoredWindows;
            }
            yield return null;
            foreach (var renderer in renderers) {
                // Ghosting or destruction can happen while the run is paused, so this is checked
                // again before each renderer.
                if (p == null || p.partInfo == null || editorGhosts.Contains(p))
                    break;
                // Overlay children are named "ShineFixGlass …" by DuplicateRenderer. Patching one
                // would stack an overlay on an overlay.
                if (renderer == null || renderer.name.StartsWith("ShineFixGlass")) {
                    yield return null;
                    continue;
                }
                try {
                    // Parts with a decoupler shroud module pass skipAlpha, so only glass profiles
                    // apply to their renderers.
                    PatchRenderer(p.partInfo.name, renderer, false,
                        p.Modules.Contains("ModuleDecouplerShroud"));
                } catch (Exception e) {
                    Warn("Material " + p.partInfo.name + "/" + renderer.name + ": "
                        + e.GetType().Name + " " + e.Message);
                }
                yield return null;
            }
        }
        /// <summary>
        /// First, when the suit caches are empty, learns from the EVA part prefabs which shader
        /// belongs to each main texture and which material names count as suits. In flight it then
        /// patches each loaded vessel's crew and EVA roots. In other scenes it walks the active
        /// scene and this object's scene depth first, patching kerbal roots, and in the main menu
        /// also renderers whose materials match the learned names.
        /// </summary>
        private IEnumerable<object> ScanSuits()
        {
            // The caches stay empty if no prefab supplies a suit material, and this prefab pass
            // then runs again on later scans.
            if (suitShaders.Count == 0 && PartLoader.LoadedPartsList != null) {
                var definitions = PartLoader.LoadedPartsList.ToArray();
                yield return null;
                foreach (var definition in definitions) {
                    if (definition != null && definition.partPrefab != null
                        && definition.name.StartsWith("kerbalEVA", StringComparison.OrdinalIgnoreCase)) {
                        var renderers = definition.partPrefab.GetComponentsInChildren<Renderer>(true);
                        yield return null;
                        foreach (var renderer in renderers) {
                            if (renderer == null) {
                                yield return null;
                                continue;
                            }
                            var materials = renderer.sharedMaterials;
                            yield return null;
                            foreach (var material in materials) {
                                if (renderer != null && material != null
                                    && Profile.MainTexture(material) != null
                                    && !IsSuitGlass(renderer, material)) {
                                    var name = renderer.name.ToLowerInvariant();
                                    // Renderers named for head, eye, teeth or tongue are not
                                    // learned as suits, so face materials never pick up a suit
                                    // shader.
                                    if (!name.Contains("head") && !name.Contains("eye") && !name.Contains("teeth") && !name.Contains("tongue")) {
                                        suitShaders[Profile.Clean(Profile.MainTexture(material).name)] = material.shader;
                                        suitMaterials.Add(Profile.Clean(material.name));
                                    }
                                }
                                yield return null;
                            }
                        }
                    }
                    yield return null;
                }
            }
            // Each root is patched at most once per scan, even when it is reached both as crew and
            // as an EVA actor.
            var crewRoots = new HashSet<Transform>();
            if (HighLogic.LoadedSceneIsFlight) {
                var vessels = FlightGlobals.VesselsLoaded.ToArray();
                yield return null;
                foreach (var v in vessels) {
                    if (v == null || !v.loaded)
                        continue;
                    var members = v.GetVesselCrew().ToArray();
                    yield return null;
                    foreach (var crew in members) {
                        if (v == null || !v.loaded)
                            break;
                        var kerbal = crew != null ? crew.KerbalRef : null;
                        var root = kerbal != null ? kerbal.transform : null;
                        yield return null;
                        if (root != null && root.gameObject.activeInHierarchy
                            && root.gameObject.scene.IsValid() && crewRoots.Add(root)) {
                            foreach (var patch in PatchSuitRoot(root))
                                yield return patch;
                        }
                    }
                    if (v == null || !v.loaded)
                        continue;
                    var eva = v.evaController;
                    // When the vessel has no EVA controller, a KerbalEVA on its root part is used
                    // as the EVA root.
                    if (eva == null && v.rootPart != null)
                        eva = v.rootPart.GetComponent<KerbalEVA>();
                    var evaRoot = eva != null ? eva.transform : null;
                    yield return null;
                    if (evaRoot != null && evaRoot.gameObject.activeInHierarchy
                        && evaRoot.gameObject.scene.IsValid() && crewRoots.Add(evaRoot)) {
                        foreach (var patch in PatchSuitRoot(evaRoot))
                            yield return patch;
                    }
                }
                // The scene walk below runs only outside flight.
                yield break;
            }
            var remaining = new Stack<Transform>();
            var visited = new HashSet<Transform>();
            // The active scene plus the scene that holds this persistent object. The second is
            // skipped when it is the same scene.
            var scenes = new[] { SceneManager.GetActiveScene(), gameObject.scene };
            for (var index = 0; index < scenes.Length; index++) {
                var loaded = scenes[index];
                if (!loaded.IsValid() || !loaded.isLoaded
                    || (index > 0 && loaded == scenes[0]))
                {
                    continue;
                }
                var roots = loaded.GetRootGameObjects();
                yield return null;
                foreach (var root in roots) {
                    if (root != null && root.activeInHierarchy)
                        remaining.Push(root.transform);
                    yield return null;
                }
            }
            // An explicit stack replaces recursion so the walk can pause between nodes. The
            // visited set stops any transform being handled twice.
            while (remaining.Count > 0) {
                var current = remaining.Pop();
                if (current == null || !current.gameObject.activeInHierarchy
                    || !current.gameObject.scene.IsValid() || !visited.Add(current))
                {
                    yield return null;
                    continue;
                }
                var crew = current.GetComponent<Kerbal>();
                yield return null;
                if (crew != null && current != null
                    && crewRoots.Add(current)) {
                    foreach (var patch in PatchSuitRoot(current))
                        yield return patch;
                }
                if (current == null)
                    continue;
                var eva = current.GetComponent<KerbalEVA>();
                yield return null;
                if (eva != null && current != null && crewRoots.Add(current)) {
                    foreach (var patch in PatchSuitRoot(current))
                        yield return patch;
                }
                if (current == null)
                    continue;
                // In the main menu, individual renderers are patched when any material matches the
                // learned suit texture and material names. The first matching material patches the
                // whole renderer, and the loop then breaks.
                if (HighLogic.LoadedScene == GameScenes.MAINMENU) {
                    var renderers = current.GetComponents<Renderer>();
                    yield return null;
                    foreach (var renderer in renderers) {
                        if (renderer == null || !renderer.gameObject.activeInHierarchy
                            || renderer.name.StartsWith("ShineFix")) {
                            yield return null;
                            continue;
                        }
                        var materials = renderer.sharedMaterials;
                        yield return null;
                        foreach (var material in materials) {
                            if (renderer == null)
                                break;
                            // A material counts only if it is not glass and both its cleaned main
                            // texture name and its cleaned material name were learned from the EVA
                            // prefabs.
                            bool suitMaterial = material != null
                                && !IsSuitGlass(renderer, material)
                                && Profile.MainTexture(material) != null
                                && suitShaders.ContainsKey(
                                    Profile.Clean(Profile.MainTexture(material).name))
                                && suitMaterials.Contains(Profile.Clean(material.name));
                            if (suitMaterial)
                                PatchRenderer("@suit", renderer, true);
                            yield return null;
                            if (suitMaterial)
                                break;
                        }
                    }
                }
                if (current == null)
                    continue;
                var childCount = current.childCount;
                yield return null;
                // Children are pushed last-to-first, so they pop in index order. The count was
                // captured before a pause, so each index is checked against the current childCount
                // before it is read.
                for (var child = childCount - 1; child >= 0; child--) {
                    if (current == null)
                        break;
                    // Children removed while paused are skipped rather than read out of range.
                    if (child < current.childCount)
                        remaining.Push(current.GetChild(child));
                    yield return null;
                }
            }
        }
        /// <summary>
        /// Patches every renderer under the root, inactive ones included, whose lowercased name
        /// contains suit, helmet, visor, body, glove or boot. PatchRenderer itself skips glass
        /// slots for suits.
        /// </summary>
        private IEnumerable<object> PatchSuitRoot(Transform root)
        {
            if (root == null)
                yield break;
            var renderers = root.GetComponentsInChildren<Renderer>(true);
            yield return null;
            foreach (var renderer in renderers) {
                if (root == null)
                    break;
                if (renderer == null) {
                    yield return null;
                    continue;
                }
                var name = renderer.name.ToLowerInvariant();
                if (name.Contains("suit") || name.Contains("helmet") || name.Contains("visor")
                    || name.Contains("body") || name.Contains("glove") || name.Contains("boot"))
                    PatchRenderer("@suit", renderer, true);
                yield return null;
            }
        }

        /// <summary>
        /// A material counts as suit glass when the renderer, material, shader or main texture name
        /// contains "visor" or "glass", in any case. Null parts of the chain become empty names,
        /// which never match.
        /// </summary>
        private static bool IsSuitGlass(Renderer renderer, Material material)
        {
            var rendererName = renderer == null ? "" : renderer.name;
            var materialName = material == null ? "" : material.name;
            var shaderName = material == null || material.shader == null
                ? "" : material.shader.name;
            var mainTexture = material == null ? null : Profile.MainTexture(material);
            return GlassName(rendererName) || GlassName(materialName) || GlassName(shaderName)
                || (mainTexture != null && GlassName(mainTexture.name));
        }
        private static bool GlassName(string name)
        {
            return name.IndexOf("visor", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("glass", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Reconciles the renderer with any existing binding, then builds a new one slot by slot.
        /// It picks profiles, clones the material and configures the hull, glass, reflection and
        /// light, adding backing or tangent meshes where needed. If nothing changed it releases
        /// everything and leaves the renderer untouched. Otherwise it assigns the applied
        /// materials, creates the overlay for glass and records signatures, opacity, pane masks,
        /// meshes and the window part count.
        /// </summary>
        private void PatchRenderer(
            string part, Renderer r, bool suit,
            bool skipAlpha = false)
        {
            var current = r.sharedMaterials;
            // With a binding already present, the outcome is one of four: keep it unchanged, adopt
            // equivalent copies, rebuild from the originals when only body reflections changed, or
            // supersede it after restoring.
            if (bindings.TryGetValue(r, out var old)) {
                // This is true when the renderer still holds exactly the applied materials,
                // reference for reference.
                var mismatch = Same(current, old.applied);
                var supersede = false;
                // When the renderer shows look-alike tagged copies with matching signatures
                // instead, they are adopted as the applied set, and the panes are marked for a
                // mask resync. Unchanged options then need nothing more.
                if (!old.materialReplaced && !mismatch && Equivalent(current, old)) {
                    old.applied = current;
                    old.windowNeedsSync = true;
                    mismatch = true;
                    if (old.transparencyMode == Options.transparentWindows
                        && old.bodyReflectionMode == Options.bodyReflections)
                        return;
                }
                // A slot whose shader, textures or tiling differ from the recorded signature means
                // another component changed the material, so the binding is superseded.
                if (mismatch) {
                    for (var i = 0; i < current.Length; i++) {
                        if (current[i] != null && !SignatureMatches(current[i], old, i)) {
                            supersede = true;
                            break;
                        }
                    }
                }
                // The same materials with unchanged options leave the binding as it is.
                // materialReplaced skips this shortcut and forces a rebuild.
                if (!old.materialReplaced && mismatch && !supersede
                        && old.transparencyMode == Options.transparentWindows
                    && old.bodyReflectionMode == Options.bodyReflections)
                    return;
                // Only the body-reflection option changed. Release restores the originals, and the
                // binding is rebuilt from them without the copy step below.
                var restoreOnly = !old.materialReplaced && mismatch && !supersede
                    && old.bodyReflectionMode != Options.bodyReflections;
                // Otherwise builds a restored array. Each current material is traced back to its
                // applied slot by reference, or by a tagged name matching the original at the same
                // index. Untraced materials are kept as they are. Traced ones become their
                // original, or a copy of the original that carries over the current properties.
                if (!restoreOnly && !old.keepNativeHull && old.applied.Length > 0) {
                    var restored = new Material[current.Length];
                    for (var i = 0; i < current.Length; i++) {
                        if (current[i] == null) continue;
                        // The name fallback catches copies of our replacement created elsewhere,
                        // but only at the same slot index and only when the cleaned names match.
                        var slot = Array.IndexOf(old.applied, current[i]);
                        if (slot < 0 && i < old.originals.Length
                            && current[i].name.Contains("[ShineFix]")
                            && old.originals[i] != null
                            && Profile.Clean(current[i].name) == Profile.Clean(old.originals[i].name))
                            slot = i;
                        // A material this binding never applied belongs to someone else and is
                        // left in place.
                        if (slot < 0) {
                            restored[i] = current[i];
                            continue;
                        }
                        var original = old.originals[slot];
                        // A native PBR original with an unchanged signature is returned as it was,
                        // without copying.
                        if (ReStockPbrAdapter.Native(original) && SignatureMatches(current[i], old, slot)) {
                            restored[i] = original;
                            continue;
                        }
                        var material = new Material(original);
                        material.CopyPropertiesFromMaterial(current[i]);
                        material.name = original.name;
                        // The source main texture goes back only while the current one is still
                        // the texture this binding applied. A texture swapped in by another
                        // component is kept.
                        if (material.HasProperty("_MainTex")
                                && Profile.MainTexture(current[i]) == old.appliedTextures[slot]) {
                            material.mainTexture = old.sourceTextures[slot];
                        }
                        if (current[i].shader != old.appliedShaders[slot])
                            material.shader = current[i].shader;
                        restored[i] = material;
                        // These copies are not added to owned, so Release does not destroy them.
                        // The lease component on the renderer keeps them listed.
                        var lease = r.GetComponent<SourceMaterialLease>();
                        if (lease == null)
                            lease = r.gameObject.AddComponent<SourceMaterialLease>();
                        lease.materials.Add(material);
                    }
                    current = restored;
                    r.sharedMaterials = current;
                }
                // Passes restoreOnly as the restore flag. When false, the restored array assigned
                // above stays on the renderer.
                Release(old, restoreOnly);
                bindings.Remove(r);
                // After a restore-only release, the rebuild starts from what the renderer now
                // shows, normally the originals.
                if (restoreOnly)
                    current = r.sharedMaterials;
            }
            // windowFade and opaqueFrame carry over from the replaced binding, so a re-patch does
            // not restart the pane fade. A first patch starts fully opaque.
            var binding = new Binding {
                renderer = r,
                originals = current,
                applied = (Material[])current.Clone(),
                windowFade = old?.windowFade ?? 1f,
                opaqueFrame = old?.opaqueFrame ?? -1,
                transparencyMode = Options.transparentWindows,
                bodyReflectionMode = Options.bodyReflections
            };
            // Each slot's original main texture is recorded, for putting back when the renderer is
            // restored later.
            binding.sourceTextures = new Texture[current.Length];
            for (var i = 0; i < current.Length; i++) {
                if (current[i] != null)
                    binding.sourceTextures[i] = Profile.MainTexture(current[i]);
            }
            var overlays = new Material[current.Length];
            binding.independentPanes = new bool[current.Length];
            // Live glass overlays exist only in flight and the editor. Elsewhere glass slots are
            // shaded as opaque hull.
            var liveTransparency = Options.transparentWindows
                && (HighLogic.LoadedSceneIsFlight || HighLogic.LoadedSceneIsEditor);
            // Renderers matched by the window geometry helpers keep authored glass or need split
            // meshes, and so take the split path later.
            var preserveAuthoredGlass = KoraWindowGeometry.Matches(part, r);
            var splitBackedWindowGeometry = preserveAuthoredGlass
                || BelafonteWindowGeometry.Matches(part, r);
            bool windows = false, reflectiveGlass = false, platesTangents = false;
            // Slots with no material, suit glass or no _MainTex property are skipped, and their
            // applied entry stays the original.
            for (var i = 0; i < current.Length; i++) {
                var material = current[i];
                if (material == null || (suit && IsSuitGlass(r, material))
                        || !material.HasProperty("_MainTex"))
                    continue;
                Profile profile = null, hullProfile = null, normalProfile = null,
                    alphaProfile = null, glassProfile = null;
                // A painted window is handled only for a single-slot renderer under live
                // transparency that has a mesh filter and a successful hull cut. It keeps its own
                // material and hull, and uses the cut as the window mesh.
                var painted = PaintedWindow.Find(
                    part, r.name, material.shader.name);
                if (painted != null) {
                    if (!liveTransparency || current.Length != 1)
                        continue;
                    var meshFilter = r.GetComponent<MeshFilter>();
                    if (meshFilter == null)
                        continue;
                    var paneMesh = LabWindowGeometry.CutPaintedHull(
                        r.GetComponentInParent<Part>(), r, meshFilter.sharedMesh, painted);
                    if (paneMesh == null)
                        continue;
                    binding.windowMesh = paneMesh;
                    binding.keepNativeHull = true;
                }
                // A native PBR material takes its glass profile only from the adapter and only
                // with transparency on in flight or the editor. Ordinary profiles never match it,
                // as the loop below shows.
                var restockMaterial = restockPbr != null && ReStockPbrAdapter.Native(material);
                if (restockMaterial) {
                    if (!Options.transparentWindows
                        || (!HighLogic.LoadedSceneIsFlight
                            && !HighLogic.LoadedSceneIsEditor)) {
                        continue;
                    }
                    glassProfile = restockPbr.Find(part, r, material);
                    if (glassProfile == null)
                        continue;
                }
                // Painted slots match only the painted profile by name, and other slots match
                // every profile whose Matches accepts them. The last match of each kind wins.
                // skipAlpha drops everything but glass. profile and hullProfile are set only for
                // suits, with body reflections on, or for profiles that are not body-reflection
                // profiles.
                foreach (var candidate in Options.profiles) {
                    if (painted != null ? candidate.name != painted.profile
                        : restockMaterial || !candidate.Matches(part, r, material))
                        continue;
                    if (candidate.kind == "glass")
                        glassProfile = candidate;
                    else if (skipAlpha)
                        continue;
                    else if (candidate.kind == (suit ? "suit" : "part")) {
                        normalProfile = candidate;
                        if (!string.IsNullOrEmpty(candidate.alphaTexture))
                            alphaProfile = candidate;
                        if (suit || Options.bodyReflections || !candidate.bodyReflection) {
                            profile = candidate;
                            if (!string.IsNullOrEmpty(candidate.alphaTexture))
                                hullProfile = candidate;
                        }
                    }
                }
                // A non-suit slot with neither a profile nor a glass profile stays native. Suit
                // slots continue for their shader and shininess even without a profile.
                if (profile == null && glassProfile == null && !suit)
                    continue;
                if (glassProfile != null) {
                    // Glass that restores native glass or needs split geometry cannot show without
                    // live transparency. Authored-glass renderers that have a hull profile drop
                    // the glass and keep only the hull work.
                    if (glassProfile.restoreNativeGlass || splitBackedWindowGeometry) {
                        if (!liveTransparency) {
                            if (!preserveAuthoredGlass || profile == null)
                                continue;
                            glassProfile = null;
                        }
                    }
                }
                // Falls back to a gloss-mask profile keyed by cleaned material name, a newline and
                // the shader name with Deferred/ mapped to KSP/. Example: "Deferred/Bumped
                // Specular" is looked up as "KSP/Bumped Specular".
                if (hullProfile == null && profile != null && !suit && !profile.preserveNativeShader) {
                    var shader = material.shader.name;
                    if (shader.StartsWith("Deferred/", StringComparison.Ordinal))
                        shader = "KSP/" + shader.Substring(9);
                    Options.glossMasks.TryGetValue(
                        Profile.Clean(material.name) + "\n" + shader, out hullProfile);
                }
                var replacement = material;
                // Painted windows keep the renderer's own material. All others get a clone tagged
                // "[ShineFix]", and Equivalent and the restore step rely on that tag to recognise
                // copies.
                if (painted == null) {
                    replacement = new Material(material);
                    replacement.name = Profile.Clean(material.name) + " [ShineFix]";
                    // Firespitter shells omitted the unused emission texture for some transparent
                    // windows, leaving dynamic black. Preserve their authored glow.
                    if (glassProfile != null && glassProfile.wholeGlass && glassProfile.preserveWindowEmission
                            && material.shader.name == "KSP/Emissive/Specular"
                            && material.HasProperty("_Emissive")
                            && material.GetTexture("_Emissive") == null)
                        replacement.SetTexture("_Emissive",
                            Texture2D.whiteTexture);
                    // Owned clones are destroyed by Release. A clone that is never kept is still
                    // freed when the binding is released.
                    binding.owned.Add(replacement);
                    binding.applied[i] = replacement;
                }
                // At least one slot is being changed, so the binding is kept rather than released
                // at the end.
                windows = true;
                // Reflective sheets use the Glass shader with a white mask when texture opacity is
                // on and the shader is available. Otherwise they use the transparent Standard
                // setup. The slot then skips all hull, light and overlay work.
                if (glassProfile != null && glassProfile.reflectiveSheet && !restockMaterial) {
                    var shader = glassProfile.useTextureOpacity ? ShaderNamed("ShineFix/Glass") : null;
                    if (shader != null)
                        ConfigureGlass(replacement, shader, glassProfile, Texture2D.whiteTexture,
                            hullProfile ?? profile);
                    else
                        ApplyReflectiveSheet(replacement, glassProfile);
                    continue;
                }
                // Whole glass uses a white mask, and partial glass loads its configured mask. The
                // mask stays null when neither applies.
                Texture mask = null;
                if (glassProfile != null) {
                    if (glassProfile.wholeGlass)
                        mask = Texture2D.whiteTexture;
                    else if (!string.IsNullOrEmpty(glassProfile.glassMask))
                        mask = ControlMasks.LoadWindow(glassProfile);
                }
                // Suit slots take the shader learned for their cleaned main texture, plus the
                // configured shininess and a fixed specular colour.
                if (suit) {
                    // KSP applies suit skin shaders only when rebuilding suit variants.
                    if (replacement.mainTexture != null)
                        if (suitShaders.TryGetValue(Profile.Clean(replacement.mainTexture.name), out var shader))
                            replacement.shader = shader;
                    if (replacement.HasProperty("_Shininess"))
                        replacement.SetFloat("_Shininess", Options.suitShininess);
                    if (replacement.HasProperty("_SpecColor"))
                        replacement.SetColor("_SpecColor", new Color(.906f, .906f, .906f, 1f));
                }
                // mappedSpecular is true for a hull profile on a source shader whose name suggests
                // mapped, cutoff, transparent or alpha, unless the profile's legacy shader
                // mentions alpha. A switch to the hull shader needs a hull profile, a reflection
                // mask, authored specular without _Shininess, or mappedSpecular.
                if (profile != null) {
                    var legacyShader = replacement.shader.name;
                    // Uses the shader name read before any shader change, so the test sees the
                    // source material's shader.
                    var mappedSpecular = hullProfile != null && (legacyShader.IndexOf(
                        "Mapped", StringComparison.OrdinalIgnoreCase) >= 0
                        || legacyShader.IndexOf("Cutoff", StringComparison.OrdinalIgnoreCase) >= 0
                        || legacyShader.IndexOf("Transparent", StringComparison.OrdinalIgnoreCase) >= 0
                        || legacyShader.IndexOf("Alpha/", StringComparison.OrdinalIgnoreCase) >= 0)
                        && profile.legacyShader.IndexOf("Alpha", StringComparison.OrdinalIgnoreCase) < 0;
                    var authoredSpecular = hullProfile != null
                        || profile.legacyShader.IndexOf("Specular",
                            StringComparison.OrdinalIgnoreCase) >= 0;
                    // preserveNativeShader always keeps the source shader, even when the other
                    // conditions hold.
                    if (!profile.preserveNativeShader
                            && (hullProfile != null || !string.IsNullOrEmpty(profile.reflectionMask)
                            || (!replacement.HasProperty("_Shininess") && authoredSpecular)
                            || mappedSpecular)
                            && ShaderNamed("ShineFix/DeferredHull") != null) {
                        var replacementProfile = hullProfile ?? profile;
                        // Normal and emission are enabled only when the texture exists. A profile
                        // legacy shader lacking "Bumped" or "Emissive" turns them off. A missing
                        // emission can come from the reflection mask when the profile allows it.
                        var expectsNormal = replacement.HasProperty("_BumpMap")
                            && replacement.GetTexture("_BumpMap") != null;
                        var expectsEmission = replacement.HasProperty("_Emissive")
                            && replacement.GetTexture("_Emissive") != null;
                        Texture fallbackEmission = null;
                        if (!expectsEmission && profile.fallbackEmissionFromReflectionMask
                                && replacement.HasProperty("_Emissive")
                                && !string.IsNullOrEmpty(profile.reflectionMask)) {
                            fallbackEmission = GameDatabase.Instance.GetTexture(
                                profile.reflectionMask, false);
                            expectsEmission = fallbackEmission != null;
                        }
                        // Example: a legacy shader of "KSP/Specular" keeps neither normal nor
                        // emission even when the textures exist.
                        if (!string.IsNullOrEmpty(replacementProfile.legacyShader)) {
                            expectsNormal &= replacementProfile.legacyShader.IndexOf("Bumped",
                                StringComparison.OrdinalIgnoreCase) >= 0;
                            expectsEmission &= replacementProfile.legacyShader.IndexOf("Emissive",
                                StringComparison.OrdinalIgnoreCase) >= 0;
                        }
                        // Sources named KSP/ or Deferred/ set the hull's legacy normal flag.
                        var legacyNormal = legacyShader.StartsWith("KSP/",
                            StringComparison.Ordinal)
                            || legacyShader.StartsWith("Deferred/", StringComparison.Ordinal);
                        // Mapped specular needs a reflection mask, a source shader ending in
                        // "Specular (Mapped)" and a spec map texture.
                        var mappedSupported = !string.IsNullOrEmpty(profile.reflectionMask)
                            && legacyShader.EndsWith("Specular (Mapped)", StringComparison.Ordinal)
                            && replacement.HasProperty("_SpecMap")
                            && replacement.GetTexture("_SpecMap") != null;
                        // All HasProperty and GetTexture checks above ran before this switch,
                        // because they answer for the current shader. Read afterwards they would
                        // describe the hull shader.
                        replacement.shader = ShaderNamed("ShineFix/DeferredHull");
                        if (profile.preserveSourceUnlit && legacyShader == "KSP/Unlit"
                                && replacement.HasProperty("_SourceUnlit"))
                            replacement.SetFloat("_SourceUnlit", 1f);
                        replacement.SetFloat("_UseMappedSpecular", mappedSupported ? 1f : 0f);
                        replacement.SetFloat("_LegacyNormalMap", legacyNormal ? 1f : 0f);
                        replacement.SetFloat("_UseNormalMap", expectsNormal ? 1f : 0f);
                        replacement.SetFloat("_UseEmissive", expectsEmission ? 1f : 0f);
                        if (expectsEmission && fallbackEmission != null)
                            replacement.SetTexture("_Emissive", fallbackEmission);
                        // The hull starts with no glass area. SetVisibleInteriors writes the masks
                        // later when the window shows.
                        replacement.SetTexture("_GlassMask", Texture2D.blackTexture);
                        replacement.SetFloat("_WholeGlass", 0f);
                    }
                    // These overrides apply only when reflectionMask is null. A reflection mask
                    // carries its own colour and shininess.
                    if (profile.reflectionMask == null && profile.hasShininess
                        && replacement.HasProperty("_Shininess"))
                        replacement.SetFloat("_Shininess", Mathf.Clamp01(profile.shininess));
                    if (profile.reflectionMask == null && profile.hasSpecColor
                        && replacement.HasProperty("_SpecColor"))
                        replacement.SetColor("_SpecColor", profile.specColor);
                    if (!profile.preserveNativeShader)
                        ApplyGlossMask(replacement, hullProfile);
                }
                    // A tinted window on a non-native hull is moved to the hull shader first if
                    // needed, since the tint properties are set through that shader.
                    if (!binding.keepNativeHull && glassProfile != null && glassProfile.windowColor.a > 0f) {
                        if (replacement.shader != ShaderNamed("ShineFix/DeferredHull"))
                            ConfigureGlass(replacement, ShaderNamed("ShineFix/DeferredHull"), glassProfile, null,
                                hullProfile ?? profile);
                        ConfigureWindowColor(replacement, glassProfile);
                    }
                // Authored-glass renderers get a masked reflection from the profile alone.
                // Otherwise the glass profile is used when it has a mask or reflection mask, and
                // the hull profile when it does not.
                if (preserveAuthoredGlass)
                    ConfigureMaskedReflection(replacement, profile, null);
                else
                    ConfigureMaskedReflection(replacement,
                        glassProfile != null && (mask != null || glassProfile.reflectionMask != null)
                            ? glassProfile : profile, mask);
                // If any slot's profile asks for recalculated tangents, the tangent mesh work
                // after the loop is enabled.
                platesTangents |= profile != null && profile.recalculateTangents;
                if (glassProfile != null && glassProfile.preserveWindowEmission
                        && replacement.HasProperty("_WindowEmissionControl"))
                    replacement.SetFloat("_WindowEmissionControl", 1f);
                ConfigureMaskedWindowEmission(replacement, glassProfile ?? profile);
                ConfigNode light = null;
                // Replaces the window light only from the part's windowLights config, never for
                // native PBR, and only with a glass profile or a profile whose config sets
                // replaceAuthoredEmission.
                var replaceLight = !restockMaterial
                    && Options.windowLights.TryGetValue(part, out light)
                    && (glassProfile != null
                        || (profile != null && light.GetValue("replaceAuthoredEmission") == "true"));
                // An optional rendererPrefix limits the light to renderers whose names start with
                // it, compared exactly by case.
                if (replaceLight && light.HasValue("rendererPrefix"))
                    replaceLight = r.name.StartsWith(light.GetValue("rendererPrefix"), StringComparison.Ordinal);
                // Resolved once per binding. If the lookup finds no control, later slots try
                // again. The strength starts from the binding's current value of 1 and is clamped
                // to 0..1.
                if (replaceLight && binding.windowLight == null) {
                    binding.windowLight = WindowLightControl(
                        r.GetComponentInParent<Part>(), light.GetValue("control"));
                    Settings.Read(light, "strength", ref binding.windowLightStrength);
                    binding.windowLightStrength = Mathf.Clamp01(binding.windowLightStrength);
                }
                // Without live transparency, glass slots render opaque through the hull shader,
                // with every glass mask input cleared.
                if (glassProfile != null && !liveTransparency && !restockMaterial
                    && (replaceLight || glassProfile.wholeGlass
                        || replacement.shader.name == "ShineFix/DeferredHull")) {
                    var windowShader = ShaderNamed("ShineFix/DeferredHull");
                    if (windowShader != null) {
                        ConfigureGlass(replacement, windowShader, glassProfile,
                            mask, hullProfile ?? profile);
                        replacement.SetTexture("_GlassMask", Texture2D.blackTexture);
                        replacement.SetFloat("_WholeGlass", 0f);
                        replacement.SetFloat("_MaskFromAlpha", 0f);
                    }
                }
                if (glassProfile != null) {
                    // An overlay copy of the replacement is shaded as glass, and the replacement
                    // itself becomes hull unless it keeps the native hull or split geometry.
                    // Missing shaders, or partial glass with no mask and no alpha mask, skip the
                    // overlay for this slot.
                    if (liveTransparency) {
                        var configured = restockMaterial ? restockPbr.Hull : ShaderNamed("ShineFix/DeferredHull");
                        var glass = restockMaterial ? restockPbr.Glass : ShaderNamed("ShineFix/Glass");
                        if (glass == null || configured == null
                            || (!glassProfile.wholeGlass && mask == null
                                && !glassProfile.maskFromAlpha)) {
                            // Never let a renderer fall back to one blurred, alpha-less texture.
                            Warn("Glass profile unavailable: " + glassProfile.name);
                            continue;
                        }
                        var overlay = new Material(replacement);
                        binding.owned.Add(overlay);
                        overlays[i] = overlay;
                        // Independent panes stay visible without an interior and ignore the
                        // distance fade. The fade and animated-material flags collect across all
                        // slots with OR.
                        binding.independentPanes[i] = glassProfile.transmitWithoutInterior;
                        binding.fadeFromGlass |= glassProfile.fadeFromGlass;
                        binding.keepAnimatedWindowMaterial |= !string.IsNullOrEmpty(glassProfile.windowEmissionTexture);
                        reflectiveGlass = true;
                        // The overlay's features come from the first profile present among alpha,
                        // hull, normal and main.
                        ConfigureGlass(overlay, glass, glassProfile, mask,
                            alphaProfile ?? hullProfile ?? normalProfile ?? profile);
                        if (!binding.keepNativeHull && !splitBackedWindowGeometry)
                            ConfigureGlass(replacement, configured, glassProfile, mask,
                                hullProfile ?? profile);
                        if (restockMaterial)
                            ReStockPbrAdapter.Configure(material, replacement, overlay);
                    }
                }
                // The hull shininess and specular overrides come from the glass profile or a
                // reflection-mask profile. Glass requires body reflections on, and hulls still on
                // other shaders are skipped.
                var reflection = glassProfile
                    ?? (profile != null && !string.IsNullOrEmpty(profile.reflectionMask) ? profile : null);
                if (reflection != null && (glassProfile == null || Options.bodyReflections)
                        && !binding.keepNativeHull
                        && replacement.shader.name == "ShineFix/DeferredHull") {
                    if (reflection.hullShininess >= 0f)
                        replacement.SetFloat("_Shininess", Mathf.Clamp01(reflection.hullShininess));
                    if (reflection.hullSpecColor.a > 0f)
                        replacement.SetColor("_SpecColor", reflection.hullSpecColor);
                }
                // The light mask is the configured mask texture, set to clamp and bilinear
                // filtering, or else the glass mask. The slot is flagged and the mask set on the
                // replacement and overlay. Authored emission is disabled when
                // replaceAuthoredEmission is set.
                if (replaceLight && binding.windowLight != null
                        && replacement.HasProperty(ControlledWindowMask)) {
                    var lightFile = light.GetValue("mask");
                    var lightMask = string.IsNullOrEmpty(lightFile) ? mask
                        : GameDatabase.Instance.GetTexture(lightFile, false);
                    if (lightMask != null) {
                        if (!string.IsNullOrEmpty(lightFile)) {
                            lightMask.wrapMode = TextureWrapMode.Clamp;
                            lightMask.filterMode = FilterMode.Bilinear;
                        }
                        if (binding.lightSlots == null)
                            binding.lightSlots = new bool[current.Length];
                        binding.lightSlots[i] = true;
                        replacement.SetTexture(ControlledWindowMask, lightMask);
                        if (overlays[i] != null)
                            overlays[i].SetTexture(ControlledWindowMask, lightMask);
                        if (light.GetValue("replaceAuthoredEmission") == "true") {
                            replacement.SetFloat("_UseEmissive", 0f);
                            if (overlays[i] != null)
                                overlays[i].SetFloat("_UseEmissive", 0f);
                        }
                    }
                }
            }
            // Non-glass backing renderers for separate panes, matched by part and renderer name in
            // flight or the editor, get a cut mesh. Backings with a deployment clip are cut only
            // once their animator pose is found.
            if (!reflectiveGlass && !suit && Options.transparentWindows && (
                (part == "civieDock" && r.name == "Cylinder")
                || LabWindowGeometry.IsBlueSteelPortlightBacking(part, r.name)
                || LabWindowGeometry.IsDsevSeparatePaneBacking(part, r.name)
                || LabWindowGeometry.IsFasaMercuryBacking(part, r.name)
                || LabWindowGeometry.IsConfiguredSeparatePaneBacking(part, r.name))) {
                if (HighLogic.LoadedSceneIsEditor || HighLogic.LoadedSceneIsFlight) {
                var filter = r.GetComponent<MeshFilter>();
                if (filter != null) {
                    var part2 = r.GetComponentInParent<Part>();
                    var clip = LabWindowGeometry.BackingDeploymentClip(part, r.name);
                    if (!string.IsNullOrEmpty(clip) && part2 != null) {
                        // The first animator holding the clip supplies the pose that
                        // SyncDeployedBacking checks each frame.
                        var found = part2.FindModelAnimators(clip);
                        if (found.Length > 0
                            && (binding.backingAnimator = found[0]) != null)
                            binding.backingPose = binding.backingAnimator[clip];
                    }
                    // A clip without a found pose means no cut. The renderer is left alone rather
                    // than given a mesh that could not follow the animation.
                    var mesh = string.IsNullOrEmpty(clip) || binding.backingPose != null
                        ? LabWindowGeometry.Cut(part2, r, filter.sharedMesh, false) : null;
                    if (mesh != null) {
                        binding.sourceMesh = filter;
                        binding.originalVisualMesh = filter.sharedMesh;
                        binding.windowMesh = mesh;
                        // Without a pose the cut mesh is applied permanently. With a pose it is
                        // registered and set to match the current pose.
                        if (binding.backingPose == null)
                            filter.sharedMesh = mesh;
                        else {
                            deployedBackings.Add(binding);
                            SyncDeployedBacking(binding);
                        }
                        windows = true;
                    }
                }
                }
            }
            // Tangents are recalculated on a copy of the readable source mesh only when no overlay
            // or window mesh already handles the renderer. The source mesh itself is never
            // modified.
            if (windows && platesTangents && !reflectiveGlass
                    && binding.windowMesh == null) {
                var filter = r.GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh != null && filter.sharedMesh.isReadable) {
                    binding.sourceMesh = filter;
                    binding.originalVisualMesh = filter.sharedMesh;
                    binding.windowMesh = UnityEngine.Object.Instantiate(filter.sharedMesh);
                    binding.windowMesh.RecalculateTangents();
                    filter.sharedMesh = binding.windowMesh;
                }
            }
            // Nothing changed, so the clones are destroyed without ever being assigned, and the
            // renderer keeps its materials.
            if (!windows) {
                Release(binding, false);
                return;
            }
            // The overlay needs a material for every slot so its material count matches the mesh.
            // Slots without glass get a Glass material with the mask, whole-glass and alpha-mask
            // inputs cleared.
            if (reflectiveGlass) {
                var shader = ShaderNamed("ShineFix/Glass");
                for (var i = 0; i < overlays.Length; i++) {
                    if (overlays[i] == null) {
                        overlays[i] = new Material(shader);
                        overlays[i].SetTexture("_GlassMask", Texture2D.blackTexture);
                        overlays[i].SetFloat("_WholeGlass", 0f);
                        overlays[i].SetFloat("_MaskFromAlpha", 0f);
                        binding.owned.Add(overlays[i]);
                    }
                }
                // Only skinned renderers and mesh renderers with a filter can be duplicated.
                // Anything else releases the binding and leaves the renderer unpatched.
                binding.glass = DuplicateRenderer(r, overlays);
                if (binding.glass == null) {
                    Release(binding, false);
                    Warn("Unsupported window renderer " + r.GetType().Name);
                    return;
                }
            }
            // The applied materials are assigned, and the binding registered, only after every
            // failure path has returned.
            r.sharedMaterials = binding.applied;
            bindings[r] = binding;
            // Records the applied state that SignatureMatches and Equivalent compare against on
            // later patches.
            binding.appliedTextures = new Texture[binding.applied.Length];
            binding.appliedShaders = new Shader[binding.applied.Length];
            binding.appliedNormals = new Texture[binding.applied.Length];
            binding.appliedEmissions = new Texture[binding.applied.Length];
            binding.appliedScales = new Vector2[binding.applied.Length];
            binding.appliedOffsets = new Vector2[binding.applied.Length];
            for (var i = 0; i < binding.applied.Length; i++) {
                if (binding.applied[i] == null)
                    continue;
                var material = binding.applied[i];
                binding.appliedTextures[i] = Profile.MainTexture(material);
                binding.appliedShaders[i] = material.shader;
                binding.appliedNormals[i] = TextureProperty(material, "_BumpMap");
                binding.appliedEmissions[i] = TextureProperty(material, "_Emissive");
                if (material.HasProperty("_MainTex")) {
                    binding.appliedScales[i] = material.mainTextureScale;
                    binding.appliedOffsets[i] = material.mainTextureOffset;
                }
            }
            if (binding.glass != null) {
                binding.overlay = binding.glass.GetComponent<Renderer>();
                binding.overlayMaterials = overlays;
                overlayLayers |= 1 << binding.overlay.gameObject.layer;
                // Read after ConfigureGlass has set _WindowOpacity, so each base opacity is the
                // profile's capped value.
                binding.windowBaseOpacity = new float[overlays.Length];
                for (var i = 0; i < overlays.Length; i++) {
                    if (overlays[i] != null)
                        binding.windowBaseOpacity[i] = overlays[i].GetFloat(WindowOpacity);
                }
                UpdatePaneOpacity(binding, true);
                binding.windowPart = r.GetComponentInParent<Part>();
                // Independent panes need an interior behind them. For parts with no internal, or a
                // Placeholder, the window part is cleared unless an exterior internal model is
                // configured, which also turns off the fade and the interior view.
                if (binding.windowPart != null
                        && System.Array.IndexOf(binding.independentPanes, true) >= 0) {
                    var config = binding.windowPart.partInfo.internalConfig;
                    var internalName = config == null ? null : config.GetValue("name");
                    // For `Internal = None` / `Placeholder`, require a configured exterior
                    // interior for this exact part before enabling window occlusion.
                    if ((string.IsNullOrEmpty(internalName)
                            || internalName == "Placeholder")
                            && !Options.exteriorInternalModels.ContainsKey(
                                binding.windowPart.partInfo.name))
                        binding.windowPart = null;
                }
                // Non-independent slots start closed, with the hull's glass mask cleared until an
                // interior is shown.
                for (var i = 0; i < binding.applied.Length; i++) {
                    if (!binding.independentPanes[i]
                            && binding.applied[i] != null && binding.applied[i].HasProperty("_GlassMask")) {
                        binding.applied[i].SetTexture("_GlassMask", Texture2D.blackTexture);
                        binding.applied[i].SetFloat("_WholeGlass", 0f);
                        binding.applied[i].SetFloat("_MaskFromAlpha", 0f);
                    }
                }
                binding.hasIndependentPanes =
                    System.Array.IndexOf(binding.independentPanes, true) >= 0;
                // With mixed panes, the closed set shows only the independent panes, using one
                // shared blank material for the rest until the window opens.
                if (binding.hasIndependentPanes
                        && System.Array.IndexOf(binding.independentPanes, false) >= 0) {
                    var closed = new Material(ShaderNamed("ShineFix/Glass"));
                    binding.owned.Add(closed);
                    binding.closedOverlayMaterials = (Material[])overlays.Clone();
                    for (var i = 0; i < overlays.Length; i++)
                        if (!binding.independentPanes[i])
                            binding.closedOverlayMaterials[i] = closed;
                    binding.overlay.sharedMaterials = binding.closedOverlayMaterials;
                }
                SyncPaneVisibility(binding);
                binding.sourceMesh = r.GetComponent<MeshFilter>();
                binding.overlayMesh = binding.glass.GetComponent<MeshFilter>();
                if (binding.sourceMesh != null && binding.overlayMesh != null) {
                    binding.originalVisualMesh = binding.sourceMesh.sharedMesh;
                    // Split geometry gives the renderer a window mesh and the overlay the backed
                    // pane. If the split fails, the binding is undone with a restore and a
                    // warning.
                    if (splitBackedWindowGeometry) {
                        binding.splitWindowMesh = preserveAuthoredGlass
                            ? KoraWindowGeometry.TrySplit(binding.windowPart, r, binding.originalVisualMesh,
                                out binding.windowMesh, out binding.backedPaneMesh)
                            : BelafonteWindowGeometry.TrySplit(part, binding.originalVisualMesh,
                                out binding.windowMesh, out binding.backedPaneMesh);
                        if (!binding.splitWindowMesh) {
                            // Keep these hull/frame bodies intact if the exact watertight sealing
                            // submesh cannot be identified. Partial hull width/depth would reveal
                            // the inside of the frame ring and panel edges through the glass.
                            binding.windowPart = null;
                            Release(binding, true);
                            bindings.Remove(r);
                            Warn("Unknown window mesh " + part + " " + r.name);
                            return;
                        }
                        binding.overlayMesh.sharedMesh = binding.backedPaneMesh;
                    } else if (binding.keepNativeHull) {
                        binding.backedPaneMesh = LabWindowGeometry.Cut(
                            binding.windowPart, r, binding.originalVisualMesh, false);
                        if (binding.backedPaneMesh != null)
                            binding.overlayMesh.sharedMesh = binding.backedPaneMesh;
                    } else {
                        // Do not run Mesh.Clear/RecalculateBounds on the source visual
                        // mesh. KSP can render through these cloned filters before a
                        // queued material scan replaces it; clearing would remove the hull.
                        binding.windowMesh = LabWindowGeometry.Cut(
                            binding.windowPart, r, binding.originalVisualMesh, false);
                        // Tangents are recalculated on the cut mesh, or on a copy of the readable
                        // source when the cut failed, and never on the source mesh itself.
                        if (platesTangents && binding.originalVisualMesh.isReadable) {
                            if (binding.windowMesh == null)
                                binding.windowMesh = UnityEngine.Object.Instantiate(binding.originalVisualMesh);
                            binding.windowMesh.RecalculateTangents();
                        }
                        if (binding.windowMesh != null)
                            binding.sourceMesh.sharedMesh = binding.overlayMesh.sharedMesh = binding.windowMesh;
                    }
                }
                binding.sourceSkin = r as SkinnedMeshRenderer;
                binding.overlaySkin = binding.overlay as SkinnedMeshRenderer;
                // The first window counted on a part in the editor asks the interior view to warm
                // up.
                if (binding.windowPart != null) {
                    windowParts.TryGetValue(binding.windowPart, out var count);
                    windowParts[binding.windowPart] = count + 1;
                    if (count == 0 && HighLogic.LoadedSceneIsEditor)
                        interiors.RequestEditorWarmup();
                }
            }
        }

        /// <summary>
        /// Configures the Standard specular shader as premultiplied transparent with depth writes
        /// off. A non-negative profile opacity becomes the colour alpha, and glossiness comes from
        /// the profile's shininess or else the global smoothness. If the shader is unavailable it
        /// warns and leaves the material unchanged.
        /// </summary>
        private void ApplyReflectiveSheet(Material material, Profile profile)
        {
            // Shader.Find returns null when the shader is not included in the build, and that case
            // is handled by the warning below.
            var shader = Shader.Find("Standard (Specular setup)");
            if (shader == null || !shader.isSupported) {
                Warn("Reflective sheet shader unavailable: " + profile.name);
                return;
            }
            material.shader = shader;
            material.SetOverrideTag("RenderType", "Transparent");
            material.SetFloat("_Mode", 3f);
            material.SetInt("_SrcBlend", (int)BlendMode.One);
            material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            material.SetInt("_ZWrite", 0);
            material.DisableKeyword("_ALPHATEST_ON");
            material.DisableKeyword("_ALPHABLEND_ON");
            material.EnableKeyword("_ALPHAPREMULTIPLY_ON");
            if (profile.opacity >= 0f) {
                var color = material.GetColor("_Color");
                color.a = Mathf.Clamp01(profile.opacity);
                material.SetColor("_Color", color);
            }
            material.SetColor("_SpecColor", profile.specColor);
            material.SetFloat("_Glossiness", Mathf.Clamp01(
                profile.hasShininess ? profile.shininess : Options.glassSmoothness));
            material.renderQueue = (int)RenderQueue.Transparent;
        }

        /// <summary>
        /// Reads the normal, emission and legacy-normal flags from existing toggles, or else from
        /// the textures, before switching shaders, because the new shader answers those checks
        /// differently. It then applies the mask, opacity, colour, reflection and emission settings
        /// in sequence.
        /// </summary>
        private void ConfigureGlass(
            Material m, Shader shader, Profile profile, Texture mask,
            Profile featureProfile = null)
        {
            // A toggle written by an earlier configuration step takes precedence over whether the
            // texture is present.
            var normal = m.HasProperty("_UseNormalMap")
                ? m.GetFloat("_UseNormalMap") > .5f
                : m.HasProperty("_BumpMap") && m.GetTexture("_BumpMap") != null;
            var emission = m.HasProperty("_UseEmissive")
                ? m.GetFloat("_UseEmissive") > .5f
                : m.HasProperty("_Emissive") && m.GetTexture("_Emissive") != null;
            var shaderName = m.shader.name;
            // Legacy transparent reflective sheets using texture opacity keep their authored
            // colour alpha as a multiplier. Every other material uses 1.
            var reflectiveOpacity = profile.reflectiveSheet && profile.useTextureOpacity
                && shaderName.StartsWith("Legacy Shaders/Transparent/", StringComparison.Ordinal)
                && m.HasProperty("_Color") ? m.GetColor("_Color").a : 1f;
            var legacyShader = featureProfile?.legacyShader ?? "";
            if (!string.IsNullOrEmpty(legacyShader)) {
                normal = normal && legacyShader.IndexOf("Bumped", StringComparison.OrdinalIgnoreCase) >= 0;
                emission = emission && legacyShader.IndexOf("Emissive", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            var legacyNormal = m.HasProperty("_LegacyNormalMap")
                ? m.GetFloat("_LegacyNormalMap") > .5f
                : shaderName.StartsWith("KSP/", StringComparison.Ordinal)
                    || shaderName.StartsWith("Deferred/", StringComparison.Ordinal);
            // Every read of the source shader's properties is done by this point.
            m.shader = shader;
            // The render queue follows the new shader, dropping any queue copied from the source
            // material.
            m.renderQueue = shader.renderQueue;
            ApplyGlossMask(m, featureProfile != null
                && !string.IsNullOrEmpty(featureProfile.alphaTexture) ? featureProfile : profile);
            m.SetTexture("_GlassMask", mask ?? Texture2D.blackTexture);
            m.SetTextureScale("_GlassMask", Vector2.one);
            m.SetTextureOffset("_GlassMask", Vector2.zero);
            // Partial masks get bilinear filtering and clamping so the pane edges do not wrap. The
            // texture itself is changed, so every user of it sees these settings.
            if (mask != null && !profile.wholeGlass) {
                mask.filterMode = FilterMode.Bilinear;
                mask.wrapMode = TextureWrapMode.Clamp;
            }
            m.SetFloat("_WholeGlass", profile.wholeGlass ? 1f : 0f);
            if (m.HasProperty("_UseTextureOpacity"))
                m.SetFloat("_UseTextureOpacity",
                    profile.useTextureOpacity ? 1f : 0f);
            if (m.HasProperty("_AuthoredOpacityMultiplier"))
                m.SetFloat("_AuthoredOpacityMultiplier", reflectiveOpacity);
            m.SetFloat("_MaskFromAlpha", profile.maskFromAlpha ? 1f : 0f);
            m.SetFloat("_UseNormalMap", normal ? 1f : 0f);
            m.SetFloat("_UseEmissive", emission ? 1f : 0f);
            if (emission && !string.IsNullOrEmpty(profile.windowEmissionTexture)) {
                var windowEmission = GameDatabase.Instance.GetTexture(
                    profile.windowEmissionTexture, false);
                if (windowEmission != null)
                    m.SetTexture("_Emissive", windowEmission);
            }
            m.SetFloat("_LegacyNormalMap", legacyNormal ? 1f : 0f);
            // Emission is kept unless the profile is a reflective sheet without the preserve flag.
            var preserveEmission = emission
                && (!profile.reflectiveSheet || profile.preserveWindowEmission);
            if (m.HasProperty("_WindowEmissionScale"))
                m.SetFloat("_WindowEmissionScale", preserveEmission ? 1f : 0f);
            if (m.HasProperty("_WindowEmissionControl"))
                m.SetFloat("_WindowEmissionControl", preserveEmission ? 1f : 0f);
            m.SetFloat("_WindowSmoothness", Mathf.Clamp01(Options.glassSmoothness));
            if (m.HasProperty("_DielectricWindow"))
                m.SetFloat("_DielectricWindow", profile.dielectricWindow ? 1f : 0f);
            // The opacity is the smaller of the legacy value, clamped to 0.7..0.8 with 0.8 when
            // negative, and the maximum clamped to 0.2..0.8. Example: 0.75 with a maximum of 0.5
            // gives 0.5, and a negative opacity with a maximum of 1 gives 0.8.
            var legacyOpacity = profile.opacity >= 0f ? Mathf.Clamp(profile.opacity, .7f, .8f) : .8f;
            var maximumOpacity = Mathf.Clamp(profile.maxWindowOpacity, .2f, .8f);
            // Use the smaller active ceiling; an absent opacity keeps the old ceiling.
            m.SetFloat("_WindowOpacity", Mathf.Min(legacyOpacity, maximumOpacity));
            ConfigureWindowColor(m, profile);
            ConfigureMaskedReflection(m, profile, mask);
            ConfigureMaskedWindowEmission(m, profile);
        }

        /// <summary>
        /// Turns on masked and controlled window emission only for profiles that ask for it and
        /// shaders that support it.
        /// </summary>
        private static void ConfigureMaskedWindowEmission(Material material, Profile profile)
        {
            if (profile == null || !profile.maskWindowEmission
                || !material.HasProperty("_WindowEmissionMasked"))
                return;
            material.SetFloat("_WindowEmissionMasked", 1f);
            material.SetFloat("_WindowEmissionControl", 1f);
        }

        /// <summary>
        /// Requires the shader property and either a mask or a reflection mask name. An
        /// uncompressed mask that is the same file as the glass mask loads through ControlMasks,
        /// and other masks come from the game database. The result is packed as the specular
        /// colour's rgb plus clamped shininess in w.
        /// </summary>
        private void ConfigureMaskedReflection(Material material, Profile profile, Texture mask)
        {
            if (profile == null || !material.HasProperty("_MaskedReflection")
                || (mask == null && string.IsNullOrEmpty(profile.reflectionMask)))
                return;
            // A null mask falls back to the profile's reflection mask file. An unloadable file
            // warns and leaves the material unchanged.
            if (mask == null) {
                mask = profile.glassMaskNoCompression
                    && profile.reflectionMask == profile.glassMask
                    ? ControlMasks.LoadWindow(profile)
                    : GameDatabase.Instance.GetTexture(profile.reflectionMask, false);
            }
            if (mask == null) {
                Warn("Reflection mask unavailable: " + profile.name);
                return;
            }
            material.SetTexture("_ReflectionMask", mask);
            // Setting the wrap mode changes the shared texture itself, so it applies wherever that
            // texture is used.
            if (profile.repeatReflectionMask)
                mask.wrapMode = TextureWrapMode.Repeat;
            var color = profile.specColor;
            // Example: a specular colour of (0.5, 0.5, 0.5) and shininess 1.3 pack as (0.5, 0.5,
            // 0.5, 1).
            material.SetVector("_MaskedReflection",
                new Vector4(color.r, color.g, color.b, Mathf.Clamp01(profile.shininess)));
        }

        /// <summary>
        /// The window colour is always written when supported. An alpha of zero or less means no
        /// tint and skips the tint mask.
        /// </summary>
        private void ConfigureWindowColor(Material material, Profile profile)
        {
            if (!material.HasProperty("_WindowColor"))
                return;
            material.SetColor("_WindowColor", profile.windowColor);
            // When tinting, the tint mask falls back to black when the glass mask cannot load.
            if (profile.windowColor.a <= 0f)
                return;
            // Reuse the glass mask: it is already the intended window area, avoiding a
            // second mask in a state with tens of slot materials and no useful spare texcoords.
            var mask = ControlMasks.LoadWindow(profile);
            material.SetTexture("_WindowTintMask",
                mask ?? Texture2D.blackTexture);
            material.SetTextureScale("_WindowTintMask", Vector2.one);
            material.SetTextureOffset("_WindowTintMask", Vector2.zero);
        }

        /// <summary>
        /// Creates a child named "ShineFixGlass " plus the source name on the same layer, so the
        /// same cameras draw it. It copies the skin binding, or the mesh through a new filter, and
        /// mirrors the enabled state. Renderers of any other kind return null, with the child
        /// destroyed.
        /// </summary>
        private GameObject DuplicateRenderer(Renderer source, Material[] materials) {
            var child = new GameObject("ShineFixGlass " + source.name);
            child.layer = source.gameObject.layer;
            // Passing false keeps a zero local offset, so the child sits exactly on the source
            // transform.
            child.transform.SetParent(source.transform, false);
            Renderer clone;
            if (source is SkinnedMeshRenderer skinned) {
                var skin = child.AddComponent<SkinnedMeshRenderer>();
                skin.sharedMesh = skinned.sharedMesh;
                skin.bones = skinned.bones;
                skin.rootBone = skinned.rootBone;
                skin.localBounds = skinned.localBounds;
                skin.quality = skinned.quality;
                skin.updateWhenOffscreen = skinned.updateWhenOffscreen;
                clone = skin;
            } else {
                var filter = source.GetComponent<MeshFilter>();
                if (!(source is MeshRenderer) || filter == null) {
                    UnityEngine.Object.Destroy(child);
                    return null;
                }
                child.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                clone = child.AddComponent<MeshRenderer>();
            }
            clone.sharedMaterials = materials;
            // The overlay casts no shadows, so glass adds no second shadow on top of the hull's
            // own.
            clone.shadowCastingMode = ShadowCastingMode.Off;
            clone.receiveShadows = true;
            clone.enabled = source.enabled;
            return child;
        }

        /// <summary>
        /// Uses the profile's alpha texture as an override when dynamic alpha is on and the texture
        /// loads. Otherwise it sets white with the toggle off. Scale and offset come from the
        /// profile, or are identity without one. Requested but missing masks produce a warning.
        /// </summary>
        private void ApplyGlossMask(Material material, Profile profile)
        {
            if (!material.HasProperty("_UseAlphaOverride"))
                return;
            var requested = Options.dynamicAlpha && profile != null
                && !string.IsNullOrEmpty(profile.alphaTexture);
            Texture mask = requested ? ControlMasks.Load(profile.alphaTexture) : null;
            material.SetTexture("_AlphaOverride", mask ?? Texture2D.whiteTexture);
            material.SetFloat("_UseAlphaOverride", mask != null ? 1f : 0f);
            material.SetTextureScale("_AlphaOverride", profile == null ? Vector2.one : profile.maskScale);
            material.SetTextureOffset("_AlphaOverride", profile == null ? Vector2.zero : profile.maskOffset);
            if (mask == null && requested)
                Warn("Missing gloss mask " + profile.alphaTexture);
        }

        /// <summary>
        /// Compares slot by slot with Unity's ==, so a destroyed material equals null.
        /// </summary>
        private static bool Same(Material[] a, Material[] b) {
            if (a.Length != b.Length)
                return false;
            for (var i = 0; i < a.Length; i++)
                if (a[i] != b[i])
                    return false;
            return true;
        }

        /// <summary>
        /// Each slot must be either the same reference, or two tagged copies with the same cleaned
        /// name whose signature matches the recorded one. The lengths must match too.
        /// </summary>
        private static bool Equivalent(Material[] current, Binding old) {
            if (current.Length != old.applied.Length)
                return false;
            for (var i = 0; i < current.Length; i++) {
                var now = current[i];
                var before = old.applied[i];
                if (now == before)
                    continue;
                if (now == null || before == null || !now.name.Contains("[ShineFix]")
                    || Profile.Clean(now.name) != Profile.Clean(before.name)
                    || !SignatureMatches(now, old, i))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True while any visible binding on the part is still fading, or reached full opacity on
        /// this frame.
        /// </summary>
        internal bool InteriorFadePending(Part part)
        {
            foreach (var binding in bindings.Values) {
                if (binding.windowPart == part && binding.windowVisible
                        && (binding.windowFade < 1f || binding.opaqueFrame == Time.frameCount))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Acts only when the selected texture's name starts with the atlas name, ignoring case. It
        /// sets that texture on patched renderers with the given name whose current material
        /// differs, then queues a part patch. The changed main texture fails the signature check
        /// there, so the binding is rebuilt.
        /// </summary>
        internal void ApplyFirespitterFinish(
            Part part, string rendererName, string atlas, Texture selected)
        {
            if (selected == null || !selected.name.StartsWith(atlas, StringComparison.OrdinalIgnoreCase))
                return;
            // The shared FindModelTransform patch may run just before the concrete module
            // assigns its cached finish or reapplies the visible atlas after desaturation.
            // Overwrite the dynamic replacement while other properties may still be ours.
            foreach (var renderer in part.FindModelComponents<Renderer>()) {
                if (renderer.name != rendererName || !bindings.ContainsKey(renderer))
                    continue;
                var material = renderer.sharedMaterial;
                if (material == null || material.mainTexture == selected)
                    continue;
                material.mainTexture = selected;
                RequestPartPatch(part);
            }
        }

        /// <summary>
        /// Cancels the running job so no step patches with the old setting. The rescan then takes
        /// the restore-only path on each changed binding.
        /// </summary>
        internal void SetBodyReflections(bool enabled)
        {
            if (!IsEnabled || Options.bodyReflections == enabled)
                return;
            Options.bodyReflections = enabled;
            materialScan.Cancel();
            RequestMaterialScan();
        }
        /// <summary>
        /// Releases and restores every binding with an overlay or window mesh, except animated
        /// overlay-only windows, which just record the new mode. It then hides all interiors and
        /// requests a rescan to rebuild.
        /// </summary>
        internal void SetTransparency(bool enabled)
        {
            if (!IsEnabled || Options.transparentWindows == enabled)
                return;
            Options.transparentWindows = enabled;
            UpdateTextureWindowOpacity();
            materialScan.Cancel();
            WindowCrewActors.WakeAll();
            if (interiors != null)
                interiors.ResetView();
            // Keys are collected and removed after the loop, since the dictionary cannot change
            // while it is being enumerated.
            var release = new List<Renderer>();
            foreach (var item in bindings) {
                var binding = item.Value;
                if (binding.overlay == null && binding.windowMesh == null)
                    continue;
                // Overlay-only windows with animated materials, no window mesh, no independent
                // panes and no native hull keep their binding and record the new mode.
                if (binding.keepAnimatedWindowMaterial && binding.overlay != null
                        && binding.windowMesh == null && !binding.hasIndependentPanes
                        && !binding.keepNativeHull) {
                    binding.transparencyMode = enabled;
                    continue;
                }
                Release(item.Value, true);
                release.Add(item.Key);
            }
            foreach (var renderer in release)
                bindings.Remove(renderer);
            SetVisibleInteriors(null);
            overlayLayers = 0;
            RequestMaterialScan();
        }

        // EditorVariants replaces the visible material before FindModelTransform.OnStart.
        // Apply the same exact-material replacement after capturing it as a variant original.
        internal static void PrepareVariantMaterials(
            Transform model, Material[] materials)
        {
            if (eventOwner == null || model == null || materials == null)
                return;
            // Only renderers with a binding are considered. A slot is rewritten only while it
            // shows the applied material, or when the whole array is equivalent. The materials
            // argument is changed in place, replacing applied references with originals.
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true)) {
                if (!eventOwner.bindings.TryGetValue(renderer, out var binding))
                    continue;
                var current = renderer.sharedMaterials;
                var live = Equivalent(current, binding);
                var changed = false;
                // Slots beyond either array's length are ignored.
                for (var i = 0; i < current.Length && i < binding.applied.Length; i++) {
                    if (current[i] != binding.applied[i] && !live)
                        continue;
                    var source = VariantSource(binding.originals[i], current[i], materials);
                    if (source == null || source == current[i])
                        continue;
                    current[i] = source;
                    changed = true;
                }
                if (changed)
                    renderer.sharedMaterials = current;
            }
        }
        /// <summary>
        /// Replaces applied references in the variant array with the original. If the original is
        /// then present it is returned. Otherwise the single untagged material with the same
        /// cleaned name is returned. Two different candidates or none fall back to the original,
        /// and a null original returns null.
        /// </summary>
        private static Material VariantSource(
            Material original, Material applied, Material[] materials)
        {
            if (original == null)
                return null;
            // This mutates the caller's array, so the variant keeps the original instead of our
            // copy.
            for (var i = 0; i < materials.Length; i++)
                if (materials[i] == applied)
                    materials[i] = original;
            foreach (var material in materials)
                if (material == original)
                    return original;
            // Example: originals named "Hull" with candidates "Hull (Instance)" and "Hull" both
            // cleaning to the same name as distinct materials return the original.
            Material source = null;
            foreach (var material in materials) {
                if (material == null || material.name.Contains("[ShineFix]")
                    || Profile.Clean(material.name) != Profile.Clean(original.name))
                    continue;
                if (source != null && source != material)
                    return original;
                source = material;
            }
            return source ?? original;
        }

        /// <summary>
        /// Queues a patch only in the editor or flight, where bindings exist.
        /// </summary>
        internal static void RefreshVariantMaterials(Part part)
        {
            if (eventOwner == null || part == null)
                return;
            if (HighLogic.LoadedSceneIsEditor || HighLogic.LoadedSceneIsFlight)
                eventOwner.RequestPartPatch(part);
        }
        /// <summary>
        /// Marking the capsule binding materialReplaced makes the queued patch rebuild it even when
        /// its materials look unchanged.
        /// </summary>
        internal static void RefreshFoilTextureSet(Part part)
        {
            if (eventOwner == null)
                return;
            var capsule = part.FindModelComponents<MeshRenderer>()
                .Find(renderer => renderer.name == "FoilCapsule01");
            if (capsule != null && eventOwner.bindings.TryGetValue(capsule, out var binding))
                binding.materialReplaced = true;
            RefreshVariantMaterials(part);
        }

        /// <summary>
        /// Walks a snapshot so bindings can be removed while paused. Bindings whose renderer was
        /// destroyed are released without restore and removed. Live bindings with glass get their
        /// visibility synced.
        /// </summary>
        private IEnumerable<object> PruneIncremental()
        {
            var snapshot = new Binding[bindings.Count];
            bindings.Values.CopyTo(snapshot, 0);
            yield return null;
            foreach (var v in snapshot) {
                // ReferenceEquals catches a renderer reference that was never set. The lookup
                // skips bindings that were replaced or removed since the snapshot was taken.
                if (ReferenceEquals(v.renderer, null)
                    || !bindings.TryGetValue(v.renderer, out var live) || live != v) {
                    yield return null;
                    continue;
                }
                // Unity's == reports destroyed renderers as null, unlike the ReferenceEquals check
                // above.
                if (v.renderer == null) {
                    Release(v, false);
                    bindings.Remove(v.renderer);
                } else if (v.glass != null) {
                    var overlay = v.glass.GetComponent<Renderer>();
                    if (overlay != null)
                        SyncPaneVisibility(v);
                }
                yield return null;
            }
        }
        /// <summary>
        /// Decrements the part's window count and restores the originals when asked and still in
        /// place. It destroys the overlay, then resets the filter's mesh if it still holds the
        /// window mesh or an identical copy, and destroys the meshes and owned materials.
        /// </summary>
        private void Release(Binding b, bool restore) {
            // ReferenceEquals lets a destroyed part still decrement its count, since Unity's ==
            // would treat it as null.
            if (!ReferenceEquals(b.windowPart, null)
                && windowParts.TryGetValue(b.windowPart, out var windowCount)) {
                if (windowCount <= 1)
                    windowParts.Remove(b.windowPart);
                else
                    windowParts[b.windowPart] = windowCount - 1;
            }
            // Native-hull bindings never replaced the material, so they are not restored.
            // Materials changed by others are left in place.
            if (restore && !b.keepNativeHull && b.renderer != null) {
                var current = b.renderer.sharedMaterials;
                if (Same(current, b.applied) || Equivalent(current, b))
                    b.renderer.sharedMaterials = b.originals;
            }
            // Deactivating first hides the overlay at once, since Destroy takes effect at the end
            // of the frame.
            if (b.glass != null) {
                b.glass.SetActive(false);
                UnityEngine.Object.Destroy(b.glass);
            }
            if (b.windowMesh != null) {
                // ReferenceEquals covers a pose whose animation was destroyed, which still leaves
                // the binding in deployedBackings.
                if (!object.ReferenceEquals(b.backingPose, null))
                    deployedBackings.Remove(b);
                if (b.sourceMesh != null) {
                    var currentMesh = b.sourceMesh.sharedMesh;
                    // A readable mesh with the same vertex count and hash counts as a copy of the
                    // window mesh and is replaced too.
                    if (currentMesh == b.windowMesh || (currentMesh != null
                            && currentMesh.isReadable && currentMesh.vertexCount == b.windowMesh.vertexCount
                            && ReStockPbrAdapter.MeshHash(currentMesh) == ReStockPbrAdapter.MeshHash(b.windowMesh)))
                        b.sourceMesh.sharedMesh = b.originalVisualMesh;
                }
                UnityEngine.Object.Destroy(b.windowMesh);
            }
            if (b.backedPaneMesh != null)
                UnityEngine.Object.Destroy(b.backedPaneMesh);
            foreach (var m in b.owned)
                if (m != null)
                    UnityEngine.Object.Destroy(m);
        }
        // Switching between the Space Center, Flight and the Editor can leave live
        // renderers which KSP will not revisit: clear the caches at every transition.
        private void ClearScene()
        {
            // Cancelling the job before releasing stops a paused step from using bindings that are
            // being torn down.
            editorGhosts.Clear();
            var preparation = GetComponent<CrewSpawnPreparation>();
            if (preparation != null)
                preparation.ResetPrepared();
            var transfers = GetComponent<CrewTransferRefresh>();
            if (transfers != null)
                transfers.ResetPending();
            // Release needs the binding data, so the dictionary is cleared only after every
            // release has run.
            materialScan.Cancel();
            foreach (var x in bindings.Values)
                Release(x, true);
            bindings.Clear();
            deployedBackings.Clear();
            overlayLayers = 0;
            windowParts.Clear();
            suitShaders.Clear();
            suitMaterials.Clear();
            if (interiors != null)
                interiors.ResetView();
        }
        /// <summary>
        /// Unhooks the camera callback. It clears the static state only if this instance owns it,
        /// then releases everything and removes the Harmony patches. Unload(true) also destroys the
        /// shaders loaded from the bundle.
        /// </summary>
        private void OnDestroy() {
            Camera.onPreCull -= SyncBeforeCamera;
            // A stray instance's teardown leaves another owner's static state alone.
            if (eventOwner == this) {
                eventOwner = null;
                freeIvaBlock.Clear();
                FreeIvaSessionActive = false;
            }
            ClearScene();
            if (harmony != null)
                harmony.UnpatchAll(harmony.Id);
            ControlMasks.Clear();
            if (restockPbr != null)
                restockPbr.Dispose();
            // The bundle is unloaded last, after ClearScene has destroyed the materials that use
            // its shaders.
            if (bundle != null)
                bundle.Unload(true);
        }

        /// <summary>
        /// Before each camera culls, syncs overlays that are enabled, active, on a layer this
        /// camera sees and inside its frustum. For the main flight camera, a binding not synced on
        /// the previous frame is forced to resync as returning.
        /// </summary>
        private void SyncBeforeCamera(Camera camera)
        {
            if (FreeIvaSessionActive || !IsEnabled || camera == null
                || (camera.cullingMask & overlayLayers) == 0)
                return;
            // The frustum is computed once per camera into the reused buffer.
            GeometryUtility.CalculateFrustumPlanes(camera, syncPlanes);
            foreach (var binding in bindings.Values) {
                if (binding.renderer == null || binding.overlay == null || !binding.renderer.enabled
                    || !binding.renderer.gameObject.activeInHierarchy
                    || (camera.cullingMask & (1 << binding.overlay.gameObject.layer)) == 0
                    || !GeometryUtility.TestPlanesAABB(syncPlanes, binding.renderer.bounds))
                    continue;
                // Only the main flight camera tracks mainSyncFrame. Other cameras rely on
                // SyncWindow's own per-frame check.
                var mainCamera = FlightCamera.fetch != null
                    && camera == FlightCamera.fetch.mainCamera;
                var returning = mainCamera && binding.mainSyncFrame < Time.frameCount - 1;
                if (mainCamera)
                    binding.mainSyncFrame = Time.frameCount;
                SyncWindow(binding, returning);
            }
        }

        // New materials require one exact readback on the next frame. Normal frames compare
        // only a whitelisted set of KSP's lightweight live-state properties.
        private void SyncWindow(Binding b, bool forceReturning) {
            // At most one sync per binding per frame, unless the main camera forces a returning
            // sync.
            if (b.syncFrame == Time.frameCount && !forceReturning)
                return;
            // Example: last synced on frame 10 and now on frame 12, the window is returning and
            // its textures are copied again.
            var returning = forceReturning || b.lastSyncFrame < Time.frameCount - 1;
            b.syncFrame = b.lastSyncFrame = Time.frameCount;
            ++visualSyncs;
            var hadBlock = b.renderer.HasPropertyBlock();
            // The property block is copied on the first sync and while the source has or just had
            // one.
            if (!b.blockInitialized || hadBlock || b.hadBlock) {
                b.renderer.GetPropertyBlock(b.properties); b.overlay.SetPropertyBlock(b.properties);
                b.blockInitialized = true;
            }
            b.hadBlock = hadBlock;
            // Ordinary windows keep the overlay's mesh equal to the source's, following swaps made
            // by others. Split and native-hull windows keep a separate pane mesh.
            if (!b.keepNativeHull && !b.splitWindowMesh && b.sourceMesh != null && b.overlayMesh != null
                    && b.sourceMesh.sharedMesh != b.overlayMesh.sharedMesh)
                b.overlayMesh.sharedMesh = b.sourceMesh.sharedMesh;
            // Skinned overlays follow the source's mesh, bones, root bone and bounds whenever the
            // mesh changes.
            if (b.sourceSkin != null && b.overlaySkin != null && b.sourceSkin.sharedMesh != b.overlaySkin.sharedMesh) {
                b.overlaySkin.sharedMesh = b.sourceSkin.sharedMesh;
                b.overlaySkin.bones = b.sourceSkin.bones;
                b.overlaySkin.rootBone = b.sourceSkin.rootBone;
                b.overlaySkin.localBounds = b.sourceSkin.localBounds;
            }
            // The live-state caches are sized on first use from the applied slot count.
            if (b.liveKnown == null) {
                b.liveKnown = new int[b.applied.Length];
                b.liveColours = new Color[b.applied.Length * LiveColours.Length];
                b.liveFloats = new float[b.applied.Length * LiveFloats.Length];
            }
            if (b.closedOverlayMaterials == null || b.windowVisible) {
                // Checks for foreign materials on the overlay when slot 0 differs, or on a
                // returning sync with several slots.
                if (b.overlay.sharedMaterial != b.overlayMaterials[0]
                        || (returning && b.overlayMaterials.Length > 1)) {
                    b.overlay.GetSharedMaterials(paneMaterials);
                    if (paneMaterials.Count == b.overlayMaterials.Length) {
                        for (var i = 0; i < paneMaterials.Count; i++) {
                            var expected = b.overlayMaterials[i];
                            var actual = paneMaterials[i];
                            if (actual == null || expected == null || actual == expected
                                    || actual.shader != expected.shader)
                                continue;
                            // A foreign material with the same shader is adopted. It gets our
                            // opacity, is added to owned so Release destroys it, and its known
                            // bits are cleared to force a full copy.
                            actual.SetFloat(WindowOpacity, expected.GetFloat(WindowOpacity));
                            b.overlayMaterials[i] = actual;
                            b.owned.Add(actual);
                            b.liveKnown[i] = 0;
                            returning = true;
                        }
                    }
                    paneMaterials.Clear();
                }
            }
            for (var i = 0; i < b.applied.Length; i++) {
                var native = b.applied[i];
                var applied = b.overlayMaterials[i];
                if (native == null || applied == null) continue;
                // Textures, scale and offset are copied only on returning syncs. Colours and
                // floats are checked on every sync.
                if (returning) {
                    foreach (var p in LiveTextures) {
                        if (!native.HasProperty(p) || !applied.HasProperty(p)) continue;
                        var texture = native.GetTexture(p);
                        var scale = native.GetTextureScale(p);
                        var offset = native.GetTextureOffset(p);
                        if (applied.GetTexture(p) != texture)
                            applied.SetTexture(p, texture);
                        if (!applied.GetTextureScale(p).Equals(scale))
                            applied.SetTextureScale(p, scale);
                        if (!applied.GetTextureOffset(p).Equals(offset))
                            applied.SetTextureOffset(p, offset);
                    }
                }
                // Example: slot 2 and colour index 3 store at 2 × 5 + 3 = 13 with bit 1 << 3. A
                // missing property clears its bit, so it is written again if it returns.
                for (var c = 0; c < LiveColours.Length; c++) {
                    var bit = 1 << c;
                    var slot = i * LiveColours.Length + c;
                    var property = LiveColours[c];
                    if (!native.HasProperty(property)) {
                        b.liveKnown[i] &= ~bit;
                        continue;
                    }
                    var value = native.GetColor(property);
                    if ((b.liveKnown[i] & bit) == 0 || !b.liveColours[slot].Equals(value)) {
                        applied.SetColor(property, value);
                        b.liveColours[slot] = value;
                        b.liveKnown[i] |= bit;
                    }
                }
                for (var f = 0; f < LiveFloats.Length; f++) {
                    // Addition binds tighter than the shift, so the float bits are 1 << (f + 5),
                    // bits 5 and 6. Example: slot 1, float 1 stores at index 3 with bit 64.
                    var bit = 1 << f + LiveColours.Length;
                    var slot = i * LiveFloats.Length + f;
                    var property = LiveFloats[f];
                    if (!native.HasProperty(property)) {
                        b.liveKnown[i] &= ~bit;
                        continue;
                    }
                    var value = native.GetFloat(property);
                    if ((b.liveKnown[i] & bit) == 0 || !b.liveFloats[slot].Equals(value)) {
                        applied.SetFloat(property, value);
                        b.liveFloats[slot] = value;
                        b.liveKnown[i] |= bit;
                    }
                }
            }
        }
        /// <summary>
        /// The live colours that SyncWindow copies from each native material to its overlay. Their
        /// order sets the bit positions.
        /// </summary>
        private static readonly int[] LiveColours = {
            Shader.PropertyToID("_Color"),
            Shader.PropertyToID("_BurnColor"),
            Shader.PropertyToID("_EmissiveColor"),
            Shader.PropertyToID("_RimColor"),
            Shader.PropertyToID("_TemperatureColor")
        };
        private static readonly int[] LiveFloats = {
            Shader.PropertyToID("_Opacity"),
            Shader.PropertyToID("_RimFalloff")
        };
        /// <summary>
        /// Copied only when a window returns into view.
        /// </summary>
        private static readonly int[] LiveTextures = {
            Shader.PropertyToID("_MainTex"),
            Shader.PropertyToID("_BumpMap"),
            Shader.PropertyToID("_Emissive")
        };
        private static readonly int WindowOpacity = Shader.PropertyToID("_WindowOpacity");

        private static Texture TextureProperty(Material m, string property) {
            return !m.HasProperty(property) ? null : m.GetTexture(property);
        }
        /// <summary>
        /// A material matches when its shader, main, bump and emissive textures are the recorded
        /// references. When it has _MainTex, its tiling scale and offset must match too.
        /// </summary>
        private static bool SignatureMatches(Material material, Binding binding, int index) {
            return material.shader == binding.appliedShaders[index]
                && Profile.MainTexture(material) == binding.appliedTextures[index]
                && TextureProperty(material, "_BumpMap") == binding.appliedNormals[index]
                && TextureProperty(material, "_Emissive") == binding.appliedEmissions[index]
                && (!material.HasProperty("_MainTex") || (material.mainTextureScale == binding.appliedScales[index]
                    && material.mainTextureOffset == binding.appliedOffsets[index]));
        }

        /// <summary>
        /// Field names match the receipt's JSON keys, which JsonUtility requires. The defaults make
        /// a missing key fail validation.
        /// </summary>
        [Serializable]
        private sealed class ShaderBuild {
            public string bundleSha256 = "";
            public string unityVersion = "";
            public string gpuTests = "";
            public string[] shaderNames = new string[0];
        }

        /// <summary>
        /// Copies and clears the queue before patching, so parts queued during the run wait for the
        /// next run.
        /// </summary>
        private IEnumerator<object> PatchRequestedParts()
        {
            var parts = new Part[partPatchRequests.Count];
            partPatchRequests.CopyTo(parts);
            partPatchRequests.Clear();
            foreach (var part in parts) {
                foreach (var step in PatchPart(part))
                    yield return step;
            }
        }
        /// <summary>
        /// A window shows its interior when its part is in the ready set. A null set hides every
        /// interior. Split and native-hull windows swap between the window and original meshes.
        /// Each hull slot's glass mask is set from the overlay when active and cleared otherwise,
        /// and mixed-pane overlays switch material sets.
        /// </summary>
        internal void SetVisibleInteriors(ICollection<Part> ready)
        {
            foreach (var binding in bindings.Values) {
                if (binding.overlay == null || binding.renderer == null)
                    continue;
                var replacementVisual = ready != null && binding.windowPart != null
                    && ready.Contains(binding.windowPart);
                // The mesh is swapped only while the filter shows one of the binding's two meshes.
                if (binding.keepNativeHull || binding.splitWindowMesh) {
                    var currentVisual = binding.sourceMesh.sharedMesh;
                    if (currentVisual == binding.originalVisualMesh || currentVisual == binding.windowMesh) {
                        var target = replacementVisual ? binding.windowMesh : binding.originalVisualMesh;
                        if (currentVisual != target)
                            binding.sourceMesh.sharedMesh = target;
                    }
                }
                var paneStateChanged = binding.windowVisible != replacementVisual;
                // Adopts an equivalent material array that someone else assigned, so the mask
                // writes go to the live materials.
                if (binding.renderer.sharedMaterial != binding.applied[0]
                        || (replacementVisual && !binding.windowVisible && binding.applied.Length > 1)) {
                    var current = binding.renderer.sharedMaterials;
                    if (Equivalent(current, binding)) {
                        binding.applied = current;
                        binding.windowNeedsSync = true;
                    }
                }
                if (binding.windowVisible != replacementVisual || binding.windowNeedsSync
                        || replacementVisual) {
                    for (var i = 0; i < binding.applied.Length; i++) {
                        var material = binding.applied[i];
                        var independent = binding.independentPanes[i];
                        var overlayMaterial = binding.overlayMaterials[i];
                        if (material == null || overlayMaterial == null
                            || !material.HasProperty("_GlassMask"))
                            continue;
                        // Split meshes never open the hull's glass mask, because the pane mesh
                        // does that job.
                        var active = !binding.splitWindowMesh
                            && (replacementVisual || independent);
                        var mask = active ? overlayMaterial.GetTexture("_GlassMask")
                            : (Texture)Texture2D.blackTexture;
                        var whole = active ? overlayMaterial.GetFloat("_WholeGlass") : 0f;
                        var fromAlpha = active ? overlayMaterial.GetFloat("_MaskFromAlpha") : 0f;
                        if (material.GetTexture("_GlassMask") != mask)
                            material.SetTexture("_GlassMask", mask);
                        if (material.GetFloat("_WholeGlass") != whole)
                            material.SetFloat("_WholeGlass", whole);
                        if (material.GetFloat("_MaskFromAlpha") != fromAlpha)
                            material.SetFloat("_MaskFromAlpha", fromAlpha);
                    }
                    binding.windowVisible = replacementVisual;
                    binding.windowNeedsSync = false;
                    // The material set changes only on a state change.
                    if (paneStateChanged && binding.closedOverlayMaterials != null)
                        binding.overlay.sharedMaterials = replacementVisual
                            ? binding.overlayMaterials : binding.closedOverlayMaterials;
                }
                SyncPaneVisibility(binding);
            }
        }
        /// <summary>
        /// The overlay draws only when the renderer is enabled, and the window is visible or has
        /// independent panes.
        /// </summary>
        private static void SyncPaneVisibility(Binding binding)
        {
            binding.overlay.enabled = binding.renderer.enabled
                && (binding.windowVisible || binding.hasIndependentPanes);
        }

        /// <summary>
        /// Lazy enumeration over the live dictionary, so bindings must not change while a caller
        /// iterates.
        /// </summary>
        internal IEnumerable<Binding> WindowBindings(ICollection<Part> parts)
        {
            foreach (var binding in bindings.Values) {
                if (binding.renderer != null && binding.overlay != null && binding.windowVisible
                        && binding.windowPart != null && parts.Contains(binding.windowPart))
                    yield return binding;
            }
        }
    }
}
