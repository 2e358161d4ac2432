/*
 * Models a floating cargo parcel in the world and holds the shared table that describes every
 * cargo type. The static SpawnParcel, SpawnParcelForClient and GetParcel methods keep each live
 * parcel in the GMDataScript.allParcels slot that matches its id. When a parcel starts it
 * subscribes to CellManager's cell-swap event and hides itself when it is too many cells from the
 * current cell; on the server it also registers with its cell. OnDestroy undoes these steps. The
 * parcel is shown only while neither the picked-up flag nor the distant flag is set. Pickup runs
 * from Activate, which sends a request command, to PickUp, which binds the parcel to a new
 * InventoryCargo tool.
 */
using System;
using static GMData;
using UnityEngine;
using UnityEngine.Networking;

public class CargoParcel : Activatable
{
    /// <summary>
    /// One table shared by every parcel and by CargoItemExtensions; cargoDatas is indexed by the
    /// CargoItem ordinal, so (int)CargoItem.synthest, which is 41, reads the "Synthest" entry.
    /// </summary>
    public static readonly CargoDatas allCargoDatas = new CargoDatas();

    /// <summary>
    /// A negative index returns "None" without touching the table; any other value indexes
    /// cargoDatas directly, so index 0 yields the lowercase "none" entry and a value past the end
    /// throws.
    /// </summary>
    public static string GetCargoName(int r)
    {
        if (r < 0)
        {
            return "None";
        }
        return allCargoDatas.cargoDatas[r].cargoName;
    }

    /// <summary>
    /// Set by the spawn methods right after Instantiate, so it holds the real type by the time
    /// GetNote reads it.
    /// </summary>
    public CargoItem cargoType;

    [SerializeField]
    private Rigidbody rb;

    /// <summary>
    /// Serialized as a cell count and squared once in Awake, because EvaulateIfHidden compares it
    /// with a squared offset length.
    /// </summary>
    [SerializeField]
    private int maxDistance = 2;

    /// <summary>
    /// Index of this parcel's slot in GMDataScript.allParcels; -1 means the parcel no longer owns a
    /// slot, and OnDestroy then leaves the array alone.
    /// </summary>
    public int id;
    /// <summary>
    /// Depth below sea level clamped to 0..maxDepth, recomputed on every FixedUpdate.
    /// </summary>
    private float depth;

    /// <summary>
    /// Caps the depth used for buoyancy, so sinking further adds no more lift.
    /// </summary>
    [SerializeField]
    private float maxDepth;

    /// <summary>
    /// Upward force per unit of clamped depth.
    /// </summary>
    [SerializeField]
    private float depthForce;

    /// <summary>
    /// Multiplies vertical velocity to damp bobbing while submerged.
    /// </summary>
    [SerializeField]
    private float waterDrag;

    /// <summary>
    /// Inventory tool prefab: Activate checks its toolID and PickUp passes its gameObject to the
    /// inventory.
    /// </summary>
    [SerializeField]
    private toolBase inventoryVersion;

    /// <summary>
    /// Each setter stores its flag and then calls TryToHide, which combines both flags into the
    /// object's active state.
    /// </summary>
    public bool hiddenBecausePickedUp
    {
        set
        {
            _hiddenBecausePickedUp = value;
            TryToHide();
        }
        get
        {
            return _hiddenBecausePickedUp;
        }
    }

    public bool hiddenBecauseDistant
    {
        set
        {
            _hiddenBecauseDistant = value;
            TryToHide();
        }
        get
        {
            return _hiddenBecauseDistant;
        }
    }

    private bool _hiddenBecausePickedUp;
    private bool _hiddenBecauseDistant;

    /// <summary>
    /// Cell the parcel was last registered in; RegisterToCell passes it as the old cell when moving
    /// the registration.
    /// </summary>
    [NonSerialized]
    public Vector2Int currentCell;

    [NonSerialized]
    public bool willBeDeleted;

    /// <summary>
    /// Both overloads forward to GetCargoName, so a negative int still yields "None".
    /// </summary>
    public static string GetResourceName(CargoItem c)
    {
        return GetCargoName((int)c);
    }

    public static string GetResourceName(int c)
    {
        return GetCargoName(c);
    }

