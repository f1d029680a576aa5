/*
 * Restyles the helmet visors of kerbals shown on the main menu as glossy, transparent specular
 * glass and gives them a reflection source. MenuVisors polls the scene about once a second and
 * records each renderer it changes, so Release can later put it back. A reflection is then chosen
 * once: an existing probe, the scene's custom reflection, or a cubemap rendered from the menu
 * camera stack. NativeOverlayExclusion finds the subtrees of an internal model that come from
 * overlay-mask MODEL declarations, so callers can test renderers against them.
 * NativeVisualTransform writes an affine matrix, mirrored ones included, onto a Transform.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShineFix
{
    /// <summary>
    /// Per-scene driver: Update patches newly visible menu visors and sets up a reflection once,
    /// and Release undoes every change when the option turns off, the scene changes or the
    /// component is destroyed.
    /// </summary>
    internal sealed class MenuVisors : MonoBehaviour
    {
        /// <summary>
        /// One patched renderer: original and probes are restored on release, applied is compared
        /// against the renderer's current array to see whether anything else has replaced it, and
        /// owned holds the materials created here that must be destroyed.
        /// </summary>
        private sealed class Binding
        {
            internal Renderer renderer; internal Material[] original;
            internal Material[] applied; internal ReflectionProbeUsage probes;
            internal readonly List<Material> owned = new List<Material>();
        }

        private readonly List<Binding> bindings = new List<Binding>();
        /// <summary>
        /// Visor meshes taken from the EVA part prefabs, matched by reference.
        /// </summary>
        private readonly HashSet<Mesh> visorMeshes = new HashSet<Mesh>();
        /// <summary>
        /// Fallback keys in the form name|vertexCount|subMeshCount, so a mesh named "visor" with
        /// 500 vertices and 1 submesh gives "visor|500|1" and an equal-shaped copy of it still
        /// matches.
        /// </summary>
        private readonly HashSet<string> meshSignatures = new HashSet<string>(StringComparer.Ordinal);
        private ReflectionProbe capture; private RenderTexture cube;
        /// <summary>
        /// catalogued becomes true only once a visor mesh is found, so cataloguing retries on every
        /// scan until then; attempted stops EnsureEnvironment from running twice until Release.
        /// </summary>
        private float nextScan; private bool active, attempted, finished, catalogued;
        /// <summary>
        /// Status values for other code to read; Release puts all of them back to zero, false or
        /// empty.
        /// </summary>
        public static int PatchedVisorCount { get; private set; }
        public static int CaptureCount { get; private set; }
        public static bool CaptureComplete { get; private set; }
        public static string EnvironmentSource { get; private set; }

        private void Update()
        {
            bool wanted = HighLogic.LoadedScene == GameScenes.MAINMENU &&
                Runtime.Options != null && Runtime.Options.enabled &&
                Runtime.Options.reflectMenuVisors;
            // Release clears active, so leaving the menu or turning the option off undoes the
            // patching just once.
            if (!wanted) { if (active) Release(); return; }
            active = true;
            // Realtime is not affected by the game's time scale, so the scan runs at most once per
            // real second.
            if (Time.realtimeSinceStartup < nextScan) return;
            nextScan = Time.realtimeSinceStartup + 1f;
            Catalogue();

            foreach (SkinnedMeshRenderer renderer in UnityEngine.Object.FindObjectsOfType<SkinnedMeshRenderer>())
            {
                // A visor that no camera sees yet is skipped and checked again on a later scan.
                if (!IsMenuVisor(renderer) || VisibleCamera(renderer) == null) continue;
                bool exists = false;
                // Linear search, so a renderer that is already bound is never patched twice.
                foreach (Binding binding in bindings) if (binding.renderer == renderer) { exists = true; break; }
                if (!exists) Patch(renderer);
            }
            PatchedVisorCount = 0;
            // Destroyed renderers compare equal to null, so their bindings stay in the list but
            // are not counted.
            foreach (Binding binding in bindings) if (binding.renderer != null) PatchedVisorCount++;
            // Waits until at least one visor is patched; EnsureEnvironment sets attempted only
            // when it reaches a result, so returning early means it is tried again next scan.
            if (bindings.Count > 0 && !attempted) EnsureEnvironment();
        }
        private static bool VisorName(string name) => name == "visor" || name == "mesh_female_kerbalAstronaut01_visor";
        private static string Signature(Mesh mesh) => mesh == null ? "" : mesh.name + "|" + mesh.vertexCount + "|" + mesh.subMeshCount;
        private void Catalogue()
        {
            if (catalogued || PartLoader.LoadedPartsList == null) return;
            foreach (AvailablePart part in PartLoader.LoadedPartsList)
            {
                // Only parts whose names start with kerbalEVA, in any case, are searched; inactive
                // children are included.
                if (part == null || part.partPrefab == null || !part.name.StartsWith("kerbalEVA", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (SkinnedMeshRenderer renderer in part.partPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (VisorName(renderer.name) && renderer.sharedMesh != null)
                    {
                        visorMeshes.Add(renderer.sharedMesh); meshSignatures.Add(Signature(renderer.sharedMesh));
                    }
            }
            catalogued = visorMeshes.Count > 0;
        }
        /// <summary>
        /// Both the name and the mesh must match, by reference or else by signature.
        /// </summary>
        private bool IsVisor(SkinnedMeshRenderer renderer) =>
            VisorName(renderer.name) && renderer.sharedMesh != null &&
            (visorMeshes.Contains(renderer.sharedMesh) || meshSignatures.Contains(Signature(renderer.sharedMesh)));
        private bool IsMenuVisor(SkinnedMeshRenderer renderer)
        {
            // Rejects hidden renderers, objects whose scene is not valid, and anything under a
            // Part component.
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy ||
                !renderer.gameObject.scene.IsValid() || renderer.GetComponentInParent<Part>() != null ||
                !IsVisor(renderer)) return false;
            // A second guard: a renderer inside any loaded part prefab is never treated as a menu
            // visor.
            if (PartLoader.LoadedPartsList != null)
                foreach (AvailablePart part in PartLoader.LoadedPartsList)
                    if (part != null && part.partPrefab != null &&
                        renderer.transform.IsChildOf(part.partPrefab.transform)) return false;
            return true;
        }
        /// <summary>
        /// Returns the highest-depth enabled perspective camera that renders to the screen, has the
        /// renderer's layer in its mask, and has the bounds centre inside its viewport and clip
        /// range. For layer 16 the bit tested is 1 &lt;&lt; 16. At equal depth the first camera
        /// found is kept.
        /// </summary>
        private static Camera VisibleCamera(Renderer renderer)
        {
            Camera visible = null; Vector3 view;
            foreach (Camera camera in Camera.allCameras)
            {
                if (!camera.enabled || camera.orthographic || camera.targetTexture != null ||
                    (camera.cullingMask & (1 << renderer.gameObject.layer)) == 0) continue;
                // Only the centre point is tested, so a visor whose centre is off screen counts as
                // not visible; z is the distance along the view axis and is compared against the
                // clip planes.
                view = camera.WorldToViewportPoint(renderer.bounds.center);
                if (view.z < camera.nearClipPlane || view.z > camera.farClipPlane ||
                    view.x < 0f || view.x > 1f || view.y < 0f || view.y > 1f) continue;
                if (visible == null || camera.depth > visible.depth) visible = camera;
            }
            return visible;
        }
        private void Patch(Renderer renderer)
        {
            // Without the shader nothing is recorded, so the renderer is tried again on the next
            // scan.
            Shader shader = Shader.Find("Standard (Specular setup)");
            if (shader == null || !shader.isSupported) return;
            Binding binding = new Binding { renderer = renderer, original = renderer.sharedMaterials, probes = renderer.reflectionProbeUsage };
            // Cloning keeps the original materials in any slot that is skipped below.
            binding.applied = (Material[])binding.original.Clone();
            for (int i = 0; i < binding.original.Length; i++)
            {
                Material source = binding.original[i]; if (source == null) continue;
                // A material that already has a cube map texture is left alone.
                if (source.HasProperty("_Cube") && source.GetTexture("_Cube") != null) continue;
                Material replacement = new Material(shader);
                // The specular colour comes from the new shader's default before any properties
                // are copied, and is written back at the end, after CopyPropertiesFromMaterial may
                // have replaced it.
                Color specular = replacement.GetColor("_SpecColor");
                if (Runtime.Options.tintSuitGlass)
                {
                    Color tint = Runtime.Options.suitGlassReflectionTint;
                    // Channel-wise product with alpha kept, e.g. specular (0.2,0.2,0.2) and tint
                    // (1,0.5,0.5) give (0.2,0.1,0.1).
                    specular = new Color(specular.r * tint.r, specular.g * tint.g, specular.b * tint.b, specular.a);
                }
                replacement.CopyPropertiesFromMaterial(source);
                if (Runtime.Options.tintSuitGlass && replacement.HasProperty("_Color"))
                {
                    Color baseColor = replacement.GetColor("_Color");
                    // Only the alpha is scaled, e.g. 0.8 × 0.5 gives 0.4.
                    baseColor.a *= Runtime.Options.menuVisorOpacityMultiplier;
                    replacement.SetColor("_Color", baseColor);
                }
                replacement.shader = shader;
                replacement.name = source.name + " [ShineFix Menu Visor]";
                replacement.SetColor("_SpecColor", specular);
                replacement.SetFloat("_Glossiness", Runtime.Options.menuVisorSmoothness);
                replacement.SetFloat("_GlossMapScale", Runtime.Options.menuVisorSmoothness);
                replacement.SetFloat("_GlossyReflections", 1f);
                replacement.SetFloat("_SpecularHighlights", 1f);
                replacement.SetFloat("_Mode", 3f); // Standard's Transparent mode.
                // Premultiplied-alpha blending, no depth writes and the transparent queue, with
                // _ALPHAPREMULTIPLY_ON enabled below to match the blend.
                replacement.SetFloat("_SrcBlend", (float)BlendMode.One);
                replacement.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
                replacement.SetFloat("_ZWrite", 0f);
                replacement.SetOverrideTag("RenderType", "Transparent");
                replacement.renderQueue = (int)RenderQueue.Transparent;
                // All keywords are cleared, so only the normal map and emission keywords are added
                // back, and each only when the source has that texture.
                replacement.shaderKeywords = new string[0];
                replacement.EnableKeyword("_ALPHAPREMULTIPLY_ON");
                if (source.HasProperty("_BumpMap") && source.GetTexture("_BumpMap") != null)
                    replacement.EnableKeyword("_NORMALMAP");
                if (source.HasProperty("_EmissionMap") && source.GetTexture("_EmissionMap") != null)
                    replacement.EnableKeyword("_EMISSION");
                binding.owned.Add(replacement); binding.applied[i] = replacement;
            }
            // If no slot was replaced, the renderer is left untouched and unrecorded, so later
            // scans look at it again.
            if (binding.owned.Count == 0) return;
            renderer.sharedMaterials = binding.applied;
            // Blending probes lets the probe found or created in EnsureEnvironment light the new
            // materials.
            renderer.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
            bindings.Add(binding);
        }
        private void EnsureEnvironment()
        {
            // First picks the highest-depth camera that sees any patched visor, then merges the
            // bounds of only the visors that camera sees.
            Bounds bounds = new Bounds(); bool encapsulated = false; Camera camera = null;
            foreach (Binding binding in bindings)
                if (binding.renderer != null)
                {
                    Camera visible = VisibleCamera(binding.renderer);
                    if (visible != null && (camera == null || visible.depth > camera.depth)) camera = visible;
                }
            // Returning here leaves attempted false, so the next scan tries again.
            if (camera == null) return;
            foreach (Binding binding in bindings)
            {
                if (binding.renderer == null || VisibleCamera(binding.renderer) != camera) continue;
                if (!encapsulated) { bounds = binding.renderer.bounds; encapsulated = true; }
                else bounds.Encapsulate(binding.renderer.bounds);
            }
            if (!encapsulated) return;
            foreach (ReflectionProbe probe in UnityEngine.Object.FindObjectsOfType<ReflectionProbe>())
            {
                if (!probe.enabled || probe.texture == null) continue;
                Bounds probeBounds = probe.bounds;
                // An enabled probe with a texture whose box holds the visors' centre already
                // serves them, so nothing is captured.
                if (!probeBounds.Contains(bounds.center)) continue;
                attempted = true;
                EnvironmentSource = "existing probe: " + probe.name;
                CaptureComplete = true;
                return;
            }
            if (RenderSettings.defaultReflectionMode == DefaultReflectionMode.Custom &&
                RenderSettings.customReflection != null)
            {
                attempted = true;
                EnvironmentSource = "scene custom reflection";
                CaptureComplete = true;
                return;
            }
            attempted = true; CaptureCount++;
            GameObject host = new GameObject("ShineFix menu reflection (once)");
            // Placed at the camera so the cubemap is rendered from the menu's point of view.
            host.transform.SetParent(transform, false); host.transform.position = camera.transform.position;
            capture = host.AddComponent<ReflectionProbe>();
            capture.mode = ReflectionProbeMode.Custom; capture.refreshMode = ReflectionProbeRefreshMode.ViaScripting;
            capture.timeSlicingMode = ReflectionProbeTimeSlicingMode.NoTimeSlicing; capture.resolution = 128;
            // center is relative to the probe's own position; size adds 4 units on each axis, so a
            // 1×1×1 bounds gives a 5×5×5 box.
            capture.hdr = false; capture.boxProjection = false; capture.center = bounds.center - host.transform.position;
            capture.size = bounds.size + Vector3.one * 4f;
            capture.nearClipPlane = Mathf.Max(0.01f, camera.nearClipPlane); capture.farClipPlane = camera.farClipPlane;
            capture.clearFlags = camera.clearFlags == CameraClearFlags.Skybox ? ReflectionProbeClearFlags.Skybox : ReflectionProbeClearFlags.SolidColor;
            capture.backgroundColor = camera.backgroundColor;
            int cullingMask = camera.cullingMask;
            List<Camera> passes = new List<Camera>();
            // Bit mask intersected with each stack camera's mask below; a camera with no bits in
            // common adds no render pass.
            int sceneMask = 294912;
            foreach (Camera item in Camera.allCameras)
            {
                // The stack is every enabled perspective screen camera within 1 unit of the chosen
                // camera and no deeper than it, the chosen camera itself included; their masks and
                // clip ranges are merged into the probe.
                if (!item.enabled || item.orthographic || item.targetTexture != null ||
                    item.depth > camera.depth ||
                    Vector3.Distance(item.transform.position, camera.transform.position) > 1f) continue;
                cullingMask |= item.cullingMask;
                capture.farClipPlane = Mathf.Max(capture.farClipPlane, item.farClipPlane);
                capture.nearClipPlane = Mathf.Min(capture.nearClipPlane, Mathf.Max(0.01f, item.nearClipPlane));
                if (item.clearFlags == CameraClearFlags.Skybox) capture.clearFlags = ReflectionProbeClearFlags.Skybox;
                Debug.Log("[ShineFix] Menu camera=" + item.name + " pos=" + item.transform.position.ToString("F3") +
                    " far=" + item.farClipPlane + " mask=" + item.cullingMask + " clear=" + item.clearFlags);
                // Insertion by depth, ascending, with equal depths kept in the order found, e.g.
                // depths 0 then -1 give [-1, 0], so deeper cameras render later over earlier
                // passes.
                int order = passes.Count;
                while (order > 0 && passes[order - 1].depth > item.depth) order--;
                passes.Insert(order, item);
            }
            capture.cullingMask = cullingMask;
            // The cube's dimension is set before Create; mips are built by hand only after all six
            // faces are filled.
            cube = new RenderTexture(128, 128, 24, RenderTextureFormat.ARGB32);
            cube.name = "ShineFix menu environment"; cube.dimension = TextureDimension.Cube;
            cube.useMipMap = true; cube.autoGenerateMips = false; cube.wrapMode = TextureWrapMode.Clamp;
            cube.Create(); EnvironmentSource = "one camera-stack capture at " + camera.name;
            GameObject renderHost = new GameObject("ShineFix menu cubemap camera (temporary)");
            // A disabled camera draws only through the explicit Render calls below.
            Camera source = renderHost.AddComponent<Camera>();
            source.enabled = false;
            // A single-sample 2D target of the same size and format as the cube, so each face can
            // be copied straight into it.
            RenderTexture renderTarget = new RenderTexture(128, 128, 24, RenderTextureFormat.ARGB32)
            {
                name = "ShineFix temporary menu cube face", useMipMap = false, antiAliasing = 1
            };
            renderTarget.Create();
            RenderTexture oldRenderTarget = RenderTexture.active;
            bool captureComplete = true;
            try
            {
                // +X,-X,+Y,-Y,+Z,-Z, matching Unity's RenderTexture cube faces.
                Vector3[] directions = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                // Each up vector must not be parallel to its direction, so the ±Y faces use back
                // and forward.
                Vector3[] ups = { Vector3.up, Vector3.up, Vector3.back, Vector3.forward, Vector3.up, Vector3.up };
                for (int face = 0; face < 6; face++)
                {
                    // Each face is cleared once, then every pass renders on top in depth order.
                    Graphics.SetRenderTarget(renderTarget); GL.Clear(true, true, Color.black);
                    foreach (Camera item in passes)
                    {
                        int pass = item.cullingMask & sceneMask;
                        if (pass == 0) continue;
                        // CopyFrom takes over the stack camera's settings, enabled among them, so
                        // the camera is disabled again and then given the cube-face settings.
                        source.CopyFrom(item); source.enabled = false;
                        source.targetTexture = renderTarget;
                        // Each pass renders from its own camera's position, looking along the face
                        // direction.
                        source.transform.SetPositionAndRotation(item.transform.position, Quaternion.LookRotation(directions[face], ups[face]));
                        source.cullingMask = pass;
                        // A square 90° view makes the six faces tile the cube exactly.
                        source.aspect = 1f; source.fieldOfView = 90f;
                        source.rect = new Rect(0f, 0f, 1f, 1f);
                        source.allowHDR = false; source.allowMSAA = false;
                        source.useOcclusionCulling = false;
                        // Resetting the matrices keeps any custom matrices copied from the stack
                        // camera from overriding the cube-face view.
                        source.ResetWorldToCameraMatrix();
                        source.ResetProjectionMatrix();
                        source.ResetCullingMatrix();
                        source.Render();
                        if (face == 0) Debug.Log("[ShineFix] Menu cube camera pass=" + item.name + " depth=" + item.depth + " clear=" + item.clearFlags + " mask=" + pass);
                    }
                    // Copies mip 0 of the face target into slice face of the cube.
                    Graphics.CopyTexture(renderTarget, 0, 0, cube, face, 0);
                }
                cube.GenerateMips();
                capture.customBakedTexture = cube;
                finished = true;
                CaptureComplete = captureComplete;
                if (!captureComplete) EnvironmentSource = "camera-stack capture failed";
            }
            finally
            {
                // Runs even if rendering throws: the active target is restored and the temporary
                // camera and target are destroyed, while capture and cube stay until Release.
                RenderTexture.active = oldRenderTarget; source.targetTexture = null;
                renderTarget.Release(); UnityEngine.Object.Destroy(renderTarget);
                UnityEngine.Object.Destroy(renderHost);
            }
            Debug.Log("[ShineFix] Menu visor camera-stack complete=" + CaptureComplete + " captures=" +
                CaptureCount + " passes=" + passes.Count);
        }
        private void Release()
        {
            foreach (Binding binding in bindings)
            {
                if (binding.renderer != null)
                {
                    // Restores only when the renderer still holds exactly the applied array; if
                    // something else has replaced it, its materials are left as they are.
                    Material[] current = binding.renderer.sharedMaterials;
                    bool unchanged = current.Length == binding.applied.Length;
                    for (int i = 0; unchanged && i < current.Length; i++) unchanged = current[i] == binding.applied[i];
                    if (unchanged) { binding.renderer.sharedMaterials = binding.original; binding.renderer.reflectionProbeUsage = binding.probes; }
                }
                // Created materials are destroyed whether or not the renderer was restored.
                foreach (Material material in binding.owned) if (material != null) Destroy(material);
            }
            bindings.Clear();
            if (capture != null) Destroy(capture.gameObject);
            if (cube != null) { cube.Release(); Destroy(cube); }
            // Clearing attempted lets a later menu visit set up the reflection again; the visor
            // catalogue is kept.
            capture = null; cube = null; attempted = finished = active = false;
            PatchedVisorCount = CaptureCount = 0; CaptureComplete = false; EnvironmentSource = "";
        }
        private void OnDestroy() => Release();
    }

    /// <summary>
    /// Holds the transforms in an internal model's "model" child that come from overlay-mask MODEL
    /// declarations; Contains reports whether a renderer lies on or under one of them.
    /// </summary>
    internal sealed class NativeOverlayExclusion
    {
        /// <summary>
        /// Cache of declarations by internal name, empty arrays included, until ClearCache is
        /// called.
        /// </summary>
        private static readonly Dictionary<string, Declaration[]> definitions =
            new Dictionary<string, Declaration[]>(StringComparer.Ordinal);
        internal static void ClearCache()
        {
            definitions.Clear();
        }

        private sealed class Declaration { internal string url, name, parent; }
        private readonly List<Transform> roots = new List<Transform>();

        internal NativeOverlayExclusion(InternalModel model)
        {
            if (model == null || string.IsNullOrEmpty(model.internalName)) return;
            Transform modelRoot = model.transform.Find("model");
            if (modelRoot == null) return;
            Declaration[] declarations = Declarations(model.internalName);
            if (declarations.Length == 0) return;
            Transform[] all = modelRoot.GetComponentsInChildren<Transform>(true);
            foreach (Declaration declaration in declarations)
            {
                // The declared parent path is resolved under modelRoot; if it is missing or not
                // found, modelRoot is the parent.
                Transform parent = modelRoot;
                if (!string.IsNullOrEmpty(declaration.parent))
                {
                    Transform explicitParent = modelRoot.Find(declaration.parent);
                    if (explicitParent != null) parent = explicitParent;
                }
                // Only direct children of that parent with exactly the declared name are
                // candidates.
                List<Transform> matches = new List<Transform>();
                foreach (Transform candidate in all)
                    if (candidate != modelRoot && candidate.parent == parent &&
                        candidate.name == declaration.name) matches.Add(candidate);
                // One match is taken as is; several are narrowed by comparing mesh counts with the
                // declared model prefab; none adds nothing.
                if (matches.Count == 1)
                {
                    if (!roots.Contains(matches[0])) roots.Add(matches[0]);
                }
                else if (matches.Count > 1 && GameDatabase.Instance != null)
                {
                    GameObject model3d = GameDatabase.Instance.GetModelPrefab(declaration.url);
                    Dictionary<Mesh, int> expected = model3d == null ? null : Meshes(model3d.transform);
                    if (expected == null || expected.Count == 0) continue;
                    foreach (Transform candidate in matches)
                        if (SameMeshes(expected, Meshes(candidate)) &&
                            !roots.Contains(candidate)) roots.Add(candidate);
                }
            }
        }
        internal bool Contains(Renderer source)
        {
            if (source == null) return false;
            foreach (Transform root in roots)
                if (root != null && (source.transform == root ||
                    source.transform.IsChildOf(root))) return true;
            return false;
        }
        /// <summary>
        /// Prefers the loaded internal part's config when it has MODEL nodes, otherwise searches
        /// the database's INTERNAL nodes by name.
        /// </summary>
        private static Declaration[] Declarations(string name)
        {
            Declaration[] declared;
            if (definitions.TryGetValue(name, out declared)) return declared;
            ConfigNode config = null;
            InternalModel loaded = PartLoader.GetInternalPart(name);
            if (loaded != null && loaded.internalConfig != null &&
                loaded.internalConfig.GetNodes("MODEL").Length > 0) config = loaded.internalConfig;
            if (config == null && GameDatabase.Instance != null)
                foreach (ConfigNode candidate in GameDatabase.Instance.GetConfigNodes("INTERNAL"))
                    if (candidate.GetValue("name") == name)
                    {
                        // Two INTERNAL nodes with the same name are ambiguous, so none is used and
                        // the cached result is empty.
                        if (config != null) { config = null; break; }
                        config = candidate;
                    }
            List<Declaration> result = new List<Declaration>();
            if (config != null)
                foreach (ConfigNode model in config.GetNodes("MODEL"))
                {
                    string url = model.GetValue("model");
                    // Only models under the overlay-mask folder are kept.
                    if (string.IsNullOrEmpty(url) ||
                        !url.StartsWith("Squad/Spaces/OverlayMasks/",
                            StringComparison.Ordinal)) continue;
                    string declaredName = model.GetValue("name");
                    result.Add(new Declaration
                    {
                        url = url,
                        name = string.IsNullOrEmpty(declaredName) ? url + "(Clone)" : declaredName,
                        parent = model.GetValue("parent")
                    });
                }
            Declaration[] declarations = result.ToArray();
            definitions.Add(name, declarations);
            return declarations;
        }
        /// <summary>
        /// Counts how often each shared mesh appears in the subtree, through mesh filters and
        /// skinned renderers, inactive ones included.
        /// </summary>
        private static Dictionary<Mesh, int> Meshes(Transform root)
        {
            Dictionary<Mesh, int> counts = new Dictionary<Mesh, int>();
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
                Add(counts, filter.sharedMesh);
            foreach (SkinnedMeshRenderer renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                Add(counts, renderer.sharedMesh);
            return counts;
        }
        private static void Add(Dictionary<Mesh, int> meshes, Mesh mesh)
        {
            if (mesh == null) return;
            int count;
            // A missing key leaves count at 0, so the first sighting stores 1; null meshes are
            // never counted.
            meshes.TryGetValue(mesh, out count);
            meshes[mesh] = count + 1;
        }
        /// <summary>
        /// Multiset equality: {A:2, B:1} and {A:1, B:2} differ even though they hold the same
        /// meshes.
        /// </summary>
        private static bool SameMeshes(Dictionary<Mesh, int> expected, Dictionary<Mesh, int> actual)
        {
            if (expected.Count != actual.Count) return false;
            int count;
            foreach (KeyValuePair<Mesh, int> pair in expected)
                if (!actual.TryGetValue(pair.Key, out count) || count != pair.Value) return false;
            return true;
        }
    }

    internal static class NativeVisualTransform
    {
        /// <summary>
        /// Splits an affine matrix into local position, rotation and scale; column 3 holds the
        /// translation.
        /// </summary>
        internal static void Local(Transform target, Matrix4x4 matrix)
        {
            Vector3 x = matrix.GetColumn(0), y = matrix.GetColumn(1), z = matrix.GetColumn(2);
            target.localPosition = matrix.GetColumn(3);
            // Without a reflection, Unity's own rotation and lossy scale decomposition is used.
            if (matrix.determinant >= 0f)
            {
                target.localRotation = matrix.rotation;
                target.localScale = matrix.lossyScale;
                return;
            }

            // A reflected matrix with a near-zero y or z axis cannot give a rotation, so the
            // target is collapsed to zero scale.
            if (y.sqrMagnitude < 1e-16f || z.sqrMagnitude < 1e-16f)
            {
                target.localRotation = Quaternion.identity;
                target.localScale = Vector3.zero;
                return;
            }

            // The rotation comes from the z and y axes, so the reflection ends up as a negative x
            // scale, e.g. a scale of (-1,1,1) gives identity rotation and scale (-1,1,1).
            Quaternion rotation = Quaternion.LookRotation(z, y);
            target.localRotation = rotation;
            target.localScale = new Vector3(Vector3.Dot(x, rotation * Vector3.right),
                Vector3.Dot(y, rotation * Vector3.up), Vector3.Dot(z, rotation * Vector3.forward));
        }

        internal static void World(Transform target, Matrix4x4 matrix)
        {
            // A world matrix is first brought into the parent's space; with no parent it is
            // already local.
            Matrix4x4 local = target.parent == null ? matrix :
                target.parent.worldToLocalMatrix * matrix;
            Local(target, local);
        }
    }
}
