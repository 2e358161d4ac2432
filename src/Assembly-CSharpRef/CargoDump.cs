/*
 * Keeps a cell's cargo groups keyed by id and counts them in dumpsAvailable, firing
 * onDumpContentsFilled whenever that count moves between zero and non-zero. Awake registers the
 * dump with the CellData on its root object. A client calls Activate, which empties its local copy
 * and asks the server for contents; the server answers through SendContents with GetContents, and
 * ReceiveContents rebuilds the groups and redraws the HUD. Taking and depositing cargo go out as
 * commands that name the dump by cell location and savedToIndex. Exclusive groups survive
 * ClearDump, are never sent by GetContents, and are kept when DecrementCargoGroup or
 * UpdateCollectionSize leaves them empty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Events;

public class CargoDump : MonoBehaviour
{
    public CellData cd;
    /// <summary>
    /// Each entry adds one to dumpsAvailable, so change this only through AddCollection,
    /// ClearCollection and ClearDump to keep the count matching.
    /// </summary>
    public Dictionary<int, CargoGroupFancy> cargoCollections = new Dictionary<int, CargoGroupFancy>();
    public bool active;
    public static int rollingIdentifier = 0;
    public OnDumpActivated onDumpActivated;
    /// <summary>
    /// Handlers set success to true to claim the activation, which stops ActivationAbort from
    /// depositing the player's inventory.
    /// </summary>
    public delegate void OnDumpActivated(playercontrol pc, ref bool success);
    [SerializeField]
    private DumpContentsFilled onDumpContentsFilled = new DumpContentsFilled();
    [System.Serializable]
    public class CargoGroupFancy : CargoGroup
    {
        public delegate void OnCargoModified(CargoGroup cg);
        public OnCargoModified onCargoModified;
        public bool exclusive;

        public CargoGroupFancy(CargoParcel.CargoItem r1, int a1, int id)
        {
            CargoStack cs1 = new CargoStack();
            cs1.cargo = (int)r1;
            cs1.amount = a1;
            this.id = id;
            cargo = new CargoStack[1] { cs1 };
        }
        public CargoGroupFancy(CargoStack[] stacks, int id)
        {
            this.id = id;
            cargo = stacks;
        }
        /// <summary>
        /// Only the array reference is copied, so this group and cg share the same CargoStack
        /// objects; exclusive starts false and no callback is carried over.
        /// </summary>
        public CargoGroupFancy(CargoGroup cg)
        {
            cargo = cg.cargo;
            id = cg.id;
        }
    }
    [System.Serializable]
    public class DumpContentsFilled : UnityEvent<bool> { }

    [System.Serializable]
    public class CargoGroup
    {
        /// <summary>
        /// An empty array by default, which IsEmpty treats as empty.
        /// </summary>
        public CargoStack[] cargo = new CargoStack[0];
        public int id = -1;
        public CargoGroup()
        {
        }
        public CargoGroup(int id)
        {
            this.id = id;
        }
        public CargoGroup(CargoParcel.CargoItem r1, int a1, int id)
        {
            CargoStack cs1 = new CargoStack();
            cs1.cargo = (int)r1;
            cs1.amount = a1;
            this.id = id;
            cargo = new CargoStack[1] { cs1 };
        }
        /// <summary>
        /// Returns true when no stack has an amount above zero, so a zero-length array or all-zero
        /// amounts both count as empty.
        /// </summary>
        public bool IsEmpty()
        {
            foreach (CargoStack cargoStack in cargo)
            {
                if (cargoStack.amount > 0) return false;
            }
            return true;
        }
        [System.Serializable]
        public class CargoStack
        {
            public int cargo;
            public int amount;
        }
    }
    [SerializeField]
    public DeployPointRandomizer linkedDeployPoint = null;
    [SerializeField]
    bool allowDeposit = true;
    [SerializeField]
    bool spawnTreasure = false;

    /// <summary>
    /// Activate switches this off while it clears, so that wiping the local copy fires no "emptied"
    /// event.
    /// </summary>
    private bool playChangeEffects = true;
    private int _dumpsAvailable = 0;
    private int dumpsAvailable
    {
        get {
            return _dumpsAvailable;
        }
        // Fires only on a change between zero and non-zero: 0→1 invokes true, 1→2 invokes nothing,
        // 1→0 invokes false.
        set {
            if (playChangeEffects)
            {
                if (value != 0 && _dumpsAvailable == 0) onDumpContentsFilled.Invoke(true);
                else if (value == 0 && _dumpsAvailable != 0) onDumpContentsFilled.Invoke(false);
            }
            _dumpsAvailable = value;
        }
    }

    void Awake()
    {
        // Needs a CellData on the root object, or the call on the next line throws a
        // NullReferenceException.
        cd = transform.root.GetComponent<CellData>();
        cd.RegisterCargoDump(this); 
        
        if (spawnTreasure) cd.treasureCaches.Add(this);
    }

    void PlayerEnteredCell()
    {
    }
    void CellEmptied()
    {
    }
    public void ClearCollection(int id)
    {
        // The count only goes down when the key really existed, so clearing the same id twice
        // lowers it once.
        bool success = cargoCollections.Remove(id);
        if(success) dumpsAvailable--;
    }
    public int savedToIndex = -1;
    public void ClearDump()
    {
        // The count drops to zero first, which may fire false, then climbs back once per kept
        // exclusive group. For example, 3 groups with 1 exclusive end with a count of 1 after
        // events false then true.
        dumpsAvailable = 0;
        Dictionary<int, CargoGroupFancy> newGroups = new Dictionary<int, CargoGroupFancy>();
        foreach (var cargoGroup in cargoCollections)
        {
            if (cargoGroup.Value.exclusive)
            {
                newGroups.Add(cargoGroup.Key, cargoGroup.Value);
                dumpsAvailable++;
            }
        }
        cargoCollections = newGroups;
    }
    public void AddCollection(int id, CargoGroup cost, bool exclusive)
    {
        // A duplicate id is ignored, and both the stored group and the count are left as they
        // were.
        if (!cargoCollections.ContainsKey(id))
        {
            CargoGroupFancy newGroup;
            if (cost is CargoGroupFancy)
            {
                // The caller's own object is stored and its exclusive flag is overwritten.
                newGroup = cost as CargoGroupFancy; 
                cargoCollections.Add(id, newGroup);
                newGroup.exclusive = exclusive;
            }
            else
            {
                newGroup = new CargoGroupFancy(cost);
                cargoCollections.Add(id, newGroup);
                newGroup.exclusive = exclusive;
            }
            dumpsAvailable++;
        }
    }
    public void UpdateCollectionSize(int id, CargoGroup mod, playercontrol pc)
    {
        if (cargoCollections.TryGetValue(id, out CargoGroupFancy group))
        {
            // Copies stack references slot by slot for the length of the stored group, so mod
            // needs at least that many stacks or indexing throws.
            for(int i = 0; i < group.cargo.Length; i++)
            {
                group.cargo[i] = mod.cargo[i];
            }
            if (!group.exclusive && group.IsEmpty()) ClearCollection(group.id);
        }
        // The HUD is redrawn even when the id was not found.
        if (active) UI_HUDManager.HUDCanvas.cargoDumpUI.DisplayDump(this, pc);
    }
    public bool DecrementCargoGroup(int id, int ind, out CargoGroup cargo)
    {
        // ind must be a valid stack index. For example, amounts [1,0] become [0,0]; the callback
        // fires and a non-exclusive group is removed, yet it is still returned through cargo.
        if(cargoCollections.TryGetValue(id, out CargoGroupFancy group) && group.cargo[ind].amount > 0)
        {
            group.cargo[ind].amount--;
            cargo = group;
            group.onCargoModified?.Invoke(group);
            if (group.IsEmpty() && !group.exclusive) ClearCollection(id);
            return true;
        }
        cargo = null;
        return false;
    }
    public void TryTakeCargo(playercontrol pc, int id, int ind)
    {
        // The request goes to the server only when this inventory check passes; the dump itself is
        // not changed here.
        if (pc.inventory.CanPickUpTool(9))
        {
            pc.cmds.CmdRequestParcelFromDump(cd.location.x, cd.location.y, savedToIndex, id, ind);
        }
    }
    public void Activate(playercontrol pc)
    {
        active = true;
        playChangeEffects = false;
        // A host (isServer) keeps its collections, because its copy is the one that gets sent out.
        if (!pc.isServer)
        {
            ClearDump();
        }
        // Effects are turned back on before the request, so contents that arrive later fire the
        // filled event.
        playChangeEffects = true;
        RequestContents(pc);
        UI_HUDManager.HUDCanvas.cargoDumpUI.DisplayDump(this, pc);
    }
    void RequestContents(playercontrol pc)
    {
        pc.cmds.CmdRequestDumpContents(cd.location.x, cd.location.y, savedToIndex);
    }
    public void SendContents(playercontrol pc)
    {
        // Exclusive groups count toward dumpsAvailable, so a dump that holds only exclusive groups
        // still sends an empty array.
        if (dumpsAvailable < 1) return;
        pc.cmds.onlyThisUser.RpcSendDumpConents(cd.location.x, cd.location.y, savedToIndex, GetContents());
    }
    public void ReceiveContents(CargoGroup[] groups, playercontrol pc)
    {
        if (!pc.isServer)
        {
            ClearDump();
        }
        // Every received group is added as non-exclusive, and ids already present are skipped.
        foreach (var cargoGroup in groups) AddCollection(cargoGroup.id, cargoGroup, false);
        if (!active) return;
        UI_HUDManager.HUDCanvas.cargoDumpUI.DisplayDump(this, pc);
    }
    public CargoGroup[] GetContents()
    {
        List<CargoGroup> outList = new List<CargoGroup>();
        foreach (var item in cargoCollections)
        {
            if(!item.Value.exclusive) outList.Add(item.Value);
        }
        return outList.ToArray();
    }
    public void DepositInventory(playercontrol pc)
    {
        //deposit inventory
        playerInventory inventory = pc.inventory;
        // itr follows the slot index in inventoryTools, which DropTool needs.
        int itr = -1;
        bool success = false;
        int[] cargo = new int[CargoParcel.allCargoDatas.acquireableCargoCount];
        foreach (var item in inventory.inventoryTools)
        {
            itr++;
            if (item == null || !(item is InventoryCargo inventoryCargo)) continue;
            var data = CargoParcel.allCargoDatas.cargoDatas[(int)inventoryCargo.cargoParcel.cargoType];
            //only take the cargo if it's a resource, not parts or scrap
            if (!CargoParcel.allCargoDatas.cargoDatas[(int)data.givesResource].acquireable) continue;
            if (pc.activeTool == item) inventory.QuickDropActiveTool(false);
            else inventory.DropTool(itr);
            // Tallies per resource: two parcels of the same resource with capacity 5 each leave 10
            // at its index.
            cargo[data.givesResource.CargoToIndex()] += data.capacity;
            pc.cmds.CmdExtractParcel(inventoryCargo.cargoParcel.id, cd.location.x, cd.location.y, savedToIndex);
            success = true;
        }
        if (success)
        {
            UIAudiomanager.UIAM.stowParcel.Play();
            if (GMData.GMDataScript.GameMode == GameModesData.GameModes.expedition)
                QuestManager.qm.AddToStockpile(cargo, QuestManager.StockpileTypes.itemsGained);
        }
    }
    public void ActivationAbort(playercontrol pc)
    {
        // Does nothing when deposits are disallowed; otherwise the inventory is deposited unless a
        // handler claims the activation.
        if (!allowDeposit) return;
        bool success = false;
        onDumpActivated?.Invoke(pc, ref success);
        if (!success) DepositInventory(pc);
    }
}
