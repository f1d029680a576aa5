/*
 * Switches Unity shadow projection to StableFit during flight while the option is on, and restores
 * the earlier value when it turns off or the component is destroyed.
 */
using UnityEngine;

namespace ShineFix {
	sealed class ShadowStability:MonoBehaviour {
		ShadowProjection original;
		bool owned;
		bool attempted;

		void Update() {
			// During a FreeIva session nothing is applied or released.
			if(Runtime.FreeIvaSessionActive)return;
			bool wanted=Runtime.Options!=null && Runtime.Options.enabled &&
				Runtime.Options.stableShadowProjection && HighLogic.LoadedSceneIsFlight;
			if(!wanted) {
				Release();
				attempted=false;
				return;
			}
			// Applies once per enabled stretch; attempted resets when the option is off.
			if(attempted)return;
			attempted=true;
			original=QualitySettings.shadowProjection;
			if(original==ShadowProjection.StableFit)return;
			QualitySettings.shadowProjection=ShadowProjection.StableFit;
			owned=true;
		}

		void Release() {
			// A projection changed elsewhere after the switch is left alone.
			if(owned && QualitySettings.shadowProjection==ShadowProjection.StableFit)
				QualitySettings.shadowProjection=original;
			owned=false;
		}

		void OnDestroy() {
			Release();
		}
	}
}
