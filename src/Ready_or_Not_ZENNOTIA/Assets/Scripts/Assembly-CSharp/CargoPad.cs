/*
 * Keeps cargo parcels in a fixed array of slots on a ship part and mirrors them with display
 * objects on the pad, shown or hidden by toggling active state and scale. Awake hooks the pad into
 * its shipPart: initialize registers it with the ship, syncState writes parcel ids into sync
 * messages, and the disable/rebuild pair clears and restores the pad. Player actions in Activate
 * and Deposit go out as network commands, while AddCargo, ForceAddCargo and RemoveCargoFromSlot
 * change the slots and the ship's cargo weight and loaded count. ResortCargo compacts occupied
 * slots toward index 0 after changes.
 */
using UnityEngine;

public class CargoPad : Activatable, CargoReceiver
{
    [SerializeField]
    private GameObject[] parcelsOnPad;

    [SerializeField]
    private int cargoCapacity;

    private int cargoCount;

    [System.NonSerialized]
    private CargoParcel[] cargos;

    [SerializeField]
    private int cargoWeight = 300;

    private Vector3 cargoVisibleScale;

    private Vector3 cargoHiddenScale = Vector3.zero;

    public bool doNotAutoLoad;

    public GameObject iAmACargoPadMarker;

    public override void Awake()
    {
        base.Awake();
        // Slots are sized by cargoCapacity, and every loop indexes parcelsOnPad with the same
        // bound, so parcelsOnPad needs at least cargoCapacity entries.
        cargos = new CargoParcel[cargoCapacity];
        sp = GetComponent<shipPart>();
        // DropContents subtracts this pad's capacity from the ship total and ReinstateSelf adds it
        // back, so the total stays balanced only if the two alternate.
        sp.SubscribeDisableRebuild(DropContents, ReinstateSelf);
        sp.syncState += SyncCargo;
        sp.initialize += Initialize;
        // The first display object's scale is taken as the shown scale for all of them, so
        // parcelsOnPad must not be empty.
        cargoVisibleScale = parcelsOnPad[0].transform.localScale;
    }

    public int GetCapacity()
    {
        return cargoCapacity;
    }

    public int GetCargoCount()
    {
        return cargoCount;
    }

    public bool CanAcceptMoreCargo()
    {
        return cargoCount < cargoCapacity;
    }

    private void Initialize()
    {
        sp.sm.sProps.cargoPads.Add(this);
        // Pads flagged doNotAutoLoad never count toward the ship's cargo capacity; DropContents
        // and ReinstateSelf apply the same check.
        if (!doNotAutoLoad)
        {
            sp.sm.sProps.cargoCapacity += cargoCapacity;
        }
        sp.sm.CombinesCompleteEvent += delegate
        {
            SetCargoVisibility();
        };
    }

    public void SyncCargo(shipPart.BuildableSyncMessage syncMessage)
    {
        // Each occupied slot adds one entry with this part's number and the parcel id; empty slots
        // add nothing.
        foreach (CargoParcel cargoParcel in cargos)
        {
            if (cargoParcel)
            {
                syncMessage.AddEntry(sp.partNum, 8, (uint)cargoParcel.id);
            }
        }
    }

    public bool SlotOccupied(int s)
    {
        // Unity's object-to-bool conversion makes an empty or destroyed slot read as false.
        return cargos[s];
    }

    private void DropContents()
    {
        // Uses the non-short-circuit &, so both flags are always evaluated; an authoritative
        // client also sends move commands that place each parcel at its display object's position.
        if (sm.HasAuthority() & sm.isClient)
        {
            commands cmds = playercontrol.localPC.cmds;
            for (int i = 0; i < cargoCapacity; i++)
            {
                if (cargos[i])
                {
                    cmds.CmdMoveParcel(cargos[i].id, parcelsOnPad[i].transform.position);
                    sm.cargoWeight -= cargoWeight;
                    sm.sProps.loadedCargoCount--;
                    cargos[i] = null;
                }
            }
        }
        else
        {
            // Only a finished AI ship on the server calls for reinforcements when its pad is
            // dropped.
            if (sm.isServer & sm.isAI & sm.IsDone())
            {
                sm.aiBrain.CallForReinforcements();
            }
            for (int j = 0; j < cargoCapacity; j++)
            {
                if (cargos[j])
                {
                    sm.cargoWeight -= cargoWeight;
                    sm.sProps.loadedCargoCount--;
                    cargos[j] = null;
                }
            }
        }
        // Reset after the loops have cleared every slot, so the count and slots agree at zero.
        cargoCount = 0;
        if (!doNotAutoLoad)
        {
            sm.sProps.cargoCapacity -= cargoCapacity;
        }
    }

