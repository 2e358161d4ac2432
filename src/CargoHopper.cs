/*
 * Collects parcels that enter its trigger and, on the client with authority, commands each onto
 * the first connected cargo pad that has free capacity.
 */
using UnityEngine;

public class CargoHopper : MonoBehaviour
{
	[SerializeField]
	private CargoTube cargoTube;

	[SerializeField]
	private Transform dumpLocation;

	[SerializeField]
	private shipPart sp;

	private shipManager sm;

	private void Awake()
	{
		sp.initialize += Init;
	}

	private void Init()
	{
		sm = sp.sm;
	}

	private void OnTriggerEnter(Collider c)
	{
		if (sm.HasAuthority())
		{
			CargoParcel parcel = c.GetComponent<CargoParcel>();
			if (parcel)
			{
				AddParcelToPads(parcel);
			}
		}
	}

	private void AddParcelToPads(CargoParcel p)
	{
		foreach (CargoPad networkEndPoint in cargoTube.GetNetworkEndPoints())
		{
			if (networkEndPoint.CanAcceptMoreCargo())
			{
				// Only one pad receives the parcel, and if no pad has room, no command is sent.
				playercontrol.localPC.cmds.CmdAddCargoToPad(sm.gameObject, networkEndPoint.sp.partNum, p.id);
				break;
			}
		}
	}
}