    /// <summary>
    /// Squares the serialized distance once, for example 2 becomes 4, so it can be compared with
    /// sqrMagnitude without a square root.
    /// </summary>
    public override void Awake()
    {
        maxDistance *= maxDistance;
    }

    /// <summary>
    /// Shared by all spawns; the next search starts here, so slots are handed out in turn rather
    /// than by refilling the lowest freed slot. It can reach 4096, and the modulo in SpawnParcel
    /// wraps it.
    /// </summary>
    private static int lastSpawnParcelId = 0; //Dirty cheap trick to minimize chance of error

    /// <summary>
    /// Needs allParcels to hold at least 4096 entries. It probes every slot once, starting after
    /// the last one used. For example, with lastSpawnParcelId at 4095 and that slot free, it
    /// returns 4095 and stores 4096, and the next call begins at (0 + 4096) % 4096 = 0. It logs and
    /// returns -1 when all 4096 slots are taken.
    /// </summary>
    public static int SpawnParcel(CargoItem cargoType, Vector3 position)
    {
        int i;
        int startPivot = lastSpawnParcelId;
        for (int j = 0; j < 4096; j++)
        {
            i = (j + startPivot) % 4096;
            // Unity's object test treats a destroyed parcel as false, so a slot whose parcel was
            // destroyed counts as free.
            if (!GMDataScript.allParcels[i])
            {
                CargoParcel newPar = Instantiate(GMDataScript.parcelPrefab).GetComponent<CargoParcel>();
                newPar.cargoType = cargoType;
                newPar.transform.position = position;
                newPar.id = i;
                GMDataScript.allParcels[i] = newPar;
                lastSpawnParcelId = i + 1;
                return i;
            }
        }

        Debug.Log("Failed to spawn parcel.");
        return -1;
    }

    /// <summary>
    /// Puts a parcel in the exact slot given by the caller and replaces whatever is there; the id
    /// is not range-checked.
    /// </summary>
    public static CargoParcel SpawnParcelForClient(CargoItem cargoType, Vector3 position, int parcelId)
    {
        if (GMDataScript.allParcels[parcelId])
        {
            Debug.Log("Spawned parcel in filled spot " + GMDataScript.allParcels[parcelId].hiddenBecausePickedUp);
            // Destroy is deferred to the end of the frame, so the old parcel's OnDestroy runs
            // after the new one owns the slot; setting its id to -1 stops that OnDestroy from
            // clearing the new parcel's slot.
            GMDataScript.allParcels[parcelId].id = -1;
            Destroy(GMDataScript.allParcels[parcelId].gameObject);
        }
        CargoParcel newPar = Instantiate(GMDataScript.parcelPrefab).GetComponent<CargoParcel>();
        newPar.id = parcelId;
        newPar.cargoType = cargoType;
        newPar.transform.position = position;
        GMDataScript.allParcels[parcelId] = newPar;
        return newPar;
    }

    /// <summary>
    /// Returns the raw slot value for any other id, which may be null or a destroyed parcel.
    /// </summary>
    public static CargoParcel GetParcel(int parcelId)
    {
        if (parcelId == -1)
        {
            return null;
        }
        return GMDataScript.allParcels[parcelId];
    }

    // Start is called before the first frame update
    void Start()
    {
        // When no network client is active, the Rigidbody is removed and the component is
        // disabled, which stops FixedUpdate; the later rb null checks rely on this.
        if (!NetworkClient.active)
        {
            Destroy(rb);
            enabled = false;
        }
        // The handler added here must be removed in OnDestroy, or the cell manager keeps calling
        // into a destroyed parcel.
        if (CellManager.cellManager != null)
        {
            CellManager cm = CellManager.cellManager;
            cm.CellSwapEventHandler += CellSwapHandler;

            //MUST EVALUATE BEFORE CELLMANAGEMENT

            EvaulateIfHidden();

            // Only the server registers parcels with cells; the first registration passes the same
            // cell as both the old and the new cell.
            if (NetworkServer.active)
            {
                this.currentCell = CellManager.cellManager.GetCellOfPosition(this.transform.position);

                cm.RegisterCargoToCell(this, currentCell, currentCell);
            }
        }
    }

