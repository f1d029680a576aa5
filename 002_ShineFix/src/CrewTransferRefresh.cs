/*
 * Limits the interior refresh after a crew transfer to the source and destination parts when the
 * transfer qualifies, and keeps the vessel-wide despawn and respawn otherwise. Harmony transpilers
 * in MoveCrewTo and waitAndCompleteTransfer route their single Vessel.DespawnCrew and
 * Vessel.SpawnCrew calls to Begin and Finish, passing the transfer along. Begin records a
 * qualifying transfer instead of despawning, and Finish, or LateUpdate if the transfer object is
 * destroyed first, completes it by spawning only the destination seat's avatar. Transfer events
 * are also journaled per crew member for CompleteBatch. PortraitReady and a gallery prefix refresh
 * portraits without the gallery's own transfer handling.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ShineFix
{
	// Refreshes only the interiors of the two parts a crew transfer touches instead
	// of despawning and respawning every internal of the vessel. When a transfer is
	// not eligible, the native vessel-wide methods run.
	internal static class CrewTransferInstructions
	{
		/// <summary>
		/// Patches only when exactly one call to the named Vessel method exists, otherwise
		/// returning the body unchanged. Any replacement other than "Begin" sets the finish flag,
		/// and the targeted path needs both flags.
		/// </summary>
		internal static IEnumerable<CodeInstruction> Replace(IEnumerable<CodeInstruction> input,
			string name, string replacement)
		{
			var source = new List<CodeInstruction>(input);
			var call = AccessTools.Method(typeof(Vessel), name);
			var native = AccessTools.Method(typeof(CrewTransferRefresh), replacement);
			int count = 0;
			foreach (var instruction in source) if (instruction.Calls(call)) count++;
			if (count != 1)
			{
				Debug.LogWarning("[ShineFix] Native crew transfer shape changed; preserving " + name);
				return source;
			}
			if (replacement == "Begin") CrewTransferRefresh.beginPatchReady = true;
			else CrewTransferRefresh.finishPatchReady = true;
			var output = new List<CodeInstruction>();
			foreach (var instruction in source)
				if (!instruction.Calls(call)) output.Add(instruction);
				else
				{
					// The vessel stays first on the stack for the pristine native
					// method; the transfer is added as an explicit second argument.
					var load = new CodeInstruction(OpCodes.Ldarg_0);
					load.labels.AddRange(instruction.labels);
					load.blocks.AddRange(instruction.blocks);
					output.Add(load);
					output.Add(new CodeInstruction(OpCodes.Call, native));
				}
			return output;
		}
	}

	[HarmonyPatch(typeof(CrewTransfer), "MoveCrewTo")]
	internal static class TargetedCrewDespawn
	{
		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		{
			return CrewTransferInstructions.Replace(instructions, "DespawnCrew", "Begin");
		}
	}

	[HarmonyPatch(typeof(CrewTransfer), "waitAndCompleteTransfer")]
	internal static class TargetedCrewSpawn
	{
		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		{
			return CrewTransferInstructions.Replace(instructions, "SpawnCrew", "Finish");
		}
	}

	internal sealed class CrewTransferRefresh : MonoBehaviour
	{
		/// <summary>
		/// One crew movement, with the frame on which it was recorded.
		/// </summary>
		private sealed class Change
		{
			internal ProtoCrewMember crew;
			internal Part from, to;
			internal int frame;
		}

		private static CrewTransferRefresh current;
		private InteriorView view;
		/// <summary>
		/// Transfers whose despawn Begin skipped, waiting for Finish or for LateUpdate.
		/// </summary>
		private readonly Dictionary<CrewTransfer, Change> native = new Dictionary<CrewTransfer, Change>();
		/// <summary>
		/// Latest transfer event per crew member; a later move of the same crew member overwrites
		/// the earlier one.
		/// </summary>
		private readonly Dictionary<ProtoCrewMember, Change> journal = new Dictionary<ProtoCrewMember, Change>();
		/// <summary>
		/// Crew whose destination Complete handled; PortraitReady acts once per entry.
		/// </summary>
		private readonly HashSet<ProtoCrewMember> portraitPending = new HashSet<ProtoCrewMember>();
		private readonly List<CrewTransfer> retired = new List<CrewTransfer>();
		/// <summary>
		/// Private fields read by reflection. If any lookup fails, For returns null and Allowed
		/// rejects every transfer.
		/// </summary>
		private static readonly FieldInfo Source = AccessTools.Field(typeof(PartItemTransfer), "srcPart");
		private static readonly FieldInfo Target = AccessTools.Field(typeof(CrewTransfer), "tgtPart");
		private static readonly FieldInfo Crew = AccessTools.Field(typeof(CrewTransfer), "crew");
		internal int targetedTransfers, avatarSpawns, nativeFallbacks;
		internal static bool beginPatchReady, finishPatchReady;

		private void Awake()
		{
			current = this;
			view = GetComponent<InteriorView>();
			GameEvents.onCrewTransferred.Add(Transferred);
		}

		/// <summary>
		/// Journals the move and marks both parts changed for the InteriorView whether or not the
		/// transfer qualifies.
		/// </summary>
		private void Transferred(GameEvents.HostedFromToAction<ProtoCrewMember, Part> e)
		{
			if (e.host == null) return;
			journal[e.host] = new Change { crew = e.host, from = e.from, to = e.to, frame = Time.frameCount };
			Touch(e.from);
			Touch(e.to);
		}

		private void Touch(Part part)
		{
			if (view != null && part != null) view.CrewChanged(part);
		}

		/// <summary>
		/// A null InteriorInUse delegate means no part is protected.
		/// </summary>
		private static bool Protected(Part part)
		{
			return part != null && part.internalModel != null
				&& Runtime.InteriorInUse != null && Runtime.InteriorInUse(part.internalModel);
		}

		/// <summary>
		/// Requires the move to be already reflected in the crew lists: present in the destination,
		/// absent from the source, both parts on this active vessel, and the camera outside the
		/// interior.
		/// </summary>
		private static bool Allowed(Change c, Vessel vessel)
		{
			return Runtime.IsEnabled && Runtime.Options.targetedCrewTransfers
				&& HighLogic.LoadedSceneIsFlight && vessel != null
				&& vessel == FlightGlobals.ActiveVessel && c != null && c.crew != null
				&& c.from != null && c.to != null && c.from != c.to && c.from.vessel == vessel
				&& c.to.vessel == vessel && c.to.protoModuleCrew.Contains(c.crew)
				&& !c.from.protoModuleCrew.Contains(c.crew)
				&& !Protected(c.from) && !Protected(c.to) && CameraManager.Instance != null
				&& CameraManager.Instance.currentCameraMode != CameraManager.CameraMode.IVA
				&& CameraManager.Instance.currentCameraMode != CameraManager.CameraMode.Internal;
		}

		private static Change For(CrewTransfer transfer)
		{
			return Source != null && Target != null && Crew != null
				? new Change { crew = Crew.GetValue(transfer) as ProtoCrewMember, from = Source.GetValue(transfer) as Part, to = Target.GetValue(transfer) as Part, frame = Time.frameCount }
				: null;
		}

		/// <summary>
		/// Adds the prepareCrewSpawns option and both patch flags to Allowed, checked against the
		/// active vessel.
		/// </summary>
		internal static bool PreservePortraits(GameEvents.HostedFromToAction<ProtoCrewMember, Part> change)
		{
			return Runtime.Options != null && Runtime.Options.prepareCrewSpawns
				&& beginPatchReady && finishPatchReady
				&& Allowed(new Change { crew = change.host, from = change.from, to = change.to }, FlightGlobals.ActiveVessel);
		}

		/// <summary>
		/// If the transfer does not qualify, the native vessel-wide despawn runs; a qualifying
		/// transfer is recorded and nothing is despawned.
		/// </summary>
		internal static void Begin(Vessel vessel, CrewTransfer transfer)
		{
			var c = For(transfer);
			if (current == null || !beginPatchReady || !finishPatchReady || !Allowed(c, vessel))
			{
				if (current != null) current.nativeFallbacks++;
				vessel.DespawnCrew();
				return;
			}
			current.native[transfer] = c;
			current.targetedTransfers++;
		}

		/// <summary>
		/// Only transfers recorded by Begin skip SpawnCrew, so each transfer is either fully native
		/// or fully targeted.
		/// </summary>
		internal static void Finish(Vessel vessel, CrewTransfer transfer)
		{
			Change c;
			if (current == null || !current.native.TryGetValue(transfer, out c))
			{
				vessel.SpawnCrew();
				return;
			}
			current.native.Remove(transfer);
			// Dropping the journal entry keeps CompleteBatch from completing the same move again.
			current.journal.Remove(c.crew);
			current.Complete(c);
		}

		/// <summary>
		/// Does nothing unless the crew member is still in the destination. A part without an
		/// interior gets its whole IVA spawned; otherwise only the crew member's own seat gets an
		/// avatar.
		/// </summary>
		private void Complete(Change c)
		{
			if (c.to == null || c.crew == null || !c.to.protoModuleCrew.Contains(c.crew)) return;
			portraitPending.Add(c.crew);
			try
			{
				if (c.to.internalModel == null)
				{
					c.to.SpawnIVA();
				}
				else
				{
					// Only the assigned destination seat may be mutated.
					var seat = c.crew.seat;
					// Throwing sends control to the catch block, which rebuilds the destination
					// interior through Recover.
					if (seat == null || seat.crew != c.crew || !c.to.internalModel.seats.Contains(seat))
						throw new InvalidOperationException("Native destination seat changed");
					if (seat.kerbalRef == null)
					{
						seat.SpawnCrew();
						avatarSpawns++;
					}
					// Checked after any spawn, so an existing avatar placed in another part also
					// fails.
					if (c.crew.KerbalRef == null || c.crew.KerbalRef.InPart != c.to)
						throw new InvalidOperationException("Native destination avatar missing");
				}
			}
			catch (Exception error)
			{
				Debug.LogWarning("[ShineFix] Local crew refresh: " + error.Message);
				StartCoroutine(Recover(c.to));
			}
			// Runs after success and failure alike.
			Touch(c.to);
		}

		// Once a pending actor is ready, resets its seat's portrait camera and
		// refreshes the portrait gallery for the active vessel.
		internal static void PortraitReady(Kerbal actor)
		{
			// Remove both tests and consumes the pending mark, so only the first ready call per
			// crew member acts.
			if (current == null || actor == null || actor.protoCrewMember == null
				|| !current.portraitPending.Remove(actor.protoCrewMember)) return;
			var seat = actor.protoCrewMember.seat;
			if (seat != null && seat.kerbalRef == actor && seat.portraitCamera != null)
			{
				seat.UpdatePortraitOffset();
				seat.portraitCamera.transform.localRotation = seat.portraitCameraInitialRotation;
			}
			var gallery = KSP.UI.Screens.Flight.KerbalPortraitGallery.Instance;
			if (gallery != null && actor.InPart != null && actor.InPart.vessel == FlightGlobals.ActiveVessel)
				gallery.StartRefresh(actor.InPart.vessel);
		}

		private IEnumerator Recover(Part part)
		{
			// The part is checked again after the wait because it may be destroyed in between.
			if (part == null) yield break;
			part.DespawnIVA();
			// Wait one frame before respawning the interior.
			yield return null;
			if (part != null) part.SpawnIVA();
			Touch(part);
		}

		/// <summary>
		/// Removes every journal entry for this vessel but uses only those no more than one frame
		/// old. An entry from frame 100 is used at frame 101 and dropped at frame 102.
		/// </summary>
		internal IEnumerator CompleteBatch(Vessel vessel)
		{
			// Select only the movements journaled within the last frame.
			var batch = new List<Change>();
			var consumed = new List<ProtoCrewMember>();
			foreach (var item in journal)
			{
				if (item.Value.to == null || item.Value.to.vessel != vessel) continue;
				consumed.Add(item.Key);
				if (Time.frameCount - item.Value.frame <= 1) batch.Add(item.Value);
			}
			foreach (var crew in consumed) journal.Remove(crew);
			// An empty batch, or any move that does not qualify, falls back to a full despawn, one
			// frame of waiting, and a respawn.
			bool allowed = batch.Count > 0;
			foreach (var movement in batch) if (!Allowed(movement, vessel)) allowed = false;
			if (!allowed)
			{
				nativeFallbacks++;
				vessel.DespawnCrew();
				yield return null;
				vessel.SpawnCrew();
				yield break;
			}
			yield return null;
			foreach (var movement in batch)
			{
				targetedTransfers++;
				Complete(movement);
			}
		}

		internal void ResetPending()
		{
			native.Clear(); journal.Clear(); portraitPending.Clear();
		}

		// Completes targeted transfers whose native transfer object was destroyed
		// before it reached Finish.
		private void LateUpdate()
		{
			if (native.Count == 0) return;
			retired.Clear();
			// Destroyed transfers compare equal to null through Unity's equality yet remain usable
			// as dictionary keys.
			foreach (var item in native) if (item.Key == null) retired.Add(item.Key);
			foreach (var key in retired)
			{
				var movement = native[key];
				native.Remove(key);
				journal.Remove(movement.crew);
				Complete(movement);
			}
		}

		private void OnDestroy()
		{
			// Unsubscribes so the static event no longer reaches this component.
			GameEvents.onCrewTransferred.Remove(Transferred);
			ResetPending();
			if (current == this) current = null;
		}
	}

	// For an eligible transfer, the gallery's own crew-transferred handling is
	// replaced by a plain refresh for the active vessel.
	[HarmonyPatch(typeof(KSP.UI.Screens.Flight.KerbalPortraitGallery), "onCrewTransferred")]
	internal static class PreserveUnchangedCrewPortraits
	{
		private static readonly MethodInfo Refresh =
			AccessTools.Method(typeof(KSP.UI.Screens.Flight.KerbalPortraitGallery), "StartRefresh");

		private static bool Prefix(KSP.UI.Screens.Flight.KerbalPortraitGallery __instance,
			GameEvents.HostedFromToAction<ProtoCrewMember, Part> __0)
		{
			// __0 is the transfer event. If StartRefresh is not found or the transfer does not
			// qualify, the gallery's own handler runs; otherwise returning false skips it.
			if (Refresh == null || !CrewTransferRefresh.PreservePortraits(__0)) return true;
			Refresh.Invoke(__instance, new object[] { FlightGlobals.ActiveVessel });
			return false;
		}
	}
}
