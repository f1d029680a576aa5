// Stand-in for the FreeIva mod (assembly FreeIva): the members the ShineFix bridge calls, written
// from the bridge's calls (not copied from FreeIva). A kerbal buckles and unbuckles, moves between
// internal models, and hatches open, close and connect to the facing hatch of an attached part.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FreeIva {
    /// <summary>The unbuckled kerbal's body.</summary>
    public class KerbalIvaController : MonoBehaviour {
        public ProtoCrewMember ActiveKerbal;
        public bool WearingHelmet, IsOnLadder, relativeMovement = true;
        public Transform CameraAnchor;
        public Rigidbody KerbalRigidbody;
        public bool UseRelativeMovement() { return relativeMovement; }
    }

    public class KerbalIvaAddon : MonoBehaviour {
        public static KerbalIvaAddon Instance;
        public bool buckled = true;
        public KerbalIvaController KerbalIva;
        public ProtoCrewMember ActiveKerbal;
        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }
        /// <summary>Leaves the seat: the crew member's body appears in its current interior.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Unbuckle() {
            if (!buckled || ActiveKerbal == null || KerbalIva == null) return;
            buckled = false;
            KerbalIva.ActiveKerbal = ActiveKerbal;
            KerbalIva.gameObject.SetActive(true);
        }
        /// <summary>Sits back down: the body is put away.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuckleInternal() {
            if (buckled) return;
            buckled = true;
            if (KerbalIva != null) KerbalIva.gameObject.SetActive(false);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCameraChange(CameraManager.CameraMode mode) { if (mode != CameraManager.CameraMode.IVA) BuckleInternal(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnVesselChange(Vessel vessel) { BuckleInternal(); }
    }

    public class FreeIva : MonoBehaviour {
        public static InternalModuleFreeIva CurrentInternalModuleFreeIva;
        public static Part CurrentPart;
        /// <summary>Moves the unbuckled kerbal into the part's interior.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetCurrentPart(Part part) {
            CurrentPart = part;
            CurrentInternalModuleFreeIva = part == null || part.internalModel == null ? null : InternalModuleFreeIva.GetForModel(part.internalModel);
        }
    }

    public class InternalModuleFreeIva : MonoBehaviour {
        private static readonly List<InternalModuleFreeIva> all = new List<InternalModuleFreeIva>();
        public InternalModel internalModel, SecondaryInternalModel;
        public List<FreeIvaHatch> Hatches = new List<FreeIvaHatch>();
        private void Awake() { all.Add(this); if (internalModel == null) internalModel = GetComponent<InternalModel>(); }
        private void OnDestroy() { all.Remove(this); }
        public static InternalModuleFreeIva GetForModel(InternalModel model) { return model == null ? null : all.FirstOrDefault(m => m != null && m.internalModel == model); }
        /// <summary>Finds the model's hatches and refreshes their connections.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshInternals() {
            Hatches = internalModel == null ? new List<FreeIvaHatch>() : internalModel.GetComponentsInChildren<FreeIvaHatch>(true).ToList();
            foreach (var hatch in Hatches) hatch.RefreshConnection();
        }
    }

    public class FreeIvaHatch : MonoBehaviour {
        public InternalModel internalModel;
        /// <summary>The attach node of the part that this hatch faces; the hatch connects through it.</summary>
        public string attachNodeId = "";
        public bool IsOpen;
        private FreeIvaHatch _connectedHatch;
        public FreeIvaHatch ConnectedHatch { get { return _connectedHatch; } }
        private void Awake() { if (internalModel == null) internalModel = GetComponentInParent<InternalModel>(); }
        /// <summary>
        /// Connects to the hatch of the attached part that faces back through the same attach
        /// node, or to nothing when that part is gone or has no such hatch.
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
