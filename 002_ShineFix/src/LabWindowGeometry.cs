/*
 * Builds replacement meshes for part window areas. Cut picks a backing payload for a part and
 * renderer, either from SHINEFIX_WINDOW_BACKING config nodes held in a static cache or from a
 * fixed list matched by part name, renderer name, vertex count and often a mesh hash. ApplyCut
 * then loads that payload's .bytes patch file and rebuilds the mesh, replacing chosen triangles
 * with new triangles whose corners are weighted blends of the original corners. CutPaintedHull
 * takes the same path with a payload and hash supplied by a PaintedWindow. For the stock lab
 * payload, ExpandStockLabWindows then pushes vertices near six window circles outward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ShineFix {
  internal static class LabWindowGeometry {
    /// <summary>
    /// Cache keyed by part name with underscores turned to dots, then renderer name, then the
    /// candidates in config order. It stays null until the first lookup builds it and is never
    /// rebuilt after that.
    /// </summary>
    static Dictionary<string, Dictionary<string, List<ConfiguredBacking>>> configuredBackings;
    /// <summary>
    /// Returns null when the part or renderer has no entry. Candidates are scanned from the last
    /// added, so a later node wins. With a position, the newest candidate whose stored position
    /// lies within 0.002 units (squared distance under 4e-6) is returned. Failing that, it returns
    /// the newest candidate with no stored position, or null.
    /// </summary>
    static ConfiguredBacking FindConfiguredBacking(string part, string renderer, Vector3? rendererPosition = null) {
      if (configuredBackings == null) {
        configuredBackings = new Dictionary<string, Dictionary<string, List<ConfiguredBacking>>>(StringComparer.Ordinal);
        // A node is skipped silently if it lacks part, renderer, payload or meshHash, if its
        // vertexCount is not a positive integer, or if Settings.Needs rejects its needs value.
        foreach (var node in GameDatabase.Instance.GetConfigNodes("SHINEFIX_WINDOW_BACKING")) {
          var nodePart = node.GetValue("part");
          var nodeRenderer = node.GetValue("renderer");
          var payload = node.GetValue("payload");
          var meshHash = node.GetValue("meshHash");
          int vertices;
          if (!string.IsNullOrEmpty(nodePart) && !string.IsNullOrEmpty(nodeRenderer) && !string.IsNullOrEmpty(payload)
            && !string.IsNullOrEmpty(meshHash)
            && int.TryParse(node.GetValue("vertexCount"), out vertices) && vertices > 0
            && Settings.Needs(node.GetValue("needs"))) {
            bool separatePane, exteriorIva;
            // Missing or unparsable flags leave these false.
            bool.TryParse(node.GetValue("separatePane"), out separatePane);
            bool.TryParse(node.GetValue("exteriorIva"), out exteriorIva);
            // Underscores become dots so the key matches the name form Cut builds from
            // partInfo.name.
            var partName = nodePart.Replace('_', '.');
            Dictionary<string, List<ConfiguredBacking>> renderers;
            if (!configuredBackings.TryGetValue(partName, out renderers))
              configuredBackings.Add(partName, renderers = new Dictionary<string, List<ConfiguredBacking>>(StringComparer.Ordinal));
            List<ConfiguredBacking> candidates;
            if (!renderers.TryGetValue(nodeRenderer, out candidates)) renderers.Add(nodeRenderer, candidates = new List<ConfiguredBacking>());
            candidates.Add(new ConfiguredBacking { payload = payload, meshHash = meshHash,
              vertexCount = vertices, separatePane = separatePane, exteriorIva = exteriorIva,
              deploymentClip = node.GetValue("deploymentClip"),
              rendererPosition = node.HasValue("rendererPosition") ?
                (Vector3?)ConfigNode.ParseVector3(node.GetValue("rendererPosition")) : null });
          }
        }
      }
      List<ConfiguredBacking> overloads;
      if (part == null || !configuredBackings.TryGetValue(part, out var mesh)
        || !mesh.TryGetValue(renderer, out overloads)) return null;
      ConfiguredBacking anchorless = null;
      for (var i = overloads.Count - 1; i >= 0; i--) {
        var candidate = overloads[i];
        // Callers that pass no position take the newest candidate, whether or not it carries a
        // position.
        if (rendererPosition == null) return candidate;
        if (candidate.rendererPosition == null) {
          if (anchorless == null) anchorless = candidate;
        } else if ((candidate.rendererPosition.Value - rendererPosition.Value).sqrMagnitude < 4e-6f) return candidate;
      }
      return anchorless;
    }

    /// <summary>
    /// These are name-only tests; Cut still checks vertex count and hash before it picks a payload
    /// from these branches.
    /// </summary>
    internal static bool IsBlueSteelPortlightBacking(string part, string renderer) =>
      renderer == "end_end_auv" && (part == "blue.steel.crew.s1.1" || part == "blue.steel.crew.bay.s1.2"
      || part == "blue.steel.docking.adapter.s1.1" || part == "blue.steel.docking.adapter.s1.2");
    internal static bool IsDsevSeparatePaneBacking(string part, string renderer) =>
      (renderer == "MainBody" && (part == "TranquilityHabV2" || part == "wbiKosmosLab" || part == "wbiKosmosLabV2"))
      || (renderer == "BaseUnit" && part == "Mk2GroundHub");
    internal static bool IsFasaMercuryBacking(string part, string renderer) => part == "FASAMercuryPod" && renderer == "Mercury_Pod";
    /// <summary>
    /// Without a position, these use the newest node for the part and renderer; with no node at all
    /// they give false or null.
    /// </summary>
    internal static bool IsConfiguredSeparatePaneBacking(string part, string renderer) =>
      FindConfiguredBacking(part, renderer)?.separatePane == true;
    internal static string BackingDeploymentClip(string part, string renderer) =>
      FindConfiguredBacking(part, renderer)?.deploymentClip;
    /// <summary>
    /// Returns null when the part or mesh is missing or unreadable, when no payload matches, or
    /// when ApplyCut rejects the patch file.
    /// </summary>
    internal static Mesh Cut(Part part, Renderer renderer, Mesh source, bool exteriorIva = false) {
      if (part == null || source == null || !source.isReadable || source.subMeshCount == 0) return null;
      var partName = part.partInfo.name.Replace('_', '.');
      string payload = null;
      // The renderer position is taken in part-local space, so several renderers with the same
      // name on one part can be told apart.
      var configured = FindConfiguredBacking(partName, renderer.name,
        rendererPosition: part.transform.InverseTransformPoint(renderer.transform.position));
      // A configured backing is used only if its exteriorIva flag, vertex count and hash all agree
      // with this call. Otherwise the fixed list below is tried, and that list never applies to
      // exterior IVA requests or to meshes with more than one submesh.
      if (configured != null && configured.exteriorIva == exteriorIva
        && source.vertexCount == configured.vertexCount
        && ReStockPbrAdapter.MeshHash(source) == configured.meshHash) payload = configured.payload;
      else if (exteriorIva || source.subMeshCount != 1) return null;
      else if (partName == "Large.Crewed.Lab" && renderer.name == "25mCrewedLab" && source.vertexCount == 8744)
        payload = "001_ReStock/Meshes/LabWindowBacking";
      else if (partName == "Large.Crewed.Lab" && (renderer.name == "25mCrewedLab" || renderer.name == "25mCrewedLabInsulated")
        && source.vertexCount == 2840 && ReStockPbrAdapter.MeshHash(source)
        == "5997a6d7a81da5d44e82fceb67024c38f260ad289fe408228b85f783b3dee4e1") payload = "003_ReStockPBR/Meshes/PbrLabWindowBacking";
      else if (partName == "Large.Crewed.Lab" && renderer.name == "25mCrewedLab"
        && source.vertexCount == 8984 && ReStockPbrAdapter.MeshHash(source)
        == "10db9fe8bb27a042e04aba74946f7378f46d31c63f176a0592680ad05ddf292a")
        payload = "014_StockalikeStationPartsExpansionRedux/Meshes/LabWindowBacking";
      else if (partName == "Large.Crewed.Lab" && renderer.name == "Lab" && source.vertexCount == 7380) payload = "000_Stock/Meshes/StockLabBacking";
      else if ((partName == "crewCabin" || partName == "BSLcrewCabinScience")
        && renderer.name == "cabin" && source.vertexCount == 2166) payload = "000_Stock/Meshes/StockCabinBacking";
      else if (partName == "mk1-3pod" && renderer.name == "M1-3" && source.vertexCount == 2943) payload = "000_Stock/Meshes/StockMk13Backing";
      else if (partName == "moduldesspod" && renderer.name == "modulo" && source.vertexCount == 1346
        && ReStockPbrAdapter.MeshHash(source) == "59ee98bd5a3906f0ce1a1bc8971f4d6ba9be9436aa8465c9da98b201f975f5ab")
        payload = "018_AIESAerospace/Meshes/ModuldessBacking";
      else if (partName == "orbitaiespod" && renderer.name == "Cylinder" && source.vertexCount == 682
        && ReStockPbrAdapter.MeshHash(source) == "4e513e5b70460e30fd0e378057ad96f9cc4c61be251afe2fc46c3cfb2b3e5bfe")
        payload = "018_AIESAerospace/Meshes/OrbiterBacking";
      else if (partName == "civieDock" && renderer.name == "Cylinder" && source.vertexCount == 66
        && ReStockPbrAdapter.MeshHash(source) == "ad898b25105132401b14a6be66064a3a672fae44db1f6ea85a60a9c6bc401f62")
        payload = "047_CivilianPopulation/Meshes/CivieDockBacking";
      else if (IsBlueSteelPortlightBacking(partName, renderer.name) && Settings.Needs("BlueSteel")) {
        // Entering this branch ends the chain: if neither endcap hash matches, payload stays null
        // and Cut returns null.
        var hash = ReStockPbrAdapter.MeshHash(source);
        if (source.vertexCount == 193 && hash == "9c9b11c9bfd40e2ac2bfaf71c0883eec79627d8b2be24a5ec289d10a04eebf3b")
          payload = "060_CommonwealthAeronauticsBlueSteel/Meshes/CrewEndcapSmall";
        else if (source.vertexCount == 293 && hash == "64bba1a3964d469ac14f45f83ba6bf892f272d778fccb1e8c48a40b0cc2c6cde")
          payload = "060_CommonwealthAeronauticsBlueSteel/Meshes/CrewEndcapLarge";
      } else if (partName == "nautilusAirlock" && renderer.name == "NautilusAirlockBody" && source.vertexCount == 865 && Settings.Needs("DSEV")
        && ReStockPbrAdapter.MeshHash(source) == "1220dd97d3192ab951eeb19de40d31262b9325f477b79581bea6d3ad0f9d4d6d")
        payload = "067_DSEV/Meshes/HexAirlockBacking";
      else if ((partName == "quantumLeapAirlock" || partName == "wbiQuantumLeapAirlockV2") && renderer.name == "MainBody"
        && source.vertexCount == 2306 && Settings.Needs("DSEV")
        && ReStockPbrAdapter.MeshHash(source) == "961e5879f4a683ae24c97a93eae390daadbae251c145ca90c244f0dc3e3ba155")
        payload = "067_DSEV/Meshes/QuantumLeapAirlockBacking";
      else if (IsDsevSeparatePaneBacking(partName, renderer.name) && Settings.Needs("DSEV")) {
        // The second test accepts any of the three parts other than TranquilityHabV2 that has 2770
        // vertices and that hash. As above, a miss on all three leaves payload null.
        var hash = ReStockPbrAdapter.MeshHash(source);
        if (partName == "TranquilityHabV2" && source.vertexCount == 1936
          && hash == "c7e51b0951c06e5a28011c8ad2f2eaa3e53c38963a4957552bca5aafda8eab32")
          payload = "067_DSEV/Meshes/TranquilityHabBacking";
        else if (partName != "TranquilityHabV2" && source.vertexCount == 2770
          && hash == "e36dc38b15a312e92a8d1c60322ae576907f5b9f5dc41bf983391ac605272a11")
          payload = "067_DSEV/Meshes/KosmosLabBacking";
        else if (partName == "Mk2GroundHub" && source.vertexCount == 1510
          && hash == "1e44753488a86d1c31b2adf2912c972973e6a6c02de98fb60d89c34213564d2f")
          payload = "067_DSEV/Meshes/Mk2GroundHubBacking";
      } else if (IsFasaMercuryBacking(partName, renderer.name) && source.vertexCount == 784 && Settings.Needs("FASA")
        && ReStockPbrAdapter.MeshHash(source) == "ef19e54239906892dd67e919aa80e9c939896fca5cff3a07b8ef51d49763689b")
        payload = "075_FASA/Meshes/MercuryBacking";
      else if ((partName == "kv1Pod" || partName == "kv2Pod" || partName == "kv3Pod") && renderer.name == "vostok" && source.vertexCount == 1701)
        payload = "006_MakingHistory/Meshes/StockKV" + partName.Substring(2, 1) + "Backing";
      else if (((partName == "restock-mk2-pod" || (partName == "Mk2Pod" && Settings.Needs("ReStock")))
        && (renderer.name == "Mk2PodDark" || renderer.name == "Mk2PodWhite"))
        || ((partName == "restock-pod-sphere-1" || partName == "kv1Pod") && renderer.name == "Capsule1")
        || ((partName == "restock-pod-sphere-2" || partName == "kv2Pod") && renderer.name == "Capsule2")
        || ((partName == "restock-pod-sphere-3" || partName == "kv3Pod") && renderer.name == "Capsule3")) {
        // The path is built from the renderer name, so Capsule2 gives
        // 002_ReStockPlus/Meshes/ReStockPlus-Capsule2. KV pods reach this branch only through the
        // Capsule renderers. With the vostok renderer and 1701 vertices they took the Making
        // History branch above, where Substring(2, 1) takes the digit, so kv3Pod gives
        // StockKV3Backing.
        payload = "002_ReStockPlus/Meshes/ReStockPlus-" + renderer.name;
      }
      // The chosen payload is only a name; ApplyCut still checks its file against this mesh.
      return payload == null ? null : ApplyCut(part, renderer, source, payload);
    }

    /// <summary>
    /// Goes straight to ApplyCut when the mesh hash matches the window's hash, ignoring case.
    /// Unlike Cut, it checks no part or renderer name.
    /// </summary>
    internal static Mesh CutPaintedHull(Part part, Renderer renderer, Mesh source, PaintedWindow window) {
      if (part == null || source == null || !source.isReadable
        || !string.Equals(ReStockPbrAdapter.MeshHash(source), window.meshHash, StringComparison.OrdinalIgnoreCase))
        return null;
      return ApplyCut(part, renderer, source, window.payload);
    }

    /// <summary>
    /// Patch file layout: int32 magic, source vertex count, source triangle count and patch count
    /// (1 to 512). Each patch then holds a triangle index, a point count (a multiple of 3, up to
    /// 30000) and that many float triples. A header that does not fit the mesh returns null, while
    /// out-of-range counts throw InvalidDataException. A truncated file, or a triangle listed
    /// twice, also throws, from the reader or from Dictionary.Add.
    /// </summary>
    static Mesh ApplyCut(Part part, Renderer renderer, Mesh source, string payload) {
      var path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/000_ShineFixDynamic/" + payload + ".bytes");
      if (!File.Exists(path)) return null;
      var triangles = source.triangles; var patches = new Dictionary<int, Vector3[]>();
      using (var reader = new BinaryReader(File.OpenRead(path))) {
        if (reader.ReadInt32() != 0x53464C42 || reader.ReadInt32() != source.vertexCount || reader.ReadInt32() != triangles.Length / 3) return null;
        var count = reader.ReadInt32();
        if (count < 1 || count > 512) throw new InvalidDataException("Window backing patch count");
        for (var i = 0; i < count; i++) {
          var triangle = reader.ReadInt32(); var points = reader.ReadInt32();
          if (triangle < 0 || triangle >= triangles.Length / 3 || points < 0 || points > 30000 || points % 3 != 0)
            throw new InvalidDataException("Window backing patch bounds");
          var shape = new Vector3[points];
          // Each triple is a set of weights on the triangle's three corners, not a position.
          for (var p = 0; p < points; p++) shape[p] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
          patches.Add(triangle, shape);
        }
      }
      // Output starts as full copies of every attribute, so original indices stay valid; patched
      // vertices are appended after them.
      var sourceVertices = source.vertices; var vertices = new List<Vector3>(sourceVertices);
      var sourceNormals = source.normals; var normals = new List<Vector3>(sourceNormals);
      var sourceUv = source.uv; var uv = new List<Vector2>(sourceUv);
      var sourceUv2 = source.uv2; var uv2 = new List<Vector2>(sourceUv2);
      var sourceTangents = source.tangents; var tangents = new List<Vector4>(sourceTangents);
      var sourceColors = source.colors; var colors = new List<Color>(sourceColors);
      var subMeshes = new List<int>[source.subMeshCount];
      for (var i = 0; i < subMeshes.Length; i++) subMeshes[i] = new List<int>();
      // Mesh.triangles holds all submeshes back to back, so subMeshEnd is the running end index of
      // the current submesh. Example: with index counts 6, 0 and 9, triangle 2 starts at index 6.
      // The loop adds submesh 1's 0 and then submesh 2's 9, reaching 15, which places the triangle
      // in submesh 2 and skips the empty submesh.
      var subMesh = 0; var subMeshEnd = source.GetIndexCount(subMesh);
      for (var triangle = 0; triangle < triangles.Length / 3; triangle++) {
        while (triangle * 3 >= subMeshEnd) subMeshEnd += source.GetIndexCount(++subMesh);
        var target = subMeshes[subMesh];
        int a = triangles[triangle * 3], b = triangles[triangle * 3 + 1], c = triangles[triangle * 3 + 2];
        Vector3[] shape;
        // Unpatched triangles keep their indices. A patched one is dropped and replaced by its
        // shape, every three points forming one new triangle, so a shape of zero points simply
        // removes it.
        if (!patches.TryGetValue(triangle, out shape)) { target.Add(a); target.Add(b); target.Add(c); continue; }
        foreach (var offset in shape) {
          target.Add(vertices.Count);
          // Example: offset (0.5, 0.5, 0) puts the new vertex at the midpoint of corners a and b;
          // the other attributes are blended with the same weights.
          vertices.Add(sourceVertices[a] * offset.x + sourceVertices[b] * offset.y + sourceVertices[c] * offset.z);
          // An attribute is extended only when the source has one value per vertex. Otherwise its
          // list stays at the source length and is left out of the result below. Normals are
          // renormalized after blending; tangents are not.
          if (sourceNormals.Length == sourceVertices.Length) normals.Add((sourceNormals[a] * offset.x + sourceNormals[b] * offset.y + sourceNormals[c] * offset.z).normalized);
          if (sourceUv.Length == sourceVertices.Length) uv.Add(sourceUv[a] * offset.x + sourceUv[b] * offset.y + sourceUv[c] * offset.z);
          if (sourceUv2.Length == sourceVertices.Length) uv2.Add(sourceUv2[a] * offset.x + sourceUv2[b] * offset.y + sourceUv2[c] * offset.z);
          if (sourceTangents.Length == sourceVertices.Length) tangents.Add(sourceTangents[a] * offset.x + sourceTangents[b] * offset.y + sourceTangents[c] * offset.z);
          if (sourceColors.Length == sourceVertices.Length) colors.Add(sourceColors[a] * offset.x + sourceColors[b] * offset.y + sourceColors[c] * offset.z);
        }
      }
      // This runs after all patched vertices exist, so the expansion moves them too.
      if (payload == "000_Stock/Meshes/StockLabBacking") ExpandStockLabWindows(part, renderer, vertices);
      var result = new Mesh();
      result.name = "ShineFix " + payload + " window tunnels";
      // 16-bit indices cannot address more than 65535 vertices, so the wider format is switched on
      // before the vertices are set.
      if (vertices.Count > 65535) result.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
      result.SetVertices(vertices);
      if (normals.Count == vertices.Count) result.SetNormals(normals);
      if (uv.Count == vertices.Count) result.SetUVs(0, uv);
      if (uv2.Count == vertices.Count) result.SetUVs(1, uv2);
      if (tangents.Count == vertices.Count) result.SetTangents(tangents);
      if (colors.Count == vertices.Count) result.SetColors(colors);
      // The submesh count is kept from the source so each rebuilt index list goes back into the
      // same slot.
      result.subMeshCount = source.subMeshCount;
      for (var i = 0; i < subMeshes.Length; i++) result.SetTriangles(subMeshes[i], i);
      result.RecalculateBounds();
      return result;
    }

    /// <summary>
    /// Reads six window circles from a fixed file: centre, normal, inner radius and outer radius,
    /// all in part-local space. An absent file skips the step. A wrong magic, a vertex count other
    /// than 7380, a window count other than 6, or radii out of range throw InvalidDataException.
    /// </summary>
    static void ExpandStockLabWindows(Part part, Renderer renderer, List<Vector3> vertices) {
      var path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/000_ShineFixDynamic/000_Stock/Meshes/StockLabWindowShape.bytes");
      if (!File.Exists(path)) return;
      var centres = new Vector3[6]; var normals = new Vector3[6]; var innerRadii = new float[6]; var outerRadii = new float[6];
      using (var reader = new BinaryReader(File.OpenRead(path))) {
        if (reader.ReadInt32() != 0x53464C53 || reader.ReadInt32() != 7380 || reader.ReadInt32() != 6) throw new InvalidDataException("Stock Lab window shape contract");
        for (var i = 0; i < 6; i++) {
          centres[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
          normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
          innerRadii[i] = reader.ReadSingle(); outerRadii[i] = reader.ReadSingle();
          if (innerRadii[i] < 0.05f || outerRadii[i] <= innerRadii[i] || outerRadii[i] > 0.6f) throw new InvalidDataException("Stock Lab window shape bounds");
        }
      }
      // Maps mesh vertices from the renderer's local space into the part's local space, where the
      // window data lives; its inverse maps moved points back into mesh space.
      var local = part.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
      var toWorld = local.inverse;
      for (var i = 0; i < vertices.Count; i++) {
        var p = local.MultiplyPoint3x4(vertices[i]);
        for (var w = 0; w < 6; w++) {
          var relative = p - centres[w];
          var axis = Vector3.Dot(relative, normals[w]);
          // Only vertices in a slab from 0.22 behind to 0.025 in front of the window plane,
          // measured along its normal, are considered.
          if (axis < -0.22f || axis > 0.025f) continue;
          var radial = relative - normals[w] * axis;
          var distance = radial.magnitude;
          if (distance >= outerRadii[w]) continue;
          // t runs from 0 at the outer radius to 1 at and inside the inner radius, and is then
          // smoothstepped. Example: inner 0.1, outer 0.2 and distance 0.15 give t 0.5, still 0.5
          // after smoothing, so the vertex moves 0.015 outward. A vertex exactly on the axis has a
          // zero radial direction and stays put.
          var t = Mathf.Clamp01((outerRadii[w] - distance) / (outerRadii[w] - innerRadii[w]));
          t = t * t * (3f - 2f * t);
          vertices[i] = toWorld.MultiplyPoint3x4(p + radial.normalized * (0.03f * t));
          // A vertex is moved by the first window that takes it and by no other.
          break;
        }
      }
    }

    /// <summary>
    /// One parsed SHINEFIX_WINDOW_BACKING node; rendererPosition is null when the node gives none.
    /// </summary>
    sealed class ConfiguredBacking {
      internal string payload, meshHash, deploymentClip;
      internal int vertexCount;
      internal bool separatePane, exteriorIva;
      internal Vector3? rendererPosition;
    }
  }
}
