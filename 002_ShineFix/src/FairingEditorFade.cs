/*
 * Makes fairing renderers see-through in the editor by swapping a renderer's shared material for a
 * copy that uses a fade shader, and swapping it back when opacity returns to 1 or more.
 * FairingEditorFade is added to the renderer's GameObject and keeps the original material and the
 * copy it owns. Restore puts the original back and destroys the copy. Apply is reached from a
 * prefix on ModuleSeeThroughObject.SetOpacity for parts whose URL starts with
 * "ProceduralFairings/", and from a postfix on FairingPanel.SetOpacity. A prefix on
 * onVariantApplied restores every panel first, so a variant change never starts from a faded copy.
 */
using System;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace ShineFix
{
    internal sealed class FairingEditorFade : MonoBehaviour
    {
        /// <summary>
        /// shell is the renderer that was changed, original is the material to put back, and fading
        /// is the copy this component owns and destroys.
        /// </summary>
        private Renderer shell;
        private Material original;
        private Material fading;
        /// <summary>
        /// The lookup is static and its result is cached even when it is null, so the reflection
        /// runs at most once.
        /// </summary>
        private static Shader metallicFadeShader;
        private static bool lookedUpMetallicFade;

        internal static void Apply(MeshRenderer renderer, float opacity, bool proceduralSide = false)
        {
            if (!Runtime.IsEnabled || !HighLogic.LoadedSceneIsEditor || renderer == null)
            {
                return;
            }
            FairingEditorFade fade = renderer.GetComponent<FairingEditorFade>();
            // Full opacity means no fade: any existing copy is undone and nothing new is made.
            if (opacity >= 1f)
            {
                if (fade != null)
                {
                    fade.Restore();
                }
                return;
            }

            Material current = renderer.sharedMaterial;
            // If the renderer already shows this component's copy, the fade is kept; without this
            // check, repeated SetOpacity calls would copy the copy.
            if (current == null || (fade != null && current == fade.fading))
            {
                return;
            }
            // Strips one known prefix, so "KSP/Bumped Specular (Mapped)" becomes "Bumped Specular
            // (Mapped)" and "Deferred/Specular (Cutoff)" becomes "Specular (Cutoff)".
            string name = current.shader.name;
            if (name.StartsWith("KSP/", StringComparison.Ordinal))
            {
                name = name.Substring("KSP/".Length);
            }
            else if (name.StartsWith("Deferred/", StringComparison.Ordinal))
            {
                name = name.Substring("Deferred/".Length);
            }
            bool mapped = name == "Bumped Specular (Mapped)";
            // Plain "Bumped Specular" and "TU/Metallic" are accepted only for procedural sides;
            // any other shader name leaves the material alone.
            bool editorMapped = proceduralSide && name == "Bumped Specular";
            bool editorMetallic = proceduralSide && name == "TU/Metallic";
            if (!mapped && !editorMapped && !editorMetallic &&
                name != "Bumped Specular (Cutoff)" && name != "Specular (Cutoff)")
            {
                return;
            }

            Shader fadeShader = editorMetallic
                ? GetMetallicFadeShader()
                : Runtime.EditorFairingShader;
            // With no usable fade shader, the method returns before a component is added or a
            // material is changed.
            if (fadeShader == null || !fadeShader.isSupported)
            {
                return;
            }
            if (fade == null)
            {
                fade = renderer.gameObject.AddComponent<FairingEditorFade>();
            }
            // Destroys a copy left from an earlier fade; its original is not reassigned here
            // because the renderer no longer shows that copy.
            fade.Restore();
            fade.shell = renderer;
            fade.original = current;
            fade.fading = new Material(current);
            fade.fading.shader = fadeShader;
            if (!editorMetallic)
            {
                // The flag is 1 only for the "(Mapped)" shader; the metallic fade shader is not
                // given this property.
                fade.fading.SetFloat("_UseMappedSpecular", mapped ? 1f : 0f);
            }
            renderer.sharedMaterial = fade.fading;
            // For procedural sides, the material Unity returns through renderer.material is
            // tracked from here on; if it differs from the copy, the copy is destroyed. This way
            // Restore compares and destroys the material the renderer actually shows.
            if (proceduralSide)
            {
                Material materialCopy = renderer.material;
                if (materialCopy != fade.fading)
                {
                    UnityEngine.Object.Destroy(fade.fading);
                }
                fade.fading = materialCopy;
            }
        }

        /// <summary>
        /// Only the first call looks up getShader(string) by name on the loader type and asks it
        /// for "TU/Transparent/Metallic"; later calls return the cached result, which may be null.
        /// </summary>
        private static Shader GetMetallicFadeShader()
        {
            if (lookedUpMetallicFade)
            {
                return metallicFadeShader;
            }
            lookedUpMetallicFade = true;
            Type api = AccessTools.TypeByName("KSPShaderTools.TexturesUnlimitedLoader");
            MethodInfo method = api == null ? null
                : AccessTools.Method(api, "getShader", new Type[] { typeof(string) });
            if (method != null)
            {
                metallicFadeShader = method.Invoke(null, new object[] { "TU/Transparent/Metallic" }) as Shader;
            }
            return metallicFadeShader;
        }

        internal static bool IsProceduralSide(Part part)
        {
            // Also requires the editor scene and Runtime.IsEnabled, so the SetOpacity prefix does
            // nothing in other cases.
            return part != null && part.partInfo != null
                && part.partInfo.partUrl.StartsWith("ProceduralFairings/", StringComparison.Ordinal)
                && HighLogic.LoadedSceneIsEditor && Runtime.IsEnabled;
        }

        /// <summary>
        /// The original is put back only while the renderer still shows the copy, so a material set
        /// by other code is kept; the copy is destroyed either way, and a second call does nothing.
        /// </summary>
        internal void Restore()
        {
            if (fading == null)
            {
                return;
            }
            if (shell != null && shell.sharedMaterial == fading)
            {
                shell.sharedMaterial = original;
            }
            UnityEngine.Object.Destroy(fading);
            fading = null;
            original = null;
        }

        /// <summary>
        /// Removing the component or destroying its GameObject leaves no faded copy on the
        /// renderer.
        /// </summary>
        private void OnDestroy()
        {
            Restore();
        }
    }

    [HarmonyPatch(typeof(ModuleSeeThroughObject), "SetOpacity")]
    internal static class ProceduralSideOpacity
    {
        /// <summary>
        /// Runs before SetOpacity on each renderer in the module's private mrs array, with __0 as
        /// the opacity and the procedural-side rules turned on.
        /// </summary>
        private static void Prefix(ModuleSeeThroughObject __instance,
            MeshRenderer[] ___mrs, float __0)
        {
            if (___mrs == null || !FairingEditorFade.IsProceduralSide(__instance.part))
            {
                return;
            }
            foreach (MeshRenderer renderer in ___mrs)
            {
                FairingEditorFade.Apply(renderer, __0, true);
            }
        }
    }

    [HarmonyPatch(typeof(ProceduralFairings.FairingPanel), "SetOpacity")]
    internal static class FairingPanelOpacity
    {
        /// <summary>
        /// Runs after the panel's own SetOpacity, so the fade is applied on top of whatever
        /// material that method left.
        /// </summary>
        private static void Postfix(MeshRenderer ___mr, float __0)
        {
            FairingEditorFade.Apply(___mr, __0);
        }
    }

    [HarmonyPatch(typeof(ModuleProceduralFairing), "onVariantApplied")]
    internal static class FairingPanelVariant
    {
        // Remove any stale per-renderer fader from the panels before the variant is applied.
        private static void Prefix(ModuleProceduralFairing __instance, Part __0)
        {
            // Acts only in the editor with Runtime.IsEnabled, when the variant's part is this
            // module's own part and the panel list exists.
            if (!Runtime.IsEnabled || !HighLogic.LoadedSceneIsEditor || __instance.part != __0
                || __instance.Panels == null)
            {
                return;
            }
            foreach (ProceduralFairings.FairingPanel panel in __instance.Panels)
            {
                // Panels without a GameObject have no fader to restore.
                if (panel.go == null)
                {
                    continue;
                }
                FairingEditorFade fade = panel.go.GetComponent<FairingEditorFade>();
                if (fade != null)
                {
                    fade.Restore();
                }
            }
        }
    }
}
