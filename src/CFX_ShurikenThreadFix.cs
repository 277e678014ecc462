using UnityEngine;
using System.Collections;

public class CFX_ShurikenThreadFix : MonoBehaviour {
	private ParticleSystem[] systems;

	/// <summary>
	/// Each enable stops and clears all child systems, then replays them one frame later so every
	/// effect starts fresh from zero.
	/// </summary>
	void OnEnable() {
		systems = GetComponentsInChildren<ParticleSystem>();

		//Here we shut down and clear all particles on every child Particle System in this object
		foreach(ParticleSystem system in systems) {
			system.Stop(true);
			system.Clear(true);
		}

		//Then we start a coroutine to wait for one frame to pass
		StartCoroutine("WaitFrame");
	}
	
	IEnumerator WaitFrame() {
		//Wait for the next frame
		yield return null;

		//Then we loop through all the particle systems and start playing them from 0
		foreach(ParticleSystem system in systems) {
			system.Play(true);
		}
	}
}
