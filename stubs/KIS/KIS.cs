// Stand-in for the KIS mod (assembly KIS): an inventory item that a kerbal equips, written from the
// members ShineFix reaches by reflection and patches (not copied from KIS). Equipping an item that
// is worn as a model puts a copy of the part's model on the kerbal; unequipping takes it off.
using System.Linq;
using UnityEngine;

namespace KIS {
    public class KIS_Item {
        public enum ActorType { API, Player, PhysicalGrab }
        public AvailablePart availablePart;
        public KerbalEVA owner;
        public GameObject equippedGameObj;
        public bool equipped;
        public Part equippedPart { get; private set; }
        public KIS_Item(AvailablePart availablePart, KerbalEVA owner) { this.availablePart = availablePart; this.owner = owner; }
        /// <summary>Wears the item: its model, without the part, sits at the kerbal's head.</summary>
        public void Equip(ActorType actorType) {
            if (equipped || owner == null || availablePart == null) return;
            var model = availablePart.partPrefab.transform.Find("model");
            equippedGameObj = Object.Instantiate(model.gameObject);
            equippedGameObj.name = availablePart.name;
            var head = owner.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "bn_neck") ?? owner.transform;
            equippedGameObj.transform.SetParent(head, false);
            equippedGameObj.SetActive(true);
            equipped = true;
        }
        public void Unequip(ActorType actorType) {
            if (!equipped) return;
            if (equippedGameObj != null) Object.Destroy(equippedGameObj);
            equippedGameObj = null;
            equippedPart = null;
            equipped = false;
        }
    }
}
