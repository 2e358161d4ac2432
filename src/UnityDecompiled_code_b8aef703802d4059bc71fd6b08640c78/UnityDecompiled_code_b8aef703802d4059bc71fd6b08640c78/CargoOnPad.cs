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
		bool flag = localPC.activeTool && localPC.activeTool.GetComponent<InventoryCargo>();
		if (!pad.SlotOccupied(slot))
		{
			return pad.GetNote();
		}
		string text = CargoParcel.GetCargoName((int)pad.GetCargoInSlot(slot).cargoType).ToLower();
		if (flag)
		{
			if (pad.CanAcceptMoreCargo())
			{
				return "E: Store Parcel\nHold E: Take " + text + " parcel";
			}
			return "Capacity Full\nHold E: Take " + text + " parcel";
		}
		if (pad.CanAcceptMoreCargo())
		{
			return "Hold E: Take " + text + " parcel";
		}
		return "Capacity Full\nHold E: Take " + text + " parcel";
	}
}
