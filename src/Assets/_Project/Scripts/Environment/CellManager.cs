/*
 * Keeps the player near the world origin by treating the map as a mapSize-by-mapSize grid of
 * cells. When the player drifts past a cell edge, it shifts every registered CellTransform by
 * whole cells and raises swap and shift events. Awake loads and places cell prefabs, fills the
 * gaps with empty CellData and initializes every slot. Ships, players, cargo and deployables then
 * register per cell, and off-grid locations are served by temporary cells that are created on
 * demand and removed once CanBeCleanedUp allows. Query helpers pick spawn cells and points, and a
 * coroutine spawns installation ships and fills resource caches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityStandardAssets.Water;

public class CellManager : MonoBehaviour
{
    /// <summary>
    /// Singleton set in Awake; the static CellOnMap overloads read mapSize through it, so they only
    /// work after Awake has run.
    /// </summary>
    public static CellManager cellManager;
    /// <summary>
    /// Transforms shifted by a whole number of cells in RelocateCenterCell, added and removed
    /// through AddToEmptyCellTransformSlot and RemoveCellTransform.
    /// </summary>
    private List<CellTransform> cellTransforms = new List<CellTransform>();
    /// <summary>
    /// Transforms that CenterTransformsOnPlayer moves to the player's x and z on every Update.
    /// </summary>
    public List<CellTransform> centerOnPlayerTransforms = new List<CellTransform>();

    /// <summary>
    /// Temporary cells for locations outside the grid, keyed by location, added by
    /// CreateOrGetTempCell and removed by TryDestroyingTempCell.
    /// </summary>
    public Dictionary<Vector2Int, CellData> offMapCells = new Dictionary<Vector2Int, CellData>();

    /// <summary>
    /// Grid coordinate of the cell that currently sits at the world origin; world positions are
    /// relative to it.
    /// </summary>
    public Vector2Int currentCell;
    public float cellSize;
    private float halfCellSize;
    private float maxDrift;

    private Transform player;
    public int mapSize = 60;
    [SerializeField]
    public CellData[,] cellPropsGrid;
    public CellData.ShipSpawn[] universalAirshipSpawns;

    public CellData.SpawnSet[] airshipSpawnsByDifficulty;

    public CellData.SpawnSet[] airshipSpawnsByRescueDifficulty;

    [SerializeField]
    List<CellData> floatingCells = new List<CellData>();
    public Dictionary<Vector2Int, GameObject> floatingCellsByLocation = new Dictionary<Vector2Int, GameObject>();
    public CellData.SpawnSet cargoShipSpawns;
    public CellData.SpawnSet outpostSpawns;


    /// <summary>
    /// Parallel to cellAddresses: Awake loads the prefab at cellAddresses[i] and replaces entry i
    /// with the spawned instance, whose index becomes i; QuestManager's mapsToExplore is indexed
    /// the same way.
    /// </summary>
    public CellData[] cellsOnMap;
    public string[] cellAddresses;


    public WaterBase water;
    private bool cleanUpCellTransforms = false;
    private string phase = "_Phase";

    public GameObject mapMarkerPrefab;
    public GameObject jetStreamMarkerPrefab;

    public Sprite undiscoveredIslandSprite;
    public GameObject influenceMapDisplayPrefab;

    private playercontrol pc;

    private void Awake()
    {
        // Only the first instance survives; any later one destroys its GameObject and skips all
        // setup.
        if (!cellManager)
        {
            cellManager = this;
        }
        else
        {
            Destroy(gameObject);
            return;
        }
        cellPropsGrid = new CellData[mapSize, mapSize];
        halfCellSize = cellSize / 2;
        // With cellSize 1024, halfCellSize is 512 and maxDrift 563.2, so Update recentres only
        // once the player is about 51 units past a cell border, and moving back and forth across
        // it by less than that triggers no swap.
        maxDrift = halfCellSize * 1.1f;

        foreach (CellData cd in floatingCells)
        {
            floatingCellsByLocation.Add(cd.location, cd.gameObject);
        }

        // The grid is filled and initialized only when cellsOnMap has entries; methods that loop
        // over every slot, such as GetPointInEmptyCell, need those slots to be non-null.
        if (cellsOnMap != null)
        {
            if(cellsOnMap.Length > 0)
            {
                int quality;
                Vector2Int gridPos;
                int i = 0;
                Vector2Int cellLoc = Vector2Int.zero;
                for (i = 0; i < cellsOnMap.Length; i++) //tell the cells its location, spawn cells into world
                {
                    // The prefab's own CellData.location decides its grid slot, not its place in
                    // the array, and it is spawned at location times cellSize in world space.
                    CellData cd = ((GameObject)Resources.Load(cellAddresses[i])).GetComponent<CellData>();
                    cellLoc = cd.location;
                    cellPropsGrid[cellLoc.x, cellLoc.y] = Instantiate(cd.gameObject, new Vector3(cellLoc.x * cellSize, 0, cellLoc.y * cellSize), Quaternion.identity).GetComponent<CellData>();
                    cellPropsGrid[cellLoc.x, cellLoc.y].location = cellLoc;
                    gridPos = cellPropsGrid[cellLoc.x, cellLoc.y].location - currentCell;
                    // Quality is the Chebyshev distance from currentCell: location (12,9) with
                    // currentCell (10,10) gives gridPos (2,-1) and quality 2. RelocateCenterCell
                    // later uses the Euclidean length instead.
                    quality = Mathf.Max(Mathf.Abs(gridPos.x), Mathf.Abs(gridPos.y));
                    cellPropsGrid[cellLoc.x, cellLoc.y].ConfigureForQuality(quality);

                    // From here on cellsOnMap holds the live instance rather than the prefab, so
                    // later lookups and the quest index see the spawned object.
                    cellsOnMap[i] = cellPropsGrid[cellLoc.x,cellLoc.y];
                    cellsOnMap[i].index = i;

                    if (cd.discoverable)
                    {
                        GameObject go;
                        // A marker already on the cell is reused but unparented, so it no longer
                        // moves with the cell's transform; otherwise a new one is spawned at the
                        // cell.
                        if (cellsOnMap[i].mapMarker)
                        {
                            go = cellsOnMap[i].mapMarker.gameObject;
                            go.transform.parent = null;
                        }
                        else
                        {
                            go = Instantiate(mapMarkerPrefab, cellsOnMap[i].transform.position, mapMarkerPrefab.transform.rotation);
                        }
                        SpriteRenderer sr = go.GetComponent<SpriteRenderer>();
                        cellsOnMap[i].mapMarker = sr;
                        if (QuestManager.qm)
                        {
                            // Discovered islands show their own sprite, name note and scale, and
                            // others show the shared undiscovered sprite; without a QuestManager
                            // the marker is left as created.
                            if (QuestManager.qm.explorationProgress.mapsToExplore[i].mapDiscovered)
                            {
                                sr.sprite = cellsOnMap[i].mapMarkerSprite;
                                sr.GetComponent<Note>().note = cd.cellName;
                                sr.transform.localScale = Vector3.one * cd.mapMarkerScale;
                            }
                            else
                            {
                                sr.sprite = undiscoveredIslandSprite;
                            }
                        }
                    }

                    cd = null;
                }

                //Create empty cells around world
                GameObject emptyCell = new GameObject();
                // Every empty slot shares this one GameObject and CellTransform, each slot getting
                // its own CellData component on it, so all of them report the same transform
                // position.
                emptyCell.AddComponent<CellTransform>();
                emptyCell.name = "Empty Cell";
                for (int j = 0; j < cellPropsGrid.GetLength(0); j++)
                {
                    for (int k = 0; k < cellPropsGrid.GetLength(1); k++)
                    {
                        if (!cellPropsGrid[j, k])
                        {
                            cellPropsGrid[j, k] = emptyCell.AddComponent<CellData>();
                            cellLoc.x = j;
                            cellLoc.y = k;
                            cellPropsGrid[j, k].location = cellLoc;
                            cellPropsGrid[j, k].SetCellAsEmpty();
                        }
                    }
                }
                // Second pass, run after every slot is filled: each cell's features are
                // initialized, and each cell gets an influence display placed at its transform and
                // linked back to it.
                for (int j = 0; j < cellPropsGrid.GetLength(0); j++)
                {
                    for (int k = 0; k < cellPropsGrid.GetLength(1); k++)
                    {
                        cellPropsGrid[j, k].InitializeCellFeatures();
                        cellPropsGrid[j, k].influenceMapDisplay = Instantiate(influenceMapDisplayPrefab).GetComponent<InfluenceMapDisplay>();
                        cellPropsGrid[j, k].influenceMapDisplay.transform.position = cellPropsGrid[j, k].transform.position;
                        cellPropsGrid[j, k].influenceMapDisplay.cd = cellPropsGrid[j, k];
                    }
                }
            }
        }
        
        if(commands.cmds) commands.cmds.cellMode = true;
    }

    private void Start()
    {
        if (GMData.GMDataScript)
        {
            // Water comes from GMData, and its CellShift receives the new currentCell on every
            // swap; without GMData there is no subscription.
            water = GMData.GMDataScript.waterBase;
            CellSwapEventHandler += water.CellShift;
        }
    }

    /// <summary>
    /// Picks a random grid cell with no nearby airships and returns a random point within half a
    /// cell of its centre, relative to currentCell. For cell (12,10) with currentCell (10,10) and
    /// cellSize 1024, x falls in 1536 to 2560. Returns Vector3.zero when no such cell exists.
    /// </summary>
    public Vector3 GetPointInEmptyCell()
    {
        Vector3 pointInCell = Vector3.zero;
        List<Vector2Int> cellsPresent = new List<Vector2Int>();
        int cells = 0;
        for (int x = 0; x < mapSize; x++)
        {
            for (int y = 0; y < mapSize; y++)
            {
                if (cellPropsGrid[x, y].GetNearbyAirships() <= 0)
                {
                    cellsPresent.Add(cellPropsGrid[x, y].location);
                    cells++;
                }
            }
        }
        if (cells > 0)
        {
            Vector2Int cell = cellsPresent[UnityEngine.Random.Range(0, cells)];
            cell -= currentCell;
            pointInCell = new Vector3(cell.x * cellSize + UnityEngine.Random.Range(-cellSize / 2, cellSize / 2), 0, cell.y * cellSize + UnityEngine.Random.Range(-cellSize / 2, cellSize / 2));
        }
        return pointInCell;
    }

    public void AddToEmptyCellTransformSlot(CellTransform ct)
    {
        cellTransforms.Add(ct);
    }

    public void RemoveCellTransform(CellTransform ct)
    {
        cellTransforms.Remove(ct);
    }

    public CFDeliveryPoint GetRandomNearbyDeliveryPoint(int r)
    {
        return null;
    }

    /// <summary>
    /// Draws from the given System.Random, so a seeded generator repeats the same choice; any entry
    /// of cellsOnMap can be chosen, discoverable or not.
    /// </summary>
    public Vector2Int GetRandomCell(System.Random r)
    {
        int random = r.Next(cellsOnMap.Length);
        return cellsOnMap[random].location;
    }

    public Vector2Int GetRandomCell(System.Random r, Vector2Int[] possibilities)
    {
        int random = r.Next(possibilities.Length);
        return possibilities[random];
    }

    /// <summary>
    /// Returns unclaimed fort spawn locations from the expedition map data that suit the requested
    /// fort type, are reachable by one of the allowed ship kinds, and have fewer than
    /// maximumNearbyShips nearby airships.
    /// </summary>
    public List<ExpeditionMapData.ShipSpawnLocation> GetFortSpawnLocations(int maximumNearbyShips, bool airfort, bool landfort, bool waterfort, bool airship, bool watercraft, bool landship)
    {
        List<ExpeditionMapData.ShipSpawnLocation> locations = new List<ExpeditionMapData.ShipSpawnLocation>();
        bool hasInstallation = !GMData.GMDataScript.NoActiveInstallation();
        foreach (ExpeditionMapData.ShipSpawnLocation ssl in ((ExpeditionMapData)GMData.GMDataScript.md).fortSpawnLocations)
        {
            if (!ssl.user)
            {
                if (hasInstallation)
                {
                    // Skips spots whose cell lies within distance 2 of the installation: the
                    // installation cell and all eight neighbours, since a diagonal is about 1.41,
                    // while a cell two steps away (length 2) is kept.
                    if ((GMData.GMDataScript.installationCell.location - ssl.cell).magnitude < 2)
                    {
                        continue;
                    }
                }
                // An air fort accepts air or water spots. An airship can use any spot type, while
                // landships reach only land spots and watercraft only water spots.
                if (((airfort & (ssl.safeForAir | ssl.safeForBoats)) ||
                    (landfort & ssl.safeForLand) ||
                    (waterfort & ssl.safeForBoats))
                    && (((airship) & ssl.safeForAir) ||
                    ((landship || airship) & ssl.safeForLand) ||
                    ((watercraft || airship) & ssl.safeForBoats))
                    && GetCellData(ssl.cell).GetNearbyAirships() < maximumNearbyShips)
                {
                    locations.Add(ssl);
                }
            }
        }
        return locations;
    }

    /// <summary>
    /// Keeps cells with at most maximumNearbyShips ships inside (inclusive, unlike
    /// GetFortSpawnLocations), at least one siege, and not being the installation cell. With a
    /// player ship, only the first siege's allowances are checked, and an airship always qualifies.
    /// </summary>
    public List<CellData> GetSiegeFortSpawnCells(int maximumNearbyShips, lobbyPlayerManager lpm, bool playerHasShip)
    {
        List<CellData> cells = new List<CellData>();
        foreach(CellData cd in cellsOnMap)
        {
            if(cd.shipsInCellCount <= maximumNearbyShips && cd.expeditionSieges.Length != 0 && GMData.GMDataScript.installationCell != cd)
            {
                if (playerHasShip)
                {
                    CellData.ExpeditionSiege es = cd.expeditionSieges[0];
                    if ((es.allowLandships && lpm.landship) || (es.allowWatercraft && lpm.waterCraft) || lpm.airship)
                    {
                        cells.Add(cd);
                    }
                }
                else
                {
                    cells.Add(cd);
                }
            }
        }
        return cells;
    }

    /// <summary>
    /// Uniform random pick among synthesizer cells with no nearby airships, or null when there are
    /// none; GetInstallationSpawnCell below does the same for installation cells.
    /// </summary>
    public CellData GetSynthesizerSpawnCell()
    {
        List<CellData> cells = new List<CellData>();
        int count = 0;
        foreach(CellData cd in cellsOnMap)
        {
            if(cd.GetNearbyAirships() <= 0 && cd.synthesizer)
            {
                cells.Add(cd);
                count++;
            }
        }
        if (count > 0)
        {
            return cells[UnityEngine.Random.Range(0, count)];
        }
        return null;
    }

    public CellData GetInstallationSpawnCell()
    {
        List<CellData> cells = new List<CellData>();
        int count = 0;
        foreach (CellData cd in cellsOnMap)
        {
            if (cd.GetNearbyAirships() <= 0 && cd.hasInstallation)
            {
                cells.Add(cd);
                count++;
            }
        }
        if (count > 0)
        {
            return cells[UnityEngine.Random.Range(0, count)];
        }
        return null;
    }

    /// <summary>
    /// Draws count distinct discoverable cells without replacement: each pick takes a random index
    /// among the remaining candidates and removes it. With 5 candidates and count 3, the draws use
    /// r.Next(5), r.Next(4) and r.Next(3). A count above the number of candidates throws.
    /// </summary>
    public Vector2Int[] GetRandomUniqueCellSet(System.Random r, int count)
    {
        Vector2Int[] cells = new Vector2Int[count];
        List<int> cellPossibilities = new List<int>();
        int possibilitites = 0;
        for (int n = 0; n < cellsOnMap.Length; n++)
        {
            if (cellsOnMap[n].discoverable)
            {
                cellPossibilities.Add(n);
                possibilitites++;
            }
        }
        int random;
        for (int i = 0; i < count; i++)
        {
            random = r.Next(possibilitites - i);
            cells[i] = cellsOnMap[cellPossibilities[random]].location;
            cellPossibilities.RemoveAt(random);
        }
        return cells;
    }

    /// <summary>
    /// Same draw without replacement, over the indices of the given array; equal values in
    /// possibilities can still come back more than once.
    /// </summary>
    public Vector2Int[] GetRandomUniqueCellSet(System.Random r, int count, Vector2Int[] possibilities)
    {
        Vector2Int[] cells = new Vector2Int[count];
        List<int> cellPossibilities = new List<int>();
        int possabilities = 0;
        for (int n = 0; n < possibilities.Length; n++)
        {
            cellPossibilities.Add(n);
            possabilities++;
        }
        int random;
        for (int i = 0; i < count; i++)
        {
            random = r.Next(possabilities - i);
            cells[i] = possibilities[cellPossibilities[random]];
            cellPossibilities.RemoveAt(random);
        }
        return cells;
    }

    /// <summary>
    /// Indexes the grid directly with no bounds check, so x and y must lie in 0 to mapSize-1; the
    /// other overloads fall back to offMapCells and return null instead.
    /// </summary>
    public CellData GetCellData(int x, int y)
    {
        return cellPropsGrid[x, y];
    }

    /// <summary>
    /// Sends ushort coordinates through the bounds-checked lookup.
    /// </summary>
    public CellData GetCellData(ushort x, ushort y)
    {
        return GetCellDataSafe((int)x, (int)y);
    }

    public CellData GetCellData(Vector2Int v)
    {
        CellData cd;
        if (CellOnMap(v))
        {
            return cellPropsGrid[v.x, v.y];
        }
        if (offMapCells.TryGetValue(v, out cd))
        {
            return cd;
        }
        return null;
    }

    public CellData GetCellDataSafe(Vector2Int v)
    {
        CellData cd;
        if (CellOnMap(v))
        {
            return cellPropsGrid[v.x, v.y];
        }
        if (offMapCells.TryGetValue(v, out cd))
        {
            return cd;
        }
        return null;
    }

    public CellData GetCellDataSafe(int x, int y)
    {
        CellData cd;
        if (CellOnMap(x,y))
        {
            return cellPropsGrid[x, y];
        }
        if (offMapCells.TryGetValue(new Vector2Int(x,y), out cd))
        {
            return cd;
        }
        return null;
    }

    /// <summary>
    /// Needs a cameraControl on p to reach the playercontrol. Recentres the world on the player at
    /// once and reports the resulting cell through the local player's commands.
    /// </summary>
    public void SetPlayer(Transform p)
    {
        player = p;
        pc = p.GetComponent<cameraControl>().pc;
        RelocateCenterCell();
        playercontrol.localPC.cmds.CellSwap(currentCell);
    }

    /// <summary>
    /// Moves a parcel's registration between cells. Off-grid cells are temp cells: the old one is
    /// destroyed if it can now be cleaned up, and the new one is created if missing.
    /// RegisterShipInCell follows the same steps for ships.
    /// </summary>
    public void RegisterCargoToCell(CargoParcel parcel, Vector2Int oldCell, Vector2Int newCell)
    {
        if (CellOnMap(oldCell))
        {
            cellPropsGrid[oldCell.x, oldCell.y].RemoveParcel(parcel);
        }
        else
        {
            CellData temp = GetTempCell(oldCell);
            if (temp)
            {
                temp.RemoveParcel(parcel);
                TryDestroyingTempCell(temp);
            }
        }
        if (CellOnMap(newCell))
        {
            cellPropsGrid[newCell.x, newCell.y].AddParcel(parcel);
        }
        else
        {
            CreateOrGetTempCell(newCell).AddParcel(parcel);
        }
    }

    public void RegisterShipInCell(shipManager sm, Vector2Int oldCell, Vector2Int newCell)
    {
        if (CellOnMap(oldCell))
        {
            cellPropsGrid[oldCell.x, oldCell.y].ShipExit(sm);
        }
        else
        {
            CellData temp = GetTempCell(oldCell);
            if (temp)
            {
                temp.ShipExit(sm);
                TryDestroyingTempCell(temp);
            }
        }
        if (CellOnMap(newCell))
        {
            cellPropsGrid[newCell.x, newCell.y].ShipEnter(sm);
        }
        else
        {
            CreateOrGetTempCell(newCell).ShipEnter(sm);
        }
    }

    /// <summary>
    /// Nearby registration can create a temp cell. The matching Unregister methods only set
    /// tempCellsMayNeedCleaning, so emptied temp cells are destroyed in the next Update rather than
    /// at once.
    /// </summary>
    public void RegisterShipNearbyCell(shipManager sm, Vector2Int newCell)
    {
        if (CellOnMap(newCell))
        {
            cellPropsGrid[newCell.x, newCell.y].AddNearbyAirship(sm);
        }
        else
        {
            CreateOrGetTempCell(newCell).AddNearbyAirship(sm);
        }
    }

    public void UnregisterShipNearbyCell(shipManager sm, Vector2Int oldCell)
    {
        tempCellsMayNeedCleaning = true;
        if (CellOnMap(oldCell))
        {
            cellPropsGrid[oldCell.x, oldCell.y].RemoveNearbyAirship(sm);
        }
        else
        {
            CellData temp = GetTempCell(oldCell);
            if (temp)
            {
                temp.RemoveNearbyAirship(sm);
            }
        }
    }

    public void RegisterPlayerNearbyCell(playercontrol pc, Vector2Int newCell)
    {
        if (CellOnMap(newCell))
        {
            cellPropsGrid[newCell.x, newCell.y].AddNearbyPlayer(pc);
        }
        else
        {
            CreateOrGetTempCell(newCell).AddNearbyPlayer(pc);
        }
    }

    public void UnregisterPlayerNearbyCell(playercontrol pc, Vector2Int oldCell)
    {
        tempCellsMayNeedCleaning = true;
        if (CellOnMap(oldCell))
        {
            cellPropsGrid[oldCell.x, oldCell.y].RemoveNearbyPlayer(pc);
        }
        else
        {
            CellData temp = GetTempCell(oldCell);
            if (temp)
            {
                temp.RemoveNearbyPlayer(pc);
            }
        }
    }

    public void RegisterDeployable(DeployableTarget dp, Vector2Int newCell)
    {
        if (CellOnMap(newCell))
        {
            cellPropsGrid[newCell.x, newCell.y].AddDeployable(dp);
        }
        else
        {
            CreateOrGetTempCell(newCell).AddDeployable(dp);
        }
    }

    public void UnregisterDeployable(DeployableTarget dp, Vector2Int oldCell)
    {
        tempCellsMayNeedCleaning = true;
        if (CellOnMap(oldCell))
        {
            cellPropsGrid[oldCell.x, oldCell.y].RemoveDeployable(dp);
        }
        else
        {
            CellData temp = GetTempCell(oldCell);
            if (temp)
            {
                temp.RemoveDeployable(dp);
            }
        }
    }

    /// <summary>
    /// Returns the existing temp cell. Failing that, it spawns the floating cell prefab for that
    /// location at its world position, or else a bare empty cell on a new GameObject. A floating
    /// prefab keeps its own location, which matches the key because floatingCellsByLocation was
    /// built from it.
    /// </summary>
    private CellData CreateOrGetTempCell(Vector2Int location)
    {
        CellData cd;
        if (offMapCells.TryGetValue(location, out cd))
        {
            
        }
        else
        {
            GameObject go;
            if(floatingCellsByLocation.TryGetValue(location, out go))
            {
                cd = Instantiate(go, WorldPositionOfCell(location), Quaternion.identity).GetComponent<CellData>();
            }
            else
            {
                go = new GameObject();
                go.AddComponent<CellTransform>();
                cd = go.AddComponent<CellData>();
                cd.location = location;
                cd.emptyCell = true;
            }
            cd.tempCell = true;
            offMapCells.Add(location, cd);
        }
        return cd;
    }

    private CellData GetTempCell(Vector2Int location)
    {
        CellData cd;
        if (offMapCells.TryGetValue(location, out cd))
        {
            return cd;
        }
        return null;
    }

    /// <summary>
    /// Removes and destroys a temp cell only when CanBeCleanedUp agrees; it removes by cd.location,
    /// the same key CreateOrGetTempCell added it under.
    /// </summary>
    public void TryDestroyingTempCell(CellData cd)
    {
        if (cd.CanBeCleanedUp())
        {
            offMapCells.Remove(cd.location);
            Destroy(cd.gameObject);
        }
    }

    private void CleanUpEmptyTempCells()
    {
        // Iterates a copy because TryDestroyingTempCell removes entries from offMapCells, which
        // would break enumeration of the live collection.
        foreach(CellData cd in new List<CellData>(offMapCells.Values))
        {
            TryDestroyingTempCell(cd);
        }
    }

    /// <summary>
    /// Waits one physics step, then destroys each parcel that still exists and sends ids in batches
    /// of 16, pausing 0.25 s after each full batch. A final partial batch is padded with -1: 20
    /// parcels send one full batch, pause, then 4 ids and 12 padding values. Ids of missing parcels
    /// are neither destroyed nor sent.
    /// </summary>
    public IEnumerator DestroyCargoBatch(List<int> parcels)
    {
        yield return new WaitForFixedUpdate();
        int[] batch = new int[16];
        int i = 0;
        CargoParcel parcel;
        foreach(int d in parcels)
        {
            parcel = CargoParcel.GetParcel(d);
            if (parcel)
            {
                Destroy(parcel.gameObject);
                batch[i] = d; 
                if(++i == 16)
                {
                    i = 0;
                    commands.cmds.RpcBatchDestroyParcels(batch);
                    yield return new WaitForSeconds(0.25f);
                }
            }
        }
        if (i != 0)
        {
            while (i < 16)
            {
                batch[i] = -1;
                i++;
            }
            commands.cmds.RpcBatchDestroyParcels(batch);
        }
    }

    /// <summary>
    /// Only grid cells are updated; off-grid temp cells are not looked up here.
    /// </summary>
    public void UnregisterCargoToCell(CargoParcel parcel, Vector2Int newCell)
    {
        if (CellOnMap(newCell))
        {
            cellPropsGrid[newCell.x, newCell.y].RemoveParcel(parcel);
        }
    }

    /// <summary>
    /// Recentres the world on the player's cell. With currentCell (10,10), cellSize 1024 and player
    /// x 600, the offset is (1,0), currentCell becomes (11,10), and every CellTransform moves by
    /// -1024 on x.
    /// </summary>
    public void RelocateCenterCell()
    {
        // Automatic transform syncing stays off during the mass move and is turned back on at the
        // end.
        Physics.autoSyncTransforms = false;
        Vector3 playerPosition = player.transform.position;
        Vector2Int oldCell = currentCell;
        currentCell += GetCurrentCellOffset(player.position);
        Vector2Int offset = oldCell - currentCell;
        Vector3 cellShift = Vector3.zero;
        cellShift.x += offset.x * cellSize;
        cellShift.z += offset.y * cellSize;
        Vector2Int currentCellLocation;
        Vector2Int gridPos;
        HashSet<Vector2Int> priorityUpdate = new HashSet<Vector2Int>(); //cells involved in the change from the old world center to the new world center
        CellData cd;
        // Reconfigures quality by distance for the 12-by-12 blocks (offsets -6 to 5) around both
        // the old and the new centre. The HashSet stops a cell lying in both blocks from being
        // configured twice, and only cells with a LayerCake are touched.
        for (int i = -6; i < 6; i++)
        {
            for (int j = -6; j < 6; j++)
            {
                currentCellLocation = oldCell + new Vector2Int(i, j);
                if (priorityUpdate.Add(currentCellLocation))
                {
                    if (CellOnMap(currentCellLocation))
                    {
                        cd = cellPropsGrid[currentCellLocation.x, currentCellLocation.y];
                        if (cd.lc)
                        {
                            gridPos = cd.location - currentCell;
                            cd.ConfigureForQuality(gridPos.magnitude);
                        }
                    }
                }
                currentCellLocation = currentCell + new Vector2Int(i, j);
                if (priorityUpdate.Add(currentCellLocation))
                {
                    if (CellOnMap(currentCellLocation))
                    {
                        cd = cellPropsGrid[currentCellLocation.x, currentCellLocation.y];
                        if (cd.lc)
                        {
                            gridPos = cd.location - currentCell;
                            cd.ConfigureForQuality(gridPos.magnitude);
                        }
                    }
                }
            }
        }
        bool platformShift = false;
        Vector3 oldPos = Vector3.zero;
        // The platform's position is recorded before the shift. If it moved with the shifted
        // transforms, the player is relocated on it; otherwise the player's position relative to
        // the platform is refreshed.
        if (pc.activePlatform)
        {
            oldPos = pc.activePlatform.position;
        }
        foreach (CellTransform ct in cellTransforms)
        {
            ct.t.position += cellShift;
        }

        // Events fire only after every transform has moved, passing the new centre cell and the
        // shift that was applied.
        CellSwapEventHandler?.Invoke(currentCell);
        CellShiftEventHandler?.Invoke(cellShift);


        if (pc.activePlatform)
        {
            platformShift = oldPos != pc.activePlatform.position;//check position instead of y to see if the activeplatform has changed
        }
        if (platformShift)
        {
            pc.RelocateOnPlatform(true);
        }
        else
        {
            pc.GetPlatformRelativePosition();
        }
        if (CellOnMap(currentCell))
        {
            // Discovery needs a non-negative index, which Awake gives to cells loaded from
            // cellsOnMap, and a living player.
            if (cellPropsGrid[currentCell.x, currentCell.y].index > -1 && !pc.hpModule.dead)
            {
                cd = cellPropsGrid[currentCell.x, currentCell.y];
                if (cd.discoverable)
                {
                    string resourceString = string.Empty;
                    if (QuestManager.qm)
                    {
                        QuestManager.MapToExplore mte = QuestManager.qm.explorationProgress.mapsToExplore[cellPropsGrid[currentCell.x, currentCell.y].index];
                        // Builds one line per resource: its name if discovered, otherwise "????".
                        for (int i = 0; i < mte.resourceDiscorvered.Length; i++)
                        {
                            if (mte.resourceDiscorvered[i])
                            {
                                resourceString += CargoParcel.GetResourceName(mte.resourcesToDiscover[i]) + "\n";
                            }
                            else
                            {
                                resourceString += "????\n";
                            }
                        }
                        // When DiscoverMap returns true, the discovery popup is shown and the
                        // marker switches to the real sprite and scale; otherwise only the
                        // island's resource list is shown.
                        if (mte.DiscoverMap())
                        {
                            UI_HUDManager.HUDCanvas.QuestCompletePopup("Discovered Island", cd.cellName, resourceString);
                            cd.mapMarker.sprite = cd.mapMarkerSprite;
                            cd.mapMarker.transform.localScale = Vector3.one * cd.mapMarkerScale;
                        }
                        else
                        {
                            UI_HUDManager.HUDCanvas.QuestCompletePopup(cd.cellName, "Resources", resourceString);
                        }
                        if (cd.discoveryChallenge != QuestManager.Challenge.none) QuestManager.qm.AdvanceChallenge(cd.discoveryChallenge, 1);
                    }
                }
            }
        }
        if (GMData.GMDataScript.waterMaterial)
        {
            GMData.GMDataScript.waterMaterial.SetFloat(phase, GMData.GMDataScript.waterTime);
        }
        Physics.autoSyncTransforms = true;
    }

    Vector4 ModVector(Vector4 v, float m = 2 * Mathf.PI)
    {
        for (int i = 0; i < 4; i++)
        {
            v[i] = Mathf.Repeat(v[i], m);
        }
        return v;
    }

    public delegate void CellSwap(Vector2Int newCell);
    public delegate void CellShift(Vector3 shift);
    public CellSwap CellSwapEventHandler;
    public CellShift CellShiftEventHandler;

    /// <summary>
    /// Recentres when the player is beyond maxDrift on x or z, then snaps centred transforms to the
    /// player. The two clean-ups below each run once per set flag, clearing it first.
    /// </summary>
    void Update()
    {
        if (player)
        {
            if (Mathf.Abs(player.transform.position.x) > maxDrift || Mathf.Abs(player.transform.position.z) > maxDrift)
            {
                RelocateCenterCell();
            }
            CenterTransformsOnPlayer();
        }

        if (cleanUpCellTransforms)
        {
            cleanUpCellTransforms = false;
            cellTransforms.RemoveAll(item => item == null);
        }
        if (tempCellsMayNeedCleaning)
        {
            tempCellsMayNeedCleaning = false;
            CleanUpEmptyTempCells();
        }
    }

    Vector3 playerXZ;
    private void CenterTransformsOnPlayer()
    {
        // Copies the player's x and z while each target keeps its own height; rotation follows the
        // player's root only when matchRotaiton is set.
        playerXZ = player.position;
        Transform targ;
        for (int i = 0; i < centerOnPlayerTransforms.Count; i++)
        {
            targ = centerOnPlayerTransforms[i].t;
            playerXZ.y = targ.position.y;
            targ.position = playerXZ;
            if (centerOnPlayerTransforms[i].matchRotaiton)
            {
                targ.rotation = player.root.rotation;
            }
        }
    }

    private bool tempCellsMayNeedCleaning;

    public LayerCake GetNearestLayerCake(Vector3 v)
    {
        Vector2Int cell = GetCellOfPosition(v);
        if (CellOnMap(cell) && cellPropsGrid[cell.x, cell.y])
        {
            return cellPropsGrid[cell.x, cell.y].lc;
        }
        return null;
    }

    /// <summary>
    /// Centre of a cell relative to currentCell, which sits at the origin, scaled by 1024.
    /// </summary>
    public Vector3 WorldPositionOfCell(Vector2Int cell)
    {
        cell = cell - currentCell;
        return new Vector3(cell.x, 0, cell.y) * 1024;
    }

    /// <summary>
    /// Signed number of cells from the centre cell to a position on x and z. With cellSize 1024, x
    /// 600 gives ceil(88/1024) = 1, x 500 gives 0, and x -1600 gives -ceil(1088/1024) = -2; exactly
    /// 512 stays in the centre cell.
    /// </summary>
    public Vector2Int GetCurrentCellOffset(Vector3 v)
    {
        int x = (v.x >= 0 ? 1 : -1) * Mathf.CeilToInt((Mathf.Abs(v.x) - halfCellSize) / cellSize);
        int z = (v.z >= 0 ? 1 : -1) * Mathf.CeilToInt((Mathf.Abs(v.z) - halfCellSize) / cellSize);
        return new Vector2Int(x, z);
    }

    public Vector2Int GetCellOfPosition(Vector3 v)
    {
        return currentCell + GetCurrentCellOffset(v);
    }

    /// <summary>
    /// True for 0 to mapSize-1 on both axes; anything else is off-grid and handled through
    /// offMapCells.
    /// </summary>
    public static bool CellOnMap(Vector2Int v)
    {
        return (v.x < cellManager.mapSize) && (v.y < cellManager.mapSize) && (v.x > -1) && (v.y > -1);
    }

    public static bool CellOnMap(int x, int y)
    {
        return (x < cellManager.mapSize) && (y < cellManager.mapSize) && (x > -1) && (y > -1);
    }

    public void StartSpawningInstallation(CellData.SpawnSet shipSet, CellData cell, int difficulty)
    {
        StartCoroutine(SpawnInstallation(shipSet, cell, difficulty));
    }

    /// <summary>
    /// Spawns the installation's ships one at a time, buffing their HP when difficulty exceeds the
    /// set's total bounty, then fills each resource cache from the bounty actually spawned.
    /// </summary>
    private IEnumerator SpawnInstallation(CellData.SpawnSet shipSet, CellData cell, int difficulty) 
    {
        int shipsToSpawn = shipSet.shipSpawns.Length;
        int totalBountySpawned = 0;

        int maxBounty = 0;
        for(int i = 0; i < shipsToSpawn; i++)
        {
            CellData.ShipSpawn ss = shipSet.shipSpawns[i];
            maxBounty += ss.bounty;
        }
        float maxBountyF = maxBounty;
        // Example: bounties 100, 100 and 200 give maxBounty 400. Difficulty 500 gives
        // extraDifficulty 100 (capped at 200) and hpBuff = Lerp(1, 2, 100/200) = 1.5, while
        // difficulty 400 or less leaves hpBuff at 1.
        int extraDifficulty = Mathf.Clamp(difficulty - maxBounty, 0, maxBounty / 2);
        float hpBuff = 1;
        bool buffingHP = false;
        if (difficulty > maxBounty)
        {
            hpBuff = Mathf.Lerp(1, 2, ((float)extraDifficulty) / (maxBountyF / 2));
            buffingHP = true;
        }

        int cellX = cell.location.x;
        int cellY = cell.location.y;
        GMData.GMDataScript.SetInstallationLocation(cellX, cellY);
        commands.cmds.RpcSyncInstallationLocation(cellX, cellY);

        for (int i = 0; i < shipsToSpawn; i++)
        {
            CellData.ShipSpawn ss = shipSet.shipSpawns[i];
            // Ship i uses spawnPoints[i], so the set needs at least as many spawn points as ship
            // spawns; every ship joins the last team in teamData.
            GameObject go = AirshipGenerator.AsyncFileToShip(AirshipGenerator.TextToSave(ss.airship.bytes), shipSet.spawnPoints[i].position, shipSet.spawnPoints[i].rotation, commands.cmds, 7, GMData.GMDataScript.teamData.Length - 1, true);
            shipManager sm = go.GetComponent<shipManager>();
            sm.GiveBounty(ss.bounty);
            GMData.GMDataScript.AddInstallationShip(sm);
            commands.cmds.RpcSyncInstallationShip(go);

            if (buffingHP)
            {
                sm.ServerBuffShip(1, 0, hpBuff);
            }

            totalBountySpawned += ss.bounty;
            // The ship that pushes the running total past difficulty is still spawned and counted
            // before the loop stops, and the waits below are skipped for it.
            if (totalBountySpawned > difficulty)
            {
                break;
            }
            yield return new WaitUntil(() => !sm || sm.IsDone()); //no delay between spawning ship and waiting for it to be done when installation destroyed because we don't expect a player to be there to see it
            yield return new WaitForSeconds(0.1f);
        }

        // Integer split of the spawned bounty plus extraDifficulty across the caches; the cell
        // needs at least one cache or this divides by zero.
        int goldInCaches = (totalBountySpawned + extraDifficulty) / cell.resourceCaches.Length;

        foreach(ResourceCache rc in cell.resourceCaches)
        {
            cubeProps.ResourceCost[] costs = new cubeProps.ResourceCost[3];
            for (int i = 0; i < costs.Length; i++)
            {
                costs[i] = new cubeProps.ResourceCost();
                int rand = buildPrefabs.bpf.GetRandomReward();
                costs[i].resource = (CargoParcel.CargoItem)rand;
                // Each cache gets three random rewards, each amount being goldInCaches*5000
                // divided by that resource's gold value in integer division, and the first is then
                // doubled. For example, goldInCaches 100 and goldValue 250 give 2000, or 4000 for
                // the first.
                costs[i].cost = goldInCaches * 5000 / CargoParcel.allCargoDatas.cargoDatas[rand].goldValue;
            }
            costs[0].cost *= 2;
            rc.cacheContents = new cubeProps.PartCost(costs);
        }
    }
}
