/*
 * Splits the mesh of two specific part and renderer pairs into an opaque mesh, produced by
 * LabWindowGeometry.Cut, and a panes mesh built from fixed triangle indices of submesh 0. TrySplit
 * fails when Cut returns null.
 */
using System.Collections.Generic;
using UnityEngine;
namespace ShineFix {
internal static class KoraWindowGeometry {
 static readonly int[] NewOrleansPaneFaces=new int[]{266,291,316,2619,2644,2669},PioneerPaneFaces=new int[]{2145,2146,2147,2148,2149,2150,2151,2152,4920,4921,4922,4923,4924,4925,4926,4927};
 internal static bool Matches(string part,Renderer renderer){return part=="KORAxc"&&renderer.name=="KORAxc_mesh"||part=="KORApioneer"&&renderer.name=="KORAp_mesh";}
 internal static bool TrySplit(Part part,Renderer renderer,Mesh source,out Mesh opaque,out Mesh panes){
  opaque=LabWindowGeometry.Cut(part,renderer,source,false);panes=null;if(opaque==null)return false;
  int[] sourceFaces=source.GetTriangles(0);Vector3[] vertices=source.vertices;
  int[] faces=renderer.name=="KORAp_mesh"?PioneerPaneFaces:NewOrleansPaneFaces;
  // Face f covers index entries 3f to 3f+2 of submesh 0.
  var paneVertices=new List<int>(faces.Length*3);foreach(int face in faces)for(int corner=0;corner<3;corner++)paneVertices.Add(sourceFaces[face*3+corner]);
  Bounds bounds=new Bounds(vertices[paneVertices[0]],Vector3.zero);foreach(int vertex in paneVertices)bounds.Encapsulate(vertices[vertex]);
  // Bounds are set from the pane vertices alone, not from the whole copied vertex array.
  panes=Object.Instantiate(source);panes.name="ShineFix "+part.partInfo.name+" viewports";panes.SetTriangles(paneVertices,0);panes.bounds=bounds;return true;
 }
}
}
