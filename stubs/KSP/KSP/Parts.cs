// Stand-in for KSP's parts, modules, vessels and the part loader, written from what the plug-in
// calls (not copied from KSP). Methods that the plug-in patches are kept out of inlining.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class AvailablePart {
    public string name = "", title = "", partUrl = "";
    public Part partPrefab;
    public ConfigNode partConfig, internalConfig;
}

public static class PartLoader {
    public static List<AvailablePart> LoadedPartsList = new List<AvailablePart>();
    /// <summary>The INTERNAL prefabs, keyed by name; the host registers them as KSP loads them.</summary>
    public static readonly List<InternalModel> internalParts = new List<InternalModel>();
    public static AvailablePart getPartInfoByName(string name) { return LoadedPartsList.FirstOrDefault(p => p.name == name); }
    public static InternalModel GetInternalPart(string name) { return internalParts.FirstOrDefault(p => p != null && p.internalName == name); }
}

public class AttachNode {
    public string id = "";
    public Part attachedPart;
}

public class PartModuleList : List<PartModule> {
    public PartModule this[string className] { get { return Find(m => m.moduleName == className); } }
    public bool Contains(string className) { return this[className] != null; }
}

public class Part : MonoBehaviour {
    public AvailablePart partInfo;
    public InternalModel internalModel;
    public Vessel vessel;
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    public PartModuleList Modules = new PartModuleList();
    public int CrewCapacity;
    public bool packed;
    public uint craftID, flightID, persistentId;
    public ModulePartVariants variants;
    public Part parent;
    public List<Part> children = new List<Part>();
    public List<AttachNode> attachNodes = new List<AttachNode>();
    public AttachNode FindAttachNode(string id) { return attachNodes.FirstOrDefault(n => n.id == id); }
    public Rigidbody Rigidbody;
    public Transform FindModelTransform(string name) { return transform.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name); }
    public Transform[] FindModelTransforms(string name) { return transform.GetComponentsInChildren<Transform>(true).Where(t => t.name == name).ToArray(); }
    public T FindModelComponent<T>() where T : Component { return transform.GetComponentInChildren<T>(true); }
    public T FindModelComponent<T>(string name) where T : Component { var t = FindModelTransform(name); return t == null ? null : t.GetComponent<T>(); }
    public List<T> FindModelComponents<T>() where T : Component { return transform.GetComponentsInChildren<T>(true).ToList(); }
    public Animation[] FindModelAnimators(string clip) { return FindModelComponents<Animation>().Where(a => a.GetClip(clip) != null).ToArray(); }
    public List<T> FindModulesImplementing<T>() where T : class { return Modules.OfType<T>().ToList(); }
    public T FindModuleImplementing<T>() where T : class { return Modules.OfType<T>().FirstOrDefault(); }
    public PartModule AddModule(PartModule module) { Modules.Add(module); module.part = this; module.vessel = vessel; return module; }

    /// <summary>The part is destroyed: it leaves its vessel, which reports the change on its next update.</summary>
    public void Die() {
        GameEvents.onPartDie.Fire(this);
        if (vessel != null) { vessel.parts.Remove(this); vessel.modifiedFrame = Time.frameCount; }
        if (parent != null) parent.children.Remove(this);
        UnityEngine.Object.Destroy(gameObject);
    }

    /// <summary>Builds the part's interior from its INTERNAL prefab and seats its crew.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnIVA() {
        if (internalModel != null) return;
        var name = partInfo?.internalConfig?.GetValue("name");
        var prefab = name == null ? null : PartLoader.GetInternalPart(name);
        if (prefab == null) return;
        var copy = UnityEngine.Object.Instantiate(prefab.gameObject);
        copy.name = prefab.internalName + " interior";
        copy.SetActive(true);
        internalModel = copy.GetComponent<InternalModel>();
        internalModel.part = this;
        if (InternalSpace.Instance != null) copy.transform.SetParent(InternalSpace.Instance.transform, false);
        internalModel.SpawnCrew();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnIVA() {
        if (internalModel == null) return;
        internalModel.DespawnCrew();
        UnityEngine.Object.Destroy(internalModel.gameObject);
        internalModel = null;
    }
    /// <summary>Adds the crew member to the first free seat; its kerbal is spawned when the crew is next spawned.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddCrewmember(ProtoCrewMember crew) {
        if (protoModuleCrew.Contains(crew)) return;
        var taken = new HashSet<int>(protoModuleCrew.Select(c => c.seatIdx));
        crew.seatIdx = Enumerable.Range(0, Math.Max(CrewCapacity, protoModuleCrew.Count + 1)).First(i => !taken.Contains(i));
        protoModuleCrew.Add(crew);
        if (internalModel != null) internalModel.SitKerbalAt(crew, crew.seatIdx);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveCrewmember(ProtoCrewMember crew) {
        if (!protoModuleCrew.Remove(crew)) return;
        if (crew.seat != null) crew.seat.DespawnCrew();
        crew.seat = null;
        crew.seatIdx = -1;
    }
}

