/*
 * Moves a floating artifact toward the heaviest non-AI airship within follow range, and charges it
 * whenever a nearby ship loses pressure. Each pass of DetermineMovementDirection picks the escort
 * ship, syncs the set of nearby ships and their pressure-loss subscriptions, and slows the
 * artifact while an unallied ship is close. The server then picks a one-second step, sends it to
 * clients with an RPC that ends in ReceiveTargetPosition, and checks for delivery. Once transmuted
 * mass passes its limit, DeliverArtifact hands the accumulated reward to the escort team and
 * resets all state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class EscortTheArtifact : MonoBehaviour
{
	/// <summary>
	/// The ranges are squared once here because DetermineMovementDirection compares them with
	/// sqrMagnitude; for example, followRange 100 becomes 10000.
	/// </summary>
	private void Awake()
	{
		this.followRange *= this.followRange;
		this.slowMovementRange *= this.slowMovementRange;
		this.deliveryRange *= this.deliveryRange;
	}

	private void Start()
	{
		CellManager.cellManager.CellShiftEventHandler += this.Shift;
		this.mapSize = ((ExpeditionMapData)GMData.GMDataScript.md).metersAcross;
		this.height = GMData.GMDataScript.ceilingStart + 50f;
		Vector3 localPosition = base.transform.localPosition;
		localPosition.y = this.height;
		// Start, target and current position all begin equal, so the first Lerp holds the artifact
		// still at the ceiling-based height.
		this.targetPosition = this.movingFromPosition = (base.transform.localPosition = localPosition);
	}

	/// <summary>
	/// Cell shifts move the local origin, so both ends of the current Lerp are offset by the same
	/// amount to keep the path on screen unchanged.
	/// </summary>
	private void Shift(Vector3 shift)
	{
		this.targetPosition += shift;
		this.movingFromPosition += shift;
	}

	/// <summary>
	/// The clock runs from 0 to 1 over one second of movement. On clients only
	/// ReceiveTargetPosition resets it, so past one second this method calls
	/// DetermineMovementDirection every frame until a new target arrives.
	/// </summary>
	private void Update()
	{
		this.movementClock += Time.deltaTime;
		this.Move();
		if (this.movementClock > 1f)
		{
			this.DetermineMovementDirection();
		}
	}

	private void Move()
	{
		// Vector3.Lerp clamps its factor to 0..1, so once the clock passes 1 the artifact rests at
		// the target.
		base.transform.localPosition = Vector3.Lerp(this.movingFromPosition, this.targetPosition, this.movementClock);
	}

	/// <summary>
	/// The escort flag is cleared up front so that only the ship chosen in this pass ends up with
	/// it set. The speed starts at fastSpeed and drops to slowSpeed only when a hostile ship is
	/// found.
	/// </summary>
	private void DetermineMovementDirection()
	{
		if (this.heaviestShip)
		{
			this.heaviestShip.escorting = false;
		}
		this.heaviestShip = null;
		float heaviestMass = 0f;
		this.speed = this.fastSpeed;
		foreach (shipManager shipManager in GMData.GMDataScript.allAirships)
		{
			Vector3 localPosition = shipManager.transform.localPosition;
			localPosition.y = this.height;
			// Only horizontal distance counts, because the ship's y is replaced with the
			// artifact's height before subtracting.
			float sqrMagnitude = (localPosition - base.transform.localPosition).sqrMagnitude;
			if (!shipManager.isAI && !shipManager.sProps.destroyed && sqrMagnitude < this.followRange && shipManager.transform.localPosition.y > 15f && shipManager.rb.mass > heaviestMass)
			{
				heaviestMass = shipManager.rb.mass;
				this.heaviestShip = shipManager;
			}
			// HashSet.Add and Remove return whether the set changed, so each ship gains or loses
			// its pressure-loss handler exactly once as it crosses slowMovementRange.
			if (!shipManager.sProps.destroyed && sqrMagnitude < this.slowMovementRange)
			{
				if (this.nearbyAirships.Add(shipManager))
				{
					shipManager.sProps.shipPressurelessEvent += this.NearbyShipDestroyed;
				}
			}
			else if (this.nearbyAirships.Remove(shipManager))
			{
				shipManager.sProps.shipPressurelessEvent -= this.NearbyShipDestroyed;
			}
		}
		if (this.heaviestShip)
		{
			this.heaviestShip.escorting = true;
			foreach (shipManager nearbyShip in this.nearbyAirships)
			{
				if (!nearbyShip)
				{
					this.nearbyAirships.Remove(nearbyShip);
					// Enumeration stops right after the removal, because changing a HashSet while
					// enumerating it makes the enumerator throw.
					break;
				}
				if (!nearbyShip.doNotAutoTarget && !nearbyShip.sProps.destroyed && !GMData.GMDataScript.AreTeamsAllied(nearbyShip.team, this.heaviestShip.team) && nearbyShip.transform.localPosition.y > 15f)
				{
					this.speed = this.slowSpeed;
				}
			}
			if (playercontrol.localPC && GMData.GMDataScript.AreTeamsAllied(this.heaviestShip.team, playercontrol.localPC.hpModule.team))
			{
				QuestManager.qm.AdvanceQuestObjective(8, 1, 1);
			}
			if (commands.cmds.isServer)
			{
				this.movementClock = 0f;
				this.targetPosition = this.heaviestShip.transform.position;
				this.targetPosition.y = this.height;
				// ClampMagnitude caps the step at speed; a ship 100 units away at fastSpeed 30
				// gives a step of 30 toward it, covered over the next second.
				this.targetPosition = Vector3.ClampMagnitude(this.targetPosition - base.transform.localPosition, this.speed) + base.transform.localPosition;
				Vector2Int currentCell = CellManager.cellManager.currentCell;
				// Adding the current cell's origin turns the local target into map coordinates for
				// the bounds check below.
				Vector3 worldTarget = new Vector3((float)currentCell.x * CellManager.cellManager.cellSize, 0f, (float)currentCell.y * CellManager.cellManager.cellSize);
				worldTarget += this.targetPosition;
				// A target more than 512 units outside the 0..mapSize square is dropped, and the
				// artifact stays where it is.
				if (worldTarget.x > this.mapSize + 512f | worldTarget.z > this.mapSize + 512f | worldTarget.x < -512f | worldTarget.z < -512f)
				{
					this.targetPosition = base.transform.localPosition;
					this.targetPosition.y = this.height;
				}
				this.movingFromPosition = base.transform.localPosition;
				commands.cmds.RpcSetEscortTargetPosition(this.targetPosition);
				CellManager.cellManager.GetCellOfPosition(base.transform.localPosition);
				this.TryFinishingEscort();
			}
		}
	}

	/// <summary>
	/// A ship that has already been cleaned up is only dropped from tracking and gives no charge or
	/// reward.
	/// </summary>
	private void NearbyShipDestroyed(shipManager sm)
	{
		if (sm.cleanedUp)
		{
			this.nearbyAirships.Remove(sm);
			if (sm == this.heaviestShip)
			{
				this.heaviestShip = null;
			}
			return;
		}
		if (playercontrol.localPC)
		{
			UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate<GameObject>(this.chargedPS.gameObject, sm.transform.position, Quaternion.identity), 5f);
			this.PlayChargeAnimation();
		}
		this.massTransmuted += sm.GetStartMass();
		for (int i = 0; i < sm.sProps.shipCost.Length; i++)
		{
			// Each reward slot gains half the ship's cost using integer division, so a cost of 5
			// adds 2.
			this.reward[i] += sm.sProps.shipCost[i] / 2;
		}
		if (commands.cmds.isServer)
		{
			damageManager.DestroyShip(sm, false);
			this.TryFinishingEscort();
			// The progress sent is a fraction, for example 12500 / 50000 = 0.25.
			commands.cmds.RpcUpdateEscortProgress(this.massTransmuted / this.maxTransmutedMass);
		}
		this.nearbyAirships.Remove(sm);
	}

	public void NotifyOfProgress(float progress)
	{
		// The popup shows only when the local player's original home ship is among the tracked
		// nearby ships. The progress is scaled to a percentage with no fractional digits.
		if (playercontrol.localPC.originalHomeShip && this.nearbyAirships.Contains(playercontrol.localPC.originalHomeShip.GetComponent<shipManager>()))
		{
			string percent = "(" + (progress * 100f).ToString("###.") + "%)";
			QuestManager.qm.ChallengePopup("Ship transmuted, artifact charged!" + percent);
		}
	}

	private void TryFinishingEscort()
	{
		// Delivery requires strictly more than maxTransmutedMass, so exactly 50000 does not finish
		// it, and an escort ship must exist to receive the reward.
		if (this.massTransmuted > this.maxTransmutedMass && this.heaviestShip)
		{
			this.DeliverArtifact();
			commands.cmds.RpcDeliverEscort();
		}
	}

	private void PlayChargeAnimation()
	{
		this.chargedPS.Play();
	}

	public void ReceiveTargetPosition(Vector3 p)
	{
		this.movementClock = 0f;
		this.movingFromPosition = base.transform.localPosition;
		this.targetPosition = p;
	}

	public void SnapToPosition(Vector3 p)
	{
		// Setting the clock to 1 makes Move hold the snapped position rather than lerp away from
		// it.
		this.movementClock = 1f;
		p.y = this.height;
		base.transform.localPosition = (this.targetPosition = (this.movingFromPosition = (base.transform.localPosition = p)));
		bool activeSelf = base.gameObject.activeSelf;
		base.gameObject.SetActive(true);
		this.reward[CargoParcel.allCargoDatas.cargoDatas[(int)CargoParcel.CargoItem.arcenite].packagingIndex] = 20;
		// The popup, compass marker and quest step run only when the object was inactive before
		// this call, so snapping an already visible artifact does not repeat them.
		if (playercontrol.localPC & !activeSelf)
		{
			UI_HUDManager.HUDCanvas.QuestCompletePopup("Artifact Spotted", "Charge the artifact by destroying nearby ships.", string.Empty);
			// The square root restores the slow-movement range from before Awake squared it, 600
			// by default.
			UI_HUDManager.CompassMarker pointer = new UI_HUDManager.CompassMarker(base.transform, Mathf.Sqrt(this.slowMovementRange), true);
			this.markerIndex = UI_HUDManager.HUDCanvas.AddCompassMarker(5, pointer, "Escort Artifact", true, true, true);
			pointer.mapMarker = this.mapMarker;
			pointer.customMapMarker = true;
			QuestManager.qm.AdvanceQuestObjective(8, 0, 1);
			this.chargedPS.Play();
		}
	}

	public void DeliverArtifact()
	{
		this.massTransmuted = 0f;
		base.gameObject.SetActive(false);
		if (playercontrol.localPC)
		{
			if (this.heaviestShip && GMData.GMDataScript.AreTeamsAllied(this.heaviestShip.team, playercontrol.localPC.hpModule.team))
			{
				UI_HUDManager.HUDCanvas.QuestCompletePopup("Artifact Fully Charged", "Charges transmuted to resources.", "added to stockpile");
			}
			if (this.markerIndex > -1)
			{
				UI_HUDManager.HUDCanvas.RemoveMarker(this.markerIndex);
			}
		}
		// The reward is handed out before the reward array is replaced further down, and the
		// escort team is read before heaviestShip is cleared at the end.
		if (commands.cmds.isServer && this.heaviestShip)
		{
			GMData.GMDataScript.GiveResourceRewardToTeam(this.heaviestShip.team, this.reward, 9);
			commands.cmds.RpcDeliverEscort();
			if (GMData.GMDataScript.CompletePotentialBonusActivity(1))
			{
				GMData.GameTeamData gameTeamData = GMData.GMDataScript.teamData[this.heaviestShip.team];
				if (gameTeamData.clanID > 0UL)
				{
					gameTeamData.clanData.AddBonusInfluence(600);
				}
			}
		}
		foreach (shipManager shipManager in this.nearbyAirships)
		{
			shipManager.sProps.shipPressurelessEvent -= this.NearbyShipDestroyed;
		}
		this.reward = new int[CargoParcel.allCargoDatas.acquireableCargoCount];
		this.nearbyAirships.Clear();
		if (this.heaviestShip)
		{
			this.heaviestShip.escorting = false;
		}
		this.heaviestShip = null;
	}

	/// <summary>
	/// Squared in Awake, so at runtime this holds a squared distance.
	/// </summary>
	[SerializeField]
	private float followRange = 100f;

	[SerializeField]
	private float slowMovementRange = 600f;

	[SerializeField]
	private float deliveryRange = 50f;

	/// <summary>
	/// Charge limit compared with massTransmuted in TryFinishingEscort.
	/// </summary>
	private float maxTransmutedMass = 50000f;

	[SerializeField]
	private float height = 150f;

	private float massTransmuted;

	private Vector3 targetPosition;

	private Vector3 movingFromPosition;

	[SerializeField]
	private ParticleSystem chargedPS;

	/// <summary>
	/// Replaced in Start by the map width from the expedition map data.
	/// </summary>
	private float mapSize = 100000f;

	/// <summary>
	/// Maximum step per one-second move, set to fastSpeed or slowSpeed on each pass.
	/// </summary>
	private float speed;

	[SerializeField]
	private float fastSpeed = 30f;

	[SerializeField]
	private float slowSpeed = 6f;

	private float movementClock;

	private HashSet<shipManager> nearbyAirships = new HashSet<shipManager>();

	private shipManager heaviestShip;

	/// <summary>
	/// Sized to the acquirable cargo count and indexed the same way as a ship's cost array.
	/// </summary>
	private int[] reward = new int[CargoParcel.allCargoDatas.acquireableCargoCount];

	/// <summary>
	/// -1 means no compass marker has been added.
	/// </summary>
	private int markerIndex = -1;

	[SerializeField]
	private Transform mapMarker;
}
