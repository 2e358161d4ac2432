/*
 * Drives a ship part's light, its glow object and a button that slides between two local
 * positions. Awake hooks the part's sync and initialize events and starts the light dark;
 * InitializeSpotlight then finds the ship manager so the lit light adds pressure draw. While lit,
 * Update scales brightness by ship efficiency and culls the light by distance from the local
 * player.
 */
using UnityEngine;

// Controls a turnable light, can be used for more than spotlights.
public class TurnableSpotlight : MonoBehaviour
{
	public shipManager sm;
	public shipPart sp;
	public SpotlightTrigger trigger;
	[SerializeField] Light spotlight;
	[SerializeField] AudioSource onSound;
	[SerializeField] AudioSource offSound;
	[SerializeField] float maxIntensity = 1f;
	[SerializeField] Vector3 buttonOffPosition;
	[SerializeField] Vector3 buttonOnPosition;
	public GameObject glow;
	[SerializeField] Transform buttonTransform;

	[SerializeField] int pressureDraw = 200;

	private bool farAway;

	public void Awake ()
	{
		sp = GetComponent<shipPart>();
		sp.syncState += SyncState;

		sp.initialize += InitializeSpotlight;
		SpotlightOff();
	}

	public void Start ()
	{
		// With no local player the component stops updating and counts as far away, which also
		// keeps the on and off sounds silent.
		if (!playercontrol.localPC) {
			this.enabled = false;
			farAway = true;
		}
	}

	public void InitializeSpotlight ()
	{
		sm = transform.root.GetComponent<shipManager>();
		sm.SubscribeDraw(GetDraw);
	}

	void GetDraw(ref int draw) {
		draw += (lightOn?pressureDraw:0);
	}

	void SyncState (shipPart.BuildableSyncMessage syncMessage)
	{
		if (lightOn) {
			// Only the lit state is written; an unlit part adds no entry.
			syncMessage.AddEntry (sp.partNum, 21, 0u);
		}
	}

	/// <summary>
	/// Compared with squared distances, so the cull range is 2000 units.
	/// </summary>
	private float farAwayDistance = 4000000.0f;
	void Cull() {
		if ( farAway ) {
			if ( (transform.position - playercontrol.localPC.transform.position).sqrMagnitude < farAwayDistance) {
				farAway = false;
				spotlight.enabled = true;
			}
		}else if ( (transform.position - playercontrol.localPC.transform.position).sqrMagnitude > farAwayDistance ) {
			farAway = true;
			spotlight.enabled = false;
		}
	}

	public bool lightOn;

	void Update ()
	{
		if (!lightOn) {
			buttonTransform.localPosition = Vector3.MoveTowards (buttonTransform.localPosition, buttonOffPosition, Time.deltaTime*2);
		}else {
			spotlight.intensity = Mathf.Lerp(0, maxIntensity, sm.efficiency);
			buttonTransform.localPosition = Vector3.MoveTowards (buttonTransform.localPosition, buttonOnPosition, Time.deltaTime*2);
			// Culling runs only while lit; an unlit light stays disabled from SpotlightOff.
			Cull();
		}
	}

	public void Toggle(bool s) {
		if (s) {
			SpotlightOn();
		}else {
			SpotlightOff();
		}
	}

	public void SpotlightOn ()
	{
		lightOn = true;
		if (enabled) {
			spotlight.enabled = true;
			glow.SetActive(true);
			if ( !farAway ) {
				onSound.Play();
			}
		}
	}

	public void SpotlightOff ()
	{
		lightOn = false;
		spotlight.enabled = false;
		glow.SetActive(false);
		if ( !farAway ) {
			offSound.Play ();
		}
	}

}