    /// <summary>
    /// Reverses Start: it unsubscribes, unregisters from the last known cell, and frees the slot.
    /// </summary>
    private void OnDestroy()
    {
        if (CellManager.cellManager != null)
        {
            CellManager.cellManager.CellSwapEventHandler -= CellSwapHandler;
            CellManager.cellManager.UnregisterCargoToCell(this, currentCell);
        }
        // The slot is cleared only when this parcel still owns one; a parcel replaced by
        // SpawnParcelForClient has id -1 and leaves the slot alone.
        if (id > -1 & GMDataScript != null)
        {
            GMDataScript.allParcels[id] = null;
        }
    }

    /// <summary>
    /// Recomputes the cell from the current position. Every peer updates currentCell, but only the
    /// server moves the registration, from the old currentCell to the new one.
    /// </summary>
    public void RegisterToCell()
    {
        if (CellManager.cellManager != null)
        {
            //Check if it should switch cell
            Vector2Int tempCell = CellManager.cellManager.GetCellOfPosition(this.transform.position);
            if (tempCell != this.currentCell)
            {
                if (NetworkServer.active)
                {
                    CellManager.cellManager.RegisterCargoToCell(this, currentCell, tempCell);
                }
                this.currentCell = tempCell;
            }
        }
    }

    /// <summary>
    /// Runs on creation and again whenever TryToHide reactivates the object; the velocity reset
    /// makes a shown parcel start at rest instead of resuming its earlier motion.
    /// </summary>
    private void OnEnable()
    {
        RegisterToCell();

        if (rb) //rb may have been destroyed, so check for null
        {
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }
    }

    /// <summary>
    /// Buoyancy with vertical drag, for example depthForce 20, waterDrag 2, depth 0.5 and
    /// velocity.y -3 give 10 + 6 = 16 upward; a depth that clamps to 0 applies no force.
    /// </summary>
    private void FixedUpdate()
    {
        if (rb)  //rb may have been destroyed, so check for null
        {
            depth = Mathf.Clamp(GMDataScript.GetDepthBelowSeaLevel(transform.position), 0, maxDepth);

            if (depth > 0)
            {
                rb.AddForce(0f, (depth * depthForce) - (rb.velocity.y * waterDrag), 0f);
            }
        }
    }

    /// <summary>
    /// The object is active only when neither flag is set; the activeSelf checks skip redundant
    /// SetActive calls, and the leading test makes a setter called on a destroyed parcel do
    /// nothing.
    /// </summary>
    private void TryToHide()
    {
        if (this && gameObject)
        {
            if (hiddenBecauseDistant || hiddenBecausePickedUp)
            {
                if (gameObject.activeSelf)
                {
                    gameObject.SetActive(false);
                }
            }
            else
            {
                if (!gameObject.activeSelf)
                {
                    gameObject.SetActive(true);
                }
            }
        }
    }

    /// <summary>
    /// The cell argument is ignored; any swap triggers a fresh distance check.
    /// </summary>
    public void CellSwapHandler(Vector2Int v)
    {
        EvaulateIfHidden();
    }

    /// <summary>
    /// Without a CellManager the distant flag is left as it was. With maxDistance squared to 4, an
    /// offset of (2,1) gives sqrMagnitude 5 and hides the parcel, while (2,0) gives 4 and keeps it
    /// shown.
    /// </summary>
    public void EvaulateIfHidden()
    {
        if (CellManager.cellManager != null)
        {
            //If it is too far away cell wise, deactivate.
            CellManager cm = CellManager.cellManager;

            Vector2Int currOffset = cm.GetCurrentCellOffset(this.transform.position);
            if (currOffset.sqrMagnitude > maxDistance)
            {
                hiddenBecauseDistant = true;
                return;
            }
            else
            {
                hiddenBecauseDistant = false;
            }
        }
    }

    //PICK-UP

    public override bool Activate(playercontrol activator)
    {
        // Only asks the server for a pickup when the player's inventory can accept this parcel's
        // tool, and always returns false; the pickup itself happens later in PickUp.
        if (activator.inventory.CanPickUpTool(inventoryVersion.toolID))
        {
            activator.cmds.CmdRequestParcelPickup(this.id);
        }
        return false;
    }

