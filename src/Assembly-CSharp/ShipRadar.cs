/*
 * Shows map markers for heavy, airborne ships near this radar tower, but only to a local player
 * whose team's clan mainly influences the cell. InfluenceUpdate switches the radar on or off.
 * While on, Update rescans every ship on a timer and keeps the tracked set, each ship's marker
 * counter and its destroyed callbacks in step, and deactivating undoes all three.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ShipRadar : MonoBehaviour
{
	private void Awake()
	{
		// The cell is looked up before the transform is detached below, since transform.root
		// changes once the parent is cleared.
		this.cd = base.transform.root.GetComponent<CellData>();
		this.cd.influencerChangedEvent += this.InfluenceUpdate;
		GMData.GMDataScript.LocalPlayerClanSet += this.PlayerClanSet;
		base.transform.parent = null;
		// A random starting timer spreads the first scans of different towers across up to ten
		// seconds.
		this.updateTimer = UnityEngine.Random.Range(0f, 10f);
		// Squared once for sqrMagnitude comparisons: 2500 becomes 6,250,000.
		this.range *= this.range;
		this.mapMarker.transform.parent = CellManager.cellManager.transform;
		this.mapMarker.transform.rotation = Quaternion.identity;
		this.cd.factionFacilitiesDescription += "\n<b>Radar Tower.</b> Pings medium and heavier faction ships on the map when above sea level and within 2.5 km of the tower.";
	}

	private void PlayerClanSet(GMData.GameTeamData td)
	{
		this.InfluenceUpdate((this.cd.mainInfluencer != null) ? GMData.GMDataScript.GetClanData(this.cd.mainInfluencer.factionID) : null);
	}

	private void InfluenceUpdate(GMData.ClanData clandData)
	{
		// Activation depends only on the local player, so without one nothing changes.
		if (!playercontrol.localPC)
		{
			return;
		}
		if (clandData == null)
		{
			if (this.active)
			{
				this.DeactivateForLocalPlayer();
			}
			return;
		}
		int team = playercontrol.localPC.hpModule.team;
		if (team < 0)
		{
			return;
		}
		if (GMData.GMDataScript.teamData[team].clanID == clandData.id)
		{
			if (!this.active)
			{
				this.ActivateForLocalPlayer();
				return;
			}
		}
		else if (this.active)
		{
			this.DeactivateForLocalPlayer();
		}
	}

	private void ActivateForLocalPlayer()
	{
		this.active = true;
	}

	private void DeactivateForLocalPlayer()
	{
		this.active = false;
		foreach (shipManager shipManager in this.nearbyShips)
		{
			// The marker counter is decremented rather than reset, so markers from other sources
			// that also raise it stay counted.
			shipManager.showMapMarker--;
			shipManager.DecideToShowMarker();
			shipManager.shipDestroyedCallback -= this.ShipDestroyed;
		}
		this.nearbyShips.Clear();
	}

	private void Update()
	{
		if (!this.active)
		{
			return;
		}
		this.updateTimer += Time.deltaTime;
		if (this.updateTimer > this.timeBetweenUpdates)
		{
			this.updateTimer = 0f;
			foreach (shipManager shipManager in GMData.GMDataScript.allAirships)
			{
				Vector3 position = shipManager.transform.position;
				// A ship is tracked only within range, above y 40 and with a starting mass of at
				// least 10000; failing any check later drops it and undoes its marker.
				if ((this.radarCenter.position - position).sqrMagnitude < this.range & position.y > 40f & shipManager.GetStartMass() >= 10000)
				{
					if (this.nearbyShips.Add(shipManager))
					{
						shipManager.shipDestroyedCallback += this.ShipDestroyed;
						shipManager.showMapMarker++;
						shipManager.DecideToShowMarker();
					}
				}
				else if (this.nearbyShips.Remove(shipManager))
				{
					shipManager.shipDestroyedCallback -= this.ShipDestroyed;
					shipManager.showMapMarker--;
					shipManager.DecideToShowMarker();
				}
			}
		}
	}

	private void ShipDestroyed(shipManager sm)
	{
		// Only the set entry is dropped here.
		this.nearbyShips.Remove(sm);
	}

	private void OnDestroy()
	{
		if (this.cd)
		{
			this.cd.influencerChangedEvent -= this.InfluenceUpdate;
		}
		if (GMData.GMDataScript)
		{
			GMData.GMDataScript.LocalPlayerClanSet -= this.PlayerClanSet;
		}
	}

	private float range = 2500f;

	private float timeBetweenUpdates = 10f;

	private CellData cd;

	private bool active;

	private float updateTimer;

	[SerializeField]
	private Transform radarCenter;

	private HashSet<shipManager> nearbyShips = new HashSet<shipManager>();

	[SerializeField]
	private GameObject mapMarker;
}
