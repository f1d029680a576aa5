/*
 * Turns game, editor and patched-method events into three kinds of notice for InteriorView and
 * Runtime: geometry (which also requests a part patch), appearance, and crew. The Harmony
 * postfixes reach the component through the static current field and do nothing while it is null.
 * For each part it subscribes to scalar modules and tracks which are moving, so LateUpdate resends
 * appearance every frame of a motion. It also remembers the last colour per colour changer to drop
 * repeated identical updates. Awake subscribes the same handlers that OnDestroy removes, so the
 * two lists must stay paired.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
namespace ShineFix {
internal sealed class InteriorEvents : MonoBehaviour {
 /// <summary>
 /// watches holds at most one list per part, possibly empty; expired is a reused scratch list so
 /// moving is not changed while LateUpdate iterates it. The three counters only count calls and are
 /// never reset here.
 /// </summary>
 internal static InteriorEvents current; Runtime owner; InteriorView view; readonly Dictionary<Part,List<ScalarWatch>> watches=new(); readonly HashSet<ScalarWatch> moving=new(); readonly List<ScalarWatch> expired=new(); readonly Dictionary<ModuleColorChanger,ColourState> colours=new(); internal int geometryEvents,appearanceEvents,transitionFrames;
 /// <summary>
 /// Moving marks the watch as animating. Stopped unmarks it and also sends geometry, since the
 /// final pose may change shape. Dispose removes new delegates built from the same instance and
 /// methods that Watch added.
 /// </summary>
 sealed class ScalarWatch { internal InteriorEvents owner; internal Part part; internal IScalarModule scalar; internal void Moving(float from,float to){owner.moving.Add(this);owner.Appearance(part);} internal void Stopped(float value){owner.moving.Remove(this);owner.Appearance(part);owner.Geometry(part);} internal void Dispose(){scalar.OnMoving.Remove(new EventData<float,float>.OnEvent(Moving));scalar.OnStop.Remove(new EventData<float>.OnEvent(Stopped));}}
 struct ColourState { internal Color colour; internal float scalar; }
 void Awake(){ current=this; owner=GetComponent<Runtime>(); view=GetComponent<InteriorView>(); GameEvents.onVesselChange.Add(Major); GameEvents.onVesselWasModified.Add(Major); GameEvents.onVesselLoaded.Add(Major); GameEvents.onVesselCreate.Add(Major); GameEvents.onVesselWillDestroy.Add(VesselDied); GameEvents.onPartDie.Add(PartDied); GameEvents.onVariantApplied.Add(Variant); GameEvents.onEditorShipModified.Add(EditorChanged); GameEvents.onEditorPartPlaced.Add(EditorPartPlaced);}
 /// <summary>
 /// Watch returns early for parts already watched, so repeated vessel events add no duplicate
 /// subscriptions, though geometry is resent every time.
 /// </summary>
 void Major(Vessel vessel){ owner.RequestMaterialScan(); if(vessel!=null) foreach(Part part in vessel.parts){Watch(part);Geometry(part);} }
 void EditorChanged(ShipConstruct ship){ if(HighLogic.LoadedSceneIsEditor){owner.RequestMaterialScan();view.EditorShipChanged();} }
 void EditorPartPlaced(Part part){ if(HighLogic.LoadedSceneIsEditor){owner.RequestPartPatch(part);owner.RequestMaterialScan();} }
 /// <summary>
 /// Unwatch first, because Watch alone would return early and keep subscriptions to the part's old
 /// module list.
 /// </summary>
 void Variant(Part part,PartVariant variant){Unwatch(part);Watch(part);Geometry(part);owner.RequestPartPatch(part);}
 void VesselDied(Vessel vessel){ if(vessel!=null) foreach(Part part in vessel.parts) Unwatch(part); owner.RequestMaterialScan(); }
 void PartDied(Part part){Unwatch(part);Geometry(part);owner.RequestMaterialScan();}
 internal void Geometry(Part part){if(part==null)return;geometryEvents++;view.GeometryChanged(part);owner.RequestPartPatch(part);}
 internal void Crew(Part part){if(part!=null)view.CrewChanged(part);}
 internal void Appearance(Part part){if(part==null)return;appearanceEvents++;view.AppearanceChanged(part);}
 internal void ColourApplied(ModuleColorChanger module,Color colour,float scalar){
  if(module==null||module.part==null)return;
  // The first call for a module always stores and notifies; later calls notify only if colour or
  // rate differ, e.g. two calls with the same colour and rate 0.5 trigger one Appearance.
  if(colours.TryGetValue(module,out ColourState old)&&old.colour.Equals(colour)&&old.scalar.Equals(scalar))return;
  colours[module]=new ColourState{colour=colour,scalar=scalar};
  Appearance(module.part);
 }
 internal void Watch(Part part){
  // The part is recorded before scanning, so a part with no scalar modules still counts as
  // watched.
  if(part==null||watches.ContainsKey(part))return; var list=new List<ScalarWatch>(); watches.Add(part,list);
  foreach(PartModule module in part.Modules)
   if(module is not ModuleColorChanger && module is IScalarModule scalar && scalar.OnMoving!=null && scalar.OnStop!=null){
    ScalarWatch watch=new ScalarWatch{owner=this,part=part,scalar=scalar}; scalar.OnMoving.Add(watch.Moving); scalar.OnStop.Add(watch.Stopped); list.Add(watch);
    // A NullReferenceException from IsMoving is swallowed only for ModuleAnimateGeneric; that
    // watch counts as idle until its OnMoving fires.
    try{if(scalar.IsMoving())moving.Add(watch);}catch(NullReferenceException e){if(module is not ModuleAnimateGeneric)throw;}
   }
 }
 void Unwatch(Part part){
  // ReferenceEquals lets a destroyed part, which Unity's == reports as null, still be found as a
  // dictionary key and unsubscribed; the later null check skips its modules.
  if(ReferenceEquals(part,null)||!watches.TryGetValue(part,out List<ScalarWatch> list))return;
  foreach(ScalarWatch watch in list){moving.Remove(watch);watch.Dispose();} watches.Remove(part);
  if(part!=null) foreach(PartModule module in part.Modules) if(module is ModuleColorChanger color)colours.Remove(color);
 }
 void LateUpdate(){
  expired.Clear();
  // Watches on destroyed parts are collected for removal after the loop. During a free IVA session
  // only parts whose internal model is in the free IVA block are refreshed.
  foreach(ScalarWatch watch in moving)if(watch.part==null)expired.Add(watch);else if(!Runtime.FreeIvaSessionActive||Runtime.InFreeIvaBlock(watch.part.internalModel)){Appearance(watch.part);transitionFrames++;}
  foreach(ScalarWatch watch in expired)moving.Remove(watch);
 }
 internal void SessionChanged(IEnumerable<InternalModel> models){if(models!=null)foreach(InternalModel model in models)if(model!=null){Geometry(model.part);Appearance(model.part);}}
 void OnDestroy(){
  GameEvents.onVesselChange.Remove(Major); GameEvents.onVesselWasModified.Remove(Major); GameEvents.onVesselLoaded.Remove(Major); GameEvents.onVesselCreate.Remove(Major); GameEvents.onVesselWillDestroy.Remove(VesselDied); GameEvents.onPartDie.Remove(PartDied); GameEvents.onVariantApplied.Remove(Variant); GameEvents.onEditorShipModified.Remove(EditorChanged); GameEvents.onEditorPartPlaced.Remove(EditorPartPlaced);
  // current is cleared only if it still points here, so a newer instance is not lost.
  foreach(List<ScalarWatch> list in watches.Values)foreach(ScalarWatch watch in list)watch.Dispose(); watches.Clear();moving.Clear();colours.Clear();if(current==this)current=null;
 }
}
[HarmonyPatch(typeof(ModuleColorChanger),"UpdateColor")]
internal static class InteriorNativeColourEvent {
 /// <summary>
 /// Harmony injects the private color and currentRateState fields through the triple-underscore
 /// names.
 /// </summary>
 static void Postfix(ModuleColorChanger __instance,Color ___color,float ___currentRateState){ if(InteriorEvents.current!=null) InteriorEvents.current.ColourApplied(__instance,___color,___currentRateState); }
}
[HarmonyPatch]
internal static class InteriorPartLifecycle {
 /// <summary>
 /// Every declared overload with a matching name is yielded, so all of them get the postfix.
 /// </summary>
 static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods(){
  foreach(var m in AccessTools.GetDeclaredMethods(typeof(Part)))
   if(m.Name=="SpawnIVA"||m.Name=="DespawnIVA"||m.Name=="AddCrewmember"||m.Name=="RemoveCrewmember")yield return m;
 }
 static void Postfix(Part __instance,System.Reflection.MethodBase __originalMethod){
  if(InteriorEvents.current==null)return;
  if(__originalMethod.Name=="AddCrewmember"||__originalMethod.Name=="RemoveCrewmember")InteriorEvents.current.Crew(__instance);else InteriorEvents.current.Geometry(__instance);
 }
}
[HarmonyPatch]
internal static class InteriorModelLifecycle {
 static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods(){
  foreach(var m in AccessTools.GetDeclaredMethods(typeof(InternalModel)))
   if(m.Name=="SpawnCrew"||m.Name=="DespawnCrew"||m.Name=="OnDestroy")yield return m;
 }
 static void Postfix(InternalModel __instance){ if(InteriorEvents.current!=null&&__instance!=null)InteriorEvents.current.Geometry(__instance.part); }
}
}
