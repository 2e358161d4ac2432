/*
 * Runs the build hangar. It keeps running totals of the stats of every placed part, a voxel grid
 * of connection points, undo and redo history, part shifting, and saving, loading and screenshots
 * of ships. Each placement or removal goes through updateAnalytics with +1 or -1. That call
 * adjusts the totals, the connection web and the part set, then marks the stat boards and rule
 * checks dirty, and Update redraws or rechecks once per dirty mark. Undo entries replay
 * placements, deletions and shifts through the same calls. A shift of a partial chunk waits one
 * physics step so collision callbacks can roll it back; FixedUpdate then registers the moved parts
 * and sends the shift over the network.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using UnityEngine.EventSystems;
using System;
using TMPro;
using Steamworks;


public class garage : MonoBehaviour
{
    public garage() { }


    /// <summary>
    /// Spatial index of connection points: one list per integer cell of a 49 by 49 by 49 grid, so
    /// neighbour lookups read a single cell instead of scanning every part.
    /// </summary>
    public class ConnectionWeb {
        /// <summary>
        /// One entry per connection point: the part that owns it and the connection data, which
        /// holds that point's local location and type.
        /// </summary>
        public struct WebConnection {
            public cubeProps.PartConnection direction;
            public cubeProps part;
        }
        /// <summary>
        /// Indexed [x, y, z] with each coordinate from 0 to 48. A cell can hold several entries
        /// when parts share a point or touch faces.
        /// </summary>
        public List<WebConnection>[,,] connectionWeb;

        private int webSize = 49;

        /// <summary>
        /// Creates every cell's list up front, about 117,649 of them, so later code can index any
        /// in-range cell without a null check.
        /// </summary>
        public ConnectionWeb() {
            connectionWeb = new List<WebConnection>[webSize, webSize, webSize];
            for(int x = 0; x < webSize; x++) {
                for(int y = 0; y < webSize; y++) {
                    for(int z = 0; z < webSize; z++) {
                        connectionWeb[x, y, z] = new List<WebConnection>();
                    }
                }
            }
        }

        /// <summary>
        /// Bounds test matching the array size. For example, (0, 48, 10) is inside and (49, 0, 0)
        /// or (-1, 0, 0) is outside.
        /// </summary>
        public bool LocationInWeb(Vector3Int location) {
            return location.x > -1 && location.x < webSize && location.y > -1 && location.y < webSize && location.z > -1 && location.z < webSize;
        }

        /// <summary>
        /// Empties the lists in place rather than reallocating the whole grid.
        /// </summary>
        public void Reset() {
            for(int x = 0; x < webSize; x++) {
                for(int y = 0; y < webSize; y++) {
                    for(int z = 0; z < webSize; z++) {
                        connectionWeb[x, y, z].Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Each connection's local location is rotated by the part's rotation, rounded to an
        /// integer offset, then added to the rounded part position. For example, a part at (10.02,
        /// 5, 7) rotated 90 degrees about Y has a connection at local (1, 0, 0) land near (10, 5,
        /// 6). Points outside the grid are dropped quietly.
        /// </summary>
        public void RegisterPartIntoWeb(cubeProps cp, Vector3 position, Quaternion rotation) {
            Vector3Int pos = Vector3Int.RoundToInt(position);
            foreach (cubeProps.PartConnection c in cp.connections) {
                Vector3Int loc = Vector3Int.RoundToInt(rotation * c.location) + pos;
                if (LocationInWeb(loc)) {
                    connectionWeb[loc.x, loc.y, loc.z].Add(new WebConnection() {
                        part = cp,
                        direction = c
                    });
                }
            }
        }

        /// <summary>
        /// Must get the same position and rotation that were used at registration, or the computed
        /// cells differ and the old entries stay behind. This is why callers unregister before they
        /// move a part.
        /// </summary>
        public void UnregisterPartFromWeb(cubeProps cp, Vector3 position, Quaternion rotation) {
            Vector3Int pos = Vector3Int.RoundToInt(position);
            foreach (cubeProps.PartConnection c in cp.connections) {
                Vector3Int loc = Vector3Int.RoundToInt(rotation * c.location) + pos;
                if (LocationInWeb(loc)) {
                    // List.Remove uses the struct's field equality, so it removes the first entry
                    // whose part and connection both match, and does nothing if none matches.
                    connectionWeb[loc.x, loc.y, loc.z].Remove(new WebConnection() {
                        part = cp,
                        direction = c
                    });
                }
            }
        }
    }

    /// <summary>
    /// Single web owned by the hangar; updateAnalytics, shifting and neighbour queries all read and
    /// write it.
    /// </summary>
    public ConnectionWeb web = new ConnectionWeb();

    /// <summary>
    /// Base for undo history entries. The default methods do nothing and GetPart returns null,
    /// which the connection-face and shift code treat as an entry that holds no part.
    /// </summary>
    public class UndoOperation {
        /// <summary>
        /// Set to 0 by placement, 1 by deletion and 2 by shift entries; it stays -1 for the bare
        /// base type.
        /// </summary>
        public int operationType = -1;
        public virtual void Undo(garage g) {
            
        }
        public virtual void Redo(garage g) {
            
        }

        /// <summary>
        /// Called when an entry leaves the history: trimmed past 100, cleared, or cut off by
        /// resetUndo.
        /// </summary>
        public virtual void Destroy() {

        }

        public virtual cubeProps GetPart() {
            return null;
        }
    }

    /// <summary>
    /// A placement is undone by hiding the part rather than destroying it, so Redo can show the
    /// same object again with its state intact.
    /// </summary>
    public class PlacementUndoOperation : UndoOperation {
        cubeProps part;
        public PlacementUndoOperation(cubeProps part) {
            operationType = 0;
            this.part = part;
        }

        /// <summary>
        /// Mirrors updateAnalytics(-1) bookkeeping. The weapon group and orphan tracking are
        /// dropped before the object is deactivated.
        /// </summary>
        public override void Undo(garage g) {
            g.RemoveFromWeaponGroup(part);
            g.updateAnalytics(-1, part);
            g.fc.updateOrphansRemove(part);
            part.gameObject.SetActive(false);
            // A removal is sent as a negative id derived from objID, for example objID 4 is sent
            // as -5, while Redo sends the plain objID.
            g.fc.NetworkPlacement(-(part.objID + 1), part.transform);
        }

        /// <summary>
        /// Reverses Undo in the opposite order: it restores group, stats and orphan tracking, then
        /// resets ghost collision state before the object becomes active again.
        /// </summary>
        public override void Redo(garage g) {
            g.fc.setWeaponGroup(part, part.groupNum);
            g.updateAnalytics(1, part);
            g.fc.updateOrphansAdd(part);
            part.ResetGhostCubeColliding(g.fc);
            part.gameObject.SetActive(true);
            part.gameObject.layer = 8;
            g.fc.NetworkPlacement(part.objID, part.transform);
        }

        /// <summary>
        /// The null check covers a part already destroyed elsewhere. Otherwise it decrements the
        /// part's backupCt and destroys the object only when that count drops below zero and the
        /// part is currently hidden, so a visible part is never destroyed here.
        /// </summary>
        public override void Destroy() {
            if (!part) {
                return;
            }

            var h = part.GetComponent<hitpoints>();

            h.backupCt--;

            if (h.backupCt < 0 && part.gameObject.activeSelf == false) {
                UnityEngine.Object.Destroy(part.gameObject);
            }
        }

        public override cubeProps GetPart() {
            return part;
        }
    }

    /// <summary>
    /// Inverse of the placement entry: Undo shows the deleted part again and Redo hides it, using
    /// the same calls in swapped roles.
    /// </summary>
    public class DeletionUndoOperation : UndoOperation {
        cubeProps part;
        public DeletionUndoOperation(cubeProps part) {
            operationType = 1;
            this.part = part;
        }

        public override void Undo(garage g) {
            g.fc.setWeaponGroup(part.gameObject, part.groupNum);
            g.updateAnalytics(1, part);
            g.fc.updateOrphansAdd(part);
            part.ResetGhostCubeColliding(g.fc);
            part.gameObject.SetActive(true);
            part.gameObject.layer = 8;
            g.fc.NetworkPlacement(part.objID, part.transform);
        }

        public override void Redo(garage g) {
            g.RemoveFromWeaponGroup(part);
            g.updateAnalytics(-1, part);
            g.fc.updateOrphansRemove(part);
            part.gameObject.SetActive(false);
            // A redone deletion sends -1, whereas an undone placement sends a negative value
            // derived from objID.
            g.fc.NetworkPlacement(-1, part.transform);
        }

        public override void Destroy() {
            if (!part) {
                return;
            }

            var h = part.GetComponent<hitpoints>();

            h.backupCt--;

            if (h.backupCt < 0 && part.gameObject.activeSelf == false) {
                UnityEngine.Object.Destroy(part.gameObject);
            }
        }

        public override cubeProps GetPart() {
            return part;
        }
    }

    /// <summary>
    /// Records one shift. allParts marks a whole-ship move; otherwise parts holds a snapshot of the
    /// chunk that moved.
    /// </summary>
    class ShiftUndoOperation : UndoOperation {
        bool allParts;
        Vector3Int direction;
        List<cubeProps> parts;
        public ShiftUndoOperation(Vector3Int direction, bool allParts, List<cubeProps> parts) {
            operationType = 2;
            this.direction = direction;
            this.allParts = allParts;
            this.parts = parts;
        }

        /// <summary>
        /// A whole-ship shift is reversed with VectorShift, with no collision check and no logging
        /// so no new undo entry appears. A chunk shift goes through UndoFailedShift with reregister
        /// set, because those parts are registered at their current cells.
        /// </summary>
        public override void Undo(garage g) {
            if (allParts) {
                g.VectorShift(-direction, null, false, false);
            } else {
                g.UndoFailedShift(-direction, parts, true);
            }
        }

        public override void Redo(garage g) {
            if (allParts) {
                g.VectorShift(direction, null, false, false);
            } else {
                g.UndoFailedShift(direction, parts, true);
            }
        }
    }

    /// <summary>
    /// History is ordered oldest first. fc.undoVal counts how many entries at the end are currently
    /// undone, and those form the redo tail.
    /// </summary>
    List<UndoOperation> undoOperations = new List<UndoOperation>();
    /// <summary>
    /// Keeps at most 100 entries by dropping the oldest. Each dropped entry has Destroy called so a
    /// hidden part it held can be freed. For example, adding the 101st entry removes index 0 once.
    /// </summary>
    public void AddUndoOperation(UndoOperation op) {
        undoOperations.Add(op);
        int opCount = undoOperations.Count();
        if (opCount > 100) {
            for (int i = 0; i < opCount - 100; i++) {
                undoOperations[0].Destroy();
                undoOperations.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// Set in Awake and cleared in OnDestroy, so it refers to the live hangar only while one
    /// exists.
    /// </summary>
    public static garage garageObj;
    [SerializeField]
    public focus fc;
    public cubeDepot cd;
    /// <summary>
    /// Every part currently counted in the totals. updateAnalytics adds and removes entries, and
    /// shifting and screenshots iterate it.
    /// </summary>
    public HashSet<cubeProps> partsThatExist;
    public string saveName;
    public string loadName;
    [SerializeField]
    public GameObject nameSaver;
    public menu menus;

    [SerializeField]
    int partCount;

    public int getPartCount {
        get {
            return partCount;
        }
    }

    /// <summary>
    /// Firepower used in rules and displays: the scaled raw total minus the incentive points from
    /// GetFirepowerIncentives.
    /// </summary>
    public int GetFinalFirepower() {
        return totalFirepower - incentiveFirepower;
    }

    [SerializeField]
    Text partCountText;

    [SerializeField]
    Text firepowerText;

    public int totalHP, totalPressure;
    [SerializeField]
    Text totalPressureText;

    public int totalDraw;
    [SerializeField]
    Text totalDrawText;
    [SerializeField]
    Text totalCapTimeText;

    [SerializeField]
    Text totalBuoyancyText;

    public float totalMass;
    public int totalLift;
    public int totalBuoyancy;
    public int totalPropulsion, totalRudd, totalBallast;
    int totalFirepower;
    public int incentiveFirepower = 0;
    public int totalReconPods, totalSpotlights;
    int totalFlags, totalWheels, totalBuoyantParts, totalLandPropulsion, totalCapacitance;
    int totalFoundations;

    public int weaponHP;
    public int balloonHP;
    public int propellerHP;
    public int engineHP;
    public int wellHP;

    public float totalDrag = 0.05f;
    public bool isFort;
    public int teleporters;
    public int fortOnlyParts;
    public int nonFortParts;
    public int vehicles;

    /// <summary>
    /// Tag written into saves. A load replaces it with the file's tag, and resetAnalytics resets
    /// it.
    /// </summary>
    string shipTag = "All";

    public int autohammersCount;
    public HashSet<cubeProps> autohammers = new HashSet<cubeProps>();

    [SerializeField]
    GameObject nowBuildingFortWarning, needsATeleporter, tooManyTeleporters, tooManyVehicles, tooManyWheels, placedNonFortPartOnFortWarning;

    [SerializeField]
    Text topSpeedText;
    public float finalDrag;
    public float topSpeed;
    public float topSpeedVertical;
    [SerializeField]
    Text rawFirepowerText;
    public float fpMult;


    int fThrust;
    public float fThrustClamp;

    int vThrust;
    public float vThrustClamp;

    [SerializeField]
    Text stabilityText;

    [SerializeField]
    Text shipTypeText;

    /// <summary>
    /// Running sum of the resource cost of all parts. While isFort is true every part's cost counts
    /// three times.
    /// </summary>
    [NonSerialized]
    public QuestManager.ResourceStockpile shipCost = new QuestManager.ResourceStockpile();

    public int controlStations;
    /// <summary>
    /// Running centre of lift, weighted by thrust plus buoyancy of lift parts only and maintained
    /// by UpdateCoL.
    /// </summary>
    Vector3 CoL = Vector3.zero;

    public GameObject XCOM, YCOM, ZCOM;
    public float xCOM, yCOM, zCOM;
    public GameObject armorDisp;
    public GameObject cpuDisp;
    public GameObject massDisp;
    public GameObject costDisp;
    public GameObject partNameDisp;
    public GameObject partCountDisp;
    bool showCoM = true;

    [SerializeField]
    public Text cargoMassDisplay;

    [SerializeField]
    public Text cargoCapacityDisplay;

    int cargoCapacity;
    int cargoMass;

    [SerializeField]
    float screenWidthMult = 0.75f;

    [SerializeField]
    custCube[] resourceCostHUDDisplays;

    [SerializeField]
    int[] weaponDraws = new int[4];

    public Text playerStockpileText;

    [SerializeField]
    Text resourceCostsText;
    [SerializeField]
    Text parcelCostsText;
    [SerializeField]
    Text resourceFinalCostText;

    [SerializeField]
    Text pursuitSpeedText;

    /// <summary>
    /// One list of GameObjects per weapon group, rebuilt by resetWeaponGroups with groupCt entries.
    /// </summary>
    public List<GameObject>[] weaponGroups;
    public int groupCt;

    [SerializeField]
    Animator compMeterAnim;
    string meterState = "MeterState";

    [SerializeField]
    RectTransform lightMeterLift, lightMeterMass, lightMeterFp, lightMeterNextFp;
    [SerializeField]
    RectTransform mediumMeterLift, mediumMeterMass, mediumMeterFp, mediumMeterNextFp;
    [SerializeField]
    RectTransform heavyMeterLift, heavyMeterMass, heavyMeterFp, heavyMeterNextFp;

    [SerializeField]
    Text partCountHUDText;

    [SerializeField]
    int movementDraw;
    [SerializeField]
    Text movementDrawText;
    [SerializeField]
    Text[] WeaponDrawsText;
    [SerializeField]
    int otherWeaponDraw;
    [SerializeField]
    Text WeaponDrawText;
    [SerializeField]
    int utilityDraw;
    [SerializeField]
    Text UtilityDrawText;
    [SerializeField]
    float maxLight;
    [SerializeField]
    float maxMedium;
    [SerializeField]
    float maxHeavy;
    public int controlStationCount;
    public RectTransform verifProg;
    public GameObject verificationMeter;
    float startHeightL;
    float startHeightM;
    float startHeightH;

    public migrateToBattle sandboxMTB;
    public migrateToBattle battleMTB;

    public bool hideWarnings;

    [SerializeField]
    TextAsset[] defaultFiles;

    [SerializeField]
    AnimationCurve thrustLimit;

    [SerializeField]
    RectTransform vlg;

    /// <summary>
    /// Dirty flag set by updateAnalytics, so the rule checks run at most once per frame in Update
    /// however many parts changed.
    /// </summary>
    bool checkForViolations;

    [SerializeField]
    public GameObject[] warnings;

    public bool updateChalkBoards;

    [SerializeField]
    GameObject costHeader;

    [SerializeField]
    AnimationCurve warningScaleOverTime;

    [SerializeField]
    Transform CoLMarker;
    [SerializeField]
    Text showCoMText;

    [SerializeField]
    GameObject deleteConfirmationButton;

    [SerializeField]
    Camera screenShotCamera;
    [SerializeField]
    Transform cameraTransform;

    public int currentSaveVersion = 1;

    [SerializeField]
    public TileSelector saveTileSelector;

    /// <summary>
    /// Static, so it survives a scene reload: only the first Start of the session loads the
    /// favourite ship, and later Starts load the autosave.
    /// </summary>
    public static bool firstStart = true;

    [SerializeField]
    public GameObject updatingShipsOverlay;

    /// <summary>
    /// The next five fields hold one pending collision-checked shift between VectorShift and
    /// FixedUpdate or ShiftPartCollided.
    /// </summary>
    cubeProps lastAttemptedShiftBasePart;
    HashSet<cubeProps> shiftedParts = new HashSet<cubeProps>();
    /// <summary>
    /// VectorShift sets -1 when the move completes at once; Shift reads that to decide whether to
    /// send the network message itself.
    /// </summary>
    int lastAttemptedShiftNetworkType;

    Vector3Int lastAttemptedShiftDirection;
    /// <summary>
    /// True from a collision-checked VectorShift until FixedUpdate commits the move or a collision
    /// rolls it back.
    /// </summary>
    bool awaitingShiftResults;

    /// <summary>
    /// Weapon groups must exist before any ship is loaded, since loading assigns parts to groups.
    /// </summary>
    private void Start()
    {
        resetWeaponGroups();
        LoadExampleShips();
        // An empty favourite preference is skipped, which leaves whatever LoadExampleShips last
        // built, or the default ship below.
        if (firstStart) {
            var savedFav = PlayerPrefs.GetString("favShip");
            if(savedFav != null && savedFav.Length > 0) {
                loadName = savedFav;
                HardLoad();
            }
        } else {
            // The autosave is loaded first. The visible save name is then set to the last named
            // ship, so a later save goes to that name rather than to "autosave".
            var savedShip = PlayerPrefs.GetString("lastShip");
            loadName = "autosave";
            HardLoad();

            if(savedShip != null && savedShip.Length > 0) {
                saveName = savedShip;
                loadName = savedShip;
                nameSaver.GetComponent<InputField>().text = savedShip;
            }
            
        }

        // Workshop ships are fetched only when Steam is running.
        if (SteamManager.Initialized) {
            saveTileSelector.DownloadAllShipsFromWorkshop();
        }

        // A hangar still empty on the first start gets the first bundled default file as its ship.
        if (totalMass <= 0 && firstStart) {
            SaveData3 save = AirshipGenerator.TextToSave(defaultFiles[0].bytes);
            dismantle(true, false);
            AirshipGenerator.FileToHangar(save, this);
        }
        // Cleared only after the first-start branches above have run.
        firstStart = false;

        UpdateStockpileText();
        updateChalkBoards = true;
        UpdateChalkBoards();
    }

    /// <summary>
    /// Runs before any Start, so garageObj and partsThatExist exist before other components use
    /// them.
    /// </summary>
    private void Awake()
    {
        garageObj = this;
        partsThatExist = new HashSet<cubeProps>();
        // Records the full bar heights before the anchors below collapse them.
        startHeightL = lightMeterLift.sizeDelta.y;
        startHeightM = mediumMeterLift.sizeDelta.y;
        startHeightH = heavyMeterLift.sizeDelta.y;

        // An anchorMax of (1, 0) gives each meter bar zero height until UpdateChalkBoards sets
        // real values.
        lightMeterLift.anchorMax = Vector2.right;
        lightMeterMass.anchorMax = Vector2.right;
        lightMeterFp.anchorMax = Vector2.right;
        mediumMeterLift.anchorMax = Vector2.right;
        mediumMeterMass.anchorMax = Vector2.right;
        mediumMeterFp.anchorMax = Vector2.right;
        heavyMeterLift.anchorMax = Vector2.right;
        heavyMeterMass.anchorMax = Vector2.right;
        heavyMeterFp.anchorMax = Vector2.right;
    }

    /// <summary>
    /// Adds each bundled example ship to the save folder as "Ex &lt;asset name&gt;" unless a file
    /// with that name already exists. A stored value of -1 for "loadExamples" turns this off, and
    /// an absent key reads as 0, so it runs.
    /// </summary>
    private void LoadExampleShips() {
        if(PlayerPrefs.GetInt("loadExamples") != -1) {
            // hardSave overwrites the "lastShip" preference, so the original value is kept here
            // and restored after the loop.
            string rememberedShip = PlayerPrefs.GetString("lastShip");
            string[] shipNames = Directory.GetFiles(Application.persistentDataPath, "*.ship");
            for(int i = 0; i < shipNames.Length; i++) {
                string name;
                // Reduces each path to a bare name. Without a backslash it takes the text after
                // the last '/'. Otherwise it takes the text after the first backslash, for example
                // "dir/sub\My Ship.ship" gives "My Ship.ship". The extension is then cut at the
                // last '.'.
                if (!shipNames[i].Contains("\\")) {
                    name = shipNames[i].Substring(shipNames[i].LastIndexOf("/") + 1);
                } else {
                    name = shipNames[i].Substring(shipNames[i].IndexOf("\\") + 1);
                }
                name = name.Remove(name.LastIndexOf("."));
                shipNames[i] = name;
            }

            // Each missing example is loaded into the hangar and saved with no screenshot, so
            // after the loop the hangar holds the last example written, if any.
            foreach(TextAsset exampleShip in defaultFiles) {
                if (!shipNames.Contains("Ex " + exampleShip.name)) {
                    SaveData3 save = AirshipGenerator.TextToSave(exampleShip.bytes);
                    dismantle(true, false);
                    AirshipGenerator.FileToHangar(save, this);
                    saveName = "Ex " + exampleShip.name;
                    hardSave(false);
                }
            }
            PlayerPrefs.SetString("lastShip", rememberedShip);
        }
    }

    /// <summary>
    /// Loading replaces the ship for everyone, so only the host gets the browser; others get a chat
    /// message.
    /// </summary>
    public void OpenSaveBrowser() {
        if(fc.mbm.isHosting) {
            saveTileSelector.gameObject.SetActive(true);
        } else {
            ChatManager.chatManager.AddMessage("Only the host can load a ship", null, Color.red);
        }
    }

    /// <summary>
    /// Central accumulator. mod is +1 when a part joins the ship and -1 when it leaves, and every
    /// total is adjusted by mod times the part's value. Callers must pass the same transform state
    /// for the -1 as for the +1, because web cells, thrust direction tests and centre-of-mass terms
    /// are computed from the current transform.
    /// </summary>
    public void updateAnalytics(int mod, cubeProps specimen)
    {
        if (mod > 0) {
            web.RegisterPartIntoWeb(specimen, specimen.transform.position, specimen.transform.rotation);
        } else {
            web.UnregisterPartFromWeb(specimen, specimen.transform.position, specimen.transform.rotation);
        }

        // Cost is added with the multiplier as it stands before the fort state changes below. For
        // the first fort-only part it is added at x1 and then tripled with the rest; for the last
        // one it is removed at x3 before the remainder is divided by 3.
        specimen.partCost.AddToTotal(shipCost.resources, mod * (isFort ? 3 : 1));

        // Above 700 parts the HUD count turns red, matching the violation in CheckForViolations.
        partCount += mod;
        if(partCount > 700) {
            partCountHUDText.color = Color.red;
        } else {
            partCountHUDText.color = Color.white;
        }

        if (mod > 0) {
            partsThatExist.Add(specimen);
        } else {
            partsThatExist.Remove(specimen);
        }
        
        // maxHp may be fractional, so the running total is rounded back to an int at each step.
        totalHP = Mathf.RoundToInt(totalHP + mod * specimen.maxHp);

        totalPressure += mod * specimen.pressure;
        // Utility parts are left out of totalDraw but still counted in utilityDraw by the switch
        // further down.
        if(specimen.drawType != BuildPart.DrawType.utility) {
            totalDraw += mod * specimen.pressureDraw;
        }
        // Firepower is scaled by fpMult and truncated per part, so removing a part subtracts
        // exactly what it added only while fpMult is unchanged.
        totalFirepower += (int)(mod*specimen.firepower*fpMult);

        // Rounding to one decimal at each step keeps repeated add and remove pairs from drifting,
        // for example 0.1 added ten times stays 1.0.
        totalMass = (float)Math.Round(totalMass + (mod * specimen.mass), 1);

        cargoCapacity += specimen.cargoCapacity * mod;
        cargoMass += specimen.cargoMass * mod;

        totalReconPods += specimen.reconPod ? mod : 0;
        totalSpotlights += specimen.partType.Contains(BuildPart.partTypes.light) ? mod : 0;
        totalFlags += specimen.partType.Contains(BuildPart.partTypes.flag) ? mod : 0;
        // Wheels are counted per wheel entry in partType, so a part listing wheel twice counts as
        // two wheels.
        totalWheels += specimen.partType.Count(x => x == BuildPart.partTypes.wheel) * mod;
        totalLandPropulsion += specimen.partType.Contains(BuildPart.partTypes.landpropulsion) ? mod : 0;
        totalBuoyantParts += specimen.partType.Contains(BuildPart.partTypes.buoyant) ? mod : 0;
        totalFoundations += specimen.partType.Contains(BuildPart.partTypes.foundation) ? mod : 0;

        if (specimen.partType.Contains(BuildPart.partTypes.lift)) {
            balloonHP += (int)specimen.maxHp*mod;
        }
        if (specimen.partType.Contains(BuildPart.partTypes.propulsion)) {
            propellerHP += (int)specimen.maxHp * mod;
        }
        if (specimen.partType.Contains(BuildPart.partTypes.weapon)) {
            weaponHP += (int)specimen.maxHp * mod;
        }
        if (specimen.partType.Contains(BuildPart.partTypes.engine)) {
            engineHP += (int)specimen.maxHp * mod;
        }
        if (specimen.partType.Contains(BuildPart.partTypes.pressureWell)) {
            wellHP += (int)specimen.maxHp * mod;
        }

        if (specimen.controlStation) {
            controlStationCount += mod;
        }

        // A propeller counts as forward thrust when its world thrust axis lies within about 25.8
        // degrees (dot above 0.9) of the Z axis either way. The next test does the same against
        // the Y axis for vertical thrust.
        if (specimen.partType.Contains(BuildPart.partTypes.propulsion) & Mathf.Abs(Vector3.Dot(specimen.transform.TransformDirection(specimen.thrustDirection), Vector3.forward)) > .9f) {
            fThrust += specimen.thrust * mod;
        }

        if (specimen.partType.Contains(BuildPart.partTypes.propulsion) & Mathf.Abs(Vector3.Dot(specimen.transform.TransformDirection(specimen.thrustDirection), Vector3.up)) > .9f) {
            vThrust += specimen.thrust * mod;
        }

        // Ballast adds to vertical thrust as well as to totalBallast below.
        if (specimen.partType.Contains(BuildPart.partTypes.ballast)) {
            vThrust += specimen.thrust * mod;
        }

        // The first fort-only part switches the hangar to fort mode and the last one removed
        // switches it back, each time redrawing the part buttons. The cost totals are scaled up or
        // down by 3 together, and the integer division means a total such as 31 becomes 10.
        if (specimen.fortsOnly) {
            fortOnlyParts += mod;
            if (mod > 0) {
                if (fortOnlyParts == 1) {
                    StartCoroutine(warningFade(nowBuildingFortWarning));
                    cd.drawButtons();
                    isFort = true;

                    for (int i = 0; i < shipCost.resources.Length; i++) {
                        shipCost.resources[i] *= 3;
                    }
                }
            } else {
                if (fortOnlyParts == 0) {
                    cd.drawButtons();
                    isFort = false;

                    for (int i = 0; i < shipCost.resources.Length; i++) {
                        shipCost.resources[i] /= 3;
                    }
                }
            }
        }

        vehicles += specimen.vehicle ? mod : 0;
        teleporters += specimen.teleporter ? mod : 0;
        if (!specimen.allowedOnForts) {
            nonFortParts += mod;
        }

        // Autohammer parts are tracked in a set as well as a count so focus can repaint the
        // affected parts after every change.
        if (specimen.autohammer) {
            autohammersCount += mod;
            if(mod > 0) {
                autohammers.Add(specimen);
            } else {
                autohammers.Remove(specimen);
            }
            fc.PaintAutohammeredParts();
        }
        

        // Thrust counts toward speed only up to maxThrustPercent times mass, for example with mass
        // 100 any thrust above 100 times maxThrustPercent is cut, and the result is then
        // multiplied by 1.53.
        fThrustClamp = Mathf.Min(fThrust, shipManager.maxThrustPercent * totalMass) * 1.53f;
        vThrustClamp = Mathf.Min(vThrust, shipManager.maxThrustPercent * totalMass) * 1.53f;

        // totalLift and totalBuoyancy are updated before UpdateCoL, which divides by their new
        // sum.
        if (specimen.partType.Contains(BuildPart.partTypes.lift)) {
            totalDrag += (mod * specimen.thrust * specimen.battlePF.GetComponent<balloon>().GetDragCoefficient());
            totalLift += mod * specimen.thrust;
            totalBuoyancy += mod * specimen.buoyancy;

            UpdateCoL(mod, specimen);
        }

        if (specimen.partType.Contains(BuildPart.partTypes.pressureWell))
        {
            totalCapacitance += mod * specimen.thrust;
        }

        if (specimen.partType.Contains(BuildPart.partTypes.propulsion))
        {
            totalPropulsion += mod * specimen.thrust;
        }

        if (specimen.partType.Contains(BuildPart.partTypes.rudder))
        {
            totalRudd += mod * specimen.thrust;
        }

        if (specimen.partType.Contains(BuildPart.partTypes.ballast))
        {
            totalBallast += mod * specimen.thrust;
        }

        if (specimen.partType.Contains(BuildPart.partTypes.control))
        {
            controlStations += mod;
        }
        // Runs after totalMass has been updated, which the weighted-mean step in updateCOM depends
        // on.
        updateCOM(mod, specimen);

        switch (specimen.drawType) {
            case BuildPart.DrawType.movement: {
                    movementDraw += mod * specimen.pressureDraw;
                    break;
                }

            case BuildPart.DrawType.weapon: {
                    otherWeaponDraw += mod * specimen.pressureDraw;
                    break;
                }

            case BuildPart.DrawType.utility: {
                    utilityDraw += mod * specimen.pressureDraw;
                    break;
                }

            default: { break; }
        }

        

        // On removal the part's chained callbacks run once, taking its incentives out of the list,
        // and are then cleared. On addition each incentive source adds one entry and chains a
        // removal callback for that entry.
        if (mod < 0) {
            specimen.partRemovedCallback?.Invoke();
            specimen.partRemovedCallback = null;
        } else {
            foreach (var fpip in specimen.firepowerIncentives) {
                var n = fpip.GetIncentive(specimen.transform.rotation);
                incentives.Add(n);
                specimen.partRemovedCallback += () => incentives.Remove(n);
            }
        }
        // Recomputed from the whole list every time, because incentive values are evaluated
        // together rather than per part.
        incentiveFirepower = GetFirepowerIncentives();
        checkForViolations = true;
        updateChalkBoards = true;
    }

    /// <summary>
    /// Also covers parts held only by undo entries, which are hidden and absent from
    /// partsThatExist, so their faces are in the right state if an undo brings them back.
    /// </summary>
    public void ReshowConnectionFaces() {
        foreach (cubeProps a in partsThatExist) {
            if (!a.connectionFaces.activeSelf) {
                a.connectionFaces.SetActive(true);
            }
        }
        cubeProps cp;
        foreach (var undoOp in undoOperations) {
            cp = undoOp.GetPart();
            if (cp && !cp.connectionFaces.activeSelf) {
                cp.connectionFaces.SetActive(true);
            }
        }
        fc.pInd = fc.pInd;
    }

    /// <summary>
    /// Same two passes as ReshowConnectionFaces with the opposite state, plus clearing the
    /// crosshair connection dot.
    /// </summary>
    public void HideConnectionFaces() {
        foreach (cubeProps a in partsThatExist) {
            if (a.connectionFaces.activeSelf) {
                a.connectionFaces.SetActive(false);
            }
        }
        cubeProps cp;
        foreach (var undoOp in undoOperations) {
            cp = undoOp.GetPart();
            if (cp && cp.connectionFaces.activeSelf) {
                cp.connectionFaces.SetActive(false);
            }
        }
        CrosshairManager.crosshair.ShowConnectionDot(0);
    }

    /// <summary>
    /// Shows a fading warning for each rule broken and returns true if any blocking rule is broken.
    /// The lift warnings and the movement draw warning show without blocking. extraChecks adds the
    /// single-chunk rule, and sandbox lets mass classes whose challenge is not complete pass.
    /// </summary>
    public bool CheckForViolations(bool extraChecks = false, bool sandbox = false) {
        checkForViolations = false;
        bool hasViolations = false;
        // totalLift / 10 is integer division, so a lift of 105 counts as 10 against mass. This
        // check skips ships with buoyant parts, and the next one counts buoyancy instead.
        if ((totalLift / 10) <= totalMass && totalMass > 0 && totalLandPropulsion <= 0 && totalBuoyantParts <= 0 && totalLift > 0) {
            StartCoroutine(warningFade(warnings[0]));
        }
        if ((totalLift / 10) + (totalBuoyancy / 10) <= totalMass && totalMass > 0 && totalLandPropulsion <= 0 && totalLift > 0) {
            StartCoroutine(warningFade(warnings[0]));
        }
        // Too much lift is a blocking violation: for example lift 1600 gives 160, which exceeds
        // 1.5 times a mass of 100.
        if ((totalLift / 10) > (totalMass * 1.5f)) {
            hasViolations = true;
            StartCoroutine(warningFade(warnings[1]));
        }
        // Final firepower may be at most ten times the mass.
        if (GetFinalFirepower() > (totalMass * 10)) {
            hasViolations = true;
            StartCoroutine(warningFade(warnings[2]));
        }
        if (partCount > 700) {
            hasViolations = true;
            StartCoroutine(warningFade(warnings[3]));
        }
        if (totalMass > 30000) {
            hasViolations = true;
            StartCoroutine(warningFade(warnings[4]));
        }
        if (controlStationCount > 3) {
            hasViolations = true;
            StartCoroutine(warningFade(warnings[5]));
        }
        if (movementDraw > totalPressure) {
            StartCoroutine(warningFade(warnings[7]));
        }
        if(totalSpotlights > 1) {
            hasViolations = true;
            StartCoroutine(warningFade(warnings[8]));
        }
        // Mass from 10000 to 20000 needs one challenge and mass above 20000 needs another. Both
        // use the same warning object.
        if(totalMass > 10000 && garageObj.totalMass <= 20000 && !QuestManager.qm.IsChallengeComplete(QuestManager.Challenge.rsMediumShips)) {
            if (!sandbox) {
                hasViolations = true;
            }
            StartCoroutine(warningFade(warnings[9]));
        }
        if (totalMass > 20000 && !QuestManager.qm.IsChallengeComplete(QuestManager.Challenge.rsHeavyShips)) {
            if (!sandbox) {
                hasViolations = true;
            }
            StartCoroutine(warningFade(warnings[9]));
        }
        if (totalFlags > 1) {
            hasViolations = true;
            StartCoroutine(warningFade(warnings[10]));
        }
        // Fort-only and non-fort parts cannot be mixed, and a fort needs exactly one teleporter,
        // enforced by this check and the next two.
        if(fortOnlyParts > 0 && nonFortParts > 0) {
            hasViolations = true;
            StartCoroutine(warningFade(placedNonFortPartOnFortWarning));
        }

        if(teleporters > 1) {
            hasViolations = true;
            StartCoroutine(warningFade(tooManyTeleporters));
        }

        if(fortOnlyParts > 0 && teleporters < 1) {
            hasViolations = true;
            StartCoroutine(warningFade(needsATeleporter));
        }

        if(vehicles > 6) {
            hasViolations = true;
            StartCoroutine(warningFade(tooManyVehicles));
        }

        if(totalWheels > 20) {
            hasViolations = true;
            StartCoroutine(warningFade(tooManyWheels));
        }

        // Only run on request, because chunk data comes from focus and is not updated by
        // updateAnalytics.
        if (extraChecks) {
            if (fc.chunks.Count() > 1) {
                hasViolations = true;
                StartCoroutine(warningFade(warnings[11]));
            }
        }

        // Rebuilds the warning layout at once so warnings enabled this frame are placed before
        // they are drawn.
        LayoutRebuilder.ForceRebuildLayoutImmediate(vlg);
        return hasViolations;
    }

    /// <summary>
    /// One line per acquireable resource, in index order, matching the line order of the cost texts
    /// in UpdateChalkBoards.
    /// </summary>
    public void UpdateStockpileText() {
        playerStockpileText.text = string.Empty;
        for(int i = 0; i < CargoParcel.allCargoDatas.acquireableCargoCount; i++) {
            playerStockpileText.text += QuestManager.qm.resourceStockpile.resources[i].ToString() + "\n";
        }
    }

    /// <summary>
    /// Redraws every stat panel, meter and cost display from the running totals. It returns at once
    /// unless updateChalkBoards is set, so it runs at most once per frame after changes.
    /// </summary>
    void UpdateChalkBoards()
    {
        if(!updateChalkBoards) {
            return;
        }
        updateChalkBoards = false;

        int weaponGroupDraw = 0;
        int otherWeaponDraw = 0;
        cubeProps cp;

        // Reads the first four weapon groups, so groupCt and the WeaponDrawsText array must both
        // have at least four entries. Group draws are summed from each member's pressureDraw here
        // rather than kept as running totals.
        for(int i = 0; i < 4; i++) {
            foreach (GameObject cc in weaponGroups[i]) {
                cp = cc.GetComponent<cubeProps>();
                weaponGroupDraw += cp.pressureDraw;
            }

            weaponDraws[i] = weaponGroupDraw;
            WeaponDrawsText[i].text = weaponGroupDraw.ToString();
            weaponGroupDraw = 0;
        }
        

        // The field value is copied into the local of the same name, which shadows the field
        // inside this method.
        otherWeaponDraw = this.otherWeaponDraw;
        WeaponDrawText.text = otherWeaponDraw.ToString();

        resourceFinalCostText.text = string.Empty;
        resourceCostsText.text = string.Empty;
        parcelCostsText.text = string.Empty;
        int resourceCost;
        // For each resource: the raw cost, then the final cost, which has the build deduction
        // taken off when not a fort, is floored at 0 and is multiplied by the global cost
        // multiplier (treated as at least 1), then the number of parcels needed.
        for (int i = 0; i < CargoParcel.allCargoDatas.acquireableCargoCount; i++) {
            resourceCost = shipCost.resources[i];
            resourceCostsText.text += resourceCost.ToString() + "\n";
            CargoParcel.CargoItem itm = CargoItemExtensions.TransformIndexToCargo(i);
            if (!isFort) {
                resourceCost = Mathf.Clamp(resourceCost - buildPrefabs.bpf.GetCostDeduction(itm), 0, int.MaxValue);
            }
            resourceCost *= Mathf.Clamp(QuestManager.shipCostMultiplier, 1, int.MaxValue);
            resourceFinalCostText.text += resourceCost.ToString() + "\n";
            

            int parcelAmount = buildPrefabs.bpf.UnboxParcel(itm, out _);

            // Rounds the parcel count up, for example a cost of 25 with 10 per parcel gives 2 + 1
            // = 3 parcels, and a cost of 20 gives 2.
            parcelCostsText.text += ((resourceCost / parcelAmount) + (((resourceCost % parcelAmount) > 0) ? 1 : 0)).ToString() + "\n";
        }

        armorDisp.GetComponent<Text>().text = totalHP.ToString();
        cpuDisp.GetComponent<Text>().text = ((float)totalDraw / totalPressure*100).ToString("0.#") + "%";
        massDisp.GetComponent<Text>().text = totalMass.ToString();
        costDisp.GetComponent<Text>().text = (totalLift/10).ToString();
        totalBuoyancyText.text = (totalBuoyancy/10).ToString();
        if (totalDraw > 0) {
            // Capacitance over draw gives a count of physics steps, which is divided by 50 and
            // then by 60 to show minutes, for example 300000 over 100 gives 1 minute.
            totalCapTimeText.text = (((float)totalCapacitance / totalDraw) / 50 / 60).ToString("0.##") + " mins";
        } else {
            totalCapTimeText.text = "0";
        }

        // Drag is at least a floor that grows with mass, so a heavy ship with few balloons still
        // gets drag from its mass.
        finalDrag = Mathf.Max(totalDrag, totalMass * 8f / balloon.balloonDragMultiplier);

        // Top speed approaches 20 as thrust grows and falls with mass and drag. For example drag
        // 1, thrust 100 and mass 10 give 20*49*100 / (49*100 + 50*10*1) = 98000/5400, about 18.15.
        topSpeed = 20f * (50f - finalDrag) * fThrustClamp / ((50f - finalDrag) * fThrustClamp + 50f * totalMass * finalDrag);
        topSpeedVertical = 20f * (50f - finalDrag) * vThrustClamp / ((50f - finalDrag) * vThrustClamp + 50f * totalMass * finalDrag);
        topSpeedText.text = topSpeed.ToString("0.00");

        // Pursuit speed uses the same formula with 1.5 times the forward thrust clamp and the same
        // drag.
        var pursuitThrustClamp = fThrustClamp * 1.5f;
        var pursuitDrag = Mathf.Max(totalDrag, totalMass * 8f / balloon.balloonDragMultiplier);

        float pursuitSpeed = 20f * (50f - pursuitDrag) * pursuitThrustClamp / ((50f - pursuitDrag) * pursuitThrustClamp + 50f * totalMass * pursuitDrag);
        pursuitSpeedText.text = pursuitSpeed.ToString("0.00");

        cargoCapacityDisplay.text = cargoCapacity.ToString();
        cargoMassDisplay.text = (cargoMass).ToString();

        totalDrawText.text = totalDraw.ToString();
        totalPressureText.text = totalPressure.ToString();
        
        UtilityDrawText.text = utilityDraw.ToString();
        movementDrawText.text = movementDraw.ToString();

        // The raw firepower figure is shown divided by 10 with integer division.
        rawFirepowerText.text = (GetFinalFirepower() / 10).ToString();
        partCountText.text = partCount.ToString();
        partCountHUDText.text = partCount.ToString() + "/700";

        // Meter state 0, 1 or 2 comes from whole tens of thousands of mass, for example 15000
        // gives 1 and 35000 is clamped to 2.
        int intTotalMass = (int)totalMass;
        if(compMeterAnim.isInitialized && compMeterAnim.gameObject.activeInHierarchy) {
            compMeterAnim.SetInteger(meterState, Mathf.Clamp(intTotalMass / 10000, 0, 2));
        }

        // Three stacked bars. The light bar covers 0 to maxLight, the medium bar maxLight to
        // maxMedium and the heavy bar maxMedium to maxHeavy, each clamped to 0 to 1, so a value
        // just past maxLight fills the light bar and starts the medium one. Mass is multiplied by
        // 10 to use the same scale as lift.
        lightMeterLift.anchorMax = new Vector2(.5f, Mathf.Clamp01((totalLift / maxLight)));
        lightMeterMass.anchorMax = new Vector2(.5f, Mathf.Clamp01((totalMass * 10f) / maxLight));
        lightMeterFp.anchorMax = new Vector2(1f, Mathf.Clamp01((GetFinalFirepower()) / maxLight));

        mediumMeterLift.anchorMax = new Vector2(.5f, Mathf.Clamp01((totalLift - maxLight) / (maxMedium - maxLight)));
        mediumMeterMass.anchorMax = new Vector2(.5f, Mathf.Clamp01(((totalMass * 10f) - maxLight) / (maxMedium - maxLight)));
        mediumMeterFp.anchorMax = new Vector2(1f, Mathf.Clamp01((GetFinalFirepower() - maxLight) / (maxMedium - maxLight)));

        heavyMeterLift.anchorMax = new Vector2(.5f, Mathf.Clamp01((totalLift - maxMedium) / (maxHeavy - maxMedium)));
        heavyMeterMass.anchorMax = new Vector2(.5f, Mathf.Clamp01(((totalMass * 10f) - maxMedium) / (maxHeavy - maxMedium)));
        heavyMeterFp.anchorMax = new Vector2(1f, Mathf.Clamp01((GetFinalFirepower() - maxMedium) / (maxHeavy - maxMedium)));

        
        // The preview band shows how much firepower the part currently held would add.
        if (fc.activeProps) {
            UpdateNextFPBar(fc.activeProps.firepower);
        } else {
            UpdateNextFPBar(0);
        }

        // Shown as a percentage, for example firepower 500 on mass 100 gives 0.5, shown as
        // "50.0%".
        firepowerText.text = (GetFinalFirepower() / totalMass / 10).ToString("P1");

        // Stable when the centre of mass sits less than one unit above the centre of lift and
        // within 6 units of it horizontally.
        bool isLevel = CoL.y + 1f > yCOM && (new Vector3(xCOM, CoL.y, zCOM) - CoL).magnitude < 6f;
        stabilityText.text = isLevel ? "Stable" : "Unstable";

        // Lift and buoyancy are compared with mass using the same divide-by-10 rule as the
        // violation checks. A fort with any foundation is always a Landfort.
        if (isFort) {
            if(totalFoundations > 0) {
                shipTypeText.text = "Landfort";
            } else if (totalLift / 10 >= totalMass) {
                shipTypeText.text = "Airfort";
            } else if(totalLift / 10 + totalBuoyancy / 10 >= totalMass) {
                shipTypeText.text = "Seafort";
            } else {
                shipTypeText.text = "Landfort";
            }
        } else {
            if ((totalLift / 10) >= totalMass) {
                shipTypeText.text = "Airship";
            } else if(totalLift / 10 + totalBuoyancy / 10 >= totalMass) {
                shipTypeText.text = "Watercraft";
            } else {
                shipTypeText.text = "Landship";
            }
        }
        

        // Resources with a cost are packed into the first j HUD slots in index order. The
        // remaining slots are hidden below, and the header is hidden when j is 0.
        int j = 0;
        for(int i = 0; i < CargoParcel.allCargoDatas.acquireableCargoCount; i++) {
            CargoParcel.CargoItem itm = CargoItemExtensions.TransformIndexToCargo(i);
            if (shipCost.resources[i] > 0) { 
                if(!resourceCostHUDDisplays[j].gameObject.activeSelf) {
                    resourceCostHUDDisplays[j].gameObject.SetActive(true);
                }
                int displayAmount;
                // The deduction here applies only when the ship has no flag and is not a fort. The
                // value is not floored at 0, and anything at or below 0 is shown as "No Cost".
                if(totalFlags < 1 && !isFort) {
                    displayAmount = shipCost.resources[i] - buildPrefabs.bpf.GetCostDeduction(itm);
                } else {
                    displayAmount = shipCost.resources[i];
                }
                displayAmount *= Mathf.Clamp(QuestManager.shipCostMultiplier, 1, int.MaxValue);

                resourceCostHUDDisplays[j].nameText.text = CargoParcel.GetResourceName(itm);
                
                if (displayAmount > 0) {
                    resourceCostHUDDisplays[j].valueText.text = displayAmount.ToString();
                } else {
                    resourceCostHUDDisplays[j].valueText.text = "No Cost";
                }

                if(displayAmount > QuestManager.qm.resourceStockpile.resources[i]) {
                    resourceCostHUDDisplays[j].valueText.color = Color.red;
                } else {
                    resourceCostHUDDisplays[j].valueText.color = Color.white;
                }

                j++;
            }
            
        }

        for(int i = j; i < resourceCostHUDDisplays.Length; i++) {
            if(resourceCostHUDDisplays[i].gameObject.activeSelf) {
                resourceCostHUDDisplays[i].gameObject.SetActive(false);
            }
        }

        if (j == 0) {
            if (costHeader.activeSelf) {
                costHeader.SetActive(false);
            }
        } else {
            if (!costHeader.activeSelf) {
                costHeader.SetActive(true);
            }
        }

    }

    /// <summary>
    /// Shows a warning and scales it by the curve over five seconds, then hides it. A warning that
    /// is already showing is left alone, so repeated checks do not restart its animation.
    /// </summary>
    public IEnumerator warningFade(GameObject w) {
        if (!w.activeSelf && !hideWarnings) {
            float t = 0;
            w.SetActive(w);
            while (t < 5) {
                w.transform.localScale = Vector3.one * warningScaleOverTime.Evaluate(t);
                t += Time.deltaTime;
                yield return false;
            }
            w.SetActive(false);
        }
    }

    /// <summary>
    /// Keeps a running weighted mean of the lift points, weighted by thrust plus buoyancy. It is
    /// called after the totals change: adding weight w to total W moves CoL by (point - CoL) * w /
    /// W, and a removal uses -1 with the reduced total. When the total reaches 0 it resets to the
    /// origin.
    /// </summary>
    void UpdateCoL(int mod, cubeProps specimen) {
        if (totalLift + totalBuoyancy == 0) {
            CoL = Vector3.zero;
        } else {
            CoL += mod * (specimen.transform.TransformPoint(specimen.thrustOffset) - CoL) * (specimen.thrust + specimen.buoyancy) / (totalLift + totalBuoyancy);
        }
        DrawCOL();
    }

    void DrawCOL() {
        CoLMarker.gameObject.SetActive(totalLift + totalBuoyancy > 0);
        // Only X and Y follow the centre of lift; the marker keeps its own Z.
        CoLMarker.position = new Vector3(CoL.x, CoL.y, CoLMarker.position.z);
    }

    /// <summary>
    /// Running weighted mean of the part centres, each at position plus rotated COMOffset, using
    /// the updated totalMass. For example, mass 10 centred at 0 plus a 10-mass part at x = 4 gives
    /// 0 + 4*10/20 = 2, and removing it gives 2 - (4 - 2)*10/10 = 0.
    /// </summary>
    void updateCOM(int mod, cubeProps specimen)
    {
        // At zero mass only the markers go back to their defaults; the xCOM, yCOM and zCOM values
        // are left as they are.
        if(totalMass == 0) {
            XCOM.transform.position = new Vector3(24f, 0f, 0f);
            YCOM.transform.position = new Vector3(0f, 24f, 0f);
            ZCOM.transform.position = new Vector3(0f, 0f, 24f);
        } else {
            xCOM += mod * ((specimen.transform.position.x + specimen.transform.TransformDirection(specimen.COMOffset).x) - xCOM) * specimen.mass / totalMass;
            yCOM += mod * ((specimen.transform.position.y + specimen.transform.TransformDirection(specimen.COMOffset).y) - yCOM) * specimen.mass / totalMass;
            zCOM += mod * ((specimen.transform.position.z + specimen.transform.TransformDirection(specimen.COMOffset).z) - zCOM) * specimen.mass / totalMass;
            
            drawCOM();
        }
    }

    /// <summary>
    /// Draws the band from the current final firepower to that value plus fp times fpMult on each
    /// of the three meters, each clamped to its own range.
    /// </summary>
    public void UpdateNextFPBar(int fp) {
        lightMeterNextFp.anchorMin = new Vector2(.5f, Mathf.Clamp01((GetFinalFirepower()) / maxLight));
        lightMeterNextFp.anchorMax = new Vector2(1f, Mathf.Clamp01((GetFinalFirepower() + (fp * fpMult)) / maxLight));

        mediumMeterNextFp.anchorMin = new Vector2(.5f, Mathf.Clamp01((GetFinalFirepower() - maxLight) / (maxMedium - maxLight)));
        mediumMeterNextFp.anchorMax = new Vector2(1f, Mathf.Clamp01((GetFinalFirepower() + (fp * fpMult) - maxLight) / (maxMedium - maxLight)));

        heavyMeterNextFp.anchorMin = new Vector2(.5f, Mathf.Clamp01((GetFinalFirepower() - maxMedium) / (maxHeavy - maxMedium)));
        heavyMeterNextFp.anchorMax = new Vector2(1f, Mathf.Clamp01((GetFinalFirepower() - maxMedium + (fp * fpMult)) / (maxHeavy - maxMedium)));
    }

    public void ToggleCoM() {
        showCoM = !showCoM;
        if (showCoM) {
            showCoMText.text = "Hide Center of Mass";
        } else {
            showCoMText.text = "Show Center of Mass";
        }
        XCOM.SetActive(showCoM);
        YCOM.SetActive(showCoM);
        ZCOM.SetActive(showCoM);
        CoLMarker.gameObject.SetActive(showCoM);
    }

    /// <summary>
    /// Each marker sits on the grid edge at coordinate 24 on its own axis and uses the centre of
    /// mass for the other two axes.
    /// </summary>
    void drawCOM()
    {
        XCOM.transform.position = new Vector3(24f, yCOM, zCOM);
        YCOM.transform.position = new Vector3(xCOM, 24f, zCOM);
        ZCOM.transform.position = new Vector3(xCOM, yCOM, 24f);
    }

    /// <summary>
    /// Zeroes every running total and resets the displays. dismantle calls this instead of removing
    /// parts one at a time, so any new total must be reset here as well as in updateAnalytics.
    /// </summary>
    public void resetAnalytics()
    {
        fThrust = 0;
        vThrust = 0;
        
        totalDrag = 0.05f;
        partCount = 0;
        totalHP = 0;
        totalPressure = 0;
        totalDraw = 0;
        totalMass = 0;
        totalLift = 0;
        totalBuoyancy = 0;
        totalFirepower = 0;
        incentiveFirepower = 0;
        otherWeaponDraw = 0;
        movementDraw = 0;
        totalCapacitance = 0;
        totalPropulsion = 0;
        totalRudd = 0;
        totalBallast = 0;
        controlStations = 0;
        cargoCapacity = 0;
        cargoMass = 0;
        totalReconPods = 0;
        totalSpotlights = 0;
        totalFlags = 0;
        totalWheels = 0;
        totalLandPropulsion = 0;
        totalFoundations = 0;
        totalBuoyantParts = 0;
        fortOnlyParts = 0;
        nonFortParts = 0;
        teleporters = 0;
        vehicles = 0;
        isFort = false;
        topSpeed = 0f;
        topSpeedVertical = 0f;
        finalDrag = 0f;
        autohammersCount = 0;

        balloonHP = 0;
        weaponHP = 0;
        propellerHP = 0;
        engineHP = 0;
        wellHP = 0;
        autohammers.Clear();
        for(int i = 0; i < 4; i++) {
            weaponDraws[i] = 0;
        }

        utilityDraw = 0;
        controlStationCount = 0;

        
        // Cost entries are zeroed in place, so the array keeps its length.
        for(int i = 0; i < shipCost.resources.Length; i++) {
            shipCost.resources[i] = 0;
        }

        armorDisp.GetComponent<Text>().text = totalHP.ToString();
        massDisp.GetComponent<Text>().text = totalMass.ToString();
        costDisp.GetComponent<Text>().text = totalLift.ToString();
        firepowerText.text = ((float)GetFinalFirepower()).ToString("P1");
        CoL = Vector3.zero;
        XCOM.transform.position = new Vector3(24f, 0f, 0f);
        YCOM.transform.position = new Vector3(0f, 24f, 0f);
        ZCOM.transform.position = new Vector3(0f, 0f, 24f);
        partNameDisp.GetComponent<Text>().text = "";
        partCountDisp.GetComponent<Text>().text = "";
        partCountText.text = "0";
        partCountHUDText.text = "0/700";
        partCountHUDText.color = Color.white;
        partsThatExist.Clear();
        incentives.Clear();

        lightMeterLift.anchorMax = Vector2.right;
        lightMeterMass.anchorMax = Vector2.right;
        lightMeterFp.anchorMax = Vector2.right;
        mediumMeterLift.anchorMax = Vector2.right;
        mediumMeterMass.anchorMax = Vector2.right;
        mediumMeterFp.anchorMax = Vector2.right;
        heavyMeterLift.anchorMax = Vector2.right;
        heavyMeterMass.anchorMax = Vector2.right;
        heavyMeterFp.anchorMax = Vector2.right;

        updateChalkBoards = true;

        shipTag = "All";
        cd.drawButtons();
        // Empties the connection web to match the now empty part set.
        web.Reset();
    }

    /// <summary>
    /// Active incentive entries. Each is added by updateAnalytics when its part is placed and
    /// removed by that part's removal callback.
    /// </summary>
    public List<FPIncentive> incentives = new List<FPIncentive>();
    
    /// <summary>
    /// Every incentive is reset before any value is computed, since each computation gets the whole
    /// list through data and may depend on the others.
    /// </summary>
    public int GetFirepowerIncentives() {
        FPIncentive.IncentiveData data = new FPIncentive.IncentiveData() { incentives = incentives };

        int pts = 0;

        foreach(FPIncentive i in incentives) {
            i.Reset();
        }

        foreach(FPIncentive i in incentives) {
            pts += i.GetIncentiveValue(data);
        }

        return pts;
    }

    /// <summary>
    /// Turns the whole ship 180 degrees about the vertical line through (24, y, 24), the middle of
    /// the 0 to 48 grid. Each part's stats are removed before the move and added after so web
    /// cells, thrust axes and centres use the new transform. For example, a part at x 20, z 30 ends
    /// at x 28, z 18.
    /// </summary>
    public void rotateBot()
    {
        // Undo entries hold positions from before the rotation, so history is cleared first.
        ClearAllUndoHistory();
        // Iterates a copy because updateAnalytics removes and re-adds each part in partsThatExist.
        foreach (cubeProps p in new List<cubeProps>(partsThatExist)) {
            Transform cube = p.transform;
            updateAnalytics(-1, p);

            cube.RotateAround(new Vector3(24f, cube.position.y, 24f), Vector3.up, 180);
            // Rounding removes float error from the rotation so parts stay on whole grid cells.
            cube.position = new Vector3(Mathf.RoundToInt(cube.position.x), Mathf.RoundToInt(cube.position.y), Mathf.RoundToInt(cube.position.z));
            updateAnalytics(1, p);
        }
        
    }

    private void load()
    {

    }

    private void save()
    {

    }

    public void SetSaveName(string s) {
        saveName = s;
    }

    /// <summary>
    /// Deletes the ship file named by loadName from Steam remote storage when Steam is running,
    /// then any local copy and its screenshot. Nothing is done if the local file is missing.
    /// </summary>
    public void deleteBot()
    {
        string filePath = Application.persistentDataPath + "/" + loadName + ".ship";
        if (File.Exists(filePath)) {
            if (SteamManager.Initialized) {
                SteamRemoteStorage.FileDelete(filePath);
            }
            if (File.Exists(filePath)) {
                File.Delete(filePath);
            }
            filePath = Application.persistentDataPath + "/images/" + loadName + ".png";
            if (File.Exists(filePath)) {
                File.Delete(filePath);
            }
        }
    }

    /// <summary>
    /// A resolution of 0 means HardSave writes no screenshot.
    /// </summary>
    public void hardSave(bool screenshot = true) {
        HardSave(screenshot ? 512 : 0);
    }

    public SaveDataWrapper HardSave(int screenShotResolution = 512) {
        SaveDataWrapper newSave = AirshipGenerator.GarageToFile();
        return SaveUsingLoadedFile(newSave, screenShotResolution);
    }

    /// <summary>
    /// Writes the wrapper with BinaryFormatter to "&lt;saveName&gt;.ship" in the persistent data
    /// folder, replacing any file of that name. It first stamps in the save version, name, tag,
    /// mass, cargo capacity, class and top speed.
    /// </summary>
    public SaveDataWrapper SaveUsingLoadedFile(SaveDataWrapper save, int screenShotResolution = 512) {
        BinaryFormatter bf = new BinaryFormatter();
        FileStream file = File.Create(Application.persistentDataPath + "/" + saveName + ".ship");

        save.saveData.version = currentSaveVersion;
        save.shipName = saveName;
        save.tag = shipTag;
        save.mass = totalMass;
        save.cargoCapacity = cargoCapacity;

        // Class codes follow the same lift and buoyancy tests as the ship type text: 1 to 3 cover
        // an airship, watercraft and airfort, and 4 to 6 a seafort, landship and landfort. Here
        // the lift and buoyancy are added before dividing by 10.
        int shipClass = 0;

        if (isFort) {
            if(totalLift / 10 >= totalMass) {
                shipClass = 3;
            } else if ((totalLift + totalBuoyancy) /10 >= totalMass) {
                shipClass = 4;
            } else {
                shipClass = 6;
            }
        } else {
            if (totalLift / 10 >= totalMass) {
                shipClass = 1;
            } else if((totalLift + totalBuoyancy)/10 >= totalMass) {
                shipClass = 2;
            } else {
                shipClass = 5;
            }
        }

        save.shipClass = shipClass;

        save.speed = topSpeed;

        bf.Serialize(file, save);
        file.Close();

        // The screenshot is written as a PNG with the same base name in an images subfolder, which
        // is created if missing.
        if (screenShotResolution > 0) {
            byte[] bytes = ScreenshotHangar(screenShotResolution, save);
            if (!Directory.Exists(Application.persistentDataPath + "/images/")) {
                Directory.CreateDirectory(Application.persistentDataPath + "/images/");
            }
            File.WriteAllBytes(Application.persistentDataPath + "/images/" + saveName + ".png", bytes);
        }
        QuestManager.qm.shipSwapMenu.GetComponent<TileSelector>().refresh = true;
        // The autosave is never recorded as the last ship, so the next start still names the last
        // ship the player saved.
        if (saveName != "autosave") {
            PlayerPrefs.SetString("lastShip", saveName);
        }
        if (!EventSystem.current.alreadySelecting) {
            EventSystem.current.SetSelectedGameObject(null);
        }
        return save;
    }

    /// <summary>
    /// Renders the ship from the screenshot camera into a square texture and returns it as PNG
    /// bytes. Connection faces and the wand are hidden during the render and restored afterwards.
    /// </summary>
    public byte[] ScreenshotHangar(int resolution = 512, SaveDataWrapper sdw = null) {
        bool restoreConFaces = fc.showConnectionFaces;

        if (fc.showConnectionFaces) {
            HideConnectionFaces();
        }

        fc.wand.gameObject.SetActive(false);

        cameraTransform.position = new Vector3(xCOM, yCOM, zCOM);

        // The bounds start at plus and minus 100 and shrink or grow toward the part positions.
        // screenSize is the length of the diagonal between them.
        Vector3 largestPos = Vector3.one * 100;
        Vector3 smallestPos = Vector3.one * -100;

        foreach(cubeProps cp in partsThatExist) {
            largestPos = Vector3.Min(largestPos, cp.transform.position);
            smallestPos = Vector3.Max(smallestPos, cp.transform.position);
        }

        float screenSize = (largestPos - smallestPos).magnitude;

        // The orthographic size grows with that span and is clamped between 1 and 100.
        screenShotCamera.orthographicSize = Mathf.Clamp((screenSize + 1) * screenWidthMult, 1, 100);

        screenShotCamera.aspect = 1f;

        // Mip maps are generated only after rendering, since automatic generation is turned off.
        RenderTexture renderTexture = new RenderTexture(resolution, resolution, 24);
        renderTexture.autoGenerateMips = false;
        renderTexture.useMipMap = true;

        Texture2D screenShot = new Texture2D(resolution, resolution, TextureFormat.ARGB32, true);
        screenShotCamera.targetTexture = renderTexture;

        screenShotCamera.Render();

        renderTexture.GenerateMips();

        RenderTexture.active = renderTexture;

        screenShot.ReadPixels(new Rect(0f, 0f, resolution, resolution), 0, 0);

        screenShot.Apply();

        // Clearing the active render target returns later rendering to the default target.
        RenderTexture.active = null;

        byte[] bytes = screenShot.EncodeToPNG();

        fc.wand.gameObject.SetActive(true);

        // The texture is handed to the save browser tile when one is to be updated; otherwise it
        // is destroyed here.
        if (!saveTileSelector.rebuilding && sdw != null) {
            saveTileSelector.UpdateTileImage(saveName, screenShot, sdw.tag);
        } else {
            Destroy(screenShot);
        }

        if (restoreConFaces) {
            ReshowConnectionFaces();
        }

        return bytes;
    }

    /// <summary>
    /// Allocates groupCt empty lists, discarding any previous membership.
    /// </summary>
    void resetWeaponGroups()
    {
        weaponGroups = new List<GameObject>[groupCt];
        for(int i = 0; i < groupCt; i++) {
            weaponGroups[i] = new List<GameObject>();
        }
    }

    /// <summary>
    /// Host only. The current ship is replaced by the file named loadName, keeping the name fields,
    /// and null is returned if the file cannot be read.
    /// </summary>
    public SaveDataWrapper HardLoad()
    {
        if (!fc.mbm.isHosting) {
            return null;
        }
        SaveDataWrapper save = AirshipGenerator.GetSaveFromFile(loadName);
        if (save != null) {
            
            dismantle(false, false);
            AirshipGenerator.FileToHangar((SaveData3)save, this);
            shipTag = save.tag;
            PostLoad();
        }

        return save;
    }

    /// <summary>
    /// Coroutine that reloads every saved ship whose version differs from currentSaveVersion. The
    /// menus are forced open and the save browser is marked as rebuilding, so screenshots do not
    /// update tiles meanwhile.
    /// </summary>
    public IEnumerator UpdateAllSavedAirships() {
        fc.MenusOn();
        fc.forcedOpen = true;
        saveTileSelector.rebuilding = true;
        updatingShipsOverlay.SetActive(true);
        ChatManager.chatManager.AddMessage("Version mismatch. Updating saved airships.");
        // Waits two frames before opening the menus again.
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();
        fc.MenusOn();

        // File names are reduced to bare ship names with the same separator rules as
        // LoadExampleShips.
        string[] saves = Directory.GetFiles(Application.persistentDataPath, "*.ship");

        foreach (string save in saves) {
            string name;

            if (!save.Contains("\\")) {
                name = save.Substring(save.LastIndexOf("/") + 1);
            } else {
                name = save.Substring(save.IndexOf("\\") + 1);
            }

            name = name.Remove(name.LastIndexOf("."));

            // A file that cannot be read is skipped without yielding; every readable file waits
            // one frame, whether or not it was reloaded.
            SaveData3 s = (SaveData3)AirshipGenerator.GetSaveFromFile(name);
            if(s != null) {
                if(s.version != currentSaveVersion) {
                    dismantle(false, false);
                    loadName = name;

                    AirshipGenerator.FileToHangar(s, this);
                    PostLoad();
                }

                yield return new WaitForEndOfFrame();
            }
            
        }
        updatingShipsOverlay.SetActive(false);
        saveTileSelector.rebuilding = false;
        fc.forcedOpen = false;
        fc.MenusOff();
    }

    /// <summary>
    /// After a load the history refers to destroyed parts, so it is cleared. The name fields are
    /// set to the loaded name, and the host syncs the new ship to clients.
    /// </summary>
    public void PostLoad() {
        ClearAllUndoHistory();
        saveName = loadName;
        nameSaver.GetComponent<InputField>().text = loadName;

        if (fc.mbm.isHosting) {
            fc.mbm.SyncAll();
        }
    }

    private void undo()
    {
        if (UniversalInput.currentInput.GetButtonDown(UniversalControl.undo) && fc.undoVal < undoOperations.Count()) {
            actualUndo();
        }
    }

    /// <summary>
    /// Removes the newest entry without calling Destroy, because a failed shift owns no part.
    /// </summary>
    public void PurgeLastUndo() {
        undoOperations.RemoveAt(undoOperations.Count - 1);
    }

    /// <summary>
    /// undoVal is incremented first and then indexes from the end. For example, with 5 entries and
    /// none undone it becomes 1 and entry 4 is undone.
    /// </summary>
    public void actualUndo() {
        fc.undoVal++;
        int undoIndex = undoOperations.Count() - fc.undoVal;
        
        undoOperations[undoIndex].Undo(this);
    }

    private void redo()
    {
        if (UniversalInput.currentInput.GetButtonDown(UniversalControl.redo) && fc.undoVal > 0) {
            actualRedo();
        }
    }

    /// <summary>
    /// Uses the same index before decrementing. For example, with undoVal 1 and 5 entries, entry 4
    /// is redone and undoVal becomes 0.
    /// </summary>
    public void actualRedo() {
        int redoIndex = undoOperations.Count() - fc.undoVal;

        undoOperations[redoIndex].Redo(this);

        fc.undoVal--;
    }

    /// <summary>
    /// Non-groupable parts and parts with groupNum -1 have no group list to leave.
    /// </summary>
    void RemoveFromWeaponGroup(cubeProps cp) {
        if(cp.groupable && cp.groupNum > -1) {
            weaponGroups[cp.groupNum].Remove(cp.gameObject);
        }
    }

    void ClearAllUndoHistory() {
        foreach(UndoOperation op in undoOperations) {
            op.Destroy();
        }
        undoOperations.Clear();
        fc.undoVal = 0;
    }

    /// <summary>
    /// Drops the redo tail after a new action. If every entry is undone the whole history goes.
    /// Otherwise the last undoVal entries are destroyed and removed, for example 6 entries with 2
    /// undone keep the first 4.
    /// </summary>
    public void resetUndo()
    {
        if (fc.undoVal == undoOperations.Count()) {
            ClearAllUndoHistory();
            return;
        } 
        if (fc.undoVal > 0) {
            int ct = undoOperations.Count();
            for (int i = 0; i < fc.undoVal; i++) {
                int idx = undoOperations.Count() - fc.undoVal + i;
                undoOperations[idx].Destroy();
            }
            undoOperations.RemoveRange(ct - fc.undoVal, fc.undoVal);
            fc.undoVal = 0;
        }
    }

    public void ButtonDismante() {
        dismantle(true, false);
    }

    /// <summary>
    /// Always tells the network first. A client stops there unless fromHost is set, so only the
    /// host or a host command clears the hangar. clearMemory also clears the save names and the
    /// last ship preference.
    /// </summary>
    public void dismantle(bool clearMemory = true, bool fromHost = false)
    {
        fc.mbm.SendDismantle();
        if (!fc.mbm.isHosting && !fromHost) {
            return;
        }
        if (clearMemory) {
            PlayerPrefs.SetString("lastShip", string.Empty);
            saveName = string.Empty;
            loadName = string.Empty;
            nameSaver.GetComponent<InputField>().text = "";
        }
        resetWeaponGroups();
        ClearAllUndoHistory();
        fc.chunks.Clear();
        // Parts are destroyed directly rather than through updateAnalytics, and resetAnalytics
        // then zeroes the totals in one pass.
        foreach (cubeProps x in partsThatExist) {
            if(x != null) {
                fc.instateCube(x, -1);
                Destroy(x.gameObject);
            }
        }
        resetAnalytics();
    }

    /// <summary>
    /// The stat boards and rule checks run every frame when dirty. Input for undo, redo and
    /// shifting is read only when no menu, verification mode, chat or placement block is active.
    /// </summary>
    private void Update()
    {
        UpdateChalkBoards();
        if (checkForViolations) {
            CheckForViolations();
        }
        if (!focus.menuTog & !((fc.mm & focus.MenuMode.verif) == focus.MenuMode.verif) && !ChatManager.chatManager.chatting && !fc.blockPlacement) {
            undo();
            redo();
            bool headOfChunk;
            // A shift moves only the targeted part's chunk when focus points at a part; otherwise
            // the whole ship moves.
            if(fc.passTarg && fc.passTarg.GetComponent<cubeProps>()) {
                headOfChunk = true;
            } else {
                headOfChunk = false;
            }

            // When several shift buttons are pressed in one frame, the one checked last wins, for
            // example up overrides down.
            Vector3Int direction = Vector3Int.zero;
            if (UniversalInput.currentInput.GetButtonDown(UniversalControl.shiftDown)) {
                direction = Vector3Int.down;
            }

            if (UniversalInput.currentInput.GetButtonDown(UniversalControl.shiftUp)) {
                direction = Vector3Int.up;
            }

            if (UniversalInput.currentInput.GetButtonDown(UniversalControl.shiftLeft)) {
                direction = Vector3Int.left;
            }

            if (UniversalInput.currentInput.GetButtonDown(UniversalControl.shiftRight)) {
                direction = Vector3Int.right;
            }

            if (UniversalInput.currentInput.GetButtonDown(UniversalControl.shiftForward)) {
                direction = new Vector3Int(0, 0, 1);
            }

            if (UniversalInput.currentInput.GetButtonDown(UniversalControl.shiftBackward)) {
                direction = new Vector3Int(0, 0, -1);
            }

            if(direction != Vector3Int.zero) {
                if(Shift(direction, headOfChunk ? fc.passTarg?.GetComponent<cubeProps>() : null, true, fc.mbm.connected)) {
                    if (headOfChunk) {
                        // Moves the focus root by the same step so it stays on the chunk that
                        // moved.
                        fc.transform.root.position += (Vector3)direction; 
                    }
                }
            }

        }
    }

    /// <summary>
    /// Returns false for an undeleteable base part or a move blocked by the grid edge. The network
    /// code is picked by the first nonzero axis in the order x, y, z, for example (-1, 0, 0) gives
    /// 0 and (0, 0, 1) gives 4.
    /// </summary>
    public bool Shift(Vector3Int shift, cubeProps basePart, bool log = true, bool network = false) {
        if (basePart && basePart.undeleteable) {
            return false;
        }

        int networkType = 0;
        if(shift.x < 0) {
            networkType = 0;
        } else if(shift.x > 0) {
            networkType = 5;
        } else if (shift.y < 0) {
            networkType = 1;
        } else if(shift.y > 0) {
            networkType = 3;
        } else if(shift.z < 0) {
            networkType = 2;
        } else if(shift.z > 0) {
            networkType = 4;
        }

        lastAttemptedShiftNetworkType = networkType;
        bool ret = VectorShift(shift, basePart, true, log);
        
        // VectorShift sets the stored type to -1 only when the move finishes at once. In that case
        // the message is sent here; a collision-checked shift is sent from FixedUpdate instead.
        if(ret && lastAttemptedShiftNetworkType == -1 && network){
            fc.mbm.SendShift(networkType, null);
        }
        return ret;
    }

    /// <summary>
    /// Detaches the collision callbacks from every part of the pending shift so later collisions do
    /// nothing.
    /// </summary>
    void ClearShiftCallbacks() {
        foreach(cubeProps p in shiftedParts) {
            p.partCollidedCallback = null;
        }
        shiftedParts.Clear();
    }

    /// <summary>
    /// Collision callback for a pending shift. Any hit on a layer other than 13 cancels it: the
    /// undo entry is dropped, the parts move back and are registered at their old cells, and the
    /// callbacks are cleared so a second hit cannot reverse the move twice.
    /// </summary>
    void ShiftPartCollided(cubeProps cp, Collider col) {
        if (col.gameObject.layer != 13) {
            ChatManager.chatManager.AddMessage("Shift failed, collision between: \n" + cp.name + "\n" + col.transform.root.name, null, Color.red);
            awaitingShiftResults = false;
            fc.blockPlacement = false;
            PurgeLastUndo();
            UndoFailedShift(-lastAttemptedShiftDirection, shiftedParts);
            ClearShiftCallbacks();
        }
    }

    /// <summary>
    /// A move is allowed only if no connection point lies in the grid's boundary layer on the side
    /// it moves toward. For (-1, 0, 0) that is every cell with x = 0, and for (0, 1, 0) every cell
    /// with y = 48. A zero vector scans the whole grid.
    /// </summary>
    bool IsShiftLegal(Vector3Int v) {
        Vector3Int start = Vector3Int.zero;
        Vector3Int end = Vector3Int.one;
        for(int i = 0; i < 3; i++) {
            if(v[i] < 0) {
                start[i] = 0;
                end[i] = 1;
            } else if (v[i] > 0) {
                start[i] = 48;
                end[i] = start[i] + 1;
            } else {
                start[i] = 0;
                end[i] = 49;
            }
        }
        for(int x = start.x; x < end.x; x++) {
            for(int y = start.y; y < end.y; y++) {
                for(int z = start.z; z < end.z; z++) {
                    if(web.connectionWeb[x, y, z].Count() > 0) {
                        return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Same boundary layer as the overload above, but only points that belong to the moving parts
    /// block the move, so other chunks touching the edge do not matter.
    /// </summary>
    bool IsShiftLegal(Vector3Int v, HashSet<cubeProps> parts) {
        Vector3Int start = Vector3Int.zero;
        Vector3Int end = Vector3Int.one;
        for (int i = 0; i < 3; i++) {
            if (v[i] < 0) {
                start[i] = 0;
                end[i] = 1;
            } else if (v[i] > 0) {
                start[i] = 48;
                end[i] = start[i] + 1;
            } else {
                start[i] = 0;
                end[i] = 49;
            }
        }
        for (int x = start.x; x < end.x; x++) {
            for (int y = start.y; y < end.y; y++) {
                for (int z = start.z; z < end.z; z++) {
                    foreach(var p in web.connectionWeb[x, y, z]) {
                        if (parts.Contains(p.part)) {
                            return false;
                        }
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// One physics step after a collision-checked shift, when no collision has cancelled it: the
    /// shift is sent over the network, the parts are registered at their new rounded cells and
    /// orphan state is refreshed.
    /// </summary>
    void FixedUpdate() {
        if (awaitingShiftResults) {
            awaitingShiftResults = false;
            fc.blockPlacement = false;
            if (fc.mbm.connected) {
                fc.mbm.SendShift(lastAttemptedShiftNetworkType, lastAttemptedShiftBasePart);
            }

            cubeProps j = null;
            Vector3Int p;
            foreach (cubeProps cp in shiftedParts) {
                p = Vector3Int.RoundToInt(cp.transform.position);
                web.RegisterPartIntoWeb(cp, p, cp.transform.rotation);
                j = cp;
            }
            if (j) {
                fc.UpdateOrphansGlobal();
            }

            ClearShiftCallbacks();
        }
    }

    /// <summary>
    /// Moves either the chunk connected to basePart or, with no base part, every part by v. The
    /// web, centre of lift, centre of mass, and the hidden parts held by undo entries are all
    /// updated. Only a chunk move is collision checked, and it stays pending until FixedUpdate.
    /// </summary>
    public bool VectorShift(Vector3Int v, cubeProps basePart, bool checkCollisions = true, bool log = false) {
        HashSet<cubeProps> moveParts;
        if (basePart) {
            // get the chunk being moved
            moveParts = fc.GenerateChunk(basePart, 10000);
            
            // When the chunk contains every part, it is treated as a whole-ship move, which has no
            // other parts to hit and so skips the collision check.
            if (partCount == moveParts.Count()) {
                basePart = null;
                checkCollisions = false;
            }
        } else {
            moveParts = partsThatExist;
        }
        
        if (basePart) {
            if(!IsShiftLegal(v, moveParts)) {
                return false;
            }
        } else if(!IsShiftLegal(v)) {
                return false;
        }

        // The undo entry is logged before the move, so a collision can remove it again with
        // PurgeLastUndo.
        if (log) {
            if(basePart)
                AddUndoOperation(new ShiftUndoOperation(v, false, new List<cubeProps>(moveParts)));
            else
                AddUndoOperation(new ShiftUndoOperation(v, true, null));
            lastAttemptedShiftDirection = v;
        }

        // Collisions are checked only for a chunk move that was asked to check them.
        checkCollisions = checkCollisions && basePart;

        Vector3 movement = (Vector3)v;
        Vector3 COM = new Vector3(xCOM, yCOM, zCOM);
        
        Vector3Int pos;

        foreach (cubeProps cp in moveParts) {
            
            pos = Vector3Int.RoundToInt(cp.transform.position);
            // Unregistered at the old rounded position before moving, so web cells match the
            // transform used at registration.
            web.UnregisterPartFromWeb(cp, pos, cp.transform.rotation);
            cp.transform.position += (Vector3)v;

            // With a collision check pending, registration waits until FixedUpdate or a rollback
            // so the grid never holds points that may be reversed.
            if (!checkCollisions) {
                pos = Vector3Int.RoundToInt(cp.transform.position);

                web.RegisterPartIntoWeb(cp, pos, cp.transform.rotation);
            }
            

            // The centre of lift moves by each balloon's share of total lift. The centre of mass
            // moves by each part's share of total mass, for example 10 of 40 mass moved +1 in x
            // moves it by 0.25.
            if (cp.isBalloon) {
                CoL += movement * ((float)cp.thrust / totalLift);
            }

            COM += movement * cp.mass / totalMass;
            if (checkCollisions) {
                cp.partCollidedCallback = ShiftPartCollided;
                shiftedParts.Add(cp);
            }
        }

        // A single manual physics step with automatic simulation paused lets the moved parts
        // report collisions right away. Placement stays blocked until the result is known.
        if (checkCollisions) {
            awaitingShiftResults = true;
            lastAttemptedShiftBasePart = basePart;
            fc.blockPlacement = true;
            
            Physics.autoSimulation = false;
            Physics.Simulate(Time.fixedDeltaTime);
            Physics.autoSimulation = true;
        } else {
            lastAttemptedShiftNetworkType = -1;

        }
        
        xCOM = COM.x;
        yCOM = COM.y;
        zCOM = COM.z;

        DrawCOL();
        drawCOM();

        // Parts hidden by undo entries move with the ship so an undo later restores them in the
        // right place.
        foreach (UndoOperation undoOp in undoOperations) {
            if (undoOp.GetPart() != null && !undoOp.GetPart().gameObject.activeSelf) {
                undoOp.GetPart().transform.position += (Vector3)v;
            }
        }
        return true;
    }

    /// <summary>
    /// Moves parts by v and registers them at the new cells. Set reregister when the parts are
    /// registered at their current cells; a failed shift passes false because its parts were never
    /// registered after the move.
    /// </summary>
    public void UndoFailedShift(Vector3Int v, IEnumerable<cubeProps> parts, bool reregister = false) {
        Vector3 movement = (Vector3)v;
        Vector3 COM = new Vector3(xCOM, yCOM, zCOM);

        foreach (cubeProps cp in parts) {
            if (reregister) {
                web.UnregisterPartFromWeb(cp, cp.transform.position, cp.transform.rotation);
            }
            cp.transform.position += (Vector3)v;
            web.RegisterPartIntoWeb(cp, cp.transform.position, cp.transform.rotation);

            if (cp.isBalloon) {
                CoL += movement * ((float)cp.thrust / totalLift);
            }

            COM += movement * cp.mass / totalMass;
        }

        // Orphan state is refreshed for the whole ship because the chunk may now join or leave
        // other parts.
        fc.UpdateOrphansGlobal();

        foreach (UndoOperation undoOp in undoOperations) {
            if (undoOp.GetPart() != null && !undoOp.GetPart().gameObject.activeSelf) {
                undoOp.GetPart().transform.position += (Vector3)v;
            }
        }

        xCOM = COM.x;
        yCOM = COM.y;
        zCOM = COM.z;
        DrawCOL();
        drawCOM();
    }

    public void OpenSteamGuides() {
        SteamFriends.ActivateGameOverlayToWebPage(@"https://steamcommunity.com/app/647740/guides/");
    }

    /// <summary>
    /// Adds to appendToList each part with a connection point in the cell at location that can mate
    /// with a connection of type cType facing cDirection. The types must match, and the part's
    /// rotated direction must be exactly opposite cDirection. When both types equal 3, the two
    /// right axes must also be within about 25.8 degrees. Parts marked hideInNeighborSearch are
    /// left out, and a location outside the grid adds nothing.
    /// </summary>
    public void IsConnectionAtLocation(Vector3Int cDirection, int cType, Quaternion rotation, Vector3Int location, List<cubeProps> appendToList) {
        if (web.LocationInWeb(location)) {
            foreach (var p in web.connectionWeb[location.x, location.y, location.z]) {
                if (AirshipGenerator.DoConnectionFacesMatch(p.direction.connectionType, cType) && Vector3Int.RoundToInt(p.part.transform.rotation * p.direction.GetConnectionDirectionFloat()) + cDirection == zero && (!(cType == 3 && p.direction.connectionType == 3) || Vector3.Dot(rotation * Vector3.right, p.part.transform.rotation * Vector3.right) > .9f) && !p.part.hideInNeighborSearch) {
                    appendToList.Add(p.part);
                }
            }
        }
    }

    /// <summary>
    /// Cached zero vector compared against in IsConnectionAtLocation.
    /// </summary>
    Vector3Int zero = Vector3Int.zero;

    /// <summary>
    /// Clears the static reference so nothing reaches a destroyed hangar through garageObj.
    /// </summary>
    void OnDestroy() {
        garageObj = null;
    }
}
