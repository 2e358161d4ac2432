/*
 * Each frame, a short ray from the camera finds what the player is looking at and the crosshair is
 * updated to match. Pressing activate on a tagged target starts an activation, which may run as a
 * timed channel coroutine that freezes movement until it finishes or aborts. The camera's
 * near-plane point is tested against sea level to switch underwater effects, and ocean volume
 * fades with height above the sea. gaze writes hitData, passTarg and newTarg, which activatePart
 * and UpdateCH then read in the same Update.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class playerBrain : MonoBehaviour {
	[SerializeField] private float oceanSoundFadeStart = 10f;
	[SerializeField] private float oceanSoundFade = 10f;
	[SerializeField] private float maxOceanVolume = 0.75f;
	/// <summary>
	/// Vertical offset for the submersion test; the water plane is also raised by twice this while
	/// submerged.
	/// </summary>
	private float waterBump = 0.15f;
	public Collider lastTarg;
	public GameObject passTarg;
	RaycastHit hitData;
	private bool newTarg = true;
	public GameObject activePart;
	/// <summary>
	/// Layer mask passed to the gaze raycast.
	/// </summary>
	private int activatableLayer = 1208486657;
	[SerializeField] public Transform cameraTransform;
	public playercontrol pc;
	Animator a;
	[SerializeField] private AudioSource emergeSound;
	[SerializeField] private AudioSource submergeSound;
	public bool submerged;
	[SerializeField] private string activatableTag;
	[SerializeField] private AudioSource oceanSound;
	[SerializeField] private AudioLowPassFilter lpf;
	[SerializeField] private Camera cam;
	[SerializeField] private ParticleSystem submersionEffect;
	[SerializeField] private ParticleSystem unsubmersionEffect;
	Coroutine currentChannel;

	private bool _channelling;

	void Start() {

		// PlayerPrefs.GetInt returns 0 for a missing key, so these effects are removed unless the
		// option was saved as nonzero.
		if (PlayerPrefs.GetInt("SSAO") == 0) {
			Destroy(GetComponent("ScreenSpaceAmbientOcclusion"));
		}
		if (PlayerPrefs.GetInt("AA") == 0) {
			Destroy(GetComponent("Antialiasing"));
		}
		a = GetComponentInChildren<Animator>();
		pc = transform.root.GetComponent<playercontrol>();
	}

	// Update is called once per frame
	void Update() {
		// gaze must run before activatePart and CHControl, because both read the hit and target it
		// writes.
		if (!pc.spectating) {
			gaze();
			activatePart();
		}
		CHControl();
		ManageSubmersion();
		ManageWaveAudio();
	}

	void ManageWaveAudio() {
		// Worked example: a wave strength of 0.5 gives clamp01(1.0)*2 = 2, so height counts
		// double; a strength of 1.5 or more gives 0 and keeps full volume.
		float dist = Mathf.Clamp01(1f - GMData.GMDataScript.GetMaxWaveStrength(transform.position) + 0.5f) * 2f;
		// MoveTowards removes up to oceanSoundFadeStart, so scaled heights of 10 or less are full
		// volume. A scaled height of 15 gives (15-10)/10 = 0.5, so half of maxOceanVolume.
		float mult = Mathf.Lerp(1f, 0f, Mathf.MoveTowards(Mathf.Abs(transform.position.y - GMData.GMDataScript.GetBaseSeaLevel()) * dist, 0f, oceanSoundFadeStart) / oceanSoundFade);
		mult *= maxOceanVolume;
		// Volume changes by at most deltaTime/3 per frame, so a fade from 0 to 1 takes about three
		// seconds.
		oceanSound.volume = Mathf.MoveTowards(oceanSound.volume, mult, Time.deltaTime / 3f);
	}

	void ManageSubmersion() {
		Vector3 point = cameraTransform.position + cameraTransform.forward * cam.nearClipPlane;
		GMData.GMDataScript.playerHeight = point.y;
		if (submerged) {
			// Leaving needs the point 0.2 above sea level, but entering only needs it 0.15 below.
			// This gap keeps the state from flickering at the surface.
			point.y -= (waterBump + 0.05f);
			if (GMData.GMDataScript.GetAboveSeaLevel(point)) {
				submersionEffect.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmittingAndClear);
				unsubmersionEffect.Play();
				GMData.GMDataScript.waterPlane.localPosition = Vector3.zero;
				GMData.GMDataScript.SetUnderwaterMode(false);
				submerged = false;
				if (!emergeSound.isPlaying) {
					emergeSound.Play();
				}
				lpf.enabled = false;
			}
		}
		else {
			point.y -= waterBump;
			if (!GMData.GMDataScript.GetAboveSeaLevel(point)) {
				GMData.GMDataScript.waterPlane.localPosition = Vector3.up * (waterBump * 2f);
				submersionEffect.Play();
				unsubmersionEffect.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmittingAndClear);
				GMData.GMDataScript.SetUnderwaterMode(true);
				submerged = true;
				if (!submergeSound.isPlaying) {
					submergeSound.Play();
				}
				lpf.enabled = true;
			}
		}
	}

	public void CHControl() {
		// newTarg is true only on the frame the gazed collider changes, so the crosshair is
		// refreshed once per new target.
		if (newTarg) {
			UpdateCH();
		}
	}

	public void UpdateCH() {
		// While channelling the coroutine owns the crosshair spin, so normal crosshair effects are
		// skipped.
		if (channelling) {
			return;
		}

		if (passTarg) {
			if (hitData.collider.CompareTag(activatableTag)) {
				Activatable activatable = passTarg.GetComponent<Activatable>();
				if (!activatable) {
					if (passTarg.GetComponent<subPart>()) {
						// A subPart hands crosshair handling to the Activatable on its rootPart.
						activatable = passTarg.GetComponent<subPart>().rootPart.GetComponent<Activatable>();
					}
				}
				if (activatable) {
					activatable.CrosshairEffects();
					return;
				}
				else {
					CrosshairManager.crosshair.SetText("");
					CrosshairManager.crosshair.baseBloomMult = 1f;
				}
			}
			else {
				CrosshairManager.crosshair.SetText("");
				CrosshairManager.crosshair.baseBloomMult = 1f;
			}
		}
		else {
			CrosshairManager.crosshair.SetText("");
			CrosshairManager.crosshair.baseBloomMult = 1f;
		}
	}

	private void gaze() {
		Ray ray = new Ray(cameraTransform.position, cameraTransform.forward);

		// Ray length is 1.5 units and trigger colliders count as hits.
		if (Physics.Raycast(ray, out hitData, 1.5f, layerMask: activatableLayer, queryTriggerInteraction: QueryTriggerInteraction.Collide)) {
			if (hitData.collider.GetComponent<Activatable>()) {
				passTarg = hitData.collider.gameObject;
			}
			else if (hitData.collider.GetComponent<subPart>() != null) {
				passTarg = hitData.collider.GetComponent<subPart>().rootPart;
			}
			else {
				passTarg = hitData.collider.gameObject;
			}
		}
		else {
			// A miss also leaves hitData with a null collider, so the change check below sees the
			// target as lost.
			passTarg = null;
		}

		if (hitData.collider != lastTarg) {
			lastTarg = hitData.collider;
			newTarg = true;
		}
		else {
			if (newTarg) {
				newTarg = false;
			}
		}
	}

	public void StartChannel(Activatable activatable) {
		// The handle is kept so EndChannel can stop this coroutine.
		currentChannel = StartCoroutine(Channel(activatable));
	}

	public void EndChannel() {
		if (channelling) {
			StopCoroutine(currentChannel);
			ChannelEndEffects();
		}
	}

	void ChannelEndEffects() {
		// Resets speed to 1 and aborts any channel still running; OnDisable relies on this too.
		pc.speedMod = 1f;
		if (lastActivatable) {
			lastActivatable.ActivateAbortion(pc);
			lastActivatable.channelling = false;
		}
		CrosshairManager.crosshair.spinOverride = 0f;
		channelling = false;
		lastActivatable = null;
	}

	public bool channelling {
		get {
			return _channelling;
		}
		set {
			_channelling = value;
			if (!value) {
				// Clearing the flag refreshes the crosshair at once, without waiting for the
				// target to change.
				UpdateCH();
			}
		}
	}

	Activatable lastActivatable;
	IEnumerator Channel(Activatable activatable) {
		lastActivatable = activatable;
		activatable.channelling = true;
		// The previous speed is saved and restored on finish or abort, while movement is frozen
		// during the channel.
		float sm = pc.speedMod;
		pc.speedMod = 0f;
		float t = 0f;
		float tRaw = 0f;
		channelling = true;
		while (true) {
			if (t > activatable.channelTime) {
				pc.speedMod = sm;
				CrosshairManager.crosshair.spinOverride = 0f;
				activatable.channelling = false;
				activatable.Activate(pc);
				channelling = false;
				lastActivatable = null;
				yield break;
			}

			if (activatable.mustFaceWhileChanneling) {
				// Facing channels abort as soon as the button is released or the gaze leaves the
				// target.
				if (!(UniversalInput.currentInput.GetButton(UniversalControl.activate) && passTarg == activatable.gameObject)) {
					pc.speedMod = sm;
					activatable.ActivateAbortion(pc);
					activatable.channelling = false;
					CrosshairManager.crosshair.spinOverride = 0f;
					channelling = false;
					lastActivatable = null;
					yield break;
				}
			}
			else {
				// The 0.1 s raw-time guard ignores presses in the first 0.1 s, so a second press
				// after that cancels the channel. It also aborts if the target is deactivated.
				if ((UniversalInput.currentInput.GetButtonDown(UniversalControl.activate) && tRaw > 0.1f) || !activatable.gameObject.activeInHierarchy) {
					pc.speedMod = sm;
					activatable.ActivateAbortion(pc);
					activatable.channelling = false;
					CrosshairManager.crosshair.spinOverride = 0f;
					channelling = false;
					lastActivatable = null;
					yield break;
				}
			}

			CrosshairManager.crosshair.spinOverride = t / activatable.channelTime;
			activatable.BeingChanneled();
			yield return true;
			// The target can be destroyed while the coroutine waits a frame, so it is checked
			// after each yield.
			if (!activatable) { // for destruction after channel doesn't incur errors
				ChannelEndEffects();
				yield break;
			}
			float fm = activatable.GetConditionalChannelSpeedMultiplier(pc);

			// Example: channelTime 2 with both multipliers 1 finishes in about 2 s, and with a
			// product of 2 in about 1 s.
			t += Time.deltaTime * activatable.channelSpeedMultiplier * fm;
			tRaw += Time.deltaTime;
		}
	}

	void OnDisable() {
		ChannelEndEffects();
	}

	void activatePart() {
		if (channelling) {
			return;
		}
		// Activation needs a fresh press, a target, the plain HUD state and an animator state
		// tagged "idle" on layer 0.
		if (UniversalInput.currentInput.GetButtonDown(UniversalControl.activate) & passTarg != null & UI_HUDManager.HUDCanvas.huds == UI_HUDManager.HudState.hud) {
			if (a.GetCurrentAnimatorStateInfo(0).IsTag("idle")) {
				if (hitData.collider.CompareTag(activatableTag)) {
					passTarg.GetComponent<Activatable>().TryActivate(pc);
				}
				UpdateCH();
			}
		}
	}
}
