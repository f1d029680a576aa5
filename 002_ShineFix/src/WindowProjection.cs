/*
 * Draws window aperture masks into a scaled RGFloat texture through a command buffer that runs on
 * the exterior camera before its opaque or GBuffer pass. It then publishes that texture, a
 * world-to-window-UV matrix and a far value as shader globals. EVA portrait cameras get a separate
 * buffer: BeforeCull swaps the portrait camera, buffer and texture into the shared fields, builds,
 * saves them back and restores the main state in a finally block, and AfterPortrait then
 * republishes the main camera's globals. Interior materials are shared, reference-counted copies
 * of source materials on the clip or transparent shader, refreshed at most once a frame when the
 * source changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShineFix {
	/// Renders window aperture depth for interior clipping and keeps clip-shader
	/// copies of cabin materials in step with their sources.
	internal sealed class WindowProjection : MonoBehaviour {
		/// <summary>
		/// One shared interior copy per source material. references counts MakeInterior calls not
		/// yet matched by ReleaseInterior, and refreshed holds the Time.frameCount of the last
		/// check, with -1 meaning never.
		/// </summary>
		private sealed class InteriorMaterial {
			internal Material source;
			internal Material visual;
			internal int references;
			internal int refreshed = -1;
			internal readonly MaterialChanges changes = new MaterialChanges(false);
		}

		/// <summary>
		/// WindowDepth-shader copy of one overlay material, keyed by that overlay in maskMaterials;
		/// changes decides when the overlay's properties must be copied again.
		/// </summary>
		private sealed class ApertureMaterial {
			internal Material material;
			internal readonly MaterialChanges changes = new MaterialChanges(true);
		}

		private Runtime owner;
		private Camera attached;
		private CameraEvent attachedEvent;
		private CommandBuffer commands;
		private RenderTexture depth;
		private readonly List<Part> parts = new List<Part>();
		private readonly Dictionary<Material, ApertureMaterial> maskMaterials = new Dictionary<Material, ApertureMaterial>();
		/// <summary>
		/// Scratch list reused on each build, so that destroyed keys can be removed after the loop
		/// over maskMaterials has finished.
		/// </summary>
		private readonly List<Material> expired = new List<Material>();
		private readonly Dictionary<Material, InteriorMaterial> interiorSources = new Dictionary<Material, InteriorMaterial>();
		/// <summary>
		/// Reverse index from copy to entry, so ReleaseInterior and RefreshInterior can find the
		/// entry from the copy alone.
		/// </summary>
		private readonly Dictionary<Material, InteriorMaterial> interiorCopies = new Dictionary<Material, InteriorMaterial>();
		/// <summary>
		/// Ids are handed out from 1 upward and are reset only by ResetProjection; OwnerId returns
		/// 0 for a null part.
		/// </summary>
		private readonly Dictionary<Part, int> ownerIds = new Dictionary<Part, int>();
		private int nextOwnerId = 1;
		private Camera portraitCamera;
		private CameraEvent portraitEvent;
		private CommandBuffer portraitCommands;
		private RenderTexture portraitDepth;
		private InteriorView portraitView;
		private Camera scopedPortraitCamera;
		/// <summary>
		/// Lookup matrix and far value from the last build for FlightCamera's main camera, put back
		/// as globals after a portrait render.
		/// </summary>
		private Matrix4x4 mainLookup;
		private float mainFar;
		/// <summary>
		/// BeforeCull and AfterPortrait increment these counters; portraitRoomsMax holds the
		/// largest visible part count any portrait has had.
		/// </summary>
		internal int portraitCaptures;
		internal int portraitRestores;
		internal int portraitRoomsMax;

		/// <summary>
		/// True only when the option is on, the runtime supplies all three shaders and the GPU
		/// supports RGFloat render textures.
		/// </summary>
		internal bool Available {
			get { return Runtime.Options != null && Runtime.Options.clipInteriorsToWindows && owner != null
					&& owner.ShaderNamed("ShineFix/WindowDepth") != null
					&& owner.ShaderNamed("ShineFix/InteriorClip") != null
					&& owner.ShaderNamed("ShineFix/InteriorTransparent") != null
					&& SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGFloat); }
		}
		internal Shader InteriorShader { get { return Available ? owner.ShaderNamed("ShineFix/InteriorClip") : null; } }
		/// <summary>
		/// With clipping off this is true at once. With clipping on, the depth texture must exist
		/// on the GPU and be attached to a camera.
		/// </summary>
		internal bool Ready { get {
			return Runtime.Options != null
				&& (!Runtime.Options.clipInteriorsToWindows
					|| (Available && depth != null && depth.IsCreated() && attached != null));
		} }

		private void Awake() {
			owner = GetComponent<Runtime>();
			// These callbacks fire for every camera, so both handlers filter by camera themselves;
			// OnDestroy unsubscribes them.
			Camera.onPreCull += BeforeCull;
			Camera.onPostRender += AfterPortrait;
		}

		internal float OwnerId(Part part) {
			if(part == null) return 0f;
			int id;
			// The next id is assigned on first sight. For example, three new parts get 1, 2 and 3,
			// and asking again for a part returns its stored id.
			if(!ownerIds.TryGetValue(part, out id)) ownerIds.Add(part, id = nextOwnerId++);
			return id;
		}
		/// <summary>
		/// Copies only the non-null parts. An empty result detaches the command buffer, so the
		/// camera stops drawing apertures.
		/// </summary>
		internal void SetParts(IList<Part> visible) {
			parts.Clear();
			foreach(Part part in visible) if(part != null) parts.Add(part);
			if(parts.Count == 0) Suspend();
		}
		internal void Suspend() {
			// Detaches the buffer without releasing it; commands and depth survive, so BuildView
			// can reattach them.
			if(attached != null && commands != null) attached.RemoveCommandBuffer(attachedEvent, commands);
			attached = null;
		}

		/// Before the exterior camera culls, build its aperture depth. Before an
		/// EVA portrait camera culls, build a separate buffer for the rooms that
		/// portrait sees, keeping the main camera's state intact.
		private void BeforeCull(Camera camera) {
			// The exterior camera builds straight into the main fields. Any other camera goes on
			// only if it is an EVA portrait camera and transparency is available.
			if(camera == InteriorView.ExteriorCamera()) { BuildView(camera); return; }
			if(!Runtime.IsTransparencyEnabled || !Available || !PortraitCompatibility.IsEvaCamera(camera)) return;
			portraitView = GetComponent<InteriorView>();
			if(portraitView == null || !portraitView.Exterior()) return;
			scopedPortraitCamera = camera;
			// Snapshot the main parts and buffer fields, because BuildView reads and writes the
			// shared fields.
			List<Part> main = new List<Part>(parts);
			Camera oldCamera = attached;
			CameraEvent oldEvent = attachedEvent;
			CommandBuffer oldCommands = commands;
			RenderTexture oldDepth = depth;
			try {
				List<Part> visible = portraitView.BeginPortraitView(camera);
				portraitView.portraitScope = true;
				portraitRoomsMax = Mathf.Max(portraitRoomsMax, visible.Count);
				parts.Clear();
				parts.AddRange(visible);
				// With no rooms visible the old portrait buffer is dropped. BuildView then returns
				// early on the empty part list, and the portrait fields end up null.
				if(visible.Count == 0) ReleasePortraitBuffer();
				// A different portrait camera gets a fresh buffer; never retain a
				// command buffer on a previous camera.
				if(portraitCamera != null && portraitCamera != camera) ReleasePortraitBuffer();
				// Swap in the portrait's own camera, event, buffer and texture, so that BuildView
				// reuses or reattaches those rather than the main ones.
				attached = portraitCamera;
				attachedEvent = portraitEvent;
				commands = portraitCommands;
				depth = portraitDepth;
				BuildView(camera);
				portraitCaptures++;
				// Save whatever BuildView created or replaced into the portrait fields before the
				// finally block restores the main state.
				portraitCamera = attached;
				portraitEvent = attachedEvent;
				portraitCommands = commands;
				portraitDepth = depth;
			} finally {
				// Restores the main state even if the portrait view throws, so the exterior camera
				// keeps its buffer and texture.
				attached = oldCamera;
				attachedEvent = oldEvent;
				commands = oldCommands;
				depth = oldDepth;
				parts.Clear();
				parts.AddRange(main);
			}
		}

		/// After the portrait camera renders, end the portrait view and restore
		/// the main camera's aperture depth and global lookup values.
		private void AfterPortrait(Camera camera) {
			// Acts only after the exact camera that BeforeCull scoped, and only while the view is
			// still in portrait scope.
			if(portraitView == null || camera != scopedPortraitCamera || !portraitView.portraitScope) return;
			portraitView.EndPortraitView();
			portraitRestores++;
			scopedPortraitCamera = null;
			// The portrait build overwrote the globals, so put back the main texture, matrix and
			// far value for later cameras. This is skipped when no main texture exists.
			if(depth != null) {
				Shader.SetGlobalTexture("_ShineFixWindowDepth", depth);
				Shader.SetGlobalMatrix("_ShineFixWorldToWindowUV", mainLookup);
				Shader.SetGlobalFloat("_ShineFixWindowFar", mainFar);
			}
		}

		/// <summary>
		/// Detaches, releases and destroys the portrait buffer and texture, leaving every portrait
		/// field except the event null.
		/// </summary>
		private void ReleasePortraitBuffer() {
			if(portraitCamera != null && portraitCommands != null)
				portraitCamera.RemoveCommandBuffer(portraitEvent, portraitCommands);
			if(portraitCommands != null) portraitCommands.Release();
			portraitCommands = null;
			portraitCamera = null;
			if(portraitDepth != null) { portraitDepth.Release(); Destroy(portraitDepth); }
			portraitDepth = null;
		}

		private void BuildView(Camera camera) {
			// If any condition fails, the method returns before commands.Clear, so a buffer that
			// is already attached keeps its previous contents.
			if(!Runtime.IsTransparencyEnabled || !Runtime.Options.exteriorInteriors || !Available || parts.Count == 0 || !InteriorView.ExteriorScene()) return;
			int scale = Runtime.Options.windowDepthScale;
			// Size is the camera's pixel size divided by windowDepthScale, with a minimum of 1.
			// For example, 1920x1080 at scale 2 gives 960x540.
			int width = Mathf.Max(1, camera.pixelWidth / scale),
				height = Mathf.Max(1, camera.pixelHeight / scale);
			if(depth == null || depth.width != width || depth.height != height) {
				if(depth != null) { depth.Release(); Destroy(depth); }
				depth = new RenderTexture(width, height, 24, RenderTextureFormat.RGFloat, RenderTextureReadWrite.Linear);
				depth.name = "ShineFix aperture depth and cabin owner";
				depth.filterMode = FilterMode.Point;
				depth.wrapMode = TextureWrapMode.Clamp;
				// If the GPU target cannot be created, the interiors are hidden, the buffer is
				// detached and a warning is logged.
				if(!depth.Create()) { Destroy(depth); depth = null; owner.SetVisibleInteriors(null); Suspend(); owner.Warn("Window depth target unavailable."); return; }
			}
			if(commands == null) commands = new CommandBuffer { name = "ShineFix window apertures" };
			// Inject before the first opaque pass of the camera's actual rendering path, so the
			// texture is filled before that pass draws.
			CameraEvent cameraEvent = camera.actualRenderingPath == RenderingPath.DeferredShading
				? CameraEvent.BeforeGBuffer : CameraEvent.BeforeForwardOpaque;
			// Reattach only when the camera or event changes; Suspend first removes the buffer
			// from the previous camera.
			if(attached != camera || attachedEvent != cameraEvent) {
				Suspend();
				attached = camera;
				attachedEvent = cameraEvent;
				attached.AddCommandBuffer(cameraEvent, commands);
			}
			commands.Clear();
			// Only a destroyed source material releases its aperture copy.
			expired.Clear();
			// Unity's overloaded equality makes a destroyed material key compare equal to null.
			foreach(KeyValuePair<Material, ApertureMaterial> entry in maskMaterials) if(entry.Key == null) expired.Add(entry.Key);
			foreach(Material material in expired) { Destroy(maskMaterials[material].material); maskMaterials.Remove(material); }
			Matrix4x4 gpu = GL.GetGPUProjectionMatrix(camera.projectionMatrix, true);
			Matrix4x4 uv = Matrix4x4.identity;
			// Maps clip space -1..1 to texture 0..1, with x' = 0.5x + 0.5 and y flipped on APIs
			// whose UV origin is at the top. For example, clip x of -1 becomes 0 and 1 becomes 1.
			uv.m00 = .5f; uv.m03 = .5f; uv.m11 = SystemInfo.graphicsUVStartsAtTop ? -.5f : .5f; uv.m13 = .5f;
			// Cleared texels hold farClipPlane plus 100 in the red channel, which is beyond the
			// camera's far plane. The same value is published as _ShineFixWindowFar.
			float far = camera.farClipPlane + 100f;
			commands.SetViewProjectionMatrices(camera.worldToCameraMatrix, camera.projectionMatrix);
			commands.SetRenderTarget(depth);
			commands.ClearRenderTarget(true, true, new Color(far, 0f, 0f, 0f), 1f);
			foreach(Runtime.Binding binding in owner.WindowBindings(parts)) {
				if(!binding.renderer.enabled || !binding.renderer.gameObject.activeInHierarchy) continue;
				// Set once per binding, so every aperture that binding draws carries its window
				// part's id.
				commands.SetGlobalFloat("_ShineFixWindowOwner", OwnerId(binding.windowPart));
				for(int i = 0; i < binding.overlayMaterials.Length; i++) {
					Material overlay = binding.overlayMaterials[i];
					if(overlay == null) continue;
					Texture mask = overlay.GetTexture("_GlassMask");
					// Skips overlays with no real glass mask unless they treat the whole glass, or
					// its alpha, as the mask.
					if((mask == null || mask == Texture2D.blackTexture) && overlay.GetFloat("_WholeGlass") < .5f && overlay.GetFloat("_MaskFromAlpha") < .5f) continue;
					ApertureMaterial apertureMaterial;
					if(!maskMaterials.TryGetValue(overlay, out apertureMaterial)) {
						apertureMaterial = new ApertureMaterial { material = new Material(owner.ShaderNamed("ShineFix/WindowDepth")) };
						maskMaterials.Add(overlay, apertureMaterial);
					}
					// Properties are copied again only when the overlay has changed.
					if(apertureMaterial.changes.Changed(overlay)) apertureMaterial.material.CopyPropertiesFromMaterial(overlay);
					binding.DrawWindowAperture(commands, apertureMaterial.material, i, 0);
				}
			}
			// Return to the camera target and matrices, so the camera's own passes draw as before.
			commands.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
			commands.SetViewProjectionMatrices(camera.worldToCameraMatrix, camera.projectionMatrix);
			commands.SetGlobalTexture("_ShineFixWindowDepth", depth);
			// The composed matrix takes a world position to this texture's UV.
			commands.SetGlobalMatrix("_ShineFixWorldToWindowUV", uv * gpu * camera.worldToCameraMatrix);
			commands.SetGlobalFloat("_ShineFixWindowFar", far);
			// Only the flight main camera's values are remembered, for AfterPortrait to restore.
			if(FlightCamera.fetch != null && camera == FlightCamera.fetch.mainCamera) { mainLookup = uv * gpu * camera.worldToCameraMatrix; mainFar = far; }
		}

		/// <summary>
		/// Each source has one shared copy, and every call adds a reference and refreshes it, so
		/// each call must be paired with ReleaseInterior.
		/// </summary>
		internal Material MakeInterior(Material source) {
			InteriorMaterial shared;
			if(!interiorSources.TryGetValue(source, out shared)) {
				shared = new InteriorMaterial { source = source,
					visual = new Material(ShaderFor(source)) };
				interiorSources.Add(source, shared); interiorCopies.Add(shared.visual, shared);
			}
			shared.references++;
			RefreshInterior(source, shared.visual);
			return shared.visual;
		}
		internal void ReleaseInterior(Material material) {
			if(material == null) return;
			InteriorMaterial shared;
			if(!interiorCopies.TryGetValue(material, out shared)) return;
			// The copy is destroyed only when its last reference is released. For example, two
			// MakeInterior calls need two releases.
			if(--shared.references > 0) return;
			interiorCopies.Remove(material); interiorSources.Remove(shared.source);
			Destroy(material);
		}
		/// Opaque and cutout materials use the clip shader; blended materials
		/// need the separate transparent variant.
		private Shader ShaderFor(Material source) {
			// Cutout wins over blended: a TransparentCutout tag, Cutoff in the name or alpha test
			// keeps the clip shader, even at render queue 3000 or above.
			string name = source.shader.name, renderType = source.GetTag("RenderType", false);
			bool cutout = renderType == "TransparentCutout" || name.IndexOf("Cutoff", StringComparison.OrdinalIgnoreCase) >= 0
				|| source.IsKeywordEnabled("_ALPHATEST_ON");
			bool blended = !cutout && (renderType == "Transparent"
				|| name.IndexOf("Translucent", StringComparison.OrdinalIgnoreCase) >= 0
				|| name.IndexOf("(Transparent)", StringComparison.OrdinalIgnoreCase) >= 0
				|| source.renderQueue >= 3000);
			return blended ? owner.ShaderNamed("ShineFix/InteriorTransparent") : InteriorShader;
		}
		internal void RefreshInterior(Material source, Material destination) {
			InteriorMaterial shared;
			if(interiorCopies.TryGetValue(destination, out shared)) {
				// Shared copies refresh at most once per frame, and only when the source changed.
				// Destinations not in the index always refresh.
				if(shared.refreshed == Time.frameCount) return;
				shared.refreshed = Time.frameCount;
				if(!shared.changes.Changed(source)) return;
			}
			// Copy the source's properties on every change, then fill in the
			// properties and switches the interior shader expects.
			Shader shader = ShaderFor(source);
			if(destination.shader != shader) destination.shader = shader;
			// The copy takes every source property, and the following lines supply defaults the
			// interior shader reads when the source lacks them.
			destination.CopyPropertiesFromMaterial(source);
			destination.name = source.name + " [ShineFix IVA]";
			if(!source.HasProperty("_Opacity")) destination.SetFloat("_Opacity", 1.0f);
			if(!source.HasProperty("_BurnColor")) destination.SetColor("_BurnColor", Color.white);
			if(!source.HasProperty("_Color")) destination.SetColor("_Color", Color.white);
			if(!source.HasProperty("_RimColor")) destination.SetColor("_RimColor", Color.clear);
			if(!source.HasProperty("_TemperatureColor")) destination.SetColor("_TemperatureColor", Color.clear);
			// A white main texture is used when the source has none.
			if(Profile.MainTexture(source) == null) destination.SetTexture("_MainTex", Texture2D.whiteTexture);
			string name = source.shader.name;
			// Standard in the shader name marks a PBR source. The switches below are stored as
			// floats of 0 or 1.
			bool pbr = name.IndexOf("Standard", StringComparison.OrdinalIgnoreCase) >= 0;
			Set(destination, "_UseNormalMap", TextureProperty(source, "_BumpMap") != null);
			// An explicit _LegacyNormalMap property decides first; otherwise, KSP/ or Deferred/
			// shader names turn legacy normals on.
			Set(destination, "_LegacyNormalMap", source.HasProperty("_LegacyNormalMap") ? source.GetFloat("_LegacyNormalMap") > .5f : name.StartsWith("KSP/", StringComparison.Ordinal) || name.StartsWith("Deferred/", StringComparison.Ordinal));
			Set(destination, "_UseEmissive", TextureProperty(source, "_Emissive") != null);
			Set(destination, "_UseLightMap", TextureProperty(source, "_LightMap") != null);
			Set(destination, "_SourceDiffuse", !source.HasProperty("_Shininess") && !pbr);
			Set(destination, "_SourceUnlit", name.IndexOf("Unlit", StringComparison.OrdinalIgnoreCase) >= 0);
			Set(destination, "_UseVertexColor", name.StartsWith("KSP/", StringComparison.Ordinal));
			Set(destination, "_UsePBRSpecGloss", pbr && source.IsKeywordEnabled("_SPECGLOSSMAP"));
			Set(destination, "_UsePBRSpecular", pbr && name.IndexOf("Specular", StringComparison.OrdinalIgnoreCase) >= 0);
			// Any Standard source without Specular in its name is treated as metallic.
			Set(destination, "_UsePBRMetallic", pbr && name.IndexOf("Specular", StringComparison.OrdinalIgnoreCase) < 0);
			Set(destination, "_UseMetallicMap", pbr && source.IsKeywordEnabled("_METALLICGLOSSMAP"));
			Set(destination, "_UseEmissionMap", pbr && source.IsKeywordEnabled("_EMISSION"));
			bool cutout = name.IndexOf("Cutoff", StringComparison.OrdinalIgnoreCase) >= 0
				|| source.GetTag("RenderType", false) == "TransparentCutout"
				|| source.IsKeywordEnabled("_ALPHATEST_ON");
			// Cutout sources pass their own cutoff, or 0.01 when they have no _Cutoff; all other
			// sources pass 0.
			destination.SetFloat("_SourceCutoff", cutout
				? (source.HasProperty("_Cutoff") ? source.GetFloat("_Cutoff") : .01f) : 0f);
		}
		private static Texture TextureProperty(Material material, string property) {
			return material.HasProperty(property) ? material.GetTexture(property) : null;
		}
		private static void Set(Material material, string key, bool value) {
			material.SetFloat(key, value ? 1f : 0f);
		}

		/// <summary>
		/// Ends any portrait view and releases the portrait buffer, the main buffer, the texture
		/// and every aperture and interior copy, and owner ids restart at 1.
		/// </summary>
		internal void ResetProjection() {
			if(portraitView != null) portraitView.EndPortraitView();
			ReleasePortraitBuffer();
			Suspend();
			parts.Clear(); ownerIds.Clear(); nextOwnerId = 1;
			if(commands != null) { commands.Release(); commands = null; }
			if(depth != null) { depth.Release(); Destroy(depth); depth = null; }
			foreach(ApertureMaterial material in maskMaterials.Values) if(material.material != null) Destroy(material.material);
			maskMaterials.Clear();
			foreach(InteriorMaterial view in interiorCopies.Values) if(view.visual != null) Destroy(view.visual);
			interiorSources.Clear(); interiorCopies.Clear();
		}
		private void OnDestroy() {
			// Unsubscribe before releasing, so no camera callback can reach released buffers.
			Camera.onPreCull -= BeforeCull;
			Camera.onPostRender -= AfterPortrait;
			ResetProjection();
		}
	}
}
