/*
 * While enabled, listens to its cell's encounter callback and, on a random roll, spawns at most
 * one ship from shipList at its own position, gives the ship the rolled bounty, and forgets it
 * once that ship is destroyed.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

public class CellEncounterShipSpawn : MonoBehaviour
{
    [SerializeField]
    CellData.ShipSpawn[] shipList;
    CellData cd;
    [SerializeField]
    float spawnChance = 0.1f;
    [SerializeField]
    bool trySpawnOnEnable = false;
    [SerializeField]
    bool safeEncounter = false;
    GameObject spawnedShip;
    [SerializeField]
    int aiTeam = 1;
    [SerializeField]
    bool spawnAsAI = true;
    void Awake()
    {
        // Read before reparenting, because afterwards transform.root belongs to the cell manager.
        cd = transform.root.GetComponent<CellData>();
        transform.parent = CellManager.cellManager.transform;
    }
    private void OnEnable()
    {
        cd.encounterSpawnCallback += SpawnEncounter;
        // Runs only on the server with players nearby; closeSpawn is true, so only a safeEncounter
        // proceeds.
        if (trySpawnOnEnable && NetworkServer.active && cd.GetNearbyPlayerCt() > 0)
        {
            SpawnEncounter(cd.nearbyPlayers.First(), true);
        }
    }
    private void OnDisable()
    {
        cd.encounterSpawnCallback -= SpawnEncounter;
    }
    void SpawnEncounter(playercontrol pc, bool closeSpawn)
    {
        // Random.value is in [0,1], so 0.1 lets about one call in ten go on.
        if (UnityEngine.Random.value >= spawnChance) return;
        if (spawnedShip != null) return;
        if (closeSpawn & !safeEncounter) return;
        int bounty;
        var spawned = AirshipGenerator.AsyncFileToShip(CellData.ShipSpawn.RollOnSpawnSet(shipList, out bounty), transform.position, transform.rotation,
                commands.cmds, 10, GMData.GMDataScript.teamData.Length - aiTeam, spawnAsAI);
        shipManager sm = spawned.GetComponent<shipManager>();
        sm.GiveBounty(bounty);
        spawnedShip = spawned;
        sm.shipDestroyedCallback += SpawnedShipDestroyed;
    }

    void SpawnedShipDestroyed(shipManager sm)
    {
        spawnedShip = null;
    }
}
