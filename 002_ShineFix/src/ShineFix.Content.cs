/*
 * Retints helmet visor materials, stores user switches, draws a toolbar settings window and hooks
 * part material changes so Runtime can reapply its material work. SuitGlassOpacity scans EVA
 * kerbals and registered crew at most once a second, spreading the work over frames. It keeps a
 * per-material binding of original and applied values across scans, so values it wrote itself are
 * never taken as new originals. Settings flow from UserSwitches.Load into Runtime.Options; the
 * menu edits Options through Runtime and calls Persist, which ends in UserSwitches.Save. The
 * Harmony patches call Runtime after part variants or a texture switcher replace materials.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace ShineFix
{
    internal sealed class SuitGlassOpacity : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points here, so the static
        /// Register and Unregister calls reach the live instance or do nothing.
        /// </summary>
        private static SuitGlassOpacity current;
        /// <summary>
        /// Survives between scans and is emptied only by Release; each entry remembers what a
        /// material held before tinting and what was last written to it.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Material, Binding> bindings = new System.Collections.Generic.Dictionary<Material, Binding>();
        /// <summary>
        /// Materials found during the current scan; it stops a shared material being tinted twice
        /// and decides which bindings expire.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<Material> visible = new System.Collections.Generic.HashSet<Material>();
        private readonly System.Collections.Generic.HashSet<Kerbal> actors = new System.Collections.Generic.HashSet<Kerbal>();
        /// <summary>
        /// Scratch lists are reused across scans; crew is a snapshot of actors, so Register or
        /// Unregister during a running scan never alters the set being walked.
        /// </summary>
        private readonly System.Collections.Generic.List<Kerbal> crew = new System.Collections.Generic.List<Kerbal>();
        private readonly System.Collections.Generic.List<Vessel> vessels = new System.Collections.Generic.List<Vessel>();
        private readonly System.Collections.Generic.List<Renderer> renderers = new System.Collections.Generic.List<Renderer>();
        private readonly System.Collections.Generic.List<Material> materials = new System.Collections.Generic.List<Material>();
        private readonly System.Collections.Generic.List<Material> expired = new System.Collections.Generic.List<Material>();
        private readonly MaterialScanWork scan = new MaterialScanWork();
        private float nextScan;
        private void Awake() { current = this; }
        internal static void Register(Kerbal actor) { if (current != null && actor != null) current.actors.Add(actor); }
        /// <summary>
        /// ReferenceEquals is used instead of Unity's == so that a kerbal whose object is already
        /// destroyed still gets removed from the set.
        /// </summary>
        internal static void Unregister(Kerbal actor) { if (current != null && !ReferenceEquals(actor, null)) current.actors.Remove(actor); }
        private void Update()
        {
            // While this flag is set the method returns before anything else, so current tints and
            // any pending scan are left as they are.
            if (Runtime.FreeIvaSessionActive) return;
            // Outside flight and editor scenes, or when the option is off, the running scan is
            // dropped and every material is put back.
            if (Runtime.Options == null || !Runtime.Options.enabled || !Runtime.Options.tintSuitGlass || (!HighLogic.LoadedSceneIsFlight && !HighLogic.LoadedSceneIsEditor)) { scan.Cancel(); Release(); return; }
            // Real time keeps scans going through pause and time warp; a scan started at 10.0 s
            // allows the next one at 11.0 s or later, after the current one has finished.
            if (!scan.Pending && Time.realtimeSinceStartup >= nextScan) { nextScan = Time.realtimeSinceStartup + 1; scan.Start(RefreshVisors()); }
            // Runs in the same frame as Start, so the first slice of work starts at once.
            if (scan.Pending) scan.Step(0.25);
        }
        /// <summary>
        /// Yields after each vessel, kerbal and binding so the scan is spread over several Step
        /// calls instead of running in one frame.
        /// </summary>
        private System.Collections.Generic.IEnumerator<object> RefreshVisors()
        {
            // Bindings are kept from earlier scans; only the per-scan sets are reset.
            visible.Clear(); crew.Clear(); crew.AddRange(actors); vessels.Clear();
            // In the editor no vessels are added, so only registered actors are scanned.
            if (HighLogic.LoadedSceneIsFlight) vessels.AddRange(FlightGlobals.VesselsLoaded);
            yield return null;
            foreach (var vessel in vessels)
            {
                if (vessel != null && vessel.loaded)
                {
                    var eva = vessel.evaController;
                    if (eva == null && vessel.isEVA && vessel.rootPart != null) eva = vessel.rootPart.GetComponent<KerbalEVA>();
                    if (eva != null && eva.gameObject.activeInHierarchy) Collect(eva.transform);
                }
                yield return null;
            }
            foreach (var actor in crew)
            {
                if (actor != null && actor.gameObject.activeInHierarchy) Collect(actor.transform);
                yield return null;
            }
            // Expired keys are gathered first and removed in a later loop, because changing the
            // dictionary while enumerating Values would throw.
            expired.Clear();
            foreach (var b in bindings.Values)
            {
                // A destroyed material compares equal to null in Unity; Restore skips it, but its
                // key is still queued for removal.
                if (b.material == null || !visible.Contains(b.material)) { Restore(b); expired.Add(b.material); }
                yield return null;
            }
            foreach (var material in expired)
            {
                bindings.Remove(material);
                yield return null;
            }
        }
        /// <summary>
        /// Visits every renderer under root whose name contains "visor" in any case, and retints
        /// each distinct material that has a _Color property.
        /// </summary>
        private void Collect(Transform root)
        {
            // Passing true includes inactive children; the list overload refills renderers on each
            // call.
            root.GetComponentsInChildren(true, renderers);
            foreach (var renderer in renderers)
            {
                if (renderer.name.IndexOf("visor", StringComparison.OrdinalIgnoreCase) < 0) continue;
                renderer.GetSharedMaterials(materials);
                foreach (var material in materials)
                {
                    if (material == null || !material.HasProperty("_Color")) continue;
                    // This renderer name and texture name pair is left untouched.
                    if (renderer.name == "visorBlack" && material.mainTexture != null && material.mainTexture.name == "KH759_Suits/Parts/NASA/GHelmet/GHelmet_a1") continue;
                    // False means the material was already handled in this scan, for example when
                    // several kerbals share it.
                    if (!visible.Add(material)) continue;
                    var color = material.GetColor("_Color");
                    Binding b;
                    if (!bindings.TryGetValue(material, out b))
                    {
                        b = new Binding { material = material, original = color, hasShininess = material.HasProperty("_Shininess"), hasReflect = material.HasProperty("_ReflectColor") };
                        if (b.hasShininess) b.originalShininess = material.GetFloat("_Shininess");
                        if (b.hasReflect) b.originalReflect = material.GetColor("_ReflectColor");
                        bindings.Add(material, b);
                    }
                    else if (color != b.applied) b.original = color;
                    // The color channels come from the original and only alpha takes the option
                    // value.
                    var applied = b.original;
                    applied.a = Runtime.Options.suitGlassOpacity;
                    material.SetColor("_Color", applied);
                    b.applied = applied;
                    if (b.hasReflect)
                    {
                        var reflected = material.GetColor("_ReflectColor");
                        if (reflected != b.appliedReflect) b.originalReflect = reflected;
                        var tint = Runtime.Options.suitGlassReflectionTint;
                        // Multiplies each channel and keeps the original alpha: original
                        // (0.8,0.6,0.4,1) with tint (0.5,1,1) gives (0.4,0.6,0.4,1).
                        b.appliedReflect = new Color(b.originalReflect.r * tint.r, b.originalReflect.g * tint.g, b.originalReflect.b * tint.b, b.originalReflect.a);
                        material.SetColor("_ReflectColor", b.appliedReflect);
                    }
                    if (b.hasShininess)
                    {
                        var shininess = material.GetFloat("_Shininess");
                        // Same rule as for the color: a value that differs from the one last
                        // written is taken as the new original.
                        if (shininess != b.appliedShininess) b.originalShininess = shininess;
                        b.appliedShininess = Runtime.Options.suitGlassShininess;
                        material.SetFloat("_Shininess", b.appliedShininess);
                    }
                }
            }
        }
        /// <summary>
        /// Writes each property back only while it still holds the value this class applied, so
        /// changes made by other code since then stay in place.
        /// </summary>
        private static void Restore(Binding b)
        {
            if (b.material == null) return;
            if (b.material.GetColor("_Color") == b.applied) b.material.SetColor("_Color", b.original);
            if (b.hasReflect && b.material.GetColor("_ReflectColor") == b.appliedReflect) b.material.SetColor("_ReflectColor", b.originalReflect);
            if (b.hasShininess && b.material.GetFloat("_Shininess") == b.appliedShininess) b.material.SetFloat("_Shininess", b.originalShininess);
        }
        /// <summary>
        /// Restores every binding and forgets them all; the next scan rebuilds bindings from the
        /// current material values.
        /// </summary>
        private void Release() { foreach (var binding in bindings.Values) Restore(binding); bindings.Clear(); }
        private void OnDestroy() { scan.Cancel(); Release(); if (current == this) current = null; }
        /// <summary>
        /// Holds one material's pre-tint values, the values last written, and which optional
        /// properties it has.
        /// </summary>
        private sealed class Binding
        {
            internal Material material;
            internal Color original, applied, originalReflect, appliedReflect;
            internal bool hasShininess, hasReflect;
            internal float originalShininess, appliedShininess;
        }
    }
    /// <summary>
    /// User choices live in their own file; requestedEnabled is the wanted main switch and can
    /// differ from the running state until the game restarts.
    /// </summary>
    internal static class UserSwitches
    {
        internal static string PathName { get { return System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData/000_ShineFixDynamic/PluginData/UserSettings.cfg"); } }
        internal static bool requestedEnabled;
        internal static void Load(Settings settings)
        {
            // Without the user file the settings keep their defaults, but requestedEnabled is
            // still copied below.
            var user = System.IO.File.Exists(PathName) ? ConfigNode.Load(PathName) : null;
            if (user != null)
            {
                bool enabled;
                // Each key is optional; bool.TryParse fails on a missing or unparsable value,
                // which leaves the field unchanged.
                if (bool.TryParse(user.GetValue("enabled"), out enabled)) settings.enabled = enabled;
                if (bool.TryParse(user.GetValue("transparency"), out enabled)) settings.transparentWindows = enabled;
                if (bool.TryParse(user.GetValue("bodyReflections"), out enabled)) settings.bodyReflections = enabled;
                int value;
                // Out-of-range numbers are clamped: 95 becomes 80 and 5 becomes 20.
                if (int.TryParse(user.GetValue("windowOpacityPercent"), out value)) settings.windowOpacityPercent = Mathf.Clamp(value, 20, 80);
                if (int.TryParse(user.GetValue("emissionPercent"), out value)) settings.emissionPercent = Mathf.Clamp(value, 10, 100);
                if (bool.TryParse(user.GetValue("mirrorVisiblePortraits"), out enabled)) settings.mirrorVisiblePortraits = enabled;
                // One stored key drives both EVA control fields.
                if (bool.TryParse(user.GetValue("firstPersonControls"), out enabled)) settings.evaStrafeOverride = settings.evaMouseLook = enabled;
            }
            requestedEnabled = settings.enabled;
        }
        /// <summary>
        /// Builds the user node, rewrites the enabled lines of the main Settings.cfg, then hands
        /// both to SettingsFileCommit; exceptions propagate to the caller.
        /// </summary>
        internal static void Save()
        {
            var user = new ConfigNode("SHINEFIX_USER_SETTINGS");
            user.AddValue("enabled", requestedEnabled);
            user.AddValue("transparency", Runtime.Options.transparentWindows);
            user.AddValue("bodyReflections", Runtime.Options.bodyReflections);
            user.AddValue("windowOpacityPercent", Runtime.Options.windowOpacityPercent);
            user.AddValue("emissionPercent", Runtime.Options.emissionPercent);
            user.AddValue("mirrorVisiblePortraits", Runtime.Options.mirrorVisiblePortraits);
            // Stored as true only when both EVA flags are on, matching how Load sets both from one
            // key.
            user.AddValue("firstPersonControls", Runtime.Options.evaStrafeOverride && Runtime.Options.evaMouseLook);
            var settingsPath = System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData/000_ShineFixDynamic/Settings.cfg");
            var text = System.IO.File.ReadAllText(settingsPath);
            // In multiline mode this replaces the value of every line that is just "enabled =
            // true" or "enabled = false", keeping the prefix; only trailing spaces or tabs may
            // follow, so a line with a trailing comment is left as it is.
            text = System.Text.RegularExpressions.Regex.Replace(text, @"(?m)^(\s*enabled\s*=\s*)(true|false)(?=[^\S\n]*$)", m => m.Groups[1].Value + (requestedEnabled ? "true" : "false"));
            // The main file is passed as UTF-8 bytes without a byte order mark; the delegate
            // writes the user node to the temporary path it is given and throws when
            // ConfigNode.Save reports failure.
            SettingsFileCommit.Save(settingsPath, new System.Text.UTF8Encoding(false).GetBytes(text), PathName,
                delegate (string temporary) { if (!user.Save(temporary)) throw new System.IO.IOException("User settings could not be staged."); });
        }
    }

    internal sealed class ToolbarMenu : MonoBehaviour
    {
        internal const string FirstPersonDependency = "Through The Eyes of a Kerbal";
        /// <summary>
        /// Width matches the GUILayout.Width and the drag strip used below.
        /// </summary>
        private Rect window = new Rect(0, 0, 390, 312);
        private KSP.UI.Screens.ApplicationLauncherButton button;
        private Texture2D icon;
        private Runtime owner;
        internal bool opened;
        private GUIStyle note;
        private string error;
        /// <summary>
        /// Positive infinity means no save is waiting; each slider move sets it 0.35 s ahead, so a
        /// drag is written once after it settles.
        /// </summary>
        private float saveSlidersAt = float.PositiveInfinity;
        private void Awake()
        {
            owner = GetComponent<Runtime>();
            icon = CreateIcon();
            // The button is also added right away if the launcher is already ready, since that
            // event may have fired before this subscription.
            GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            GameEvents.onGUIApplicationLauncherDestroyed.Add(RemoveButton);
            if (KSP.UI.Screens.ApplicationLauncher.Ready) AddButton();
        }
        private void AddButton()
        {
            // Guards against a second button when the ready event fires again.
            if (button != null || KSP.UI.Screens.ApplicationLauncher.Instance == null) return;
            button = KSP.UI.Screens.ApplicationLauncher.Instance.AddModApplication(Open, Close, null, null, null, null,
                KSP.UI.Screens.ApplicationLauncher.AppScenes.ALWAYS, icon);
        }
        /// <summary>
        /// Places the window 450 px from the right edge but no closer than 8 px to the left: on a
        /// 1920 px screen, x is 1470.
        /// </summary>
        private void Open() { opened = true; window.x = Mathf.Max(8, Screen.width - 450); window.y = 80; }
        /// <summary>
        /// Flushes a pending slider save and drops the input lock so ship controls are not left
        /// locked.
        /// </summary>
        private void Close() { if (!float.IsPositiveInfinity(saveSlidersAt)) Persist(); opened = false; InputLockManager.RemoveControlLock("ShineFix.Menu"); }
        private void RemoveButton()
        {
            Close();
            if (button != null && KSP.UI.Screens.ApplicationLauncher.Instance != null)
                KSP.UI.Screens.ApplicationLauncher.Instance.RemoveModApplication(button);
            button = null;
        }
        private void OnGUI()
        {
            if (!opened || Runtime.Options == null) return;
            GUI.skin = HighLogic.Skin;
            window = GUILayout.Window(GetInstanceID(), window, Draw, "ShineFix", GUILayout.Width(390));
            // Input.mousePosition measures y from the bottom and IMGUI from the top; at a screen
            // height of 1080 a mouse y of 1000 becomes 80.
            var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            // Ship controls are locked while the cursor is over the window so clicks and keys in
            // it do not steer the vessel.
            if (window.Contains(mouse)) InputLockManager.SetControlLock(ControlTypes.ALL_SHIP_CONTROLS, "ShineFix.Menu");
            else InputLockManager.RemoveControlLock("ShineFix.Menu");
        }
        private void Update() { if (Time.unscaledTime >= saveSlidersAt) Persist(); }
        private void Draw(int id)
        {
            // The style is built lazily because GUI.skin can only be read inside OnGUI.
            if (note == null)
            {
                note = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 12 };
                note.normal.textColor = new Color(0.84f, 0.90f, 0.95f);
            }
            // The main switch only records the request and saves it; the running state changes
            // after a restart.
            var enabled = GUILayout.Toggle(UserSwitches.requestedEnabled, "Enable ShineFix (restart required)");
            if (enabled != UserSwitches.requestedEnabled) { UserSwitches.requestedEnabled = enabled; Persist(); }
            if (UserSwitches.requestedEnabled != Runtime.IsEnabled) GUILayout.Label("Restart KSP to apply the main switch.", note);
            var master = GUI.enabled;
            // The other controls are editable only while the mod is running and still requested
            // on.
            var live = master && Runtime.IsEnabled && UserSwitches.requestedEnabled;
            GUI.enabled = live;
            var reflections = GUILayout.Toggle(Runtime.Options.bodyReflections, "Enable body reflections");
            if (reflections != Runtime.Options.bodyReflections) { owner.SetBodyReflections(reflections); Persist(); }
            var transparency = GUILayout.Toggle(Runtime.Options.transparentWindows, "Enable window transparency");
            if (transparency != Runtime.Options.transparentWindows) { owner.SetTransparency(transparency); Persist(); }
            GUILayout.Label("Includes exterior interiors and window crew. Applies immediately.", note);
            GUI.enabled = GUI.enabled && Runtime.Options.transparentWindows;
            var windowOpacity = Runtime.Options.windowOpacityPercent;
            var nextWindowOpacity = DrawPercentSlider("Window opacity", windowOpacity, 20, 80);
            // Opacity is applied live but saved later through saveSlidersAt; the slider is greyed
            // out while transparency is off.
            if (GUI.enabled && windowOpacity != nextWindowOpacity) { owner.SetWindowOpacity(nextWindowOpacity); saveSlidersAt = Time.unscaledTime + 0.35f; }
            GUI.enabled = live;
            var emission = Runtime.Options.emissionPercent;
            var nextEmission = DrawPercentSlider("Emission strength", emission, 10, 100);
            if (GUI.enabled && emission != nextEmission) { owner.SetEmissionStrength(nextEmission); saveSlidersAt = Time.unscaledTime + 0.35f; }
            // Mirroring can only be changed when transparency, exterior interiors and independent
            // window crew are all on.
            var windowCrew = live && Runtime.Options.transparentWindows && Runtime.Options.exteriorInteriors && Runtime.Options.independentWindowCrew;
            var mirror = Runtime.Options.mirrorVisiblePortraits;
            GUI.enabled = windowCrew;
            var nextMirror = GUILayout.Toggle(mirror, "Mirror visible portrait animations");
            if (nextMirror != mirror) { Runtime.Options.mirrorVisiblePortraits = nextMirror; Persist(); }
            GUILayout.Label("Window crew follow their portrait while it is on screen.", note);
            GUI.enabled = master && Runtime.IsEnabled && UserSwitches.requestedEnabled;
            // Resolve runs on every draw, and the controls toggle is enabled only when it returns
            // true.
            var controlsAvailable = ThroughTheEyesControlApi.Resolve();
            GUI.enabled = GUI.enabled && controlsAvailable;
            var controls = Runtime.Options.evaStrafeOverride && Runtime.Options.evaMouseLook;
            var nextControls = GUILayout.Toggle(controls, "Enable first-person EVA controls");
            // Mouse look is released before both flags flip together.
            if (nextControls != controls) { ThroughTheEyesControlApi.ReleaseMouseLook(); Runtime.Options.evaStrafeOverride = Runtime.Options.evaMouseLook = nextControls; Persist(); }
            // Restores the caller's enabled state so the notes, error text and drag strip work
            // whatever the toggles show.
            GUI.enabled = master;
            GUILayout.Label("FreeIVA-style EVA first-person movement. Requires " + FirstPersonDependency + (controlsAvailable ? "." : " (not installed or unsupported)."), note);
            if (!string.IsNullOrEmpty(error)) GUILayout.Label(error, note);
            GUI.DragWindow(new Rect(0, 0, 390, 25));
        }
        /// <summary>
        /// Returns the slider position rounded to a whole percent; the label shows the value passed
        /// in, which updates on the next draw.
        /// </summary>
        private static int DrawPercentSlider(string label, int value, int minimum, int maximum)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(118));
            var next = Mathf.RoundToInt(GUILayout.HorizontalSlider(value, minimum, maximum));
            GUILayout.Label(value + "%", GUILayout.Width(44));
            GUILayout.EndHorizontal();
            return next;
        }
        private void Persist()
        {
            // The pending save is cleared before trying, so a failing save is not retried every
            // frame; the error stays shown until a save succeeds.
            saveSlidersAt = float.PositiveInfinity;
            try { UserSwitches.Save(); error = null; }
            catch (Exception ex)
            {
                error = "Could not save settings: " + ex.Message;
                UnityEngine.Debug.LogError("[ShineFix] " + error);
            }
        }
        /// <summary>
        /// Removes the button and both handlers and frees the icon texture this object created.
        /// </summary>
        private void OnDestroy()
        {
            RemoveButton();
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            GameEvents.onGUIApplicationLauncherDestroyed.Remove(RemoveButton);
            if (icon != null) Destroy(icon);
        }
        /// <summary>
        /// Builds a 38x38 icon with a 2 px dark border and a blue fill, then draws each '1' of the
        /// glyph rows as a 2x2 light block.
        /// </summary>
        private static Texture2D CreateIcon()
        {
            var texture = new Texture2D(38, 38, TextureFormat.RGBA32, false) { name = "ShineFix SF", filterMode = FilterMode.Point };
            var colors = new Color32[38 * 38];
            for (var y = 0; y < 38; y++)
                for (var x = 0; x < 38; x++)
                    colors[y * 38 + x] = x < 2 || y < 2 || x > 35 || y > 35
                        ? new Color32(20, 67, 96, 255) : new Color32(43, 133, 183, 255);
            var glyph = new[] { "11111 11111", "10000 10000", "10000 10000", "11111 11110", "00001 10000", "00001 10000", "11111 10000" };
            // Row r goes to pixel rows 25-2r and 26-2r, and column c to x 8+2c and 9+2c; texture
            // rows count from the bottom, so glyph row 0 sits at the top; row 6 reaches y 13 and
            // column 10 reaches x 29, all inside the 38 px image.
            for (var row = 0; row < glyph.Length; row++)
                for (var column = 0; column < glyph[row].Length; column++)
                    if (glyph[row][column] == '1')
                        for (var y = 0; y < 2; y++)
                            for (var x = 0; x < 2; x++)
                                colors[(25 - row * 2 + y) * 38 + 8 + column * 2 + x] = new Color32(240, 249, 255, 255);
            texture.SetPixels32(colors);
            // No mipmaps; true drops the CPU-side pixel copy, so the texture can no longer be read
            // or edited.
            texture.Apply(false, true);
            return texture;
        }
    }

    /// <summary>
    /// Targets the six-parameter ApplyVariant overload; the hooks read its arguments by position as
    /// __0 to __3.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ModulePartVariants), "ApplyVariant",
        new[] { typeof(Part), typeof(Transform), typeof(PartVariant), typeof(Material[]), typeof(bool), typeof(int) })]
    internal static class NativeVariantMaterials
    {
        private static void Prefix(Part __0, Transform __1, PartVariant __2, Material[] __3)
        {
            if (__2 == null) return;
            // For procedural fairing sides, every editor fade under the transform is restored
            // before the variant writes its materials.
            if (__1 != null && FairingEditorFade.IsProceduralSide(__0))
                foreach (var fade in __1.GetComponentsInChildren<FairingEditorFade>(true)) fade.Restore();
            Runtime.PrepareVariantMaterials(__1, __3);
        }
        // Runs after the variant has applied, so Runtime sees the new materials.
        private static void Postfix(Part __0, PartVariant __2) { if (__2 != null) Runtime.RefreshVariantMaterials(__0); }
    }
    /// <summary>
    /// Patches are found by type name through reflection, so when that type is absent or not a
    /// PartModule nothing is patched.
    /// </summary>
    internal static class TurdMaterialEvents
    {
        internal static void Install(HarmonyLib.Harmony harmony)
        {
            var type = HarmonyLib.AccessTools.TypeByName("KSPShaderTools.KSPTextureSwitch");
            if (type == null || !typeof(PartModule).IsAssignableFrom(type)) return;
            var finish = new HarmonyLib.HarmonyMethod(typeof(TurdMaterialEvents), "AfterMaterialChange");
            var enable = HarmonyLib.AccessTools.Method(type, "enableTextureSet", new[] { typeof(string), typeof(bool), typeof(bool) });
            // enableTextureSet receives AfterTextureSelection, while setSectionColors, only if
            // declared on the type itself, receives AfterMaterialChange.
            if (enable != null) harmony.Patch(enable, postfix: new HarmonyLib.HarmonyMethod(typeof(TurdMaterialEvents), "AfterTextureSelection"));
            var sections = HarmonyLib.AccessTools.DeclaredMethod(type, "setSectionColors");
            if (sections != null) harmony.Patch(sections, postfix: finish);
        }
        private static void AfterMaterialChange(PartModule __instance)
        {
            var part = __instance.part;
            if (part == null || part.partInfo == null) return;
            // Only parts whose name PaintedWindow reports are refreshed.
            if (PaintedWindow.ContainsPart(part.partInfo.name)) Runtime.RefreshVariantMaterials(part);
        }
        private static void AfterTextureSelection(PartModule __instance, string __0)
        {
            AfterMaterialChange(__instance);
            var part = __instance.part;
            // A foil refresh runs only for this exact texture set name on this exact part name.
            if (__0 == "Restock_externalTankCapsule_Default" && part != null && part.partInfo != null && part.partInfo.name == "externalTankCapsule") Runtime.RefreshFoilTextureSet(part);
        }
    }
}
