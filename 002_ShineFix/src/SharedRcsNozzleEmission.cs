/*
 * Drives RCS nozzle glow in flight from each thruster's current force, for parts with one
 * ModuleRCS and one FXModuleAnimateRCS. Nozzle renderers are bound lazily to their nearest or
 * parent thruster, and each thruster keeps a smoothed heat level. Every physics step, heat moves
 * toward the clamped force and is turned into an emissive colour through fixed curves.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ShineFix {
	public sealed class SharedRcsNozzleEmission:PartModule {
		ModuleRCS rcs;
		FXModuleAnimateRCS source;
		Nozzle[] nozzles;
		float[] heat;
		bool wasActive;

		void FixedUpdate() {
			if(!HighLogic.LoadedSceneIsFlight || part==null || part.packed)return;
			// After disabling, one more step runs with active false so heat drops to zero and
			// nozzles are recoloured, then updates stop.
			if(!Runtime.IsEnabled && !wasActive)return;
			if(nozzles==null)BindAuthoredClip();
			if(nozzles==null || nozzles.Length==0)return;
			bool active=Runtime.IsEnabled;
			float[] forces=rcs.thrustForces;
			// Lerp clamps the factor to 1; with responseSpeed 1 and a 0.02 s step it is 0.5, so
			// heat goes 0, 0.5, 0.75 toward a target of 1.
			float step=source.responseSpeed*25f*Time.fixedDeltaTime;
			for(int index=0;index<heat.Length;index++) {
				// Thrusters with no matching force entry, or with RCS off, aim for zero.
				float force=active && rcs.rcsEnabled && forces!=null && index<forces.Length?forces[index]:0f;
				heat[index]=active?Mathf.Lerp(heat[index],Mathf.Clamp01(force*source.thrustForceMult),step):0f;
			}
			foreach(Nozzle nozzle in nozzles) {
				if(nozzle.renderer==null || !nozzle.renderer.gameObject.activeInHierarchy)continue;
				float level=heat[nozzle.thruster];
				// Red stays 1; green, blue and alpha follow the curves, and the colour is written
				// only when it changed.
				var colour=new Color(1f,Green.Evaluate(level),Blue.Evaluate(level),Opacity.Evaluate(level));
				if(nozzle.material!=null && nozzle.material.GetColor(Emission)!=colour)
					nozzle.material.SetColor(Emission,colour);
			}
			wasActive=active;
		}

		void BindAuthoredClip() {
			rcs=part.Modules.OfType<ModuleRCS>().FirstOrDefault();
			source=part.Modules.OfType<FXModuleAnimateRCS>().FirstOrDefault();
			if(rcs==null || source==null) {
				// An empty array means binding is not retried for this part.
				nozzles=new Nozzle[0];
				return;
			}
			// With no thruster transforms yet, nozzles stays null and binding is retried next
			// step.
			if(rcs.thrusterTransforms==null || rcs.thrusterTransforms.Count==0)return;
			Transform[] thrusters=rcs.thrusterTransforms.ToArray();
			Animation[] animations=part.FindModelAnimators(source.animationName);
			nozzles=new Nozzle[0];
			// Needs at least two thrusters, one animation and one of the two listed animation
			// names.
			if(thrusters.Length<2 || animations.Length!=1)return;
			if(source.animationName!="BrickEMM" && source.animationName!="DiamondEMM")return;
			nozzles=part.FindModelComponents<Renderer>()
				.Where(renderer=>renderer.name.StartsWith("Nozzle",StringComparison.Ordinal) &&
					renderer.sharedMaterial!=null && renderer.sharedMaterial.HasProperty(Emission))
				.Select(renderer=>new Nozzle{renderer=renderer,
					thruster=FindThruster(renderer,thrusters),material=renderer.material})
				.ToArray();
			// Heat is sized to the thruster count, so every bound thruster index is valid.
			heat=new float[thrusters.Length];
		}

		/// <summary>
		/// A thruster that is a parent of the renderer wins; otherwise the nearest by squared
		/// distance from the mesh centre, defaulting to 0.
		/// </summary>
		static int FindThruster(Renderer renderer,Transform[] thrusters) {
			var filter=renderer.GetComponent<MeshFilter>();
			Vector3 centre=filter!=null && filter.sharedMesh!=null?
				renderer.transform.TransformPoint(filter.sharedMesh.bounds.center):
				renderer.bounds.center;
			int best=0;
			float bestDistance=float.PositiveInfinity;
			for(int index=0;index<thrusters.Length;index++) {
				if(renderer.transform.IsChildOf(thrusters[index]))return index;
				float distance=(centre-thrusters[index].position).sqrMagnitude;
				if(distance<bestDistance) {
					bestDistance=distance;
					best=index;
				}
			}
			return best;
		}

		static readonly int Emission=Shader.PropertyToID("_EmissiveColor");
		static readonly AnimationCurve Green=new AnimationCurve(
			new Keyframe(0f,0f,0f,0f),
			new Keyframe(0.330007f,0f,0.822183f,0.822183f),
			new Keyframe(0.669993f,0.559062f,1.811932f,1.811932f),
			new Keyframe(0.869993f,0.954962f,1.162965f,1.162965f),
			new Keyframe(1f,1f,0.346431f,0.346431f));
		static readonly AnimationCurve Blue=new AnimationCurve(
			new Keyframe(0f,0f,0f,0f),
			new Keyframe(0.669993f,0f,0f,0f),
			new Keyframe(0.869993f,0f,3.845951f,3.845951f),
			new Keyframe(1f,1f,7.691903f,7.691903f));
		static readonly AnimationCurve Opacity=new AnimationCurve(
			new Keyframe(0f,0f,1.492553f,1.492553f),
			new Keyframe(0.669993f,1f,0.746276f,0.746276f),
			new Keyframe(1f,1f,0f,0f));

		sealed class Nozzle {
			internal Renderer renderer;
			internal int thruster;
			internal Material material;
		}
	}
}
