/*
 * Counts this factory toward the clan that mainly influences its cell. InfluenceUpdate moves the
 * count from the previous owner to the new one, and PlayerClanSet reruns it from the cell's
 * current main influencer.
 */
using UnityEngine;

public class ShipFactory : MonoBehaviour
{
	private void Awake()
	{
		this.cd = base.transform.root.GetComponent<CellData>();
		this.cd.influencerChangedEvent += this.InfluenceUpdate;
		GMData.GMDataScript.LocalPlayerClanSet += this.PlayerClanSet;
		// The map marker is detached under the cell manager with identity rotation.
		this.mapMarker.transform.parent = CellManager.cellManager.transform;
		this.mapMarker.transform.rotation = Quaternion.identity;
		this.cd.factionFacilitiesDescription += "\n<b>Factory.</b> Provides influence increasing delivery contracts and resupply options.";
	}

	private void PlayerClanSet(GMData.GameTeamData td)
	{
		this.InfluenceUpdate((this.cd.mainInfluencer != null) ? GMData.GMDataScript.GetClanData(this.cd.mainInfluencer.factionID) : null);
	}

	private void InfluenceUpdate(GMData.ClanData clanData)
	{
		// Decrement before increment, so the factory counts for at most one clan and a repeated
		// clan nets zero.
		if (this.owner != null)
		{
			this.owner.factoriesControlled--;
		}
		this.owner = clanData;
		if (clanData != null)
		{
			clanData.factoriesControlled++;
		}
	}

	private void OnDestroy()
	{
		// Either object may already be destroyed at teardown, hence the checks.
		if (this.cd)
		{
			this.cd.influencerChangedEvent -= this.InfluenceUpdate;
		}
		if (GMData.GMDataScript)
		{
			GMData.GMDataScript.LocalPlayerClanSet -= this.PlayerClanSet;
		}
	}

	private CellData cd;

	private GMData.ClanData owner;

	[SerializeField]
	private GameObject mapMarker;
}