    /// <summary>
    /// On success, the new tool's InventoryCargo is pointed back at this parcel; this method does
    /// not change the parcel's hidden flags.
    /// </summary>
    public bool PickUp(playerInventory pi)
    {
        GameObject newTool = pi.pickUpTool(inventoryVersion.gameObject, true);
        if (newTool)
        {
            newTool.GetComponent<InventoryCargo>().SetCargoParcel(this);
            return true;
        }
        else
        {
            Debug.Log("Could not pick up parcel");
            return false;
        }
    }

    /// <summary>
    /// Interaction prompt built from the table name of this parcel's type.
    /// </summary>
    public override string GetNote()
    {
        return "E: Take " + GetCargoName((int)cargoType) + " parcel";
    }

    /// <summary>
    /// Holds instance arrays, though the code uses only the single static allCargoDatas.
    /// </summary>
    public class CargoDatas
    {
        /// <summary>
        /// Position k here is the cargo whose packagingIndex is k, so TransformIndexToCargo and
        /// CargoToIndex undo each other: 9 gives arcenite, and arcenite's packagingIndex is 9.
        /// </summary>
        public CargoItem[] acquireableCargos = new CargoItem[] {
        CargoParcel.CargoItem.gold, CargoParcel.CargoItem.wood, CargoParcel.CargoItem.aetherium, CargoParcel.CargoItem.cyprium, CargoParcel.CargoItem.magnesite,
        CargoParcel.CargoItem.pigeons, CargoParcel.CargoItem.nitranite, CargoParcel.CargoItem.floatStone, CargoParcel.CargoItem.oil, CargoParcel.CargoItem.arcenite, CargoParcel.CargoItem.synthest,
        CargoParcel.CargoItem.demonFlesh, CargoParcel.CargoItem.ancientBone, CargoParcel.CargoItem.pirateKingCoin, CargoParcel.CargoItem.demonGlass
        };
        /// <summary>
        /// Equals the length of acquireableCargos but is not derived from it, so the two must be
        /// changed together.
        /// </summary>
        public int acquireableCargoCount = 15;

