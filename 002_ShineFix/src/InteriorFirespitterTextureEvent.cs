/*
 * Patches a texture-switching module's useTexture method with a Harmony postfix, but only when
 * either of two named integrations is present. After the module applies a material on one of two
 * known parts, the postfix passes that material's main texture, with a finish name and a source
 * path, to the Runtime component on the live InteriorEvents object.
 */
using System;
using HarmonyLib;
using UnityEngine;
namespace ShineFix {
internal static class InteriorFirespitterTextureEvent {
 internal static void Install(Harmony harmony){
  if(!Runtime.IntegrationPresent("AirplanePlusL")&&!Runtime.IntegrationPresent("Cormorant Aeronology"))return;
  Type type=AccessTools.TypeByName("Firespitter.customization.FStextureSwitch2");
  // The type is looked up by name so a missing assembly just skips the patch; it must be a
  // PartModule because the postfix receives its instance as one.
  if(type==null||!typeof(PartModule).IsAssignableFrom(type))return;
  var method=AccessTools.DeclaredMethod(type,"useTexture",new[]{typeof(UnityEngine.Material)});
  if(method!=null) harmony.Patch(method,postfix:new HarmonyMethod(typeof(InteriorFirespitterTextureEvent),"Applied"));
 }
 static void Applied(PartModule __instance,UnityEngine.Material __0){
  Part part=__instance.part;if(part==null||part.partInfo==null||InteriorEvents.current==null)return;
  string finish,source;
  // Only these two part names map to a finish and source path; any other part returns without
  // work.
  switch(part.partInfo.name){
   case "size2CrewCabin": finish="cabin";source="AirplanePlus/Parts/Structure and Fuel/size2parts/size2tex";break;
   case "mk3Cockpit.Shuttle": finish="cockpit";source="Cormorant Aeronology/Assets/mk3_Shuttle/Mk3CockpitShuttle";break;
   default: return;
  }
  InteriorEvents.current.GetComponent<Runtime>().ApplyFirespitterFinish(part,finish,source,Profile.MainTexture(__0));
 }
}
}
