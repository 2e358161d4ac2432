/*
 * Represents one square of the world grid, 1024 units on a side judging by the spawn math, and
 * tracks what occupies it: parcels, deployables, ships inside it, and ships and players nearby. On
 * the server, the first nearby player triggers SpawnCellResources (treasure, plus a seeded tree
 * roll broadcast by RPC) and may trigger SpawnCellEncounters, which picks among installations,
 * races, escort artifacts, synthesizers and open-water or island airship spawns. When the last
 * nearby player leaves, DespawnCell resets trees and destroys AI ships and parcels.
 * ConfigureForQuality turns terrain, trees and the whole object on or off, and OnEnable/OnDisable
 * load and unload optional extra props asynchronously. InfluenceBomb feeds ApplyInfluence on this
 * cell and its eight neighbours to update up to three clan influence slots and the controlling
 * clan.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Steamworks;
using Random = UnityEngine.Random;

/// <summary>
/// Because of ExecuteInEditMode, OnEnable and OnDisable also run in the editor, so extra props load
/// and unload there as well; StartLoadingExtraProps only requires an active network client while
/// playing.
/// </summary>
[ExecuteInEditMode]
public class CellData : MonoBehaviour
{
    #region Callbacks/Delegates
    public delegate void SpawnCellCallback();

    /// <summary>
    /// Invoked first in SpawnCellResources, before treasure and tree rolls.
    /// </summary>
    public SpawnCellCallback onSpawnCell;

    public delegate void DespawnCellCallback();

    /// <summary>
    /// Invoked first in DespawnCell, on every peer that calls it, before trees are reset.
    /// </summary>
    public DespawnCellCallback onDespawnCell;

    public delegate void PlayerEnterCellCallback(playercontrol pc);

    /// <summary>
    /// Fired on the server for each player newly added to nearbyPlayers; SpawnTreasure subscribes
    /// SyncTreasure here so later arrivals receive the treasure contents.
    /// </summary>
    public PlayerEnterCellCallback onPlayerEnterCellServer;

    public delegate void InfluencerChange(GMData.ClanData newOwner);

    /// <summary>
    /// Receives the new controlling clan's data, or null when the cell loses its controller in
    /// ApplyInfluence.
    /// </summary>
    public InfluencerChange influencerChangedEvent;

    public delegate void EncounterSpawnEvent(playercontrol pc, bool closeSpawn);

    /// <summary>
    /// Called from AddNearbyPlayer for the first nearby player on the server; the bool is true when
    /// that player was already standing inside this cell.
    /// </summary>
    public EncounterSpawnEvent encounterSpawnCallback;
    #endregion

    /// <summary>
    /// Initialized by InitializeCellFeatures and notified by ShipEnter and ShipExit, which skip
    /// destroyed or null entries.
    /// </summary>
    [NonSerialized] public List<CellFeature> cellFeatures = new List<CellFeature>();

    //innate features
    public LayerCake lc;
    public NavNetManager navNet;
    public GameObject props;
    /// <summary>
    /// Grid coordinates of this cell; spawn positions are derived as (location - currentCell) *
    /// 1024 on x and z.
    /// </summary>
    public Vector2Int location;
    /// <summary>
    /// Kept in step with deployableTargets by AddDeployable and RemoveDeployable, and must be zero
    /// for CanBeCleanedUp to return true.
    /// </summary>
    private int deployablesCount = 0;
    /// <summary>
    /// Set by SyncCell before it sends the sync request, so later quality changes don't request a
    /// sync again while it stays true.
    /// </summary>
    public bool cellSynced;
    public Sprite mapMarkerSprite;
    public SpriteRenderer mapMarker;
    public string cellName;
    public bool hasInstallation = false;
    public SpawnSet[] installationSpawnSets;
    public ResourceCache[] resourceCaches;
    public CaptureSynthesizer synthesizer;
    public bool hasEscortArtifact;
    /// <summary>
    /// Incremented for each defender spawned by SpawnAirshipFromSet and decremented through the
    /// ship's destroyed callback; SpawnAirshipEncounter refuses to spawn while it is above zero.
    /// </summary>
    private int defenders = 0;
    public Vector2Int[] neighboringCellDatas;
    public bool noWaves = false;
    public GameObject waveGeneratorPrefab;
    //misc. components
    private int currentQualityLevel;

    //extra props
    [SerializeField] public bool hasExtraProps;
    /// <summary>
    /// Path handed to Resources.LoadAsync in StartLoadingExtraProps.
    /// </summary>
    [SerializeField] private string extraPropsAddress;
    [NonSerialized] public bool extraPropsLoaded;
    private bool extraPropsLoading;
    [NonSerialized] public GameObject extraProps;
    [NonSerialized] public Terrain terrain;
    private UnityEngine.Object loadedAsset;

    //deliveries/claims
    public int deployPointCt;
    /// <summary>
    /// Paired with parcelsInCell; the set rejects duplicates so the counter changes once per
    /// distinct parcel.
    /// </summary>
    private HashSet<CargoParcel> cargoParcels = new HashSet<CargoParcel>();
    [NonSerialized] public List<CFDeliveryPoint> cfDeliveryPoints = new List<CFDeliveryPoint>();
    public HashSet<DeployableTarget> deployableTargets = new HashSet<DeployableTarget>();
    [NonSerialized] public List<DeployPointRandomizer> deployPointsInCell = new List<DeployPointRandomizer>();
    /// <summary>
    /// Next index handed to a registered provider; because only RegisterContractProvider adds, it
    /// equals providersInCell.Count and the stored index retrieves the same provider via
    /// GetContractProvider.
    /// </summary>
    int providersInCellCt;
    private List<ContractProvider> providersInCell = new List<ContractProvider>();
    [NonSerialized] public int dumpsInCellCt;
    private List<CargoDump> dumpsInCell = new List<CargoDump>();

    //influence
    private CellData.ClanInfluence[] influencers = new CellData.ClanInfluence[3];
    public InfluenceMapDisplay influenceMapDisplay;
    /// <summary>
    /// Points at the slot whose influence reached controlInfluence, or null when no clan controls
    /// the cell.
    /// </summary>
    [NonSerialized] public CellData.ClanInfluence mainInfluencer;
    [NonSerialized] public string factionFacilitiesDescription = "";

    public int index = -1;
    public float mapMarkerScale = 500f;
    [SerializeField] public bool discoverable = true;
    public QuestManager.Challenge discoveryChallenge = QuestManager.Challenge.none;

    public Vector2Int[] contractDestinations = new Vector2Int[0];

    //events & effects
    private bool activeTreasure;
    public List<CargoDump> treasureCaches = new List<CargoDump>();
    private int parcelsInCell;
    private int nearbyAirships;
    private int nearbyPlayerCount;
    private HashSet<shipManager> nearbyShips = new HashSet<shipManager>();
    public HashSet<playercontrol> nearbyPlayers = new HashSet<playercontrol>();
    private CargoDump treasureDump;
    /// <summary>
    /// Last seed passed to RollResources; the server picks it and sends it to clients so both roll
    /// identical trees.
    /// </summary>
    public int seed;
    /// <summary>
    /// Set by SetCellAsEmpty; empty cells get open-water encounters instead of island airships and
    /// are skipped by GetNearbySpawnPoint's crowding check.
    /// </summary>
    [SerializeField] public bool emptyCell;
    public bool tempCell;

    //defenders
    public SpawnSetSimple[] spawnSets;
    public ExpeditionSiege[] expeditionSieges;
    public HashSet<shipManager> shipsInCell = new HashSet<shipManager>();
    /// <summary>
    /// A 10% chance, compared against a uniform roll in SpawnOpenWaterEncounter.
    /// </summary>
    private float openWaterEncounterChance = 0.1f;
    /// <summary>
    /// Index into cardinalDirections; randomized in InitializeCellFeatures and advanced by one,
    /// modulo 4, on each spawn-point request.
    /// </summary>
    private int huntSpawnLocation = 0;
    private Vector3[] cardinalDirections = new Vector3[]{Vector3.forward, Vector3.right, Vector3.back, Vector3.left};
    /// <summary>
    /// Stored squared (300 units) so SpawnSiegeFort can compare with sqrMagnitude and skip a square
    /// root.
    /// </summary>
    private readonly float minimumSafeSpawnDistance = 300f * 300f;

    public Transform genericSafeSpawnPoint;
    public ShipEnteredCellEvent shipEnteredCellEvent;
    /// <summary>
    /// Counter paired with shipsInCell by ShipEnter and ShipExit; GetNearbySpawnPoint reads it on
    /// neighbouring cells to avoid crowded ones.
    /// </summary>
    public int shipsInCellCount = 0;

    /// <summary>
    /// Falls back to Steam's nil ID, cast to ulong, when no clan controls the cell.
    /// </summary>
    public ulong GetOwnerID()
    {
        return mainInfluencer != null ? mainInfluencer.factionID : (ulong) CSteamID.Nil;
    }

    /// <summary>
    /// Editor-only markers: red for the safe spawn point and siege ship spawn, green for
    /// installation and siege wave points, blue for the fortress; only the first installation set
    /// and first siege are drawn.
    /// </summary>
    private void OnDrawGizmos()
    {
        if (genericSafeSpawnPoint)
        {
            Gizmos.color = Color.red;
            Gizmos.DrawSphere(genericSafeSpawnPoint.transform.position, 20f);
        }

        Gizmos.color = Color.green;
        if (hasInstallation)
        {
            for (int i = 0; i < installationSpawnSets[0].spawnPoints.Length; i++)
            {
                Gizmos.DrawSphere(installationSpawnSets[0].spawnPoints[i].position, 25f);
            }
        }

        if (expeditionSieges != null && expeditionSieges.Length > 0)
        {
            Gizmos.color = Color.green;
            for (int i = 0; i < expeditionSieges[0].waveSpawns.Length; i++)
            {
                for (int j = 0; j < expeditionSieges[0].waveSpawns[i].spawnPoints.Length; j++)
                {
                    Gizmos.DrawSphere(expeditionSieges[0].waveSpawns[i].spawnPoints[j].position, 25f);
                }
            }

            Gizmos.color = Color.blue;
            Gizmos.DrawSphere(expeditionSieges[0].fortressSpawn.position, 25f);

            Gizmos.color = Color.red;
            Gizmos.DrawSphere(expeditionSieges[0].shipSpawn.position, 25f);
        }
    }

    /// <summary>
    /// HashSet.Add returns false for a parcel already present, so repeated adds leave the counter
    /// unchanged.
    /// </summary>
    public void AddParcel(CargoParcel parcel)
    {
        if (cargoParcels.Add(parcel))
        {
        parcelsInCell++;
    }
    }

    public void RemoveParcel(CargoParcel parcel)
    {
        if (cargoParcels.Remove(parcel))
        {
            parcelsInCell--;
        }
    }

    /// <summary>
    /// True only when no parcels, ships, deployables, nearby airships or nearby players are
    /// counted.
    /// </summary>
    public bool CanBeCleanedUp()
    {
        return parcelsInCell == 0 && shipsInCellCount == 0 && deployablesCount == 0 && nearbyAirships == 0 && nearbyPlayerCount == 0;
    }

    public void AddDeployable(DeployableTarget dp)
    {
        if (deployableTargets.Add(dp))
        {
        deployablesCount++;
    }
    }

    public void RemoveDeployable(DeployableTarget dp)
    {
        if (deployableTargets.Remove(dp))
        {
            deployablesCount--;
        }
    }

    public void InitializeCellFeatures()
    {
        // Random.Range with ints excludes the upper bound, giving a start direction of 0 to 3.
        huntSpawnLocation = Random.Range(0, 4);
        for (int i = 0; i < cellFeatures.Count; i++)
        {
            cellFeatures[i].InitializeFeature();
        }
    }

    /// <summary>
    /// Works on an array copy because RemoveParcel edits cargoParcels during the loop. Parcels
    /// hidden because they were picked up are skipped and stay registered; the rest are removed,
    /// and the ids of those whose objects still exist go to one batched destroy coroutine on
    /// CellManager.
    /// </summary>
    public void DestroyCellParcels()
    {
        var cargoCopy = new CargoParcel[cargoParcels.Count];
        List<int> idsToDestroy = new List<int>();
        cargoParcels.CopyTo(cargoCopy);
        for (int i = 0; i < cargoCopy.Length; i++)
        {
            var cargo = cargoCopy[i];
            if (cargo.hiddenBecausePickedUp)
            {
                continue;
            }

            RemoveParcel(cargo);
            if (cargo)
            {
                idsToDestroy.Add(cargo.id);
            }
        }

        CellManager.cellManager.StartCoroutine(CellManager.cellManager.DestroyCargoBatch(idsToDestroy));
    }

    public bool IsShipBlockingPoint(Vector3 p)
    {
        Vector3 blockerOffset;
        // Shifts the ship's netPosition by the current cell origin plus half a cell before
        // measuring; for currentCell (2,3) the offset is (2560, 0, 3584).
        blockerOffset.x = CellManager.cellManager.currentCell.x * 1024f + 512f; //+512
        blockerOffset.z = CellManager.cellManager.currentCell.y * 1024f + 512f; //+512
        blockerOffset.y = 0;
        foreach (var ship in shipsInCell)
        {
            // A ship within 100 units of the shifted point counts as blocking; the loop stops at
            // the first one found.
            if ((ship.positionSync.netPosition + blockerOffset - p).magnitude < 100f)
            {
                return true;
            }
        }

        return false;
    }

    public int GetNearbyAirships()
    {
        return nearbyAirships;
    }

    /// <summary>
    ///     Checks if a non-ally ship is within the cell
    /// </summary>
    /// <param name="t">Team</param>
    /// <returns>True when there is a non-ally ship within the cell</returns>
    public bool IsShipNearby(int t)
    {
        foreach (var ship in nearbyShips)
        {
            // Checks nearbyShips, not shipsInCell; allied teams and destroyed ships are ignored.
            if (!GMData.GMDataScript.IsTeamAlly(ship.team, t) && !ship.sProps.destroyed)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Provides a HashSet of Nearby shipManager component references.
    /// </summary>
    /// <returns>All nearby ships as a HashSet.</returns>
    public HashSet<shipManager> GetNearbyShips()
    {
        // Returns the internal set itself, so changes made by the caller show up here.
        return nearbyShips;
    }

    /// <summary>
    /// The counter is decremented even if sm was not in the set; Mathf.Max keeps it from going
    /// below zero.
    /// </summary>
    public void RemoveNearbyAirship(shipManager sm)
    {
        nearbyShips.Remove(sm);
        nearbyAirships--;
        nearbyAirships = Mathf.Max(nearbyAirships, 0);
    }

    /// <summary>
    /// The counter is incremented even when sm was already in the set.
    /// </summary>
    public void AddNearbyAirship(shipManager sm)
    {
        nearbyShips.Add(sm);
        nearbyAirships++;
        nearbyAirships = Mathf.Max(nearbyAirships, 0);
    }

    public int GetNearbyPlayerCt()
    {
        return nearbyPlayerCount;
    }

    /// <summary>
    /// Duplicate players are ignored entirely. The count is still zero for the first player here,
    /// so only that arrival, on the server, spawns resources and possibly encounters; encounters
    /// are skipped when the player is already inside the cell or ships are present. The count is
    /// raised last so this check sees the pre-arrival value.
    /// </summary>
    public void AddNearbyPlayer(playercontrol pc)
    {
        if (!nearbyPlayers.Add(pc))
        {
            return;
        }

        if (nearbyPlayerCount == 0 && pc.isServer)
        {
            SpawnCellResources();
            bool movedIn = pc.currentCell == location;
            if (!movedIn && shipsInCellCount == 0)
            {
                //check to see if we want to spawn something
                SpawnCellEncounters(pc);
            }

            encounterSpawnCallback?.Invoke(pc, movedIn);
        }

        if (pc.isServer)
        {
            onPlayerEnterCellServer?.Invoke(pc);
        }

        nearbyPlayerCount++;
    }

    /// <summary>
    /// Removal of an unknown player is a no-op; when the last tracked player leaves on the server
    /// the cell despawns.
    /// </summary>
    public void RemoveNearbyPlayer(playercontrol pc)
    {
        if (!nearbyPlayers.Remove(pc))
        {
            return;
        }

        nearbyPlayerCount--;
        if (nearbyPlayerCount == 0 && pc.isServer)
        {
            DespawnCell();
        }
    }

    /// <summary>
    /// Runs in order: a 50% chance to move the installation when none is active; if this is the
    /// installation cell, either spawn it or stop, so nothing else spawns here. Then an 80% race
    /// announcement, a 50% escort artifact, a 50% synthesizer in a cell chosen by CellManager, and
    /// finally an open-water or airship encounter.
    /// </summary>
    public void SpawnCellEncounters(playercontrol pc)
    {
        if (GMData.GMDataScript.spawnInstallations)
        {
            if (GMData.GMDataScript.NoActiveInstallation() && Random.Range(0f, 1f) > 0.5f)
            {
                CellData newInstallationCell = CellManager.cellManager.GetInstallationSpawnCell();
                if (newInstallationCell)
                {
                    GMData.GMDataScript.SetInstallationLocation(newInstallationCell.location.x,
                        newInstallationCell.location.y);
                    commands.cmds.RpcSyncInstallationLocation(newInstallationCell.location.x,
                        newInstallationCell.location.y);
                }
            }

            if (GMData.GMDataScript.CanSpawnInstallation() &&
                GMData.GMDataScript.installationCell == this) //attempt to spawn elite installation
            {
                SpawnInstallation(pc.hpModule.team);
                return;
            }
            else if (GMData.GMDataScript.installationCell == this) //If no other encounters spawn
            {
                return;
            }
        }

        // The non-short-circuit & means each Random.Range call here and below runs even when the
        // first condition is false, so the random sequence is consumed either way.
        if ((GMData.GMDataScript.CanSpawnRace() & Random.Range(0f, 1f) > 0.2f))
        {
            GMData.GMDataScript.raceManager.AnnounceRace(GMData.GMDataScript.matchTime + 180f, -1); //3 minutes
        }

        if (hasEscortArtifact & GMData.GMDataScript.CanSpawnEscortArtifact() & Random.Range(0f, 1f) > 0.5f)
        {
            GMData.GMDataScript.escortArtifact.SnapToPosition(transform.position);
            commands.cmds.RpcSetEscortPosition(transform.position);
        }

        if (GMData.GMDataScript.CanSpawnSynthesizer() & Random.Range(0f, 1f) > 0.5f)
        {
            CellData newSynthCell = CellManager.cellManager.GetSynthesizerSpawnCell();
            if (newSynthCell)
            {
                newSynthCell.synthesizer.ActivateSynthesizer(0);
            }
        }

        if (emptyCell)
        {
            SpawnOpenWaterEncounter();
        }
        else
        {
            SpawnAirshipEncounter(pc);
        }
    }

    /// <summary>
    /// Difficulty starts at 10000 plus the start mass of every ship allied with team, then
    /// integer-divided by 1000; two allied ships of 4500 and 3000 give 17500 / 1000 = 17.
    /// </summary>
    public void SpawnInstallation(int team)
    {
        int increment = 10000;
        foreach (var ship in GMData.GMDataScript.allAirships)
        {
            if (GMData.GMDataScript.AreTeamsAllied(team, ship.team))
            {
                increment += ship.GetStartMass();
            }
        }

        increment /= 1000;
        CellManager.cellManager.StartSpawningInstallation(
            installationSpawnSets[Random.Range(0, installationSpawnSets.Length)], this, increment);
    }

    public void DefenderDestroyed(shipManager sm)
    {
        defenders--;
    }

    /// <summary>
    /// Spawns only when cargo ships are enabled, location.y is at most 25, and a 10% roll succeeds.
    /// </summary>
    public void SpawnOpenWaterEncounter()
    {
        if (!GMData.GMDataScript.spawnCargoShips) return;
        if (location.y > 25)
        {
            return;
        }

        if (Random.Range(0f, 1f) < openWaterEncounterChance)
        {
            int bounty;
            SaveData3 ssFile =
                ShipSpawn.RollOnSpawnSet(CellManager.cellManager.cargoShipSpawns.shipSpawns, out bounty);
            if (ssFile != null)
            {
                int team =
                    1; //pirate vessels should normally be given a team that nobody else has access to
                if (bounty == 0)
                {
                    team = 2;
                }

                // Counts back from the last team: with 8 teams a bounty ship gets team 7 and a
                // zero-bounty ship team 6.
                int defaultTeam = GMData.GMDataScript.teamData.Length -
                                  team;
                bool targeted = false;
                foreach (var gtd in GMData.GMDataScript.teamData)
                {
                    // If the controlling clan owns a team with players, the ship joins that team
                    // and gets no bounty.
                    if (gtd.playersOnTeam > 0 && gtd.clanID != 0 && mainInfluencer != null &&
                        mainInfluencer.factionID == gtd.clanID)
                    {
                        defaultTeam = gtd.teamNumber;
                        targeted = true;
                        break;
                    }
                }

                // Relative to the current cell origin at height 30: location (5,4) with
                // currentCell (3,3) gives (2048, 30, 1024).
                Vector3 spawnPos =
                    new Vector3((location.x - CellManager.cellManager.currentCell.x) * 1024,
                        30, (location.y - CellManager.cellManager.currentCell.y) * 1024);
                {
                    var newShip = AirshipGenerator.AsyncFileToShip(ssFile, spawnPos, Quaternion.identity,
                        commands.cmds, 7, defaultTeam, true); //open water foes always have AI
                    if (bounty > 0 && !targeted)
                    {
                        newShip.GetComponent<shipManager>().GiveBounty(bounty);
                    }
                }
            }
        }
    }

    //do NOT spawn when the cell loads, only when the cell is entered by a player
    //spawn when a ship enters the cell -- when the first ship enters (if no ship is there)
    /// <summary>
    /// Spawns a treasure chest within the cell depending on odds.
    /// </summary>
    public void SpawnTreasure()
    {
        if (activeTreasure)
        {
            return;
        }

        if (Random.value > 1.1f)
        {
            return;
        } //threshold is above 1, so treasure always spawns

        if (treasureCaches.Count == 0)
        {
            return;
        }

        activeTreasure = true;
        int treasureLocation = Random.Range(0, treasureCaches.Count);
        //get storage medium
        CargoDump cd = treasureCaches[treasureLocation];
        treasureDump = cd;
        int collectionId = CargoDump.rollingIdentifier;
        CargoDump.rollingIdentifier++;

        // Stacks are copied so the static template arrays are never shared with or altered by the
        // spawned collection.
        CargoDump.CargoGroup.CargoStack[] template = possibleCargoStacks[Random.Range(0, possibleCargoStacks.Length)];
        CargoDump.CargoGroup.CargoStack[] stacks = new CargoDump.CargoGroup.CargoStack[template.Length];
        for (int i = 0; i < template.Length; i++)
        {
            stacks[i] = new CargoDump.CargoGroup.CargoStack() { cargo = template[i].cargo, amount = template[i].amount };
        }

        CargoDump.CargoGroupFancy contents = new CargoDump.CargoGroupFancy(stacks, collectionId);

        //add action to notify this as having been completed 
        contents.onCargoModified += TreasureClaimed;
        cd.AddCollection(collectionId, contents, false);
        // Players arriving later on the server are sent the treasure contents through
        // onPlayerEnterCellServer.
        onPlayerEnterCellServer += SyncTreasure;
    }

    /// <summary>
    /// Four loot templates, each holding two stacks of amount 4; one is chosen at random per
    /// treasure.
    /// </summary>
    private static readonly CargoDump.CargoGroup.CargoStack[][] possibleCargoStacks = new CargoDump.CargoGroup.CargoStack[][]
    {
        new CargoDump.CargoGroup.CargoStack[] { new CargoDump.CargoGroup.CargoStack() { cargo = 17, amount = 4 }, new CargoDump.CargoGroup.CargoStack() { cargo = 49, amount = 4 } },
        new CargoDump.CargoGroup.CargoStack[] { new CargoDump.CargoGroup.CargoStack() { cargo = 11, amount = 4 }, new CargoDump.CargoGroup.CargoStack() { cargo = 49, amount = 4 } },
        new CargoDump.CargoGroup.CargoStack[] { new CargoDump.CargoGroup.CargoStack() { cargo = 15, amount = 4 }, new CargoDump.CargoGroup.CargoStack() { cargo = 50, amount = 4 } },
        new CargoDump.CargoGroup.CargoStack[] { new CargoDump.CargoGroup.CargoStack() { cargo = 41, amount = 4 }, new CargoDump.CargoGroup.CargoStack() { cargo = 50, amount = 4 } }
    };

    private void SyncTreasure(playercontrol pc)
    {
        treasureDump.SendContents(pc);
    }

    /// <summary>
    /// Runs on every change to the treasure collection but only resets state once it is empty,
    /// which lets SpawnTreasure place a new treasure.
    /// </summary>
    void TreasureClaimed(CargoDump.CargoGroup cg)
    {
        if (cg.IsEmpty())
        {
            activeTreasure = false;
            treasureDump = null;
            onPlayerEnterCellServer -= SyncTreasure;
        }
    }

    public void SpawnCellResources()
    {
        onSpawnCell?.Invoke();

        SpawnTreasure();

        // Trees are rolled only when a layer cake exists; the same seed is sent to clients, with
        // coordinates cast to ushort, so they roll identical trees.
        if (lc)
        {
            // The int overload of Random.Range excludes the maximum, so the seed ranges from
            // Int32.MinValue to Int32.MaxValue - 1.
            seed = Random.Range(Int32.MinValue, Int32.MaxValue);
        RollResources(seed);
            commands.cmds.RpcRollCellResources((ushort) location.x, (ushort) location.y, seed);
        }
    }

    public void SetCellAsEmpty()
    {
        emptyCell = true;
    }

    /// <summary>
    /// Returns null when the roll yields no ship, for example when every spawn odd in the table is
    /// zero. When giveBounty is false the rolled bounty is replaced by 0 before GiveBounty.
    /// </summary>
    public shipManager SpawnHuntShip(int difficulty, int team, bool giveBounty = true, bool ai = true)
    {
        int bounty;
        SaveData3 ssFile =
            ShipSpawn.RollOnSpawnSet(CellManager.cellManager.airshipSpawnsByDifficulty[difficulty].shipSpawns,
                out bounty);

        if (!giveBounty)
        {
            bounty = 0;
        }

        if (ssFile != null)
        {
            GetNearbySpawnPoint(out var spawnPos, out var spawnDir);
            // The ship is rotated to look along the negated spawn offset; for the cardinal case
            // that offset points outward from the cell centre.
            var newHunterShip = AirshipGenerator.AsyncFileToShip(ssFile, spawnPos, Quaternion.LookRotation(-spawnDir),
                commands.cmds, 7, team, ai).GetComponent<shipManager>();
            newHunterShip.GiveBounty(bounty);
            return newHunterShip;
        }

        Debug.Log("null ship");
        return null;
    }

    /// <summary>
    /// Cycles through the four cardinal directions 900 units from the cell centre at height 30,
    /// then adds up to 200 units of random jitter. If the target cell is non-empty and holds more
    /// ships than depth / 4, it recurses with the next direction: depths 0 to 3 accept only a
    /// ship-free cell, 4 to 7 accept one ship, and so on. A safe spawn point in the chosen cell
    /// replaces the position; otherwise the height moves to 50 below the ceiling.
    /// </summary>
    private void GetNearbySpawnPoint(out Vector3 spawnPoint, out Vector3 spawnOffset, int depth = 0)
    {
        huntSpawnLocation =
            (huntSpawnLocation + 1) % 4;
        spawnOffset = cardinalDirections[huntSpawnLocation] * 900f;
        spawnPoint = new Vector3((location.x - CellManager.cellManager.currentCell.x) * 1024,
            30, (location.y - CellManager.cellManager.currentCell.y) * 1024) + spawnOffset;
        Vector2Int spawnPointCell = CellManager.cellManager.GetCellOfPosition(spawnPoint);
        CellData checkedCell = CellManager.cellManager.GetCellDataSafe(spawnPointCell);
        Vector2 rndOffset = Random.insideUnitCircle * 200f;
        spawnPoint.x += rndOffset.x;
        spawnPoint.z += rndOffset.y;
        if (checkedCell && !checkedCell.emptyCell)
        {
            if (checkedCell.shipsInCellCount > depth / 4) //crude way of shifting where ships spawn
            {
                GetNearbySpawnPoint(out spawnPoint, out spawnOffset, depth + 1);
                return;
            }
            if (checkedCell.genericSafeSpawnPoint)
            {
                spawnPoint = checkedCell.genericSafeSpawnPoint.position;
                spawnOffset = transform.position - spawnPoint;
                // Flattening the offset keeps the later LookRotation level.
                spawnOffset.y = 0;
            }
            else
            {
                spawnPoint.y = GMData.GMDataScript.ceilingStart - 50f;
            }
        }
    }

    /// <summary>
    /// Like SpawnHuntShip but rolls on the rescue table, returns the GameObject, and sends AI ships
    /// toward this cell.
    /// </summary>
    public GameObject SpawnRescueShip(int difficulty, int team, bool giveBounty = true, bool ai = true)
    {
        SaveData3 ssFile =
            ShipSpawn.RollOnSpawnSet(CellManager.cellManager.airshipSpawnsByRescueDifficulty[difficulty].shipSpawns,
                out int bounty);
        if (!giveBounty)
        {
            bounty = 0;
        }

        if (ssFile != null)
        {
            GetNearbySpawnPoint(out var spawnPos, out var spawnDir);
            var newHunterShip = AirshipGenerator.AsyncFileToShip(ssFile, spawnPos, Quaternion.LookRotation(-spawnDir),
                commands.cmds, 7, team, ai);

            newHunterShip.GetComponent<shipManager>().GiveBounty(bounty);
            if (ai)
            {
                newHunterShip.GetComponent<shipManager>().RpcCallToCell(location.x, location.y);
            }

            return newHunterShip;
        }

        Debug.Log("null ship");
        return null;
    }

    /// <summary>
    /// Gives up when island AI is disabled, defenders are alive, a 50% roll fails, or the player is
    /// within 1.5 cells; that covers the same cell and all eight neighbours, since a diagonal step
    /// is about 1.41, while a player two cells away passes.
    /// </summary>
    public bool SpawnAirshipEncounter(playercontrol spawnedByPlayer)
    {
        if (!GMData.GMDataScript.spawnEnemyAIOnIslands)
        {
            return false;
        }

        if (defenders > 0)
        {
            return false;
        }

        if (Random.value < 0.5f)
        {
            return false;
        }

        if ((spawnedByPlayer.currentCell - location).magnitude < 1.5f)
        {
            return false;
        }

        int oddsSum = 0;
        foreach (var spawnSet in spawnSets)
        {
            oddsSum += spawnSet.odds;
        }

        // Weighted pick: odds 3 and 1 give a sum of 4, rolls 0 to 2 choose the first set and roll
        // 3 the second. If all odds are zero the roll is 0, nothing matches, and false is
        // returned.
        int oddsRoll = Random.Range(0, oddsSum);
        oddsSum = 0;
        for (int i = 0; i < spawnSets.Length; i++)
        {
            oddsSum += spawnSets[i].odds;
            if (oddsRoll < oddsSum)
            {
                return SpawnAirshipFromSet(i);
            }
        }

        return false;
    }

    /// <summary>
    /// Uses the same cumulative-odds pick on the set's ships, places the ship at a random spawn
    /// point offset by the cell's position, and aborts if any airship is within 100 units.
    /// </summary>
    private bool SpawnAirshipFromSet(int spawnSet)
    {
        int oddsSum = 0;
        foreach (var shipSpawn in spawnSets[spawnSet].shipSpawns.spawns)
        {
            oddsSum += shipSpawn.spawnOdds;
        }

        int oddsRoll = Random.Range(0, oddsSum);
        oddsSum = 0;
        foreach (var shipSpawn in spawnSets[spawnSet].shipSpawns.spawns)
        {
            oddsSum += shipSpawn.spawnOdds;
            if (oddsRoll < oddsSum)
            {
                Vector3 spawnPoint = spawnSets[spawnSet].spawnPoints[
                        Random.Range(0, spawnSets[spawnSet].spawnPoints.Length)]
                    .position + transform.position;
                foreach (var ship in GMData.GMDataScript.allAirships)
                {
                    Vector3 airshipDistance = spawnPoint - ship.positionSync.netPosition;
                    if (airshipDistance.magnitude < 100)
                    {
                        return false;
                    }
                }

                Quaternion spawnRot = spawnSets[spawnSet].spawnPoints[
                        Random.Range(0, spawnSets[spawnSet].spawnPoints.Length)]
                    .rotation;
                // Defaults to the last team index unless the controlling clan is on a playing
                // team, in which case the ship joins it and its bounty becomes 0.
                int enemyID = GMData.GMDataScript.teamData.Length - 1;
                bool targeted = false;
                foreach (var gtd in GMData.GMDataScript.teamData)
                {
                    if (gtd.playersOnTeam > 0 && gtd.clanID != 0 && mainInfluencer != null &&
                        mainInfluencer.factionID == gtd.clanID)
                    {
                            enemyID = gtd.teamNumber;
                        targeted = true;
                        break;
                    }
                }

                var newShip = AirshipGenerator.AsyncFileToShip(shipSpawn.GetShip(), spawnPoint, spawnRot,
                    commands.cmds, 7, enemyID, true);
                    shipManager sm = newShip.GetComponent<shipManager>();
                    int bounty = targeted ? 0 : shipSpawn.bounty;
                        //player factions must season for 0 bounty, otherwise players 'sabatoge' their own influence
                if (synthesizer && synthesizer.active)
                {
                    sm.ServerBuffShip(1f, 0, 2f);
                }
                else if (!targeted & GMData.GMDataScript.GetTimeOfDay() < 0.2f & Random.Range(0f, 1f) > 0.95f)
                {
                    sm.ServerBuffShip(1f, 1, 1f);
                    bounty += 10;
                }
                else
                {
                    sm.ServerBuffShip(0.5f, 0, 1f);
                }

                sm.GiveBounty(bounty);

                //officially assign them to act as defense.
                    if (sm.IsDone())
                    {
                AutoPilot.AIDefendCell(sm, location);
                    }
                    else
                    {
                    sm.SubscribeFinalize(() =>
                        {
                            AutoPilot.AIDefendCell(sm, location);
                        });
                    }

                    commands.cmds.RpcSyncCellDefense(sm.gameObject, location.x, location.y);
                    defenders++;
                    sm.shipDestroyedCallback += DefenderDestroyed;
                    return true;
            }
        }

        return false; //No SpawnSet
    }

    /// <summary>
    /// Picks a random siege entry and spawns its fortress at the fortress transform, returning null
    /// if any airship is within 300 units. Team -1 is mapped to 0. The captain becomes pilot, the
    /// fortress is recorded as the active siege, and it copies the team flagship's palette when
    /// that flagship exists.
    /// </summary>
    public shipManager SpawnSiegeFort(int forTeam, playercontrol captain)
    {
        int forDifficulty = Random.Range(0, expeditionSieges.Length);
        ExpeditionSiege thisSiege = expeditionSieges[forDifficulty];

        if (forTeam == -1)
            forTeam = 0;

        Vector3 spawnPoint = thisSiege.fortressSpawn.position;

            foreach (var sm in GMData.GMDataScript.allAirships)
            {
                if ((spawnPoint - sm.transform.position).sqrMagnitude < minimumSafeSpawnDistance)
                {
                    return null;
                }
        }

        Quaternion spawnRot = thisSiege.fortressSpawn.rotation;
        var newShip = AirshipGenerator.AsyncFileToShip(thisSiege.fortress.GetShip(), spawnPoint, spawnRot, commands.cmds, 7, forTeam, false);
        var shipController = newShip.GetComponent<shipManager>();
        captain.cmds.SetShipPilot(newShip, true);
        GMData.GMDataScript.activeSiege = newShip;
        if (GMData.GMDataScript.teamData[forTeam].GetFlagShip())
        {
            shipController.ApplyPaletteSwap(GMData.GMDataScript.teamData[forTeam].GetFlagShip().colorSwapsApplied);
            shipController.RpcSyncColorPalette(shipController.colorSwapsApplied);
        }

        return shipController;
    }

    /// <summary>
    /// Deterministic per seed: System.Random is seeded locally, so peers with the same seed and the
    /// same tree order draw identical numbers. Trees with spawnChance of zero or less draw nothing;
    /// for the others a draw of 0.25 against a chance of 0.3 resets the tree, while 0.4 hides it.
    /// </summary>
    public void RollResources(int s)
    {
        seed = s;
        System.Random r = new System.Random(seed);

        foreach (pseudoTree pt in lc.AllTrees)
        {
            if (pt.spawnChance > 0)
            {
                if ((float)r.NextDouble() < pt.spawnChance)
                {
                    pt.Reset(r);
                }
                else
                {
                    pt.HideTree();
                }
            }
        }
    }

    //despawn only when all players leave the cell
    public void ResetResources()
    {
        // A no-op for cells without a layer cake.
        if (lc)
        {
            foreach (pseudoTree pt in lc.AllTrees)
            {
                pt.ResetForDespawn();
            }
        }
    }

    private void TryToDestroyAI()
    {
        // Iterates a copy taken before the loop so changes to shipsInCell during destruction don't
        // break the enumeration; player ships and destroyed references are left alone.
        List<shipManager> shipCopy = new List<shipManager>(shipsInCell);
        foreach (var ship in shipCopy)
        {
            if (!ship)
            {
                continue;
            }
            if (ship.isAI)
            {
            damageManager.DestroyShip(ship, true);
        }
    }
    }

    public void DespawnCell()
    {
        onDespawnCell?.Invoke();
        ResetResources();
        // Destroying AI ships and parcels happens only where the network server is active; the
        // callback and tree reset run on any peer.
        if (NetworkServer.active)
        {
            TryToDestroyAI();
            DestroyCellParcels();
        }
    }

    public void ShipEnter(shipManager sm)
    {
        // A ship already in the set triggers no feature calls and no event.
        if (shipsInCell.Add(sm))
        {
        shipsInCellCount++;
            foreach (var cellFeature in cellFeatures)
            {
                if (cellFeature)
                {
                    cellFeature.ShipEnteredCell(sm);
                }
            }

            shipEnteredCellEvent?.Invoke(this, sm);
        }
    }

    /// <summary>
    /// Always spawns an AI ship and calls it to this cell; the rolled bounty is applied only when
    /// giveBounty is true, which is not the default.
    /// </summary>
    public GameObject SpawnAttackerShip(int difficulty, int t, bool giveBounty = false)
    {
        SaveData3 ssFile =
            ShipSpawn.RollOnSpawnSet(CellManager.cellManager.airshipSpawnsByDifficulty[difficulty].shipSpawns,
                out int bounty);

        if (ssFile != null)
        {
            GetNearbySpawnPoint(out var spawnPos, out var spawnDir);
            var newHunterShip = AirshipGenerator.AsyncFileToShip(ssFile, spawnPos, Quaternion.LookRotation(-spawnDir),
                commands.cmds, 7, t, true);
            var newShip = newHunterShip.GetComponent<shipManager>();
            newShip.RpcCallToCell(location.x, location.y);
            if (giveBounty)
            {
                newShip.GiveBounty(bounty);
            }

            return newHunterShip;
        }

        Debug.Log("null ship");
        return null;
    }

    public void ShipExit(shipManager sm)
    {
        // Unlike ShipEnter, no cell event is raised on exit.
        if (shipsInCell.Remove(sm))
        {
        shipsInCellCount--;
            foreach (var cellFeature in cellFeatures)
            {
                if (cellFeature)
                {
                    cellFeature.ShipExitedCell(sm);
                }
            }
        }
    }

    /// <summary>
    /// Without a local player q is forced to 10, which selects no quality. Below 2 is best, below 3
    /// medium, below 4 low; for example q = 2.5 gives medium.
    /// </summary>
    public void ConfigureForQuality(float q)
    {
        if (!playercontrol.localPC)
        {
            q = 10f;
        }

        if (q < 2f)
        {
            SetBestQuality();
        }
        else if (q < 3f)
        {
            SetMediumQuality();
        }
        else if (q < 4f)
        {
            SetLowQuality();
        }
        else
        {
            SetNoQuality();
        }
    }

    /// <summary>
    /// Sends at most one sync request while cellSynced remains true, and only when a local player
    /// exists.
    /// </summary>
    private void SyncCell()
    {
        if (!cellSynced && playercontrol.localPC)
        {
            cellSynced = true;
            playercontrol.localPC.cmds.CmdRequestCellSync(location.x, location.y);
        }
    }

    /// <summary>
    /// Level 3: requests a sync, activates and enables the layer cake, and shows trees.
    /// </summary>
    public void SetBestQuality()
    {
        currentQualityLevel = 3;
        SyncCell();
        if (!lc.gameObject.activeSelf)
        {
            lc.gameObject.SetActive(true);
        }

        lc.enabled = true;
        if (lc.treeContainer && !lc.treeContainer.gameObject.activeSelf)
        {
            lc.treeContainer.gameObject.SetActive(true);
        }

        if (lc.hqCloudContainer && !lc.hqCloudContainer.activeSelf)
        {
            lc.hqCloudContainer.gameObject.SetActive(false);
        }

        if (lc.lqCloudContainer && lc.lqCloudContainer.activeSelf)
        {
            lc.lqCloudContainer.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Level 2: keeps the layer cake active but disabled and trees visible.
    /// </summary>
    public void SetMediumQuality()
    {
        currentQualityLevel = 2;
        SyncCell();
        if (!lc.gameObject.activeSelf)
        {
            lc.gameObject.SetActive(true);
        }

        lc.enabled = false;
        if (lc.treeContainer && !lc.treeContainer.gameObject.activeSelf)
        {
            lc.treeContainer.gameObject.SetActive(true);
        }

        if (lc.hqCloudContainer && lc.hqCloudContainer.activeSelf)
        {
            lc.hqCloudContainer.gameObject.SetActive(false);
        }

        if (lc.lqCloudContainer && !lc.lqCloudContainer.activeSelf)
        {
            lc.lqCloudContainer.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Level 1 hides trees and, unlike best and medium, sends no cell sync request.
    /// </summary>
    public void SetLowQuality()
    {
        currentQualityLevel = 1;
        if (!lc.gameObject.activeSelf)
        {
            lc.gameObject.SetActive(true);
        }

        lc.enabled = false;
        if (lc.treeContainer && lc.treeContainer.gameObject.activeSelf)
        {
            lc.treeContainer.gameObject.SetActive(false);
        }

        if (lc.hqCloudContainer && lc.hqCloudContainer.activeSelf)
        {
            lc.hqCloudContainer.gameObject.SetActive(false);
        }

        if (lc.lqCloudContainer && !lc.lqCloudContainer.activeSelf)
        {
            lc.lqCloudContainer.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Deactivating the whole object triggers OnDisable, which unloads extra props; re-enabling it
    /// later starts a reload through OnEnable.
    /// </summary>
    public void SetNoQuality()
    {
        currentQualityLevel = 0;
        if (gameObject.activeSelf)
        {
            gameObject.SetActive(false);
        }

        if (lc)
        {
            lc.enabled = false;
        }
    }

    private void ConfigureCloudQuality()
    {
        // Level 0 falls through both cases and leaves the clouds untouched.
        switch (currentQualityLevel)
        {
            case 3:
            {
                if (lc.hqCloudContainer && !lc.hqCloudContainer.activeSelf)
                {
                    lc.hqCloudContainer.gameObject.SetActive(false);
                }

                if (lc.lqCloudContainer && lc.lqCloudContainer.activeSelf)
                {
                    lc.lqCloudContainer.gameObject.SetActive(false);
                }

                break;
            }
            case 2:
            case 1:
            {
                if (lc.hqCloudContainer && lc.hqCloudContainer.activeSelf)
                {
                    lc.hqCloudContainer.gameObject.SetActive(false);
                }

                if (lc.lqCloudContainer && !lc.lqCloudContainer.activeSelf)
                {
                    lc.lqCloudContainer.gameObject.SetActive(false);
                }

                break;
            }
        }
    }

    private void OnEnable()
    {
        StartLoadingExtraProps();
    }

    private void OnDisable()
    {
        UnloadExtraProps();
    }

    private void OnDestroy()
    {
        // Detaches the completion handler from a load still in flight so it doesn't run after this
        // object is gone.
        if (rr != null && !rr.isDone)
        {
            rr.completed -= ExtraPropsDoneLoading;
        }
    }

    /// <summary>
    /// Skips cells without extra props, loads already running or finished, and play mode without an
    /// active network client; in the editor outside play mode it loads regardless.
    /// </summary>
    private void StartLoadingExtraProps()
    {
        if (!hasExtraProps)
        {
            return;
        }

        if (extraPropsLoading)
        {
            return;
        }

        if (extraPropsLoaded)
        {
            return;
        }

        if (!NetworkClient.active && Application.isPlaying)
        {
            return;
        }

        extraPropsLoading = true;
        rr = Resources.LoadAsync(extraPropsAddress);
        rr.completed += ExtraPropsDoneLoading;
    }

    /// <summary>
    /// The pending load request, or null when none is running.
    /// </summary>
    private ResourceRequest rr;

    private void ExtraPropsDoneLoading(AsyncOperation handler)
    {
        // A cleared loading flag or an inactive object discards the result, resetting state
        // without instantiating.
        if (!extraPropsLoading || !gameObject.activeSelf)
        {
            rr = null;
            extraPropsLoading = false;
            return;
        }

        rr = null;
        extraPropsLoading = false;
        extraPropsLoaded = true;
        loadedAsset = ((ResourceRequest) handler).asset;
        GameObject prefab = (GameObject) loadedAsset;

        extraProps = Instantiate(prefab, transform);
        // DontSave keeps the instantiated props from being written into the scene when this runs
        // in the editor.
        extraProps.hideFlags = HideFlags.DontSave;

        ExtraPropsLinker epl = extraProps.GetComponent<ExtraPropsLinker>();

        if (epl.hqCloudContainer)
        {
            epl.hqCloudContainer.SetActive(false);
        }

        if (epl.lqCloudContainer)
        {
            epl.lqCloudContainer.SetActive(false);
        }

        // The loaded prefab must carry an ExtraPropsLinker; its terrain is exposed here, and its
        // cloud containers are turned off before the current quality level is applied.
        terrain = epl.terrain;

        ConfigureCloudQuality();
    }

    /// <summary>
    /// Runs only when props were loaded; Destroy is used in play mode and DestroyImmediate in the
    /// editor, where Destroy is not permitted.
    /// </summary>
    private void UnloadExtraProps()
    {
        if (!hasExtraProps)
        {
            return;
        }

        if (!extraPropsLoaded)
        {
            return;
        }

        if (extraPropsLoading)
        {
            extraPropsLoading = false;
            return;
        }

        extraPropsLoaded = false;

        if (extraProps)
        {
            if (Application.isPlaying)
            {
                Destroy(extraProps);
            }
            else
            {
                DestroyImmediate(extraProps);
            }
        }

        extraProps = null;
        loadedAsset = null;
        lc.hqCloudContainer = null;
        lc.lqCloudContainer = null;
    }

    /// <summary>
    /// The stored savedToIndex equals the provider's list position, so
    /// GetContractProvider(savedToIndex) returns the same object; an index outside the list makes
    /// the List indexer throw.
    /// </summary>
    public void RegisterContractProvider(ContractProvider cp)
    {
        providersInCell.Add(cp);
        cp.savedToIndex = providersInCellCt;
        providersInCellCt++;
    }

    public ContractProvider GetContractProvider(int i)
    {
        return providersInCell[i];
    }

    /// <summary>
    /// Same index scheme as contract providers, kept in dumpsInCellCt.
    /// </summary>
    public void RegisterCargoDump(CargoDump cd)
    {
        dumpsInCell.Add(cd);
        cd.savedToIndex = dumpsInCellCt;
        dumpsInCellCt++;
    }

    public CargoDump GetCargoDump(int i)
    {
        return dumpsInCell[i];
    }

    /// <summary>
    /// Same index scheme, kept in deployPointCt.
    /// </summary>
    public void RegisterDeployPoint(DeployPointRandomizer dp)
    {
        deployPointsInCell.Add(dp);
        dp.savedToIndex = deployPointCt;
        deployPointCt++;
    }

    public DeployPointRandomizer GetDeployPoint(int i)
    {
        return deployPointsInCell[i];
    }

    /// <summary>
    /// Server-only; ApplyInfluence calls it when the controlling clan drops below controlInfluence.
    /// </summary>
    private void RankDownOutposts()
    {
        if (!NetworkServer.active)
        {
            return;
        }

        foreach (var outpost in deployPointsInCell)
        {
            outpost.RankDown();
        }
    }

    /// <summary>
    /// Applies full influence to this cell (divisor 1) and half to each of the eight neighbours
    /// (divisor 2). Each cell whose control changes queues itself and its eight neighbours for a
    /// map refresh; the HashSet removes duplicates, and coordinates without cell data are skipped.
    /// </summary>
    public void InfluenceBomb(InfluenceStack[] stacksApplied)
    {
        HashSet<Vector2Int> adjustedAlready = new HashSet<Vector2Int>();
        CellData otherCellData;
        if (ApplyInfluence(stacksApplied, 1))
        {
            adjustedAlready.Add(location);
            foreach (var dir in neighborDirections)
            {
                adjustedAlready.Add(dir + location);
            }
        }

        foreach (var dir in neighborDirections)
        {
            otherCellData = CellManager.cellManager.GetCellData(location + dir);
            if (otherCellData)
            {
                if (otherCellData.ApplyInfluence(stacksApplied, 2))
                {
                    adjustedAlready.Add(otherCellData.location);
                    foreach (var dir2 in neighborDirections)
                    {
                        adjustedAlready.Add(dir2 + otherCellData.location);
                    }
                }
            }
        }

        foreach (var cellCoord in adjustedAlready)
        {
            otherCellData = CellManager.cellManager.GetCellData(cellCoord);
            if (otherCellData)
            {
                if (otherCellData.influenceMapDisplay)
                {
                    otherCellData.influenceMapDisplay.UpdateDisplay();
                }
            }
        }
    }

    /// <summary>
    /// All eight offsets around a cell, orthogonal and diagonal.
    /// </summary>
    private static readonly Vector2Int[] neighborDirections = new Vector2Int[]
    {
        new Vector2Int(1, 0), new Vector2Int(-1, 1),
        new Vector2Int(1, -1), new Vector2Int(-1, 0),
        new Vector2Int(0, 1), new Vector2Int(-1, -1),
        new Vector2Int(1, 1), new Vector2Int(0, -1)
    };

    /// <summary>
    /// Influence needed to become mainInfluencer; maxInfluence caps every slot at 1000.
    /// </summary>
    public static readonly int controlInfluence = 600;
    private static readonly int maxInfluence = 1000;

    /// <summary>
    /// Returns true when the controlling clan changed or was lost. The input is copied first
    /// because condensing adds into the stored stack objects, which would otherwise alter the
    /// caller's array.
    /// </summary>
    private bool ApplyInfluence(InfluenceStack[] originalStacks, int divisor)
    {
        bool controlChanged = false;
        ClanInfluence ownerFound;
        InfluenceStack[]
            stacksApplied = new InfluenceStack[originalStacks.Length];
        for (int i = 0; i < originalStacks.Length; i++)
        {
            stacksApplied[i] = new InfluenceStack(originalStacks[i].clanID, originalStacks[i].inf);
        }

        //condense stackHolder into one variable
        Dictionary<ulong, InfluenceStack> condensedStacks = new Dictionary<ulong, InfluenceStack>();
        // Stacks with clanID 0 never enter the dictionary; their total is subtracted from every
        // clan's stack.
        int kingsInfluence = 0;
        foreach (var stack in stacksApplied)
        {
            if (condensedStacks.TryGetValue(stack.clanID, out InfluenceStack retrievedStack))
            {
                retrievedStack.inf += stack.inf;
            }
            else if (stack.clanID == 0)
            {
                //All kings get influence reduced by royal influence, simulates a king receiveing 4 less influence by default.
                kingsInfluence += stack.inf;
            }
            else
            {
                condensedStacks.Add(stack.clanID, stack);
            }
        }

        //snag the standard influence of all parties we want to destroy influence of
        Dictionary<ulong, int> antiStacksAvailable = new Dictionary<ulong, int>();
        // Net applied influence of each applying clan, recorded before the cross-subtraction
        // below.
        foreach (var cIS in condensedStacks)
        {
            cIS.Value.inf -= kingsInfluence;
            antiStacksAvailable.Add(cIS.Key, cIS.Value.inf);
        }

        //for each clan not applying influence but is therein, deposit the applied influence of all others as 'antistack'
        //this is the only place that clans are added outside of the addition function, write fail-safes accordingly
        foreach (var influencer in influencers)
        {
            if (influencer != null && !condensedStacks.TryGetValue(influencer.factionID, out var _))
            {
                condensedStacks.Add(influencer.factionID, new InfluenceStack(influencer.factionID, 0));
            }
        }

        // Each clan loses every other clan's applied total. Example: A applies 150, B 30 and clan
        // 0 20, so A = 130, B = 10; then A = 120, B = -120, and a passive holder C = -140.
        foreach (var cIS in condensedStacks.Values)
        {
            foreach (var antiStack in antiStacksAvailable)
            {
                //don't apply to self (or king/player)
                if (cIS.clanID != antiStack.Key && antiStack.Key != 0)
                {
                    cIS.inf -= antiStack.Value;
                }
            }
        }

        //deposit this appropriately by crossreferencing for all those already part of influencers
        for (int i = 0; i < influencers.Length; i++)
        {
            ClanInfluence influencer = influencers[i];
            // Existing slots add their net result divided by divisor; continuing the example with
            // divisor 1, A at 500 becomes 620 and C at 200 becomes 60.
            if (influencer != null && condensedStacks.TryGetValue(influencer.factionID, out InfluenceStack foundStack))
            {
                influencer.influence += foundStack.inf / divisor;
            }
        }

        //fail-safe to remove influence if it's not on the condensedStacks (and clamp)
        for (int i = 0; i < influencers.Length; i++)
        {
            ClanInfluence influencer = influencers[i];
            if (influencer != null)
            {
                // After clamping to 0..1000, reaching 600 makes the slot the controller (A in the
                // example); a slot at 0 is freed, and a controller below 600 fires a null event,
                // ranks down outposts and is cleared.
                influencer.influence = Mathf.Clamp(influencer.influence, 0, maxInfluence);
                
                if (influencer.influence >= controlInfluence)
                {
                    if (mainInfluencer != influencer)
                    {
                        influencerChangedEvent?.Invoke(GMData.GMDataScript.GetClanData(influencer.factionID));
                        controlChanged = true;
                    }

                    mainInfluencer = influencer;
                }

                if (influencer.influence <= 0)
                {
                    influencers[i] = null;
                }

                if (influencer == mainInfluencer && influencer.influence < controlInfluence)
                {
                    if (mainInfluencer != null)
                    {
                        influencerChangedEvent?.Invoke(null);
                        controlChanged = true;
                    }

                    RankDownOutposts();

                    mainInfluencer = null;
                }

                // Clans that already hold a slot are removed so the fill step below only considers
                // newcomers.
                condensedStacks.Remove(influencer.factionID);
            }
        }

        //get the remaining clans and fill empty slots
        //what if it's a tie? Goes to whichever is topmost. End of story.
        for (int i = 0; i < influencers.Length; i++)
        {
            ClanInfluence influencer = influencers[i];
            if (influencer == null)
            {
                if (condensedStacks.Count < 1)
                {
                    //no more clans to contend with
                    break;
                }

                int mostInfluence = 0;
                InfluenceStack strongestStack = null;
                foreach (var mainforceStack in condensedStacks)
                {
                    // Only positive totals qualify, so B at -120 in the example gets no slot; on a
                    // tie the first clan met in dictionary order wins.
                    if (mainforceStack.Value.inf > mostInfluence && mainforceStack.Value.clanID != 0)
                    {
                        mostInfluence = mainforceStack.Value.inf;
                        strongestStack = mainforceStack.Value;
                    }
                }

                if (strongestStack == null) //no more ruling clans
                {
                    break;
                }

                // A newcomer starts with its total divided by divisor, clamped to 0..1000, and can
                // take control immediately if that reaches 600.
                influencers[i] = new ClanInfluence()
                {
                    factionID = strongestStack.clanID,
                    influence = Mathf.Clamp(strongestStack.inf / divisor, 0, maxInfluence)
                };
                influencer = influencers[i];
                if (influencer.influence >= controlInfluence)
                {
                    if (mainInfluencer != influencer)
                    {
                        influencerChangedEvent?.Invoke(GMData.GMDataScript.GetClanData(influencer.factionID));
                        controlChanged = true;
                    }

                    mainInfluencer = influencer;
                }

                condensedStacks.Remove(influencer.factionID);
            }
        }

        return controlChanged;
    }

    /// <summary>
    /// Returns the internal array itself, so edits by the caller change this cell's slots.
    /// </summary>
    public ClanInfluence[] GetInfluences()
    {
        return influencers;
    }

    /// <summary>
    /// Reads three consecutive entries beginning at startAt, so startAt 3 reads indices 3 to 5.
    /// Null entries and clanID 0 leave the existing slot as it was; any synced entry at or above
    /// 600 becomes the controller and fires the change event.
    /// </summary>
    public void SyncInfluencers(ClanInfluence[] newInfluencers, int startAt)
    {
        for (int i = 0; i < influencers.Length; i++)
        {
            ClanInfluence influencer = newInfluencers[i + startAt];
            if (influencer != null)
            {
                if (influencer.factionID != 0)
                {
                    influencers[i] = influencer;
                    if (influencer.influence >= controlInfluence)
                    {
                        mainInfluencer = influencer;
                        influencerChangedEvent?.Invoke(GMData.GMDataScript.GetClanData(influencer.factionID));
                    }
                }
            }
        }
    }

    [Serializable]
    public class ClanInfluence
    {
        public ulong factionID;
        public int influence;
    }

    [Serializable]
    public class ShipSpawn
    {
        public TextAsset airship;
        public int spawnOdds;
        public bool starterShipSafe;
        public int bounty = 10;

        /// <summary>
        /// Parses the TextAsset bytes again on every call.
        /// </summary>
        public SaveData3 GetShip()
        {
            return AirshipGenerator.TextToSave(airship.bytes);
        }

        /// <summary>
        /// A static function that rolls for one spawn on a collection of ship spawns
        /// </summary>
        /// <param name="spawnSet">The spawn to roll from.</param>
        /// <param name="bounty">Bounty is stored here.</param>
        /// <returns></returns>
        public static SaveData3 RollOnSpawnSet(ShipSpawn[] spawnSet, out int bounty)
        {
            int spawnChances = 0;
            foreach (var shipSpawn in spawnSet)
            {
                spawnChances += shipSpawn.spawnOdds;
            }

            // Cumulative pick: odds 5, 0, 5 sum to 10, rolls 0 to 4 pick the first, 5 to 9 the
            // third, and the zero-odds entry is never chosen; an empty or all-zero set yields null
            // with bounty 0.
            int oddsChosen = Random.Range(0, spawnChances);
            spawnChances = 0;
            foreach (var shipSpawn in spawnSet)
            {
                spawnChances += shipSpawn.spawnOdds;
                if (oddsChosen < spawnChances)
                {
                    bounty = shipSpawn.bounty;
                    return shipSpawn.GetShip();
                }
            }

            bounty = 0;
            return null;
        }
    }

    /// <summary>
    /// The same as <see cref="SpawnSetSimple"/>, but with the ship spawns as an array and transforms as spawn points.
    /// </summary>
    [Serializable]
    public class SpawnSet
    {
        public ShipSpawn[] shipSpawns;
        public Transform[] spawnPoints;
        public int odds;
        public bool starterShipSafe;
    }

    /// <summary>
    /// Used to configure ship spawn sets manually in the inspector.
    /// </summary>
    [Serializable]
    public class SpawnSetSimple
    {
        public ShipSpawnList shipSpawns;
        public SimpleSpawnPoint[] spawnPoints;
        public int odds;
        public bool starterShipSafe;
    }

    /// <summary>
    /// Position is relative to the cell: SpawnAirshipFromSet adds transform.position before
    /// spawning.
    /// </summary>
    [Serializable]
    public struct SimpleSpawnPoint
    {
        public Vector3 position;
        public Quaternion rotation;
    }

    /// <summary>
    /// SpawnSiegeFort spawns the fortress at fortressSpawn; the gizmos draw the first entry's wave
    /// points and spawns.
    /// </summary>
    [Serializable]
    public class ExpeditionSiege
    {
        public ShipSpawn fortress;
        public Transform fortressSpawn;
        public Transform shipSpawn;
        public SpawnSet[] waveSpawns;
        public bool allowLandships = false;
        public bool allowWatercraft = true;
    }

    /// <summary>
    /// A clanID of 0 is treated by ApplyInfluence as influence to subtract from every other clan
    /// rather than as a clan of its own.
    /// </summary>
    [Serializable]
    public class InfluenceStack
    {
        public ulong clanID;
        public int inf;

        public InfluenceStack(ulong clanID, int inf)
        {
            this.inf = inf;
            this.clanID = clanID;
        }

        public InfluenceStack()
        {
        }
    }
    /// <summary>
    /// Raised by ShipEnter after the cell features have been told about the new ship.
    /// </summary>
    public delegate void ShipEnteredCellEvent(CellData cd, shipManager sm);
}