        /// <summary>
        /// Entry n describes CargoItem value n, down to lastEntry, which reads the final "None".
        /// Refined cargos reuse the givesResource and packagingIndex of their base resource, for
        /// example Petrified Wood gives wood with packagingIndex 1. Trade goods give none and have
        /// zero capacity and value.
        /// </summary>
        public CargoData[] cargoDatas = new CargoData[] {
            new CargoData { cargoName = "none",  givesResource = CargoItem.gold,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0 },

            new CargoData { cargoName = "Gold", givesResource = CargoItem.gold, capacity = 10, goldValue = 1000, acquireable = true, hideIfMissingResource = false, packagingIndex = 0, cargoDescription = "Rarity:\nUncommon\n\nGold is a multipurpose resource used to access special research and contract fort functions. Gold can be acquired by collecting bounties placed on ships across the archipelago or looting it from cargo ships and forts.", iconName="goldIcon"},
            new CargoData { cargoName = "Wood", givesResource = CargoItem.wood, capacity = 30, goldValue = 100, acquireable = true, hideIfMissingResource = false, packagingIndex = 1, cargoDescription = "Rarity:\nCommon\n\nWood is a ship building resource. Wood is harvested by hitting trees with an axe. Trees can be found on many islands across the archipelago.", iconName="woodIcon" },
            new CargoData { cargoName = "Aetherium", givesResource = CargoItem.aetherium, capacity = 30, goldValue = 150, acquireable = true, hideIfMissingResource = false, packagingIndex = 2, cargoDescription = "Rarity:\nCommon\n\nAetherium is a ship building resource. Aetherium is harvested by hitting aetherium rocks with a pickaxe. Aetherium rocks can be found at high altitudes on many islands across the archipelago.", iconName="aetheriumIcon" },
            new CargoData { cargoName = "Cyprium", givesResource = CargoItem.cyprium, capacity = 10, goldValue = 400, acquireable = true, hideIfMissingResource = false, packagingIndex = 3, cargoDescription = "Rarity:\nCommon\n\nCyprium is a ship building resource. Cyprium is harvested by hitting cyprium rocks with a pickaxe. Cyprium rocks can be found near trees on many islands across the archipelago.", iconName="cypriumIcon" },
            new CargoData { cargoName = "Magnesite", givesResource = CargoItem.magnesite, capacity = 5, goldValue = 550, acquireable = true, hideIfMissingResource = false, packagingIndex = 4, cargoDescription = "Rarity:\nUncommon\n\nMagnesite is a ship building resource. Magnesite is harvested by hitting magnesite rocks with a pickaxe. Magnesite rocks are found within large magnetic rings on a few islands of the archipelago.", iconName="magnesiteIcon" },
            new CargoData { cargoName = "Pigeons", givesResource = CargoItem.pigeons, capacity = 6, goldValue = 550, acquireable = true, hideIfMissingResource = false, packagingIndex = 5, cargoDescription = "Rarity:\nRare\n\nPigeons are a specialized ship building resource. Pigeons are harvested by shooting down pigeon nests with a firearm. Pigeon nests are found on cliff faces and inside trees on islands across the archipelago.", iconName="pigeonsIcon" },
            new CargoData { cargoName = "Nitranite", givesResource = CargoItem.nitranite, capacity = 10, goldValue = 400, acquireable = true, hideIfMissingResource = false, packagingIndex = 6, cargoDescription = "Rarity:\nCommon\n\nNitranite is a ship building resources. Nitranite is harvested by hitting nitranite rocks with a pickaxe. Nitranite rocks can be found on the coasts of many islands across the archipelago. Nitranite rocks are highly unstable and may explode when mined.", iconName="nitraniteIcon" },
            new CargoData { cargoName = "Float Stone", givesResource = CargoItem.floatStone, capacity = 10, goldValue = 550, acquireable = true, hideIfMissingResource = false, packagingIndex = 7, cargoDescription = "Rarity:\nUncommon\n\nFloat stone is a specialized ship building resource. Float stone is harvested by hitting float stone rocks with a pickaxe. Float stone rocks can be found levitating above a few islands of the archipelago.", iconName="floatStoneIcon" },
            new CargoData { cargoName = "Oil", givesResource = CargoItem.oil, capacity = 10, goldValue = 400, acquireable = true, hideIfMissingResource = false, packagingIndex = 8, cargoDescription = "Rarity:\nCommon\n\nOil is a ship building resource. Oil is harvested by hitting the rocks at the base of an oil leak with a pickaxe. Oil leaks can be found underwater near many of the islands across the archipelago.", iconName="oilIcon" },
            new CargoData { cargoName = "Petrified Wood", givesResource = CargoItem.wood,  capacity = 90,  goldValue = 300,  acquireable = false, packagingIndex = 1,  iconName="parcelIcon"},
            new CargoData { cargoName = "Hardened Aetherium", givesResource = CargoItem.aetherium,  capacity = 90,  goldValue = 450,  acquireable = false, packagingIndex = 2,  iconName="parcelIcon"},
            new CargoData { cargoName = "Crystal Cyprium", givesResource = CargoItem.cyprium,  capacity = 30,  goldValue = 1200,  acquireable = false, packagingIndex = 3,  iconName="parcelIcon"},
            new CargoData { cargoName = "Resonant Magnesite", givesResource = CargoItem.magnesite,  capacity = 15,  goldValue = 1650,  acquireable = false, packagingIndex = 4,  iconName="parcelIcon"},
            new CargoData { cargoName = "Compressed Nitranite", givesResource = CargoItem.nitranite,  capacity = 30,  goldValue = 1200,  acquireable = false, packagingIndex = 6,  iconName="parcelIcon"},
            new CargoData { cargoName = "Refined Oil", givesResource = CargoItem.oil,  capacity = 30,  goldValue = 1200,  acquireable = false, packagingIndex = 8,  iconName="parcelIcon"},
            new CargoData { cargoName = "Arcenite", givesResource = CargoItem.arcenite,  capacity = 5,  goldValue = 1200,  acquireable = true, packagingIndex = 9, cargoDescription = "Rarity:\nRare\n\nArcenite is a specialized fort building resource. Arcenite is not naturally occuring and can be acquired by stealing it from cargo ships, defeating ancient constructs or delivering the artifact.", iconName="arceniteIcon" },
            new CargoData { cargoName = "Gold Ingots", givesResource = CargoItem.gold,  capacity = 30,  goldValue = 3000,  acquireable = false, packagingIndex = 0,  iconName="parcelIcon"},
            new CargoData { cargoName = "Spare Parts", givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="parcelIcon"},
            new CargoData { cargoName = "Munitions", givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="parcelIcon"},
            new CargoData { cargoName = "Manuscripts", givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="parcelIcon"},
            new CargoData { cargoName = "Letters", givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="parcelIcon"},
            new CargoData { cargoName = "Animal Feed", givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="parcelIcon"},
            new CargoData { cargoName = "Useless Garbage", givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="parcelIcon"},
            new CargoData { cargoName = "Dust", givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="parcelIcon"},
            new CargoData { cargoName = "Spice", givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="parcelIcon"},
            new CargoData { cargoName = "Oranges", givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="parcelIcon"},
            new CargoData { cargoName = "Flax", givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="parcelIcon"},
            new CargoData { cargoName = "Machine Cores", givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="parcelIcon"},
            new CargoData { cargoName = "Grilled Leeks", givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="parcelIcon"},
            new CargoData { cargoName = "Factory Tools", givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="parcelIcon"},
            new CargoData { cargoName = "Trimmed Armor", givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="parcelIcon"},
            new CargoData { cargoName = "Sunshark Fin", givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="parcelIcon"},
            new CargoData { cargoName = "Textiles", givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="parcelIcon"},
            new CargoData { cargoName = "Pickle Tail", givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="parcelIcon"},
            new CargoData { cargoName = "Sky Whale Oil", givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="parcelIcon"},
            new CargoData { cargoName = "Unethical Weaponry", givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="parcelIcon"},
            new CargoData { cargoName = "Ice Cold Milk", givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="parcelIcon"},
            new CargoData { cargoName = "Sabatoged Components", givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="parcelIcon"},
            new CargoData { cargoName = "Counterfeit Coinage", givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="parcelIcon"},
            new CargoData { cargoName = "Illegal Augmentations", givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="parcelIcon"},
            new CargoData { cargoName = "Synthest", givesResource = CargoItem.synthest, capacity = 10, goldValue = 2200, acquireable = true, packagingIndex = 10, cargoDescription = "Rarity:\nRare\n\nSynthest is a specialized ship building resource. Synthest is not naturally occuring and can only be acquired by claiming the contents of synthesizers across the archipelago.", iconName="synthestIcon" },
            new CargoData { cargoName = "Demon Flesh", givesResource = CargoItem.demonFlesh, capacity = 10, goldValue = 2000, acquireable = true, packagingIndex = 11, cargoDescription = "Rarity:\nRare\n\nDemon flesh is a specialized ship building resource. Demon flesh can be harvested by hitting the flesh of washed up demon corpses with an axe. Demon corpses rarely appear on the coasts of a few islands of the archipelago. Disturbing the demon corpses summons a guardian.", iconName="demonFleshIcon" },
            new CargoData { cargoName = "Ancient Bone", givesResource = CargoItem.ancientBone, capacity = 15, goldValue = 2000, acquireable = true, packagingIndex = 12, cargoDescription = "Rarity:\nRare\n\nAncient bone is a specialized ship building resource. Ancient bone can be harvested by hitting the bones of washed up demon corpses with an axe. Demon corpses rarely appear on the coasts of a few islands of the archipelago. Disturbing the demon corpses summons a guardian.", iconName="ancientBoneIcon" },
            new CargoData { cargoName = "Bounty Coin", givesResource = CargoItem.pirateKingCoin, capacity = 10, goldValue = 25000, acquireable = true, hideIfMissingResource = false, packagingIndex = 13, cargoDescription = "Rarity:\nRare\n\nBounty coin is a special currency. Bounty coin can only be claimed by destroying a ship with a skull bounty without having a skull bounty yourself. The bounty hunters at Tower Reckongale will exchange coins for resources.\n\nHigher value skull bounties are worth more bounty coins.", iconName="pirateKingCoinIcon" },
            new CargoData { cargoName = "Demon Glass", givesResource = CargoItem.demonGlass, capacity = 10, goldValue = 1000, acquireable = true, hideIfMissingResource = true, packagingIndex = 14, cargoDescription = "Rarity:\nRare\n\nDemon Glass is a mysterious resource with unclear applications. The glass emits an unknown energy when reforged into a ring. Explore the mainland of the archipelago equipped with a Demon Gate to learn more.", iconName="demonGlassIcon" },

            new CargoData { cargoName = "Aetherium Slag",  givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="aetheriumIcon"},
            new CargoData { cargoName = "Knotted Wood",  givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="woodIcon"},
            new CargoData { cargoName = "Inert Nitranite",  givesResource = CargoItem.none,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0,  iconName="nitraniteIcon"},
            new CargoData { cargoName = "Enemy Intelligence", givesResource = CargoItem.gold,  capacity = 5,  goldValue = 500,  acquireable = false, packagingIndex = 0, bonusInfluence=25,  iconName="parcelIcon"},
            new CargoData { cargoName = "Incriminating Evidence", givesResource = CargoItem.gold,  capacity = 5,  goldValue = 500,  acquireable = false, packagingIndex = 0, bonusInfluence=25, iconName="parcelIcon"},
            new CargoData { cargoName = "None", givesResource = CargoItem.gold,  capacity = 0,  goldValue = 0,  acquireable = false, packagingIndex = 0}
        };
    }

