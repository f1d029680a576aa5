/*
 * Builds the mod's runtime configuration from the game's loaded config nodes and loads the mask
 * textures it uses. Settings.Load reads every SHINEFIX_SETTINGS node in turn and then clamps the
 * results. It then collects profiles and per-part tables, keeping only entries whose "needs"
 * requirement passes the ModPresent check. Profile turns one config node into wildcard name
 * patterns plus shading parameters, and Matches tests a part, renderer and material against them.
 * ControlMasks either defers to GameDatabase or decodes selected mask files itself into
 * single-channel textures, caching those in a static dictionary that only Clear destroys and
 * empties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ShineFix {
    /// <summary>
    /// Mutable holder filled once by Load. Fields start at the defaults written here and change
    /// only when a config value parses; numeric ones are then clamped in Load.
    /// </summary>
    internal sealed class Settings {
        internal const int DefaultWindowOpacityPercent = 80;
        internal const int MinimumWindowOpacityPercent = 20;
        /// <summary>
        /// Used as a fraction: it scales the fade end into the default fade start below, and it is
        /// the default maxWindowOpacity of a Profile.
        /// </summary>
        internal const float StandardWindowOpacity = 0.8f;
        internal const int MinimumEmissionPercent = 10;
        internal const int DefaultEmissionPercent = 50;
        internal const int MaximumEmissionPercent = 100;
        internal bool enabled = true, dynamicAlpha = true, shineSuits = true, transparentWindows = true,
            exteriorInteriors = true, evaStrafeOverride = true, freeIvaBridge = true,
            clipInteriorsToWindows = true, staticEmptyInteriors = true, targetedCrewTransfers = true,
            prepareCrewSpawns = true, combineLiveGeometry = true, cacheLiveTransforms = true,
            animationOnlyCrew = true, independentWindowCrew = true, dormantNativeCrew = true,
            rigidCrewMeshes = true, combineCrewMeshes = true, rigidCrewFaceAttachments = true,
            cullCrewCopies = true;
        /// <summary>
        /// Load clamps maxStaticCabinLights to 0..8 and maxStaticInteriorParts to 0..64.
        /// </summary>
        internal int maxStaticCabinLights = 4, maxStaticInteriorParts = 24;
        internal bool bodyReflections = true, reflectMenuVisors = true, tintSuitGlass = true,
            stableShadowProjection = true, evaMouseLook = true, fixPortraitCompatibility = true;
        internal bool mirrorVisiblePortraits = false,
                     staticCabinLights = false,
                     staticCabinLightsFollowPart = false;
        /// <summary>
        /// A negative interiorFadeStart or interiorFadeEnd means "derive it"; see the two
        /// properties below. Load clamps most of these floats, but suitShininess and
        /// glassSmoothness further down are never clamped.
        /// </summary>
        internal float suitGlassOpacity = .96f, menuVisorOpacityMultiplier = 1.6f,
            suitGlassShininess = .95f, menuVisorSmoothness = .95f, scanInterval = 1f,
            interiorDistance = 35f, interiorBudgetMs = 1.5f, materialScanBudgetMs = .85f,
            interiorFadeStart = -1f, interiorFadeEnd = -1f, interiorFadeSeconds = .35f,
            interiorRangeHysteresis = .5f;
        internal Color suitGlassReflectionTint = new Color(1f, .78f, .38f, 1f);
        /// <summary>
        /// Load clamps these ranges: maxInteriorParts 0..16, maxSkinnedRenderers 0..32,
        /// textureCacheMiB 16..1024, windowDepthScale 1..4.
        /// </summary>
        internal int maxInteriorParts = 3, maxSkinnedRenderers = 8, textureCacheMiB = 256, windowDepthScale = 2,
                     windowOpacityPercent = DefaultWindowOpacityPercent,
                     emissionPercent = DefaultEmissionPercent;
        internal float suitShininess = .593f, glassSmoothness = .95f;
        /// <summary>
        /// A negative stored value falls back to interiorDistance, so with the defaults the fade
        /// ends at 35.
        /// </summary>
        internal float InteriorFadeEnd { get { return interiorFadeEnd < 0f ? interiorDistance : interiorFadeEnd; } }
        /// <summary>
        /// Defaults to 80% of the fade end and is always kept at least 0.1 below it. Example: end
        /// 35 with start -1 gives 28; an explicit start of 40 is clamped to 34.9.
        /// </summary>
        internal float InteriorFadeStart {
            get { return Mathf.Clamp(interiorFadeStart < 0f ? InteriorFadeEnd * StandardWindowOpacity : interiorFadeStart, 0f, Mathf.Max(0f, InteriorFadeEnd - .1f)); }
        }

        internal readonly List<Profile> profiles = new List<Profile>();
        /// <summary>
        /// Part names here and in the ordinal dictionaries below have underscores turned into dots,
        /// the same form Profile.Matches compares against.
        /// </summary>
        internal readonly HashSet<string> editorCabinLights = new HashSet<string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, ConfigNode> windowLights = new Dictionary<string, ConfigNode>(StringComparer.Ordinal);
        internal readonly Dictionary<string, float> interiorPaneClearances = new Dictionary<string, float>(StringComparer.Ordinal);
        internal readonly Dictionary<string, string> exteriorInternalModels = new Dictionary<string, string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, string> exteriorInteriorRotors = new Dictionary<string, string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, Dictionary<string, bool>> exteriorVariantObjects = new Dictionary<string, Dictionary<string, bool>>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by material name, a newline, then source shader. Unlike the other tables, this one
        /// ignores case.
        /// </summary>
        internal readonly Dictionary<string, Profile> glossMasks = new Dictionary<string, Profile>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads raw values first, clamps them only after every settings node is read, then builds
        /// the profile and per-part tables. UserSwitches.Load runs last and receives the finished
        /// object.
        /// </summary>
        internal static Settings Load() {
            Settings s = new Settings();
            ConfigNode[] nodes = GameDatabase.Instance.GetConfigNodes("SHINEFIX_SETTINGS");
            // Each node overwrites only the keys it sets and parses, so when several nodes give
            // the same key, the last one read wins.
            foreach (ConfigNode n in nodes) {
                Read(n, "enabled", ref s.enabled);
                Read(n, "dynamicAlpha", ref s.dynamicAlpha);
                Read(n, "combineLiveGeometry", ref s.combineLiveGeometry);
                Read(n, "cacheLiveTransforms", ref s.cacheLiveTransforms);
                Read(n, "animationOnlyCrew", ref s.animationOnlyCrew);
                Read(n, "rigidCrewMeshes", ref s.rigidCrewMeshes);
                Read(n, "combineCrewMeshes", ref s.combineCrewMeshes);
                Read(n, "rigidCrewFaceAttachments", ref s.rigidCrewFaceAttachments);
                Read(n, "cullCrewCopies", ref s.cullCrewCopies);
                Read(n, "shineSuits", ref s.shineSuits);
                Read(n, "transparentWindows", ref s.transparentWindows);
                Read(n, "bodyReflections", ref s.bodyReflections);
                Read(n, "tintSuitGlass", ref s.tintSuitGlass);
                Read(n, "suitGlassOpacity", ref s.suitGlassOpacity);
                // Both keys write the same field. menuVisorOpacityMultiplier is read second, so it
                // wins when both are present; the result is then clamped to 1..4.
                Read(n, "suitGlassOpacityMultiplier", ref s.menuVisorOpacityMultiplier);
                Read(n, "menuVisorOpacityMultiplier", ref s.menuVisorOpacityMultiplier);
                Read(n, "suitGlassShininess", ref s.suitGlassShininess);
                if (n.HasValue("suitGlassReflectionTint")) {
                    s.suitGlassReflectionTint = ConfigNode.ParseColor(n.GetValue("suitGlassReflectionTint"));
                }
                Read(n, "stableShadowProjection", ref s.stableShadowProjection);
                Read(n, "evaMouseLook", ref s.evaMouseLook);
                Read(n, "fixPortraitCompatibility", ref s.fixPortraitCompatibility);
                Read(n, "independentWindowCrew", ref s.independentWindowCrew);
                Read(n, "mirrorVisiblePortraits", ref s.mirrorVisiblePortraits);
                Read(n, "dormantNativeCrew", ref s.dormantNativeCrew);
                Read(n, "staticEmptyInteriors", ref s.staticEmptyInteriors);
                Read(n, "targetedCrewTransfers", ref s.targetedCrewTransfers);
                Read(n, "prepareCrewSpawns", ref s.prepareCrewSpawns);
                Read(n, "staticCabinLights", ref s.staticCabinLights);
                Read(n, "staticCabinLightsFollowPart", ref s.staticCabinLightsFollowPart);
                Read(n, "maxStaticCabinLights", ref s.maxStaticCabinLights);
                Read(n, "maxStaticInteriorParts", ref s.maxStaticInteriorParts);
                Read(n, "exteriorInteriors", ref s.exteriorInteriors);
                Read(n, "evaStrafeOverride", ref s.evaStrafeOverride);
                Read(n, "freeIvaBridge", ref s.freeIvaBridge);
                Read(n, "scanInterval", ref s.scanInterval);
                Read(n, "materialScanBudgetMs", ref s.materialScanBudgetMs);
                Read(n, "interiorFadeStart", ref s.interiorFadeStart);
                Read(n, "interiorFadeEnd", ref s.interiorFadeEnd);
                Read(n, "interiorFadeSeconds", ref s.interiorFadeSeconds);
                Read(n, "interiorRangeHysteresis", ref s.interiorRangeHysteresis);
                Read(n, "clipInteriorsToWindows", ref s.clipInteriorsToWindows);
                Read(n, "windowDepthScale", ref s.windowDepthScale);
                Read(n, "reflectMenuVisors", ref s.reflectMenuVisors);
                Read(n, "menuVisorSmoothness", ref s.menuVisorSmoothness);
                Read(n, "interiorDistance", ref s.interiorDistance);
                Read(n, "interiorBudgetMs", ref s.interiorBudgetMs);
                Read(n, "maxInteriorParts", ref s.maxInteriorParts);
                Read(n, "maxSkinnedRenderers", ref s.maxSkinnedRenderers);
                Read(n, "textureCacheMiB", ref s.textureCacheMiB);
                Read(n, "suitShininess", ref s.suitShininess);
                Read(n, "glassSmoothness", ref s.glassSmoothness);
            }
            s.maxStaticCabinLights = Mathf.Clamp(s.maxStaticCabinLights, 0, 8);
            s.scanInterval = Mathf.Max(.25f, s.scanInterval);
            s.materialScanBudgetMs = Mathf.Clamp(s.materialScanBudgetMs, .1f, 5f);
            s.interiorDistance = Mathf.Clamp(s.interiorDistance, 1f, 100f);
            // Only an explicitly set fade end is clamped. A negative value must survive so
            // InteriorFadeEnd can still fall back to interiorDistance.
            if (s.interiorFadeEnd >= 0f) {
                s.interiorFadeEnd = Mathf.Clamp(s.interiorFadeEnd, 1f, 100f);
            }
            s.interiorFadeSeconds = Mathf.Clamp(s.interiorFadeSeconds, .05f, 5f);
            s.interiorRangeHysteresis = Mathf.Clamp(s.interiorRangeHysteresis, 0f, 5f);
            s.maxInteriorParts = Mathf.Clamp(s.maxInteriorParts, 0, 16);
            s.maxStaticInteriorParts = Mathf.Clamp(s.maxStaticInteriorParts, 0, 64);
            s.maxSkinnedRenderers = Mathf.Clamp(s.maxSkinnedRenderers, 0, 32);
            s.interiorBudgetMs = Mathf.Clamp(s.interiorBudgetMs, .1f, 5f);
            s.textureCacheMiB = Mathf.Clamp(s.textureCacheMiB, 16, 1024);
            s.windowDepthScale = Mathf.Clamp(s.windowDepthScale, 1, 4);
            s.menuVisorSmoothness = Mathf.Clamp01(s.menuVisorSmoothness);
            s.suitGlassOpacity = Mathf.Clamp01(s.suitGlassOpacity);
            s.menuVisorOpacityMultiplier = Mathf.Clamp(s.menuVisorOpacityMultiplier, 1f, 4f);
            s.suitGlassShininess = Mathf.Clamp01(s.suitGlassShininess);
            // Profiles keep config order, and duplicate names are all kept.
            foreach (ConfigNode profile in GameDatabase.Instance.GetConfigNodes("SHINEFIX_PROFILE")) {
                if (Needs(profile.GetValue("needs"))) s.profiles.Add(new Profile(profile));
            }
            foreach (ConfigNode light in GameDatabase.Instance.GetConfigNodes(
                    "SHINEFIX_EDITOR_CABIN_LIGHT")) {
                if (Needs(light.GetValue("needs")) && light.HasValue("part")) {
                    // Underscores become dots so these names compare equal to the part names
                    // Profile.Matches normalizes.
                    s.editorCabinLights.Add(light.GetValue("part").Replace('_', '.'));
                }
            }
            foreach (ConfigNode light in GameDatabase.Instance.GetConfigNodes(
                    "SHINEFIX_WINDOW_LIGHT")) {
                if (Needs(light.GetValue("needs")) && light.HasValue("part") &&
                    light.HasValue("control")) {
                    // A later node for the same part replaces an earlier one. The whole node is
                    // stored so its "control" and any other values can be read later.
                    s.windowLights[light.GetValue("part").Replace('_', '.')] = light;
                }
            }
            foreach (ConfigNode clearance in GameDatabase.Instance.GetConfigNodes("SHINEFIX_INTERIOR_PANE_CLEARANCE")) {
                float value;
                // Clearances must parse in invariant culture and lie in [0, 0.2); anything else is
                // skipped silently.
                if (Needs(clearance.GetValue("needs")) && clearance.HasValue("part") &&
                    float.TryParse(clearance.GetValue("clearance"), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out value) && value >= 0f && value < .2f) {
                    s.interiorPaneClearances[clearance.GetValue("part").Replace('_', '.')] = value;
                }
            }
            foreach (ConfigNode source in GameDatabase.Instance.GetConfigNodes(
                    "SHINEFIX_INTERIOR_SOURCE")) {
                if (Needs(source.GetValue("needs")) && source.HasValue("part") &&
                    source.HasValue("internal")) {
                    string part = source.GetValue("part").Replace('_', '.');
                    s.exteriorInternalModels[part] = source.GetValue("internal");
                    string rotor = source.GetValue("rotor");
                    // The rotor is optional, so a part can have an interior model without a rotor
                    // entry.
                    if (!string.IsNullOrEmpty(rotor)) {
                        s.exteriorInteriorRotors[part] = rotor;
                    }
                }
            }
            foreach (ConfigNode variants in GameDatabase.Instance.GetConfigNodes(
                    "SHINEFIX_INTERIOR_VARIANTS")) {
                if (Needs(variants.GetValue("needs")) && variants.HasValue("part")) {
                    string part = variants.GetValue("part").Replace('_', '.');
                    foreach (ConfigNode variant in variants.GetNodes("VARIANT")) {
                        ConfigNode paths = variant.GetNode("GAMEOBJECTS");
                        // Variants with no name or no GAMEOBJECTS block are skipped.
                        if (paths == null || !variant.HasValue("name")) continue;
                        Dictionary<string,bool> objects=new Dictionary<string,bool>(StringComparer.Ordinal);
                        // Each GAMEOBJECTS value maps an object path to a bool. Values that do not
                        // parse as bool are dropped, and a repeated path keeps its last value.
                        for(int jj=0;jj<paths.values.Count;jj++){ConfigNode.Value vv=paths.values[jj];bool pv;if(bool.TryParse(vv.value,out pv))objects[vv.name]=pv;}
                        if (objects.Count == 0) continue;
                        // The key is the part name, a newline, then the variant name, so lookups
                        // must build the same composite string.
                        s.exteriorVariantObjects[part + "\n" + variant.GetValue("name")] = objects;
                    }
                }
            }
            foreach (ConfigNode gloss in GameDatabase.Instance.GetConfigNodes(
                    "SHINEFIX_GLOSS_MASK")) {
                // Gloss masks are not filtered by "needs". A missing material or shader becomes an
                // empty string, and a later node with the same key replaces an earlier one.
                s.glossMasks[(gloss.GetValue("material") ?? "") + "\n" +
                    (gloss.GetValue("sourceShader") ?? "")] = new Profile(gloss);
            }
            UserSwitches.Load(s);
            return s;
        }
        /// <summary>
        /// Delegates the evaluation of the "needs" expression to IntegrationFileProbe and supplies
        /// ModPresent as the per-name test.
        /// </summary>
        internal static bool Needs(string needs) {
            return IntegrationFileProbe.RequirementsMet(needs, ModPresent); }
        /// <summary>
        /// Static per-name result cache, case-insensitive. It lives for the whole process, so files
        /// added after the first lookup of a name are not noticed.
        /// </summary>
        static readonly Dictionary<string,bool> installedMods = new Dictionary<string,bool>(StringComparer.OrdinalIgnoreCase);
        static Dictionary<string,string[]> integrationFiles;
        /// <summary>
        /// Path.GetExtension returns the extension with its leading dot, and the set ignores case,
        /// so ".DDS" counts too.
        /// </summary>
        static readonly HashSet<string> gameAssets=new HashSet<string>(StringComparer.OrdinalIgnoreCase){".cfg",".dll",".mu",".dds",".png",".tga",".mbm",".ksp"};
        /// <summary>
        /// A name with a SHINEFIX_INTEGRATION entry is checked against that entry's listed files.
        /// Any other name counts as present when GameData/&lt;name&gt; holds at least one non-empty
        /// file with a listed extension, searched recursively.
        /// </summary>
        static bool ModPresent(string name) {
            bool present;
            // On a cache miss, TryGetValue leaves present false, which the directory scan below
            // relies on as its starting value.
            if (installedMods.TryGetValue(name, out present)) return present;
            // The integration table is built lazily on the first uncached lookup and never
            // rebuilt. Entries with blank ids are skipped, and a repeated id keeps its last file
            // list.
            if (integrationFiles == null) {
                integrationFiles = new Dictionary<string,string[]>(StringComparer.OrdinalIgnoreCase);
                foreach (ConfigNode probe in GameDatabase.Instance.GetConfigNodes("SHINEFIX_INTEGRATION")) {
                    string id = probe.GetValue("id");
                    if (!string.IsNullOrWhiteSpace(id)) integrationFiles[id] = probe.GetValues("file");
                }
            }
            string mods = Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
            string[] required;
            if (integrationFiles.TryGetValue(name, out required)) present = IntegrationFileProbe.Present(mods, required);
            else {
                string folder=Path.Combine(mods,name);
                // The scan stops at the first qualifying file. Zero-length files are ignored, and
                // a missing folder leaves the result false.
                if(Directory.Exists(folder))foreach(string f in Directory.EnumerateFiles(folder,"*",SearchOption.AllDirectories))
                    if(gameAssets.Contains(Path.GetExtension(f))&&new FileInfo(f).Length>0){present=true;break;}
            }
            // Negative results are cached too, so each name touches the disk at most once.
            installedMods[name] = present;
            return present;
        }
        /// <summary>
        /// A missing key gives GetValue null, so TryParse fails and the current value is kept. The
        /// same holds for the int and float overloads.
        /// </summary>
        static void Read(ConfigNode n, string k, ref bool v) {
            bool b; if (bool.TryParse(n.GetValue(k), out b)) v = b;
        }
        /// <summary>
        /// Unlike the float overload, this parses with the current culture.
        /// </summary>
        static void Read(ConfigNode n, string k, ref int v) {
            int i; if (int.TryParse(n.GetValue(k), out i)) v = i;
        }
        /// <summary>
        /// Invariant culture means "0.5" parses the same in any locale. NaN and infinities are
        /// rejected so the later clamps always see finite numbers.
        /// </summary>
        internal static void Read(ConfigNode n, string k, ref float v) {
            float f; if (float.TryParse(n.GetValue(k), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out f) && !float.IsNaN(f) &&
                    !float.IsInfinity(f)) v = f;
        }
    }

    /// <summary>
    /// Immutable description parsed from one config node. It is used both for SHINEFIX_PROFILE
    /// entries and for gloss-mask entries.
    /// </summary>
    internal sealed class Profile {
        internal readonly string name;
        internal readonly string alphaTexture;
        internal readonly string glassMask;
        internal readonly string reflectionMask;
        internal readonly string windowEmissionTexture;
        internal readonly string kind;
        internal readonly string legacyShader;
        internal readonly Regex part, material, renderer, rendererParent, excludedRenderer,
            texture;
        internal readonly float shininess, opacity, maxWindowOpacity;
        internal readonly Color specColor, windowColor, hullSpecColor;
        internal readonly float hullShininess;
        internal readonly bool wholeGlass, glassMaskNoCompression, dielectricWindow;
        internal readonly bool useTextureOpacity, maskFromAlpha, preserveNativeShader,
            restoreNativeGlass, preserveSourceUnlit, preserveWindowEmission,
            fallbackEmissionFromReflectionMask;
        internal readonly bool reflectiveSheet;
        internal readonly bool maskWindowEmission;
        internal readonly bool repeatReflectionMask;
        internal readonly bool recalculateTangents;
        internal readonly bool transmitWithoutInterior;
        internal readonly bool fadeFromGlass;
        internal readonly bool bodyReflection;
        internal readonly bool hasShininess, hasSpecColor;
        internal readonly Vector2 maskScale, maskOffset;

        /// <summary>
        /// Boolean options are true only when the value is the literal "true" in any case; anything
        /// else, including absence, gives false.
        /// </summary>
        internal Profile(ConfigNode n) {
            windowEmissionTexture = n.GetValue("windowEmissionTexture");
            dielectricWindow = string.Equals(n.GetValue("dielectricWindow"), "true",
                StringComparison.OrdinalIgnoreCase);
            repeatReflectionMask = string.Equals(n.GetValue("repeatReflectionMask"), "true",
                StringComparison.OrdinalIgnoreCase);
            recalculateTangents = string.Equals(n.GetValue("recalculateTangents"),
                "true", StringComparison.OrdinalIgnoreCase);
            name = n.GetValue("name") ?? "unnamed";
            kind = n.GetValue("kind") ?? "part";
            // legacyShader falls back to sourceShader, then to an empty string.
            legacyShader = n.GetValue("legacyShader") ?? n.GetValue("sourceShader") ?? "";
            // A missing part pattern defaults to "*", which matches any part. Underscores are
            // normalized the same way Matches normalizes the part name it is given.
            part = Pattern((n.GetValue("part") ?? "*").Replace('_', '.'));
            material = Pattern(n.GetValue("material"));
            renderer = Pattern(n.GetValue("renderer"));
            string parent = n.GetValue("rendererParent");
            // Optional filters stay null when blank, and Matches skips a null filter.
            rendererParent = string.IsNullOrWhiteSpace(parent) ? null : Pattern(parent);
            string excluded = n.GetValue("excludeRenderer");
            excludedRenderer = string.IsNullOrWhiteSpace(excluded) ? null : Pattern(excluded);
            texture = Pattern(n.GetValue("texture"));
            // glossMask takes precedence over alphaTexture when both are present.
            alphaTexture = n.GetValue("glossMask") ?? n.GetValue("alphaTexture");
            glassMask = n.GetValue("glassMask");
            reflectionMask = n.GetValue("reflectionMask");
            bool reflectionValue;
            // An explicit bodyReflection value wins. Otherwise body reflection is on only when no
            // reflectionMask is given.
            bodyReflection = bool.TryParse(n.GetValue("bodyReflection"), out reflectionValue)
                ? reflectionValue : string.IsNullOrEmpty(reflectionMask);
            preserveSourceUnlit = string.Equals(n.GetValue("preserveSourceUnlit"), "true",
                StringComparison.OrdinalIgnoreCase);
            preserveNativeShader = string.Equals(n.GetValue("preserveNativeShader"), "true", StringComparison.OrdinalIgnoreCase);
            reflectiveSheet = string.Equals(n.GetValue("reflectiveSheet"), "true",
                StringComparison.OrdinalIgnoreCase);
            maskWindowEmission = string.Equals(n.GetValue("maskWindowEmission"), "true",
                StringComparison.OrdinalIgnoreCase);
            transmitWithoutInterior = string.Equals(n.GetValue("transmitWithoutInterior"),
                "true", StringComparison.OrdinalIgnoreCase);
            fadeFromGlass = string.Equals(n.GetValue("fadeFromGlass"), "true",
                StringComparison.OrdinalIgnoreCase);
            preserveWindowEmission = string.Equals(n.GetValue("preserveWindowEmission"),
                "true", StringComparison.OrdinalIgnoreCase);
            fallbackEmissionFromReflectionMask = string.Equals(n.GetValue("fallbackEmissionFromReflectionMask"),
                "true", StringComparison.OrdinalIgnoreCase);
            // Mask UV transform defaults to identity: scale (1,1), offset (0,0).
            maskScale = n.HasValue("maskScale") ? ConfigNode.ParseVector2(n.GetValue("maskScale")) : Vector2.one;
            maskOffset = n.HasValue("maskOffset") ? ConfigNode.ParseVector2(n.GetValue("maskOffset")) : Vector2.zero;
            // Number keeps the given default for absent or non-finite values; opacity and
            // hullShininess default to -1.
            shininess = Number(n, "shininess", 0.593f);
            opacity = Number(n, "opacity", -1f);
            maxWindowOpacity = Number(n, "maxWindowOpacity", Settings.StandardWindowOpacity);
            glassMaskNoCompression = string.Equals(n.GetValue("glassMaskNoCompression"),
                "true", StringComparison.OrdinalIgnoreCase);
            // These record whether the key was written at all, since shininess and specColor
            // always end up with a value.
            hasShininess = n.HasValue("shininess");
            hasSpecColor = n.HasValue("specColor");
            Color parsed;
            // An absent specColor uses the light grey default, while a present but unparsable one
            // becomes white. windowColor and hullSpecColor instead become Color.clear when absent
            // or invalid.
            specColor = ColorUtility.TryParseHtmlString(n.GetValue("specColor") ?? "#e7e7e7",
                out parsed) ? parsed : Color.white;
            windowColor = ColorUtility.TryParseHtmlString(n.GetValue("windowColor") ?? "",
                out parsed) ? parsed : Color.clear;
            hullShininess = Number(n, "hullShininess", -1f);
            hullSpecColor = ColorUtility.TryParseHtmlString(n.GetValue("hullSpecColor") ?? "",
                out parsed) ? parsed : Color.clear;
            wholeGlass = string.Equals(n.GetValue("wholeGlass"), "true",
                StringComparison.OrdinalIgnoreCase);
            // useTextureOpacity is honoured only together with wholeGlass.
            useTextureOpacity = wholeGlass && string.Equals(n.GetValue("useTextureOpacity"), "true", StringComparison.OrdinalIgnoreCase);
            restoreNativeGlass = string.Equals(n.GetValue("restoreNativeGlass"), "true", StringComparison.OrdinalIgnoreCase);
            maskFromAlpha = string.Equals(n.GetValue("maskFromAlpha"), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every check must pass: part, material, renderer, the optional parent and exclusion
        /// filters, then the main texture name. Names are compared after Clean strips instance and
        /// clone suffixes.
        /// </summary>
        internal bool Matches(string p, Renderer r, Material m) {
            Texture texture = MainTexture(m);
            if (!part.IsMatch(p.Replace('_', '.'))) return false;
            if (!material.IsMatch(Clean(m.name))) return false;
            if (!renderer.IsMatch(Clean(r.name))) return false;
            // When a parent filter is set, a renderer with no parent transform is rejected.
            if (rendererParent != null && (r.transform.parent == null ||
                    !rendererParent.IsMatch(Clean(r.transform.parent.name)))) return false;
            if (excludedRenderer != null && excludedRenderer.IsMatch(Clean(r.name))) return false;
            // A material with no main texture is tested as an empty name, which the default "*"
            // pattern still matches.
            return this.texture.IsMatch(texture != null ? Clean(texture.name) : "");
        }
        /// <summary>
        /// Returns null when the material is null or has no _MainTex property.
        /// </summary>
        internal static Texture MainTexture(Material m) {
            return m != null && m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
        }
        /// <summary>
        /// Strips the suffixes Unity adds to instantiated materials and cloned objects, plus this
        /// mod's own marker. Example: "Glass (Instance) (Clone)" becomes "Glass". " (Clone)" is
        /// removed before "(Clone)" so the space goes with it.
        /// </summary>
        internal static string Clean(string n) {
            return n.Replace(" (Instance)", "").Replace(" (Clone)", "")
                .Replace("(Clone)", "").Replace(" [ShineFix]", "").Trim();
        }
        /// <summary>
        /// Turns a '|'-separated wildcard list into one anchored, case-insensitive regex. Each
        /// alternative is trimmed and escaped, then * becomes .* and ? becomes one character.
        /// Example: "mk1pod*|cupola" becomes ^(?:mk1pod.*|cupola)$. A null input means "*".
        /// </summary>
        static Regex Pattern(string s) {
            string[] parts = (s ?? "*").Split('|');
            for (int i = 0; i < parts.Length; i++) {
                parts[i] = Regex.Escape(parts[i].Trim())
                    .Replace("\\*", ".*").Replace("\\?", ".");
            }
            return new Regex("^(?:" + string.Join("|", parts) + ")$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        /// <summary>
        /// Same parsing rule as Settings.Read for floats, but returns the default instead of
        /// keeping a ref value.
        /// </summary>
        static float Number(ConfigNode n, string k, float d) {
            float v; return float.TryParse(n.GetValue(k), NumberStyles.Float,
                CultureInfo.InvariantCulture, out v) && !float.IsNaN(v) && !float.IsInfinity(v) ? v : d;
        }
    }

    internal static class ControlMasks {
        /// <summary>
        /// Caches only textures this class decodes itself; textures returned from GameDatabase are
        /// not stored. PNG window masks are keyed with a "png:" prefix so they never collide with
        /// scalar masks that have the same URL.
        /// </summary>
        static readonly Dictionary<string, Texture2D> loaded = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Accepts only GameData/000_ShineFixDynamic URLs of the form
        /// [NNN_name/]Masks/Gloss/&lt;name&gt;. The names cannot contain dots or slashes, which
        /// keeps the built file path to one fixed shape.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex scalarUrl = new System.Text.RegularExpressions.Regex(
            @"\A000_ShineFixDynamic/(?:[0-9]{3}_[A-Za-z0-9]+/)?Masks/Gloss/[A-Za-z0-9_-]+\z");
        /// <summary>
        /// Window masks must sit in a three-digit-prefixed subfolder directly under Masks.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex windowUrl = new System.Text.RegularExpressions.Regex(
            @"\A000_ShineFixDynamic/[0-9]{3}_[A-Za-z0-9]+/Masks/[A-Za-z0-9_-]+\z");
        /// <summary>
        /// Uncompressed window masks are decoded from the PNG file by hand and keep only the red
        /// channel as an R8 texture. Every other mask goes through GameDatabase.
        /// </summary>
        internal static Texture LoadWindow(Profile profile) {
            string url = profile.glassMask;
            if (!profile.glassMaskNoCompression || !windowUrl.IsMatch(url)) {
                return GameDatabase.Instance.GetTexture(url, false);
            }
            // A missing file or a failed decode returns null without caching, so the next call
            // tries again.
            string key = "png:" + url;
            Texture2D cached;
            if (loaded.TryGetValue(key, out cached)) return cached;
            string file = System.IO.Path.Combine(KSPUtil.ApplicationRootPath,
                "GameData/" + url + ".png");
            if (!System.IO.File.Exists(file)) return null;
            // Temporary decode target created as linear. LoadImage resizes it to the PNG's real
            // size, and the finally block destroys it on every path.
            Texture2D rgb = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
            try {
                if (!rgb.LoadImage(System.IO.File.ReadAllBytes(file))) return null;
                Color32[] pixels = rgb.GetPixels32();
                byte[] raw = new byte[pixels.Length];
                // Copies one byte per pixel from the red channel, in the same row order Unity uses
                // for both textures.
                for (int i = 0; i < pixels.Length; i++) raw[i] = pixels[i].r;
                // R8, linear, no mipmaps, clamped. Apply(false, false) keeps the pixel data
                // readable on the CPU.
                Texture2D texture = new Texture2D(rgb.width, rgb.height, TextureFormat.R8, false, true);
                texture.name = url;
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                cached = texture;
                cached.LoadRawTextureData(raw);
                cached.Apply(false, false); loaded.Add(key, cached); return cached;
            } finally { UnityEngine.Object.Destroy(rgb); }
        }

        /// <summary>
        /// Decodes gzip-compressed raw alpha masks with a small header: a signature int, then
        /// width, height and mip count. Invalid files throw InvalidDataException to the caller, and
        /// nothing is cached.
        /// </summary>
        internal static Texture Load(string url) {
            Texture2D cached;
            // The cache is checked before the URL shape, but it can only ever hold URLs that
            // passed scalarUrl.
            if (loaded.TryGetValue(url, out cached)) return cached;
            if (!scalarUrl.IsMatch(url)) return GameDatabase.Instance.GetTexture(url, false);
            string file = System.IO.Path.Combine(KSPUtil.ApplicationRootPath,
                "GameData/" + url + ".bytes");
            if (!System.IO.File.Exists(file)) return null;
            using (System.IO.FileStream input = System.IO.File.OpenRead(file))
            using (System.IO.Compression.GZipStream gzip =
                    new System.IO.Compression.GZipStream(input,
                    System.IO.Compression.CompressionMode.Decompress))
            using (System.IO.BinaryReader reader = new System.IO.BinaryReader(gzip)) {
                // BinaryReader reads little-endian, so the file must store the signature in that
                // byte order.
                if (reader.ReadInt32() != 0x314D4653) throw new System.IO.InvalidDataException(
                    "Scalar mask signature: " + url);
                int width = reader.ReadInt32(), height = reader.ReadInt32(),
                    mips = reader.ReadInt32();
                // Sizes are limited to 1..8192 and mips to 1..14. An 8192-wide mask has exactly 14
                // levels.
                if (width < 1 || height < 1 || width > 8192 || height > 8192 || mips < 1 ||
                    mips > 14) throw new System.IO.InvalidDataException("Scalar mask dimensions: " + url);
                int bytes = 0, w = width, h = height, chain = 1;
                // Counts the full mip chain by halving each side down to 1×1. Example: 256×64
                // gives 9 levels (256×64 … 2×1, 1×1).
                while (w > 1 || h > 1) {
                    w = System.Math.Max(1, w / 2); h = System.Math.Max(1, h / 2); chain++;
                }
                // Only a single level or the complete chain is accepted.
                if (mips != 1 && mips != chain) throw new System.IO.InvalidDataException(
                    "Incomplete scalar mip chain: " + url);
                w = width; h = height;
                for (int i = 0; i < mips; i++) {
                    // Sums width × height over each stored level. Example: 4×2 with a full chain
                    // gives 8+2+1 = 11 bytes. checked throws OverflowException instead of
                    // wrapping.
                    bytes = checked(bytes + w * h);
                    w = System.Math.Max(1, w / 2); h = System.Math.Max(1, h / 2);
                }
                byte[] raw = reader.ReadBytes(bytes);
                // The payload must be exactly the computed size. Any trailing byte, which makes
                // Read return something other than -1, rejects the file.
                if (raw.Length != bytes || reader.Read() != -1)
                    throw new System.IO.InvalidDataException("Scalar mask size: " + url);
                Texture2D texture = new Texture2D(width, height, TextureFormat.Alpha8,
                    mips > 1, true);
                texture.name = url;
                // Apply(false, true) uploads the stored mips as given and makes the texture
                // non-readable, which frees its CPU copy.
                texture.LoadRawTextureData(raw); texture.Apply(false, true);
                // Trilinear filtering blends between mip levels when there are any. These masks
                // tile with Repeat, whereas window masks clamp.
                texture.filterMode = mips > 1 ? FilterMode.Trilinear : FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Repeat;
                loaded.Add(url, texture); return texture;
            }
        }
        /// <summary>
        /// Destroys every texture this class decoded and empties the cache. Any caller still
        /// holding one of them is then left with a destroyed object, while GameDatabase textures
        /// are untouched.
        /// </summary>
        internal static void Clear() {
            foreach (Texture2D texture in loaded.Values) UnityEngine.Object.Destroy(texture);
            loaded.Clear();
        }
    }
}
