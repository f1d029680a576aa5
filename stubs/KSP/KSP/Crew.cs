// Stand-in for KSP's crew: ProtoCrewMember, the IVA Kerbal, the EVA KerbalEVA, internal models and
// seats, external seats, crew transfers, portraits and the editor's crew manifest. Written from
// what the plug-in calls (not copied from KSP). Methods that the plug-in patches are kept out of
// inlining.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using KSP.UI.Screens.Flight;

public class ProtoCrewMember {
    public enum KerbalSuit { Default, Vintage, Future, Slim }
    public enum KerbalType { Crew, Applicant, Unowned, Tourist }
    public string name = "";
    public KerbalSuit suit;
    public KerbalType type;
    public bool hasHelmetOn = true;
    public int seatIdx = -1;
    public InternalSeat seat;
    public Kerbal KerbalRef;
    public ConfigNode InventoryNode;
    /// <summary>The IVA kerbal prefab that _Spawn instantiates; the host sets it as KSP loads its crew art.</summary>
    public static GameObject kerbalPrefab;
    public ProtoCrewMember(string name) { this.name = name; }
    public ProtoCrewMember(ProtoCrewMember source) {
        name = source.name; suit = source.suit; type = source.type; hasHelmetOn = source.hasHelmetOn;
        seatIdx = source.seatIdx; seat = source.seat; KerbalRef = source.KerbalRef; InventoryNode = source.InventoryNode;
    }
    public string GetKerbalEVAPartName() {
        switch (suit) { case KerbalSuit.Vintage: return "kerbalEVAVintage"; case KerbalSuit.Future: return "kerbalEVAFuture"; case KerbalSuit.Slim: return "kerbalEVASlimSuit"; default: return "kerbalEVA"; }
    }
    public static Kerbal Spawn(ProtoCrewMember crew) { return crew._Spawn(); }
    /// <summary>Instantiates the IVA kerbal for this crew member.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Kerbal _Spawn() {
        var go = UnityEngine.Object.Instantiate<GameObject>(kerbalPrefab);
        go.name = name;
        go.SetActive(true);
        var kerbal = go.GetComponent<Kerbal>();
        kerbal.protoCrewMember = this;
        kerbal.crewMemberName = name;
        KerbalRef = kerbal;
        return kerbal;
    }
}

public class InternalSpace : MonoBehaviour {
    public static InternalSpace Instance;
    /// <summary>Internal space is a separate copy of the world; here both share the origin of this object.</summary>
    public static Vector3 InternalToWorld(Vector3 p) { return Instance == null ? p : Instance.transform.TransformPoint(p); }
    public static Quaternion InternalToWorld(Quaternion r) { return Instance == null ? r : Instance.transform.rotation * r; }
    private void Awake() { Instance = this; }
}

/// <summary>A module of an internal model, loaded from the INTERNAL config's MODULE node.</summary>
public class InternalModule : MonoBehaviour {
    public InternalProp internalProp;
    public InternalModel internalModel;
    public virtual void OnLoad(ConfigNode node) { }
}

public class InternalProp : MonoBehaviour {
    public InternalModel internalModel;
}

[Serializable]
public class InternalSeat {
    public string seatTransformName = "";
    public Transform seatTransform;
    public InternalProp internalProp;
    public ProtoCrewMember crew;
    public Kerbal kerbalRef;
    public bool allowCrewHelmet = true;
    public Vector3 kerbalOffset = Vector3.zero, kerbalScale = Vector3.one;
    public Camera portraitCamera;
    public Quaternion portraitCameraInitialRotation = Quaternion.identity;
    public Vector3 portraitOffset;
    /// <summary>Spawns the seat's crew member and sits it on the seat.</summary>
    public void SpawnCrew() {
        if (crew == null || kerbalRef != null || seatTransform == null) return;
        kerbalRef = ProtoCrewMember.Spawn(crew);
        kerbalRef.transform.SetParent(seatTransform, false);
        kerbalRef.transform.localPosition = kerbalOffset;
        kerbalRef.transform.localRotation = Quaternion.identity;
        kerbalRef.InPart = internalProp != null && internalProp.internalModel != null ? internalProp.internalModel.part : null;
        if (portraitCamera != null) kerbalRef.kerbalCam = portraitCamera;
    }
    public void DespawnCrew() {
        if (kerbalRef != null) UnityEngine.Object.Destroy(kerbalRef.gameObject);
        if (crew != null && crew.KerbalRef == kerbalRef) crew.KerbalRef = null;
        kerbalRef = null;
    }
    public void UpdatePortraitOffset() { if (portraitCamera != null) portraitCamera.transform.localPosition = portraitOffset; }
}

