/*
 * Makes a carried cargo parcel work as an equippable tool. Equipping shows the cargo name as a
 * tooltip and reveals the cargo pad markers on the home ship, and unequipping hides them. Dropping
 * sends a command to move the parcel to the player's position.
 */
using UnityEngine;

public class InventoryCargo : toolBase
{
	[SerializeField]
	public CargoParcel cargoParcel;

	public override void Unequip()
	{
		base.Unequip();
		ToggleCargoPadMarkerVisibility(false);

	}

	public override void DropTool()
	{
		pc.cmds.CmdMoveParcel(cargoParcel.id, pc.transform.position);
	}

	public override void Equip()
	{
		base.Equip();

		CrosshairManager.crosshair.SetToolTip(cargoParcel.cargoType.GetCargoName() + "\nParcel", 3, true);
		ToggleCargoPadMarkerVisibility(true);
	}

	public void SetCargoParcel(CargoParcel p)
	{
		cargoParcel = p;
		CrosshairManager.crosshair.SetToolTip(cargoParcel.cargoType.GetCargoName() + "\nParcel", 3, true);
	}

	void ToggleCargoPadMarkerVisibility(bool visible)
	{
		if (CrosshairManager.crosshair.showToolTips == false)
			return;

		if (pc.homeShip == false)
			return;

		foreach (CargoPad cp in pc.homeShip.GetComponent<shipManager>().sProps.cargoPads)
		{
			if (cp.iAmACargoPadMarker)
			{
				cp.iAmACargoPadMarker.SetActive(visible);
			}
		}
	}

}