public class BaseField {
    private readonly System.Reflection.FieldInfo field;
    public readonly string name;
    internal BaseField(System.Reflection.FieldInfo field) { this.field = field; name = field.Name; }
    public object GetValue(object host) { return field.GetValue(host); }
}

/// <summary>The module's public fields by name, as KSP lists its [KSPField] fields.</summary>
public class BaseFieldList {
    private readonly object host;
    internal BaseFieldList(object host) { this.host = host; }
    public BaseField this[string name] { get { var f = host.GetType().GetField(name); return f == null ? null : new BaseField(f); } }
}

public class PartModule : MonoBehaviour {
    public Part part;
    public Vessel vessel;
    public BaseFieldList Fields { get { return new BaseFieldList(this); } }
    public string moduleName { get { return GetType().Name; } }
    /// <summary>Reads the module's MODULE node as KSP does for its [KSPField] fields: here every public field by name.</summary>
    public virtual void OnLoad(ConfigNode node) {
        foreach (var value in node.values) {
            var field = GetType().GetField(value.name);
            // Unlike KSP, which loads only fields marked [KSPField] and parses more types than
            // these, any public writable field is set here, only string, bool, float and int
            // values are read, and a bool, float or int value that is not in a valid format leaves
            // the field as it was.
            if (field == null || field.IsInitOnly) continue;
            try {
                if (field.FieldType == typeof(string)) field.SetValue(this, value.value);
                else if (field.FieldType == typeof(bool)) field.SetValue(this, bool.Parse(value.value));
                else if (field.FieldType == typeof(float)) field.SetValue(this, float.Parse(value.value, System.Globalization.CultureInfo.InvariantCulture));
                else if (field.FieldType == typeof(int)) field.SetValue(this, int.Parse(value.value, System.Globalization.CultureInfo.InvariantCulture));
            } catch (FormatException) { }
        }
    }
    public virtual void OnStart(StartState state) { }
    /// <summary>Called once every module of the vessel has started.</summary>
    public virtual void OnStartFinished(StartState state) { }
    public enum StartState { None = 0, Editor = 1, PreLaunch = 2, Landed = 4, Docked = 8, Flying = 16, Splashed = 32, SubOrbital = 64, Orbital = 128 }
}

public interface IScalarModule {
    string ScalarModuleID { get; }
    float GetScalar { get; }
    bool IsMoving();
    EventData<float, float> OnMoving { get; }
    EventData<float> OnStop { get; }
}

public class ModuleColorChanger : PartModule, IScalarModule {
    public string shaderProperty = "_EmissiveColor", moduleID = "colorChanger";
    public float animRate = 1f;
    public bool isOn;
    private Color color = Color.black;
    private float currentRateState;
    private readonly EventData<float, float> moving = new EventData<float, float>("OnMoving");
    private readonly EventData<float> stop = new EventData<float>("OnStop");
    public string ScalarModuleID { get { return moduleID; } }
    public float GetScalar { get { return currentRateState; } }
    public bool IsMoving() { return isOn ? currentRateState < 1f : currentRateState > 0f; }
    public EventData<float, float> OnMoving { get { return moving; } }
    public EventData<float> OnStop { get { return stop; } }
    private void Update() {
        if (!IsMoving()) return;
        currentRateState = Mathf.MoveTowards(currentRateState, isOn ? 1f : 0f, animRate * Time.deltaTime);
        UpdateColor();
        if (!IsMoving()) stop.Fire(currentRateState);
    }
    /// <summary>Writes the colour at the current state into the part's materials.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateColor() {
        color = new Color(currentRateState, currentRateState, currentRateState, 1f);
        if (part == null) return;
        foreach (var r in part.FindModelComponents<Renderer>())
            foreach (var m in r.sharedMaterials) if (m != null && m.HasProperty(shaderProperty)) m.SetColor(shaderProperty, color);
    }
}

