/*
 * Replaces each seated crew actor, when its vessel is viewed from outside, with a static mesh
 * baked from the actor's skinned meshes plus per-character material copies, so the native actor
 * can be switched off. A Harmony postfix on Kerbal.Start registers each actor into a queue, and
 * LateUpdate prepares at most one queued actor per frame once its delay has passed. Prepared
 * characters are looked up by crew member, and the native actor is put to sleep or woken as the
 * camera mode, options and portrait visibility change. Baked meshes are cached by a key of source
 * meshes and material slots and shared across characters with the same layout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
namespace ShineFix {
	/// <summary>
	/// The high execution order makes this LateUpdate run after components with a lower order.
	/// </summary>
	[DefaultExecutionOrder(11000)]
	internal sealed class WindowCrewActors : MonoBehaviour {
		/// <summary>
		/// Value of the actor's reflected state field at which Sleep is allowed to deactivate it.
		/// </summary>
		private const int NativePortraitReady = 3;
		/// <summary>
		/// Set in Awake and cleared in OnDestroy only if it still points to this instance; the
		/// static entry points depend on it.
		/// </summary>
		internal static WindowCrewActors current;
		private Shader shader;
		private bool previousExternal;
		/// <summary>
		/// Counters for prepared and failed characters, sleeping actors, actors still awake, and
		/// geometry cache misses.
		/// </summary>
		internal int prepared, failed, sleeping, nativeVisible, geometryBuilds;
		internal double preparationMs;
		private readonly Dictionary<Kerbal,NativeState> native=new Dictionary<Kerbal,NativeState>();
		private readonly Dictionary<ProtoCrewMember,Character> characters=new Dictionary<ProtoCrewMember,Character>();
		private readonly Dictionary<string,Geometry> geometry=new Dictionary<string,Geometry>();
		private readonly Queue<NativeState> pending=new Queue<NativeState>();
		private static readonly FieldInfo Visible=AccessTools.Field(typeof(Kerbal),"visibleInPortrait");
		private static readonly FieldInfo AvatarCycle=AccessTools.Field(typeof(Kerbal),"updateCoroutine");
		private static readonly FieldInfo NativeStateField=AccessTools.Field(typeof(Kerbal),"state");
		/// <summary>
		/// True when the component and its shader exist and both the runtime and the independent
		/// crew option are enabled.
		/// </summary>
		internal static bool Available { get { return current!=null&&current.shader!=null&&Runtime.IsEnabled&&Runtime.Options.independentWindowCrew; } }
		/// <summary>
		/// True only in flight with transparent windows and exterior interiors on, outside a
		/// FreeIva session, and with the camera in neither IVA nor Internal mode.
		/// </summary>
		internal static bool External {
			get {
				return Available&&Runtime.Options.transparentWindows&&Runtime.Options.exteriorInteriors&&HighLogic.LoadedSceneIsFlight&&!Runtime.FreeIvaSessionActive&&CameraManager.Instance!=null&&CameraManager.Instance.currentCameraMode!=CameraManager.CameraMode.IVA&&CameraManager.Instance.currentCameraMode!=CameraManager.CameraMode.Internal;
			}
		}
		private void Awake() {
			current=this;
			shader=GetComponent<Runtime>().ShaderNamed("ShineFix/WindowCrew");
		}
		/// <summary>
		/// Each actor is registered once, and only in flight. Preparation waits 1.5 seconds of real
		/// time after registration.
		/// </summary>
		internal static void Register(Kerbal actor) {
			if (!Available||!HighLogic.LoadedSceneIsFlight||actor==null||actor.protoCrewMember==null||current.native.ContainsKey(actor)) return;
			NativeState state=new NativeState{actor=actor,ready=Time.realtimeSinceStartup+1.5f};
			current.native.Add(actor,state);
			current.pending.Enqueue(state);
		}
		/// <summary>
		/// Returns null when the feature is unavailable or the crew member has no prepared
		/// character yet.
		/// </summary>
		internal static Character For(ProtoCrewMember crew) {
			Character character;
			if (!Available||crew==null||!current.characters.TryGetValue(crew,out character)) return null;
			return character;
		}
		internal static bool HasVisiblePortrait(Kerbal actor) {
			return actor!=null&&actor.gameObject.activeInHierarchy&&Visible!=null&&(bool)Visible.GetValue(actor);
		}
		/// <summary>
		/// Called around a portrait visibility change. The before call wakes an actor that is about
		/// to be shown, and the after call puts an actor that was hidden back to sleep when viewed
		/// from outside.
		/// </summary>
		internal static void Visibility(Kerbal actor, bool visible, bool before) {
			if (current==null||actor==null) return;
			NativeState state;
			if (!current.native.TryGetValue(actor,out state)) return;
			if (before&&visible) current.Wake(state);
			if (!before&&!visible&&External&&state.character!=null) current.Sleep(state);
		}
		/// <summary>
		/// Does nothing unless the actor is asleep, so the sleeping counter never goes below the
		/// number of sleeping states.
		/// </summary>
		private void Wake(NativeState state) {
			if (!state.asleep||state.actor==null) return;
			state.asleep=false;
			sleeping--;
			state.actor.gameObject.SetActive(true);
		}
		/// <summary>
		/// Sleeps only a prepared actor whose object is active, whose portrait is hidden, and whose
		/// native state equals NativePortraitReady. It stops the actor's update coroutine and
		/// clears the field before deactivating the object.
		/// </summary>
		private void Sleep(NativeState state) {
			if (!Runtime.Options.dormantNativeCrew) return;
			if (state.asleep||state.actor==null||!state.actor.gameObject.activeSelf||(bool)Visible.GetValue(state.actor)) return;
			if (NativeStateField==null||Convert.ToInt32(NativeStateField.GetValue(state.actor))!=NativePortraitReady) return;
			if (AvatarCycle==null) return;
			Coroutine cycle=AvatarCycle.GetValue(state.actor) as Coroutine;
			if ((object)cycle!=null) state.actor.StopCoroutine(cycle);
			AvatarCycle.SetValue(state.actor,null);
			state.asleep=true;
			sleeping++;
			state.actor.gameObject.SetActive(false);
		}
		/// <summary>
		/// Lets an actor that finishes starting after its character was prepared go straight to
		/// sleep when viewed from outside.
		/// </summary>
		internal static void StartupFinished(Kerbal actor) {
			NativeState state;
			if (actor!=null&&External&&current.native.TryGetValue(actor,out state)&&state.character!=null) current.Sleep(state);
		}
		internal static void WakeAll() {
			if (current==null) return;
			foreach (NativeState state in current.native.Values) current.Wake(state);
		}
		/// <summary>
		/// The previousExternal field holds the last dormant value, so the sleep or wake sweep runs
		/// only on a change. For example, switching to IVA makes dormant false and wakes every
		/// actor once.
		/// </summary>
		private void LateUpdate() {
			bool external=External;
			bool dormant=external&&Runtime.Options.dormantNativeCrew;
			if (previousExternal!=dormant) {
				foreach (NativeState state in native.Values) { if (dormant&&state.character!=null) Sleep(state); else Wake(state); }
				previousExternal=dormant;
			}
			nativeVisible=native.Count-sleeping;
			// One queued actor per frame is prepared, and only while viewed from outside. Queued
			// actors keep waiting while the view is internal.
			if (!external||pending.Count==0||Time.realtimeSinceStartup<pending.Peek().ready) return;
			NativeState next=pending.Dequeue();
			Kerbal actor=next.actor;
			// An actor unregistered after queueing is still dequeued here but then skipped,
			// because Remove does not touch the queue.
			if (actor==null||!native.ContainsKey(actor)) return;
			long started=Stopwatch.GetTimestamp();
			try {
				Character character=Prepare(actor);
				next.character=character;
				characters[character.crew]=character;
				prepared++;
				// InteriorView is told about the change before Sleep, so it can pick up the new
				// character while the native actor is still active.
				GetComponent<InteriorView>().CrewChanged(actor.InPart);
				Sleep(next);
			} catch (Exception error) {
				// A failed actor keeps a null character, so it is never put to sleep and stays
				// visible as the fallback.
				next.failed=true;
				failed++;
				UnityEngine.Debug.LogWarning("[ShineFix] Independent window crew fallback "+actor.name+": "+error.Message);
			} finally {
				// Preparation time is added up for both successful and failed attempts.
				preparationMs+=(Stopwatch.GetTimestamp()-started)*1000d/Stopwatch.Frequency;
			}
		}
		internal static void Unregister(Kerbal actor) {
			if (current!=null&&(object)actor!=null) current.Remove(actor);
		}
		/// <summary>
		/// Removes the crew entry only if it still holds this exact Character, because another
		/// actor for the same crew member may have replaced it. Shared cached geometry is kept for
		/// other characters.
		/// </summary>
		private void Remove(Kerbal actor) {
			NativeState state;
			if (!native.TryGetValue(actor,out state)) return;
			native.Remove(actor);
			if (state.asleep) sleeping--;
			if (state.character==null) return;
			ReleaseMaterials(state.character);
			Character stored;
			if (characters.TryGetValue(state.character.crew,out stored)&&ReferenceEquals(stored,state.character)) characters.Remove(state.character.crew);
		}
		internal static void ReleaseMaterials(Character character) {
			foreach (Material material in character.materials) if (material!=null) Destroy(material);
		}
		/// <summary>
		/// Builds a character synchronously, with no queue, delay or availability check. The result
		/// is not stored in either dictionary.
		/// </summary>
		internal static Character PrepareEditor(Kerbal actor) { return current.Prepare(actor); }
		/// <summary>
		/// Walks from child up to root, excluding root, and returns false at the first inactive
		/// object, so an active parent cannot hide an inactive one.
		/// </summary>
		private static bool ActiveChild(Transform child, Transform root) {
			for (Transform node=child; node!=null&&node!=root; node=node.parent) if (!node.gameObject.activeSelf) return false;
			return true;
		}
		/// <summary>
		/// Bakes the actor's current pose into seat-anchor space. The key lists each skin's mesh
		/// instance id followed by its merged slot indices; for example, meshes 12 (slots 0,1) and
		/// 34 (slot 1) give "12:0,1,;34:1,;".
		/// </summary>
		private Character Prepare(Kerbal actor) {
			Transform anchor=FindSeatAnchor(actor);
			Vector3 seatAnchor=anchor==null?Vector3.zero:actor.transform.InverseTransformPoint(anchor.position);
			List<SkinnedMeshRenderer> skins=new List<SkinnedMeshRenderer>();
			List<Material> sources=new List<Material>();
			List<int[]> groups=new List<int[]>();
			StringBuilder key=new StringBuilder();
			foreach (SkinnedMeshRenderer skin in actor.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
				// Skips skins under a disabled branch and any skin that sits beneath a Camera
				// component.
				if (!ActiveChild(skin.transform,actor.transform)||skin.GetComponentInParent<Camera>()!=null) continue;
				Mesh mesh=skin.sharedMesh;
				// Readable meshes without blend shapes are required because Build reads vertex
				// data on the CPU and bakes only bone skinning.
				if (mesh==null||!mesh.isReadable||mesh.blendShapeCount!=0) throw new InvalidOperationException("Unsupported source geometry");
				Material[] slots=skin.sharedMaterials;
				if (mesh.subMeshCount!=slots.Length) throw new InvalidOperationException("Material slot mismatch");
				skins.Add(skin);
				key.Append(mesh.GetInstanceID()).Append(':');
				int[] group=new int[slots.Length];
				for (int i=0; i<group.Length; i++) {
					if (slots[i]==null) throw new InvalidOperationException("Missing source material");
					group[i]=FindOrAddMaterialSlot(sources,slots[i]);
					key.Append(group[i]).Append(',');
				}
				groups.Add(group);
				key.Append(';');
			}
			if (skins.Count==0) throw new InvalidOperationException("No crew geometry");
			string geometryKey=key.ToString();
			Geometry built;
			if (!geometry.TryGetValue(geometryKey,out built)) {
				built=Build(actor,skins,groups,sources.Count,seatAnchor);
				geometry.Add(geometryKey,built);
				geometryBuilds++;
			}
			// Each character gets its own material copies even when it shares cached geometry. If
			// a copy fails partway through, the copies made so far are destroyed before
			// rethrowing.
			Material[] copies=new Material[sources.Count];
			try {
				for (int i=0; i<copies.Length; i++) copies[i]=new Material(sources[i]);
			} catch {
				foreach (Material copy in copies) if (copy!=null) Destroy(copy);
				throw;
			}
			return new Character{crew=actor.protoCrewMember,native=actor,geometry=built,materials=copies,nativeMaterials=sources.ToArray(),phase=Phase(actor.protoCrewMember.name),seatAnchor=seatAnchor,anchorName=anchor==null?"actor root":anchor.name};
		}
		/// <summary>
		/// Prefers the first transform named like a pelvis or hips, including inactive ones.
		/// Otherwise it uses the root bone of a skin named like a body, and returns null to fall
		/// back to the actor root.
		/// </summary>
		private static Transform FindSeatAnchor(Kerbal actor) {
			foreach (Transform node in actor.GetComponentsInChildren<Transform>(true)) {
				string name=node.name.ToLowerInvariant();
				if (name.Contains("pelvis")||name.Contains("hips")) return node;
			}
			foreach (SkinnedMeshRenderer skin in actor.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
				if (skin.name.ToLowerInvariant().Contains("body")&&skin.rootBone!=null) return skin.rootBone;
			}
			return null;
		}
		/// <summary>
		/// Materials that InteriorView.SameMaterial treats as equal share one slot, so several
		/// source slots can map to one submesh.
		/// </summary>
		private static int FindOrAddMaterialSlot(List<Material> materials, Material source) {
			for (int i=0; i<materials.Count; i++) if (InteriorView.SameMaterial(source,materials[i])) return i;
			materials.Add(source);
			return materials.Count-1;
		}
		/// <summary>
		/// A 32-bit FNV-1a hash of the name taken modulo 100003 lies between 0 and 100002, so the
		/// phase ranges from 0 to 100.002. The same name always gives the same phase.
		/// </summary>
		private static float Phase(string name) {
			uint hash=2166136261u;
			foreach (char character in name) hash=(hash^character)*16777619u;
			return (hash%100003u)*0.001f;
		}
		private static bool Under(Transform bone, Transform ancestor) {
			return bone!=null&&ancestor!=null&&(bone==ancestor||bone.IsChildOf(ancestor));
		}
		/// <summary>
		/// Adds one bone's linear-blend contribution, weighted, to position, normal and tangent,
		/// and adds the weight to the head or jaw total when that bone is flagged.
		/// </summary>
		private static void Accumulate(int id, float weight, Vector3 position, Vector3 normal, Vector3 tangent, Matrix4x4[] matrices, bool[] heads, bool[] jaws, ref Vector3 skinnedPosition, ref Vector3 skinnedNormal, ref Vector3 skinnedTangent, ref float headWeight, ref float jawWeight) {
			if (weight<=0f) return;
			if (id<0||id>=matrices.Length) throw new InvalidOperationException("Invalid bone index");
			Matrix4x4 matrix=matrices[id];
			skinnedPosition+=matrix.MultiplyPoint3x4(position)*weight;
			skinnedNormal+=matrix.MultiplyVector(normal)*weight;
			skinnedTangent+=matrix.MultiplyVector(tangent)*weight;
			if (heads[id]) headWeight+=weight;
			if (jaws[id]) jawWeight+=weight;
		}
		/// <summary>
		/// The head pivot is the bone with the shortest name containing "head" but neither "mesh"
		/// nor "end", falling back to the actor's headTransform.
		/// </summary>
		private static Geometry Build(Kerbal actor, List<SkinnedMeshRenderer> skins, List<int[]> groups, int materialCount, Vector3 seatAnchor) {
			Transform head=null;
			foreach (SkinnedMeshRenderer skin in skins) foreach (Transform bone in skin.bones) {
				if (bone==null) continue;
				string boneName=bone.name.ToLowerInvariant();
				if (boneName.Contains("head")&&!boneName.Contains("mesh")&&!boneName.Contains("end")&&(head==null||bone.name.Length<head.name.Length)) head=bone;
			}
			if (head==null) head=actor.headTransform;
			if (head==null) throw new InvalidOperationException("Head pivot missing");
			// Maps world space into actor-local space, then shifts it so the seat anchor lands at
			// the origin.
			Matrix4x4 toSeat=Matrix4x4.Translate(-seatAnchor)*actor.transform.worldToLocalMatrix;
			Vector3 headPosition=toSeat.MultiplyPoint3x4(head.position);
			List<Vector3> positions=new List<Vector3>(), normals=new List<Vector3>();
			List<Vector4> tangents=new List<Vector4>(), masks=new List<Vector4>(), eyeCenters=new List<Vector4>();
			List<Vector2> uv0=new List<Vector2>(), uv1=new List<Vector2>();
			List<Color> colors=new List<Color>();
			List<int>[] triangles=new List<int>[materialCount];
			for (int i=0; i<triangles.Length; i++) triangles[i]=new List<int>();
			for (int skinIndex=0; skinIndex<skins.Count; skinIndex++) {
				SkinnedMeshRenderer skin=skins[skinIndex];
				Mesh mesh=skin.sharedMesh;
				Transform[] bones=skin.bones;
				Matrix4x4[] bindposes=mesh.bindposes;
				BoneWeight[] weights=mesh.boneWeights;
				// Every vertex needs a bone weight, and every bone needs a bind pose, for the
				// matrix lookup to be valid.
				if (weights.Length!=mesh.vertexCount||bindposes.Length!=bones.Length) throw new InvalidOperationException("Invalid source skin");
				string skinName=skin.name.ToLowerInvariant();
				bool eye=skinName.Contains("eye")||skinName.Contains("pupil");
				bool facial=eye||skinName.Contains("teeth");
				bool wholeHead=facial||skinName.Contains("headmesh")||skinName.Contains("head_mesh");
				Matrix4x4[] matrices=new Matrix4x4[bones.Length];
				bool[] headBones=new bool[bones.Length], jawBones=new bool[bones.Length];
				for (int b=0; b<bones.Length; b++) {
					if (bones[b]==null) throw new InvalidOperationException("Missing source bone");
					// The bind pose brings a mesh vertex into bone space, the bone's world matrix
					// poses it, and toSeat moves it into seat space.
					matrices[b]=toSeat*bones[b].localToWorldMatrix*bindposes[b];
					headBones[b]=Under(bones[b],head);
					jawBones[b]=bones[b].name.ToLowerInvariant().Contains("jaw");
				}
				Vector3[] vertices=mesh.vertices, sourceNormals=mesh.normals;
				Vector4[] sourceTangents=mesh.tangents;
				Vector2[] sourceUv0=mesh.uv, sourceUv1=mesh.uv2;
				Color[] sourceColors=mesh.colors;
				if (sourceNormals.Length!=vertices.Length) throw new InvalidOperationException("Missing source normals");
				bool hasTangents=sourceTangents.Length==vertices.Length;
				int first=positions.Count;
				for (int v=0; v<vertices.Length; v++) {
					BoneWeight weight=weights[v];
					Vector3 position=Vector3.zero, normal=Vector3.zero, tangent=Vector3.zero;
					float headWeight=0f, jawWeight=0f;
					Vector3 sourceTangent=hasTangents?new Vector3(sourceTangents[v].x,sourceTangents[v].y,sourceTangents[v].z):Vector3.right;
					Accumulate(weight.boneIndex0,weight.weight0,vertices[v],sourceNormals[v],sourceTangent,matrices,headBones,jawBones,ref position,ref normal,ref tangent,ref headWeight,ref jawWeight);
					Accumulate(weight.boneIndex1,weight.weight1,vertices[v],sourceNormals[v],sourceTangent,matrices,headBones,jawBones,ref position,ref normal,ref tangent,ref headWeight,ref jawWeight);
					Accumulate(weight.boneIndex2,weight.weight2,vertices[v],sourceNormals[v],sourceTangent,matrices,headBones,jawBones,ref position,ref normal,ref tangent,ref headWeight,ref jawWeight);
					Accumulate(weight.boneIndex3,weight.weight3,vertices[v],sourceNormals[v],sourceTangent,matrices,headBones,jawBones,ref position,ref normal,ref tangent,ref headWeight,ref jawWeight);
					positions.Add(position);
					normals.Add(normal.normalized);
					tangent=hasTangents?tangent.normalized:Vector3.right;
					tangents.Add(new Vector4(tangent.x,tangent.y,tangent.z,hasTangents?sourceTangents[v].w:1f));
					uv0.Add(sourceUv0.Length==vertices.Length?sourceUv0[v]:Vector2.zero);
					uv1.Add(sourceUv1.Length==vertices.Length?sourceUv1[v]:Vector2.zero);
					colors.Add(sourceColors.Length==vertices.Length?sourceColors[v]:Color.white);
					// Mask channels are: head weight (forced to 1 for eye, pupil, teeth and
					// head-mesh skins), jaw weight, an eye flag and a pupil flag. They are stored
					// in UV channel 2.
					masks.Add(new Vector4(wholeHead?1f:headWeight,jawWeight,eye?1:0,skinName.Contains("pupil")?1:0));
					eyeCenters.Add(Vector4.zero);
				}
				// Every vertex of an eye skin gets the centre of that skin's baked bounds in UV
				// channel 3. All other vertices keep zero.
				if (eye&&positions.Count>first) {
					Bounds bounds=new Bounds(positions[first],Vector3.zero);
					for (int i=first+1; i<positions.Count; i++) bounds.Encapsulate(positions[i]);
					Vector3 center=bounds.center;
					for (int i=first; i<positions.Count; i++) eyeCenters[i]=new Vector4(center.x,center.y,center.z,0f);
				}
				// Triangle indices are offset by this skin's first vertex, and each source slot's
				// triangles are appended to the merged material slot it maps to.
				for (int slot=0; slot<groups[skinIndex].Length; slot++) foreach (int index in mesh.GetTriangles(slot)) triangles[groups[skinIndex][slot]].Add(first+index);
			}
			Mesh result=new Mesh{name="ShineFix independent seated character"};
			// Above 65535 vertices, 16-bit indices can no longer address every vertex.
			if (positions.Count>65535) result.indexFormat=IndexFormat.UInt32;
			result.SetVertices(positions);
			result.SetNormals(normals);
			result.SetTangents(tangents);
			result.SetUVs(0,uv0);
			result.SetUVs(1,uv1);
			result.SetUVs(2,masks);
			result.SetUVs(3,eyeCenters);
			result.SetColors(colors);
			result.subMeshCount=materialCount;
			for (int slot=0; slot<materialCount; slot++) result.SetTriangles(triangles[slot],slot);
			result.RecalculateBounds();
			Bounds expanded=result.bounds;
			// Expand grows the box size by 0.3 on each axis, split evenly across both sides.
			expanded.Expand(0.3f);
			result.bounds=expanded;
			// Passing true frees the CPU-side copy, so the baked mesh is no longer readable
			// afterwards.
			result.UploadMeshData(true);
			return new Geometry{mesh=result,head=headPosition};
		}
		/// <summary>
		/// Wakes native actors first, so none stay deactivated, then destroys the cached meshes and
		/// every prepared character's material copies.
		/// </summary>
		private void OnDestroy() {
			WakeAll();
			foreach (Geometry built in geometry.Values) if (built.mesh!=null) Destroy(built.mesh);
			foreach (NativeState state in native.Values) if (state.character!=null) ReleaseMaterials(state.character);
			native.Clear();
			characters.Clear();
			geometry.Clear();
			pending.Clear();
			if (current==this) current=null;
		}
		internal sealed class Geometry {
			internal Mesh mesh;
			internal Vector3 head;
		}
		internal sealed class Character {
			internal ProtoCrewMember crew;
			internal Geometry geometry;
			internal Material[] materials, nativeMaterials;
			internal Kerbal native;
			internal float phase;
			internal Vector3 seatAnchor;
			internal string anchorName;
			/// <summary>
			/// Returns the native material while it and its shader exist, and the character's own
			/// copy otherwise.
			/// </summary>
			internal Material MaterialAt(int index) {
				Material source=nativeMaterials[index];
				if (source==null||source.shader==null) return materials[index];
				return source;
			}
		}
		private sealed class NativeState {
			internal Kerbal actor;
			internal float ready;
			internal bool asleep, failed;
			internal Character character;
		}
	}
	[HarmonyPatch(typeof(Kerbal), "Start")]
	internal static class RegisterWindowCharacter {
		/// <summary>
		/// Runs after each Kerbal's Start, registering the actor with SuitGlassOpacity and then
		/// with WindowCrewActors.
		/// </summary>
		private static void Postfix(Kerbal __instance) {
			SuitGlassOpacity.Register(__instance);
			WindowCrewActors.Register(__instance);
		}
	}
}
