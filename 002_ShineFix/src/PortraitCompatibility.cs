/*
 * Once a second, Update links each visible cabin portrait to its kerbal's private portrait field.
 * On EVA it links the EVA kerbal to the gallery portrait that shows its avatar texture. Camera
 * pre-cull and post-render hooks then switch on hidden kerbal and cabin renderers, or move
 * layer-20 renderers to layer 17, only for a portrait camera's render. Each change goes into a
 * shared list, which post-render, the next Update or a vessel change puts back. A vessel change
 * drops the links set here and, when enabled, asks the gallery to reset after a short wait. A link
 * is cleared only if its field still holds the portrait set here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using KSP.UI.Screens.Flight;
using UnityEngine;
namespace ShineFix {
internal sealed class PortraitCompatibility : MonoBehaviour {
 /// <summary>
 /// Each reflected field is null when the named field is not found, which turns off the paths that
 /// test it.
 /// </summary>
 static readonly System.Reflection.FieldInfo Portrait=AccessTools.Field(typeof(KerbalEVA),"portrait");
 static readonly System.Reflection.FieldInfo CabinPortrait=AccessTools.Field(typeof(Kerbal),"portrait");
 static readonly System.Reflection.FieldInfo CabinAvatar=AccessTools.Field(typeof(Kerbal),"avatarTexture");
 static readonly System.Reflection.FieldInfo CabinCamera=AccessTools.Field(typeof(Kerbal),"kerbalCam");
 static readonly System.Reflection.FieldInfo PortraitCamera=AccessTools.Field(typeof(KerbalEVA),"kerbalPortraitCamera");
 /// <summary>
 /// Per-kerbal record: the gallery portrait, its camera, all its renderers captured once, its room
 /// with the room renderers to show, and whether this component wrote the kerbal's portrait field.
 /// </summary>
 sealed class CabinLink{internal KerbalPortrait portrait;internal Camera camera;internal Renderer[] renderers;internal InternalModel room;internal Renderer[] roomRenderers;internal bool owned;}
 readonly Dictionary<Kerbal,CabinLink> cabinLinks=new Dictionary<Kerbal,CabinLink>();
 /// <summary>
 /// Renderer changes made for the portrait render in progress, undone after that camera renders or
 /// on a later frame.
 /// </summary>
 readonly List<RendererState> restored=new List<RendererState>();
 /// <summary>
 /// Internal model names from the listed config nodes whose cabin background is drawn in portraits.
 /// </summary>
 readonly HashSet<string> portraitRooms=new HashSet<string>(StringComparer.Ordinal);
 /// <summary>
 /// linked and assigned track the EVA link. The evaInternal fields hold one camera's culling mask
 /// for a single frame. nextScan limits linking to once per real-time second.
 /// </summary>
 KerbalEVA linked;KerbalPortrait assigned;Camera rendering;Camera evaInternalCamera;int evaInternalMask;int evaInternalFrame;int renderFrame;float nextScan;Coroutine reconcile;

 void Awake(){
  // A set union, so duplicate internal names across nodes collapse.
  foreach(ConfigNode node in GameDatabase.Instance.GetConfigNodes("SHINEFIX_PORTRAIT_CABINS"))
   if (Settings.Needs(node.GetValue("needs"))) portraitRooms.UnionWith(node.GetValues("internal"));
  Camera.onPreCull+=BeforeCamera;
  Camera.onPostRender+=AfterCamera;
  GameEvents.onVesselChange.Add(VesselChanged);
 }

 void VesselChanged(Vessel vessel){
  // Links and renderer changes for the old vessel are undone before the reset is scheduled. A
  // pending reconcile is stopped so only one runs.
  ReleaseCabinLinks();
  ReleaseLink();
  Restore();
  if (reconcile!=null) StopCoroutine(reconcile);
  reconcile=StartCoroutine(Reconcile(vessel));
 }

 IEnumerator Reconcile(Vessel vessel){
  // Waits two frames, then up to 120 more for an EVA vessel's avatar texture. It stops early once
  // the vessel is no longer the active one.
  yield return null;
  yield return null;
  for(int i=0;i<120 && vessel!=null && vessel==FlightGlobals.ActiveVessel;i++){
   if (!vessel.isEVA || (vessel.evaController!=null && vessel.evaController.AvatarTexture!=null)) break;
   yield return null;
  }
  if (CompatibilityEnabled && vessel!=null && vessel==FlightGlobals.ActiveVessel && KerbalPortraitGallery.Instance!=null)
   KerbalPortraitGallery.Instance.StartReset(vessel);
  reconcile=null;
 }

 static bool CompatibilityEnabled=>Runtime.Options!=null && Runtime.Options.enabled && Runtime.Options.fixPortraitCompatibility;
 internal static bool IsEvaCamera(Camera camera){
  KerbalEVA actor=(HighLogic.LoadedSceneIsFlight && FlightGlobals.ActiveVessel!=null)?FlightGlobals.ActiveVessel.evaController:null;
  return CompatibilityEnabled && camera!=null && actor!=null && PortraitCamera!=null && PortraitCamera.GetValue(actor) as Camera==camera;
 }

 void Update(){
  // If post-render did not fire for the camera in the frame the change was made, it is undone on
  // the next frame.
  if (evaInternalCamera!=null && Time.frameCount!=evaInternalFrame) RestoreEvaMask();
  if (restored.Count>0 && Time.frameCount!=renderFrame) Restore();
  // Pending restores above still run while this flag is set; only linking is skipped.
  if (Runtime.FreeIvaSessionActive) return;
  if (!CompatibilityEnabled) { ReleaseLink(); return; }
  if (Time.realtimeSinceStartup<nextScan) return;
  nextScan=Time.realtimeSinceStartup+1f;
  LinkCabinPortraits();
  KerbalEVA actor=(HighLogic.LoadedSceneIsFlight && FlightGlobals.ActiveVessel!=null)?FlightGlobals.ActiveVessel.evaController:null;
  if (actor!=linked) ReleaseLink();
  // Links only when the EVA kerbal's portrait field is empty. A portrait already set elsewhere is
  // left alone.
  if (actor==null || Portrait==null || !GameSettings.EVA_SHOW_PORTRAIT || Portrait.GetValue(actor) as KerbalPortrait!=null) return;
  RenderTexture texture=actor.AvatarTexture;
  if (texture==null) return;
  foreach(KerbalPortrait candidate in FindObjectsOfType<KerbalPortrait>()){
   // A gallery portrait qualifies only if it is active, belongs to this EVA kerbal and shows the
   // same render texture object.
   if (candidate.isActiveAndEnabled && candidate.crewEVAMember==actor && candidate.portrait!=null && candidate.portrait.texture==texture){
    Portrait.SetValue(actor,candidate);linked=actor;assigned=candidate;return;
   }
  }
 }

 void ReleaseLink(){
  // Clears the field only if it still holds the portrait set here, so one set by other code is
  // kept.
  if (linked!=null && Portrait!=null && Portrait.GetValue(linked) as KerbalPortrait==assigned) Portrait.SetValue(linked,null);
  linked=null;assigned=null;
 }

 void LinkCabinPortraits(){
  KerbalPortraitGallery gallery=KerbalPortraitGallery.Instance;
  // Does nothing on an EVA vessel.
  if (CabinPortrait==null || CabinAvatar==null || gallery==null || FlightGlobals.ActiveVessel==null || FlightGlobals.ActiveVessel.isEVA) return;
  foreach(KerbalPortrait portrait in gallery.Portraits) {
   Kerbal kerbal = portrait==null ? null : portrait.crewMember;
   // Only crew in parts of the active vessel are linked, and only if their portrait displays
   // exactly the kerbal's avatar texture.
   if (kerbal==null || !portrait.isActiveAndEnabled || kerbal.InPart==null || kerbal.InPart.vessel!=FlightGlobals.ActiveVessel || portrait.portrait==null || portrait.portrait.texture==null || portrait.portrait.texture!=CabinAvatar.GetValue(kerbal) as Texture) continue;
   CabinLink link;
   // Renderers, inactive ones included, are captured once per kerbal. The camera is read again on
   // every scan.
   if (!cabinLinks.TryGetValue(kerbal,out link)) { link = new CabinLink { camera = CabinCamera.GetValue(kerbal) as Camera,
     renderers = kerbal.GetComponentsInChildren<Renderer>(true) }; cabinLinks.Add(kerbal,link); }
   link.portrait=portrait;link.camera=CabinCamera.GetValue(kerbal) as Camera;
   InternalModel room=kerbal.InPart.internalModel;
   // Room renderers are worked out again only when the kerbal's internal model changes. They are
   // null when the room's name is not in the list.
   if (link.room!=room) { link.room=room; link.roomRenderers=room!=null && portraitRooms.Contains(room.internalName)?CabinBackground(room):null; }
   // owned is set only when this component writes the field.
   if (CabinPortrait.GetValue(kerbal) as KerbalPortrait!=portrait) { CabinPortrait.SetValue(kerbal,portrait);link.owned=true; }
  }
 }

 static Renderer[] CabinBackground(InternalModel model){
  List<Renderer> renderers=new List<Renderer>();
  foreach(Renderer renderer in model.GetComponentsInChildren<Renderer>(true)){
   // Keeps mesh and skinned mesh renderers that have no Kerbal or Camera above them, which leaves
   // the cabin's own geometry.
   if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer) || renderer.GetComponentInParent<Kerbal>()!=null || renderer.GetComponentInParent<Camera>()!=null) continue;
   renderers.Add(renderer);
  }
  return renderers.ToArray();
 }

 void ReleaseCabinLinks(){
  foreach(KeyValuePair<Kerbal,CabinLink> item in cabinLinks)
   if (item.Value.owned && item.Key!=null && CabinPortrait.GetValue(item.Key) as KerbalPortrait==item.Value.portrait) CabinPortrait.SetValue(item.Key,null);
  cabinLinks.Clear();
 }

 void BeforeCamera(Camera camera){
  KerbalEVA playerActor = FlightGlobals.ActiveVessel == null ? null : FlightGlobals.ActiveVessel.evaController;
  // In first-person EVA, removes culling-mask bit 16 from the internal camera for this frame. Any
  // mask saved earlier is restored first.
  if (CompatibilityEnabled && camera != null && playerActor != null && ThroughTheEyesControlApi.FirstPersonActor(playerActor) &&
      InternalCamera.Instance != null && camera.GetComponentInParent<InternalCamera>() == InternalCamera.Instance) {
   RestoreEvaMask();
   evaInternalCamera = camera;
   evaInternalMask = camera.cullingMask;
   evaInternalFrame = Time.frameCount;
   camera.cullingMask &= ~(1 << 16);
  }
  // While rendering is set, a portrait render is in progress and further pre-culls are ignored
  // until Restore.
  if (!CompatibilityEnabled || rendering!=null || PortraitCamera==null || FlightGlobals.ActiveVessel==null) return;
  foreach(KeyValuePair<Kerbal,CabinLink> item in cabinLinks){
   // A cabin link matches when the camera is the kerbal's own camera or its seat's portrait
   // camera.
   if (item.Key==null || (item.Value.camera!=camera && (item.Key.protoCrewMember==null || item.Key.protoCrewMember.seat==null || item.Key.protoCrewMember.seat.portraitCamera!=camera))) continue;
   if (item.Value.portrait==null || !item.Value.portrait.isActiveAndEnabled) continue;
    rendering=camera;renderFrame=Time.frameCount;restored.Clear();
    if (item.Value.roomRenderers!=null) {
     foreach(Renderer renderer in item.Value.roomRenderers)
      if (renderer!=null && !renderer.enabled && renderer.gameObject.activeInHierarchy && (camera.cullingMask & (1<<renderer.gameObject.layer))!=0) { restored.Add(new RendererState{renderer=renderer,@enabled=false,layer=renderer.gameObject.layer}); renderer.enabled=true; }
    }
    foreach(Renderer renderer in item.Value.renderers){
     if (renderer==null || renderer.enabled || !renderer.gameObject.activeInHierarchy || renderer.GetComponentInParent<Camera>()!=null || (camera.cullingMask & (1<<renderer.gameObject.layer))==0) continue;
     string name=renderer.name.ToLowerInvariant();
     // Case-insensitive name test keeps helmet, visor and neck ring parts hidden.
     if (name.Contains("helmet") || name.Contains("visor") || name.Contains("neckring")) continue;
     restored.Add(new RendererState{renderer=renderer,@enabled=false,layer=renderer.gameObject.layer});renderer.enabled=true;
    }
    // The first matching cabin link ends the hook, so the EVA path is not tried.
    return;
   }
  KerbalEVA actor = FlightGlobals.ActiveVessel.evaController;
  // EVA path: applies only to the EVA kerbal's portrait camera while it is in first person.
  if (actor == null || PortraitCamera.GetValue(actor) as Camera != camera ||
      !ThroughTheEyesControlApi.FirstPersonActor(actor)) return;
  rendering = camera;
  renderFrame = Time.frameCount;
  restored.Clear();
  foreach(Renderer renderer in actor.GetComponentsInChildren<Renderer>(true)) {
   if (renderer.GetComponentInParent<Camera>()!=null) continue;
   string name = renderer.name;
   bool facial = name.Contains("headMesh") || name.Contains("eyeball") || name.Contains("pupil") ||
     name.Contains("upTeeth") || name.Contains("downTeeth") || name.Contains("kerbalGirl_mesh");
   // Records renderers on layer 20 and disabled facial ones. For example, an enabled headMesh on
   // layer 0 is skipped, while a disabled one on layer 20 is moved to 17 and enabled. The name
   // test here is case-sensitive.
   if (renderer.gameObject.layer != 20 && (!facial || renderer.enabled)) continue;
   restored.Add(new RendererState { renderer = renderer,@enabled = renderer.enabled,layer = renderer.gameObject.layer });
   if (renderer.gameObject.layer == 20) renderer.gameObject.layer = 17;
   if (facial) renderer.enabled = true;
  }
 }

 void RestoreEvaMask(){
  if (evaInternalCamera!=null) evaInternalCamera.cullingMask=evaInternalMask;
  evaInternalCamera=null;
 }

 void AfterCamera(Camera camera){
  // The hook fires for every camera; only the camera that made changes triggers the restore.
  if (camera==rendering) Restore();
  if (camera==evaInternalCamera) RestoreEvaMask();
 }

 void Restore(){
  RestoreStates(restored);
  // Clearing rendering lets the next pre-cull start a new portrait render.
  restored.Clear();rendering=null;
 }

 internal static void RestoreStates(List<RendererState> states){
  if (states==null) return;
  foreach(RendererState state in states) {
   // Destroyed renderers are skipped. Both the enabled flag and the GameObject layer are written
   // back.
   if (state.renderer==null) continue;
   state.renderer.enabled=state.@enabled;
   state.renderer.gameObject.layer=state.layer;
  }
 }

 void OnDestroy(){
  GameEvents.onVesselChange.Remove(VesselChanged);
  // Unhooks the events first, then undoes every pending renderer change, mask and link.
  Camera.onPreCull-=BeforeCamera;Camera.onPostRender-=AfterCamera;Restore();RestoreEvaMask();ReleaseLink();ReleaseCabinLinks();
 }

 internal struct RendererState{internal Renderer renderer;internal bool enabled;internal int layer;}
}
}
