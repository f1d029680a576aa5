/*
 * Harmony patch on FirstPerson.FirstPersonCameraManager.enableRenderers(Transform,bool), applied
 * only when ThroughTheEyes is needed and that method exists. Before the call, it records the
 * enabled flag and layer of every renderer under the transform that has a Camera above it. A
 * finalizer writes those states back even if the call throws, then passes the exception on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using KSP.UI.Screens.Flight;
using UnityEngine;
namespace ShineFix {
[HarmonyPatch]
static class ThroughTheEyesCameraUtilities {
 static MethodBase target;
 static bool Prepare(){
  if (!Settings.Needs("ThroughTheEyes")) return false;
  Type type=AccessTools.TypeByName("FirstPerson.FirstPersonCameraManager");
  target=type==null?null:AccessTools.Method(type,"enableRenderers",new[]{typeof(Transform),typeof(bool)});
  return target!=null;
 }
 static MethodBase TargetMethod(){return target;}
 static void Prefix(Transform transform,out List<PortraitCompatibility.RendererState> __state){
  __state=null;
  // A null state means nothing was recorded, and RestoreStates then returns at once.
  if (Runtime.Options==null || !Runtime.Options.enabled || !Runtime.Options.fixPortraitCompatibility || transform==null) return;
  __state=new List<PortraitCompatibility.RendererState>();
  foreach(Renderer renderer in transform.GetComponentsInChildren<Renderer>(true))
   if (renderer.GetComponentInParent<Camera>()!=null)
    __state.Add(new PortraitCompatibility.RendererState{renderer=renderer,@enabled=renderer.enabled,layer=renderer.gameObject.layer});
 }
 static Exception Finalizer(List<PortraitCompatibility.RendererState> __state,Exception __exception) {
  PortraitCompatibility.RestoreStates(__state); return __exception;
 }
}
}
