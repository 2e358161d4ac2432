/*
 * Interaction target for one slot of a cargo pad. Activating takes that slot's parcel when the
 * player can pick it up. Otherwise, while the player holds a cargo item, it hands off to the pad.
 * The hover note lists the store and take options for the current state.
 */
using UnityEngine;


public class CargoOnPad : Activatable
{
	[SerializeField]
	private CargoPad pad;

	[SerializeField]
	private int slot;

	public override bool Activate(playercontrol activator)
	{
		if (activator.inventory.CanPickUpTool(9) && pad.GetCargoInSlot(slot))
		{
			activator.cmds.CmdTakeCargoFromPad(pad.sp.sm.gameObject, pad.sp.partNum, pad.GetCargoInSlot(slot).id);
			UIAudiomanager.UIAM.takeParcel.Play();
			return true;
		}
		// Storing is left to the pad, and only while the held tool carries an InventoryCargo.
		if (activator.activeTool && activator.activeTool.GetComponent<InventoryCargo>() && pad.Activate(activator))
		{
			return true;
		}
		return false;
	}

	public override void ActivateAbortion(playercontrol activator)
	{
		pad.ActivateAbortion(activator);
	}

	public override string GetNote()
	{
		playercontrol localPC = playercontrol.localPC;
		bool holdingCargo = localPC.activeTool && localPC.activeTool.GetComponent<InventoryCargo>();
		// An empty slot falls back to the pad's own note.
		if (!pad.SlotOccupied(slot))
		{
			return pad.GetNote();
		}
		string cargoName = CargoParcel.GetCargoName((int)pad.GetCargoInSlot(slot).cargoType).ToLower();
		if (holdingCargo)
		{
			if (pad.CanAcceptMoreCargo())
			{
				return "E: Store Parcel\nHold E: Take " + cargoName + " parcel";
			}
			return "Capacity Full\nHold E: Take " + cargoName + " parcel";
		}
		if (pad.CanAcceptMoreCargo())
		{
			return "Hold E: Take " + cargoName + " parcel";
		}
		return "Capacity Full\nHold E: Take " + cargoName + " parcel";
	}
}
