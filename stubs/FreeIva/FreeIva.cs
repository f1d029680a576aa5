// Stand-in for the FreeIva mod (assembly FreeIva): the members the ShineFix bridge calls, written
// from the bridge's calls (not copied from FreeIva). In IVA, the kerbal unbuckles into a body that
// walks with the EVA keys through its part's interior; hatches open and close and connect to the
// facing hatch of the attached part; the kerbal moves between internal models and buckles again.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FreeIva {
    /// <summary>The unbuckled kerbal's body: it walks (or runs with shift) relative to where its camera anchor looks.</summary>
    public class KerbalIvaController : MonoBehaviour {
        public ProtoCrewMember ActiveKerbal;
        public bool WearingHelmet, IsOnLadder, relativeMovement = true;
        public float walkSpeed = 0.8f, runSpeed = 2.2f;
        public Transform CameraAnchor;
        public Rigidbody KerbalRigidbody;
        public bool UseRelativeMovement() { return relativeMovement; }
        private void FixedUpdate() {
            float forward = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
            float side = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
            float speed = Input.GetKey(KeyCode.LeftShift) ? runSpeed : walkSpeed;
            var look = CameraAnchor == null ? transform : CameraAnchor;
            var flat = Vector3.ProjectOnPlane(look.forward, transform.up).normalized;
            var right = Vector3.Cross(transform.up, flat);
            KerbalRigidbody.velocity = IsOnLadder ? transform.up * forward * speed : (flat * forward + right * side) * speed;
            transform.position += KerbalRigidbody.velocity * Time.fixedDeltaTime;
        }
    }

    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class KerbalIvaAddon : MonoBehaviour {
        public static KerbalIvaAddon Instance;
        public bool buckled = true;
        public KerbalIvaController KerbalIva;
        /// <summary>The kerbal whose IVA view is shown; the player picks it as KSP's IVA camera does.</summary>
        public ProtoCrewMember ActiveKerbal;
        private CameraManager.CameraMode lastMode;
        private void Awake() {
            Instance = this;
            var body = new GameObject("KerbalIva");
            body.SetActive(false);
            KerbalIva = body.AddComponent<KerbalIvaController>();
            KerbalIva.KerbalRigidbody = body.AddComponent<Rigidbody>();
            KerbalIva.CameraAnchor = new GameObject("CameraAnchor").transform;
            KerbalIva.CameraAnchor.SetParent(body.transform, false);
            KerbalIva.CameraAnchor.localPosition = new Vector3(0, 0.6f, 0);
            GameEvents.onVesselChange.Add(OnVesselChange);
        }
        private void OnDestroy() {
            GameEvents.onVesselChange.Remove(OnVesselChange);
            if (KerbalIva != null) Destroy(KerbalIva.gameObject);
            if (Instance == this) Instance = null;
        }
        private void Update() {
            var mode = CameraManager.Instance == null ? CameraManager.CameraMode.Flight : CameraManager.Instance.currentCameraMode;
            if (mode != lastMode) { lastMode = mode; OnCameraChange(mode); }
        }
        /// <summary>Leaves the seat: the body stands where the kerbal sat, in its part's interior.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Unbuckle() {
            var kerbal = ActiveKerbal == null ? null : ActiveKerbal.KerbalRef;
            if (!buckled || kerbal == null || kerbal.InPart == null) return;
            buckled = false;
            KerbalIva.ActiveKerbal = ActiveKerbal;
            KerbalIva.transform.SetPositionAndRotation(kerbal.transform.position, kerbal.transform.rotation);
            KerbalIva.gameObject.SetActive(true);
            FreeIva.SetCurrentPart(kerbal.InPart);
        }
        /// <summary>Sits back down: the body is put away.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuckleInternal() {
            if (buckled) return;
            buckled = true;
            KerbalIva.gameObject.SetActive(false);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCameraChange(CameraManager.CameraMode mode) { if (mode != CameraManager.CameraMode.IVA) BuckleInternal(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnVesselChange(Vessel vessel) { BuckleInternal(); }
    }

    public class FreeIva : MonoBehaviour {
        public static InternalModuleFreeIva CurrentInternalModuleFreeIva;
        public static Part CurrentPart;
        /// <summary>The body has walked into the part's interior.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetCurrentPart(Part part) {
            CurrentPart = part;
            CurrentInternalModuleFreeIva = part == null || part.internalModel == null ? null : InternalModuleFreeIva.GetForModel(part.internalModel);
        }
    }

    /// <summary>FreeIva's module on an internal model: its hatches come from the HATCH nodes of its config.</summary>
    public class InternalModuleFreeIva : InternalModule {
        private static readonly List<InternalModuleFreeIva> all = new List<InternalModuleFreeIva>();
        public InternalModel SecondaryInternalModel;
        public List<FreeIvaHatch> Hatches = new List<FreeIvaHatch>();
        public override void OnLoad(ConfigNode node) {
            foreach (var hatchNode in node.GetNodes("HATCH")) {
                var hatch = new GameObject("hatch " + hatchNode.GetValue("attachNodeId")).AddComponent<FreeIvaHatch>();
                hatch.transform.SetParent(transform, false);
                hatch.attachNodeId = hatchNode.GetValue("attachNodeId") ?? "";
                hatch.internalModel = internalModel;
                Hatches.Add(hatch);
            }
        }
        private void Awake() { all.Add(this); if (internalModel == null) internalModel = GetComponent<InternalModel>(); }
        private void OnDestroy() { all.Remove(this); }
        public static InternalModuleFreeIva GetForModel(InternalModel model) { return model == null ? null : all.FirstOrDefault(m => m != null && m.internalModel == model); }
        /// <summary>Finds the model's hatches again and refreshes their connections.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshInternals() {
            Hatches = internalModel == null ? new List<FreeIvaHatch>() : internalModel.GetComponentsInChildren<FreeIvaHatch>(true).ToList();
            foreach (var hatch in Hatches) hatch.RefreshConnection();
        }
    }

    public class FreeIvaHatch : InternalModule {
        /// <summary>The attach node of the part that this hatch faces; the hatch connects through it.</summary>
        public string attachNodeId = "";
        public bool IsOpen;
        private FreeIvaHatch _connectedHatch;
        public FreeIvaHatch ConnectedHatch { get { return _connectedHatch; } }
        /// <summary>
        /// Connects to the hatch of the part attached at this hatch's node that faces back through
        /// that part's node, or to nothing when no part is attached there or it has no such hatch.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshConnection() {
            FreeIvaHatch found = null;
            var part = internalModel == null ? null : internalModel.part;
            var other = part == null ? null : part.FindAttachNode(attachNodeId)?.attachedPart;
            if (other != null && other.internalModel != null) {
                var back = other.attachNodes.FirstOrDefault(n => n.attachedPart == part)?.id;
                found = other.internalModel.GetComponentsInChildren<FreeIvaHatch>(true).FirstOrDefault(h => h.attachNodeId == back);
            }
            _connectedHatch = found;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetOpened(bool open) { IsOpen = open; }
    }
}