public class ModuleAnimateGeneric : PartModule, IScalarModule {
    public string animationName = "", moduleID = "animateGeneric";
    public float animTime;
    private readonly EventData<float, float> moving = new EventData<float, float>("OnMoving");
    private readonly EventData<float> stop = new EventData<float>("OnStop");
    public string ScalarModuleID { get { return moduleID; } }
    public float GetScalar { get { return animTime; } }
    /// <summary>
    /// Never reports movement, and nothing here plays the animation or advances animTime, whereas
    /// KSP's module plays its part's animation and reports movement while it runs.
    /// </summary>
    public bool IsMoving() { return false; }
    public EventData<float, float> OnMoving { get { return moving; } }
    public EventData<float> OnStop { get { return stop; } }
}

public class ModuleLight : PartModule {
    public bool isOn;
    public string lightName = "";
    public List<Light> lights = new List<Light>();
    /// <summary>
    /// LightsOn and LightsOff switch only the Light components already put in lights; nothing here
    /// collects them by lightName, as KSP's module does when it starts.
    /// </summary>
    public void LightsOn() { isOn = true; foreach (var l in lights) if (l != null) l.enabled = true; }
    public void LightsOff() { isOn = false; foreach (var l in lights) if (l != null) l.enabled = false; }
}

public class PartVariant {
    public string Name = "", DisplayName = "";
    public List<Material> Materials = new List<Material>();
    public Dictionary<string, bool> InfoGameObjects = new Dictionary<string, bool>();
    public PartVariant(string name) { Name = DisplayName = name; }
}

public class ModulePartVariants : PartModule {
    public List<PartVariant> variantList = new List<PartVariant>();
    public PartVariant SelectedVariant;
    /// <summary>
    /// Applies a variant as KSP does when the player picks one: each of the part's materials that
    /// the variant defines by name takes the variant's shader and properties, and the variant's
    /// objects are switched on or off.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ApplyVariant(Part part, Transform partTransform, PartVariant variant, Material[] materials, bool skipShader, int variantIndex) {
        if (part == null || variant == null || partTransform == null) return;
        foreach (var material in materials ?? new Material[0]) {
            var template = material == null ? null : variant.Materials.FirstOrDefault(m => m != null && m.name == material.name);
            if (template == null) continue;
            if (!skipShader) material.shader = template.shader;
            material.CopyPropertiesFromMaterial(template);
        }
        foreach (var t in partTransform.GetComponentsInChildren<Transform>(true))
            if (variant.InfoGameObjects.TryGetValue(t.name, out var on)) t.gameObject.SetActive(on);
        if (part.variants != null) part.variants.SelectedVariant = variant;
        GameEvents.onVariantApplied.Fire(part, variant);
    }
    public void SetVariant(string name) {
        var variant = variantList.FirstOrDefault(v => v.Name == name);
        if (variant == null) return;
        var materials = part.FindModelComponents<Renderer>().SelectMany(r => r.sharedMaterials).Where(m => m != null).Distinct().ToArray();
        ApplyVariant(part, part.transform, variant, materials, false, variantList.IndexOf(variant));
    }
}

public class ModuleRCS : PartModule {
    public string thrusterTransformName = "RCSthruster";
    public bool rcsEnabled = true;
    public List<Transform> thrusterTransforms = new List<Transform>();
    public float[] thrustForces = new float[0];
    public override void OnStart(StartState state) {
        if (part == null) return;
        thrusterTransforms = part.FindModelTransforms(thrusterTransformName).ToList();
        thrustForces = new float[thrusterTransforms.Count];
    }
}

public class FXModuleAnimateRCS : PartModule {
    public string animationName = "";
    public float responseSpeed = 0.5f, thrustForceMult = 1f;
}

