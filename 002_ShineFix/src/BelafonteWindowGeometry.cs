/*
 * Splits the window mesh of two recognised parts into an opaque part and a viewport-pane part.
 * TrySplit sorts each triangle by the IsPane position test and clones the source twice with
 * disjoint triangle lists. If any check fails, it returns false and both outputs stay null.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using HarmonyLib;
namespace ShineFix {
internal static class BelafonteWindowGeometry {
    internal static bool Matches(string part,Renderer renderer) {
        return (part=="CJBelafonteComplete"&&renderer.name=="Windows")||
            (part=="CJDeepSearch"&&renderer.name=="Window");
    }
    internal static bool TrySplit(string part,Mesh source,out Mesh opaque,out Mesh panes) {
        opaque=null;panes=null;
        bool ship=part=="CJBelafonteComplete";
        // A mesh is accepted only with exactly this vertex count. After sorting, the pane index
        // count must equal viewports*3; for the ship that is 10 triangles, or 30 indices.
        int expectedVertices=ship?5525:2394,viewports=ship?10:706;
        if(source==null||!source.isReadable||source.vertexCount!=expectedVertices||
            source.subMeshCount!=1)return false;
        var paneTriangles=new List<int>();var opaqueTriangles=new List<int>();
        Vector3[]values=source.vertices;int[]indices=source.GetTriangles(0);
        for(int i=0;i<indices.Length;i+=3){
            int a=indices[i],b=indices[i+1],c=indices[i+2];
            // A triangle is a pane only if all three corners pass IsPane; a single corner outside
            // sends it to the opaque list.
            var target=IsPane(values[a],ship)&&IsPane(values[b],ship)&&IsPane(values[c],ship)
                ?paneTriangles:opaqueTriangles;
            target.Add(a);target.Add(b);target.Add(c);
        }
        if(paneTriangles.Count!=viewports*3||opaqueTriangles.Count==0)return false;
        opaque=UnityEngine.Object.Instantiate(source);
        opaque.name="ShineFix "+part+" opaque lamps and trim";
        opaque.SetTriangles(opaqueTriangles,0);
        panes=UnityEngine.Object.Instantiate(source);
        panes.name="ShineFix "+part+" viewports";
        panes.SetTriangles(paneTriangles,0);
        // Both clones still hold every source vertex, so the pane bounds are rebuilt from
        // pane-referenced vertices only.
        var bounds=new Bounds(values[paneTriangles[0]],Vector3.zero);
        foreach(int value in paneTriangles)bounds.Encapsulate(values[value]);
        panes.bounds=bounds;return true;
    }
    static bool IsPane(Vector3 p,bool ship) {
        return ship
            ?p.y>11.4f&&p.y<12.5f&&p.z>17.3f&&p.z<18.5f
            :p.y>0.05f;
    }
}
}