    /// <summary>
    /// Fields left out of an initializer keep their defaults: bonusInfluence 0 and
    /// hideIfMissingResource true.
    /// </summary>
    public class CargoData
    {
        public string cargoName;
        public CargoItem givesResource;
        public int capacity;
        public int goldValue;
        public bool acquireable;
        public int packagingIndex;
        public string cargoDescription;
        public string iconName;
        public int bonusInfluence = 0;
        public bool hideIfMissingResource = true;
    }

    /// <summary>
    /// The ordinals index cargoDatas, so a new value needs a matching entry at the same position in
    /// that array.
    /// </summary>
    public enum CargoItem
    {
        none,
        gold,
        wood,
        aetherium,
        cyprium,
        magnesite,
        pigeons,
        nitranite,
        floatStone,
        oil,
        hdWood,
        hdAetherium,
        hdCyprium,
        hdMagnesite,
        hdNitranite,
        hdOil,
        arcenite,
        hdGold,
        spareParts,
        munitions,
        manuscripts,
        letters,
        animalFeed,
        uselessGarbage,
        dust,
        spice,
        oranges,
        flax,
        machineCores,
        grilledLeaks,
        factoryTools,
        trimmedArmor,
        sunsharkFin,
        textiles,
        pickleTail,
        skyWhaleOil,
        unethicalWeaponry,
        iceColdMilk,
        sabatogedComponents,
        counterfeitCoinage,
        illegalAugmentations,
        synthest,
        demonFlesh,
        ancientBone,
        pirateKingCoin,
        demonGlass,
        aetheriumSlag,
        knottedWood,
        inertNitranite,
        enemyIntelligence,
        incriminatingEvidence,
        lastEntry
    }
}

/// <summary>
/// Lookup helpers over allCargoDatas; unlike CargoParcel.GetCargoName, none of them guard against a
/// negative index.
/// </summary>
public static class CargoItemExtensions
{
    /// <summary>
    /// Returns the packaging slot, which refined cargos share with their base, for example hdWood
    /// and wood both give 1.
    /// </summary>
    public static int CargoToIndex(this CargoParcel.CargoItem cargo)
    {
        return CargoParcel.allCargoDatas.cargoDatas[(int)cargo].packagingIndex;
    }

    public static string GetCargoName(this CargoParcel.CargoItem cargo)
    {
        return CargoParcel.allCargoDatas.cargoDatas[(int)cargo].cargoName;
    }

    public static int CargoToIndex(this int cargo)
    {
        return CargoParcel.allCargoDatas.cargoDatas[cargo].packagingIndex;
    }

    /// <summary>
    /// Valid only for 0 to 14; it maps a packaging slot back to its acquireable cargo.
    /// </summary>
    public static CargoParcel.CargoItem TransformIndexToCargo(this int r)
    {
        return CargoParcel.allCargoDatas.acquireableCargos[r];
    }
}
