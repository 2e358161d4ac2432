/*
 * Stores hydraulic pressure for the ship through the ship's give and get events. GivePressure
 * covers a shortfall between demand and supply, and RecievePressure banks surplus; both add the
 * stored amount to the ship's available total. Damage drains 10000 stored pressure per hit point.
 * Disabling empties the store and unhooks it from the ship. A partly filled store is written into
 * state sync. Pump visuals slide and scale between two poses by fill fraction.
 */
using UnityEngine;

public class Capacitor : MonoBehaviour
{
	public shipPart partData;

	private shipManager sm;

	public int pressureMax;

	public int pressureStored;

	[SerializeField]
	private Transform[] pumps;

	[SerializeField]
	private Vector3 pumpUp = Vector3.zero;

	[SerializeField]
	private Vector3 pumpDown;

	[SerializeField]
	private Vector3 pumpDownScale = Vector3.one;

	[SerializeField]
	private Vector3 pumpUpScale = Vector3.one;

	private int lastPressure = -1;

	private int workingPressure;

	private int i;

	[SerializeField]
	private GameObject smokeScreenPrefab;

	private void Awake()
	{
		partData.initialize += InitProps;
		partData.SubscribeDisableRebuild(DisableSpecial, ReinstateSelf);
		partData.syncState += SyncState;
		partData.SubscribeDamageEvent(DamageCapacitor);
		pressureStored = pressureMax;
	}

	private void SyncState(shipPart.BuildableSyncMessage syncMessage)
	{
		if (pressureStored < pressureMax)
		{
			syncMessage.AddEntry(partData.partNum, 3, (uint)pressureStored);
		}
	}

	public void InitProps()
	{
		sm = base.transform.root.GetComponent<shipManager>();
		sm.giveCapacitorPressure += RecievePressure;
		sm.getCapacitorPressure += GivePressure;
		sm.AddCapacitor(this);
	}

	private void DisableSpecial()
	{
		sm.giveCapacitorPressure -= RecievePressure;
		sm.getCapacitorPressure -= GivePressure;
		sm.RemoveCapacitor(this);
		pressureStored = 0;
		if (smokeScreenPrefab && sm.qualityLevel < 3 && sm.isClient)
		{
			Object.Destroy(Object.Instantiate(smokeScreenPrefab, base.transform.TransformPoint(partData.props.COMOff), Quaternion.identity), 35f);
			if (sm.qualityLevel < 2)
			{
				sm.PlayEngineDestroyedSound(base.transform.position);
			}
		}
	}

	private void ReinstateSelf()
	{
		sm.giveCapacitorPressure += RecievePressure;
		sm.getCapacitorPressure += GivePressure;
		sm.AddCapacitor(this);
	}

	private void DamageCapacitor(int damage)
	{
		if (damage > 0)
		{
			pressureStored -= damage * 10000;
			pressureStored = Mathf.Clamp(pressureStored, 0, int.MaxValue);
		}
	}

	private void GivePressure()
	{
		// Supplies only the unmet part of demand: req 900, max 600 and 200 already given by
		// capacitors leave up to 100 to take from this store.
		workingPressure = Mathf.Clamp(pressureStored, 0, sm.pressureReq - sm.pressureMax - sm.capacitorPressure);
		sm.capacitorPressure += workingPressure;
		sm.availableCapcitorPressure += (uint)pressureStored;
		pressureStored -= workingPressure;
	}

	private void RecievePressure()
	{
		// Banks surplus up to the free room and counts it as demand, so later capacitors see less
		// surplus: max 1000 and req 700 with room 200 store 200.
		workingPressure = Mathf.Min(Mathf.Clamp(sm.pressureMax - sm.pressureReq, 0, int.MaxValue), pressureMax - pressureStored);
		pressureStored += workingPressure;
		sm.pressureReq += workingPressure;
		sm.availableCapcitorPressure += (uint)pressureStored;
	}

	private void Update()
	{
		// Pump transforms are only updated when the stored value has changed and the quality level
		// is below 3.
		if (lastPressure != pressureStored && sm.qualityLevel < 3)
		{
			lastPressure = pressureStored;
			for (i = 0; i < pumps.Length; i++)
			{
				pumps[i].localPosition = Vector3.Lerp(pumpDown, pumpUp, (float)pressureStored / pressureMax);
				pumps[i].localScale = Vector3.Lerp(pumpDownScale, pumpUpScale, (float)pressureStored / pressureMax);
			}
		}
	}
}
