/*
 * Reshapes interior meshes of several named parts by returning a new mesh, or null when nothing
 * matches. Adapt tries LabWindowGeometry.Cut first, then matches part name, renderer name, vertex
 * count and sometimes the internal config or material. Simple cases go through ScaleVisualShell or
 * TransformVisualShell, which apply a part-space matrix to the source-space vertices. The Mk1
 * cabin gets a piecewise height remap instead. Each result is a named clone, so the original mesh
 * is never modified.
 */
using UnityEngine;
using System;
using HarmonyLib;
namespace ShineFix {
internal static class CabinWindowGeometry {
    internal static Mesh Adapt(Part part,Renderer source,Mesh original,Matrix4x4 sourceToPart) {
        // The cut result takes priority; the name-based cases below run only when it returns null.
        Mesh cut=LabWindowGeometry.Cut(part,source,original,true);if(cut!=null)return cut;
        if(part.partInfo.name=="Tundra.275.Hab") {
            if((source.name=="Shell"||source.name=="InnerShell")&&original!=null&&original.isReadable&&
                original.vertexCount==96&&part.partInfo.internalConfig!=null&&
                part.partInfo.internalConfig.GetValue("name")=="USIGenericInternal") {
                // TRS scales first, then translates, so a part-space point (1,0,0) becomes
                // (3.05,0.86,0).
                return TransformVisualShell(original,sourceToPart,
                    Matrix4x4.TRS(new Vector3(0f,.86f,0f),Quaternion.identity,
                        new Vector3(3.05f,2f,3.05f)),
                    "ShineFix Tundra expanded visual shell");
            }
        }
        if(part.partInfo.name=="wsCrewModule"&&source.name=="MK2_Crew_Cab_Int"&&
            original!=null&&original.isReadable&&original.vertexCount==1390)
            return ScaleVisualShell(original,sourceToPart,new Vector3(1,2.15f,1),
                "ShineFix IXS extended crew shell");
        if(part.partInfo.name=="wsIXSScienceLab"&&source.name=="InteriorMain"&&
            original!=null&&original.isReadable&&original.vertexCount==11866)
            return ScaleVisualShell(original,sourceToPart,new Vector3(1,1.4f,1),
                "ShineFix IXS extended lab shell");
        if(part.partInfo.name=="commpod.pinnacle"&&source.name=="Console"&&
            original!=null&&original.isReadable&&original.vertexCount==5793&&
            source.sharedMaterial!=null&&Profile.Clean(source.sharedMaterial.name)=="ppd1int-part2")
            return ScaleVisualShell(original,sourceToPart,new Vector3(.94f,1,.94f),
                "ShineFix Pinnacle inset console");
        if(part.partInfo.name!="MK1CrewCabin"||source.name!="Cabin"||original==null||
            !original.isReadable||original.vertexCount!=2062)
            return null;
        var mesh=UnityEngine.Object.Instantiate(original);
        mesh.name="ShineFix Mk1 cabin aligned visual shell";
        var values=mesh.vertices;var normals=mesh.normals;var tangents=mesh.tangents;
        // Normals need the inverse transpose. partToSource.transpose is that for sourceToPart, and
        // sourceToPart.transpose is that for partToSource, so normals can be moved into part space
        // and back.
        Matrix4x4 partToSource=sourceToPart.inverse;
        Matrix4x4 normalTransform=partToSource.transpose;
        Matrix4x4 sourceNormalTransform=sourceToPart.transpose;
        for(int i=0;i<values.Length;i++) {
            Vector3 local=sourceToPart.MultiplyPoint3x4(values[i]);
            float scale;
            float section=Mathf.Abs(local.y);
            float result;
            // The remap is continuous and symmetric about y = 0, and it leaves heights of 0.907
            // and above unchanged. For example, 0.3 maps to 0.22411 + (0.3 − 0.16484) × 1.1389179
            // ≈ 0.37805. Each boundary lines up: 0.16484 maps to 0.22411, 0.58516 to 0.70282, and
            // 0.907 to 0.907.
            if(section<0.16484f){scale=1.3595608f;result=section*scale;}
            else if(section<0.58516f){scale=1.1389179f;
                result=0.22411f+(section-0.16484f)*scale;}
            else if(section<0.907f){scale=0.6344147f;
                result=0.70282f+(section-0.58516f)*scale;}
            else {scale=1f;result=section;}
            local.y=Mathf.Sign(local.y)*result;
            values[i]=partToSource.MultiplyPoint3x4(local);
            if(normals.Length==values.Length) {
                Vector3 normal=normalTransform.MultiplyVector(normals[i]);
                // Dividing y by the local stretch factor is the inverse transpose of a y-only
                // scale, which keeps normals perpendicular to the stretched surface.
                normal.y/=scale;normals[i]=sourceNormalTransform.MultiplyVector(normal).normalized;
            }
            if(tangents.Length==values.Length) {
                Vector3 tangent=sourceToPart.MultiplyVector((Vector3)tangents[i]);
                // Tangents are directions along the surface, so they stretch with the geometry; w
                // keeps its handedness sign.
                tangent.y*=scale;tangent=partToSource.MultiplyVector(tangent).normalized;
                tangents[i]=new Vector4(tangent.x,tangent.y,tangent.z,tangents[i].w);
            }
        }
        mesh.vertices=values;
        if(normals.Length==values.Length)mesh.normals=normals;
        if(tangents.Length==values.Length)mesh.tangents=tangents;
        mesh.RecalculateBounds();
        return mesh;
    }
    static Mesh ScaleVisualShell(Mesh original,Matrix4x4 sourceToPart,Vector3 scale,
        string meshName) {
        return TransformVisualShell(original,sourceToPart,Matrix4x4.Scale(scale),meshName);
    }

    static Mesh TransformVisualShell(Mesh original,Matrix4x4 sourceToPart,
        Matrix4x4 partSpace,string meshName) {
        // Read right to left: source space to part space, the part-space change, then back to
        // source space. This lets a part-axis scale act on a mesh whose own axes differ.
        Matrix4x4 transform=sourceToPart.inverse*partSpace*sourceToPart;
        Matrix4x4 normalTransform=transform.inverse.transpose;
        var mesh=UnityEngine.Object.Instantiate(original);mesh.name=meshName;
        var values=mesh.vertices;var normals=mesh.normals;var tangents=mesh.tangents;
        for(int i=0;i<values.Length;i++) {
            values[i]=transform.MultiplyPoint3x4(values[i]);
            // Normals and tangents are touched only when the mesh has one per vertex; an empty
            // array is left as it is.
            if(normals.Length==values.Length)
                normals[i]=normalTransform.MultiplyVector(normals[i]).normalized;
            if(tangents.Length==values.Length) {
                var tangent=transform.MultiplyVector((Vector3)tangents[i]).normalized;
                tangents[i]=new Vector4(tangent.x,tangent.y,tangent.z,tangents[i].w);
            }
        }
        mesh.vertices=values;
        if(normals.Length==values.Length)mesh.normals=normals;
        if(tangents.Length==values.Length)mesh.tangents=tangents;
        mesh.RecalculateBounds();return mesh;
    }
}
}