public class ModuleSeeThroughObject : PartModule {
    public string transformName = "";
    private MeshRenderer[] mrs = new MeshRenderer[0];
    public override void OnStart(StartState state) {
        if (part != null) mrs = part.FindModelComponents<MeshRenderer>().Where(r => transformName == "" || r.name == transformName).ToArray();
    }
    /// <summary>Sets the see-through opacity of the module's renderers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOpacity(float opacity) {
        foreach (var r in mrs) if (r != null) foreach (var m in r.sharedMaterials) if (m != null && m.HasProperty("_Opacity")) m.SetFloat("_Opacity", opacity);
    }
}

/// <summary>A procedural fairing: its panels are the model's objects named panel*, faded together by the editor.</summary>
public class ModuleProceduralFairing : PartModule {
    public List<ProceduralFairings.FairingPanel> Panels = new List<ProceduralFairings.FairingPanel>();
    private void Awake() { GameEvents.onVariantApplied.Add(onVariantApplied); }
    private void OnDestroy() { GameEvents.onVariantApplied.Remove(onVariantApplied); }
    public override void OnStart(StartState state) {
        Panels = part.transform.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.name.StartsWith("panel", StringComparison.OrdinalIgnoreCase))
            .Select(r => new ProceduralFairings.FairingPanel(r.gameObject)).ToList();
    }
    /// <summary>The editor makes the fairing see-through (or solid again at 1).</summary>
    public void SetOpacity(float opacity) { foreach (var panel in Panels) panel.SetOpacity(opacity); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void onVariantApplied(Part part, PartVariant variant) {
        if (part != this.part || variant == null) return;
        foreach (var panel in Panels)
            if (panel.go != null && variant.Materials.Count > 0) panel.go.GetComponent<MeshRenderer>().sharedMaterial = variant.Materials[0];
    }
}

namespace ProceduralFairings {
    public class FairingPanel {
        public GameObject go;
        private MeshRenderer mr;
        public FairingPanel(GameObject go) { this.go = go; mr = go == null ? null : go.GetComponent<MeshRenderer>(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetOpacity(float opacity) {
            if (mr != null) foreach (var m in mr.sharedMaterials) if (m != null && m.HasProperty("_Opacity")) m.SetFloat("_Opacity", opacity);
        }
    }
}

public class Vessel : MonoBehaviour {
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public bool loaded = true, packed, isEVA, LandedOrSplashed, Landed, Splashed;
    public string vesselName = "";
    public KerbalEVA evaController;
    internal int modifiedFrame = -1;
    /// <summary>A change to the vessel's parts is reported on the frame after it, once destroyed parts are gone.</summary>
    private void Update() { if (modifiedFrame >= 0 && Time.frameCount > modifiedFrame) { modifiedFrame = -1; GameEvents.onVesselWasModified.Fire(this); } }
    public List<ProtoCrewMember> GetVesselCrew() { return parts.SelectMany(p => p.protoModuleCrew).ToList(); }
    /// <summary>Spawns the interiors of every crewed part and the kerbals of their seats.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnCrew() {
        foreach (var p in parts.ToArray())
            if (p != null && p.protoModuleCrew.Count > 0) { if (p.internalModel == null) p.SpawnIVA(); else p.internalModel.SpawnCrew(); }
    }
    /// <summary>Despawns every part's interior.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnCrew() { foreach (var p in parts.ToArray()) if (p != null) p.DespawnIVA(); }
}

public static class FlightGlobals {
    public static Vessel ActiveVessel;
    public static List<Vessel> VesselsLoaded = new List<Vessel>();
    public static bool ready = true;
}

public class ShipConstruct {
    public List<Part> parts = new List<Part>();
}

public class Rigidbody : Component {
    public Vector3 velocity, angularVelocity;
    /// <summary>
    /// Reads and writes the transform's rotation directly, whereas Unity's Rigidbody moves the body
    /// in the physics engine and updates the transform only after the next physics step.
    /// </summary>
    public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
    /// <summary>
    /// Does nothing here, whereas Unity's wakes a sleeping body so that physics simulates it again;
    /// isKinematic below is only a field and switches no simulation off.
    /// </summary>
    public void WakeUp() { }
    public bool isKinematic;
}
