/*
 * Decides which windows' interiors are worth shading by drawing each candidate window's glass into
 * a quarter-resolution render target and reading the pixels back from the GPU. Prepare runs first
 * each frame: it records the tracked camera and gathers the windows in the frustum. The pre-cull
 * hook then builds the command buffer and attaches it to that camera, and the post-render hook
 * requests an asynchronous readback whose callback records which owner ids appeared. Visible
 * combines the frustum sets with the latest completed readback. The generation and viewRevision
 * tokens discard callbacks that arrive after a reset or a large camera jump.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ShineFix
{
    // Draws the apertures of candidate windows into a low-resolution target, each tagged with a small owner id,
    // reads it back asynchronously and lets interior shading follow those answers with a short miss tolerance.
    internal sealed class WindowVisibility : MonoBehaviour
    {
        private sealed class Aperture
        {
            internal Material material;
            /// <summary>
            /// Tracks the glazing material's state so that its properties are copied into the query
            /// material only after they change.
            /// </summary>
            internal readonly MaterialChanges changes = new MaterialChanges(true);
        }

        /// <summary>
        /// Keyed by the window's own glazing material; entries whose key has been destroyed are
        /// pruned before each query is built.
        /// </summary>
        private readonly Dictionary<Material, Aperture> materials = new Dictionary<Material, Aperture>();
        private readonly List<Material> expired = new List<Material>();

        private readonly HashSet<Part> inFrame = new HashSet<Part>();
        private readonly HashSet<Part> geometryInFrame = new HashSet<Part>();
        private readonly Dictionary<Part, float> glassDistances = new Dictionary<Part, float>();
        private readonly List<Runtime.Binding> candidates = new List<Runtime.Binding>();

        /// <summary>
        /// Ids start at 1 and only grow until ResetVisibility, so a part keeps the same id across
        /// queries.
        /// </summary>
        private readonly Dictionary<Part, int> ids = new Dictionary<Part, int>();
        private readonly HashSet<int> seen = new HashSet<int>();
        private readonly Dictionary<int, float> lastSeen = new Dictionary<int, float>();
        /// <summary>
        /// Consecutive readbacks without the id, from 0 to 2; Visible hides a part at 2, or at 1 if
        /// it was never seen.
        /// </summary>
        private readonly Dictionary<int, int> misses = new Dictionary<int, int>();
        /// <summary>
        /// Swapped with completedParts when a readback lands, so the set just answered is kept and
        /// the old one is reused for the next query.
        /// </summary>
        private HashSet<Part> queried = new HashSet<Part>();
        private HashSet<Part> completedParts = new HashSet<Part>();

        private Runtime owner;
        private Camera camera, attached;
        private CommandBuffer commands;
        private RenderTexture target;
        private bool pending, valid, scheduled, useCompletedQuery, hasPreviousPose;
        private int generation, viewRevision;
        private float requested = float.NegativeInfinity, received, lastCameraMotion;
        private ViewPose requestedPose, previousPose;

        // True once the camera pose has held still for 0.2 seconds.
        internal bool CameraSettled => Time.realtimeSinceStartup - lastCameraMotion >= 0.2f;

        // Counts from the last completed readback.
        internal int testedParts, visibleParts;

        private void Awake()
        {
            owner = GetComponent<Runtime>();
            // Both hooks fire for every camera, so each handler first checks that the camera is
            // the one it tracks.
            Camera.onPreCull += BeforeCull;
            Camera.onPostRender += AfterRender;
        }

        // Collects the windows inside the frustum and, of those, the ones close enough or still fading to be queried.
        internal void Prepare(Camera view, Plane[] planes)
        {
            camera = view;
            var current = new ViewPose(view);
            // Small moves of 0.12 units or 0.2 degrees restart the CameraSettled timer; projection
            // changes are ignored here.
            if (!hasPreviousPose || !current.NearTransform(previousPose, .12f, .2f)) lastCameraMotion = Time.realtimeSinceStartup;
            // A jump beyond 8 units, 20 degrees or a projection change voids the current answer
            // and makes any in-flight readback be ignored.
            if (hasPreviousPose && !current.Near(previousPose, 8, 20)) { viewRevision++; valid = false; }
            previousPose = current; hasPreviousPose = true;
            // An answer older than 0.25 seconds is not used, so Visible falls back to treating
            // every in-frame window as visible.
            useCompletedQuery = valid && Time.realtimeSinceStartup - received < .25f;
            inFrame.Clear(); geometryInFrame.Clear(); glassDistances.Clear(); candidates.Clear();
            float squaredRange = Runtime.Options.InteriorFadeEnd + Runtime.Options.interiorRangeHysteresis;
            foreach (var binding in owner.AllWindowBindings)
                if (binding.windowPart && binding.overlay && binding.renderer && binding.renderer.enabled && binding.renderer.gameObject.activeInHierarchy
                    && GeometryUtility.TestPlanesAABB(planes, binding.splitWindowMesh ? binding.overlay.bounds : binding.renderer.bounds))
                {
                    inFrame.Add(binding.windowPart);
                    float distance = binding.WindowDistanceSquared(view.transform.position);
                    // Keeps the smallest glass distance per part, since one part can own several
                    // bindings.
                    if (binding.fadeFromGlass && (!glassDistances.TryGetValue(binding.windowPart, out float nearest) || distance < nearest)) glassDistances[binding.windowPart] = distance;
                    // Split meshes skip the GPU query and are counted as visible whenever they are
                    // in frame.
                    if (binding.splitWindowMesh) geometryInFrame.Add(binding.windowPart);
                    else if (distance <= squaredRange * squaredRange || binding.windowFade < 1) candidates.Add(binding);
                }
        }

        // Nearest glass distance of the part, or the distance to its origin when no glass was ranked this frame.
        internal float DistanceSquared(Part part, Vector3 position)
            => glassDistances.TryGetValue(part, out float nearest) ? nearest : (part.transform.position - position).sqrMagnitude;

        private static Transform VesselBasis()
            => HighLogic.LoadedSceneIsFlight && FlightGlobals.ActiveVessel != null ? FlightGlobals.ActiveVessel.transform : null;

        /// <summary>
        /// Example: an id seen in one readback and then missed once still counts as visible; a
        /// second miss raises misses to 2 and hides it.
        /// </summary>
        internal bool Visible(Part part)
            => inFrame.Contains(part)
                // Split window meshes are always kept; otherwise a stale, missing or incomplete query keeps the part visible.
                && (geometryInFrame.Contains(part)
                    || !useCompletedQuery || !completedParts.Contains(part) || !ids.TryGetValue(part, out int id) || seen.Contains(id)
                    || (lastSeen.ContainsKey(id) && misses.TryGetValue(id, out int count) && count < 2));

        // Queues the aperture query on the tracked camera after its opaque geometry, tagging each window part with its id.
        private void BeforeCull(Camera view)
        {
            if (view != camera || !Runtime.IsEnabled || !Runtime.Options.exteriorInteriors || !InteriorView.ExteriorScene())
            {
                if (view == camera) Detach();
                return;
            }
            if (!SystemInfo.supportsAsyncGPUReadback || !SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGFloat)) return;
            // While the view stays within 0.04 units and 0.75 degrees of the last query pose,
            // queries are spaced 0.1 seconds apart; otherwise about every 0.033 seconds.
            float interval = new ViewPose(view).Near(requestedPose, .04f, .75f) ? .1f : .033f;
            // Detaching here stops last frame's buffer from drawing again on a frame that will not
            // be read back.
            if (pending || Time.realtimeSinceStartup - requested < interval) { Detach(); return; }
            if (candidates.Count == 0)
            {
                // Nothing to test: drop the previous result.
                Detach(); valid = false; testedParts = visibleParts = 0; return;
            }

            var shader = owner.ShaderNamed("ShineFix/WindowDepth");
            if (!shader || shader.passCount < 2) return;

            // The flag is OR'ed in and stays set on this camera after the query.
            view.depthTextureMode |= DepthTextureMode.Depth;
            // Example: a 1920x1080 view gives a 480x270 target; Max keeps each side at least 1 for
            // very small views.
            int width = Mathf.Max(1, view.pixelWidth / 4), height = Mathf.Max(1, view.pixelHeight / 4);
            if (target == null || target.width != width || target.height != height)
            {
                if (target) { target.Release(); Destroy(target); }
                target = new RenderTexture(width, height, 24, RenderTextureFormat.RGFloat, RenderTextureReadWrite.Linear)
                { name = "ShineFix visible apertures", filterMode = FilterMode.Point };
                // When creation fails, no query is made this frame and a new target is tried next
                // frame.
                if (!target.Create()) { Destroy(target); target = null; return; }
            }
            if (commands == null) commands = new CommandBuffer { name = "ShineFix interior visibility" };
            commands.Clear();
            // Command buffers do not inherit the camera's matrices, so set them explicitly.
            commands.SetViewProjectionMatrices(view.worldToCameraMatrix, view.projectionMatrix);
            commands.SetRenderTarget(target);
            commands.ClearRenderTarget(true, true, Color.clear, 1);

            // Clearing queried is reached only when no readback is pending, so the set a callback
            // will consume is never emptied under it.
            queried.Clear(); expired.Clear();
            // Dead keys are collected first because the dictionary cannot be modified while it is
            // enumerated.
            foreach (var pair in materials) if (!pair.Key) expired.Add(pair.Key);
            foreach (var material in expired) { Destroy(materials[material].material); materials.Remove(material); }

            // Id 0 is the cleared background; each window part gets a small integer id that the readback looks for.
            foreach (var binding in candidates)
            {
                if (!binding.windowPart || !binding.overlay || !binding.renderer || !binding.renderer.enabled || !binding.renderer.gameObject.activeInHierarchy) continue;
                if (!ids.TryGetValue(binding.windowPart, out int owner)) { owner = ids.Count + 1; ids.Add(binding.windowPart, owner); }
                queried.Add(binding.windowPart);
                commands.SetGlobalFloat("_ShineFixWindowOwner", owner);
                for (int i = 0; i < binding.overlayMaterials.Length; i++)
                {
                    var glazing = binding.overlayMaterials[i];
                    if (!glazing) continue;
                    var mask = glazing.GetTexture("_GlassMask");
                    // Glazing with no glass mask is skipped unless it is flagged as whole glass or
                    // masked from alpha.
                    if ((!mask || mask == Texture2D.blackTexture) && glazing.GetFloat("_WholeGlass") < .5f && glazing.GetFloat("_MaskFromAlpha") < .5f) continue;
                    if (!materials.TryGetValue(glazing, out var aperture)) { aperture = new Aperture { material = new Material(shader) }; materials.Add(glazing, aperture); }
                    // Refresh the query material only when the glazing material has changed.
                    if (aperture.changes.Changed(glazing)) aperture.material.CopyPropertiesFromMaterial(glazing);
                    binding.DrawWindowAperture(commands, aperture.material, i, 1);
                }
            }

            // The camera's own target is restored so later camera rendering is not sent to the
            // query texture.
            commands.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            // Detaching first removes any buffer still attached to another camera, so the buffer
            // is never on two cameras at once.
            Detach(); view.AddCommandBuffer(CameraEvent.AfterForwardOpaque, commands); attached = view; scheduled = true;
        }

        private void AfterRender(Camera view)
        {
            if (view != attached || !scheduled || !target) return;
            scheduled = false;
            var submitted = new ViewPose(view);
            requestedPose = submitted;
            // These tokens are captured now and compared again in the callback.
            int token = generation, revision = viewRevision;
            pending = true; requested = Time.realtimeSinceStartup;
            AsyncGPUReadback.Request(target, 0, request =>
            {
                // The callback can arrive after the component is destroyed or after
                // ResetVisibility has bumped the generation.
                if (!this || token != generation) return;
                pending = false;
                // pending is cleared before this check so a stale revision does not block the next
                // query.
                if (revision != viewRevision) return;
                if (request.hasError) { valid = false; return; }
                seen.Clear();
                var pixels = request.GetData<Vector2>();
                // Green values above 0.5 are rounded to owner ids, which keeps the cleared
                // background (0) out of the set.
                for (int i = 0; i < pixels.Length; i++) if (pixels[i].y > .5f) seen.Add(Mathf.RoundToInt(pixels[i].y));
                received = Time.realtimeSinceStartup;
                // Count consecutive misses per queried part, capped at two.
                foreach (var part in queried)
                    if (ids.TryGetValue(part, out int id))
                    {
                        misses.TryGetValue(id, out int count);
                        misses[id] = seen.Contains(id) ? 0 : Mathf.Min(count + 1, 2);
                    }
                foreach (int id in seen) lastSeen[id] = received;
                testedParts = queried.Count; visibleParts = seen.Count;
                // completedParts now holds exactly the parts this readback answered.
                var previous = completedParts;
                completedParts = queried;
                queried = previous;
                valid = true;
            });
        }

        private void Detach()
        {
            // Removing the buffer only if it is attached keeps Detach safe to call repeatedly.
            if (attached && commands != null) attached.RemoveCommandBuffer(CameraEvent.AfterForwardOpaque, commands);
            attached = null;
        }

        // Drops all query state and releases the GPU resources.
        internal void ResetVisibility()
        {
            // Raising the generation makes any readback still in flight return without touching
            // the cleared state.
            generation++;
            pending = valid = scheduled = useCompletedQuery = hasPreviousPose = false;
            requested = float.NegativeInfinity; received = 0;
            requestedPose = previousPose = default;
            Detach(); camera = null;
            seen.Clear(); lastSeen.Clear(); misses.Clear();
            queried.Clear(); completedParts.Clear(); ids.Clear();
            inFrame.Clear(); geometryInFrame.Clear(); candidates.Clear();
            if (commands != null) { commands.Release(); commands = null; }
            if (target) { target.Release(); Destroy(target); target = null; }
            // Only the query materials are destroyed; the glazing materials used as keys belong to
            // the windows.
            foreach (var entry in materials) if (entry.Value.material) Destroy(entry.Value.material);
            materials.Clear(); expired.Clear();
        }

        private void OnDestroy()
        {
            Camera.onPreCull -= BeforeCull;
            Camera.onPostRender -= AfterRender;
            // Unsubscribing first keeps the hooks from running on a destroyed component.
            ResetVisibility();
        }

        private struct ViewPose
        {
            private readonly Transform basis;
            private readonly Vector3 position;
            private readonly Quaternion rotation;
            private readonly Matrix4x4 projection;
            internal ViewPose(Camera view)
            {
                // In flight, the pose is stored relative to the active vessel, so a camera riding
                // along with the vessel counts as still.
                basis = VesselBasis();
                position = basis ? basis.InverseTransformPoint(view.transform.position) : view.transform.position;
                rotation = basis ? Quaternion.Inverse(basis.rotation) * view.transform.rotation : view.transform.rotation;
                projection = view.nonJitteredProjectionMatrix;
            }
            internal bool Near(ViewPose other, float distance, float degrees)
                => projection == other.projection && NearTransform(other, distance, degrees);
            internal bool NearTransform(ViewPose other, float distance, float degrees)
                => basis == other.basis
                    && (position - other.position).sqrMagnitude < distance * distance
                    && Quaternion.Angle(rotation, other.rotation) < degrees;
        }
    }
}
