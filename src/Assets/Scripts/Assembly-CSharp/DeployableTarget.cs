/*
 * Keeps a part registered with the cell manager in the 3x3 block of cells around its own cell
 * while it is deployed. Deploy and disable events from the shipPart drive registration. A
 * five-second poll moves the block when the part has crossed into another cell.
 */
using UnityEngine;

public class DeployableTarget : MonoBehaviour
{
	private Vector2Int registeredInCell;

	[SerializeField]
	public shipPart sp;

	public int tagMask;

	public bool noTeam;

	private bool registered;

	private float locationUpdateTimer;

	private void Awake()
	{
		sp.SubscribeDisableRebuild(PartDisabled, PartDeployed);
	}

	private void PartDeployed()
	{
		Register(CellManager.cellManager.GetCellOfPosition(base.transform.position));
	}

	private void PartDisabled()
	{
		Unregister();
	}

	/// <summary>
	/// Clears any earlier block first, so no cell is registered twice and the old block is dropped.
	/// </summary>
	private void Register(Vector2Int c)
	{
		if (registered)
		{
			Unregister();
		}
		for (int i = -1; i <= 1; i++)
		{
			for (int j = -1; j <= 1; j++)
			{
				Vector2Int cell = c + new Vector2Int(i, j);
				CellManager.cellManager.RegisterDeployable(this, cell);
			}
		}
		registered = true;
		registeredInCell = c;
	}

	private void Unregister()
	{
		if (!registered)
		{
			return;
		}
		for (int i = -1; i <= 1; i++)
		{
			for (int j = -1; j <= 1; j++)
			{
				CellManager.cellManager.UnregisterDeployable(this, registeredInCell + new Vector2Int(i, j));
			}
		}
		registered = false;
	}

	private void Update()
	{
		locationUpdateTimer += Time.deltaTime;
		// Only a registered part is moved, so a disabled part stays unregistered even as it
		// drifts.
		if (locationUpdateTimer > 5f)
		{
			locationUpdateTimer = 0f;
			Vector2Int cellOfPosition = CellManager.cellManager.GetCellOfPosition(base.transform.position);
			if (registered && cellOfPosition != registeredInCell)
			{
				Unregister();
				Register(cellOfPosition);
			}
		}
	}

	private void Reset()
	{
		sp = GetComponent<shipPart>();
	}

	private void OnDestroy()
	{
		// Unity's bool check is false once the manager is gone, so no unregister call is made
		// then.
		if (CellManager.cellManager)
		{
			Unregister();
		}
	}
}
