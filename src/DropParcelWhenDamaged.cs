/*
 * Spills a resource parcel each time the part has lost at least threshold hit points since the
 * last drop. The server spawns the parcel near the drop point and broadcasts it to clients.
 */
using UnityEngine;

public class DropParcelWhenDamaged : MonoBehaviour
{
	[SerializeField]
	private CargoParcel.CargoItem resource;

	[SerializeField]
	private int threshold = 100;

	[SerializeField]
	private float randomRange = 1f;

	[SerializeField]
	private shipPart sp;

	[SerializeField]
	private Transform dropPoint;

	private int lastDroppedHP;

	private syncPos sync;

	private void Start()
	{
		sp.SubscribeDamageEvent(CheckForDrop);
		lastDroppedHP = sp.props.maxHp;
		sync = sp.sm.GetComponent<syncPos>();
	}

	private void CheckForDrop(int d)
	{
		if (lastDroppedHP - sp.hp < threshold)
		{
			return;
		}
		lastDroppedHP = sp.hp;
		if (sp.sm.isServer)
		{
			// The drop point is converted to ship-local space and re-placed using the networked
			// pose, so clients get a position that matches the synced ship transform.
			Vector3 dropPosition = sync.netRotation * sp.sm.transform.InverseTransformPoint(dropPoint.position + Random.insideUnitSphere * randomRange) + sync.netPosition;
			int parcelId = CargoParcel.SpawnParcel(resource, dropPosition);
			if (parcelId > -1)
			{
				commands.cmds.RpcRequestParcel(parcelId, dropPosition, (int)resource);
			}
		}
	}
}
