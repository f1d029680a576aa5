/*
 * Detects whether a material's rendering state has changed since the last call. Each call to
 * Changed compares the material's shader, render queue, four keywords, RenderType tag and tracked
 * property values with the snapshot this instance keeps, stores the new values, and returns true
 * on any difference. The first call, and any shader change, rebuild the property list and report a
 * change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShineFix {
  internal sealed class MaterialChanges {
    sealed class Property {
      internal int id;
      internal ShaderPropertyType type;
      internal Vector4 value;
      internal Texture texture;
      internal Vector2 scale, offset;
    }
    UnityEngine.Shader shader;
    readonly List<Property> properties = new List<Property>();
    int queue, keywords;
    string renderType;
    bool initialized;
    /// <summary>
    /// When set, only the ApertureTextures and ApertureFloats names that the material has are
    /// tracked; otherwise every property of the shader is.
    /// </summary>
    readonly bool aperture;
    static readonly string[] ApertureTextures = { "_MainTex", "_AlphaOverride", "_GlassMask" };
    static readonly string[] ApertureFloats = { "_UseAlphaOverride", "_MaskFromAlpha", "_GlassCutoff", "_WholeGlass", "_Opacity" };

    internal MaterialChanges(bool apertureOnly = false) { aperture = apertureOnly; }

    internal bool Changed(Material material) {
      var changed = !initialized || shader != material.shader;
      if (changed) {
        shader = material.shader; properties.Clear();
        if (aperture) {
          foreach (var name in ApertureTextures) if (material.HasProperty(name))
            properties.Add(new Property { id = Shader.PropertyToID(name), type = ShaderPropertyType.Texture });
          foreach (var name in ApertureFloats) if (material.HasProperty(name))
            properties.Add(new Property { id = Shader.PropertyToID(name), type = ShaderPropertyType.Float });
        } else {
          for (var i = 0; i < shader.GetPropertyCount(); i++) properties.Add(
            new Property { id = shader.GetPropertyNameId(i), type = shader.GetPropertyType(i) });
        }
      }
      // Four keywords are packed as bits 1, 2, 4 and 8; for example, alpha test and emission both
      // on give 9.
      var currentKeywords = (material.IsKeywordEnabled("_ALPHATEST_ON") ? 1 : 0)
        | (material.IsKeywordEnabled("_SPECGLOSSMAP") ? 2 : 0) | (material.IsKeywordEnabled("_METALLICGLOSSMAP") ? 4 : 0)
        | (material.IsKeywordEnabled("_EMISSION") ? 8 : 0);
      if (queue != material.renderQueue || keywords != currentKeywords) changed = true;
      queue = material.renderQueue; keywords = currentKeywords;
      var currentRenderType = material.GetTag("RenderType", false);
      // The assignment after the test always runs, so the stored tag follows the material even
      // when nothing changed.
      if (renderType != currentRenderType) changed = true; renderType = currentRenderType;
      // Properties the material lacks are skipped and keep their old snapshot. Snapshot values are
      // overwritten as they are compared, so each call measures against the previous call,
      // whichever material that call passed.
      foreach (var property in properties) {
        if (!material.HasProperty(property.id)) continue;
        if (property.type == ShaderPropertyType.Texture) {
          var texture = material.GetTexture(property.id); var scale = material.GetTextureScale(property.id);
          var offset = material.GetTextureOffset(property.id);
          if (property.texture != texture || !property.scale.Equals(scale) || !property.offset.Equals(offset)) changed = true;
          property.texture = texture; property.scale = scale; property.offset = offset;
        } else {
          // Color and Vector values are stored whole; every other non-texture type is read as a
          // float into x.
          Vector4 value = property.type == ShaderPropertyType.Color ? (Vector4)material.GetColor(property.id)
            : property.type == ShaderPropertyType.Vector ? material.GetVector(property.id)
            : new Vector4(material.GetFloat(property.id), 0, 0, 0);
          if (!property.value.Equals(value)) changed = true;
          property.value = value;
        }
      }
      initialized = true;
      return changed;
    }
  }
}
