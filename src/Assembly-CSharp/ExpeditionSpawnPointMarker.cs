/*
 * Marks spawn points for air, water and land ships as fixed offsets from this object. Awake
 * registers one spawn location per enabled kind under the region name, and the gizmos show the
 * same offsets in the editor.
 */
using UnityEngine;

public class ExpeditionSpawnPointMarker : MonoBehaviour
{
	/// <summary>
	/// Half-transparent spheres, red for air, blue for water and green for land, are drawn at the
	/// offsets rotated by this object's rotation. These are the same points Awake registers.
	/// </summary>
	private void OnDrawGizmos()
	{
		Color color = Color.red;
		if (this.allowAirships)
		{
			color.a = 0.5f;
			Gizmos.color = color;
			Gizmos.DrawSphere(base.transform.position + base.transform.rotation * this.airSpawnPoint, 25f);
		}
		if (this.allowWatercraft)
		{
			color = Color.blue;
			color.a = 0.5f;
			Gizmos.color = color;
			Gizmos.DrawSphere(base.transform.position + base.transform.rotation * this.waterSpawnPoint, 25f);
		}
		if (this.allowLandships)
		{
			color = Color.green;
			color.a = 0.5f;
			Gizmos.color = color;
			Gizmos.DrawSphere(base.transform.position + base.transform.rotation * this.landSpawnPoint, 25f);
		}
	}

	private void Awake()
	{
		if (this.allowAirships)
		{
			// Each registered location allows exactly one kind of craft, so a marker with all
			// three flags produces three separate entries.
			ExpeditionMapData.ShipSpawnLocation shipSpawnLocation = new ExpeditionMapData.ShipSpawnLocation();
			shipSpawnLocation.linkedDeployPoint = this.linkedDeployPoint;
			shipSpawnLocation.safeForAir = this.allowAirships;
			shipSpawnLocation.safeForBoats = false;
			shipSpawnLocation.safeForLand = false;
			shipSpawnLocation.subLocation = base.transform.position + base.transform.rotation * this.airSpawnPoint;
			shipSpawnLocation.cell = CellManager.cellManager.GetCellOfPosition(shipSpawnLocation.subLocation);
			// The world position becomes cell-local by subtracting the cell origin at 1024 units
			// per cell; in cell (2, 0), x 2500 becomes 452.
			shipSpawnLocation.subLocation -= new Vector3(1024f * (float)shipSpawnLocation.cell.x, 0f, 1024f * (float)shipSpawnLocation.cell.y);
			GMData.GMDataScript.RegisterRegionalSpawn(this.region, shipSpawnLocation);
		}
		if (this.allowWatercraft)
		{
			ExpeditionMapData.ShipSpawnLocation shipSpawnLocation2 = new ExpeditionMapData.ShipSpawnLocation();
			shipSpawnLocation2.linkedDeployPoint = this.linkedDeployPoint;
			shipSpawnLocation2.safeForBoats = this.allowWatercraft;
			shipSpawnLocation2.safeForAir = false;
			shipSpawnLocation2.safeForLand = false;
			shipSpawnLocation2.subLocation = base.transform.position + base.transform.rotation * this.waterSpawnPoint;
			shipSpawnLocation2.cell = CellManager.cellManager.GetCellOfPosition(shipSpawnLocation2.subLocation);
			// Same cell-local conversion as for the air point.
			shipSpawnLocation2.subLocation -= new Vector3(1024f * (float)shipSpawnLocation2.cell.x, 0f, 1024f * (float)shipSpawnLocation2.cell.y);
			GMData.GMDataScript.RegisterRegionalSpawn(this.region, shipSpawnLocation2);
		}
		if (this.allowLandships)
		{
			ExpeditionMapData.ShipSpawnLocation shipSpawnLocation3 = new ExpeditionMapData.ShipSpawnLocation();
			shipSpawnLocation3.linkedDeployPoint = this.linkedDeployPoint;
			shipSpawnLocation3.safeForLand = this.allowLandships;
			shipSpawnLocation3.safeForAir = false;
			shipSpawnLocation3.safeForBoats = false;
			shipSpawnLocation3.subLocation = base.transform.position + base.transform.rotation * this.landSpawnPoint;
			shipSpawnLocation3.cell = CellManager.cellManager.GetCellOfPosition(shipSpawnLocation3.subLocation);
			// Same cell-local conversion as for the air point.
			shipSpawnLocation3.subLocation -= new Vector3(1024f * (float)shipSpawnLocation3.cell.x, 0f, 1024f * (float)shipSpawnLocation3.cell.y);
			GMData.GMDataScript.RegisterRegionalSpawn(this.region, shipSpawnLocation3);
		}
	}

	/// <summary>
	/// Key under which every location from this marker is registered.
	/// </summary>
	public string region = string.Empty;

	public bool allowAirships;

	public bool allowWatercraft;

	public bool allowLandships;

	public Vector3 airSpawnPoint;

	public Vector3 waterSpawnPoint;

	public Vector3 landSpawnPoint;

	public DeployPointRandomizer linkedDeployPoint;
}
