/*
 * Splits a part's one-submesh "Lamp" mesh by vertex depth into a back section that stays on the
 * lamp and a canopy section drawn by a new child object. The child carries this component, so the
 * component exists only where the split succeeded. LateUpdate then keeps the canopy's emissive
 * colour equal to the lamp's every frame. OnDestroy puts the lamp's mesh back and frees the cloned
 * meshes and material the component owns.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using HarmonyLib;
namespace ShineFix {
internal sealed class BlackBirdWindowGeometry:MonoBehaviour {
    private const string PaneName="SR71CabinPane";
    private static readonly int EmissiveColor=Shader.PropertyToID("_EmissiveColor");
    private MeshFilter lamp;private Mesh originalMesh,lampMesh,canopyMesh;
    private Renderer lampRenderer,canopyRenderer;private Material canopySource;
    internal static void SeparateLampAndCanopy(Part part) {
        var source=part.FindModelComponent<MeshFilter>("Lamp");
        // An existing child named PaneName means the split was already done, which makes repeated
        // calls harmless.
        if(source==null||source.transform.Find(PaneName)!=null)return;
        var mesh=source.sharedMesh;var sourceRenderer=source.GetComponent<MeshRenderer>();
        if(mesh==null||!mesh.isReadable||mesh.vertexCount!=198||mesh.subMeshCount!=1||
            sourceRenderer==null||sourceRenderer.sharedMaterial==null)return;
        Vector3[]values=mesh.vertices;int[]indices=mesh.GetTriangles(0);
        var back=new List<int>(96);var canopy=new List<int>(102);
        for(int i=0;i<indices.Length;i+=3){
            int a=indices[i],b=indices[i+1],c=indices[i+2];
            bool opening=values[a].z>8f;
            // Every triangle must lie wholly on one side of z = 8; if one straddles it, the whole
            // split is abandoned before anything is changed.
            if(opening!=(values[b].z>8f)||opening!=(values[c].z>8f))return;
            var target=opening?canopy:back;target.Add(a);target.Add(b);target.Add(c);
        }
        // These are index counts: 32 back triangles and 34 canopy triangles.
        if(back.Count!=96||canopy.Count!=102)return;
        var holder=new GameObject(PaneName);
        // Parenting with worldPositionStays false gives the child the lamp's local frame, so the
        // canopy clone's unmodified vertices draw in place.
        holder.layer=source.gameObject.layer;holder.transform.SetParent(source.transform,false);
        var component=holder.AddComponent<BlackBirdWindowGeometry>();
        component.lamp=source;component.originalMesh=mesh;
        component.lampRenderer=sourceRenderer;
        component.lampMesh=UnityEngine.Object.Instantiate(mesh);
        // Both clones keep all 198 vertices; only their triangle lists differ.
        component.lampMesh.SetTriangles(back,0);source.sharedMesh=component.lampMesh;
        component.canopyMesh=UnityEngine.Object.Instantiate(mesh);
        component.canopyMesh.SetTriangles(canopy,0);
        holder.AddComponent<MeshFilter>().sharedMesh=component.canopyMesh;
        component.canopySource=new Material(sourceRenderer.sharedMaterial)
            { name=sourceRenderer.sharedMaterial.name };
        component.canopyRenderer=holder.AddComponent<MeshRenderer>();
        component.canopyRenderer.sharedMaterial=component.canopySource;
        component.canopyRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
    }
    /// <summary>
    /// Colours are written only when they differ. The live canopy material is synced separately,
    /// because it may no longer be canopySource if something replaced it.
    /// </summary>
    void LateUpdate() {
        Material sourceLamp=lampRenderer==null?null:lampRenderer.sharedMaterial;
        Material pane=canopyRenderer==null?null:canopyRenderer.sharedMaterial;
        if(sourceLamp==null||pane==null||!sourceLamp.HasProperty(EmissiveColor)||
            !pane.HasProperty(EmissiveColor))return;
        Color color=sourceLamp.GetColor(EmissiveColor);
        if(canopySource.GetColor(EmissiveColor)!=color)canopySource.SetColor(EmissiveColor,color);
        if(pane!=canopySource&&pane.GetColor(EmissiveColor)!=color)
            pane.SetColor(EmissiveColor,color);
    }
    void OnDestroy() {
        // The original is restored only if the lamp still shows our clone, so a mesh that
        // something else assigned later is left alone.
        if(lamp!=null&&lamp.sharedMesh==lampMesh)lamp.sharedMesh=originalMesh;
        UnityEngine.Object.Destroy(lampMesh);
        UnityEngine.Object.Destroy(canopyMesh);
        UnityEngine.Object.Destroy(canopySource);
    }
}
}
