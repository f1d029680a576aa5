/*
 * Mirrors crewed part interiors so they can be seen through transparent windows from the flight or
 * editor exterior camera. Each LateUpdate picks the window parts that are in view and within fade
 * range. It lets Discover create, replace or evict one cached Cabin at a time, then places each
 * cabin's proxy objects, syncs copied crew rigs, bakes skinned meshes, enables the nearest lamps
 * and reports parts with drawable geometry to Runtime. A cabin either follows a live internal
 * model every frame or holds a static snapshot that is batched with CombineMeshes. CrewChanged,
 * GeometryChanged and AppearanceChanged only flag parts; the rebuilds happen later inside
 * LateUpdate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
namespace ShineFix { [DefaultExecutionOrder(100)] sealed class InteriorView : MonoBehaviour {
 /// <summary>
 /// Diagnostic counters. combinedSources and combinedDraws are running totals kept in step by
 /// RefreshBatches and DisposeBatches, crewRigCount follows rig creation and release, and
 /// rigidFaceSources only grows. The remaining fields are zeroed near the top of each exterior
 /// LateUpdate and counted during that frame.
 /// </summary>
 internal int combinedSources, combinedDraws, combinedCrewRenderers, combinedCrewSources, rigidFaceSources, gpuSkinsLastFrame, crewRigCount, hiddenCrewLastFrame, visibleCrewLastFrame;
 /// <summary>
 /// Reused buffer that GetPartCrew refills by ref for each seated editor part. Entry i is the crew
 /// member, or null, for the part's i-th KerbalSeat module.
 /// </summary>
 ProtoCrewMember[] exteriorAssignment;
 /// <summary>
 /// independentCharacters counts live WindowCharacter objects; it is raised in
 /// CreateWindowCharacter and lowered in ReleaseWindowCharacter. While portraitScope is true,
 /// EndPortraitView hands the main-view window parts back to Runtime and then clears the flag.
 /// </summary>
 internal int independentCharacters; internal bool portraitScope;
 /// <summary>
 /// Running totals for diagnostics, except rigidSkinsLastFrame, which is zeroed every exterior
 /// frame.
 /// </summary>
 internal int rigidSkinsLastFrame, geometryRefreshes, crewRefreshes, modeTransitions, createdCabins, discoverCalls;
 /// <summary>
 /// Zero means a discovery pass is wanted. LateUpdate sets it to infinity just before calling
 /// Discover, so another pass runs only after something sets it back to zero: a missing or dirty
 /// visible cabin, CrewChanged or ResetView.
 /// </summary>
 float nextDiscover;
 /// <summary>
 /// Sibling components created in Awake; owner is the Runtime on the same GameObject.
 /// </summary>
 Runtime owner; WindowProjection projection; WindowVisibility visibility; CrewVisibility crewVisibility;
 internal int bakedLastFrame, skinsLastFrame, staticVisualVisitsLastFrame, dynamicVisualVisitsLastFrame;
 /// <summary>
 /// wasExterior lets Hide run once when the exterior view ends. The warmup pose and warmupAfter
 /// hold editor warming back until the camera has been still for 0.2 s. editorShipDirty asks
 /// WarmEditorCabins to prune cabins of parts that have been removed.
 /// </summary>
 bool wasExterior, editorShipDirty; Vector3 warmupPosition; Quaternion warmupRotation; float warmupAfter; internal int warmedEditorCabins;
 /// <summary>
 /// Scratch block reused for every renderer in SetProjectedCabinLamps. It is read back from each
 /// renderer first, so the other properties on that renderer survive.
 /// </summary>
 readonly MaterialPropertyBlock cabinLampBlock=new MaterialPropertyBlock();
 /// <summary>
 /// Fixed four-slot arrays, so ApplyProjectedCabinLamps passes at most four point lamps to the
 /// shader.
 /// </summary>
 readonly Vector4[] cabinLampPositions=new Vector4[4], cabinLampColors=new Vector4[4];
 static readonly int cabinLampCount=Shader.PropertyToID("_ShineFixCabinLampCount"), cabinLampPosition=Shader.PropertyToID("_ShineFixCabinLampPosition"), cabinLampColor=Shader.PropertyToID("_ShineFixCabinLampColor");
 /// <summary>
 /// Shift of 0.015 down and uniform 0.98 scale. It is applied only to window characters and
 /// portrait poses of the one part name checked in CreateWindowCharacter and
 /// TryUpdatePortraitCrewPose.
 /// </summary>
 static readonly Matrix4x4 InlineExteriorSeat=Matrix4x4.TRS(Vector3.down*.015f,Quaternion.identity,Vector3.one*.98f);
 /// <summary>
 /// One exterior seat preview per editor KerbalSeat. The two collections below are per-call scratch
 /// sets, so entries can be removed after the dictionary walk.
 /// </summary>
 readonly Dictionary<KerbalSeat,EditorSeatPreview> exteriorSeats=new Dictionary<KerbalSeat,EditorSeatPreview>();
 readonly HashSet<KerbalSeat> currentExteriorSeats=new HashSet<KerbalSeat>();
 readonly List<KerbalSeat> removedExteriorSeats=new List<KerbalSeat>();
 /// <summary>
 /// Shared window-crew materials with reference counts. Each entry is matched by SameMaterial
 /// against a stored copy of its source material.
 /// </summary>
 readonly List<WindowMaterial> windowMaterials=new List<WindowMaterial>();
 /// <summary>
 /// Objects switched on only for a portrait render; EndPortraitView switches them off again.
 /// </summary>
 readonly List<GameObject> portraitRoots=new List<GameObject>();
 readonly List<Renderer> portraitCrew=new List<Renderer>();
 /// <summary>
 /// portraitReady is the part list handed to Runtime during a portrait render. portraitMainReady
 /// remembers the parts whose windows are visible in the main view, so they can be restored
 /// afterwards.
 /// </summary>
 readonly List<Part> portraitReady=new List<Part>(), portraitMainReady=new List<Part>();
 readonly Plane[] portraitPlanes=new Plane[6];
 /// <summary>
 /// Per-mesh cache of RigidSkin results, failures included, so each mesh is inspected only once
 /// until ResetView clears it.
 /// </summary>
 readonly Dictionary<Mesh,RigidSkinInfo> rigidSkinMeshes=new Dictionary<Mesh,RigidSkinInfo>();
 /// <summary>
 /// One combined draw. Its members share the same material (or the same signature in snapshot
 /// cabins) and the same vertex layout. mesh is owned by the batch unless sharedMesh is set, in
 /// which case it belongs to the shared entry.
 /// </summary>
 sealed class StaticBatch { internal Material material; internal int layout, vertices; internal string signature; internal Mesh mesh; internal SharedBatchMesh sharedMesh; internal GameObject go; internal readonly List<Visual> members=new List<Visual>(); }
 /// <summary>
 /// Key for sharing a combined mesh between cabins. Two keys are equal when both hold the same
 /// meshes, submesh indices and placement matrices in the same order.
 /// </summary>
 sealed class BatchGeometry : IEquatable<BatchGeometry> {
  internal readonly CombineInstance[] instances; private readonly int hash;
  /// <summary>
  /// The hash folds each instance's mesh id, submesh and matrix hash with factor 31, so order
  /// matters. The same instances listed in another order are never equal.
  /// </summary>
  internal BatchGeometry(CombineInstance[] instances) { this.instances=instances; foreach (var i in instances) { hash=hash*31+i.mesh.GetInstanceID(); hash=hash*31+i.subMeshIndex; hash=hash*31+i.transform.GetHashCode(); } }
  /// <summary>
  /// A hash or length mismatch rejects quickly. Otherwise every instance is compared exactly, so a
  /// hash collision cannot merge different geometry.
  /// </summary>
  public bool Equals(BatchGeometry other) { if (other==null||hash!=other.hash||instances.Length!=other.instances.Length) return false;
   for (int i=0;i<instances.Length;i++) { var a=instances[i]; var b=other.instances[i]; if (a.mesh!=b.mesh||a.subMeshIndex!=b.subMeshIndex||!a.transform.Equals(b.transform)) return false; }
   return true; }
  public override bool Equals(object other) { return Equals(other as BatchGeometry); }
  public override int GetHashCode() { return hash; } }
 /// <summary>
 /// users counts the StaticBatch objects that point at this mesh. DisposeBatches destroys the mesh
 /// and drops the dictionary entry when it reaches zero.
 /// </summary>
 sealed class SharedBatchMesh { internal BatchGeometry geometry; internal Mesh mesh; internal int users; }
 readonly Dictionary<BatchGeometry,SharedBatchMesh> staticBatchMeshes=new Dictionary<BatchGeometry,SharedBatchMesh>();
 /// <summary>
 /// Copy of one Kerbal's transform hierarchy under the cabin root. references counts the Visual
 /// objects that use it. frame and visibilityFrame memoise SyncRig and CrewVisible once per frame.
 /// map leads from each source transform to its copy. meshDirty asks RefreshCrewMeshes to rebuild
 /// the merged renderer.
 /// </summary>
 sealed class CrewRig { internal Kerbal actor; internal GameObject root; internal int references; internal bool combinedMode, rigidFaceMode; internal Mesh combinedMesh; internal SkinnedMeshRenderer combined; internal int frame=-1, visibilityFrame=-1; internal bool visible=true; internal bool meshDirty=true; internal readonly List<Visual> members=new List<Visual>(); internal readonly List<Renderer> sources=new List<Renderer>(); internal readonly Dictionary<Transform,Transform> map=new Dictionary<Transform,Transform>(); internal readonly HashSet<Transform> required=new HashSet<Transform>(); internal readonly List<RigJoint> joints=new List<RigJoint>(); }
 /// <summary>
 /// Bitmask of the first fourteen VertexAttribute values present in the mesh. A mesh with position,
 /// normal and the first UV set gets bits 0, 1 and 4, that is 19. Only meshes with equal masks
 /// share a batch, so CombineMeshes sees matching vertex streams.
 /// </summary>
 static int Layout(Mesh mesh) { int layout=0; for (int i=0;i<=13;i++) if (mesh.HasVertexAttribute((VertexAttribute)i)) layout |= 1<<i; return layout; }
 /// <summary>
 /// Rebuilds a cabin's combined draws only when eligibility or inputs changed. A first pass records
 /// each visual's batching key and sets dirty on any change. A second pass groups eligible visuals
 /// and creates one renderer per group of two or more.
 /// </summary>
 void RefreshBatches(Cabin cabin) {
  // Live cabins with combining switched off get no batches; each proxy is simply shown when
  // logically visible.
  if (!cabin.staticGeometry && !Runtime.Options.combineLiveGeometry) { DisposeBatches(cabin); foreach (var v in cabin.visuals) if (v.go!=null) v.go.SetActive(v.logicalVisible); cabin.batchesDirty=false; return; }
  bool dirty=cabin.batchesDirty; cabin.batchesDirty=false;
  // Material signatures are computed at most once per material per call, and only for snapshot
  // cabins.
  var materialSignatures=cabin.staticGeometry?new Dictionary<Material,string>():null;
  foreach (var v in cabin.visuals) {
   var mesh=v.filter==null?null:v.filter.sharedMesh;
   var material=v.proxy==null?null:v.proxy.sharedMaterial;
   // A visual can join a batch only if all of these hold: it is visible, unskinned, not part of a
   // Kerbal and not text. In a live cabin its geometry must be authored. It must carry no property
   // block of its own. It needs one readable submesh under 60000 vertices, with one material on
   // the interior shader. Its local transform must have a positive determinant, which rules out
   // mirrored and flattened placements.
   bool eligible=(cabin.staticGeometry?v.staticVisible:v.logicalVisible)&&v.skin==null&&v.source!=null&&v.source.GetComponentInParent<Kerbal>()==null&&v.source.GetComponent<TextMesh>()==null&&(cabin.staticGeometry||cabin.authoredMeshes!=null&&cabin.authoredMeshes.Contains(v.sourceGeometry))
    &&!v.hadProperties&&mesh!=null&&mesh.isReadable&&mesh.vertexCount>0&&mesh.vertexCount<60000&&mesh.subMeshCount==1&&v.sourceMaterials!=null&&v.sourceMaterials.Length==1&&material!=null&&material.shader==projection.InteriorShader
    &&Matrix4x4.TRS(v.go.transform.localPosition,v.go.transform.localRotation,v.go.transform.localScale).determinant>0f;
   string sourceSignature=null;
   // For snapshot cabins the signature stands in for material identity, so distinct material
   // copies with equal settings can still merge.
   if (eligible&&cabin.staticGeometry&&!materialSignatures.TryGetValue(material,out sourceSignature)) { sourceSignature=StaticMaterialSignature(material); materialSignatures.Add(material,sourceSignature); }
   // Any change in signature, material, mesh or eligibility since the last call forces regrouping.
   if (v.batchingSignature!=sourceSignature) dirty=true; v.batchingSignature=sourceSignature;
   if (!v.batchingKnown||v.batchingMaterial!=material||v.batchingMesh!=mesh||v.batchingEligible!=eligible) dirty=true; v.batchingKnown=true; v.batchingMaterial=material; v.batchingMesh=mesh; v.batchingEligible=eligible;
  }
  // Nothing changed, so the existing batches and member visibility stay as they are.
  if (!dirty) return;
  DisposeBatches(cabin);
  var batches=new List<StaticBatch>();
  // First-fit grouping in visual order. With one material and meshes of 30000, 25000 and 10000
  // vertices, the first two share a batch at 55000. The third starts a new batch because 65000
  // would pass the 60000 cap, which keeps combined meshes inside 16-bit indices.
  foreach (var visual in cabin.visuals) {
   if (!visual.batchingEligible) continue;
   int layout=Layout(visual.batchingMesh); StaticBatch value=null;
   foreach (var candidate in batches) if ((candidate.material==visual.batchingMaterial || cabin.staticGeometry&&candidate.signature==visual.batchingSignature)&&candidate.layout==layout&&candidate.vertices+visual.batchingMesh.vertexCount<60000) { value=candidate; break; }
   if (value==null) { value=new StaticBatch { material=visual.batchingMaterial, signature=visual.batchingSignature, layout=layout }; batches.Add(value); }
   value.members.Add(visual); value.vertices+=visual.batchingMesh.vertexCount; }
  foreach (var batch in batches) {
   // Single-member groups are not combined; that visual keeps drawing through its own proxy.
   if (batch.members.Count<2) continue; var instances=new CombineInstance[batch.members.Count];
   // Each instance uses its proxy's local pose. The combined mesh is therefore in cabin-root
   // space, and the batch object sits at the root with an identity transform.
   for (int i=0;i<instances.Length;i++) { var v=batch.members[i]; instances[i]=new CombineInstance { mesh=v.batchingMesh, subMeshIndex=0, transform=Matrix4x4.TRS(v.go.transform.localPosition,v.go.transform.localRotation,v.go.transform.localScale) }; }
   // If every member mesh is authored in the part class's template, the same combination can
   // appear in other cabins of that class. The mesh is then looked up by geometry and shared.
   if (cabin.staticGeometry&&cabin.authoredMeshes!=null&&batch.members.TrueForAll(v=>cabin.authoredMeshes.Contains(v.batchingMesh))) {
    var geometry=new BatchGeometry(instances);
    SharedBatchMesh shared;
    if (!staticBatchMeshes.TryGetValue(geometry,out shared)) { shared=new SharedBatchMesh { geometry=geometry, mesh=CombineBatch(instances) }; staticBatchMeshes.Add(geometry,shared); }
    shared.users++; batch.sharedMesh=shared; batch.mesh=shared.mesh;
   } else batch.mesh=CombineBatch(instances);
   // These counters mirror the decrements in DisposeBatches.
   cabin.batches.Add(batch); combinedSources+=batch.members.Count; combinedDraws++;
   batch.go=new GameObject("ShineFix static batch"); batch.go.layer=0; batch.go.transform.SetParent(cabin.root.transform,false);
   batch.go.AddComponent<MeshFilter>().sharedMesh=batch.mesh; var renderer=batch.go.AddComponent<MeshRenderer>();
   renderer.sharedMaterial=batch.material; renderer.shadowCastingMode=ShadowCastingMode.Off; renderer.receiveShadows=true;
   // Batch renderers get the same owner id and pane clearance that CopyProperties gives single
   // proxies. Members with their own blocks were excluded above, so no per-visual properties are
   // lost.
   var properties=new MaterialPropertyBlock(); properties.SetFloat("_ShineFixInteriorOwner",projection.OwnerId(cabin.part)); properties.SetFloat("_InteriorPaneClearance",PaneClearance(cabin.part)); renderer.SetPropertyBlock(properties);
   // Members stay in the cabin but their proxy objects are hidden. visual.batch marks them as
   // drawn by the batch.
   foreach (var visual in batch.members) { visual.batch=batch; if (visual.go.activeSelf) visual.go.SetActive(false); }
  }
  // Snapshot cabins leave member visibility to CommitStaticVisuals; live cabins settle it here.
  if (!cabin.staticGeometry) foreach (var visual in cabin.visuals) if (visual.go!=null) visual.go.SetActive(visual.logicalVisible&&visual.batch==null);
 }
 /// <summary>
 /// Merges submeshes and applies each instance matrix. On failure the partly built mesh is
 /// destroyed before the exception propagates, so no mesh is left behind.
 /// </summary>
 Mesh CombineBatch(CombineInstance[] instances) { var mesh=new Mesh { name="ShineFix static cabin batch" }; try { mesh.CombineMeshes(instances,true,true); return mesh; } catch { UnityEngine.Object.Destroy(mesh); throw; } }
 /// <summary>
 /// Undoes RefreshBatches. It clears member links, destroys batch objects and owned meshes, and
 /// releases shared meshes, destroying one only when its last user goes. Member proxies are not
 /// re-activated here.
 /// </summary>
 void DisposeBatches(Cabin cabin) { foreach (var batch in cabin.batches) { foreach (var visual in batch.members) visual.batch=null; if (batch.go!=null) { batch.go.SetActive(false); UnityEngine.Object.Destroy(batch.go); } if (batch.sharedMesh==null) UnityEngine.Object.Destroy(batch.mesh); else if (--batch.sharedMesh.users==0) { staticBatchMeshes.Remove(batch.sharedMesh.geometry); UnityEngine.Object.Destroy(batch.mesh); } combinedSources-=batch.members.Count; combinedDraws--; } cabin.batches.Clear(); }
 /// <summary>
 /// Feeds cabin lamps to the interior shader as uniforms instead of real lights. Only visible point
 /// lamps are taken, the first four in list order. Each slot stores the world position with range
 /// in w, and the linear colour times intensity.
 /// </summary>
 void ApplyProjectedCabinLamps(Cabin cabin) {
  Array.Clear(cabinLampColors,0,cabinLampColors.Length); int count=0;
  foreach (var lamp in cabin.lamps) { if (!lamp.visible||lamp.proxy.type!=LightType.Point) continue; var light=lamp.proxy; var p=light.transform.position; var c=light.color.linear*light.intensity; cabinLampPositions[count]=new Vector4(p.x,p.y,p.z,light.range); cabinLampColors[count++]=new Vector4(c.r,c.g,c.b,0f); if (count==cabinLampColors.Length) break; }
  // Every active unbatched proxy and every active batch renderer receives the same lamp set.
  // Batched members are skipped because their objects are hidden.
  foreach (var visual in cabin.visuals) if (visual.proxy!=null&&visual.batch==null&&visual.proxy.gameObject.activeInHierarchy) SetProjectedCabinLamps(visual.proxy,count);
  foreach (var batch in cabin.batches) if (batch.go!=null&&batch.go.activeInHierarchy) SetProjectedCabinLamps(batch.go.GetComponent<MeshRenderer>(),count);
 }
 /// <summary>
 /// The block is read from the renderer first, so the owner id and clearance set elsewhere stay.
 /// With count zero only the count is written.
 /// </summary>
 void SetProjectedCabinLamps(Renderer renderer,int count) { renderer.GetPropertyBlock(cabinLampBlock); cabinLampBlock.SetFloat(cabinLampCount,count); if (count>0) { cabinLampBlock.SetVectorArray(cabinLampPosition,cabinLampPositions); cabinLampBlock.SetVectorArray(cabinLampColor,cabinLampColors); } renderer.SetPropertyBlock(cabinLampBlock); }
 /// <summary>
 /// Value equality for materials. They must share the shader and render queue, have the same
 /// keyword set in any order, and hold equal values for every property the shader declares.
 /// Textures are compared by reference plus scale and offset.
 /// </summary>
 internal static bool SameMaterial(Material a,Material b) {
  if (a==b) return true; if (a==null||b==null||a.shader!=b.shader||a.renderQueue!=b.renderQueue) return false;
  // Keyword lists are sorted before comparing so order does not matter; a length mismatch fails
  // first.
  var aKeywords=a.shaderKeywords; var bKeywords=b.shaderKeywords; if (aKeywords.Length!=bKeywords.Length) return false; Array.Sort(aKeywords); Array.Sort(bKeywords);
  for(int i=0;i<aKeywords.Length;i++) if (aKeywords[i]!=bKeywords[i]) return false;
  var shader=a.shader;
  for (int i=0;i<shader.GetPropertyCount();i++) { var name=shader.GetPropertyName(i); switch (shader.GetPropertyType(i)) {
   case ShaderPropertyType.Color: if(a.GetColor(name)!=b.GetColor(name)) return false; break;
   case ShaderPropertyType.Vector: if(a.GetVector(name)!=b.GetVector(name)) return false; break;
   case ShaderPropertyType.Texture: if(a.GetTexture(name)!=b.GetTexture(name)||a.GetTextureOffset(name)!=b.GetTextureOffset(name)||a.GetTextureScale(name)!=b.GetTextureScale(name)) return false; break;
   // Every remaining property type is compared through GetFloat.
   default: if (a.GetFloat(name)!=b.GetFloat(name)) return false; break; } }
  return true;
 }
 /// <summary>
 /// Picks the source transform used as the head for rigid face parts. Among mapped transforms whose
 /// lowercase name contains head but not mesh or end, the shortest name wins, so a joint named head
 /// beats one named headJoint. Returns null when none qualify.
 /// </summary>
 static Transform HeadAnchor(CrewRig rig) { Transform best=null; foreach (var item in rig.map.Keys) { if (item==null) continue; var name=item.name.ToLowerInvariant(); if (!name.Contains("head")||name.Contains("mesh")||name.Contains("end")) continue; if (best==null||item.name.Length<best.name.Length) best=item; } return best; }
 /// <summary>
 /// Tears down the merged renderer and its mesh and re-enables every member proxy still present.
 /// This leaves the rig ready for separate proxies.
 /// </summary>
 static void DisposeCrewMesh(CrewRig rig) { if (rig.combined!=null) { rig.combined.enabled=false; UnityEngine.Object.Destroy(rig.combined.gameObject); } if (rig.combinedMesh!=null) UnityEngine.Object.Destroy(rig.combinedMesh); rig.combined=null; rig.combinedMesh=null; foreach (var visual in rig.members) if (visual.proxy!=null) visual.proxy.enabled=true; rig.members.Clear(); }
 /// <summary>
 /// Merges every eligible skinned visual of one rig into one SkinnedMeshRenderer under the rig
 /// root. It returns false without creating anything in these cases: fewer than two visuals; any
 /// visual without a readable, blend-shape-free mesh with one material per submesh; any visual with
 /// its own property block; vertex, normal, weight or bind pose counts that disagree; or more than
 /// 255 bones.
 /// </summary>
 bool BuildCrewMesh(Cabin cabin,CrewRig rig) {
  if (rig.actor==null) return false; var eligible=new List<Visual>();
  foreach (var visual in cabin.visuals) if (visual.rig==rig&&visual.eligible) { var mesh=visual.skin==null?null:visual.skin.sharedMesh; if (mesh==null||!mesh.isReadable||mesh.blendShapeCount!=0||visual.hadProperties||visual.drawMaterials==null||mesh.subMeshCount!=visual.drawMaterials.Length) return false; eligible.Add(visual); }
  if (eligible.Count<2) return false;
  var vertices=new List<Vector3>(); var normals=new List<Vector3>(); var tangents=new List<Vector4>(); var uv0=new List<Vector2>(); var uv1=new List<Vector2>(); var colors=new List<Color>(); var weights=new List<BoneWeight>(); var bones=new List<Transform>(); var bindPoses=new List<Matrix4x4>(); var materials=new List<Material>(); var indices=new List<List<int>>();
  // With rigid face attachments on, eye, pupil and teeth pieces are bound to the head anchor; null
  // disables that path.
  var face=Runtime.Options.rigidCrewFaceAttachments?HeadAnchor(rig):null;
  foreach (var visual in eligible) {
   // offset is where this visual's vertices start in the merged lists; it shifts the visual's
   // triangle indices.
   var mesh=visual.skin.sharedMesh; int offset=vertices.Count; int count=mesh.vertexCount; var v=mesh.vertices; var n=mesh.normals; var t=mesh.tangents; var u0=mesh.uv; var u1=mesh.uv2; var c=mesh.colors;
   if (n.Length!=count) return false;
   // subOffset is where this visual's bones start; the visual's bone weights are shifted by it.
   int subOffset=bones.Count; var sourceBones=visual.skin.bones; var poses=mesh.bindposes; var w=mesh.boneWeights;
   if (poses.Length!=sourceBones.Length||w.Length!=count) return false;
   // A rigid face piece must have exactly one bone and a source name containing eye, pupil or
   // teeth.
   bool rigidFace=face!=null&&sourceBones.Length==1&&(visual.source.name.ToLowerInvariant().Contains("eye")||visual.source.name.ToLowerInvariant().Contains("pupil")||visual.source.name.ToLowerInvariant().Contains("teeth"));
   // A rigid face piece swaps its single bone for the mapped head copy. The new bind pose is head
   // world-to-local times bone local-to-world times the old bind pose. It places the vertices
   // where they are now relative to the head, after which they move only with the head. Other
   // visuals keep their bones and bind poses.
   if (rigidFace) { bones.Add(rig.map[face]); bindPoses.Add(face.worldToLocalMatrix*sourceBones[0].localToWorldMatrix*poses[0]); } else for (int i=0;i<poses.Length;i++) { bones.Add(rig.map[sourceBones[i]]); bindPoses.Add(poses[i]); }
   // Missing tangents, UVs or colours get defaults, so every stream has one entry per vertex. Bone
   // indices shift by subOffset: if earlier visuals contributed 20 bones, index 3 becomes 23.
   for (int i=0;i<count;i++) { vertices.Add(v[i]); normals.Add(n[i]); tangents.Add(t.Length==count?t[i]:new Vector4(1,0,0,1)); uv0.Add(u0.Length==count?u0[i]:Vector2.zero); uv1.Add(u1.Length==count?u1[i]:Vector2.zero); colors.Add(c.Length==count?c[i]:Color.white); var bw=w[i]; bw.boneIndex0+=subOffset; bw.boneIndex1+=subOffset; bw.boneIndex2+=subOffset; bw.boneIndex3+=subOffset; weights.Add(bw); }
   // Merge by equal draw state, not merely adjacent components, so ordinary overdraw order remains intact.
   for (int subMesh=0;subMesh<visual.drawMaterials.Length;subMesh++) {
    int sharedMaterial=-1;
    // Submeshes whose materials match under SameMaterial share one submesh of the result, and
    // their triangles are appended with indices moved by offset.
    for (int i=0;i<materials.Count;i++) if (SameMaterial(visual.drawMaterials[subMesh],materials[i])) { sharedMaterial=i; break; }
    if (sharedMaterial<0) { sharedMaterial=materials.Count; materials.Add(visual.drawMaterials[subMesh]); indices.Add(new List<int>()); }
    int[] local=mesh.GetTriangles(subMesh);
    foreach (int i in local) indices[sharedMaterial].Add(offset+i);
   }
   if (rigidFace) rigidFaceSources++;
  }
  // Merging is capped at 255 bones; above that the rig keeps separate proxies.
  if (bones.Count>255) return false;
  // More than 65535 vertices need 32-bit indices.
  var combined=new Mesh { name="ShineFix unified animated crew" }; if (vertices.Count>65535) combined.indexFormat=IndexFormat.UInt32;
  combined.SetVertices(vertices); combined.SetNormals(normals); combined.SetTangents(tangents); combined.SetUVs(0,uv0); combined.SetUVs(1,uv1); combined.SetColors(colors); combined.boneWeights=weights.ToArray(); combined.bindposes=bindPoses.ToArray(); combined.subMeshCount=materials.Count;
  for (int i=0;i<indices.Count;i++) combined.SetTriangles(indices[i],i);
  combined.RecalculateBounds();
  var holder=new GameObject("ShineFix unified crew"); holder.layer=0; holder.transform.SetParent(rig.root.transform,false);
  // Bounds are a fixed 6-unit cube around the rig root, with offscreen updates on. Per-rig culling
  // comes from CrewVisible through the members' logical visibility instead.
  var renderer=holder.AddComponent<SkinnedMeshRenderer>(); renderer.sharedMesh=combined; renderer.bones=bones.ToArray(); renderer.rootBone=rig.root.transform; renderer.sharedMaterials=materials.ToArray(); renderer.quality=SkinQuality.Bone4; renderer.updateWhenOffscreen=true; renderer.localBounds=new Bounds(Vector3.zero,Vector3.one*6f); renderer.shadowCastingMode=ShadowCastingMode.Off; renderer.receiveShadows=true;
  // Crew use CrewPaneClearance, which raises the clearance for the two tight-window parts.
  var properties=new MaterialPropertyBlock(); properties.SetFloat("_ShineFixInteriorOwner",projection.OwnerId(cabin.part)); properties.SetFloat("_InteriorPaneClearance",CrewPaneClearance(cabin.part)); renderer.SetPropertyBlock(properties);
  rig.combinedMesh=combined; rig.combined=renderer; rig.members.AddRange(eligible);
  var drawn=new HashSet<Transform>();
  // Marks every copied transform from each used bone up to the rig root. Joints outside this set
  // are marked not unified, and SyncRig skips them while the merged renderer exists.
  foreach (var bone in bones) for (var item=bone; item!=null&&item!=rig.root.transform; item=item.parent) drawn.Add(item);
  // RigJoint is a struct, so the changed copy is written back into the list.
  for (int i=0;i<rig.joints.Count;i++) { var joint=rig.joints[i]; joint.unified=drawn.Contains(joint.copy); rig.joints[i]=joint; }
  return true;
 }
 /// <summary>
 /// Rebuilds or refreshes each rig's merged renderer. A rig is rebuilt when meshDirty is set or
 /// when the combine or rigid-face option changed since its last build. Afterwards the merged
 /// renderer is enabled only while some member is logically visible.
 /// </summary>
 void RefreshCrewMeshes(Cabin cabin) {
  foreach (var rig in cabin.crewRigs.Values) {
   // A rig whose actor was destroyed stops drawing but is kept until its references are released.
   if (rig.actor==null) { if (rig.combined!=null) rig.combined.enabled=false; continue; }
   if (rig.meshDirty||rig.combinedMode!=Runtime.Options.combineCrewMeshes||rig.rigidFaceMode!=Runtime.Options.rigidCrewFaceAttachments) {
    // Old merged state is discarded and frame is reset, so SyncRig copies every joint now and the
    // copied joints match the current source pose before the merged renderer binds to them.
    DisposeCrewMesh(rig); rig.frame=-1; SyncRig(cabin,rig); rig.meshDirty=false; rig.combinedMode=Runtime.Options.combineCrewMeshes; rig.rigidFaceMode=Runtime.Options.rigidCrewFaceAttachments;
    if (rig.combinedMode) BuildCrewMesh(cabin,rig);
    // Members of a merged renderer lose their own proxy objects and become compact. When merging
    // failed or is off, the compact visuals of the rig get separate proxies again.
    if (rig.combined!=null) { foreach (var visual in rig.members) RetireCrewProxy(visual); }
    else foreach (var visual in cabin.visuals) if (visual.rig==rig&&visual.compactCrew) RealizeCrewProxy(visual);
   }
   if (rig.combined==null) continue; combinedCrewRenderers++; combinedCrewSources+=rig.members.Count;
   // Member proxies stay disabled, and the rig counts as visible if any member is.
   bool visible=false; foreach (var visual in rig.members) { if (visual.proxy!=null) visual.proxy.enabled=false; visible|=visual.logicalVisible; }
   // Joints are synced only for visible rigs, and poseFrame records that the members' pose is
   // current this frame.
   if (visible) { SyncRig(cabin,rig); foreach (var visual in rig.members) visual.poseFrame=Time.frameCount; }
   rig.combined.enabled=visible;
  }
 }
 /// <summary>
 /// Destroys a crew visual's own proxy object and marks it compact, so it draws only through the
 /// rig's merged renderer. propertiesInitialized is cleared so CopyProperties runs fully once a
 /// proxy exists again.
 /// </summary>
 static void RetireCrewProxy(Visual visual) { if (visual.proxy!=null) visual.proxy.enabled=false; if (visual.go!=null) { visual.go.SetActive(false); UnityEngine.Object.Destroy(visual.go); } visual.go=null; visual.proxy=null; visual.filter=null; visual.gpuSkin=null; visual.rigidSkin=false; visual.compactCrew=true; visual.propertiesInitialized=false; }
 /// <summary>
 /// Gives a compact crew visual its own proxy again, parented to the copy of its source transform.
 /// It becomes a MeshRenderer on the bone when TryRigidSkin succeeds. Otherwise it becomes a
 /// SkinnedMeshRenderer that shares the source mesh, with every bone and the root bone swapped for
 /// their copies.
 /// </summary>
 void RealizeCrewProxy(Visual visual) {
  var rig=visual.rig; var source=visual.skin; if (rig==null||source==null) return;
  visual.go=new GameObject("ShineFix fallback crew "+source.name); visual.go.layer=0; visual.go.transform.SetParent(rig.map[source.transform],false); visual.compactCrew=false;
  if (!TryRigidSkin(visual)) {
   var skin=visual.go.AddComponent<SkinnedMeshRenderer>(); skin.sharedMesh=source.sharedMesh; var bones=source.bones; for (int j=0;j<bones.Length;j++) bones[j]=rig.map[bones[j]]; skin.bones=bones; skin.rootBone=source.rootBone==null?null:rig.map[source.rootBone]; skin.localBounds=source.localBounds; skin.quality=source.quality; skin.updateWhenOffscreen=true; visual.gpuSkin=skin; visual.proxy=skin;
  }
  // The object starts active only if the visual is logically visible, and positioned is cleared so
  // the next LateUpdate pass places it.
  visual.proxy.sharedMaterials=visual.drawMaterials; visual.proxy.shadowCastingMode=ShadowCastingMode.Off; visual.proxy.receiveShadows=true; CopyProperties(visual); SyncRigSkin(visual); visual.go.SetActive(visual.logicalVisible); visual.positioned=false;
 }
 /// <summary>
 /// Recursively copies only the required children of source under copy. Each one is recorded as a
 /// RigJoint with its starting local pose, so SyncRig can later copy only changed values. Every
 /// visited source transform, the actor root included, enters map.
 /// </summary>
 static void CopyRigChildren(CrewRig rig,Transform source,Transform copy) {
  rig.map.Add(source,copy);
  foreach (Transform child in source) {
   if (!rig.required.Contains(child)) continue; GameObject copiedChild=new GameObject(child.name); copiedChild.layer=0; var childTransform=copiedChild.transform; childTransform.SetParent(copy,false);
   childTransform.localPosition=child.localPosition; childTransform.localRotation=child.localRotation; childTransform.localScale=child.localScale;
   rig.joints.Add(new RigJoint { source=child, copy=childTransform, parentSource=source, position=childTransform.localPosition, rotation=childTransform.localRotation, scale=childTransform.localScale });
   CopyRigChildren(rig,child,childTransform);
  }
 }
 /// <summary>
 /// Finds or creates the copied rig for the Kerbal above source. It returns null for static-empty
 /// cabins, when animation-only crew are off, when no Kerbal is above, or when a skinned source has
 /// no mesh or has bones outside that Kerbal. On success the rig's reference count rises and its
 /// merged mesh is marked for rebuild.
 /// </summary>
 CrewRig Rig(Cabin cabin,Renderer source) {
  if (cabin.staticEmpty||!Runtime.Options.animationOnlyCrew) return null; var actor=source.GetComponentInParent<Kerbal>(); if (actor==null) return null;
  var sourceSkin=source as SkinnedMeshRenderer;
  if (sourceSkin!=null) {
   if (sourceSkin.sharedMesh==null) return null;
   foreach (var bone in sourceSkin.bones) if (bone==null||!bone.IsChildOf(actor.transform)) return null;
   if (sourceSkin.rootBone!=null&&!sourceSkin.rootBone.IsChildOf(actor.transform)) return null;
  }
  CrewRig rig;
  if (!cabin.crewRigs.TryGetValue(actor,out rig)) {
   // The first renderer of a new actor builds the whole rig. Every renderer transform, bone and
   // root bone of the actor is required along with its ancestors, and then only that part of the
   // hierarchy is copied.
   rig=new CrewRig { actor=actor, root=new GameObject("ShineFix animation-only crew "+actor.name) }; rig.root.layer=0; rig.root.transform.SetParent(cabin.root.transform,false);
   foreach (var renderer in actor.GetComponentsInChildren<Renderer>(true)) {
    rig.sources.Add(renderer); Require(rig,renderer.transform);
    if (renderer is SkinnedMeshRenderer skin) { foreach (var bone in skin.bones) Require(rig,bone); Require(rig,skin.rootBone); }
   }
   CopyRigChildren(rig,actor.transform,rig.root.transform);
   cabin.crewRigs.Add(actor,rig); crewRigCount++;
  }
  // Renderers that appeared under the actor after the rig was built are not in map, so they get no
  // rig.
  if (!rig.map.ContainsKey(source.transform)) return null;
  if (sourceSkin!=null) { foreach (var bone in sourceSkin.bones) if (!rig.map.ContainsKey(bone)) return null; if (sourceSkin.rootBone!=null&&!rig.map.ContainsKey(sourceSkin.rootBone)) return null; }
  rig.references++; rig.meshDirty=true; return rig;
 }
 /// <summary>
 /// Adds joint and its ancestors up to the actor. The walk stops at the actor, at a transform
 /// outside it, or at the first transform already present, because that one's ancestors were added
 /// with it.
 /// </summary>
 static void Require(CrewRig rig,Transform joint) { while (joint!=null&&joint.IsChildOf(rig.actor.transform)&&rig.required.Add(joint)&&joint!=rig.actor.transform) joint=joint.parent; }
 /// <summary>
 /// Copies the source Kerbal's current pose onto the rig at most once per frame. The rig root gets
 /// the actor's pose relative to the cabin model. Each joint copies only the local position,
 /// rotation or scale that differs from its cached value. A joint whose source was reparented moves
 /// to the copy of its new parent when that parent is mapped.
 /// </summary>
 static void SyncRig(Cabin cabin,CrewRig rig) {
  if (rig.frame==Time.frameCount||rig.actor==null) return; rig.frame=Time.frameCount;
  NativeVisualTransform.Local(rig.root.transform,Relative(cabin,rig.actor.transform));
  for (int i=0;i<rig.joints.Count;i++) {
   // While a merged renderer exists, joints not under any drawn bone are left alone. Joints with a
   // destroyed source or copy are skipped.
   var joint=rig.joints[i]; if (rig.combined!=null&&!joint.unified) continue; if (joint.source==null||joint.copy==null) continue;
   var source=joint.source; var copy=joint.copy; var parent=source.parent;
   if (parent!=joint.parentSource) { joint.parentSource=parent; if (parent!=null&&rig.map.TryGetValue(parent,out var mappedParent)) copy.SetParent(mappedParent,false); }
   var position=source.localPosition; var scale=source.localScale; var rotation=source.localRotation;
   if (!joint.position.Equals(position)) { copy.localPosition=position; joint.position=position; }
   if (!joint.rotation.Equals(rotation)) { copy.localRotation=rotation; joint.rotation=rotation; }
   if (!joint.scale.Equals(scale)) { copy.localScale=scale; joint.scale=scale; }
   // The struct is written back so the cached values persist.
   rig.joints[i]=joint;
  }
 }
 /// <summary>
 /// Drops one reference from the visual's rig and marks its merged mesh dirty. The last release
 /// removes the rig from the cabin, forgets its visibility query, and destroys the merged renderer
 /// and the copied hierarchy.
 /// </summary>
 void ReleaseRig(Visual visual) {
  var rig=visual.rig; if (rig==null) return; visual.rig=null; rig.meshDirty=true; if (--rig.references!=0) return;
  if (crewVisibility!=null) crewVisibility.Forget(rig); visual.cabin.crewRigs.Remove(rig.actor); crewRigCount--; DisposeCrewMesh(rig);
  if (rig.root!=null) { rig.root.SetActive(false); UnityEngine.Object.Destroy(rig.root); }
 }
 /// <summary>
 /// Marks a crew visual's pose current. Merged and rigid visuals follow their bones without extra
 /// work. A separate GPU skin copy needs bounds and blend shape weights copied from the source on
 /// each call, so gpuSkin must be set on that path.
 /// </summary>
 static void SyncRigSkin(Visual visual) {
  if (visual.rig != null && visual.rig.combined != null) { visual.poseFrame=Time.frameCount; return; }
  if (visual.rigidSkin) { visual.poseFrame=Time.frameCount; return; }
  var source=visual.skin; var copy=visual.gpuSkin; copy.localBounds=source.localBounds; var mesh=source.sharedMesh;
  for (int j=0;j<mesh.blendShapeCount;j++) copy.SetBlendShapeWeight(j,source.GetBlendShapeWeight(j));
  visual.poseFrame=Time.frameCount;
 }
 /// <summary>
 /// Per-joint cache in CrewRig.joints. Because it is a struct, any change must be stored back by
 /// index.
 /// </summary>
 struct RigJoint { internal Transform source, copy, parentSource; internal Vector3 position,scale; internal Quaternion rotation; internal bool unified; }
 /// <summary>
 /// Decides once per frame whether a rig can be seen. The bounds of each active source renderer are
 /// moved into the space given by fromIva and merged. A rig with no active renderer counts as
 /// visible; otherwise CrewVisibility judges the merged box against the camera planes.
 /// </summary>
 bool CrewVisible(Cabin cabin,CrewRig rig,Matrix4x4 fromIva) {
  if (rig.visibilityFrame==Time.frameCount) return rig.visible; rig.visibilityFrame=Time.frameCount;
  var bounds=new Bounds(); bool found=false;
  foreach (var renderer in rig.sources) {
   if (renderer==null||!renderer.gameObject.activeInHierarchy) continue; var local=renderer.bounds; var e=local.extents;
   // Moves an axis-aligned box through a matrix by transforming each extent axis and summing the
   // absolute components. Extents (1,2,0) under a 90 degree turn about z become (2,1,0), and the
   // result is doubled because Bounds takes a size.
   var ax=fromIva.MultiplyVector(new Vector3(e.x,0,0)); var ay=fromIva.MultiplyVector(new Vector3(0,e.y,0)); var az=fromIva.MultiplyVector(new Vector3(0,0,e.z));
   var remapped=new Bounds(fromIva.MultiplyPoint3x4(local.center),new Vector3(Mathf.Abs(ax.x)+Mathf.Abs(ay.x)+Mathf.Abs(az.x),Mathf.Abs(ax.y)+Mathf.Abs(ay.y)+Mathf.Abs(az.y),Mathf.Abs(ax.z)+Mathf.Abs(ay.z)+Mathf.Abs(az.z))*2f);
   if (found) bounds.Encapsulate(remapped); else { bounds=remapped; found=true; }
  }
  // planes holds the main camera frustum filled in LateUpdate.
  rig.visible=!found||crewVisibility.Visible(rig,bounds,planes);
  if (rig.visible) visibleCrewLastFrame++; else hiddenCrewLastFrame++;
  return rig.visible;
 }
 // IVA Scale Controller's camera scan can briefly find no renderers inside a tiny native avatar, which also
 // removes its windows from the projection depth mask. Preserve correct external crew silhouettes during that pass.
 internal void RevealCrewForCamera() {
  foreach (var cabin in cabins.Values) if (cabin.root!=null&&cabin.root.activeInHierarchy) foreach (var visual in cabin.visuals) {
   // Skips non-crew visuals, visuals not eligible this frame, and non-compact visuals that have no
   // proxy object.
   if (visual.rig==null||!visual.eligible||(visual.go==null&&!visual.compactCrew)) continue;
   if (!visual.rig.visible) { visual.rig.visible=true; visual.rig.frame=-1; SyncRig(cabin,visual.rig); }
   if (visual.rig.combined!=null) visual.rig.combined.enabled=true;
   if (visual.go!=null&&!visual.go.activeSelf) visual.go.SetActive(true);
   visual.logicalVisible=true; CopyProperties(visual); if (visual.compactCrew) visual.poseFrame=Time.frameCount; else if (visual.rigidSkin||visual.gpuSkin!=null) SyncRigSkin(visual);
  }
 }
 /// <summary>
 /// A crew change can skip a full geometry sync only under these conditions: the cabin is a
 /// snapshot, window actors are external, no native crew renderer is mirrored, and every crew
 /// member has a window actor bound to that member's own native Kerbal.
 /// </summary>
 static bool CanRefreshCrewOnly(Cabin cabin) {
  if (!cabin.staticGeometry||!WindowCrewActors.External) return false;
  foreach (var v in cabin.visuals) if (v.nativeCrew) return false;
  foreach (var c in cabin.part.protoModuleCrew) { var w=WindowCrewActors.For(c); if (w==null||w.native==null||w.native!=c.KerbalRef) return false; }
  return true;
 }
 /// <summary>
 /// Catches up on appearance changes when a cabin returns or is flagged. Window crew materials and
 /// each visual's materials and property blocks are refreshed. A change in whether the source has
 /// its own block alters batch eligibility, so batching is marked dirty. Snapshot cabins also
 /// recompute static visibility, lamps, batches and readiness.
 /// </summary>
 void RefreshReturningCabin(Cabin cabin) {
  if (!cabin.appearanceDirty) return; RefreshWindowMaterials(cabin);
  foreach (var visual in cabin.visuals) if (visual.source!=null) { var previous=visual.hadProperties; RefreshMaterials(visual); CopyProperties(visual); if (previous!=visual.hadProperties) cabin.batchesDirty=true; if (cabin.staticGeometry) visual.staticVisible=StaticEnabled(visual.source,cabin.model.transform,cabin.canonical,cabin.variantObjects); }
  if (cabin.staticGeometry) { RefreshLights(cabin); RefreshBatches(cabin); CommitStaticVisuals(cabin); }
  cabin.appearanceDirty=false;
 }
 /// <summary>
 /// A visual must go when its renderer was destroyed, when its Kerbal is now drawn as a window
 /// character, or when its Kerbal has no crew record or is no longer crew of this part.
 /// </summary>
 bool Departed(Cabin cabin,Visual visual) { if (visual.source == null) return true; var actor=NativeCrewAncestor(visual.source.transform); if (actor!=null&&WindowCrewActors.For(actor.protoCrewMember)!=null) return true; return actor!=null&&(actor.protoCrewMember==null||!cabin.part.protoModuleCrew.Contains(actor.protoCrewMember)); }
 /// <summary>
 /// Full resync after geometry or crew changes. Departed visuals and those whose mesh changed are
 /// removed. Then every renderer under the model is offered to AddVisual, which ignores sources
 /// already present.
 /// </summary>
 void SyncGeometry(Cabin cabin) {
  cabin.staticAttached=false; cabin.worldSet=false; RefreshWindowCrew(cabin); cabin.poses.Clear(); cabin.batchesDirty=true; geometryRefreshes++; bool repairedBatches=false;
  // Batches in a snapshot cabin point at member visuals, so they are torn down once before the
  // first removal. Batching keys are reset so RefreshBatches regroups.
  for (int i=cabin.visuals.Count-1;i>=0;i--) { var v=cabin.visuals[i]; if (Departed(cabin,v)||SourceGeometry(v.source)!=v.sourceGeometry) { if (cabin.staticGeometry&&!repairedBatches) { DisposeBatches(cabin); foreach (var visual in cabin.visuals) visual.batchingKnown=false; repairedBatches=true; } cabin.sources.Remove(v.source); DisposeVisual(v); cabin.visuals.RemoveAt(i); } }
  discoveryRenderers.Clear();
  cabin.model.GetComponentsInChildren(true,discoveryRenderers);
  foreach (var source in discoveryRenderers) AddVisual(cabin,source);
  // sourceRendererCount counts only the mesh and skinned renderers among those found.
  cabin.sourceRendererCount=0; foreach (var source in discoveryRenderers) if (source is MeshRenderer||source is SkinnedMeshRenderer) cabin.sourceRendererCount++;
  // RealVirtuality's live renderers are not discoverable from KSP's immutable static snapshot; this hook is read-only and
  // is used only while a RealVirtuality bridge is actually active.
  if (!cabin.staticEmpty&&Runtime.Options.freeIvaBridge&&Runtime.ExtraInteriorRenderers!=null) foreach (var source in Runtime.ExtraInteriorRenderers(cabin.model)) AddVisual(cabin,source);
  if (cabin.staticGeometry) { RefreshBatches(cabin); CommitStaticVisuals(cabin); }
 }
 /// <summary>
 /// Moves a cabin between live mirroring and static-empty mode. Going empty drops crew visuals,
 /// bakes skinned meshes once, places each proxy at its static model pose and recomputes static
 /// visibility. Going live restores skin references and lets LateUpdate place the proxies. Either
 /// way the part is queued for rebuild and batching keys are reset.
 /// </summary>
 void SwitchMode(Cabin cabin,bool empty) {
  modeTransitions++; DisposeBatches(cabin); cabin.staticEmpty=empty; cabin.worldSet=false; cabin.staticAttached=false; cabin.staticReady=false;
  // A snapshot root may have been parented to the part by PositionStaticRoot; it is moved back
  // under this component, keeping its world pose.
  if (cabin.root!=null&&cabin.root.transform.parent!=transform) cabin.root.transform.SetParent(transform,true);
  if (empty) cabin.staticScale=Vector3.Scale(cabin.model.transform.lossyScale,cabin.canonical?OverrideVector(cabin.part,"scaleAll",Vector3.one):Vector3.one);
  for (int i=cabin.visuals.Count-1;i>=0;i--) {
   var v=cabin.visuals[i]; if (v.source==null||empty&&v.source.GetComponentInParent<Kerbal>()!=null) { cabin.sources.Remove(v.source); DisposeVisual(v); cabin.visuals.RemoveAt(i); continue; }
   var skin=v.source as SkinnedMeshRenderer;
   if (empty) { if (skin!=null) { skin.BakeMesh(v.baked); skin.updateWhenOffscreen=v.oldOffscreen; v.skin=null; v.filter.sharedMesh=v.baked; } var relative=StaticRelative(cabin,v.source.transform); NativeVisualTransform.Local(v.go.transform,relative); v.relative=relative; v.positioned=true; v.staticVisible=StaticEnabled(v.source,cabin.model.transform,cabin.canonical,cabin.variantObjects); CopyProperties(v); }
   else { v.skin=skin; if (skin!=null) v.oldOffscreen=skin.updateWhenOffscreen; v.positioned=false; }
   v.batchingKnown=false;
  }
  // Lamps are created only if the cabin has none yet.
  if (empty&&CabinLightsEnabled(cabin)&&cabin.lamps.Count==0) CreateLights(cabin);
  dirtyParts.Add(cabin.part); cabin.sourceRendererCount=-1;
 }
 /// <summary>
 /// Uses the crew assignment dialog's current manifest when there is one, otherwise
 /// ShipConstruction.ShipManifest.
 /// </summary>
 static VesselCrewManifest EditorManifest() {
  var dialog=KSP.UI.CrewAssignmentDialog.Instance; var manifest=dialog==null?null:dialog.CurrentManifestUnsafe; return manifest??ShipConstruction.ShipManifest;
 }
 /// <summary>
 /// Keeps one baked exterior preview per occupied external seat in the editor, and clears all of
 /// them outside the editor or when disabled.
 /// </summary>
 void RefreshExteriorSeats() {
  if (!HighLogic.LoadedSceneIsEditor || !Runtime.IsEnabled || EditorLogic.fetch==null || EditorLogic.fetch.ship==null) { ClearExteriorSeats(); return; }
  var manifest=EditorManifest(); currentExteriorSeats.Clear();
  if (manifest!=null) foreach (var part in EditorLogic.fetch.ship.parts) {
   if (part==null||part.CrewCapacity==0) continue; int index=0;
   // Seats are matched to crew by order among KerbalSeat modules. The part manifest is fetched at
   // the first seat, the n-th seat takes entry n, and a seat past the end of the list stops the
   // walk. A seat with no crew or no pivot transform is skipped and so loses any preview.
   for (int module=0;module<part.Modules.Count;module++) { var seat=part.Modules[module] as KerbalSeat; if (seat==null) continue; if (index==0) { var partManifest=manifest.GetPartCrewManifest(part.craftID); if (partManifest==null) break; partManifest.GetPartCrew(ref exteriorAssignment); } if (index>=exteriorAssignment.Length) break; var assigned=exteriorAssignment[index++]; var pivot=assigned==null?null:part.FindModelTransform(seat.seatPivotName); if (pivot==null) continue;
    currentExteriorSeats.Add(seat); RefreshExteriorSeat(seat,pivot,assigned); }
  }
  removedExteriorSeats.Clear();
  // Previews are removed in a second pass because the dictionary cannot change while it is
  // enumerated.
  foreach (var pair in exteriorSeats) if (!currentExteriorSeats.Contains(pair.Key)) { DisposeEditorSeat(pair.Value); removedExteriorSeats.Add(pair.Key); }
  foreach (var seat in removedExteriorSeats) exteriorSeats.Remove(seat);
 }
 /// <summary>
 /// Rebuilds a seat preview when the crew member, suit or helmet state changed, or when the preview
 /// is no longer under the pivot. A failed build is removed and reported, so the next refresh tries
 /// again.
 /// </summary>
 void RefreshExteriorSeat(KerbalSeat seat,Transform pivot,ProtoCrewMember assigned) {
  EditorSeatPreview preview;
  if (exteriorSeats.TryGetValue(seat,out preview)) {
   if (!SameAssignment(preview,assigned)||preview.exterior!=null&&preview.exterior.transform.parent!=pivot) { DisposeEditorSeat(preview); preview=null; }
  }
  if (preview==null) {
   preview=new EditorSeatPreview { assigned=assigned, copy=new ProtoCrewMember(assigned) { KerbalRef=null, seatIdx=0 }, exteriorMeshes=new List<Mesh>() };
   exteriorSeats[seat]=preview; SyncEditorInventory(preview);
   try { BuildExteriorSeat(seat,pivot,preview); } catch (Exception e) { DisposeEditorSeat(preview); exteriorSeats.Remove(seat); owner.Warn("Editor external seat "+assigned.name+": "+e); }
  }
  SyncEditorInventory(preview);
 }
 /// <summary>
 /// Builds a static seated figure. The EVA part prefab is instantiated under an inactive object and
 /// posed by sampling its seat idle clip at its start time. Every enabled skinned renderer that is
 /// authored active is baked into a new mesh under the seat pivot. Throws when nothing was baked;
 /// the posed copy is always destroyed.
 /// </summary>
 void BuildExteriorSeat(KerbalSeat seat,Transform pivot,EditorSeatPreview preview) {
  // poseSource stays inactive, so the instantiated prefab is never active in the scene.
  var info=PartLoader.getPartInfoByName(preview.copy.GetKerbalEVAPartName()); var poseSource=new GameObject("ShineFix external seat pose source"); poseSource.SetActive(false);
  try {
   // animation.start is scaled by the clip length to give the sample time in seconds.
   var actor=UnityEngine.Object.Instantiate(info.partPrefab.gameObject,poseSource.transform,false); actor.transform.localPosition=Vector3.zero; actor.transform.localRotation=Quaternion.identity; var kerbalEva=actor.GetComponent<KerbalEVA>(); var animation=kerbalEva.Animations.seatIdle; var clip=actor.GetComponent<Animation>().GetClip(animation.animationName); clip.SampleAnimation(actor,clip.length*animation.start);
   var holder=new GameObject("ShineFix external seat "+preview.assigned.name); preview.exterior=holder; holder.layer=seat.part.gameObject.layer; holder.transform.SetParent(pivot,false); holder.transform.localScale=actor.transform.localScale;
   foreach (var source in actor.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
    if (!source.enabled||source.sharedMesh==null||!AuthoredActive(source.transform,actor.transform)||source.GetComponentInParent<Camera>()!=null) continue;
    // Each copy keeps its source's pose relative to the actor root.
    var copy=new GameObject(source.name); copy.layer=holder.layer; copy.transform.SetParent(holder.transform,false); NativeVisualTransform.Local(copy.transform,actor.transform.worldToLocalMatrix*source.transform.localToWorldMatrix);
    var mesh=new Mesh(); preview.exteriorMeshes.Add(mesh); source.BakeMesh(mesh); copy.AddComponent<MeshFilter>().sharedMesh=mesh; copy.AddComponent<MeshRenderer>().sharedMaterials=source.sharedMaterials;
   }
   if (preview.exteriorMeshes.Count==0) throw new InvalidOperationException("The EVA prefab has no visible seated geometry.");
  } finally { UnityEngine.Object.Destroy(poseSource); }
 }
 /// <summary>
 /// Checks activeSelf rather than activeInHierarchy, because the whole copy sits under an inactive
 /// parent.
 /// </summary>
 static bool AuthoredActive(Transform source,Transform root) { for (var item=source; item!=root; item=item.parent) if (!item.gameObject.activeSelf) return false; return true; }
 void ClearExteriorSeats() { foreach (var preview in exteriorSeats.Values) DisposeEditorSeat(preview); exteriorSeats.Clear(); currentExteriorSeats.Clear(); removedExteriorSeats.Clear(); }
 /// <summary>
 /// A null assignment never matches, so an emptied seat drops its preview.
 /// </summary>
 static bool SameAssignment(EditorSeatPreview preview,ProtoCrewMember assigned) { return assigned!=null&&preview.assigned==assigned&&preview.copy.suit==assigned.suit&&preview.copy.hasHelmetOn==assigned.hasHelmetOn; }
 /// <summary>
 /// Spawns a hidden Kerbal from a copy of the crew record. It is parked 10000 units below this
 /// object with rendering forced off and animators always running, and it counts as ready 1.5 s
 /// later. A spawn failure leaves the preview without a source.
 /// </summary>
 EditorSeatPreview CreateEditorSeat(Part part,ProtoCrewMember assigned,int index,bool helmet) {
  var preview=new EditorSeatPreview { assigned=assigned, copy=new ProtoCrewMember(assigned) { KerbalRef=null, seatIdx=index }, ready=Time.realtimeSinceStartup+1.5f }; SyncEditorInventory(preview);
  Kerbal source=null;
  try {
   source=ProtoCrewMember.Spawn(preview.copy); preview.source=source; source.transform.SetParent(transform,false); source.transform.localPosition=Vector3.down*10000f; source.InPart=part; source.ShowHelmet(helmet);
   foreach (var renderer in source.GetComponentsInChildren<Renderer>(true)) renderer.forceRenderingOff=true;
   foreach (var animator in source.GetComponentsInChildren<Animator>(true)) animator.cullingMode=AnimatorCullingMode.AlwaysAnimate;
  } catch (Exception e) { RetireEditorSource(preview); owner.Warn("Editor crew "+assigned.name+": "+e); }
  return preview;
 }
 /// <summary>
 /// Builds editor window characters for each seat of the part's native internal prefab. A seat's
 /// preview is replaced when its crew entry changes. Once the spawned source is ready, a character
 /// is prepared from it and posed at seat pose times kerbal offset times seat anchor. The source is
 /// retired whether that worked or not.
 /// </summary>
 void RefreshEditorCrew(Cabin cabin) {
  if (!WindowCrewActors.Available) return;
  var manifest=EditorManifest(); var partManifest=manifest==null?null:manifest.GetPartCrewManifest(cabin.part.craftID);
  if (partManifest==null) { DisposeEditorCrew(cabin); return; }
  var model=NativeInternalPrefab(cabin.part)??cabin.model;
  // The seat array is sized once from the model's seat list.
  if (cabin.editorSeats==null) cabin.editorSeats=new EditorSeatPreview[model.seats.Count];
  // The array is cleared before refilling, so a shorter crew list leaves no stale entries.
  if (cabin.editorAssignments!=null) Array.Clear(cabin.editorAssignments,0,cabin.editorAssignments.Length);
  partManifest.GetPartCrew(ref cabin.editorAssignments);
  for (int i=0;i<cabin.editorSeats.Length;i++) {
   var assigned=i<cabin.editorAssignments.Length?cabin.editorAssignments[i]:null;
   var preview=cabin.editorSeats[i];
   if (preview!=null&&!SameAssignment(preview,assigned)) { DisposeEditorSeat(preview); preview=null; cabin.editorSeats[i]=null; }
   var seat=model.seats[i];
   if (assigned==null||seat==null||seat.seatTransform==null) continue;
   if (preview==null) preview=cabin.editorSeats[i]=CreateEditorSeat(cabin.part,assigned,i,seat.allowCrewHelmet);
   SyncEditorInventory(preview);
   // After the first attempt the source is gone, so each preview is prepared at most once.
   if (preview.source==null||Time.realtimeSinceStartup<preview.ready) continue;
   WindowCrewActors.Character editorCharacter=null;
   try {
    editorCharacter=WindowCrewActors.PrepareEditor(preview.source);
    var seatPose=StaticRelative(cabin,model,seat.seatTransform);
    var kerbalOffset=Matrix4x4.TRS(seat.kerbalOffset,Quaternion.identity,Vector3.Scale(preview.source.transform.localScale,seat.kerbalScale));
    preview.character=CreateWindowCharacter(cabin,editorCharacter,seatPose*kerbalOffset*Matrix4x4.Translate(editorCharacter.seatAnchor));
   } catch (Exception error) { if (editorCharacter!=null) WindowCrewActors.ReleaseMaterials(editorCharacter); owner.Warn("Editor IVA crew "+assigned.name+": "+error); }
   finally { RetireEditorSource(preview); }
  }
 }
 /// <summary>
 /// Copies the inventory node only when the crew member's node reference changes.
 /// </summary>
 static void SyncEditorInventory(EditorSeatPreview preview) { var inventory=preview.assigned.InventoryNode; if (preview.inventory==inventory) return; preview.inventory=inventory; preview.copy.InventoryNode=inventory?.CreateCopy(); }
 /// <summary>
 /// Destroys the hidden spawned Kerbal and unlinks it from the copied crew record.
 /// </summary>
 static void RetireEditorSource(EditorSeatPreview preview) { if (preview.source!=null) { preview.source.gameObject.SetActive(false); UnityEngine.Object.Destroy(preview.source.gameObject); preview.source=null; preview.copy.KerbalRef=null; } }
 /// <summary>
 /// Releases every resource a preview can own: the spawned source, the exterior object and its
 /// baked meshes, and the window character with its prepared materials.
 /// </summary>
 void DisposeEditorSeat(EditorSeatPreview preview) { RetireEditorSource(preview); if (preview.exterior!=null) { preview.exterior.SetActive(false); UnityEngine.Object.Destroy(preview.exterior); preview.exterior=null; } if (preview.exteriorMeshes!=null) { foreach (var mesh in preview.exteriorMeshes) UnityEngine.Object.Destroy(mesh); preview.exteriorMeshes.Clear(); } if (preview.character!=null) { ReleaseWindowCharacter(preview.character); WindowCrewActors.ReleaseMaterials(preview.character.data); } }
 void DisposeEditorCrew(Cabin cabin) { if (cabin.editorSeats==null) return; foreach (var preview in cabin.editorSeats) if (preview!=null) DisposeEditorSeat(preview); cabin.editorSeats=null; }
 /// <summary>
 /// Two part names with tight windows get adjusted crew clearance, head scale and head inset.
 /// </summary>
 static bool HasTightMk1Window(Part part) { var partName=part.partInfo.name; return partName=="mk1pod.v2"||partName=="Mark2Cockpit"; }
 /// <summary>
 /// Crew clearance is at least 0.01 in those parts, so the default of -0.01 becomes 0.01.
 /// </summary>
 static float CrewPaneClearance(Part part) { float clearance=PaneClearance(part); return HasTightMk1Window(part)?Mathf.Max(.01f,clearance):clearance; }
 /// <summary>
 /// Nearest Kerbal component at or above source, or null.
 /// </summary>
 static Kerbal NativeCrewAncestor(Transform source) { for (var item=source; item!=null; item=item.parent) { var actor=item.GetComponent<Kerbal>(); if (actor!=null) return actor; } return null; }
 /// <summary>
 /// Head inset per part; zero for every other part.
 /// </summary>
 static float CrewHeadInset(Part part) { var partName=part.partInfo.name; return partName=="Mark2Cockpit"?.045f:partName=="mk1pod.v2"?.025f:0f; }
 /// <summary>
 /// Shared material pair for window crew: a private copy of the source, used for matching, and the
 /// drawn material.
 /// </summary>
 sealed class WindowMaterial { internal Material source,visual; internal int references; }
 /// <summary>
 /// A window character draws a prepared crew mesh through one MeshRenderer; materials holds its
 /// references into the shared cache.
 /// </summary>
 sealed class WindowCharacter { internal WindowCrewActors.Character data; internal GameObject root; internal MeshRenderer renderer; internal PortraitCrewPose portraitPose; internal bool portraitPoseFailed; internal readonly List<WindowMaterial> materials=new List<WindowMaterial>(); }
 /// <summary>
 /// Optional live portrait pose that mirrors the native Kerbal's renderers. frame and hasPose
 /// memoise TryUpdatePortraitCrewPose.
 /// </summary>
 sealed class PortraitCrewPose { internal GameObject root; internal bool hasPose; internal readonly List<Visual> visuals=new List<Visual>(); internal int frame=-1; }
 /// <summary>
 /// Returns a shared window crew material matching source and adds a reference. On a miss, the
 /// projection builds an interior material, its property values are copied onto a WindowCrew shader
 /// material, and the temporary interior material is destroyed.
 /// </summary>
 WindowMaterial WindowMaterialFor(Material source) { foreach (var item in windowMaterials) if (SameMaterial(item.source,source)) { item.references++; return item; }
  var internalMaterial=new Material(projection.InteriorShader); projection.RefreshInterior(source,internalMaterial); var mirrored=new Material(owner.ShaderNamed("ShineFix/WindowCrew")); mirrored.CopyPropertiesFromMaterial(internalMaterial);
  // Copying properties cannot preserve keywords. Transfer the shared interior state onto the dedicated additive shader.
  var shader=internalMaterial.shader;
  for(int i=0;i<shader.GetPropertyCount();i++) { var name=shader.GetPropertyName(i); if (!mirrored.HasProperty(name)) continue; switch(shader.GetPropertyType(i)) { case ShaderPropertyType.Color: mirrored.SetColor(name,internalMaterial.GetColor(name)); break; case ShaderPropertyType.Vector: mirrored.SetVector(name,internalMaterial.GetVector(name)); break; case ShaderPropertyType.Texture: mirrored.SetTexture(name,internalMaterial.GetTexture(name)); mirrored.SetTextureScale(name,internalMaterial.GetTextureScale(name)); mirrored.SetTextureOffset(name,internalMaterial.GetTextureOffset(name)); break; default: mirrored.SetFloat(name,internalMaterial.GetFloat(name)); break; } }
  UnityEngine.Object.Destroy(internalMaterial); mirrored.enableInstancing=true; mirrored.name=source.name+" [ShineFix independent crew]";
  // A copy of source is stored so later matches compare against its state at creation rather than
  // a material that may change.
  var value=new WindowMaterial { source=new Material(source), visual=mirrored, references=1 }; windowMaterials.Add(value); return value; }
 /// <summary>
 /// Releases a character's portrait pose, hides and destroys its object, and drops its material
 /// references.
 /// </summary>
 void ReleaseWindowCharacter(WindowCharacter character) {
  ReleasePortraitCrewPose(character);
  if (character.renderer!=null) character.renderer.enabled=false; if (character.root!=null) { character.root.SetActive(false); UnityEngine.Object.Destroy(character.root); } ReleaseWindowMaterials(character); independentCharacters--; }
 /// <summary>
 /// A material is destroyed when its last reference goes.
 /// </summary>
 void ReleaseWindowMaterials(WindowCharacter character) { foreach (var material in character.materials) if (--material.references==0) { windowMaterials.Remove(material); UnityEngine.Object.Destroy(material.visual); UnityEngine.Object.Destroy(material.source); } character.materials.Clear(); }
 /// <summary>
 /// For characters still bound to their crew's current actor, new shared materials are acquired
 /// before the old ones are released. A material used by both keeps a reference and is not
 /// destroyed in between.
 /// </summary>
 void RefreshWindowMaterials(Cabin cabin) { foreach (var character in cabin.windowCrew.Values) if (WindowCrewActors.For(character.data.crew)==character.data) {
   var updated=new List<WindowMaterial>(); var renderers=new Material[character.data.materials.Length];
   for(int i=0;i<renderers.Length;i++) { var material=WindowMaterialFor(character.data.MaterialAt(i)); updated.Add(material); renderers[i]=material.visual; }
   ReleaseWindowMaterials(character); character.materials.AddRange(updated); character.renderer.sharedMaterials=renderers;
   if (character.portraitPose!=null) foreach (var visual in character.portraitPose.visuals) if (visual.source!=null) RefreshMaterials(visual);
  }
 }
 void DisposeWindowCrew(Cabin cabin) { foreach (var character in cabin.windowCrew.Values) ReleaseWindowCharacter(character); cabin.windowCrew.Clear(); }
 /// <summary>
 /// Drops characters whose crew left the part or whose actor changed. Then, for live-model cabins
 /// with window actors available, it adds one character for each crew member with a native Kerbal,
 /// posed at its seat anchor relative to the internal model.
 /// </summary>
 void RefreshWindowCrew(Cabin cabin) {
  var stale=new List<ProtoCrewMember>();
  foreach (var pair in cabin.windowCrew) if (!cabin.part.protoModuleCrew.Contains(pair.Key)||WindowCrewActors.For(pair.Key)!=pair.Value.data) stale.Add(pair.Key);
  foreach (var crew in stale) { ReleaseWindowCharacter(cabin.windowCrew[crew]); cabin.windowCrew.Remove(crew); }
  var internalModel=cabin.part.internalModel;
  if (cabin.staticEmpty||internalModel==null||!WindowCrewActors.Available) return;
  foreach (var crew in cabin.part.protoModuleCrew) if (!cabin.windowCrew.ContainsKey(crew)) {
   var data=WindowCrewActors.For(crew); if (data==null||data.native==null) continue;
   var local=internalModel.transform.worldToLocalMatrix*data.native.transform.localToWorldMatrix*Matrix4x4.Translate(data.seatAnchor);
   cabin.windowCrew.Add(crew,CreateWindowCharacter(cabin,data,local));
  }
 }
 /// <summary>
 /// Creates one independent character as a MeshRenderer under the cabin root, with shared window
 /// materials. Its property block carries owner id, crew clearance, crew phase, head position and
 /// head inset.
 /// </summary>
 WindowCharacter CreateWindowCharacter(Cabin cabin,WindowCrewActors.Character data,Matrix4x4 local) {
  // This part's characters get the inline seat shift and scale.
  if (cabin.part.partInfo.name=="Mark2Cockpit") local*=InlineExteriorSeat;
  var character=new WindowCharacter { data=data, root=new GameObject("ShineFix independent crew "+data.crew.name) }; character.root.layer=0; character.root.transform.SetParent(cabin.root.transform,false);
  NativeVisualTransform.Local(character.root.transform,local); var filter=character.root.AddComponent<MeshFilter>(); filter.sharedMesh=data.geometry.mesh; var renderer=character.root.AddComponent<MeshRenderer>(); character.renderer=renderer;
  var materials=new Material[data.materials.Length];
  for (int i=0;i<materials.Length;i++) { var material=WindowMaterialFor(data.MaterialAt(i)); character.materials.Add(material); materials[i]=material.visual; }
  renderer.sharedMaterials=materials; renderer.shadowCastingMode=ShadowCastingMode.Off; renderer.receiveShadows=true;
  var properties=new MaterialPropertyBlock(); properties.SetFloat("_ShineFixInteriorOwner",projection.OwnerId(cabin.part)); properties.SetFloat("_InteriorPaneClearance",CrewPaneClearance(cabin.part)); properties.SetFloat("_CrewPhase",data.phase);
  var head=data.geometry.head;
  // The w component of _CrewHead is 0.55 for the two tight-window parts and 1 elsewhere.
  properties.SetVector("_CrewHead",new Vector4(head.x,head.y,head.z,HasTightMk1Window(cabin.part)?.55f:1f)); properties.SetFloat("_CrewHeadInset",CrewHeadInset(cabin.part)); renderer.SetPropertyBlock(properties);
  independentCharacters++; return character;
 }
 /// <summary>
 /// For each window character, shows either the mirrored portrait pose or the plain character,
 /// never both. The portrait is chosen only when mirroring is on, actors are external, the native
 /// Kerbal has a visible portrait, and a pose could be built this frame.
 /// </summary>
 void UpdatePortraitCrew(Cabin cabin) {
  if (cabin.windowCrew.Count==0) return;
  bool showExternalFace=Runtime.Options.mirrorVisiblePortraits&&WindowCrewActors.External;
  foreach (var character in cabin.windowCrew.Values) {
   // Track KSP's native IVA joints rather than copying a generic forward
   // offset into a strongly swaying centrifuge. The root remains pivoted at
   // the seat anchor.
   if (!cabin.staticGeometry&&character.data.native!=null&&cabin.centrifugeRotor!=null) NativeVisualTransform.Local(character.root.transform,cabin.model.transform.worldToLocalMatrix*character.data.native.transform.localToWorldMatrix*Matrix4x4.Translate(character.data.seatAnchor));
   // The short-circuit keeps the pose from being built unless the earlier conditions hold.
   bool exposePortrait=showExternalFace&&WindowCrewActors.HasVisiblePortrait(character.data.native)&&TryUpdatePortraitCrewPose(cabin,character);
   var pose=character.portraitPose;
   if (pose!=null&&pose.root.activeSelf!=exposePortrait) pose.root.SetActive(exposePortrait);
   // The character root is active exactly when the portrait is not.
   if (character.root.activeSelf==exposePortrait) character.root.SetActive(!exposePortrait);
  }
 }
 /// <summary>
 /// Updates the portrait pose once per frame and reports whether any source renderer is active. Any
 /// exception disables portraits for this character for good and releases its pose.
 /// </summary>
 bool TryUpdatePortraitCrewPose(Cabin cabin,WindowCharacter character) {
  if (character.portraitPoseFailed) return false;
  try {
   if (character.portraitPose==null) CreatePortraitCrewPose(cabin,character);
   var pose=character.portraitPose;
   if (pose.frame==Time.frameCount) return pose.hasPose;
   var towardIva=cabin.model.transform.worldToLocalMatrix;
   var headInset=CrewHeadInset(cabin.part);
   // For this part the pose root gets the inline seat adjustment applied around the live seat
   // pose, plus the head inset along the actor's down direction. Other parts that have an inset
   // only shift.
   if (cabin.part.partInfo.name=="Mark2Cockpit") {
    var sourceTransform=character.data.native.transform;
    var live=towardIva*sourceTransform.localToWorldMatrix*Matrix4x4.Translate(character.data.seatAnchor);
    var line=Matrix4x4.Translate(towardIva.MultiplyVector(sourceTransform.TransformVector(Vector3.down*headInset)));
    NativeVisualTransform.Local(pose.root.transform,line*live*InlineExteriorSeat*live.inverse);
   } else if (headInset>0f) pose.root.transform.localPosition=towardIva.MultiplyVector(character.data.native.transform.TransformVector(Vector3.down*headInset));
   bool any=false;
   foreach (var visual in pose.visuals) {
    var source=visual.source; bool active=source!=null&&source.gameObject.activeInHierarchy; visual.proxy.enabled=active;
    if (active) {
     // Each copy follows its source's pose relative to the model, and skinned sources are baked
     // every frame.
     NativeVisualTransform.Local(visual.go.transform,towardIva*source.transform.localToWorldMatrix);
     if (source is SkinnedMeshRenderer skin) skin.BakeMesh(visual.baked);
     CopyProperties(visual); any=true; }
   }
   pose.frame=Time.frameCount; pose.hasPose=any; return any;
  } catch (Exception error) { character.portraitPoseFailed=true; ReleasePortraitCrewPose(character); owner.Warn("Portrait animation for "+character.data.crew.name+": "+error.Message); return false; }
 }
 /// <summary>
 /// Copies the mesh and skinned renderers of the native Kerbal, excluding cameras and renderers
 /// that belong to another nested Kerbal. Skinned sources get a dynamic mesh to bake into, and the
 /// root starts inactive.
 /// </summary>
 void CreatePortraitCrewPose(Cabin cabin,WindowCharacter character) {
  var native=character.data.native;
  var pose=new PortraitCrewPose { root=new GameObject("ShineFix portrait pose "+character.data.crew.name) }; character.portraitPose=pose; pose.root.SetActive(false); pose.root.transform.SetParent(cabin.root.transform,false);
  float owner=projection.OwnerId(cabin.part), clearance=CrewPaneClearance(cabin.part);
  foreach (var source in native.GetComponentsInChildren<Renderer>(true)) {
   if (!(source is MeshRenderer||source is SkinnedMeshRenderer)||source.GetComponentInParent<Camera>()!=null||source.GetComponentInParent<InternalCamera>()!=null||NativeCrewAncestor(source.transform)!=native) continue;
   var geometry=SourceGeometry(source); if (geometry==null) continue;
   var visual=new Visual { source=source, ownerId=owner, paneClearance=clearance }; pose.visuals.Add(visual);
   visual.go=new GameObject(source.name); visual.go.transform.SetParent(pose.root.transform,false); visual.filter=visual.go.AddComponent<MeshFilter>();
   if (source is SkinnedMeshRenderer) { visual.baked=new Mesh { name="ShineFix portrait skin" }; visual.baked.MarkDynamic(); geometry=visual.baked; }
   visual.filter.sharedMesh=geometry; visual.proxy=visual.go.AddComponent<MeshRenderer>(); visual.proxy.shadowCastingMode=ShadowCastingMode.Off; visual.proxy.receiveShadows=true; RefreshMaterials(visual);
  }
 }
 /// <summary>
 /// Detaches the pose from the character and destroys it along with its visuals.
 /// </summary>
 void ReleasePortraitCrewPose(WindowCharacter character) {
  var pose=character.portraitPose; if (pose==null) return; character.portraitPose=null; pose.root.SetActive(false); foreach (var visual in pose.visuals) DisposeVisual(visual); UnityEngine.Object.Destroy(pose.root);
 }
 /// <summary>
 /// Prepares cabins for a portrait camera. Window parts visible in the main view are remembered
 /// first. Every placed cabin with a window binding inside fade range and inside the portrait
 /// frustum is then made visible. Its root and hidden crew renderers are switched on and recorded
 /// so EndPortraitView can undo this.
 /// </summary>
 internal List<Part> BeginPortraitView(Camera camera) {
  // Any previous portrait pass is undone first.
  EndPortraitView();
  portraitReady.Clear(); portraitMainReady.Clear();
  foreach (var binding in owner.AllWindowBindings) if (binding.windowPart!=null&&binding.windowVisible&&!portraitMainReady.Contains(binding.windowPart)) portraitMainReady.Add(binding.windowPart);
  GeometryUtility.CalculateFrustumPlanes(camera,portraitPlanes);
  foreach (var cabin in cabins.Values) {
   if (cabin.part==null||cabin.root==null||(!cabin.worldSet&&!cabin.staticAttached)||!owner.HasWindows(cabin.part)) continue;
   bool windowVisible=false;
   foreach (var binding in owner.AllWindowBindings) if (binding.windowPart==cabin.part&&binding.renderer!=null&&binding.overlay!=null&&binding.WindowDistanceSquared(camera.transform.position)<=Runtime.Options.InteriorFadeEnd*Runtime.Options.InteriorFadeEnd&&GeometryUtility.TestPlanesAABB(portraitPlanes,binding.renderer.bounds)) { windowVisible=true; break; }
   if (!windowVisible) continue;
   portraitReady.Add(cabin.part); UpdatePortraitCrew(cabin);
   if (!cabin.root.activeSelf) { portraitRoots.Add(cabin.root); cabin.root.SetActive(true); }
   foreach (var crew in cabin.windowCrew.Values) if (crew.renderer!=null&&!crew.renderer.enabled) { portraitCrew.Add(crew.renderer); crew.renderer.enabled=true; }
  }
  owner.SetVisibleInteriors(portraitReady);
  return portraitReady;
 }
 /// <summary>
 /// Switches off what BeginPortraitView switched on and, if portraitScope is set, restores the main
 /// view's part list.
 /// </summary>
 internal void EndPortraitView() {
  foreach (var renderer in portraitCrew) if (renderer!=null) renderer.enabled=false; portraitCrew.Clear();
  foreach (var root in portraitRoots) if (root!=null) root.SetActive(false); portraitRoots.Clear();
  if (portraitScope) { owner.SetVisibleInteriors(portraitMainReady); portraitScope=false; }
 }
 /// <summary>
 /// Cached result of RigidSkin for one mesh.
 /// </summary>
 sealed class RigidSkinInfo { internal bool eligible; internal Matrix4x4 bindPose; }
 /// <summary>
 /// Decides whether a skinned mesh is in effect rigid. It must be readable and non-empty, with no
 /// blend shapes and exactly one bind pose. It needs one weight per vertex, all non-negative, only
 /// bone 0 weighted, each vertex summing to exactly 1. The bind pose must be finite, affine and
 /// non-singular. Weights (1,0,0,0) pass; any weight on bone 1 fails.
 /// </summary>
 InteriorView.RigidSkinInfo RigidSkin(Mesh mesh) {
  RigidSkinInfo known;
  if (rigidSkinMeshes.TryGetValue(mesh,out known)) return known;
  known=new RigidSkinInfo(); rigidSkinMeshes.Add(mesh,known);
  if (!mesh.isReadable||mesh.vertexCount==0||mesh.blendShapeCount!=0) return known;
  var bindPoses=mesh.bindposes; if (bindPoses.Length!=1) return known;
  var weights=mesh.boneWeights; if (weights.Length!=mesh.vertexCount) return known;
  foreach (var weight in weights) if (weight.weight0<0f||weight.weight1<0f||weight.weight2<0f||weight.weight3<0f
   || weight.weight0>0f&&weight.boneIndex0!=0 || weight.weight1>0f&&weight.boneIndex1!=0
   || weight.weight2>0f&&weight.boneIndex2!=0 || weight.weight3>0f&&weight.boneIndex3!=0
   || weight.weight0+weight.weight1+weight.weight2+weight.weight3!=1f) return known;
  var pose=bindPoses[0];
  for (int i=0;i<16;i++) if (float.IsNaN(pose[i])||float.IsInfinity(pose[i])) return known;
  // The bottom row must be 0,0,0,1 and the determinant must not be near zero.
  if (pose.m30!=0f||pose.m31!=0f||pose.m32!=0f||pose.m33!=1f||Mathf.Abs(pose.determinant)<1e-12f) return known;
  known.bindPose=pose; known.eligible=true; return known;
 }
 /// <summary>
 /// Draws a single-bone skin as a plain mesh. The proxy object is parented to the copied bone and
 /// given the bind pose as its local matrix, which gives the same placement as one-bone skinning.
 /// If position, rotation and scale cannot reproduce that matrix within relative 1e-5, for example
 /// because of shear, the object is restored and false is returned.
 /// </summary>
 bool TryRigidSkin(Visual visual) {
  if (!Runtime.Options.rigidCrewMeshes||visual.rig==null||visual.skin==null) return false;
  var mesh=visual.skin.sharedMesh; if (mesh==null) return false;
  var bones=visual.skin.bones; if (bones.Length!=1||bones[0]==null||!visual.rig.map.TryGetValue(bones[0],out var parent)) return false;
  var info=RigidSkin(mesh); if (!info.eligible) return false;
  var copy=visual.go.transform; var oldParent=copy.parent; copy.SetParent(parent,false); NativeVisualTransform.Local(copy,info.bindPose);
  // Reject any non-finite or lossy projection-to-local-scale combination and restore the mutable fallback.
  var projected=Matrix4x4.TRS(copy.localPosition,copy.localRotation,copy.localScale);
  for (int i=0;i<16;i++) if (float.IsNaN(projected[i])||float.IsInfinity(projected[i])||Mathf.Abs(projected[i]-info.bindPose[i])>1e-5f*Mathf.Max(1f,Mathf.Abs(info.bindPose[i]))) { copy.SetParent(oldParent,false); copy.localPosition=Vector3.zero; copy.localRotation=Quaternion.identity; copy.localScale=Vector3.one; return false; }
  visual.filter=visual.go.AddComponent<MeshFilter>(); visual.filter.sharedMesh=mesh; visual.proxy=visual.go.AddComponent<MeshRenderer>(); visual.rigidSkin=true; return true;
 }
 /// <summary>
 /// Applies static visibility to every visual and recomputes staticReady. staticReady becomes true
 /// once any visible visual has an enabled proxy with a non-empty mesh. Proxies of batched visuals
 /// stay hidden.
 /// </summary>
 void CommitStaticVisuals(Cabin cabin) {
  cabin.staticReady=false;
  foreach (var visual in cabin.visuals) { staticVisualVisitsLastFrame++; var visible=visual.staticVisible; visual.eligible=visual.logicalVisible=visible; bool shouldShow=visible&&visual.batch==null; if (visual.go!=null&&visual.go.activeSelf!=shouldShow) visual.go.SetActive(shouldShow); if (visible&&visual.proxy!=null&&visual.proxy.enabled&&visual.filter!=null&&visual.filter.sharedMesh!=null&&visual.filter.sharedMesh.vertexCount>0) cabin.staticReady=true; }
 }
 /// <summary>
 /// Places a snapshot cabin. With a uniform positive part scale, the root is parented to the part
 /// with a local pose and follows the part without further work. Otherwise the world pose is
 /// recomputed and applied only when it changed. An attached cabin without a rotor returns early.
 /// </summary>
 void PositionStaticRoot(Cabin cabin) {
  if (cabin.root==null||cabin.staticAttached&&cabin.centrifugeRotor==null) return;
  var part=cabin.part.transform; var sharedRotor=CabinRotorMotion(cabin);
  var scale=part.lossyScale;
  // Uniform means all three axes lie within 1e-5 of each other.
  if (scale.x>0f&&Mathf.Abs(scale.x-scale.y)<1e-5f&&Mathf.Abs(scale.x-scale.z)<1e-5f) {
   var cabinLocal=cabin.correction*cabin.part.transform.worldToLocalMatrix*CabinWorldPose(cabin);
   if (!cabin.staticAttached) cabin.root.transform.SetParent(part,false);
   NativeVisualTransform.Local(cabin.root.transform,sharedRotor*cabinLocal);
   cabin.staticAttached=true; cabin.worldSet=false;
  } else {
   var partMatrix=cabin.part.transform.localToWorldMatrix*cabin.correction*cabin.part.transform.worldToLocalMatrix;
   if (cabin.centrifugeRotor!=null) partMatrix=part.localToWorldMatrix*sharedRotor*cabin.correction*part.worldToLocalMatrix;
   var world=partMatrix*CabinWorldPose(cabin);
   if (!cabin.worldSet||!cabin.appliedWorld.Equals(world)) { NativeVisualTransform.World(cabin.root.transform,world); cabin.appliedWorld=world; cabin.worldSet=true; }
  }
 }
 /// <summary>
 /// Rotor displacement from its prefab rest pose in part space; identity without a rotor.
 /// </summary>
 static Matrix4x4 CabinRotorMotion(Cabin cabin) { return cabin.centrifugeRotor==null?Matrix4x4.identity:cabin.part.transform.worldToLocalMatrix*cabin.centrifugeRotor.localToWorldMatrix*cabin.centrifugeRestPose.inverse; }
 /// <summary>
 /// Builds a string key for batching snapshot materials. It covers shader id, queue, global
 /// illumination flags, double-sided GI, instancing, sorted keywords, selected tags, pass states
 /// and every shader property value. Floats use round-trip format with invariant culture, so equal
 /// keys mean equal values.
 /// </summary>
 static string StaticMaterialSignature(Material material) {
  var sb=new System.Text.StringBuilder();
  var shader=material.shader;
  // KSP/Alpha/Translucent_Specular and its KSP/Alpha/Cutoff/* variants differ only by Cull,
  // which is invisible to GetFloat/GetColor-only serialisation. Colliding them into one batch sorts the
  // translucent transparent-queue panes before the opaque glossy frame and draws them using backface winding.
  sb.Append(shader.GetInstanceID()).Append('|').Append(material.renderQueue).Append('|').Append((int)material.globalIlluminationFlags).Append('|').Append(material.doubleSidedGI).Append('|').Append(material.enableInstancing);
  // Keywords are length-prefixed, so AB and the pair A, B give 2:AB and 1:A|1:B rather than the
  // same text.
  var keywords=material.shaderKeywords; Array.Sort(keywords,StringComparer.Ordinal); foreach (var keyword in keywords) sb.Append('|').Append(keyword.Length).Append(':').Append(keyword);
  string[] renderingTags={ "RenderType", "Queue", "DisableBatching", "ForceNoShadowCasting", "IgnoreProjector" };
  foreach (var tag in renderingTags) sb.Append('|').Append(material.GetTag(tag,false));
  for (int p=0;p<material.passCount;p++) sb.Append('|').Append(material.GetShaderPassEnabled(material.GetPassName(p)));
  for (int i=0;i<shader.GetPropertyCount();i++) { var name=shader.GetPropertyName(i); var type=shader.GetPropertyType(i); sb.Append('|');
   if (!material.HasProperty(name)) { sb.Append("absent"); continue; }
   if (type==ShaderPropertyType.Texture) { var texture=material.GetTexture(name); sb.Append(texture==null?0:texture.GetInstanceID()); AppendStaticValue(sb,material.GetTextureScale(name)); AppendStaticValue(sb,material.GetTextureOffset(name)); }
   else if (type==ShaderPropertyType.Color) AppendStaticValue(sb,material.GetColor(name));
   else if (type==ShaderPropertyType.Vector) AppendStaticValue(sb,material.GetVector(name));
   else sb.Append(material.GetFloat(name).ToString("R",CultureInfo.InvariantCulture)); }
  return sb.ToString();
 }
 static void AppendStaticValue(System.Text.StringBuilder key,Vector4 value) { key.Append(',').Append(value.x.ToString("R",CultureInfo.InvariantCulture)).Append(',').Append(value.y.ToString("R",CultureInfo.InvariantCulture)).Append(',').Append(value.z.ToString("R",CultureInfo.InvariantCulture)).Append(',').Append(value.w.ToString("R",CultureInfo.InvariantCulture)); }
 /// <summary>
 /// Cached pose of a source transform relative to the cabin model. version rises whenever matrix
 /// changes, which lets children detect a moved parent.
 /// </summary>
 sealed class PoseNode { internal Transform source,parentSource; internal PoseNode parent; internal Vector3 position,scale; internal Quaternion rotation; internal Matrix4x4 matrix; internal int version,frame=-1,parentVersion=-1; }
 /// <summary>
 /// Returns the node for source, creating it if needed. The model root and null map to null, which
 /// ends every chain at the model.
 /// </summary>
 static PoseNode Node(Cabin cabin,Transform source) {
  if (source==null||source==cabin.model.transform) return null;
  PoseNode node; if (!cabin.poses.TryGetValue(source,out node)) { node=new PoseNode { source=source }; cabin.poses.Add(source,node); } return node;
 }
 /// <summary>
 /// Matrix from source space to the model's space; identity for the model itself.
 /// </summary>
 static Matrix4x4 Relative(Cabin cabin,Transform source) { var node=Node(cabin,source); if (node==null) return Matrix4x4.identity; Sample(cabin,node); return node.matrix; }
 /// <summary>
 /// Updates a node at most once per frame, parent first. The matrix is rebuilt when the node is
 /// new, when its own local pose changed, or when its parent's version changed. In a chain model,
 /// a, b, moving a raises a's version, so b recomputes a's matrix times its own local matrix even
 /// though b did not move.
 /// </summary>
 static void Sample(Cabin cabin,PoseNode node) {
  if (node.frame==Time.frameCount) return; node.frame=Time.frameCount;
  var parent=node.source.parent;
  // A reparented source gets its new parent node and a forced recompute.
  if (node.parentSource!=parent) { node.parentSource=parent; node.parent=Node(cabin,parent); node.parentVersion=-1; }
  if (node.parent!=null) Sample(cabin,node.parent);
  int parentVersion=node.parent==null?0:node.parent.version;
  var position=node.source.localPosition; var scale=node.source.localScale; var rotation=node.source.localRotation;
  if (node.version==0||node.parentVersion!=parentVersion||node.position!=position||node.rotation!=rotation||node.scale!=scale) {
   node.position=position; node.rotation=rotation; node.scale=scale; node.parentVersion=parentVersion;
   var local=Matrix4x4.TRS(position,rotation,scale); node.matrix=node.parent==null?local:node.parent.matrix*local; node.version++;
  }
 }
 /// <summary>
 /// Per-part clearance from options, or -0.01 when the part has no entry.
 /// </summary>
 static float PaneClearance(Part part) { float value; return Runtime.Options.interiorPaneClearances.TryGetValue(part.partInfo.name,out value)?value:-.01f; }
 /// <summary>
 /// True when the part has a live crewed cabin whose root is active.
 /// </summary>
 internal bool ShowsCrew(Part part) { Cabin cabin; return part!=null&&cabins.TryGetValue(part,out cabin)&&!cabin.staticEmpty&&cabin.root!=null&&cabin.root.activeInHierarchy; }
 /// <summary>
 /// Flags the cabin for RefreshReturningCabin; snapshot cabins are also re-attached by
 /// PositionStaticRoot.
 /// </summary>
 internal void AppearanceChanged(Part part) { Cabin cabin; if (part!=null&&cabins.TryGetValue(part,out cabin)) { cabin.appearanceDirty=true; if (cabin.staticGeometry) cabin.staticAttached=false; } }
 /// <summary>
 /// Stops forcing the cabin's animators and queues the part for discovery. Only a part that was not
 /// already dirty is marked crew-only, so a pending full geometry sync is kept.
 /// </summary>
 internal void CrewChanged(Part part) { if (part==null) return; Cabin cabin; if (cabins.TryGetValue(part,out cabin)) SetAnimationVisible(cabin,false); if (dirtyParts.Add(part)) crewOnlyParts.Add(part); nextDiscover=0; }
 /// <summary>
 /// Same as CrewChanged, but always a full geometry sync.
 /// </summary>
 internal void GeometryChanged(Part part) { if (part==null) return; CrewChanged(part); crewOnlyParts.Remove(part); }
 /// <summary>
 /// Adds the projection and visibility helpers and collects the interior-hide profiles used by
 /// AddVisual.
 /// </summary>
 void Awake() {
  owner=GetComponent<Runtime>(); projection=gameObject.AddComponent<WindowProjection>(); visibility=gameObject.AddComponent<WindowVisibility>(); crewVisibility=gameObject.AddComponent<CrewVisibility>();
  foreach (var profile in Runtime.Options.profiles) if (profile.kind=="interiorHide") interiorHideProfiles.Add(profile);
 }

 /// <summary>
 /// Mirror of one source renderer. go and proxy are its drawing object. skin is the live source
 /// skin, gpuSkin a bone-driven copy, and baked a per-frame bake target. compactCrew means it draws
 /// only through its rig's merged renderer. The batching fields hold the key last seen by
 /// RefreshBatches, and owned lists the projection materials to release.
 /// </summary>
 sealed class Visual { internal Renderer source; internal GameObject go; internal MeshFilter filter; internal SkinnedMeshRenderer skin,gpuSkin; internal bool rigidSkin,compactCrew,nativeCrew; internal CrewRig rig; internal Mesh baked,adjusted; internal bool oldOffscreen; internal Renderer proxy; internal Material[] sourceMaterials,drawMaterials; internal Matrix4x4 relative; internal bool positioned; internal bool eligible,staticVisible; internal Mesh sourceGeometry; internal float ownerId,paneClearance; internal StaticBatch batch; internal bool propertiesInitialized,hadProperties,batchingKnown,batchingEligible,logicalVisible; internal Cabin cabin; internal Material batchingMaterial; internal Mesh batchingMesh; internal string batchingSignature;
  internal readonly MaterialPropertyBlock properties=new MaterialPropertyBlock(); internal readonly List<Material> owned=new List<Material>(); internal int poseFrame=-1; }
 /// <summary>
 /// Disabled proxy light mirroring a cabin light; visible says whether it may be enabled.
 /// </summary>
 sealed class Lamp { internal Light source, proxy; internal bool visible; }
 /// <summary>
 /// Cached interior for one part. staticEmpty means no live crew are mirrored, staticGeometry means
 /// proxies are a snapshot placed once, and canonical means the model is a prefab rather than the
 /// part's own internal model. correction comes from a matching interior profile. worldSet and
 /// appliedWorld avoid rewriting an unchanged world pose.
 /// </summary>
 sealed class Cabin { internal Part part; internal InternalModel model; internal NativeOverlayExclusion nativeOverlayUtilities; internal bool staticEmpty,staticGeometry,canonical,staticAttached,staticReady; internal string variant; internal Dictionary<string,bool> variantObjects; internal int sourceRendererCount; internal float lastSeen; internal GameObject root; internal Transform centrifugeRotor; internal Matrix4x4 centrifugeRestPose; internal bool exteriorRotorDrivesIva; internal bool worldSet; internal Matrix4x4 appliedWorld; internal bool animationForced; internal HashSet<Mesh> authoredMeshes;
  internal readonly List<Visual> visuals=new List<Visual>(); internal readonly HashSet<Renderer> sources=new HashSet<Renderer>(); internal readonly List<Lamp> lamps=new List<Lamp>(); internal readonly List<StaticBatch> batches=new List<StaticBatch>();
  internal Matrix4x4 correction=Matrix4x4.identity; internal Vector3 staticScale=Vector3.one;
  internal readonly Dictionary<Animator, AnimatorCullingMode> animationModes=new Dictionary<Animator, AnimatorCullingMode>(); internal bool batchesDirty=true,appearanceDirty=true; internal readonly Dictionary<Transform,PoseNode> poses=new Dictionary<Transform,PoseNode>(); internal readonly Dictionary<Kerbal,CrewRig> crewRigs=new Dictionary<Kerbal,CrewRig>(); internal readonly Dictionary<ProtoCrewMember,WindowCharacter> windowCrew=new Dictionary<ProtoCrewMember,WindowCharacter>(); internal ProtoCrewMember[] editorAssignments; internal EditorSeatPreview[] editorSeats; }
 /// <summary>
 /// Editor crew preview. assigned is the manifest record and copy a private record used to spawn;
 /// inventory tracks the node last copied.
 /// </summary>
 sealed class EditorSeatPreview { internal ProtoCrewMember assigned,copy; internal ConfigNode inventory; internal Kerbal source; internal WindowCharacter character; internal GameObject exterior; internal List<Mesh> exteriorMeshes; internal float ready; }
 /// <summary>
 /// Per-model cache of renderers, overlay exclusion and the set of authored meshes, shared by every
 /// cabin built from that model.
 /// </summary>
 sealed class InteriorTemplate { internal readonly Renderer[] renderers; internal readonly NativeOverlayExclusion overlay; internal readonly HashSet<Mesh> authoredMeshes=new HashSet<Mesh>();
  internal InteriorTemplate(InternalModel model) { renderers=model.GetComponentsInChildren<Renderer>(true); overlay=new NativeOverlayExclusion(model); foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true)) if (filter.sharedMesh!=null) authoredMeshes.Add(filter.sharedMesh); }
 }
 /// <summary>
 /// Shell around the flight camera's target whose radius is the camera's distance from it. Parts
 /// whose distance from the target is within range of that radius count as near: a target 50 from
 /// the camera with range 20 gives 30 to 70.
 /// </summary>
 struct FlightOrbitRange {
  Vector3 center; float radius, minSquared, maxSquared;
  internal FlightOrbitRange(Vector3 cameraPosition,float range) {
   var flightCamera=FlightCamera.fetch; var target=flightCamera==null?null:flightCamera.Target;
   center=target==null?cameraPosition:target.position; radius=Vector3.Distance(center,cameraPosition);
   float min=Mathf.Max(0f,radius-range), max=radius+range; minSquared=min*min; maxSquared=max*max;
  }
  /// <summary>
  /// Compares squared distances, so no square root is needed per part.
  /// </summary>
  internal bool Contains(Part part) { float distance=(part.transform.position-center).sqrMagnitude; return distance>=minSquared&&distance<=maxSquared; }
  /// <summary>
  /// Squared gap between the part and the shell's middle sphere.
  /// </summary>
  internal float ClosestDistanceSquared(Part part) { float distance=Vector3.Distance(center,part.transform.position)-radius; return distance*distance; }
 }
 readonly Dictionary<Part,Cabin> cabins=new Dictionary<Part,Cabin>();
 readonly Stopwatch timer=new Stopwatch();
 readonly List<Part> visibleParts=new List<Part>();
 readonly HashSet<Part> visibleSet=new HashSet<Part>();
 readonly List<Part> liveParts=new List<Part>();
 readonly List<Part> staticParts=new List<Part>();
 readonly HashSet<Part> readyParts=new HashSet<Part>();
 readonly HashSet<Part> dirtyParts=new HashSet<Part>();
 readonly HashSet<Part> crewOnlyParts=new HashSet<Part>();
 readonly List<Renderer> discoveryRenderers=new List<Renderer>();
 readonly List<Visual> skins=new List<Visual>();
 readonly List<Lamp> lamps=new List<Lamp>();
 readonly Plane[] planes=new Plane[6];
 readonly Dictionary<InternalModel,InteriorTemplate> templates=new Dictionary<InternalModel,InteriorTemplate>();
 /// <summary>
 /// Template for a model, created once and kept.
 /// </summary>
 InteriorTemplate Template(InternalModel model) { InteriorTemplate template; if (!templates.TryGetValue(model,out template)) { template=new InteriorTemplate(model); templates.Add(model,template); } return template; }
 /// <summary>
 /// Builds templates for loaded parts a little at a time; catalogCursor remembers where it stopped.
 /// </summary>
 internal void PrepareInteriorCatalog() {
  var parts=PartLoader.LoadedPartsList; if (parts==null||parts.Count==0||catalogCursor>=parts.Count) return;
  // Build one option and one authored-geometry snapshot per part class. On low-end hardware, spread this ordinary
  // main-thread work across frames instead of creating a long Flight load stall; each individual part remains cached.
  float stop=Time.realtimeSinceStartup+.001f;
  // The do-while handles at least one part per call, even when the millisecond budget is already
  // spent.
  do {
   var part=parts[catalogCursor++];
   if (part==null||part.partPrefab==null) continue;
   var model=CanonicalModel(part.partPrefab); if (model!=null) Template(model);
  } while (catalogCursor<parts.Count&&Time.realtimeSinceStartup<stop);
 }
 readonly List<Profile> interiorHideProfiles=new List<Profile>();
 /// <summary>
 /// Asks WarmEditorCabins to try the ship's parts again.
 /// </summary>
 internal void RequestEditorWarmup() { editorWarmupRequested=true; }
 // A newly attached part can reuse KSP's cached part object even though its Instance ID was not previously cached.
 internal void EditorShipChanged() {
  // Parts already tried become eligible again.
  editorWarmupAttempted.Clear();
  editorShipDirty=true;
  RequestEditorWarmup();
 }
 readonly HashSet<Part> editorWarmupAttempted=new HashSet<Part>();
 bool editorWarmupRequested=true;
 /// <summary>
 /// Warms editor cabins in the background once the camera has been still for 0.2 s, with no mouse
 /// button down and no part held. It first removes at most one cabin per frame whose part left the
 /// ship. Then, when a warmup is requested and the cache has room, it creates at most one inactive
 /// cabin per frame, trying each part once until EditorShipChanged.
 /// </summary>
 void WarmEditorCabins(Camera camera) {
  var position=camera.transform.position; var rotation=camera.transform.rotation; float now=Time.realtimeSinceStartup;
  // Any camera move or mouse button pushes warmup 0.2 s into the future.
  if ((warmupPosition-position).sqrMagnitude>.000001f||Mathf.Abs(Quaternion.Dot(warmupRotation,rotation))<.9999999f||Input.GetMouseButton(0)||Input.GetMouseButton(1)||Input.GetMouseButton(2)) warmupAfter=now+.2f;
  warmupPosition=position; warmupRotation=rotation;
  if (now<warmupAfter||EditorLogic.SelectedPart!=null) return;
  var ship=EditorLogic.fetch.ship.parts;
  if (editorShipDirty) {
   Part removed=null;
   foreach (var part in cabins.Keys) if (part==null||!ship.Contains(part)) { removed=part; break; }
   // ReferenceEquals detects a found entry even when the part object compares equal to null after
   // destruction.
   if (!ReferenceEquals(removed,null)) { Dispose(cabins[removed]); cabins.Remove(removed); dirtyParts.Remove(removed); crewOnlyParts.Remove(removed); return; }
   editorShipDirty=false;
  }
  // With no warmup pending, spare frames build the template catalog instead.
  if (!editorWarmupRequested) { PrepareInteriorCatalog(); return; }
  // Preserve the visible editor cabins when the immediate per-frame budget is deliberately bounded. Warming the
  // full ship out of active cache would evict those visible cabins and bypass the conservative exterior caps.
  if (cabins.Count>=CabinCacheCapacity()) return;
  foreach (var part in ship) {
   if (part==null||part.CrewCapacity<=0||!owner.HasWindows(part)||cabins.ContainsKey(part)||!editorWarmupAttempted.Add(part)) continue;
   var cabin=CreateCabin(part);
   if (cabin!=null) { RefreshReturningCabin(cabin); cabin.root.SetActive(false); cabins.Add(part,cabin); warmedEditorCabins++; }
   // One creation attempt per frame, whether it worked or not.
   return;
  }
  // Reached only when every ship part was skipped, so warming stops until it is requested again.
  editorWarmupRequested=false;
 }
 /// <summary>
 /// Twice the sum of the live and static part limits, at least 1; limits of 4 and 6 give 20.
 /// </summary>
 static int CabinCacheCapacity() { return Mathf.Max(1,(Runtime.Options.maxInteriorParts+Runtime.Options.maxStaticInteriorParts)*2); }
 readonly HashSet<Part> unavailableFlightCabins=new HashSet<Part>();
 Vessel flightWarmupVessel;
 float nextFlightWarmupSearch;
 int catalogCursor;
 /// <summary>
 /// Creates one inactive cabin per call for the nearest uncached crewed window part of the active
 /// vessel within range. Distance is the smaller of the direct camera distance and the distance to
 /// the orbit shell. It waits until the camera settles and searches at most every 0.5 s when
 /// nothing is found. Parts that produced no cabin are remembered until the active vessel changes.
 /// </summary>
 void WarmFlightCabin(Vector3 cameraPosition,float range) {
  var active=FlightGlobals.ActiveVessel;
  if (active!=flightWarmupVessel) { flightWarmupVessel=active; unavailableFlightCabins.Clear(); nextFlightWarmupSearch=0; }
  if (!visibility.CameraSettled) { nextFlightWarmupSearch=0; return; }
  float now=Time.realtimeSinceStartup;
  if (active==null||active.packed||now<nextFlightWarmupSearch||cabins.Count>=CabinCacheCapacity()) return;
  Part candidate=null; float nearest=range*range;
  var orbit=new FlightOrbitRange(cameraPosition,range);
  foreach (var part in owner.PartsWithWindows) {
   if (part==null||part.vessel!=active||part.CrewCapacity==0||cabins.ContainsKey(part)||unavailableFlightCabins.Contains(part)||!owner.HasWindows(part)) continue;
   var distance=Mathf.Min(visibility.DistanceSquared(part,cameraPosition),orbit.ClosestDistanceSquared(part));
   if (distance<nearest) { nearest=distance; candidate=part; }
  }
  if (candidate==null) { nextFlightWarmupSearch=now+.5f; return; }
  var cabin=CreateCabin(candidate);
  if (cabin==null) { unavailableFlightCabins.Add(candidate); return; }
  cabin.root.SetActive(false); cabins.Add(candidate,cabin);
 }
 /// <summary>
 /// Exterior interiors show only when every relevant option is on, no free-IVA session runs, and
 /// the scene allows it.
 /// </summary>
 internal bool Exterior() { return Runtime.Options != null && Runtime.Options.enabled && Runtime.Options.transparentWindows && Runtime.Options.exteriorInteriors && !Runtime.FreeIvaSessionActive && ExteriorScene(); }
 /// <summary>
 /// The editor needs a ship. Flight needs an active vessel, internal space, and a camera that is
 /// not in IVA or internal mode.
 /// </summary>
 internal static bool ExteriorScene() {
  if (HighLogic.LoadedSceneIsEditor) return EditorLogic.fetch != null && EditorLogic.fetch.ship != null;
  return HighLogic.LoadedSceneIsFlight && FlightGlobals.ActiveVessel != null && InternalSpace.Instance != null
   && CameraManager.Instance != null && CameraManager.Instance.currentCameraMode != CameraManager.CameraMode.IVA
   && CameraManager.Instance.currentCameraMode != CameraManager.CameraMode.Internal;
 }
 internal static Camera ExteriorCamera() {
  if (HighLogic.LoadedSceneIsEditor) return EditorLogic.fetch==null?null:EditorLogic.fetch.editorCamera;
  return FlightCamera.fetch==null?null:FlightCamera.fetch.mainCamera;
 }
 /// <summary>
 /// Per-frame driver, ordered by DefaultExecutionOrder(100) after lower-ordered components. It
 /// chooses visible window parts, triggers discovery or warming, and updates every active cabin. It
 /// then enables the nearest lamps, bakes skins, and reports the cabins with drawable geometry to
 /// Runtime. Seat previews refresh first, so they also update outside the exterior view.
 /// </summary>
 void LateUpdate() {
  RefreshExteriorSeats();
  // Hide runs once, on the transition out of the exterior view.
  if (!Exterior()) { if (wasExterior) Hide(); wasExterior=false; return; }
  // If a supported GPU stops exposing triangle clipping between exterior frames, never leave the last
  // projected cabin visible. Frame-readiness gating restores it immediately when support returns.
  if (Runtime.Options.clipInteriorsToWindows && !projection.Available) { Hide(); return; }
  if (!wasExterior) wasExterior=true;
  var camera=ExteriorCamera();
  if (camera==null) { Hide(); return; }
  float fade=Runtime.Options.InteriorFadeEnd;
  GeometryUtility.CalculateFrustumPlanes(camera,planes);
  visibility.Prepare(camera,planes);
  visibleParts.Clear();
  foreach (var part in owner.PartsWithWindows) {
   if (part==null) continue;
   if (!owner.HasWindows(part)) continue;
   // Uncrewed parts qualify only if configured to use an exterior interior source.
   if (part.CrewCapacity<=0&&!HasExteriorSource(part)) continue;
   float d2 = visibility.DistanceSquared(part,camera.transform.position);
   // Keep a warm cabin for a short interval so crossing the fade edge does not rebuild it.
   // New cabins still wait for the regular fade distance.
   bool cached=cabins.ContainsKey(part);
   // New cabins need the part inside fade; cached ones stay until fade plus hysteresis, or while
   // Runtime is still fading the interior. With fade 30 and hysteresis 5, a cabin appears inside
   // 30 and persists out to 35.
   bool willCache=d2<fade*fade;
   if (willCache||cached&&(d2<(fade+Runtime.Options.interiorRangeHysteresis)*(fade+Runtime.Options.interiorRangeHysteresis)||owner.InteriorFadePending(part))) {
    bool visible=visibility.Visible(part);
    if (visible) visibleParts.Add(part);
   }
  }
  foreach (var part in visibleParts) {
   Cabin cached;
   // A visible part without a cabin requests discovery, and break avoids repeating the check.
   if (!cabins.TryGetValue(part,out cached)) { nextDiscover=0; break; }
   // Cabins without a model, or parts that now need KSP's crew model spawned, are queued for
   // rebuild.
   if (cached.model==null||NeedsVisibleCrewModel(part)) { if (dirtyParts.Add(part)) nextDiscover=0; }
  }
  // Parts are sorted nearest first only when discovering, because Discover creates cabins in this
  // order and stops after one.
  if (nextDiscover==0) visibleParts.Sort((a,b)=>visibility.DistanceSquared(a,camera.transform.position).CompareTo(visibility.DistanceSquared(b,camera.transform.position)));
  liveParts.Clear(); staticParts.Clear();
  // Live cabins are listed before static ones, and each group keeps its order.
  foreach (var part in visibleParts) { if (UseStatic(part)) staticParts.Add(part); else liveParts.Add(part); }
  visibleParts.Clear(); visibleParts.AddRange(liveParts); visibleParts.AddRange(staticParts);
  visibleSet.Clear(); foreach (var part in visibleParts) visibleSet.Add(part);
  // The projection receives the ordered part list.
  projection.SetParts(visibleParts); foreach (var part in visibleParts) if (!cabins.ContainsKey(part)) { nextDiscover=0; break; }
  int created=createdCabins;
  // When Discover runs, nextDiscover goes to infinity until something requests discovery again;
  // otherwise the editor uses the frame for warming.
  if (nextDiscover==0) { nextDiscover=float.PositiveInfinity; Discover(camera.transform.position,fade+Runtime.Options.interiorRangeHysteresis); }
  else if (HighLogic.LoadedSceneIsEditor) WarmEditorCabins(camera);
  // Flight warmup runs only when no cabin was created this frame, so at most one cabin is created
  // per frame.
  if (HighLogic.LoadedSceneIsFlight && createdCabins==created) WarmFlightCabin(camera.transform.position,fade);
  skins.Clear(); lamps.Clear();
  gpuSkinsLastFrame = rigidSkinsLastFrame = 0; combinedCrewRenderers=combinedCrewSources=0; hiddenCrewLastFrame=visibleCrewLastFrame=0; staticVisualVisitsLastFrame=dynamicVisualVisitsLastFrame=0;
  crewVisibility.Prepare(camera);
  foreach (var cabin in cabins.Values) {
   bool active = visibleSet.Contains(cabin.part);
   // Keep an already-warm cabin visibly populated during a brief crew-animation hop; do not create or discover during that hop.
   if (!active && !cabin.animationForced && (cabin.root == null || !cabin.root.activeSelf)) continue;
   bool liveModel=cabin.model != null;
   // A snapshot counts as placed when its root is parented to the part or has a world pose.
   bool hasStatic=cabin.part != null && cabin.staticGeometry && cabin.staticReady && cabin.root != null && (cabin.root.transform.parent == cabin.part.transform || cabin.worldSet);
   bool renderCabin=cabin.part != null && (liveModel || hasStatic) && active;
   // Animators are forced to always animate only while a live cabin renders.
   SetAnimationVisible(cabin,renderCabin&&!cabin.staticGeometry);
   if (renderCabin) {
    // A returning live cabin catches up on appearance before it is switched on.
    if (liveModel) { if (cabin.root != null && !cabin.root.activeSelf) RefreshReturningCabin(cabin); }
   }
   // Scene-level crew visibility is invalidated whenever a root changes state.
   if (cabin.root != null && cabin.root.activeSelf != renderCabin) { crewVisibility.InvalidateScene(); cabin.root.SetActive(renderCabin); }
   if (!renderCabin) {
    // Hidden live cabins give source skins back their own offscreen setting.
    if (!cabin.staticGeometry) foreach (var visual in cabin.visuals) if (visual.skin != null) visual.skin.updateWhenOffscreen=visual.oldOffscreen;
    continue;
   }
   if (liveModel && cabin.appearanceDirty) RefreshReturningCabin(cabin);
   if (liveModel && HighLogic.LoadedSceneIsFlight) UpdatePortraitCrew(cabin);
   // Snapshot cabins skip per-visual work. They are placed, editor crew are refreshed, lamp
   // proxies are turned off, and visible lamps join the shared lamp budget unless editor shader
   // lamps are used.
   if (cabin.staticGeometry) {
    if (liveModel) PositionStaticRoot(cabin);
    if (HighLogic.LoadedSceneIsEditor) RefreshEditorCrew(cabin);
    bool editorLight = EditorCabinLight(cabin);
    if (editorLight) ApplyProjectedCabinLamps(cabin);
    foreach (var lamp in cabin.lamps) { if (lamp.proxy.enabled) lamp.proxy.enabled=false; if (!editorLight&&lamp.visible) lamps.Add(lamp); }
    cabin.lastSeen = Time.realtimeSinceStartup;
    continue;
   }
   // A live cabin of a part that currently qualifies as static-empty hides its Kerbal renderers.
   bool sourceCrew = cabin.part != null && !cabin.staticEmpty && UseStatic(cabin.part);
   var towardIva = Matrix4x4.identity;
   if (renderCabin && cabin.root != null) {
    var sourceTransform = cabin.model.transform;
    var world = CabinWorldPose(cabin);
    // The world pose is the cabin's model pose, moved by correction and, when the exterior rotor
    // drives the interior, by rotor motion in part space.
    var cabinLocal = cabin.exteriorRotorDrivesIva ? CabinRotorMotion(cabin)*cabin.correction : cabin.correction;
    var partMatrix = cabin.part.transform.localToWorldMatrix*cabinLocal*cabin.part.transform.worldToLocalMatrix;
    var transform = partMatrix*world;
    if (!cabin.worldSet||!cabin.appliedWorld.Equals(transform)) { NativeVisualTransform.World(cabin.root.transform,transform); cabin.appliedWorld=transform; cabin.worldSet=true; }
    if (!cabin.staticEmpty) towardIva=sourceTransform.worldToLocalMatrix; // static cabins are already in part-root space
   }
   foreach (var visual in cabin.visuals) {
    dynamicVisualVisitsLastFrame++;
    if (visual.go==null && !visual.compactCrew) continue;
    // Live visuals show when their source is active and still under the model; static-empty ones
    // follow their snapshot visibility.
    bool show = renderCabin && (cabin.staticEmpty ? visual.staticVisible :
     visual.source!=null && visual.source.gameObject.activeInHierarchy && visual.source.transform.IsChildOf(cabin.model.transform));
    if (show && sourceCrew && visual.source.GetComponentInParent<Kerbal>()!=null) show=false;
    // The bridge hook can veto individual renderers in live cabins.
    if (show && !cabin.staticEmpty && Runtime.Options.freeIvaBridge && Runtime.InteriorRendererAllowed!=null) show=Runtime.InteriorRendererAllowed(visual.source);
    // An eligibility change alters the merged mesh membership.
    if (visual.rig!=null&&visual.eligible!=show) visual.rig.meshDirty=true;
    visual.eligible=show;
    // Crew visuals are also culled per rig against the camera.
    if (show&&visual.rig!=null) show=CrewVisible(cabin,visual.rig,cabin.root.transform.localToWorldMatrix*towardIva);
    if (visual.logicalVisible!=show) {
     // Visibility changes of plain mesh visuals invalidate the crew visibility scene, and any
     // change redirties batching.
     if (visual.rig==null&&visual.skin==null) crewVisibility.InvalidateScene();
     visual.logicalVisible=show; cabin.batchesDirty=true;
    }
    bool requestShow=show&&visual.batch==null;
    if (visual.go!=null&&visual.go.activeSelf!=requestShow) visual.go.SetActive(requestShow);
    // Hidden skinned sources regain their own offscreen setting.
    if (!show) { if (visual.skin != null) visual.skin.updateWhenOffscreen=visual.oldOffscreen; continue; }
    if (cabin.staticEmpty) continue;
    // Compact crew only need the rig synced.
    if (visual.compactCrew) { SyncRig(cabin,visual.rig); visual.poseFrame=Time.frameCount; continue; }
    // Rig visuals sit under copied bones, so they need identity. Other visuals use the cached pose
    // tree or a direct world-to-model product, depending on cacheLiveTransforms.
    var relative=visual.rig != null ? Matrix4x4.identity : Runtime.Options.cacheLiveTransforms ? Relative(cabin,visual.source.transform) : towardIva*visual.source.transform.localToWorldMatrix;
    if (visual.rig!=null) { SyncRig(cabin,visual.rig); visual.relative=relative; visual.positioned=true; }
    // Non-rig proxies move only when their pose changed, and an unskinned move also dirties
    // batching and crew visibility.
    if (visual.rig==null&&(!visual.positioned||relative!=visual.relative)) { NativeVisualTransform.Local(visual.go.transform,relative); if (visual.skin==null) { cabin.batchesDirty=true; if (visual.rig==null) crewVisibility.InvalidateScene(); } visual.relative=relative; visual.positioned=true; }
    if (!visual.propertiesInitialized) CopyProperties(visual);
    // Rigid and GPU skins need only a pose stamp and blend shapes; plain skinned visuals are
    // collected and baked after the cabin loop.
    if (visual.rigidSkin) { SyncRigSkin(visual); rigidSkinsLastFrame++; }
    else if (visual.gpuSkin != null) { SyncRigSkin(visual); gpuSkinsLastFrame++; }
    else if (visual.skin != null) skins.Add(visual);
   }
   // Live cabins update merged crew and batches after all their visuals are settled.
   if (!cabin.staticEmpty) RefreshCrewMeshes(cabin); if (!cabin.staticEmpty && cabin.batchesDirty) RefreshBatches(cabin);
   foreach (var lamp in cabin.lamps) {
    // Every lamp proxy starts disabled, and the visible ones enter the shared list.
    lamp.proxy.enabled=false; if (renderCabin&&lamp.visible) lamps.Add(lamp);
   }
   if (renderCabin) cabin.lastSeen=Time.realtimeSinceStartup;
  }
  // Across all cabins, only the maxStaticCabinLights lamps nearest the camera are enabled.
  lamps.Sort((a,b)=>(a.proxy.transform.position-camera.transform.position).sqrMagnitude.CompareTo((b.proxy.transform.position-camera.transform.position).sqrMagnitude));
  for (int i=0;i<Mathf.Min(lamps.Count,Runtime.Options.maxStaticCabinLights);i++) lamps[i].proxy.enabled=true;
  timer.Restart(); int baked=0;
  // Bakes each plain skinned source into its dynamic mesh, forcing the source to keep updating
  // while offscreen.
  for (int i=0;i<skins.Count;i++) { var v=skins[i]; v.skin.updateWhenOffscreen=true; v.skin.BakeMesh(v.baked); if (v.filter.sharedMesh != v.baked) v.filter.sharedMesh=v.baked; v.poseFrame=Time.frameCount; baked++; }
  bakedLastFrame = baked; skinsLastFrame = skins.Count + gpuSkinsLastFrame + rigidSkinsLastFrame;
  readyParts.Clear();
  // A part is reported ready only when the projection is ready and its cabin has something to
  // draw. That can be a placed snapshot, a batch, a crew visual with usable skinning, or an active
  // proxy with a non-empty mesh.
  if (projection.Ready) foreach (var part in visibleParts) {
   Cabin cabin;
   if (cabins.TryGetValue(part,out cabin)&&cabin.root!=null) {
    if (cabin.staticGeometry) { if (cabin.staticReady&&cabin.root.activeInHierarchy) readyParts.Add(cabin.part); continue; }
    if (cabin.batches.Count>0&&cabin.root.activeInHierarchy) { readyParts.Add(cabin.part); continue; }
    foreach (var v in cabin.visuals) {
     if (v.rig!=null&&v.eligible&&(v.rigidSkin||(v.gpuSkin!=null&&v.gpuSkin.sharedMesh!=null)||(v.compactCrew&&v.rig.combined!=null))) { readyParts.Add(cabin.part); break; }
     if (v.go!=null&&v.go.activeInHierarchy&&v.proxy!=null&&v.proxy.enabled&&((v.gpuSkin!=null&&v.gpuSkin.sharedMesh!=null)||(v.filter!=null&&v.filter.sharedMesh!=null&&v.filter.sharedMesh.vertexCount>0))) { readyParts.Add(cabin.part); break; }
    }
   }
  }
  owner.SetVisibleInteriors(readyParts);
  timer.Stop();
 }
 /// <summary>
 /// Cache maintenance and creation. Stale cabins are disposed. Dirty visible cabins that need a
 /// different source or mode are rebuilt, and the remaining dirty visible cabins are switched or
 /// resynced. Finally at most one new cabin is created for the first uncached visible part,
 /// evicting the least recently seen non-visible cabin when the cache is full.
 /// </summary>
 void Discover(Vector3 cameraPosition,float retainRange) {
  discoverCalls++;
  var flight=HighLogic.LoadedSceneIsFlight ? FlightGlobals.ActiveVessel : null;
  var orbitRange=flight==null?default(FlightOrbitRange):new FlightOrbitRange(cameraPosition,retainRange);
  // Keep a drastically bounded mobile cache across movement and station changes.
  var stale=new List<Part>();
  foreach (var pair in cabins) {
   // A cabin is stale if its part is gone. It is also stale if it is not visible, unseen for over
   // 10 s, not on the editor ship, and, in flight, either not on the active vessel or outside both
   // the retain range and the orbit shell.
   if (pair.Key==null || !visibleSet.Contains(pair.Key) && Time.realtimeSinceStartup-pair.Value.lastSeen>10f
    && (!HighLogic.LoadedSceneIsEditor || !EditorLogic.fetch.ship.parts.Contains(pair.Key))
    && (flight==null || pair.Key.vessel!=flight || visibility.DistanceSquared(pair.Key,cameraPosition)>=retainRange*retainRange
    && !orbitRange.Contains(pair.Key))) {
    Dispose(pair.Value); stale.Add(pair.Key); }
  }
  foreach (var part in stale) { cabins.Remove(part); dirtyParts.Remove(part); crewOnlyParts.Remove(part); }
  // Avoid rebuilding a previously visible, unchanged cabin after returning so that portraits keep their cached animator state.
  var obsolete=new List<Cabin>();
  foreach (var cabin in cabins.Values) if (visibleSet.Contains(cabin.part)&&dirtyParts.Contains(cabin.part)&&NeedsReplacement(cabin)) obsolete.Add(cabin);
  // A replacement inherits the saved offscreen settings of skins shared with the old cabin, which
  // may have forced those settings on. The old cabin is disposed only after a replacement exists.
  foreach (var old in obsolete) { var replacement=CreateCabin(old.part); if (replacement!=null) { var skins=new Dictionary<SkinnedMeshRenderer,bool>(); foreach (var visual in old.visuals) if (visual.skin!=null&&!skins.ContainsKey(visual.skin)) skins.Add(visual.skin,visual.oldOffscreen); foreach (var visual in replacement.visuals) { bool oldOffscreen; if (visual.skin!=null&&skins.TryGetValue(visual.skin,out oldOffscreen)) visual.oldOffscreen=oldOffscreen; } cabins[old.part]=replacement; Dispose(old); } }
  foreach (var cabin in cabins.Values) if (cabin.model!=null && visibleSet.Contains(cabin.part) && dirtyParts.Contains(cabin.part)) {
   bool empty=UseStatic(cabin.part);
   if (cabin.staticEmpty!=empty) SwitchMode(cabin,empty);
   // Crew-only changes may just refresh window characters; otherwise geometry is resynced and
   // appearance is refreshed next frame.
   if (crewOnlyParts.Contains(cabin.part)&&CanRefreshCrewOnly(cabin)) { RefreshWindowCrew(cabin); crewRefreshes++; }
   else { SyncGeometry(cabin); cabin.appearanceDirty=true; }
   dirtyParts.Remove(cabin.part); crewOnlyParts.Remove(cabin.part);
  }
  foreach (var part in visibleParts) if (!cabins.ContainsKey(part)) {
   // When the cache is full, the least recently seen non-visible cabin is evicted; if there is
   // none, the cache grows past capacity.
   if (cabins.Count>=CabinCacheCapacity()) {
    // Preserve warmed empties/interiors and avoid repeatedly evicting the only part eligible for interior work.
    Cabin evict=null; foreach (var cache in cabins.Values) if (!visibleSet.Contains(cache.part)) if (evict==null||cache.lastSeen<evict.lastSeen) evict=cache;
    if (evict!=null) { Dispose(evict); cabins.Remove(evict.part); }
   }
   // Stops after the first successful creation; a failure moves on to the next part.
   var cabin=CreateCabin(part); if (cabin!=null) { cabins.Add(part,cabin); break; }
  }
 }
 /// <summary>
 /// Selected variant name, or empty when the part has no variants.
 /// </summary>
 static string Variant(Part part) { return part.variants==null || part.variants.SelectedVariant==null ? "" : part.variants.SelectedVariant.Name; }
 /// <summary>
 /// Shared mesh of a skinned or filtered renderer, or null.
 /// </summary>
 static Mesh SourceGeometry(Renderer source) { var skinned=source as SkinnedMeshRenderer; if (skinned!=null) return skinned.sharedMesh; var filter=source.GetComponent<MeshFilter>(); return filter==null?null:filter.sharedMesh; }
 /// <summary>
 /// A cabin is replaced when its source model, canonical flag, variant, static mode or snapshot
 /// choice no longer matches, or when the part needs KSP's crew model spawned.
 /// </summary>
 static bool NeedsReplacement(Cabin cabin) { var part=cabin.part; var source=CabinSource(part); bool canonical=source!=null&&source!=part.internalModel; return NeedsVisibleCrewModel(part)||cabin.model!=source||cabin.canonical!=canonical||cabin.variant!=Variant(part)||cabin.staticEmpty!=UseStatic(part)||cabin.staticGeometry!=UsesCabinSnapshot(part,canonical); }
 static InternalModel CabinSource(Part part) {
  // A rotating source pod is dynamic enough that the ordinary exterior lookup cycles spin-up, spinning and spin-down
  // cabins. Bypass only that cycle: use KSP's instantiated source model and its live rotor transform override.
  if (HighLogic.LoadedSceneIsFlight&&!UseStatic(part)&&part.internalModel!=null&&CentrifugeRotor(part)!=null) return part.internalModel;
  // Static or configured parts, and parts without an internal model, use the configured or native
  // prefab when one exists.
  if (UseStatic(part) || HasExteriorSource(part) || part.internalModel == null) { var model = CanonicalModel(part); if (model != null) return model; }
  return part.internalModel;
 }
 /// <summary>
 /// Snapshot cases: always in the editor; for canonical or rotor-free parts whose crew can all be
 /// drawn as window actors (or, when uncrewed, that are static); and for canonical sources of parts
 /// without an internal model.
 /// </summary>
 static bool UsesCabinSnapshot(Part part,bool canonical) { return HighLogic.LoadedSceneIsEditor || (canonical || CentrifugeRotor(part)==null) && SnapshotGeometry(part) || canonical && part.internalModel==null; }
 /// <summary>
 /// Builds a cabin for a part, or returns null when there is no source or nothing drawable,
 /// disposing partial state on failure. It picks the source and mode, resolves the rotor, and loads
 /// variant objects and authored meshes. It applies any matching interior profile correction,
 /// mirrors the renderers, and adds window crew, lamps and batches.
 /// </summary>
 Cabin CreateCabin(Part part) {
  Cabin cabin = null;
  try {
   bool editor = HighLogic.LoadedSceneIsEditor, staticEmpty = editor || UseStatic(part);
   // Crewed flight parts without a spawned internal model get one spawned first.
   if (!staticEmpty&&NeedsVisibleCrewModel(part)) part.SpawnIVA();
   var model = CabinSource(part);
   if (model == null) return null;
   bool canonical = model != part.internalModel;
   cabin = new Cabin { part=part, model=model, staticEmpty=staticEmpty, staticGeometry=UsesCabinSnapshot(part,canonical), canonical=canonical, variant=Variant(part), lastSeen=Time.realtimeSinceStartup };
   var rotor = CentrifugeRotor(part); string configuredRotor;
   // A configured exterior rotor overrides the centrifuge module's rotor and means the exterior
   // rotor drives the interior.
   if (Runtime.Options.exteriorInteriorRotors.TryGetValue(part.partInfo.name,out configuredRotor)) { rotor=part.FindModelTransform(configuredRotor); cabin.exteriorRotorDrivesIva=rotor!=null; }
   // Prefab-based or exterior-driven cabins need the rotor's rest pose from the prefab to compute
   // motion; without it no rotor is used.
   if (!canonical&&!cabin.exteriorRotorDrivesIva) cabin.centrifugeRotor=rotor;
   else if (rotor!=null) { var prefabPart=part.partInfo.partPrefab; var restRotor=prefabPart==null?null:prefabPart.FindModelTransform(rotor.name); if (restRotor!=null) { cabin.centrifugeRotor=rotor; cabin.centrifugeRestPose=prefabPart.transform.worldToLocalMatrix*restRotor.localToWorldMatrix; } }
   if (editor) { if (canonical) Runtime.Options.exteriorVariantObjects.TryGetValue(part.partInfo.name+"\n"+cabin.variant,out cabin.variantObjects); }
   var authoredTemplate=CanonicalModel(part);
   if (authoredTemplate!=null) cabin.authoredMeshes=Template(authoredTemplate).authoredMeshes;
   createdCabins++;
   if (cabin.staticGeometry) cabin.staticScale=Vector3.Scale(model.transform.lossyScale,canonical?OverrideVector(part,"scaleAll",Vector3.one):Vector3.one);
   cabin.root = new GameObject("ShineFixInteriorRoot "+part.partInfo.name);
   cabin.root.transform.SetParent(transform,false);
   // Every matching profile overwrites correction, so the last match wins. Underscores in the
   // configured part name compare as dots.
   foreach (var node in GameDatabase.Instance.GetConfigNodes("SHINEFIX_INTERIOR_PROFILE")) {
    if ((node.GetValue("part") ?? "").Replace('_','.') != part.partInfo.name) continue;
    if (!Settings.Needs(node.GetValue("needs"))) continue;
    var position = Vector3.zero; var rotation = Vector3.zero; var scale = Vector3.one;
    if (node.HasValue("position")) position=ConfigNode.ParseVector3(node.GetValue("position"));
    if (node.HasValue("rotation")) rotation=ConfigNode.ParseVector3(node.GetValue("rotation"));
    if (node.HasValue("scale")) scale=ConfigNode.ParseVector3(node.GetValue("scale"));
    cabin.correction=Matrix4x4.TRS(position,Quaternion.Euler(rotation),scale);
   }
   // Template renderers are reused only when the source is the same prefab the template was built
   // from.
   var nativeTemplate=canonical&&model==authoredTemplate?Template(model):null;
   if (nativeTemplate!=null) cabin.nativeOverlayUtilities=nativeTemplate.overlay;
   foreach (var source in nativeTemplate==null ? model.GetComponentsInChildren<Renderer>(true) : nativeTemplate.renderers) AddVisual(cabin,source);
   RefreshWindowCrew(cabin); cabin.sourceRendererCount=cabin.sources.Count;
   if (!staticEmpty&&Runtime.Options.freeIvaBridge&&Runtime.ExtraInteriorRenderers!=null) foreach (var source in Runtime.ExtraInteriorRenderers(model)) AddVisual(cabin,source);
   if (staticEmpty&&CabinLightsEnabled(cabin)) CreateLights(cabin);
   if (cabin.staticGeometry) { RefreshBatches(cabin); CommitStaticVisuals(cabin); }
   // The cabin is kept only if some visual (a statically visible one, when static-empty) has a
   // filter mesh with vertices.
   foreach (var visual in cabin.visuals) if ((!staticEmpty||visual.staticVisible) && visual.filter!=null && visual.filter.sharedMesh!=null && visual.filter.sharedMesh.vertexCount>0) return cabin;
   Dispose(cabin); return null;
  } catch (Exception e) { if (cabin != null) Dispose(cabin); owner.Warn("IVA "+part.partInfo.name+": "+e); return null; }
 }
 /// <summary>
 /// Reads the spin transform name from ModuleDeployableCentrifuge through its field list; returns
 /// null without the module, the name or the transform.
 /// </summary>
 static Transform CentrifugeRotor(Part part) {
  if (!part.Modules.Contains("ModuleDeployableCentrifuge")) return null;
  var module=part.Modules["ModuleDeployableCentrifuge"]; var field=module==null?null:module.Fields["SpinTransformName"]; var name=field==null?null:field.GetValue(module) as string;
  return string.IsNullOrEmpty(name)?null:part.FindModelTransform(name);
 }
 /// <summary>
 /// True in flight for a loaded, unpacked crewed part that has a native internal prefab but no
 /// spawned internal model.
 /// </summary>
 static bool NeedsVisibleCrewModel(Part part) { return HighLogic.LoadedSceneIsFlight&&part.internalModel==null&&part.vessel!=null&&part.vessel.loaded&&!part.vessel.packed&&part.protoModuleCrew.Count!=0&&NativeInternalPrefab(part)!=null; }
 /// <summary>
 /// Creates a Visual for a renderer after rejecting non-mesh renderers, cameras, renderers outside
 /// the model and duplicates. It also rejects Kerbals shown as window actors or not crew of this
 /// part, overlay utilities, hidden materials, vetoed renderers and depth masks. The proxy is
 /// compact crew, a rig-driven rigid or GPU skin, a dynamic bake mesh for other skinned sources, or
 /// the shared mesh, possibly swapped for an adapted copy.
 /// </summary>
 void AddVisual(Cabin cabin,Renderer source) {
  if (source==null || !(source is MeshRenderer) && !(source is SkinnedMeshRenderer)) return;
  if (source.GetComponentInParent<Camera>()!=null || source.GetComponentInParent<InternalCamera>()!=null || source.GetComponentInParent<FlightCamera>()!=null) return;
  if (!source.transform.IsChildOf(cabin.model.transform)) return;
  if (cabin.sources.Contains(source)) return;
  var nativeActor=NativeCrewAncestor(source.transform);
  if (nativeActor!=null&&WindowCrewActors.For(nativeActor.protoCrewMember)!=null) return;
  if (nativeActor!=null&&(cabin.staticEmpty||nativeActor.protoCrewMember==null||!cabin.part.protoModuleCrew.Contains(nativeActor.protoCrewMember))) return;
  if (cabin.nativeOverlayUtilities==null) cabin.nativeOverlayUtilities=new NativeOverlayExclusion(cabin.model);
  if (cabin.nativeOverlayUtilities.Contains(source)) return;
  var materials=source.sharedMaterials;
  foreach (var hide in interiorHideProfiles) foreach (var material in materials) if (material!=null&&hide.Matches(cabin.part.partInfo.name,source,material)) return;
  // If a RealVirtuality session is not hosting this model, the native cockpit camera should still show its pane.
  if (!cabin.staticEmpty&&Runtime.Options.freeIvaBridge&&Runtime.InteriorRendererAllowed!=null&&!Runtime.InteriorRendererAllowed(source)) return;
  bool depthMask=false, visualMaterial=false;
  foreach (var material in materials) if (DepthMaterial(material)) depthMask=true; else if (material!=null) visualMaterial=true;
  // A renderer mixing depth and visible materials in the large lab part is kept, with its depth
  // submeshes emptied below.
  bool allowLabDepth=depthMask&&visualMaterial&&cabin.part.partInfo.name.Replace('_','.')=="Large.Crewed.Lab";
  if (depthMask&&!allowLabDepth) return;
  var source2=source.GetComponent<MeshFilter>(); var skinned=source as SkinnedMeshRenderer; if (skinned==null && (source2==null || source2.sharedMesh==null)) return;
  var visual=new Visual { cabin=cabin, source=source, skin=skinned, nativeCrew=nativeActor!=null, ownerId=projection.OwnerId(cabin.part), paneClearance=nativeActor==null?PaneClearance(cabin.part):CrewPaneClearance(cabin.part), sourceGeometry=SourceGeometry(source), staticVisible=StaticEnabled(source,cabin.model.transform,cabin.canonical,cabin.variantObjects) };
  cabin.visuals.Add(visual); cabin.sources.Add(source);
  visual.rig=Rig(cabin,source);
  if (visual.rig!=null&&skinned!=null&&Runtime.Options.combineCrewMeshes) {
   // With merging on, rigged skinned crew get no object of their own and draw through the merged
   // renderer.
   visual.compactCrew=true; visual.oldOffscreen=skinned.updateWhenOffscreen; SetAnimationVisible(cabin,false);
   RefreshMaterials(visual); CopyProperties(visual); return;
  }
  visual.go=new GameObject("ShineFixInterior "+source.name); visual.go.layer=0;
  visual.go.transform.SetParent(visual.rig==null?cabin.root.transform:visual.rig.map[source.transform],false);
  if (skinned!=null && visual.rig!=null) {
   SetAnimationVisible(cabin,false); visual.oldOffscreen=skinned.updateWhenOffscreen;
   if (!TryRigidSkin(visual)) {
    visual.gpuSkin=visual.go.AddComponent<SkinnedMeshRenderer>(); visual.gpuSkin.sharedMesh=skinned.sharedMesh; var bones=skinned.bones;
    for(int j=0;j<bones.Length;j++) bones[j]=visual.rig.map[bones[j]]; visual.gpuSkin.bones=bones; visual.gpuSkin.rootBone=skinned.rootBone==null?null:visual.rig.map[skinned.rootBone];
    visual.gpuSkin.localBounds=skinned.localBounds; visual.gpuSkin.quality=skinned.quality; visual.gpuSkin.updateWhenOffscreen=true; visual.proxy=visual.gpuSkin;
   }
  }
  else {
   visual.filter=visual.go.AddComponent<MeshFilter>();
   if (skinned!=null) {
    SetAnimationVisible(cabin,false);
    visual.oldOffscreen=skinned.updateWhenOffscreen; visual.baked=new Mesh(); visual.baked.name="ShineFix IVA live skin"; visual.baked.MarkDynamic(); visual.filter.sharedMesh=visual.baked;
   }
   else visual.filter.sharedMesh=source2.sharedMesh;
   var renderer=visual.go.AddComponent<MeshRenderer>(); visual.proxy=renderer;
  }
  RefreshMaterials(visual);
  visual.proxy.shadowCastingMode=ShadowCastingMode.Off; visual.proxy.receiveShadows=true;
  if (skinned==null) {
   // Mesh adaptation receives the source's placement in part space.
   var sourceLocal = cabin.staticGeometry ? StaticRelative(cabin,source.transform) : cabin.model.transform.worldToLocalMatrix*source.transform.localToWorldMatrix;
   var cabinWorld=CabinWorldPose(cabin);
   visual.adjusted=CabinWindowGeometry.Adapt(cabin.part,source,source2.sharedMesh,cabin.part.transform.worldToLocalMatrix*cabinWorld*sourceLocal);
   // Lab depth masks are native-only.
   if (allowLabDepth&&source2.sharedMesh.isReadable) {
    if (visual.adjusted==null) visual.adjusted=UnityEngine.Object.Instantiate(source2.sharedMesh);
    var materialsForAdjustment=materials;
    // Submeshes drawn with a depth material are emptied, so only the visible ones remain.
    for (int i=0;i<visual.adjusted.subMeshCount;i++) if (i<materialsForAdjustment.Length && DepthMaterial(materialsForAdjustment[i])) visual.adjusted.SetTriangles(new int[0],i);
    visual.adjusted.name="ShineFix Lab visual submeshes without depth masks";
   }
   if (visual.adjusted!=null) visual.filter.sharedMesh=visual.adjusted;
  }
  if (cabin.staticGeometry) {
   // Snapshot cabins are posed once here, and skinned sources are baked once and treated as
   // unskinned from then on.
   CopyProperties(visual); var relative=StaticRelative(cabin,source.transform); NativeVisualTransform.Local(visual.go.transform,relative); visual.relative=relative; visual.positioned=true;
   if (skinned!=null) { skinned.BakeMesh(visual.baked); visual.skin=null; }
  }
  // Starts hidden; LateUpdate or CommitStaticVisuals decides visibility.
  visual.go.SetActive(false);
 }
 /// <summary>
 /// Recognises depth mask materials by shader name, ignoring case.
 /// </summary>
 static bool DepthMaterial(Material material) { return material!=null&&material.shader!=null&&(material.shader.name.IndexOf("DepthMask",StringComparison.OrdinalIgnoreCase)>=0||material.shader.name.IndexOf("InternalSpace/Depth",StringComparison.OrdinalIgnoreCase)>=0); }
 static bool EditorCabinLight(Cabin cabin) { return HighLogic.LoadedSceneIsEditor && Runtime.Options.editorCabinLights.Contains(cabin.part.partInfo.name); }
 static bool CabinLightsEnabled(Cabin cabin) { return Runtime.Options.staticCabinLights || EditorCabinLight(cabin); }
 /// <summary>
 /// Adds a disabled proxy light at the static pose of each spot and point light in the model, then
 /// copies their settings.
 /// </summary>
 void CreateLights(Cabin cabin) {
  foreach (var source in cabin.model.GetComponentsInChildren<Light>(true)) {
   if (source.type!=LightType.Spot&&source.type!=LightType.Point) continue;
   var holder=new GameObject("ShineFix static lamp "+source.name); holder.transform.SetParent(cabin.root.transform,false);
   // Position comes from the matrix's last column; rotation and scale are decomposed from it.
   var local=StaticRelative(cabin,source.transform); holder.transform.localPosition=local.GetColumn(3); holder.transform.localRotation=local.rotation; holder.transform.localScale=local.lossyScale;
   var proxy=holder.AddComponent<Light>(); proxy.enabled=false; cabin.lamps.Add(new Lamp { source=source, proxy=proxy });
  }
  RefreshLights(cabin);
 }
 /// <summary>
 /// Copies the settings of each cabin light onto its proxy. When lights follow the part, a single
 /// colour changer module driving _EmissiveColor scales intensity by its clamped scalar; two such
 /// modules leave the scale at 1.
 /// </summary>
 void RefreshLights(Cabin cabin) {
  float editorLightScale=1f;
  if (cabin.canonical&&(Runtime.Options.staticCabinLightsFollowPart||EditorCabinLight(cabin))) { ModuleColorChanger colourChanger=null; foreach (PartModule module in cabin.part.Modules) { var changer=module as ModuleColorChanger; if (changer==null||changer.shaderProperty!="_EmissiveColor") continue; if (colourChanger!=null) { colourChanger=null; break; } colourChanger=changer; } if (colourChanger!=null) editorLightScale=Mathf.Clamp01(colourChanger.GetScalar); }
  foreach (var lamp in cabin.lamps) {
   var source=lamp.source; var target=lamp.proxy;
   if (source==null) { lamp.visible=false; continue; }
   // A light is visible when it is enabled and every ancestor below the model root is active.
   bool visible=source.enabled; for (var t=source.transform; t!=null&&t!=cabin.model.transform; t=t.parent) if (!t.gameObject.activeSelf) { visible=false; break; }
   target.type=source.type; target.color=source.color; target.intensity=source.intensity*editorLightScale; target.range=source.range; target.spotAngle=source.spotAngle; target.cookie=source.cookie;
   target.cookieSize=source.cookieSize;
   // These proxies are only prioritised for IVA; they must not cast or integrate into unrelated exterior renderers.
   target.shadows=LightShadows.None; target.cullingMask=1; target.renderMode=LightRenderMode.Auto; target.bounceIntensity=0;
   // Zero intensity or zero range marks the lamp not visible.
   lamp.visible=visible&&target.intensity>0&&target.range>0;
  }
 }
 /// <summary>
 /// Editor parts are always static. In flight, an uncrewed part is static when the option is on and
 /// its internal model is absent or not in use.
 /// </summary>
 static bool UseStatic(Part part) {
  if (HighLogic.LoadedSceneIsEditor) return true;
  if (!Runtime.Options.staticEmptyInteriors || part.protoModuleCrew.Count!=0) return false;
  return part.internalModel==null || Runtime.InteriorInUse==null || !Runtime.InteriorInUse(part.internalModel);
 }
 /// <summary>
 /// Uncrewed parts follow UseStatic; crewed ones need a window actor for every member.
 /// </summary>
 static bool SnapshotGeometry(Part part) {
  if (part.protoModuleCrew.Count==0) return UseStatic(part);
  if (!WindowCrewActors.Available) return false;
  foreach (var crew in part.protoModuleCrew) if (WindowCrewActors.For(crew)==null) return false;
  return true;
 }
 /// <summary>
 /// Forces the model's animators to always animate while visible, storing each animator's original
 /// mode the first time. Turning it off restores every stored mode.
 /// </summary>
 static void SetAnimationVisible(Cabin cabin,bool visible) {
  if (cabin.animationForced==visible) return;
  if (visible && cabin.model!=null) foreach (var animator in cabin.model.GetComponentsInChildren<Animator>(true)) {
   if (!cabin.animationModes.ContainsKey(animator)) cabin.animationModes.Add(animator,animator.cullingMode);
   animator.cullingMode=AnimatorCullingMode.AlwaysAnimate;
  } else { foreach (var pair in cabin.animationModes) if (pair.Key!=null) pair.Key.cullingMode=pair.Value; cabin.animationModes.Clear(); }
  cabin.animationForced=visible;
 }
 /// <summary>
 /// Fills a proxy's property block from its source. When the source has no block now and had none
 /// at the last full run, nothing is redone. Otherwise the source block is copied, with defaults
 /// for the opacity, burn, colour, rim and temperature properties the source material lacks. Owner
 /// id and pane clearance are always added.
 /// </summary>
 static void CopyProperties(Visual v) {
  if (v.source == null || v.proxy == null) return;
  bool hadProperties=v.source.HasPropertyBlock();
  if (!hadProperties && v.propertiesInitialized && !v.hadProperties) return;
  v.propertiesInitialized=true; v.hadProperties=hadProperties;
  if (hadProperties) {
   v.source.GetPropertyBlock(v.properties);
   var source=v.source.sharedMaterial;
   if (source!=null) {
    if (!source.HasProperty("_Opacity")) v.properties.SetFloat("_Opacity",1f);
    if (!source.HasProperty("_BurnColor")) v.properties.SetColor("_BurnColor",Color.white);
    if (!source.HasProperty("_Color")) v.properties.SetColor("_Color",Color.white);
    if (!source.HasProperty("_RimColor")) v.properties.SetColor("_RimColor",Color.clear);
    if (!source.HasProperty("_TemperatureColor")) v.properties.SetColor("_TemperatureColor",Color.clear);
   }
  }
  else v.properties.Clear();
  v.properties.SetFloat("_ShineFixInteriorOwner",v.ownerId);
  v.properties.SetFloat("_InteriorPaneClearance",v.paneClearance);
  if (v.proxy != null) v.proxy.SetPropertyBlock(v.properties);
 }
 // A configured mirror owns the outer shell other cameras see; never fall back to that shell's internalModel.
 static InternalModel CanonicalModel(Part part) {
  string name;
  // A configured exterior model name wins if it loads; otherwise the native internal prefab is
  // used.
  if (Runtime.Options.exteriorInternalModels.TryGetValue(part.partInfo.name,out name)) { var model = PartLoader.GetInternalPart(name); if (model != null) return model; }
  return NativeInternalPrefab(part);
 }
 /// <summary>
 /// Prefab named in the part's internal config, or null.
 /// </summary>
 static InternalModel NativeInternalPrefab(Part part) { var config=part.partInfo.internalConfig; return config!=null&&config.HasValue("name")?PartLoader.GetInternalPart(config.GetValue("name")):null; }
 static bool HasExteriorSource(Part part) { return Runtime.Options.exteriorInternalModels.ContainsKey(part.partInfo.name); }
 /// <summary>
 /// Parses a vector from the part's internal config, or returns fallback.
 /// </summary>
 static Vector3 OverrideVector(Part part,string name,Vector3 fallback) {
  var config=part.partInfo.internalConfig; return config==null||!config.HasValue(name)?fallback:ConfigNode.ParseVector3(config.GetValue(name));
 }
 /// <summary>
 /// Static visibility. Canonical sources must be enabled, and each transform up to root must be
 /// active, with a same-named entry in variantObjects overriding its activeSelf.
 /// </summary>
 static bool StaticEnabled(Renderer source,Transform root,bool canonical,Dictionary<string,bool> variantObjects) {
  if (canonical && !source.enabled) return false;
  for (var t=source.transform; t!=null && t!=root; t=t.parent) { bool active; if (!(variantObjects!=null&&variantObjects.TryGetValue(t.name,out active)?active:t.gameObject.activeSelf)) return false; }
  return true;
 }
 /// <summary>
 /// Live source models map internal space to world. Prefab sources take the part's pose turned by
 /// Euler(90,0,180) and scaled by the static scale.
 /// </summary>
 static Matrix4x4 CabinWorldPose(Cabin cabin) {
  var part = cabin.part;
  if (!cabin.canonical) {
   var source=cabin.model.transform;
   return Matrix4x4.TRS(InternalSpace.InternalToWorld(source.position),InternalSpace.InternalToWorld(source.rotation),source.lossyScale);
  }
  return Matrix4x4.TRS(part.transform.position,part.transform.rotation*Quaternion.Euler(90f,0f,180f),cabin.staticScale);
 }
 // Snapshot a renderer's model-root pose once.
 static Matrix4x4 StaticRelative(Cabin cabin,Transform source) { return StaticRelative(cabin,cabin.model,source); }
 /// <summary>
 /// Product of local TRS matrices from source up to root. If root is not an ancestor, it falls back
 /// to the world matrices.
 /// </summary>
 static Matrix4x4 LocalModelPose(Transform root,Transform source) { var local=Matrix4x4.identity; for (var t=source; t!=root; t=t.parent) { if (t==null) return root.worldToLocalMatrix*source.localToWorldMatrix; local=Matrix4x4.TRS(t.localPosition,t.localRotation,t.localScale)*local; } return local; }
 /// <summary>
 /// Static pose of source in model space. For canonical models, when the topmost movable ancestor
 /// is the model transform or a prop, the config offset and scale replace that ancestor's own local
 /// transform. Pose times current inverse reduces to the parent chain, custom is inserted there,
 /// and pose inverse times preserve is the part of the chain below the ancestor.
 /// </summary>
 static Matrix4x4 StaticRelative(Cabin cabin,InternalModel sourceModel,Transform source) {
  var root=sourceModel.transform; var movable=source; var model=sourceModel.FindModelTransform("model");
  while (movable.parent!=null&&movable.parent!=root&&movable!=model) movable=movable.parent;
  var preserve=LocalModelPose(root,source);
  if (!cabin.canonical) return preserve;
  bool prop=movable==model; if (!prop&&sourceModel.props!=null) foreach (var p in sourceModel.props) if (p!=null&&p.transform==movable) { prop=true; break; }
  if (!prop) return preserve;
  var current=Matrix4x4.TRS(movable.localPosition,movable.localRotation,movable.localScale);
  var custom=Matrix4x4.TRS(movable.localPosition+OverrideVector(cabin.part,"offset",Vector3.zero),movable.localRotation,Vector3.Scale(movable.localScale,OverrideVector(cabin.part,"scale",Vector3.one)));
  var pose=LocalModelPose(root,movable);
  return pose*current.inverse*custom*pose.inverse*preserve;
 }
 /// <summary>
 /// Hides every cabin, its lamps and its live proxies, stops forced animation, restores skin
 /// settings and suspends the projection.
 /// </summary>
 void Hide() {
  owner.SetVisibleInteriors(null);
  if (projection!=null) projection.Suspend();
  foreach (var cabin in cabins.Values) {
   SetAnimationVisible(cabin,false);
   if (cabin.root != null && cabin.root.activeSelf) cabin.root.SetActive(false);
   foreach (var lamp in cabin.lamps) if (lamp.proxy != null) lamp.proxy.enabled=false;
   if (!cabin.staticGeometry) foreach (var visual in cabin.visuals) { if (visual.go!=null) visual.go.SetActive(false); if (visual.skin!=null) visual.skin.updateWhenOffscreen=visual.oldOffscreen; }
  }
 }
 /// <summary>
 /// Releases everything a cabin owns: editor and window crew, forced animation, batches, lamps and
 /// visuals, then finally its root.
 /// </summary>
 void Dispose(Cabin cabin) { DisposeEditorCrew(cabin); DisposeWindowCrew(cabin); if (crewVisibility!=null) crewVisibility.InvalidateScene(); SetAnimationVisible(cabin,false); DisposeBatches(cabin); cabin.sources.Clear();
  foreach (var lamp in cabin.lamps) if (lamp.proxy!=null) lamp.proxy.enabled=false;
  foreach (var visual in cabin.visuals) DisposeVisual(visual);
  if (cabin.root!=null) UnityEngine.Object.Destroy(cabin.root);
 }
 /// <summary>
 /// Undoes one Visual. It releases the rig, restores the skin's offscreen setting, destroys the
 /// object and meshes, and releases projection materials.
 /// </summary>
 void DisposeVisual(Visual v) { ReleaseRig(v); if (v.skin!=null) v.skin.updateWhenOffscreen=v.oldOffscreen; if (v.proxy!=null) v.proxy.enabled=false; if (v.go!=null) v.go.SetActive(false); if (v.go!=null) UnityEngine.Object.Destroy(v.go); if (v.baked != null) UnityEngine.Object.Destroy(v.baked); if (v.adjusted != null) UnityEngine.Object.Destroy(v.adjusted); foreach (var material in v.owned) if (material != null && projection != null) projection.ReleaseInterior(material); }
 /// <summary>
 /// Keeps drawn materials in step with the source. If the source array and owned count still match,
 /// owned interior materials are refreshed in place. Otherwise the old ones are released and new
 /// ones made, or the source materials are used when the projection is unavailable, and batching is
 /// redone.
 /// </summary>
 void RefreshMaterials(Visual visual) {
  if (visual.rig!=null) visual.rig.meshDirty=true;
  var sourceMaterials=visual.source.sharedMaterials; bool create=projection!=null&&projection.Available;
  bool reusable=visual.sourceMaterials!=null&&visual.sourceMaterials.Length==sourceMaterials.Length&&visual.owned.Count==(create?sourceMaterials.Length:0);
  if (reusable) for (int i=0;i<sourceMaterials.Length;i++) if (sourceMaterials[i]!=visual.sourceMaterials[i]) { reusable=false; break; }
  if (!reusable) {
   foreach (var material in visual.owned) if (material!=null&&projection!=null) projection.ReleaseInterior(material); visual.owned.Clear();
   visual.sourceMaterials=sourceMaterials; var draw=(Material[])sourceMaterials.Clone();
   if (create) for (int i=0;i<sourceMaterials.Length;i++) { var material=sourceMaterials[i]==null?null:projection.MakeInterior(sourceMaterials[i]); draw[i]=material; visual.owned.Add(material); }
   visual.drawMaterials=draw; if (visual.proxy!=null) visual.proxy.sharedMaterials=draw; visual.batchingKnown=false; if (visual.cabin!=null) visual.cabin.batchesDirty=true;
  } else if (create) for (int i=0;i<sourceMaterials.Length;i++) if (sourceMaterials[i]!=null&&visual.owned[i]!=null) projection.RefreshInterior(sourceMaterials[i],visual.owned[i]);
 }
 /// <summary>
 /// Disposes every cabin, clears the caches and sets, and schedules discovery and editor warming
 /// from scratch.
 /// </summary>
 internal void ResetView() {
  foreach (var cabin in cabins.Values) Dispose(cabin);
  cabins.Clear(); EditorShipChanged(); warmupAfter=0f; rigidSkinMeshes.Clear(); dirtyParts.Clear(); crewOnlyParts.Clear(); NativeOverlayExclusion.ClearCache(); visibleParts.Clear(); visibleSet.Clear(); nextDiscover=0; if (projection!=null) projection.ResetProjection(); if (visibility!=null) visibility.ResetVisibility(); if (crewVisibility!=null) crewVisibility.ResetQueries();
 }
 /// <summary>
 /// Seat previews and all cabins are released when the component is destroyed.
 /// </summary>
 void OnDestroy() { ClearExteriorSeats(); ResetView(); }
}
}
