// Stand-in for the TexturesUnlimited mod (assembly TexturesUnlimited, namespace KSPShaderTools),
// written from the members ShineFix patches and calls (not copied from the mod). Its loader holds
// the mod's shaders; its texture switch applies a texture set (a main texture per set, from the
// module's TEXTURESET nodes) and section colours to the part's materials.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace KSPShaderTools {
    public static class TexturesUnlimitedLoader {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        public static Shader getShader(string name) {
            if (!shaders.TryGetValue(name, out var shader) || !shader)
                shaders[name] = shader = Shader.Create(name, 1, ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color), ("_MetallicGlossMap", ShaderPropertyType.Texture), ("_Metal", ShaderPropertyType.Float), ("_Smoothness", ShaderPropertyType.Float), ("_Opacity", ShaderPropertyType.Float));
            return shader;
        }
    }

    public class KSPTextureSwitch : PartModule {
        public string currentTextureSet = "";
        /// <summary>The main texture of each texture set, by set name, as loaded from the module's config.</summary>
        public Dictionary<string, string> textureSets = new Dictionary<string, string>();
        public override void OnLoad(ConfigNode node) {
            base.OnLoad(node);
            foreach (var set in node.GetNodes("TEXTURESET")) textureSets[set.GetValue("name") ?? ""] = set.GetValue("texture");
        }
        /// <summary>Puts the set's main texture on every material of the part.</summary>
        public void enableTextureSet(string name, bool fromEditor, bool fromSymmetry) {
            if (!textureSets.TryGetValue(name, out var url)) return;
            currentTextureSet = name;
            var texture = GameDatabase.Instance.GetTexture(url, false);
            foreach (var renderer in part.FindModelComponents<Renderer>())
                foreach (var material in renderer.sharedMaterials) if (material != null && texture != null && material.HasProperty("_MainTex")) material.mainTexture = texture;
        }
        /// <summary>Colours the part's materials.</summary>
        public void setSectionColors(Color colour) {
            foreach (var renderer in part.FindModelComponents<Renderer>())
                foreach (var material in renderer.sharedMaterials) if (material != null && material.HasProperty("_Color")) material.color = colour;
        }
    }
}
