/*
 * Dumps cargo out of the ship at intervals. While its group is active and this client has
 * authority, it waits timeBetweenDumps seconds. It then checks that the drop box is clear on layer
 * 9 (mask 512). If it is, it takes the first parcel found on any connected cargo pad and moves it
 * to the drop point.
 */
using UnityEngine;

public class CargoBailer : MonoBehaviour
{
	[SerializeField]
	private CargoTube cargoTube;

	[SerializeField]
	private float timeBetweenDumps = 3f;

	[SerializeField]
	private Transform dumpLocation;

	[SerializeField]
	private shipPart sp;

	private shipManager sm;

	private int weaponGroup;

	private float dumpTimer;

	private void Awake()
	{
		// A random starting phase spreads the dump times of separate bailers.
		dumpTimer = Random.Range(0f, timeBetweenDumps);
		sp.initialize += Init;
	}

	private void Init()
	{
		weaponGroup = sp.groupNum;
		sm = sp.sm;
	}

	private void Update()
	{
		if (!sm.HasAuthority() || !sm.GetWeaponGroup(weaponGroup))
		{
			return;
		}
		dumpTimer += Time.deltaTime;
		if (dumpTimer > timeBetweenDumps)
		{
			dumpTimer = 0f;
			if (!Physics.CheckBox(dumpLocation.position, Vector3.one * 0.9f, dumpLocation.rotation, 512))
			{
				FindAndDropCargo();
			}
		}
	}

	private void FindAndDropCargo()
	{
		foreach (CargoPad networkEndPoint in cargoTube.GetNetworkEndPoints())
		{
			for (int i = 0; i < networkEndPoint.GetCapacity(); i++)
			{
				CargoParcel cargoInSlot = networkEndPoint.GetCargoInSlot(i);
				if (cargoInSlot)
				{
					playercontrol.localPC.cmds.auxiliaryCommands.CmdTakeCargoFromPad(sm.gameObject, networkEndPoint.sp.partNum, cargoInSlot.id);
					playercontrol.localPC.cmds.CmdMoveParcel(cargoInSlot.id, dumpLocation.position);
					return;
				}
			}
		}
	}
}
