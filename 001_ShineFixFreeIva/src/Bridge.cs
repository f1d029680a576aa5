/*
 * Builds a display-only copy of the native EVA kerbal inside FreeIva interiors and reports to the
 * ShineFix runtime which interiors the current FreeIva session occupies. Start reads the settings,
 * installs this assembly's Harmony patches and registers four runtime callbacks.
 * RefreshConnectedBlock walks the hatch graph from the current FreeIva module and notifies the
 * runtime when that set of interiors changes. Each LateUpdate builds the rig when the moving
 * kerbal changes, parents it to the current interior, orients and animates it, then shifts it so
 * its eyes sit on the camera anchor. OnDestroy removes the patches, the callbacks and the rig.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ShineFixFreeIva {
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class Bridge : MonoBehaviour {
        /// <summary>
        /// Root of the copied EVA hierarchy. It is null when no rig exists, and inactive whenever
        /// no unbuckled FreeIva session is running.
        /// </summary>
        GameObject avatar;
        /// <summary>
        /// The crew member the rig was last built for. A mismatch with the controller's kerbal
        /// triggers a rebuild. It is also kept after a failed build, so the build is not retried
        /// every frame.
        /// </summary>
        ProtoCrewMember represented;
        KerbalEVA nativeEva;
        KerbalAnimationManager roles;
        Animation animation;
        AnimationState pose, previous;
        Transform helmet, neckRing;
        /// <summary>
        /// Maps each transform of the EVA prefab to its copy under the avatar, so bones, helmet and
        /// eye landmarks can be translated into the rig.
        /// </summary>
        readonly Dictionary<Transform, Transform> transforms = new Dictionary<Transform, Transform>();
        /// <summary>
        /// Clip copies made by BuildAvatar. They are tracked here so ClearAvatar can destroy them.
        /// </summary>
        readonly List<AnimationClip> clips = new List<AnimationClip>();
        readonly List<Eye> eyes = new List<Eye>();
        /// <summary>
        /// Pairs of a live IVA-kerbal renderer and the rig renderer that borrowed its materials.
        /// RefreshAvatarMaterials copies the materials again from each pair.
        /// </summary>
        readonly List<Surface> surfaces = new List<Surface>();
        readonly HashSet<string> warnings = new HashSet<string>();
        Renderer[] renderers = new Renderer[0];
        readonly HashSet<InternalModel> connectedModels = new HashSet<InternalModel>();
        /// <summary>
        /// Crossfade progress from previous to pose, running from 0 to 1.
        /// </summary>
        float blend;
        /// <summary>
        /// The running instance, read by the static InUse callback.
        /// </summary>
        internal static Bridge current;
        public Transform AvatarRoot { get { return avatar == null ? null : avatar.transform; } }
        /// <summary>
        /// Falls back to the avatar position, or to zero, when no eye landmark exists.
        /// </summary>
        public Vector3 AvatarEyePosition { get { return EyePosition(); } }
        public string AvatarAnimation { get { return pose == null ? "" : pose.name; } }
        HarmonyLib.Harmony eventHooks;
        /// <summary>
        /// sessionActive records whether the last refresh saw an unbuckled FreeIva session.
        /// buildingBlock guards RefreshConnectedBlock against nested calls.
        /// </summary>
        bool sessionActive, buildingBlock;
        bool configured;

        void Start() {
            // All three settings default to true, so the bridge runs unless a setting node turns
            // one off.
            bool enabled = true, bridge = true, exteriorRoom = true;
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("SHINEFIX_SETTINGS")) {
                ReadFlag(node, "enabled", ref enabled);
                ReadFlag(node, "freeIvaBridge", ref bridge);
                ReadFlag(node, "exteriorInteriors", ref exteriorRoom);
            }
            // The bridge needs every setting flag enabled, the ShineFix runtime enabled and the
            // FreeIva integration present. Otherwise nothing is registered and LateUpdate only
            // keeps the avatar hidden.
            configured = enabled && bridge && exteriorRoom && ShineFix.Runtime.IsEnabled && ShineFix.Runtime.IntegrationPresent("FreeIva");
            if (!configured)
                return;
            current = this;
            eventHooks = new HarmonyLib.Harmony("shinefix.freeiva.events");
            // Applies every Harmony patch class in this assembly under this id, and OnDestroy
            // removes them by the same id.
            eventHooks.PatchAll(typeof(Bridge).Assembly);
            RefreshConnectedBlock();
            ShineFix.Runtime.FreeIvaOwnsInterior = Owns;
            ShineFix.Runtime.InteriorInUse = InUse;
            ShineFix.Runtime.ExtraInteriorRenderers = (model) => Extra(model);
            ShineFix.Runtime.InteriorRendererAllowed = Allowed;
            Debug.Log("[ShineFix.FreeIva] Bound native interiors and visual-only EVA rig; no control or physics replacement.");
        }
        /// <summary>
        /// Overwrites result only when the value parses as a bool. A missing or malformed key keeps
        /// the current value, and a later settings node overrides an earlier one.
        /// </summary>
        static void ReadFlag(ConfigNode n, string key, ref bool result) {
            bool parsed;
            if (bool.TryParse(n.GetValue(key), out parsed))
                result = parsed;
        }
        /// <summary>
        /// Claims an interior for FreeIva only when it belongs to a part of the active vessel and
        /// FreeIva has a module registered for that model.
        /// </summary>
        static bool Owns(InternalModel model) {
            return model != null && model.part != null && model.part.vessel == FlightGlobals.ActiveVessel
                && FreeIva.InternalModuleFreeIva.GetForModel(model) != null;
        }
        /// <summary>
        /// An interior counts as in use only while a session is active and the last refresh reached
        /// it through the hatch graph.
        /// </summary>
        static bool InUse(InternalModel model) { return current != null && current.sessionActive && current.connectedModels.Contains(model); }
        internal void RefreshConnectedBlock() {
            // A call made while a refresh is already running returns at once, so a callback fired
            // by NotifyFreeIvaBlock cannot restart the walk halfway through.
            if (buildingBlock)
                return;
            buildingBlock = true;
            try {
                FreeIva.KerbalIvaAddon addon = FreeIva.KerbalIvaAddon.Instance;
                FreeIva.InternalModuleFreeIva active = FreeIva.FreeIva.CurrentInternalModuleFreeIva;
                bool wasActive = sessionActive;
                // A session exists only when the FreeIva kerbal is unbuckled, its controller
                // object is active in the hierarchy and FreeIva reports a current module.
                bool tubeSessionActive = addon != null && !addon.buckled && addon.KerbalIva != null
                    && addon.KerbalIva.gameObject.activeInHierarchy && active != null;
                // With no FreeIva session and nothing connected, keep this
                // compatibility block completely inactive.
                if (!tubeSessionActive && !wasActive && connectedModels.Count == 0)
                    return;
                // Records whether the session just started or ended, so the runtime is told even
                // if the model set happens to match.
                bool sessionBoundaryChanged = tubeSessionActive != wasActive;
                // Snapshot of the previous set, compared after the rebuild to decide whether to
                // notify.
                HashSet<InternalModel> before = new HashSet<InternalModel>(connectedModels);
                connectedModels.Clear();
                sessionActive = tubeSessionActive;
                if (tubeSessionActive) {
                    // Breadth-first walk over connected hatches, starting from the module the
                    // kerbal is in.
                    Queue<FreeIva.InternalModuleFreeIva> pending = new Queue<FreeIva.InternalModuleFreeIva>();
                    HashSet<FreeIva.InternalModuleFreeIva> visited = new HashSet<FreeIva.InternalModuleFreeIva>();
                    pending.Enqueue(active);
                    while (pending.Count > 0) {
                        FreeIva.InternalModuleFreeIva module = pending.Dequeue();
                        // The visited set stops a module that is reached again through another
                        // hatch from being processed twice, so loops of connected hatches end.
                        // Modules on other vessels are dropped and their hatches are not followed.
                        if (module == null || !visited.Add(module) || module.internalModel == null
                            || module.internalModel.part == null || module.internalModel.part.vessel != FlightGlobals.ActiveVessel)
                            continue;
                        connectedModels.Add(module.internalModel);
                        if (module.SecondaryInternalModel != null)
                            connectedModels.Add(module.SecondaryInternalModel);
                        foreach (FreeIva.FreeIvaHatch hatch in module.Hatches) {
                            FreeIva.FreeIvaHatch connected = hatch == null ? null : hatch.ConnectedHatch;
                            if (connected != null && connected.internalModel != null)
                                pending.Enqueue(FreeIva.InternalModuleFreeIva.GetForModel(connected.internalModel));
                        }
                    }
                }
                // The runtime is notified only on a session start or end, or when the set of
                // interiors differs. An unchanged block causes no notification.
                if (sessionBoundaryChanged || !before.SetEquals(connectedModels))
                    ShineFix.Runtime.NotifyFreeIvaBlock(connectedModels, tubeSessionActive);
                // Materials are copied again on every refresh that passes the early exit, so the
                // rig tracks changes to the IVA kerbal's materials.
                RefreshAvatarMaterials();
            } finally {
                buildingBlock = false;
            }
        }
        void RefreshAvatarMaterials() {
            foreach (Surface surface in surfaces) {
                if (surface.source != null && surface.visual != null)
                    surface.visual.sharedMaterials = surface.source.sharedMaterials;
            }
        }
        IEnumerable<Renderer> Extra(InternalModel model) {
            // Yields the rig's renderers only for the interior the avatar is currently parented
            // under. Any other interior, or an inactive or missing avatar, gets nothing.
            if (avatar == null || !avatar.activeInHierarchy || model == null || !avatar.transform.IsChildOf(model.transform))
                yield break;
            for (int i = 0; i < renderers.Length; ++i) if (renderers[i] != null) yield return renderers[i];
        }
        static bool Allowed(Renderer renderer) {
            FreeIva.KerbalIvaAddon addon = FreeIva.KerbalIvaAddon.Instance;
            // Vetoes a renderer only when an unbuckled session has an active kerbal, a camera
            // manager exists and the renderer lies under that kerbal's own IVA model. Every other
            // renderer is allowed, which hides the native IVA body while the rig stands in for it.
            return renderer == null || addon == null || addon.buckled || CameraManager.Instance == null
                || addon.ActiveKerbal == null || addon.ActiveKerbal.KerbalRef == null
                || !renderer.transform.IsChildOf(addon.ActiveKerbal.KerbalRef.transform);
        }

        void LateUpdate() {
            // When the bridge or transparency is off, the avatar is hidden but kept, so it can
            // reappear without a rebuild.
            if (!configured || !ShineFix.Runtime.IsTransparencyEnabled) {
                if (avatar != null) avatar.SetActive(false);
                return;
            }
            FreeIva.KerbalIvaAddon addon = FreeIva.KerbalIvaAddon.Instance;
            FreeIva.KerbalIvaController controller = addon == null ? null : addon.KerbalIva;
            FreeIva.InternalModuleFreeIva active = FreeIva.FreeIva.CurrentInternalModuleFreeIva;
            ProtoCrewMember crew = controller == null ? null : controller.ActiveKerbal;
            if (addon == null || addon.buckled || controller == null || !controller.gameObject.activeInHierarchy
                || crew == null || active == null || active.internalModel == null) {
                if (avatar != null) avatar.SetActive(false);
                return;
            }
            try {
                // A change of kerbal tears down the old rig before building the new one.
                // represented is set first, so a failing build is not retried for the same crew
                // member.
                if (represented != crew) { ClearAvatar(); represented = crew; BuildAvatar(crew); }
                // BuildAvatar can leave avatar null, or the catch below can clear it, so the rest
                // of the frame is skipped.
                if (avatar == null) return;
                avatar.SetActive(true);
                // Moving to a different interior keeps the world pose. Both the interior left
                // behind (null on the first attach) and the new one are told their geometry
                // changed.
                if (avatar.transform.parent != active.internalModel.transform) {
                    InternalModel old = avatar.GetComponentInParent<InternalModel>();
                    avatar.transform.SetParent(active.internalModel.transform, true);
                    ShineFix.Runtime.NotifyInteriorGeometry(old);
                    ShineFix.Runtime.NotifyInteriorGeometry(active.internalModel);
                }
                if (helmet != null) helmet.gameObject.SetActive(controller.WearingHelmet);
                if (neckRing != null) neckRing.gameObject.SetActive(controller.WearingHelmet);
                // The camera anchor sets both the facing and the eye target, with the controller's
                // own transform as a fallback.
                Transform cameraAnchor = controller.CameraAnchor == null ? controller.transform : controller.CameraAnchor;
                Quaternion lookRotation = cameraAnchor.rotation;
                // With relative movement the body only yaws. The camera forward is flattened onto
                // the controller's up plane, so looking up or down does not tilt the rig. A
                // squared length under 0.0001 (forward within about 0.01 of straight up) falls
                // back to the avatar's current forward. If both are degenerate, the full camera
                // rotation is used.
                if (controller.UseRelativeMovement()) {
                    Vector3 flatten = Vector3.ProjectOnPlane(cameraAnchor.forward, controller.transform.up);
                    if (flatten.sqrMagnitude < 0.0001f)
                        flatten = Vector3.ProjectOnPlane(avatar.transform.forward, controller.transform.up);
                    if (flatten.sqrMagnitude > 0.0001f)
                        lookRotation = Quaternion.LookRotation(flatten, controller.transform.up);
                }
                avatar.transform.rotation = lookRotation;
                Vector3 localVelocity = controller.KerbalRigidbody == null ? Vector3.zero : controller.KerbalRigidbody.velocity;
                // The rigidbody velocity is turned into the avatar's frame, so x is strafe, y is
                // vertical and z is forward for the clip choice in Animate.
                Animate(controller, Quaternion.Inverse(lookRotation) * localVelocity);
                // Runs after Animate has sampled the pose, so the eye landmark is read from the
                // current frame. For example, an anchor at (0, 1.6, 0) and eyes sampled at (0,
                // 1.5, 0.05) move the root by (0, 0.1, -0.05).
                avatar.transform.position += cameraAnchor.position - EyePosition();
            } catch (Exception error) {
                // Warn logs each distinct message once. The rig is then cleared and stays absent
                // until the kerbal changes.
                Warn("Avatar unavailable: " + error.GetType().Name + " " + error.Message);
                ClearAvatar();
                represented = crew;
            }
        }

        void BuildAvatar(ProtoCrewMember crew) {
            // The rig is built from the crew member's own EVA suit prefab. Its KerbalEVA and
            // Animation components supply the clip roles, speeds and landmark transforms.
            AvailablePart info = PartLoader.getPartInfoByName(crew.GetKerbalEVAPartName());
            if (info == null || info.partPrefab == null) throw new InvalidOperationException("native EVA suit prefab missing");
            nativeEva = info.partPrefab.GetComponent<KerbalEVA>();
            Animation source = info.partPrefab.GetComponent<Animation>();
            if (nativeEva == null || source == null || nativeEva.Animations == null) throw new InvalidOperationException("native EVA animation rig missing");
            roles = nativeEva.Animations;
            // Idle, walk and run must exist, or the build throws. The other roles are optional,
            // and Animate falls back to idle when one is missing.
            RequireClip(source, roles.idle, "idle");
            RequireClip(source, roles.walkFwd, "walk");
            RequireClip(source, roles.run, "run");
            // Collects only the role clips Animate can play. Other clips on the prefab are not
            // copied.
            HashSet<string> clipNames = new HashSet<string>();
            if (roles.idle != null && !string.IsNullOrEmpty(roles.idle.animationName)) clipNames.Add(roles.idle.animationName);
            if (roles.walkFwd != null && !string.IsNullOrEmpty(roles.walkFwd.animationName)) clipNames.Add(roles.walkFwd.animationName);
            if (roles.run != null && !string.IsNullOrEmpty(roles.run.animationName)) clipNames.Add(roles.run.animationName);
            if (roles.strafeLeft != null && !string.IsNullOrEmpty(roles.strafeLeft.animationName)) clipNames.Add(roles.strafeLeft.animationName);
            if (roles.strafeRight != null && !string.IsNullOrEmpty(roles.strafeRight.animationName)) clipNames.Add(roles.strafeRight.animationName);
            if (roles.walkBack != null && !string.IsNullOrEmpty(roles.walkBack.animationName)) clipNames.Add(roles.walkBack.animationName);
            if (roles.suspendedIdle != null && !string.IsNullOrEmpty(roles.suspendedIdle.animationName)) clipNames.Add(roles.suspendedIdle.animationName);
            if (roles.ladderIdle != null && !string.IsNullOrEmpty(roles.ladderIdle.animationName)) clipNames.Add(roles.ladderIdle.animationName);
            if (roles.ladderClimb != null && !string.IsNullOrEmpty(roles.ladderClimb.animationName)) clipNames.Add(roles.ladderClimb.animationName);
            if (roles.ladderDescend != null && !string.IsNullOrEmpty(roles.ladderDescend.animationName)) clipNames.Add(roles.ladderDescend.animationName);
            avatar = new GameObject("ShineFixFreeIvaVisual " + crew.name);
            // Starts inactive so the half-built rig is never drawn. LateUpdate activates it after
            // a successful build.
            avatar.SetActive(false);
            // Mirrors the whole prefab hierarchy and fills the transforms map that Map relies on
            // below.
            CopyTransforms(info.partPrefab.transform, avatar.transform);
            foreach (KeyValuePair<Transform, Transform> pair in transforms) {
                MeshFilter sourceFilter = pair.Key.GetComponent<MeshFilter>();
                if (sourceFilter != null) pair.Value.gameObject.AddComponent<MeshFilter>().sharedMesh = sourceFilter.sharedMesh;
                MeshRenderer sourceMesh = pair.Key.GetComponent<MeshRenderer>();
                if (sourceMesh != null) CopyRenderer(sourceMesh, pair.Value.gameObject.AddComponent<MeshRenderer>(), crew);
                SkinnedMeshRenderer sourceSkin = pair.Key.GetComponent<SkinnedMeshRenderer>();
                if (sourceSkin != null) {
                    SkinnedMeshRenderer skin = pair.Value.gameObject.AddComponent<SkinnedMeshRenderer>();
                    skin.sharedMesh = sourceSkin.sharedMesh;
                    // Bones and the root bone are remapped into the copy, so the skinned mesh
                    // deforms with the rig's own bones, not the prefab's.
                    skin.rootBone = Map(sourceSkin.rootBone);
                    Transform[] bones = sourceSkin.bones;
                    Transform[] mapped = new Transform[bones.Length];
                    for (int i = 0; i < bones.Length; ++i) mapped[i] = Map(bones[i]);
                    skin.bones = mapped;
                    skin.localBounds = sourceSkin.localBounds;
                    skin.quality = sourceSkin.quality;
                    // Keeps skinning updated even when the renderer is considered off screen, so
                    // the rig's pose is always current.
                    skin.updateWhenOffscreen = true;
                    if (sourceSkin.sharedMesh != null)
                        for (int shape = 0; shape < sourceSkin.sharedMesh.blendShapeCount; ++shape)
                            skin.SetBlendShapeWeight(shape, sourceSkin.GetBlendShapeWeight(shape));
                    CopyRenderer(sourceSkin, skin, crew);
                }
                Animation sourceAnimation = pair.Key.GetComponent<Animation>();
                // Only the node carrying the prefab's root Animation component gets an Animation
                // copy.
                if (sourceAnimation == source) {
                    Animation copy = pair.Value.gameObject.AddComponent<Animation>();
                    // The component stays disabled and does not auto-play. Poses are applied only
                    // by the explicit Sample call in Animate.
                    copy.playAutomatically = false;
                    copy.cullingType = AnimationCullingType.AlwaysAnimate;
                    copy.enabled = false;
                    foreach (AnimationState state in sourceAnimation) {
                        if (!clipNames.Contains(state.name)) continue;
                        AnimationClip clip = UnityEngine.Object.Instantiate<AnimationClip>(state.clip);
                        // The avatar replays the pose only; its clip copies carry no animation events.
                        clip.events = new AnimationEvent[0];
                        clips.Add(clip);
                        copy.AddClip(clip, state.name);
                        // Each copy keeps the source state's layer, blend mode, wrap mode and
                        // speed, but starts disabled at weight 0 until Animate selects it.
                        AnimationState mapped = copy[state.name];
                        mapped.layer = state.layer;
                        mapped.blendMode = state.blendMode;
                        mapped.wrapMode = state.wrapMode;
                        mapped.speed = state.speed;
                        mapped.weight = 0;
                        mapped.enabled = false;
                    }
                    if (sourceAnimation == source) animation = copy;
                }
            }
            // Map returns null when the prefab lacks these landmarks. LateUpdate checks for null
            // before toggling them with the helmet state.
            helmet = Map(nativeEva.helmetTransform);
            neckRing = Map(nativeEva.neckRingTransform);
            Transform[] objects = new Transform[] { nativeEva.JetpackTransform, nativeEva.BackpackTransform,
                nativeEva.BackpackStTransform, nativeEva.StorageTransform, nativeEva.StorageSlimTransform,
                nativeEva.ChuteJetpackTransform, nativeEva.ChuteStTransform, nativeEva.ChuteContainerTransform };
            // Jetpack, backpack, storage and parachute pieces are hidden on the rig.
            foreach (Transform obsolete in objects) {
                Transform mapped = Map(obsolete);
                if (mapped != null) mapped.gameObject.SetActive(false);
            }
            CalibrateEyes(info.partPrefab.transform);
            // Without an eye landmark the camera offset in LateUpdate has no anchor, so the build
            // is refused and the catch clears the rig.
            if (eyes.Count == 0) throw new InvalidOperationException("no readable native eye landmark; refusing an invented IVA eye offset");
            // Includes inactive children, so renderers under hidden nodes are listed too.
            renderers = avatar.GetComponentsInChildren<Renderer>(true);
            // Only transforms, mesh filters, mesh renderers, skinned renderers and Animation are
            // permitted. Any other component type aborts the build.
            foreach (Component c in avatar.GetComponentsInChildren<Component>(true)) {
                if (!(c is Transform || c is MeshFilter || c is MeshRenderer || c is SkinnedMeshRenderer || c is Animation))
                    throw new InvalidOperationException("nonvisual component in avatar: " + c.GetType().Name);
            }
            Debug.Log("[ShineFix.FreeIva] Visual rig built prefab=" + info.name + " eyes=" + eyes.Count
                + " renderers=" + renderers.Length + " mappedIVASurfaces=" + surfaces.Count
                + " clips=" + roles.idle.animationName + "," + roles.walkFwd.animationName + "," + roles.run.animationName
                + " gameplayComponents=0");
        }
        void CopyTransforms(Transform source, Transform target) {
            transforms.Add(source, target);
            // Every copied node is put on layer 16.
            target.gameObject.layer = 16;
            target.localPosition = source.localPosition;
            target.localRotation = source.localRotation;
            target.localScale = source.localScale;
            for (int index = 0; index < source.childCount; ++index) {
                Transform child = source.GetChild(index);
                GameObject copy = new GameObject(child.name);
                copy.transform.SetParent(target, false);
                CopyTransforms(child, copy.transform);
                // Activity is copied after the subtree is built, so each node keeps the prefab's
                // own activeSelf state.
                copy.SetActive(child.gameObject.activeSelf);
            }
        }
        /// <summary>
        /// Returns null for a null source or for a transform outside the copied prefab hierarchy.
        /// </summary>
        Transform Map(Transform source) { Transform result; return source != null && transforms.TryGetValue(source, out result) ? result : null; }
        void CopyRenderer(Renderer source, Renderer target, ProtoCrewMember crew) {
            // Starts from the prefab's materials with the renderer disabled and shadows off. A
            // matching IVA-kerbal renderer found below replaces the materials.
            target.sharedMaterials = source.sharedMaterials;
            target.enabled = false;
            target.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (crew.KerbalRef == null) return;
            Mesh mesh = MeshFor(source);
            if (mesh == null) return;
            // The first renderer on the crew member's IVA kerbal with the same material count and
            // identical UVs donates its materials. The pair is recorded so later refreshes copy
            // them again.
            foreach (Renderer candidate in crew.KerbalRef.GetComponentsInChildren<Renderer>(true)) {
                if (candidate.sharedMaterials.Length == source.sharedMaterials.Length && SameUv(mesh, MeshFor(candidate))) {
                    target.sharedMaterials = candidate.sharedMaterials;
                    Surface surface = new Surface();
                    surface.source = candidate;
                    surface.visual = target;
                    surfaces.Add(surface);
                    break;
                }
            }
        }
        /// <summary>
        /// Skinned renderers carry their mesh directly. Others read it from a sibling MeshFilter,
        /// giving null if there is none.
        /// </summary>
        static Mesh MeshFor(Renderer renderer) {
            SkinnedMeshRenderer skin = renderer as SkinnedMeshRenderer;
            if (skin != null) return skin.sharedMesh;
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            return filter == null ? null : filter.sharedMesh;
        }
        /// <summary>
        /// Meshes match when vertex and submesh counts agree, and either they are the same mesh or
        /// both are readable with equal, non-empty UV arrays. The per-UV tolerance 1e-12 on the
        /// squared difference is a distance of 1e-6.
        /// </summary>
        static bool SameUv(Mesh a, Mesh b) {
            if (a == null || b == null || a.vertexCount != b.vertexCount || a.subMeshCount != b.subMeshCount) return false;
            if (a == b) return true;
            if (!a.isReadable || !b.isReadable) return false;
            Vector2[] au = a.uv, bu = b.uv;
            if (au.Length == 0 || au.Length != bu.Length) return false;
            for (int i = 0; i < au.Length; ++i) if ((au[i] - bu[i]).sqrMagnitude > 1e-12f) return false;
            return true;
        }
        void CalibrateEyes(Transform sourceRoot) {
            // Prefers the Kerbal component's eye transform. Failing that, it searches renderer and
            // mesh names, where "pupil" ranks 2 and "eye" without "eyebrow" ranks 1. For example,
            // a rank-2 "pupil_l" mesh clears earlier rank-1 "eyeball" entries, and later rank-1
            // meshes are then skipped.
            Kerbal kerbal = sourceRoot.GetComponentInChildren<Kerbal>(true);
            if (kerbal != null && Map(kerbal.eyeTransform) != null) { eyes.Add(new Eye { transform = Map(kerbal.eyeTransform) }); return; }
            int preferred = 0;
            foreach (Renderer renderer in sourceRoot.GetComponentsInChildren<Renderer>(true)) {
                Mesh mesh = MeshFor(renderer);
                if (mesh == null || !mesh.isReadable) continue;
                string name = (renderer.name + " " + mesh.name).ToLowerInvariant();
                int rank = name.Contains("pupil") ? 2 : name.Contains("eye") && !name.Contains("eyebrow") ? 1 : 0;
                if (rank == 0 || rank < preferred) continue;
                if (rank > preferred) { eyes.Clear(); preferred = rank; }
                Vector3[] vertices = mesh.vertices;
                if (vertices.Length == 0) continue;
                SkinnedMeshRenderer skin = renderer as SkinnedMeshRenderer;
                Eye eye = new Eye { transform = Map(renderer.transform), count = vertices.Length };
                // A skinned eye mesh is stored per bone: each vertex in bind space, weighted by
                // its bone weights, so Eye.Position can follow the animated bones. Unskinned
                // meshes store the vertex average in the renderer's local space.
                if (skin != null && mesh.boneWeights.Length == vertices.Length && skin.bones.Length > 0) {
                    Transform[] bones = skin.bones; Matrix4x4[] bind = mesh.bindposes; BoneWeight[] weights = mesh.boneWeights;
                    // A mismatch between bind poses and bones makes the mesh unusable, and it is
                    // skipped.
                    if (bind.Length != bones.Length) continue;
                    eye.bones = new Transform[bones.Length]; eye.points = new Vector3[bones.Length]; eye.weights = new float[bones.Length];
                    for (int index = 0; index < bones.Length; ++index) eye.bones[index] = Map(bones[index]);
                    for (int vertex = 0; vertex < vertices.Length; ++vertex) {
                        AddEye(eye, vertices[vertex], weights[vertex].boneIndex0, weights[vertex].weight0, bind);
                        AddEye(eye, vertices[vertex], weights[vertex].boneIndex1, weights[vertex].weight1, bind);
                        AddEye(eye, vertices[vertex], weights[vertex].boneIndex2, weights[vertex].weight2, bind);
                        AddEye(eye, vertices[vertex], weights[vertex].boneIndex3, weights[vertex].weight3, bind);
                    }
                } else { foreach (Vector3 vertex in vertices) eye.local += vertex; eye.local /= vertices.Length; }
                eyes.Add(eye);
            }
        }
        static void AddEye(Eye eye, Vector3 vertex, int bone, float weight, Matrix4x4[] bind) {
            // Skips zero weights and bone indices outside the bind-pose array. Otherwise it adds
            // the weighted bind-space vertex and its weight to that bone's totals.
            if (weight <= 0 || bone < 0 || bone >= bind.Length) return;
            eye.points[bone] += bind[bone].MultiplyPoint3x4(vertex) * weight; eye.weights[bone] += weight;
        }
        Vector3 EyePosition() {
            // With several eye landmarks, for example two pupils, the mean of their positions is
            // the eye point.
            if (eyes.Count == 0) return avatar == null ? Vector3.zero : avatar.transform.position;
            Vector3 sum = Vector3.zero; foreach (Eye eye in eyes) sum += eye.Position(); return sum / eyes.Count;
        }
        static void RequireClip(Animation source, KerbalAnimationState role, string name) {
            if (role == null || string.IsNullOrEmpty(role.animationName) || source[role.animationName] == null)
                throw new InvalidOperationException("native " + name + " clip unavailable");
        }
        /// <summary>
        /// Returns null for a missing role, and also when the named clip was not copied onto the
        /// rig.
        /// </summary>
        AnimationState State(KerbalAnimationState role) {
            return role != null && !string.IsNullOrEmpty(role.animationName) ? animation[role.animationName] : null;
        }
        void Animate(FreeIva.KerbalIvaController controller, Vector3 velocity) {
            // Select the native EVA suit's own role-specific clip.
            KerbalAnimationState next = roles.idle;
            // Horizontal speed only. Vertical speed matters only on ladders.
            float move = new Vector2(velocity.x, velocity.z).magnitude;
            // Clip playback rate is speed divided by the suit's native speed, with a floor of 0.1
            // to avoid dividing by zero or near-zero speeds.
            float nativeSpeed = Mathf.Max(0.1f, nativeEva.walkSpeed);
            if (controller.IsOnLadder) {
                // On a ladder, vertical speed decides the clip. For example, y = 0.02 gives ladder
                // idle, 0.2 gives climb and -0.2 gives descend.
                next = Mathf.Abs(velocity.y) < 0.03f ? roles.ladderIdle : velocity.y > 0 ? roles.ladderClimb : roles.ladderDescend;
                move = Mathf.Abs(velocity.y);
                nativeSpeed = Mathf.Max(0.1f, nativeEva.ladderClimbSpeed);
            } else if (!controller.UseRelativeMovement()) {
                next = roles.suspendedIdle;
                move = 0;
            } else if (move > 0.03f) {
                // The larger of sideways and forward speed picks strafing over walking. Backward
                // motion uses walk-back. Speed above the midpoint of walk and run speed switches
                // to run; for example, with walk 0.8 and run 1.6 the threshold is 1.2.
                if (Mathf.Abs(velocity.x) > Mathf.Abs(velocity.z)) {
                    next = velocity.x > 0 ? roles.strafeRight : roles.strafeLeft;
                } else if (velocity.z < 0) {
                    next = roles.walkBack;
                } else if (move > (nativeEva.walkSpeed + nativeEva.runSpeed) * 0.5f) {
                    next = roles.run;
                    nativeSpeed = Mathf.Max(0.1f, nativeEva.runSpeed);
                } else next = roles.walkFwd;
            }
            // A missing clip for the chosen role falls back to idle, which BuildAvatar required.
            AnimationState target = State(next) ?? State(roles.idle);
            if (target != pose) {
                // A new switch during an unfinished crossfade drops the older state, so at most
                // two states carry weight.
                if (previous != null) { previous.weight = 0; previous.enabled = false; }
                // The very first pose has no predecessor and starts at full weight. Later ones
                // start at 0 and fade in.
                previous = pose; pose = target; blend = 0; pose.enabled = true; pose.weight = previous == null ? 1 : 0; pose.normalizedTime = 0;
            }
            pose.wrapMode = WrapMode.Loop;
            // Playback is advanced by hand. Moving poses scale by speed over native speed, clamped
            // to 0.2–2.5; for example, move 1.5 with run speed 1.6 plays at 0.94x. Poses at rest
            // play at 1x.
            pose.time += Time.deltaTime * (move > 0.03f ? Mathf.Clamp(move / nativeSpeed, .2f, 2.5f) : 1);
            if (previous != null) {
                // A 0.15 s linear crossfade; at 60 frames per second it completes in about 9
                // frames, after which the old state is released.
                blend = Mathf.Min(1, blend + Time.deltaTime / .15f);
                previous.time += Time.deltaTime;
                previous.weight = 1 - blend; pose.weight = blend;
                if (blend >= 1) { previous.enabled = false; previous = null; }
            }
            // Applies the weighted states to the rig right away, so the eye position read
            // afterward in LateUpdate reflects this frame.
            animation.Sample();
        }
        void Warn(string message) { if (warnings.Add(message)) Debug.LogWarning("[ShineFix.FreeIva] " + message); }
        void ClearAvatar() {
            // Destroys the rig and the clip copies and resets all per-rig state. represented is
            // left unchanged, so the caller decides whether a rebuild happens.
            if (avatar != null) Destroy(avatar); avatar = null;
            foreach (AnimationClip clip in clips) if (clip != null) Destroy(clip); clips.Clear();
            transforms.Clear(); eyes.Clear(); surfaces.Clear(); renderers = new Renderer[0]; pose = null; previous = null; animation = null; roles = null; nativeEva = null;
        }
        void OnDestroy() {
            if (eventHooks != null) eventHooks.UnpatchAll(eventHooks.Id);
            if (current == this) current = null;
            // Tells the runtime the block is empty and the session ended, before the callbacks are
            // unregistered.
            ShineFix.Runtime.NotifyFreeIvaBlock(null, false);
            ClearAvatar(); ShineFix.Runtime.FreeIvaOwnsInterior = null; ShineFix.Runtime.InteriorInUse = null;
            ShineFix.Runtime.ExtraInteriorRenderers = null; ShineFix.Runtime.InteriorRendererAllowed = null;
        }
        /// <summary>
        /// One eye landmark. Without bones, local is a point in transform's space. With bones,
        /// points and weights hold per-bone weighted sums and count is the source vertex count.
        /// </summary>
        sealed class Eye {
            public Transform transform; public Vector3 local; public Transform[] bones; public Vector3[] points; public float[] weights; public float count;
            public Vector3 Position() {
                if (bones == null) return transform.TransformPoint(local);
                Vector3 sum = Vector3.zero;
                for (int index = 0; index < bones.Length; ++index) if (bones[index] != null && weights[index] > 0)
                    sum += bones[index].TransformPoint(points[index] / weights[index]) * weights[index];
                return sum / count;
            }
        }
        /// <summary>
        /// Links a live IVA-kerbal renderer to the rig renderer that mirrors its materials.
        /// </summary>
        sealed class Surface { public Renderer source; public Renderer visual; }
    }
}
