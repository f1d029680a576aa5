/*
 * Owns a list of materials and destroys each one still alive when this component is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ShineFix {
	sealed class SourceMaterialLease:MonoBehaviour {
		internal readonly List<Material> materials=new List<Material>();

		void OnDestroy() {
			foreach(Material material in materials)
				if(material!=null)Destroy(material);
		}
	}
}
