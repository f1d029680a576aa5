/*
 * Reads SHINEFIX_INTERNAL_AXIAL_OFFSET config nodes and stretches each named IVA model along its
 * local z axis: points before start stay put, points past end shift by offset, and points between
 * shift in proportion. Child transform origins are moved first, then each MeshFilter and
 * MeshCollider mesh is rebuilt so every vertex lands at its warped room position despite its node
 * having moved. Only the first valid profile for a model is applied; invalid profiles only produce
 * a warning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
namespace ShineFix {
internal static class InternalAxialOffset {
 internal static void Apply(Action<string> warn){
  var changed=new HashSet<InternalModel>();
  foreach(ConfigNode profile in GameDatabase.Instance.GetConfigNodes("SHINEFIX_INTERNAL_AXIAL_OFFSET")){
   if(!Settings.Needs(profile.GetValue("needs")))continue;
   string name=profile.GetValue("internal");
   InternalModel model=string.IsNullOrEmpty(name)?null:PartLoader.GetInternalPart(name);
   // end>start also keeps the division in Warp away from zero.
   if(model==null||!Read(profile,"start",out float start)||!Read(profile,"end",out float end)||!Read(profile,"offset",out float offset)||end<=start||offset<0f)warn("Invalid IVA axial offset for "+name);
   else if(changed.Add(model))Stretch(model,start,end,offset);
  }
 }
 static bool Read(ConfigNode profile,string name,out float value){return float.TryParse(profile.GetValue(name),NumberStyles.Float,CultureInfo.InvariantCulture,out value)&&!float.IsNaN(value)&&!float.IsInfinity(value);}
 /// <summary>
 /// With start 0, end 2, offset 1: z=1 gives fraction 0.5 and becomes 1.5; z=3 becomes 4; z=-1
 /// stays.
 /// </summary>
 static Vector3 Warp(Vector3 point,float start,float end,float offset){point.z+=offset*Mathf.Clamp01((point.z-start)/(end-start));return point;}
 static void Stretch(InternalModel model,float start,float end,float offset){
  Transform root=model.transform;Matrix4x4 worldToRoom=root.worldToLocalMatrix;Transform[] nodes=root.GetComponentsInChildren<Transform>(true);
  // Room-space matrices are captured before any move, since moving a parent also moves its
  // children.
  Dictionary<Transform,Matrix4x4> before=nodes.ToDictionary(node=>node,node=>worldToRoom*node.localToWorldMatrix);
  // Only origins move; rotation and scale stay, so meshes must absorb the stretch.
  foreach(Transform node in nodes)if(node!=root)node.position=root.TransformPoint(Warp(before[node].GetColumn(3),start,end,offset));
  foreach(Transform node in nodes){
   MeshFilter filter=node.GetComponent<MeshFilter>();Mesh source=filter==null?null:filter.sharedMesh;Matrix4x4 old=before[node],now=worldToRoom*node.localToWorldMatrix;
   Mesh changed=WarpMesh(source,old,now,start,end,offset);if(changed!=source)filter.sharedMesh=changed;
   // A collider sharing the filter's mesh reuses the same warped copy instead of warping it twice.
   foreach(MeshCollider collider in node.GetComponents<MeshCollider>())collider.sharedMesh=collider.sharedMesh==source?changed:WarpMesh(collider.sharedMesh,old,now,start,end,offset);
  }
 }
 static Mesh WarpMesh(Mesh source,Matrix4x4 before,Matrix4x4 after,float start,float end,float offset){
  if(source==null||!source.isReadable)return source;
  // Normals use inverse-transpose matrices: normalBack maps old local normals to room space, and
  // normalForward, the inverse transpose of back, maps them into the new local space.
  Matrix4x4 back=after.inverse,normalBack=before.inverse.transpose,normalForward=after.transpose;
  Vector3[] vertices=source.vertices,normals=source.normals;Vector4[] tangents=source.tangents;bool changed=false;
  for(int i=0;i<vertices.Length;i++){
   Vector3 room=before.MultiplyPoint3x4(vertices[i]);Vector3 next=back.MultiplyPoint3x4(Warp(room,start,end,offset));
   changed|=(next-vertices[i]).sqrMagnitude>1e-10f;vertices[i]=next;
   // Only vertices strictly inside the span change their normals and tangents; with span 2 and
   // offset 1 the scale is 1.5, tangent z is multiplied by it and normal z divided.
   if(room.z<=start||room.z>=end)continue;float scale=1f+offset/(end-start);
   if(i<normals.Length){Vector3 normal=normalBack.MultiplyVector(normals[i]);normal.z/=scale;normals[i]=normalForward.MultiplyVector(normal).normalized;}
   if(i<tangents.Length){Vector4 tangent=tangents[i];Vector3 vector=before.MultiplyVector(tangent);vector.z*=scale;vector=back.MultiplyVector(vector).normalized;tangents[i]=new Vector4(vector.x,vector.y,vector.z,tangent.w);}
  }
  // Unreadable or unchanged meshes come back as the same object; otherwise a new copy is made and
  // normals and tangents are assigned only when their counts match the vertices.
  if(!changed)return source;Mesh copy=UnityEngine.Object.Instantiate(source);copy.name=source.name;copy.vertices=vertices;if(normals.Length==vertices.Length)copy.normals=normals;if(tangents.Length==vertices.Length)copy.tangents=tangents;copy.RecalculateBounds();return copy;
 }
}
}
