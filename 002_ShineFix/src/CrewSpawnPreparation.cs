/*
 * Pre-builds inactive copies of crew avatar prefabs during flight, so that crew spawns for the
 * active vessel's interior seats can take a ready clone instead of instantiating one. A Harmony
 * patch sends the single GameObject Instantiate call in ProtoCrewMember._Spawn through Take,
 * together with the crew member. Take records per-prefab demand and hands out a queued clone when
 * preparation is enabled and the camera is outside the interior. Update stages at most one clone
 * per frame into the pool furthest below its share of Capacity. ResetPrepared discards everything
 * when the vessel changes or preparation turns off, and a Kerbal.Awake prefix turns any wake
 * during staging into a failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace ShineFix
{
	// Stages inactive clones of the crew prefabs used by the active vessel's IVA
	// seats while the camera is outside the interior, and hands them to the native
	// crew spawn in place of a fresh Instantiate.
	internal sealed class CrewSpawnPreparation : MonoBehaviour
	{
		// Total number of staged clones across all prefabs.
		private const int Capacity = 32;
		/// <summary>
		/// The latest awakened instance. Take reaches it statically because Take is called from
		/// patched native code that holds no reference to the component.
		/// </summary>
		private static CrewSpawnPreparation current;
		// Set once the transpiler has found the single native Instantiate call.
		internal static bool patchReady;
		/// <summary>
		/// True only around the staging Instantiate in Update, so the Kerbal.Awake prefix counts
		/// only wakes caused by that call.
		/// </summary>
		internal static bool staging;
		/// <summary>
		/// Read before and after the staging Instantiate; any increase means a Kerbal woke under
		/// the inactive parent.
		/// </summary>
		internal static int stagingAwakes;
		/// <summary>
		/// Vessel that the staged clones and demand belong to. A different active vessel makes both
		/// Take and Update discard them.
		/// </summary>
		private Vessel vessel;
		private GameObject root;
		/// <summary>
		/// Clones queued across all pools, compared against Capacity. Take decrements it for every
		/// dequeued entry, including destroyed ones it skips.
		/// </summary>
		private int count;
		/// <summary>
		/// Set by a staging failure. ResetPrepared does not clear it, so preparation stays off for
		/// this component's lifetime.
		/// </summary>
		private bool failed;
		internal int prepared, takenPrepared, nativeInstantiations, discarded;
		internal double preparationMs;

		private static bool Enabled
		{
			get
			{
				return Runtime.IsEnabled && Runtime.Options.prepareCrewSpawns
					&& patchReady && HighLogic.LoadedSceneIsFlight;
			}
		}

		private void Awake()
		{
			current = this;
		}

		/// <summary>
		/// Any null link from seat to prop, model, part and vessel gives false, as does a part on a
		/// vessel other than the active one.
		/// </summary>
		private static bool ActiveSeat(ProtoCrewMember crew)
		{
			var seat = crew == null ? null : crew.seat;
			return seat != null && seat.internalProp != null
				&& seat.internalProp.internalModel != null
				&& seat.internalProp.internalModel.part != null
				&& seat.internalProp.internalModel.part.vessel == FlightGlobals.ActiveVessel;
		}

		/// <summary>
		/// Also false when no CameraManager exists, so nothing is handed out or staged then.
		/// </summary>
		private static bool External()
		{
			return CameraManager.Instance != null
				&& CameraManager.Instance.currentCameraMode != CameraManager.CameraMode.IVA
				&& CameraManager.Instance.currentCameraMode != CameraManager.CameraMode.Internal;
		}

		/// <summary>
		/// Demand is updated on every eligible call, even while preparation is disabled, so Update
		/// already knows which prefabs are wanted once it turns on.
		/// </summary>
		internal static GameObject Take(GameObject prefab, ProtoCrewMember crew)
		{
			var owner = current;
			// These spawns skip the bookkeeping and are not counted as native instantiations.
			if (owner == null || !HighLogic.LoadedSceneIsFlight || !ActiveSeat(crew))
				return Instantiate(prefab);
			if (owner.vessel != FlightGlobals.ActiveVessel)
			{
				owner.ResetPrepared();
				owner.vessel = FlightGlobals.ActiveVessel;
			}
			Pool pool;
			if (!owner.pools.TryGetValue(prefab, out pool))
			{
				pool = new Pool { prefab = prefab };
				owner.pools.Add(prefab, pool);
			}
			Pool previous;
			// Each crew member counts toward one pool only. For example, a crew member first seen
			// with prefab A and later with prefab B leaves A at 0 and B at 1, and repeat calls
			// with the same pool change nothing.
			if (!owner.crewPools.TryGetValue(crew, out previous) || previous != pool)
			{
				if (previous != null) previous.demand--;
				pool.demand++;
				owner.crewPools[crew] = pool;
			}
			if (Enabled && !owner.failed && External())
				while (pool.ready.Count > 0)
				{
					// Null entries, meaning clones destroyed elsewhere, are dropped but still
					// lower count. If the queue runs out, the native path below runs.
					var candidate = pool.ready.Dequeue();
					owner.count--;
					if (candidate == null) continue;
					// Leaving the inactive root lets the clone become active in the hierarchy, so
					// initialization held back by that parent runs here.
					candidate.transform.SetParent(null, false);
					owner.takenPrepared++;
					return candidate;
				}
			owner.nativeInstantiations++;
			return Instantiate(prefab);
		}

		private void Update()
		{
			// Turning preparation off or switching vessel discards the staged state once, then
			// Update idles until both conditions hold again.
			if (!Enabled || FlightGlobals.ActiveVessel != vessel)
			{
				if (count > 0 || pools.Count > 0)
				{
					ResetPrepared();
					vessel = FlightGlobals.ActiveVessel;
				}
				return;
			}
			if (failed || !External() || FlightDriver.Pause || pools.Count == 0
				|| count >= Capacity)
				return;
			// Picks the pool whose ready count lags furthest behind its share of Capacity. With
			// demands 3 and 1 the shares are 24 and 8; with 10 and 7 ready the deficits are 14 and
			// 1, so the first pool gets the clone. Because best starts at 0, a pool at or above
			// its share is never chosen.
			Pool neediest = null;
			float best = 0;
			int totalDemand = 0;
			foreach (var pool in pools.Values)
				totalDemand += Mathf.Max(0, pool.demand);
			foreach (var pool in pools.Values)
			{
				if (pool.prefab == null || pool.demand <= 0) continue;
				// A template with several seat classes gets capacity in proportion to
				// queued demand instead of the first prefab filling the global cap.
				float desired = (float)Capacity * pool.demand / Mathf.Max(1, totalDemand);
				float deficit = desired - pool.ready.Count;
				if (deficit > best)
				{
					best = deficit;
					neediest = pool;
				}
			}
			if (neediest == null) return;
			if (root == null)
			{
				// The inactive parent keeps staged clones from waking.
				root = new GameObject("ShineFix prepared crew (inactive)");
				root.SetActive(false);
				root.transform.SetParent(transform, false);
			}
			var start = Stopwatch.GetTimestamp();
			GameObject clone = null;
			try
			{
				staging = true;
				int awakes = stagingAwakes;
				clone = Instantiate(neediest.prefab, root.transform, false);
				// Any Kerbal initialization during staging means the prefab changed.
				var kerbal = clone.GetComponent<Kerbal>();
				if (kerbal == null || kerbal.InPart != null || clone.activeInHierarchy || stagingAwakes != awakes)
					throw new InvalidOperationException("Native prefab initialized while staging");
				neediest.ready.Enqueue(clone);
				count++;
				prepared++;
				// Cleared so the catch block does not destroy a clone that is already queued.
				clone = null;
			}
			catch (Exception error)
			{
				// Any exception, including one from Instantiate itself, disables preparation and
				// discards every staged clone.
				failed = true;
				if (clone != null) Destroy(clone);
				ResetPrepared();
				Debug.LogWarning("[ShineFix] Crew preparation disabled: " + error.Message);
			}
			finally
			{
				staging = false;
				// Adds elapsed ticks converted to milliseconds, whether or not staging succeeded.
				preparationMs += (double)(Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency;
			}
		}

		// Discards all staged clones and the demand bookkeeping.
		internal void ResetPrepared()
		{
			// Destroying root destroys every clone still parented to it. Clones already handed out
			// were unparented in Take and survive.
			discarded += count;
			count = 0;
			pools.Clear();
			crewPools.Clear();
			if (root != null) { Destroy(root); root = null; }
		}

		private void OnDestroy()
		{
			ResetPrepared();
			if (current == this) current = null;
		}

		/// <summary>
		/// One pool per prefab. Demand is the number of crew members whose latest eligible spawn
		/// used this prefab.
		/// </summary>
		private sealed class Pool
		{
			internal GameObject prefab;
			internal int demand;
			internal readonly Queue<GameObject> ready = new Queue<GameObject>();
		}

		private readonly Dictionary<GameObject, Pool> pools = new Dictionary<GameObject, Pool>();
		private readonly Dictionary<ProtoCrewMember, Pool> crewPools =
			new Dictionary<ProtoCrewMember, Pool>();
	}

	[HarmonyPatch(typeof(ProtoCrewMember), "_Spawn")]
	internal static class PreparedCrewInstantiate
	{
		/// <summary>
		/// Patches only when exactly one matching Instantiate call exists. Otherwise the body is
		/// returned unchanged and patchReady stays false, which keeps Enabled false.
		/// </summary>
		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		{
			var source = new List<CodeInstruction>(instructions);
			int calls = 0;
			foreach (var instruction in source)
				if (IsInstantiate(instruction)) calls++;
			if (calls != 1)
			{
				Debug.LogWarning("[ShineFix] Native crew Instantiate changed; preparation inactive.");
				return source;
			}
			CrewSpawnPreparation.patchReady = true;
			var output = new List<CodeInstruction>();
			foreach (var instruction in source)
				if (!IsInstantiate(instruction)) output.Add(instruction);
				else
				{
					// The prefab remains the first argument; the crew member is added
					// as an explicit second argument.
					var load = new CodeInstruction(OpCodes.Ldarg_0);
					load.labels.AddRange(instruction.labels);
					load.blocks.AddRange(instruction.blocks);
					output.Add(load);
					output.Add(new CodeInstruction(OpCodes.Call,
						AccessTools.Method(typeof(CrewSpawnPreparation), nameof(CrewSpawnPreparation.Take))));
				}
			return output;
		}

		/// <summary>
		/// Matches only a direct call to the one-parameter generic
		/// Object.Instantiate&lt;GameObject&gt;. Overloads with a parent or position are not
		/// counted.
		/// </summary>
		private static bool IsInstantiate(CodeInstruction instruction)
		{
			var method = instruction.operand as MethodInfo;
			return instruction.opcode == OpCodes.Call && method != null
				&& method.DeclaringType == typeof(UnityEngine.Object) && method.Name == "Instantiate"
				&& method.IsGenericMethod && method.GetGenericArguments()[0] == typeof(GameObject)
				&& method.GetParameters().Length == 1;
		}
	}

	[HarmonyPatch(typeof(Kerbal), "Awake")]
	internal static class ObservePreparedCrewAwake
	{
		/// <summary>
		/// Runs for every Kerbal.Awake, but only wakes occurring while staging is set change the
		/// counter.
		/// </summary>
		private static void Prefix()
		{
			if (CrewSpawnPreparation.staging) CrewSpawnPreparation.stagingAwakes++;
		}
	}
}