    private void ReinstateSelf()
    {
        if (!doNotAutoLoad)
        {
            sm.sProps.cargoCapacity += cargoCapacity;
        }
        ResortCargo();
    }

    public override bool Activate(playercontrol activator)
    {
        // Taking is tried before storing, so a player who can pick up tool 9 takes a parcel even
        // while holding one.
        if (activator && activator.inventory.CanPickUpTool(9))
        {
            return GiveCargoToPlayer(activator);
        }
        if (activator && activator.activeTool && activator.activeTool.GetComponent<InventoryCargo>())
        {
            return TakeCargoFromPlayer(activator);
        }
        return false;
    }

    public override void ActivateAbortion(playercontrol activator)
    {
        Deposit(activator);
    }

    public bool Deposit(playercontrol activator)
    {
        if (!activator || !activator.activeTool || !activator.activeTool.GetComponent<InventoryCargo>())
        {
            return false;
        }
        return TakeCargoFromPlayer(activator);
    }

    public void RemoveCargoFromSlot(GameObject parcel)
    {
        int slot;
        // The empty body scans for the slot holding this parcel's GameObject; if none matches,
        // slot ends at cargoCapacity and the method returns unchanged.
        for (slot = 0; slot < cargoCapacity && (!cargos[slot] || !(cargos[slot].gameObject == parcel)); slot++)
        {
        }
        if (slot >= cargoCapacity)
        {
            return;
        }
        if (cargos[slot])
        {
            cargoCount--;
        }
        cargos[slot] = null;
        parcelsOnPad[slot].SetActive(value: false);
        parcelsOnPad[slot].transform.localScale = cargoHiddenScale;
        ResortCargo();
        sm.cargoWeight -= cargoWeight;
        sm.sProps.loadedCargoCount--;
        if (sm.isServer && sm.isAI)
        {
            sm.aiBrain.CallForReinforcements();
        }
    }

    /// <summary>
    /// Rebuilds display state from the slots alone, so it repairs visuals after combine events
    /// regardless of earlier shows and hides.
    /// </summary>
    public void SetCargoVisibility()
    {
        for (int i = 0; i < cargoCapacity; i++)
        {
            if (cargos[i])
            {
                parcelsOnPad[i].transform.localScale = cargoVisibleScale;
                parcelsOnPad[i].SetActive(value: true);
            }
            else
            {
                parcelsOnPad[i].SetActive(value: false);
                parcelsOnPad[i].transform.localScale = cargoHiddenScale;
            }
        }
    }

    public void ResortCargo()
    {
        // Example: slots [A, null, B, null] become [A, B, null, null] as B moves from index 3 to
        // 1, hiding display 3 and showing display 1. cargoCount is not changed.
        for (int i = 0; i < cargoCapacity; i++)
        {
            if (cargos[i])
            {
                continue;
            }
            for (int j = i + 1; j < cargoCapacity; j++)
            {
                if (cargos[j])
                {
                    cargos[i] = cargos[j];
                    cargos[j] = null;
                    parcelsOnPad[j].SetActive(value: false);
                    parcelsOnPad[j].transform.localScale = cargoHiddenScale;
                    parcelsOnPad[i].transform.localScale = cargoVisibleScale;
                    parcelsOnPad[i].SetActive(value: true);
                    break;
                }
            }
        }
    }

    public int GetFirstSlotOfType(int cargoType)
    {
        for (int i = 0; i < cargoCapacity; i++)
        {
            if (cargos[i] && (int)cargos[i].cargoType == cargoType)
            {
                return i;
            }
        }
        // Returns -1 when no occupied slot has the requested type.
        return -1;
    }

    public bool TakeCargoFromPlayer(playercontrol pc)
    {
        // Only checks that a slot is free; the command carries the pad's part number and parcel
        // id, not the slot, and the tool is dropped locally right away.
        foreach (CargoParcel cargoParcel in cargos)
        {
            if (!cargoParcel)
            {
                pc.cmds.CmdAddCargoToPad(sp.sm.gameObject, sp.partNum, pc.activeTool.GetComponent<InventoryCargo>().cargoParcel.id);
                pc.inventory.QuickDropActiveTool(false);
                UIAudiomanager.UIAM.stowParcel.Play();
                return true;
            }
        }
        return false;
    }

    public bool HasParcel(int id)
    {
        foreach (CargoParcel cargoParcel in cargos)
        {
            if (cargoParcel && cargoParcel.id == id)
            {
                return true;
            }
        }
        return false;
    }

    public CargoParcel GetCargoInSlot(int s)
    {
        return cargos[s];
    }

