/*
 * Reads painted-window config nodes from the game database into a shared static table keyed by
 * part name and then renderer name. Lookups also require the stored source shader to match. Load
 * clears and refills the table, so it must run before Find or ContainsPart give results.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace ShineFix {
internal sealed class PaintedWindow {
 /// <summary>
 /// Both levels use ordinal keys. Part names are stored with underscores turned into dots, so
 /// callers must pass the dotted form.
 /// </summary>
 static readonly Dictionary<string,Dictionary<string,PaintedWindow>> parts=new Dictionary<string,Dictionary<string,PaintedWindow>>(StringComparer.Ordinal);
 internal readonly string profile,meshHash,payload;readonly string sourceShader;
 PaintedWindow(string profile,string meshHash,string payload,string sourceShader){this.profile=profile;this.meshHash=meshHash;this.payload=payload;this.sourceShader=sourceShader;}
 internal static void Load(){
  parts.Clear();
  foreach(ConfigNode node in GameDatabase.Instance.GetConfigNodes("SHINEFIX_PAINTED_WINDOW")){
   string part=node.GetValue("part"),renderer=node.GetValue("renderer"),profile=node.GetValue("profile"),meshHash=node.GetValue("meshHash"),payload=node.GetValue("payload");
   // A node is skipped if any required value is empty, its mesh hash fails the check, or its needs
   // value is not met.
   if (string.IsNullOrEmpty(part)||string.IsNullOrEmpty(renderer)||string.IsNullOrEmpty(profile)||string.IsNullOrEmpty(payload)||!ReStockPbrContract.ValidHash(meshHash)||!Settings.Needs(node.GetValue("needs"))) continue;
   part=part.Replace('_','.');
   Dictionary<string,PaintedWindow> byRenderer;
   if (!parts.TryGetValue(part,out byRenderer)) parts[part]=byRenderer=new Dictionary<string,PaintedWindow>(StringComparer.Ordinal);
   // A later node for the same part and renderer overwrites an earlier one. A missing shader value
   // falls back to "TU/Metallic".
   byRenderer[renderer]=new PaintedWindow(profile,meshHash,payload,node.GetValue("shader")??"TU/Metallic");
  }
 }
 internal static bool ContainsPart(string part){return parts.ContainsKey(part);}
 internal static PaintedWindow Find(string part,string renderer,string shader){
  Dictionary<string,PaintedWindow> byRenderer;PaintedWindow window;
  // Returns null unless the part, the renderer and the exact ordinal shader name all match.
  return parts.TryGetValue(part,out byRenderer)&&byRenderer.TryGetValue(renderer,out window)&&string.Equals(window.sourceShader,shader,StringComparison.Ordinal)?window:null;
 }
}
}
