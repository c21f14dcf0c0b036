using UnityEngine;

namespace BrineTix {

/// <summary>
/// A hero abyss strike in flight: the thrown flask. It starts hidden at the
/// caster and moves only when the release fires, so the body, the light and
/// the hit never part. Released, it flies on MiraFlaskFlight: same origin,
/// same path, same speed.
/// </summary>
public sealed class AbyssThrow : MonoBehaviour {

	Transform hand;
	float height;
	float wait;
	float flight;
	Vector3 destination;
	Renderer view;

	public Vector3 Destination { get { return destination; } }
	public bool Released { get; private set; }

	public void Launch(Transform caster, float casterHeight, Vector3 to,
			float delay, float seconds) {
		hand = caster;
		height = casterHeight;
		destination = to;
		wait = delay;
		flight = seconds;
		view = GetComponent<Renderer>();
		// Nothing rests at the hand: the vial only becomes visible at release.
		if (view) view.enabled = false;
		// The flask is placed at the origin even while hidden, so it starts at the caster and not
		// wherever it was spawned.
		transform.position = Origin();
		// A zero or negative delay releases within this call, before any frame runs.
		if (wait <= 0) Release();
	}

	// The throw leaves at three quarters of the caster's height, a little ahead.
	Vector3 Origin() {
		// With no caster, or a destroyed one, the flask keeps its current position.
		if (!hand) return transform.position;
		return hand.position + Vector3.up * height * 0.75f + hand.forward * 0.25f;
	}

	void Update() {
		if (Released || Time.timeScale == 0) return;
		wait -= Time.deltaTime;
		if (wait <= 0) Release();
	}

	void Release() {
		Released = true;
		// The origin is taken again at release, because the caster may have moved during the wait.
		Vector3 origin = Origin();
		transform.position = origin;
		if (view) view.enabled = true;
		gameObject.AddComponent<MiraFlaskFlight>()
			.Launch(origin, destination, flight);
	}

}

}
