/*
 * Changes the crew order a KerbalSeat sees while it finishes starting up in flight, on parts that
 * have one seat module per crew slot and either no INTERNAL node name or the name "Placeholder".
 * The prefix finds the crew member whose seatIdx equals this seat's position among the part's seat
 * modules and moves that member to the front of protoModuleCrew. It passes the member and its old
 * index to the finalizer through __state. The finalizer then puts the member back, so the list's
 * order is only changed while OnStartFinished runs.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace ShineFix
{
    [HarmonyPatch(typeof(KerbalSeat), "OnStartFinished")]
    internal static class ExternalSeatLaunch
    {
        /// <summary>
        /// Holds the moved member and its old index; a default value with a null member means
        /// nothing was moved and the finalizer does nothing.
        /// </summary>
        private struct ReorderedCrew
        {
            internal ProtoCrewMember member;
            internal int index;
        }

        private static bool Prefix(KerbalSeat __instance, ref ReorderedCrew __state)
        {
            Part part = __instance.part;
            if (!Runtime.IsEnabled || !HighLogic.LoadedSceneIsFlight || part == null
                || part.protoModuleCrew == null || part.protoModuleCrew.Count == 0)
            {
                return true;
            }

            List<KerbalSeat> seats = part.FindModulesImplementing<KerbalSeat>();
            // Seat modules are matched to seatIdx values by position, so the seat count must equal
            // crew capacity; for example, two seats on a three-crew part leaves the original
            // untouched.
            if (seats.Count < 2 || seats.Count != part.CrewCapacity)
            {
                return true;
            }
            if (part.partInfo == null || part.partInfo.partConfig == null)
            {
                return true;
            }
            ConfigNode internalNode = part.partInfo.partConfig.GetNode("INTERNAL");
            string internalName = internalNode == null ? null : internalNode.GetValue("name");
            if (!string.IsNullOrEmpty(internalName) && internalName != "Placeholder")
            {
                return true;
            }

            int seatIndex = seats.IndexOf(__instance);
            if (seatIndex < 0)
            {
                return true;
            }
            List<ProtoCrewMember> crew = part.protoModuleCrew;
            HashSet<int> claimed = new HashSet<int>();
            int seatedIndex = -1;
            // Any seatIdx that is out of range or claimed twice drops the whole adjustment; for
            // example, two members both on seat 1 let the original run with the list unchanged.
            for (int i = 0; i < crew.Count; i++)
            {
                int claimedSeat = crew[i].seatIdx;
                if (claimedSeat < 0 || claimedSeat >= seats.Count || !claimed.Add(claimedSeat))
                {
                    return true;
                }
                if (claimedSeat == seatIndex)
                {
                    seatedIndex = i;
                }
            }
            // The seat claims are valid but none is for this seat, so OnStartFinished is skipped
            // for it.
            if (seatedIndex < 0)
            {
                return false;
            }

            // A member already at index 0 needs no move, so __state stays default.
            if (seatedIndex > 0)
            {
                // Present the controlling seat's crew member as the first element without
                // resetting its seat or visibility state.
                ProtoCrewMember seated = crew[seatedIndex];
                crew.RemoveAt(seatedIndex);
                crew.Insert(0, seated);
                __state = new ReorderedCrew { member = seated, index = seatedIndex };
            }
            return true;
        }

        /// <summary>
        /// Harmony runs this even when the prefix or original throws, and returning __exception
        /// unchanged passes that exception on.
        /// </summary>
        private static System.Exception Finalizer(
            KerbalSeat __instance, ReorderedCrew __state, System.Exception __exception)
        {
            if (__state.member != null)
            {
                List<ProtoCrewMember> crew = __instance.part.protoModuleCrew;
                // The move is undone only if the member is still first and the list is long
                // enough: crew [A,B,C] with C moved from 2 became [C,A,B], and removing at 0 then
                // inserting at 2 gives [A,B,C] again.
                if (crew != null && crew.Count > __state.index
                    && object.ReferenceEquals(crew[0], __state.member))
                {
                    crew.RemoveAt(0);
                    crew.Insert(__state.index, __state.member);
                }
            }
            return __exception;
        }
    }
}