public class InternalModel : MonoBehaviour {
    public string internalName = "";
    public ConfigNode internalConfig;
    public Part part;
    public List<InternalSeat> seats = new List<InternalSeat>();
    public List<InternalProp> props = new List<InternalProp>();
    public Transform FindModelTransform(string name) { return transform.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name); }
    private void Awake() { Initialize(); }
    /// <summary>Finds the seats' transforms by name in the model, as KSP does when it loads an INTERNAL and when it spawns one.</summary>
    public void Initialize() {
        foreach (var seat in seats) {
            if (!string.IsNullOrEmpty(seat.seatTransformName)) seat.seatTransform = FindModelTransform(seat.seatTransformName);
            if (seat.internalProp == null) { seat.internalProp = seat.seatTransform?.GetComponentInParent<InternalProp>() ?? gameObject.GetComponent<InternalProp>() ?? gameObject.AddComponent<InternalProp>(); }
            seat.internalProp.internalModel = this;
        }
    }
    /// <summary>Assigns the crew member to the seat; the kerbal is spawned by SpawnCrew.</summary>
    public void SitKerbalAt(ProtoCrewMember crew, int index) {
        if (index < 0 || index >= seats.Count) return;
        var seat = seats[index];
        seat.crew = crew; crew.seat = seat; crew.seatIdx = index;
    }
    /// <summary>Seats the part's crew and spawns the kerbals of seats that have none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnCrew() {
        if (part == null) return;
        foreach (var crew in part.protoModuleCrew) {
            if (crew.seat == null || !seats.Contains(crew.seat)) SitKerbalAt(crew, crew.seatIdx);
            if (crew.seat != null && seats.Contains(crew.seat)) crew.seat.SpawnCrew();
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnCrew() {
        foreach (var seat in seats) seat.DespawnCrew();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { }
}

/// <summary>
/// The IVA kerbal. KSP's Start schedules the portrait's completion through a lambda that the
/// plug-in patches by its compiled name, &lt;Start&gt;b__46_0: Start must stay this type's member
/// number 46 (counting fields, nested types and methods in declaration order from 0), and the
/// lambda must use only this instance.
/// </summary>
public class Kerbal : MonoBehaviour {
    public enum States { NO_SIGNAL, ALIVE, DEAD, BAILED_OUT }
    public const int PortraitReady = 3;
    public ProtoCrewMember protoCrewMember;
    public string crewMemberName = "";
    public Part InPart;
    public Transform headTransform;
    public Transform eyeTransform;
    public Transform helmetTransform;
    public Camera kerbalCam;
    public GameObject helmet;
    public float courage = 0.5f;
    public float stupidity = 0.5f;
    public bool isBadass;
    public bool veteran;
    public ProtoCrewMember.KerbalType crewType;
    public float portraitWidth = 128f;
    public float portraitHeight = 128f;
    public int portraitDepth = 24;
    public float portraitNearClip = 0.01f;
    public float portraitFieldOfView = 60f;
    public Vector3 portraitOffset;
    public float blinkInterval = 4f;
    public float lookAroundInterval = 6f;
    public bool showHelmet = true;
    public bool randomizeOnStartup;
    public float expressionTime;
    public float panicLevel;
    public float whee;
    public float gee;
    public States rosterState = States.ALIVE;
    public Renderer[] headRenderers = new Renderer[0];
    public Renderer[] bodyRenderers = new Renderer[0];
    public Animator animator;
    public Animation animationComponent;
    public string seatIdleClip = "idle";
    public int avatarUpdates;
    public bool portraitSetUp;
    private KerbalPortrait portrait;
    private RenderTexture avatarTexture;
    private bool visibleInPortrait;
    private int state;
    private Coroutine updateCoroutine;
    public void ShowHelmet(bool show) { showHelmet = show; if (helmet != null) helmet.SetActive(show); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
    /// <summary>Sets up the portrait; its completion is the lambda below, run a frame later.</summary>
    private IEnumerator SetupPortrait(Action completed) { yield return null; completed(); }
    /// <summary>Keeps the portrait camera rendering only while the portrait is shown.</summary>
    private IEnumerator UpdateAvatar() { while (true) { avatarUpdates++; if (kerbalCam != null) kerbalCam.enabled = visibleInPortrait; yield return null; } }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() {
        state = (int)States.ALIVE;
        StartCoroutine(SetupPortrait(() => {
            avatarTexture = new RenderTexture((int)portraitWidth, (int)portraitHeight, portraitDepth);
            portraitSetUp = true;
            state = PortraitReady;
            updateCoroutine = StartCoroutine(UpdateAvatar());
        }));
    }
    internal RenderTexture AvatarTexture { get { return avatarTexture; } }
    /// <summary>A kerbal woken after its portrait was set up takes up its avatar updates again.</summary>
    private void OnEnable() { if (state == PortraitReady && updateCoroutine == null) updateCoroutine = StartCoroutine(UpdateAvatar()); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisibleInPortrait(bool visible) { visibleInPortrait = visible; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { }
}

public class KFSMState {
    public string name;
    public KFSMState(string name) { this.name = name; }
}
public class KFSMEvent {
    public string name;
    public KFSMState GoToStateOnEvent;
    public KFSMEvent(string name) { this.name = name; }
}
public class KerbalFSM {
    public bool Started;
    public KFSMState CurrentState;
    public void StartFSM(KFSMState start) { CurrentState = start; Started = true; }
}

public class KerbalAnimationState {
    public string animationName = "";
    public float start, end = 1f;
}
public class KerbalAnimationManager {
    public KerbalAnimationState idle, walkFwd, walkBack, run, strafeLeft, strafeRight, suspendedIdle, ladderIdle, ladderClimb, ladderDescend, seatIdle;
}

/// <summary>
/// The EVA kerbal: its state machine is set up when it starts, and each fixed update it reads the
/// EVA keys (HandleMovementInput), turns toward its target heading (UpdateHeading) and holds or
/// frees its anchor (AnchorUpdate). With EVA_ROTATE_ON_MOVE, the left and right keys turn the
/// kerbal; without it they move it sideways.
/// </summary>
public class KerbalEVA : PartModule {
    public KerbalFSM fsm;
    public KFSMState st_idle_gr, st_idle_b_gr, st_walk_acd, st_walk_fps, st_run_acd, st_run_fps, st_bound_gr_acd, st_bound_gr_fps, st_heading_acquire, st_swim_idle, st_swim_fwd, st_bound_fl, st_idle_fl;
    public KFSMEvent On_bound_fall, On_bound_land;
    public KerbalAnimationManager Animations;
    public bool JetpackDeployed, OnALadder, isRagdoll, CharacterFrameMode, CharacterFrameModeToggle, anchored;
    public Vector3 fUp = Vector3.up;
    public float walkSpeed = 0.8f, runSpeed = 2.2f, ladderClimbSpeed = 0.6f, turnRate = 90f;
    public Transform helmetTransform, neckRingTransform, JetpackTransform, BackpackTransform, BackpackStTransform, StorageTransform, StorageSlimTransform, ChuteJetpackTransform, ChuteStTransform, ChuteContainerTransform;
    public RenderTexture AvatarTexture;
    private KerbalPortrait portrait;
    private Camera kerbalPortraitCamera;
    private Vector3 tgtFwd, tgtUp, packTgtRPos, cmdRot, moveDirection;
    private float deltaHdg;
    private bool manualAxisControl;
    private void Start() {
        fsm = new KerbalFSM();
        st_idle_gr = new KFSMState("Idle (Grounded)"); st_idle_b_gr = new KFSMState("Idle (Grounded, bound)");
        st_walk_acd = new KFSMState("Walk (Arcade)"); st_walk_fps = new KFSMState("Walk (FPS)"); st_run_acd = new KFSMState("Run (Arcade)"); st_run_fps = new KFSMState("Run (FPS)");
        st_bound_gr_acd = new KFSMState("Bound (Arcade)"); st_bound_gr_fps = new KFSMState("Bound (FPS)"); st_heading_acquire = new KFSMState("Heading acquire");
        st_swim_idle = new KFSMState("Swim (Idle)"); st_swim_fwd = new KFSMState("Swim (fwd)"); st_bound_fl = new KFSMState("Bound (Floating)"); st_idle_fl = new KFSMState("Idle (Floating)");
        On_bound_fall = new KFSMEvent("Bound fall") { GoToStateOnEvent = st_bound_fl };
        On_bound_land = new KFSMEvent("Bound land") { GoToStateOnEvent = st_idle_gr };
        tgtFwd = transform.forward; tgtUp = transform.up;
        if (kerbalPortraitCamera == null) kerbalPortraitCamera = GetComponentInChildren<Camera>(true);
        fsm.StartFSM(st_idle_gr);
    }
    private void FixedUpdate() {
        if (fsm == null || !fsm.Started || vessel == null || vessel != FlightGlobals.ActiveVessel) return;
        HandleMovementInput();
        UpdateHeading();
        AnchorUpdate();
        transform.position += moveDirection * Time.fixedDeltaTime;
    }
    private static float Key(KeyBinding key) { return key.GetKey() ? 1f : 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleMovementInput() {
        bool locked = FlightDriver.Pause || InputLockManager.IsLocked(ControlTypes.EVA_INPUT);
        float forward = locked ? 0f : Key(GameSettings.EVA_forward) - Key(GameSettings.EVA_back);
        float side = locked ? 0f : Key(GameSettings.EVA_right) - Key(GameSettings.EVA_left);
        tgtUp = fUp;
        if (GameSettings.EVA_ROTATE_ON_MOVE && side != 0f) {
            tgtFwd = Quaternion.AngleAxis(side * turnRate * Time.fixedDeltaTime, fUp) * transform.forward;
            side = 0f;
        }
        var move = transform.forward * forward + transform.right * side;
        moveDirection = move.sqrMagnitude > 0f ? move.normalized * walkSpeed : Vector3.zero;
        if (fsm.CurrentState == st_idle_gr || fsm.CurrentState == st_walk_fps || fsm.CurrentState == st_walk_acd)
            fsm.CurrentState = moveDirection == Vector3.zero ? st_idle_gr : CharacterFrameMode ? st_walk_fps : st_walk_acd;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHeading() {
        deltaHdg = Vector3.SignedAngle(Vector3.ProjectOnPlane(transform.forward, fUp), Vector3.ProjectOnPlane(tgtFwd, fUp), fUp);
        float step = Mathf.Clamp(deltaHdg, -turnRate * Time.fixedDeltaTime, turnRate * Time.fixedDeltaTime);
        if (Mathf.Abs(step) > 0.0001f) transform.rotation = Quaternion.AngleAxis(step, fUp) * transform.rotation;
        if (part != null && part.Rigidbody != null) part.Rigidbody.angularVelocity = fUp * (step * Mathf.Deg2Rad / Time.fixedDeltaTime);
    }
    /// <summary>An idle kerbal is anchored in place; moving frees it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AnchorUpdate() {
        if (fsm.CurrentState == st_idle_gr || fsm.CurrentState == st_idle_b_gr) anchored = true;
        else RemoveRBAnchor();
    }
    private void RemoveRBAnchor() { anchored = false; }
}

/// <summary>An external seat: once the vessel has started, it boards the first crew member of its part.</summary>
public class KerbalSeat : PartModule {
    public string seatPivotName = "SeatPivot";
    public ProtoCrewMember occupant;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartFinished(PartModule.StartState state) {
        occupant = part != null && part.protoModuleCrew.Count > 0 ? part.protoModuleCrew[0] : null;
    }
}

public class PartItemTransfer : MonoBehaviour {
    protected Part srcPart;
}

/// <summary>
/// Moves a crew member from its part to another part of the vessel: the crew lists change, every
/// interior is despawned, the transfer is announced, and a frame later the crew is spawned again.
/// </summary>
public class CrewTransfer : PartItemTransfer {
    private Part tgtPart;
    private ProtoCrewMember crew;
    public static CrewTransfer Create(Part source, ProtoCrewMember crew) {
        var transfer = new GameObject("CrewTransfer").AddComponent<CrewTransfer>();
        transfer.srcPart = source;
        transfer.crew = crew;
        return transfer;
    }
    /// <summary>The player picks the destination part.</summary>
    public void Transfer(Part target) { MoveCrewTo(target); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void MoveCrewTo(Part target) {
        tgtPart = target;
        srcPart.RemoveCrewmember(crew);
        tgtPart.AddCrewmember(crew);
        srcPart.vessel.DespawnCrew();
        GameEvents.onCrewTransferred.Fire(new GameEvents.HostedFromToAction<ProtoCrewMember, Part>(crew, srcPart, tgtPart));
        StartCoroutine(CompleteNextFrame());
    }
    private IEnumerator CompleteNextFrame() { yield return null; waitAndCompleteTransfer(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void waitAndCompleteTransfer() {
        tgtPart.vessel.SpawnCrew();
        Destroy(gameObject);
    }
}

public class PartCrewManifest {
    public uint PartID;
    /// <summary>The crew by seat; an empty seat holds null.</summary>
    public List<ProtoCrewMember> crew = new List<ProtoCrewMember>();
    public void GetPartCrew(ref ProtoCrewMember[] result) {
        if (result == null || result.Length != crew.Count) result = new ProtoCrewMember[crew.Count];
        for (int i = 0; i < crew.Count; ++i) result[i] = crew[i];
    }
}

public class VesselCrewManifest {
    public List<PartCrewManifest> parts = new List<PartCrewManifest>();
    public PartCrewManifest GetPartCrewManifest(uint craftID) { return parts.FirstOrDefault(p => p.PartID == craftID); }
}

public static class ShipConstruction {
    public static VesselCrewManifest ShipManifest;
}

namespace KSP.UI {
    public class CrewAssignmentDialog : MonoBehaviour {
        public static CrewAssignmentDialog Instance;
        public VesselCrewManifest CurrentManifestUnsafe;
    }
}

namespace KSP.UI.Screens.Flight {
    public class KerbalPortrait : MonoBehaviour {
        public Kerbal crewMember;
        public KerbalEVA crewEVAMember;
        public RawImage portrait;
    }
    public class RawImage {
        public Texture texture;
    }
    /// <summary>
    /// The crew portraits of the active vessel: one KerbalPortrait for each crew member whose
    /// kerbal (or EVA kerbal) exists, showing that kerbal's avatar texture. A reset drops every
    /// portrait; a refresh, asked for or due to a crew change, rebuilds them on the next update.
    /// </summary>
    public class KerbalPortraitGallery : MonoBehaviour {
        public static KerbalPortraitGallery Instance;
        public List<KerbalPortrait> Portraits = new List<KerbalPortrait>();
        public int resets, refreshes;
        private bool pending = true;
        private void Awake() { Instance = this; GameEvents.onCrewTransferred.Add(onCrewTransferred); GameEvents.onVesselChange.Add(StartReset); }
        private void OnDestroy() { GameEvents.onCrewTransferred.Remove(onCrewTransferred); GameEvents.onVesselChange.Remove(StartReset); if (Instance == this) Instance = null; }
        public void StartReset(Vessel vessel) { resets++; foreach (var p in Portraits) if (p != null) Destroy(p.gameObject); Portraits.Clear(); pending = true; }
        public void StartRefresh(Vessel vessel) { refreshes++; pending = true; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void onCrewTransferred(GameEvents.HostedFromToAction<ProtoCrewMember, Part> data) { StartReset(data.to?.vessel); }
        private void Update() {
            var vessel = FlightGlobals.ActiveVessel;
            Portraits.RemoveAll(p => p == null || p.crewMember == null && p.crewEVAMember == null);
            if (vessel == null) return;
            foreach (var crew in vessel.GetVesselCrew()) {
                var kerbal = crew.KerbalRef;
                var eva = vessel.isEVA ? vessel.evaController : null;
                if (kerbal == null && eva == null) continue;
                var portrait = Portraits.Find(p => p.crewMember == kerbal && p.crewEVAMember == eva);
                if (portrait == null && pending) {
                    portrait = new GameObject("KerbalPortrait " + crew.name).AddComponent<KerbalPortrait>();
                    portrait.transform.SetParent(transform, false);
                    portrait.crewMember = kerbal;
                    portrait.crewEVAMember = eva;
                    portrait.portrait = new RawImage();
                    Portraits.Add(portrait);
                }
                if (portrait != null) portrait.portrait.texture = eva != null ? eva.AvatarTexture : kerbal.AvatarTexture;
            }
            pending = false;
        }
    }
}
