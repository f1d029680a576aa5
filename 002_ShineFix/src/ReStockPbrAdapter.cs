/*
 * Replaces native ReStockPBR window materials with ShineFix shaders, but only for apertures listed
 * in SHINEFIX_RESTOCKPBR_WINDOW config nodes that pass strict checks. The constructor validates
 * each node and stores a glass profile with its expected mesh fingerprint. Find matches a part,
 * renderer and material to an aperture, then requires a verified shader bundle, a matching mesh
 * hash and a loaded mask texture before returning the profile. Configure then sets up the hull and
 * glass materials from the native one. ReStockPbrContract holds the validation rules and the
 * native shader name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

namespace ShineFix {
	sealed class ReStockPbrAdapter:IDisposable {
		readonly Action<string> warn;
		AssetBundle bundle;
		internal Shader Hull {get;private set;}
		internal Shader Glass {get;private set;}
		readonly List<Aperture> apertures=new List<Aperture>();

		/// <summary>
		/// Nodes missing a valid hash, an allowed mask path or an exact part, renderer, material or
		/// texture selector are skipped with a warning.
		/// </summary>
		ReStockPbrAdapter(Action<string> warning) {
			warn=warning;
			foreach(ConfigNode node in GameDatabase.Instance.GetConfigNodes("SHINEFIX_RESTOCKPBR_WINDOW")) {
				string hash=node.GetValue("meshSha256")??"";
				string mask=node.GetValue("glassMask")??"";
				if(!ReStockPbrContract.ValidHash(hash) || !ReStockPbrContract.ValidMaskPath(mask) ||
						!ReStockPbrContract.ExactSelector(node.GetValue("part")) ||
						!ReStockPbrContract.ExactSelector(node.GetValue("renderer")) ||
						!ReStockPbrContract.ExactSelector(node.GetValue("material")) ||
						!ReStockPbrContract.ExactSelector(node.GetValue("texture"))) {
					warn("ReStockPBR aperture rejected: explicit scope, mesh hash and own mask required.");
					continue;
				}
				// The copy forces glass with a mask file, since wholeGlass and maskFromAlpha are
				// set false whatever the node said.
				ConfigNode copy=node.CreateCopy();
				copy.SetValue("kind","glass",true);
				copy.SetValue("wholeGlass","false",true);
				copy.SetValue("maskFromAlpha","false",true);
				apertures.Add(new Aperture{profile=new Profile(copy),meshHash=hash});
			}
		}

		internal static ReStockPbrAdapter Create(Action<string> warn) {
			if(!Settings.Needs("ReStockPBR"))return null;
			return new ReStockPbrAdapter(warn);
		}

		internal static bool Native(Material material) {
			return material!=null && material.shader!=null &&
				ReStockPbrContract.Handles(true,material.shader.name);
		}

		/// <summary>
		/// The first aperture whose profile matches decides the result; a failed check there
		/// returns null without trying later apertures.
		/// </summary>
		internal Profile Find(string part,Renderer renderer,Material material) {
			foreach(Aperture aperture in apertures) {
				if(!aperture.profile.Matches(part,renderer,material))continue;
				if(!EnsureBundle()) {
					warn("ReStockPBR: shader bundle lacks PBR adapter; keeping native material.");
					return null;
				}
				var filter=renderer.GetComponent<MeshFilter>();
				var skinned=renderer as SkinnedMeshRenderer;
				Mesh mesh=filter!=null?filter.sharedMesh:skinned==null?null:skinned.sharedMesh;
				// Non-readable or missing meshes give a null hash, which never equals a stored
				// hash and so is treated as changed.
				string hash=mesh!=null && mesh.isReadable?MeshHash(mesh):null;
				if(!string.Equals(hash,aperture.meshHash,StringComparison.OrdinalIgnoreCase) ||
						GameDatabase.Instance.GetTexture(aperture.profile.glassMask,false)==null) {
					warn("ReStockPBR aperture unavailable or mesh changed: "+aperture.profile.name+
						", mesh "+(mesh==null?"missing":mesh.name)+", fingerprint "+(hash??"unreadable"));
					return null;
				}
				return aperture.profile;
			}
			// Underscores become dots before matching the part selector, so a part name like a_b
			// is tested as a.b.
			string partName=part.Replace('_','.');
			string rendererName=Profile.Clean(renderer.name);
			// Warns only when some aperture matches this part and renderer but none matched the
			// material, so unrelated renderers stay silent.
			if(apertures.Exists(aperture=>aperture.profile.part.IsMatch(partName) &&
					aperture.profile.renderer.IsMatch(rendererName)))
				warn("ReStockPBR: no verified aperture for "+part+"/"+Profile.Clean(material.name)+
					"; preserving native PBR material.");
			return null;
		}

		static bool Supports(Shader shader) {
			if(shader==null)return false;
			for(int index=0;index<shader.GetPropertyCount();index++)
				if(shader.GetPropertyName(index)=="_ShineFixPbr")return true;
			return false;
		}

		/// <summary>
		/// Once loaded the bundle is reused; after any failure Dispose clears it, so the next call
		/// redoes every check.
		/// </summary>
		bool EnsureBundle() {
			if(bundle!=null)return Supports(Hull) && Supports(Glass);
			string path=Path.Combine(KSPUtil.ApplicationRootPath,
				"GameData/000_ShineFixDynamic/003_ReStockPBR/Shaders/shinefixrestockpbr");
			// Both the bundle and its .receipt config file must sit at the fixed GameData path.
			if(!File.Exists(path) || !File.Exists(path+".receipt"))return false;
			try {
				ConfigNode receipt=ConfigNode.Load(path+".receipt");
				// The receipt must record passed GPU tests for Direct3D11, and the running device
				// must also be Direct3D11.
				if(receipt==null || receipt.GetValue("gpuTests")!="PASS" ||
						receipt.GetValue("graphicsAPI")!="Direct3D11" ||
						SystemInfo.graphicsDeviceType!=UnityEngine.Rendering.GraphicsDeviceType.Direct3D11)
					return false;
				using(var sha=SHA256.Create())
				using(var stream=File.OpenRead(path)) {
					// SHA-256 of the bundle file as uppercase hex; the receipt value is compared
					// ignoring case.
					string hash=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");
					if(!string.Equals(hash,receipt.GetValue("sha256"),StringComparison.OrdinalIgnoreCase))
						return false;
				}
				bundle=AssetBundle.LoadFromFile(path);
				if(bundle==null)return false;
				Shader[] shaders=bundle.LoadAllAssets<Shader>();
				foreach(Shader shader in shaders) {
					if(shader.name=="ShineFix/ReStockPbrHull")Hull=shader;
					if(shader.name=="ShineFix/ReStockPbrGlass")Glass=shader;
				}
				// The bundle must hold exactly two shaders, and both named shaders must declare
				// _ShineFixPbr.
				if(shaders.Length==2 && Supports(Hull) && Supports(Glass))return true;
				Dispose();
			} catch(Exception e) {
				warn("ReStockPBR shader load failed: "+e.Message);
				Dispose();
			}
			return false;
		}

		/// <summary>
		/// Unload(false) keeps any materials already created from the bundle's shaders alive.
		/// </summary>
		public void Dispose() {
			Hull=Glass=null;
			if(bundle!=null)bundle.Unload(false);
			bundle=null;
		}

		/// <summary>
		/// Fingerprints geometry by writing vertex count and xyz, UV count and xy, then per submesh
		/// the topology, index count and indices, and hashing that to lowercase hex SHA-256.
		/// </summary>
		internal static string MeshHash(Mesh mesh) {
			using(var stream=new MemoryStream())
			using(var writer=new BinaryWriter(stream)) {
				Vector3[] vertices=mesh.vertices;
				Vector2[] uv=mesh.uv;
				writer.Write(vertices.Length);
				foreach(Vector3 vertex in vertices) {
					writer.Write(vertex.x);
					writer.Write(vertex.y);
					writer.Write(vertex.z);
				}
				writer.Write(uv.Length);
				foreach(Vector2 coordinate in uv) {
					writer.Write(coordinate.x);
					writer.Write(coordinate.y);
				}
				writer.Write(mesh.subMeshCount);
				for(int subMesh=0;subMesh<mesh.subMeshCount;subMesh++) {
					writer.Write((int)mesh.GetTopology(subMesh));
					int[] indices=mesh.GetIndices(subMesh);
					writer.Write(indices.Length);
					foreach(int index in indices)writer.Write(index);
				}
				writer.Flush();
				using(var sha=SHA256.Create())
					return BitConverter.ToString(sha.ComputeHash(stream.ToArray())).Replace("-","").ToLowerInvariant();
			}
		}

		/// <summary>
		/// Turns on PBR mode in both materials and gives both the hull's _GlassMask as
		/// _PbrWindowMask; native PBR values go only to the hull.
		/// </summary>
		internal static void Configure(Material source,Material hull,Material glass) {
			hull.SetFloat(Mode,1f);
			glass.SetFloat(Mode,1f);
			Texture mask=hull.GetTexture("_GlassMask");
			hull.SetTexture("_PbrWindowMask",mask);
			glass.SetTexture("_PbrWindowMask",mask);
			Copy(source,hull);
		}

		/// <summary>
		/// Copies only properties both materials have, and writes a value only when it differs from
		/// the target's.
		/// </summary>
		static void Copy(Material source,Material target) {
			foreach(int id in Colours)
				if(source.HasProperty(id) && target.HasProperty(id) &&
						!target.GetColor(id).Equals(source.GetColor(id)))
					target.SetColor(id,source.GetColor(id));
			foreach(int id in Scalars)
				if(source.HasProperty(id) && target.HasProperty(id) &&
						!target.GetFloat(id).Equals(source.GetFloat(id)))
					target.SetFloat(id,source.GetFloat(id));
			foreach(int id in Textures) {
				if(!source.HasProperty(id) || !target.HasProperty(id))continue;
				if(target.GetTexture(id)!=source.GetTexture(id))
					target.SetTexture(id,source.GetTexture(id));
				if(!target.GetTextureScale(id).Equals(source.GetTextureScale(id)))
					target.SetTextureScale(id,source.GetTextureScale(id));
				if(!target.GetTextureOffset(id).Equals(source.GetTextureOffset(id)))
					target.SetTextureOffset(id,source.GetTextureOffset(id));
			}
		}

		static readonly int Mode=Shader.PropertyToID("_ShineFixPbr");
		static readonly int[] Colours={
			Shader.PropertyToID("_TC1Color"),Shader.PropertyToID("_TC2Color")};
		static readonly int[] Scalars={
			Shader.PropertyToID("_Smoothness"),Shader.PropertyToID("_Metalness"),
			Shader.PropertyToID("_MetalAlbedoMultiplier"),Shader.PropertyToID("_TC1Metalness"),
			Shader.PropertyToID("_TC1Smoothness"),Shader.PropertyToID("_TC1MetalBlend"),
			Shader.PropertyToID("_TC1SmoothBlend"),Shader.PropertyToID("_TC2Metalness"),
			Shader.PropertyToID("_TC2Smoothness"),Shader.PropertyToID("_TC2MetalBlend"),
			Shader.PropertyToID("_TC2SmoothBlend")};
		static readonly int[] Textures={
			Shader.PropertyToID("_MetalMap"),Shader.PropertyToID("_TeamColorMap")};

		sealed class Aperture {
			internal Profile profile;
			internal string meshHash;
		}
	}

	static class ReStockPbrContract {
		internal const string NativeShader="Resurfaced/Standard (TC)";
		const string MaskRoot="000_ShineFixDynamic/";

		internal static bool Handles(bool modPresent,string shader) {
			return modPresent && shader==NativeShader;
		}

		/// <summary>
		/// Requires exactly 64 hex digits of either case, the length of a SHA-256 hex string.
		/// </summary>
		internal static bool ValidHash(string hash) {
			if(hash==null || hash.Length!=64)return false;
			foreach(char c in hash)
				if(!Uri.IsHexDigit(c))return false;
			return true;
		}

		/// <summary>
		/// Masks must sit under one of three folders below 000_ShineFixDynamic, for example
		/// 000_ShineFixDynamic/Masks/window.
		/// </summary>
		internal static bool ValidMaskPath(string path) {
			if(path==null || !path.StartsWith(MaskRoot,StringComparison.Ordinal))return false;
			if(!path.StartsWith("000_ShineFixDynamic/001_ReStock/Masks/",StringComparison.Ordinal) &&
					!path.StartsWith("000_ShineFixDynamic/003_ReStockPBR/Masks/",StringComparison.Ordinal) &&
					!path.StartsWith("000_ShineFixDynamic/Masks/",StringComparison.Ordinal))
				return false;
			// Rejects the bare root, a trailing slash and empty segments such as a//b.
			if(path.Length==MaskRoot.Length || path.EndsWith("/",StringComparison.Ordinal) ||
					path.IndexOf("//",StringComparison.Ordinal)>=0)
				return false;
			// Only letters, digits, underscore, hyphen and slash pass, so dots, and with them ..
			// segments and file extensions, are refused.
			foreach(char c in path) {
				bool allowed=(c>='a' && c<='z') || (c>='A' && c<='Z') || (c>='0' && c<='9') ||
					c=='_' || c=='-' || c=='/';
				if(!allowed)return false;
			}
			return true;
		}

		/// <summary>
		/// Rejects null, empty, padded values and any containing *, ?, | or line breaks, so each
		/// selector names one thing.
		/// </summary>
		internal static bool ExactSelector(string value) {
			return !string.IsNullOrEmpty(value) && value==value.Trim() &&
				value.IndexOfAny(new[]{'*','?','|','\r','\n'})<0;
		}
	}
}