    public void DestroyAllCargo(bool visuallyUpdate, bool destroyUnextractables = true)
    {
        for (int i = 0; i < cargoCapacity; i++)
        {
            // cargoCount drops for every destroyed parcel, but weight, loaded count and visuals
            // only change when visuallyUpdate is true.
            if (cargos[i])
            {
                Object.Destroy(cargos[i].gameObject);
                cargos[i] = null;
                cargoCount--;
                if (visuallyUpdate)
                {
                    sm.cargoWeight -= cargoWeight;
                    sm.sProps.loadedCargoCount--;
                    parcelsOnPad[i].SetActive(value: false);
                    parcelsOnPad[i].transform.localScale = cargoHiddenScale;
                }
            }
        }
    }

    public GameObject ForceAddCargo(CargoParcel cargoParcel)
    {
        int slot = 0;
        foreach (CargoParcel existing in cargos)
        {
            if (!existing)
            {
                AddCargoToSlot(slot, cargoParcel);
                ResortCargo();
                return null;
            }
            slot++;
        }
        // With every slot full, the last slot is targeted and its previous parcel's GameObject is
        // returned for the caller to handle; null means a free slot was used.
        GameObject displaced = cargos[cargoCapacity - 1].gameObject;
        AddCargoToSlot(cargoCapacity - 1, cargoParcel);
        return displaced;
    }

    public bool AddCargo(CargoParcel cargoParcel)
    {
        int slot = 0;
        foreach (CargoParcel existing in cargos)
        {
            // Stops at the first empty slot; if AddCargoToSlot rejects it, no later slot is tried.
            if (!existing)
            {
                if (AddCargoToSlot(slot, cargoParcel))
                {
                    ResortCargo();
                    return true;
                }
                return false;
            }
            slot++;
        }
        return false;
    }

    private bool AddCargoToSlot(int slot, CargoParcel cargoParcel)
    {
        // Rejects the add when the slot is past the array or the count already covers every
        // display object.
        if (slot >= cargos.Length || cargoCount >= parcelsOnPad.Length)
        {
            Debug.LogError("Added cargo to out of range slot: " + slot);
            return false;
        }
        cargoParcel.hiddenBecausePickedUp = true;
        sp.sm.cargoWeight += cargoWeight;
        sp.sm.sProps.loadedCargoCount++;
        cargos[slot] = cargoParcel;
        // The display object is chosen by the running count, not the slot: with two parcels
        // stored, the third display object is shown whatever the slot index.
        parcelsOnPad[cargoCount].transform.localScale = cargoVisibleScale;
        parcelsOnPad[cargoCount].SetActive(value: true);
        cargoCount++;
        return true;
    }

    public bool GiveCargoToPlayer(playercontrol pc)
    {
        // Scans from the highest slot down, so after compaction the last-filled parcel is handed
        // out; e.g. [A, B, null, null] gives B from slot 1.
        for (int slot = cargoCapacity - 1; slot > -1; slot--)
        {
            if (cargos[slot])
            {
                UIAudiomanager.UIAM.takeParcel.Play();
                pc.cmds.CmdTakeCargoFromPad(sp.sm.gameObject, sp.partNum, GetCargoInSlot(slot).id);
                return true;
            }
        }
        return false;
    }

    public override string GetNote()
    {
        playercontrol localPlayer = playercontrol.localPC;
        // Cargo is "held" when the active tool carries an InventoryCargo component.
        bool holdingCargo = localPlayer.activeTool && localPlayer.activeTool.GetComponent<InventoryCargo>();
        string note = "Cargo Pad Capacity: " + cargoCount + "/" + cargoCapacity + "\n";
        if (holdingCargo)
        {
            if (CanAcceptMoreCargo())
            {
                // Take prompts appear only when the pad has parcels and the player's inventory can
                // pick up tool 9.
                if (cargoCount > 0 && localPlayer.inventory.CanPickUpTool(9))
                {
                    note += "E: Store Cargo Parcel\nHold E: Take Cargo Parcel";
                }
                else if (cargoCount < cargoCapacity)
                {
                    note += "E: Store Cargo Parcel";
                }
            }
            else if (cargoCount > 0 && localPlayer.inventory.CanPickUpTool(9))
            {
                note += "Hold E: Take Cargo Parcel";
            }
        }
        else if (cargoCount > 0 && localPlayer.inventory.CanPickUpTool(9))
        {
            note += "Hold E: Take Parcel";
        }
        return note;
    }

    public bool AttemptGive(int pid)
    {
        // Capacity is checked locally before the command is sent; true means the request went out,
        // not that the pad accepted the parcel.
        if (CanAcceptMoreCargo())
        {
            playercontrol.localPC.cmds.CmdAddCargoToPad(sm.gameObject, sp.partNum, pid);
            return true;
        }
        return false;
    }
}
