// Stand-in for the Firespitter mod's texture switch (assembly Firespitter), written from the
// members ShineFix patches (not copied from Firespitter). The module takes hold of its target
// objects' materials when it starts, and switching sets the chosen texture on those materials.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Firespitter.customization {
    public class FStextureSwitch2 : PartModule {
        public string objectNames = "", textureNames = "";
        public int selectedTexture;
        private readonly List<Material> targets = new List<Material>();
        public override void OnStart(StartState state) {
            targets.Clear();
            var names = objectNames.Split(';').Select(n => n.Trim()).ToList();
            foreach (var renderer in part.FindModelComponents<Renderer>())
                if (names.Contains(renderer.name) && renderer.sharedMaterial != null) targets.Add(renderer.sharedMaterial);
        }
        /// <summary>The player picks the next texture.</summary>
        public void nextTextureEvent() {
            var textures = textureNames.Split(';');
            selectedTexture = (selectedTexture + 1) % textures.Length;
            foreach (var material in targets) useTexture(material);
        }
        public void useTexture(Material targetMat) {
            var url = textureNames.Split(';')[selectedTexture].Trim();
            var texture = GameDatabase.Instance.GetTexture(url, false);
            if (targetMat != null && texture != null) targetMat.mainTexture = texture;
        }
    }
}
