/*
 * Brings one player's client up to the current match state through a long coroutine,
 * CompleteResync, and sends that state only through client RPCs, never through serialized state.
 * The coroutine first waits for the match to start, for the local player to finish loading, for
 * the connection to be ready and for this object to observe that connection. It then copies
 * difficulty and clan data from the lobby player. Next it pushes cargo, airships, players,
 * alliances, world events, weather and per-ship state in a fixed order, pausing for client
 * check-ins between steps. Finally, depending on the game mode, it builds a captain's ship,
 * attaches crew to their captain's ship, or spawns a siege fort, and marks the player completely
 * loaded.
 */
using UnityEngine;
using UnityEngine.Networking;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public partial class commands : NetworkBehaviour
{

    /// <summary>
    /// Returning false reports that nothing was written, so this behaviour never sends state
    /// through the serializer.
    /// </summary>
    public override bool OnSerialize(NetworkWriter writer, bool forceAll)
    {
        return false;
    }

    /// <summary>
    /// Reads nothing, which matches OnSerialize writing nothing; reading here would consume bytes
    /// that were never written.
    /// </summary>
    public override void OnDeserialize(NetworkReader reader, bool initialState)
    {
    }

    public override void PreStartClient() {
    }


    /// <summary>
    /// Pairs a tree id with its hit points, both ushort, so each value is limited to 0–65535.
    /// </summary>
    [System.Serializable]
    public class TreeSyncBatch
    {
        public ushort hp;
        public ushort id;

        public TreeSyncBatch() { }
        /// <summary>
        /// Arguments come in id, hp order, the reverse of the field declarations, so check the
        /// order when calling.
        /// </summary>
        public TreeSyncBatch(ushort newid, ushort newhp) { hp = newhp; id = newid; }
    }

    [System.Serializable]
    public class CargoSync
    {
        public short cargoTypes;
        public Vector3 p;
        /// <summary>
        /// ids starts at -1 and pickedUp at false until a sender assigns them.
        /// </summary>
        public int ids = -1;
        public bool pickedUp = false;
    }

    [System.Serializable]
    public class IslandOwnerSync {
        /// <summary>
        /// The grid location is stored as separate x and y ints beside the owner; the Vector2Int
        /// constructor splits it.
        /// </summary>
        public int x;
        public int y;
        public int owner;

        public IslandOwnerSync(Vector2Int location, int owner) {
            this.x = location.x;
            this.y = location.y;
            this.owner = owner;
        } 

        public IslandOwnerSync() { }
    }

    /// <summary>
    /// Carries SpawnCaptainsShip's outputs back through a callback, because an IEnumerator
    /// coroutine cannot return a value directly.
    /// </summary>
    private class ShipBuildingResults {
        public shipManager ship;
        public bool fortSpawned;
        public shipManager fort;
        /// <summary>
        /// Parameter order is ship, fort, fort-spawned flag.
        /// </summary>
        public ShipBuildingResults(shipManager s, shipManager f, bool fb) {
            ship = s;
            fort = f;
            fortSpawned = fb;
        }
    }

    public delegate void GotSpawnMaskEvent();

    /// <summary>
    /// conn and lobbyPlayer default to null. A null conn skips the ready wait. lobbyPlayer must
    /// carry a lobbyPlayerManager, because it is dereferenced without a check.
    /// </summary>
    public IEnumerator CompleteResync(NetworkConnection conn = null, GameObject lobbyPlayer = null)
    {
        while (!GMData.GMDataScript.matchStarted)
        {
            yield return new WaitForFixedUpdate();
        }

        // Waits while a local player exists and is still loading, unless the target pc is itself
        // the local player.
        while (playercontrol.localPC && !playercontrol.localPC.cmds.completelyLoadedIn && !pc.isLocalPlayer)
        {
            yield return new WaitForFixedUpdate();
        }

        // The target player can be destroyed during any wait, so pc is re-checked after each wait
        // before it is used.
        if (!pc) {
            Debug.Log("lost target");
            yield break;
        }

        while (conn != null && !conn.isReady)
        {
            yield return new WaitForFixedUpdate();
        }

        if (!pc) {
            Debug.Log("lost target");
            yield break;
        }

        // The observer set must exist before its membership can be tested below.
        while (GetComponent<NetworkIdentity>().observers == null)
        {
            yield return new WaitForFixedUpdate();
        }

        // Keeps adding conn until the identity's observers contain it, so RPCs from this object
        // reach that client.
        while (!GetComponent<NetworkIdentity>().observers.Contains(conn))
        {
            GetComponent<NetworkIdentity>().AddObserver(conn);
        }

        lpm = lobbyPlayer.GetComponent<lobbyPlayerManager>();

        // The selected difficulty is written to both this component and pc.cmds. A crew member's
        // value is replaced below by its captain's.
        ownerDifficulty = pc.cmds.ownerDifficulty = lpm.playerSelectedDifficulty;

        lpm.RpcSetLaunched();
        lpm.launched = true;

        bool captain = lpm.IsCaptain();

        if (!captain)
        {
            // A negative team number means there is no team to join. The client is told to kick
            // itself with code 1, and a delayed server-side kick follows.
            if (lpm.playerTeamNum < 0)
            {
                Debug.Log("Captain lost");
                RpcSelfKick(1);
                StartCoroutine(delayedKick());
                yield break;
            }
            // A crew member takes its captain's difficulty when that captain can still be found.
            lobbyPlayerManager newCaptain = DMTeamManager.DMTM.teamData.GetCaptain(lpm.playerTeamNum, lpm.playerCaptainNum);
            if (newCaptain) {
                ownerDifficulty = pc.cmds.ownerDifficulty = newCaptain.playerSelectedDifficulty;
            }
        } else {
            // Only a captain carries the lobby clan id onto hpModule; the alliance loop below
            // compares it to other teams' clans.
            pc.hpModule.clanId = lpm.clanID;
        }

        RpcStartResync();

        yield return new WaitForSeconds(.5f);

        // reconnectCheckIn is cleared before the confirmation request, so the following
        // WaitForCheckIn waits for a reply to this request.
        reconnectCheckIn = false;
        RpcGenericConfirmation();
        yield return WaitForCheckIn();

        yield return SyncCargo();

        RpcSetSyncProgress("Building Ships", 0, 1f);

        // The ship list is snapshotted with ToArray, so later changes to allAirships do not alter
        // either loop over it. Entries can still be destroyed, which is why the loop below checks
        // each one.
        shipManager[] allShips = GMData.GMDataScript.allAirships.ToArray();

        yield return SpawnAirships(allShips);

        yield return new WaitForSeconds(0.5f);

        RpcSetSyncProgress("Syncing Players", 0, 1f);

        // throw them into the mix of players
        NetworkManager.singleton.GetComponent<lobbyOverrides>().connectionsReadyForBattle.Add(pc.connectionToClient);

        // Makes the shared cmds object visible to this player's connection before its cell
        // coordinates are sent.
        cmds.GetComponent<NetworkIdentity>().AddObserver(pc.connectionToClient);
        RpcSyncCell(cmds.gameObject, cmds.cell.x, cmds.cell.y);

        yield return DMTeamManager.DMTM.StaggerStart(this);

        yield return SyncPlayerHitpoints();

        // For every team with players, the client gets that team's allies, skull bounty and clan.
        // A captain whose positive clan id matches another team's clan also allies the two teams
        // both ways. Example: this captain is on team 2 with clan 7, and team 5 also has clan 7.
        // Team 5 adds ally 2 and team 2 adds ally 5. Team 5's first living player gets
        // RpcAddAlly(2), and this player gets RpcAddAlly(5).
        if (pc.hpModule.team > -1) {
            for (int i = 0; i < GMData.GMDataScript.teamData.Length; i++) {
                GMData.GameTeamData team = GMData.GMDataScript.teamData[i];
                if (team.playersOnTeam > 0) {
                    team = GMData.GMDataScript.teamData[i];
                    RpcSyncAllies(i, team.GetAllies(), team.HasSkullBounty(), team.clanID);
                    if (i != pc.hpModule.team && captain && pc.hpModule.clanId > 0 && pc.hpModule.clanId == team.clanID) {
                        team.AddAlly(pc.hpModule.team);
                        GMData.GMDataScript.teamData[pc.hpModule.team].AddAlly(i);
                        if (team.livingPlayers.Any()) {
                            team.livingPlayers.First().pc.cmds.RpcAddAlly(pc.hpModule.team, true);
                        }
                        pc.cmds.RpcAddAlly(i, true);
                    }
                    // Pauses 0.1 s per team with players to spread the RPCs over time.
                    yield return new WaitForSeconds(.1f);
                }
            }
        }

        yield return new WaitForSeconds(.1f);

        // Each optional world feature is synced only when it is present or active.
        if (GMData.GMDataScript.installationCell) {
            RpcSyncInstallationLocation(GMData.GMDataScript.installationCell.location.x, GMData.GMDataScript.installationCell.location.y);
        }

        if (GMData.GMDataScript.escortArtifact.gameObject.activeSelf) {
            RpcSetEscortPosition(GMData.GMDataScript.escortArtifact.transform.position);
        }

        if (GMData.GMDataScript.activeSynthesizer) {
            GMData.GMDataScript.activeSynthesizer.SendSyncMessage(this);
        }

        if (GMData.GMDataScript.raceManager.IsRaceActive()) {
            RpcSyncRaceRoute(GMData.GMDataScript.raceManager.activeRaceID, GMData.GMDataScript.raceManager.raceStartsAtTime);
        }

        if (captain) {
            RpcAskForPreferedSpawn();
        }
        RpcSyncWeather(GMData.GMDataScript.newWeather);

        yield return new WaitForSeconds(.5f);
        // For each snapshotted ship, the client confirms it has the ship before its state is sent.
        // A ship destroyed during the check-in is skipped.
        for (int i = 0; i < allShips.Length; i++)
        {
            shipManager sm = allShips[i];

            if (!sm)
            {
                continue;
            }

            RpcRequestAirshipCompleteConfirmation(sm.gameObject);

            yield return WaitForCheckIn();

            if (!sm)
            {
                Debug.Log("Ship destroyed while syncing");
                continue;
            }

            yield return SyncShipState(sm, 16, 2);
        }

        yield return new WaitForSeconds(0.5f);

        // Both this component and pc.cmds are flagged before the mode-specific spawning starts.
        reconnectCompleted = true;
        pc.cmds.reconnectCompleted = true;

        StartCoroutine(SyncCellInfluencers());

        // Runs only while the map reports captainInProgress. Modes 0 and 1 are handled; any other
        // mode adds nothing here.
        if (DMTeamManager.DMTM.GetMapData().captainInProgress) {
            switch (lpm.GetGameMode()) {
                
                case 0: {
                    if (lpm.playerTeamNum > -1) {
                        if (captain) {
                            ShipBuildingResults sbr = null;

                            // Waits up to 10 s for a spawn choice. The timer does not advance
                            // while thinkingAboutInitialSpawnLocation is set, so a player still
                            // choosing can hold it there. Example: if thinking starts at 4 s, the
                            // timer stays near 4 until it stops. yield return true waits one
                            // frame.
                            if (!requestedInitialSpawnLocation) {
                                RpcSetSyncProgress("Waiting for Spawn Point Selection", 0, 1f);

                                float timesBetween = 0;
                                while (timesBetween < 10 && !requestedInitialSpawnLocation) {
                                    if (!thinkingAboutInitialSpawnLocation) {
                                        timesBetween += Time.deltaTime;
                                    }
                                    yield return true;
                                }
                            }

                            RpcSetSyncProgress("Building Your Ship", 0, 1f);

                            // The lobby's share values are copied to the team before the ship is
                            // built.
                            GMData.GMDataScript.teamData[lpm.playerTeamNum].captainShares = lpm.captainShares;
                            GMData.GMDataScript.teamData[lpm.playerTeamNum].crewShares = lpm.crewShares;

                            // Incoming position data is ignored while the ship is built, and this
                            // is turned back on after the player is linked.
                            pc.cmds.positionSync.ignorePositionData = true;

                            // The callback fills sbr before SpawnCaptainsShip finishes, so sbr is
                            // read only after the yield.
                            yield return SpawnCaptainsShip((returnValue) => {
                                sbr = returnValue;
                            });

                            shipManager ship = sbr.ship;
                            shipManager fort = sbr.fort;
                            bool fortSpawned = sbr.fortSpawned;

                            yield return ChargeCaptainForShips(fortSpawned, ship, fort);

                            RpcReleaseAllPlayers(GMData.GMDataScript.matchTime);

                            RpcFinishResync(ship.gameObject);

                            pc.cmds.RpcLinkPlayers(lpm.gameObject, pc.gameObject);

                            pc.cmds.positionSync.ignorePositionData = false;

                            completelyLoadedIn = true;
                            pc.cmds.completelyLoadedIn = true;

                            // The method group acts as the WaitUntil predicate, polled each frame
                            // until SpawnAIShips returns true.
                            yield return new WaitUntil(DMTeamManager.DMTM.SpawnAIShips);
                        } else {
                            RpcSetSyncProgress("Joining Crew", 0, 1f);
                            yield return LookForCaptainsShip(lpm.playerTeamNum, lpm.playerCaptainNum);

                            // Runs only if LookForCaptainsShip left a home ship. After a 1 s wait,
                            // the connection is dropped if that ship has vanished.
                            if (lpm.playerTeamNum > -1 && pc.originalHomeShip)
                            {
                                yield return new WaitForSeconds(1);

                                if (!pc.originalHomeShip)
                                {
                                    pc.connectionToClient.Disconnect();
                                }

                                shipManager playerShipSM = pc.originalHomeShip.GetComponent<shipManager>();
                                //wait for ship to not be fake
                                yield return new WaitUntil(() => !playerShipSM || playerShipSM.IsDone());

                                RpcRequestAirshipCompleteConfirmation(playerShipSM.gameObject);

                                yield return WaitForCheckIn();

                                if (!pc.originalHomeShip)
                                {
                                    pc.connectionToClient.Disconnect();
                                }

                                // One AI gunner is removed from the home ship as this crew member
                                // joins it.
                                playerShipSM.RemoveAIGunner();

                                GMData.GameTeamData gdta = GMData.GMDataScript.teamData[lpm.playerTeamNum];
                                // An originalSpawnID above -1 means a spawn point was recorded for
                                // the team, so it is sent to the client.
                                if (gdta.originalSpawnID > -1) {
                                    RpcDesignateOriginalSpawnPoint(gdta.originalSpawnX, gdta.originalSpawnY, gdta.originalSpawnID);
                                }
                                if (GMData.GMDataScript.allowExtraction) {
                                    Vector2Int extractionPoint = GMData.GMDataScript.teamData[lpm.playerTeamNum].extractionPoint;
                                    RpcSendExtractionPoint(extractionPoint.x, extractionPoint.y);
                                }

                                SyncContracts();
                            }

                            completelyLoadedIn = true;
                            pc.cmds.completelyLoadedIn = true;
                        }
                    }
                    break;
                }

                case 1:
                {
                    // During an active siege the player joins as crew, much as in mode 0. Here,
                    // though, completelyLoadedIn is set before the ship confirmation rather than
                    // after it.
                    if (GMData.GMDataScript.activeSiege) {
                        RpcSetSyncProgress("Joining Crew", 0, 1f);
                        yield return LookForCaptainsShip(lpm.playerTeamNum, lpm.playerCaptainNum);

                        completelyLoadedIn = true;
                        pc.cmds.completelyLoadedIn = true;

                        if (lpm.playerTeamNum > -1 && pc.originalHomeShip)
                        {
                            yield return new WaitForSeconds(1);

                            if (!pc.originalHomeShip)
                            {
                                pc.connectionToClient.Disconnect();
                            }

                            shipManager playerShipSM = pc.originalHomeShip.GetComponent<shipManager>();
                            //wait for ship to not be fake
                            yield return new WaitUntil(() => !playerShipSM || playerShipSM.IsDone());

                            RpcRequestAirshipCompleteConfirmation(playerShipSM.gameObject);

                            yield return WaitForCheckIn();

                            if (!pc.originalHomeShip)
                            {
                                pc.connectionToClient.Disconnect();
                            }

                            playerShipSM.RemoveAIGunner();
                        }
                    } else {
                        RpcSetSyncProgress("Looking For Location", 0, 1f);

                        int teamNumber = lpm.playerTeamNum;

                        List<CellData> availableCells = new List<CellData>();

                        int count = 0;
                        int passes = 0;

                        // Asks for fort spawn cells once per fixed update, passing a growing pass
                        // count, until at least one cell comes back. The loop has no upper bound
                        // on passes.
                        while (count < 1) {
                            availableCells = CellManager.cellManager.GetSiegeFortSpawnCells(passes, lpm, lpm.selectedSiegeShip);
                            count = availableCells.Count();
                            yield return new WaitForFixedUpdate();
                            passes += 1;
                        }

                        RpcSetSyncProgress("Building Siege Fort", 0, 1f);

                        CellData.ExpeditionSiege spawnSiege = null;

                        shipManager newFort = null;
                        do {
                            // Random.Range with int arguments excludes the upper bound, so the
                            // index falls in 0..count-1. A failed spawn waits 1 s and picks a cell
                            // again.
                            CellData selectedCell = availableCells[Random.Range(0, count)];
                            spawnSiege = selectedCell.expeditionSieges[0];

                            pc.cmds.positionSync.SnapToPosition(spawnSiege.fortressSpawn.position, Quaternion.identity);

                            // On a server without a local client, the player is also summoned to
                            // the snapped position by RPC.
                            if (!isClient) {
                                RpcSummonPlayer(pc.transform.position);
                            }

                            yield return new WaitForSeconds(0.5f);

                            newFort = selectedCell.SpawnSiegeFort(teamNumber, pc);

                            if (!newFort) {
                                yield return new WaitForSeconds(1);
                            }
                        } while (!newFort);

                        newFort.ServerBuffShip(1, 0, 1.5f);

                        yield return new WaitUntil(() => newFort.IsDone());

                        RpcRequestAirshipCompleteConfirmation(newFort.gameObject);

                        yield return WaitForCheckIn();

                        // The fort's cost is cleared, and two AI gunners are added once the client
                        // has confirmed the fort.
                        newFort.sProps.ClearShipCost();

                        newFort.AddAIGunner();
                        newFort.AddAIGunner();
                        shipManager sm = newFort;
                        // With a saved ship that was selected for the siege, the personal ship is
                        // built at the siege's ship spawn and becomes the team's flagship. sm is
                        // then switched to it, so it, rather than the fort, becomes the home ship.
                        if (lpm.playerShip != null && lpm.selectedSiegeShip) {
                            RpcSetSyncProgress("Building Your Ship", 0, 1f);

                            GameObject newShip = AirshipGenerator.AsyncFileToShip(lpm.playerShip, spawnSiege.shipSpawn.position, Quaternion.identity, cmds, 5, lpm.playerTeamNum, false);
                            shipManager newSipSM = newShip.GetComponent<shipManager>();

                            pc.cmds.SetShipPilot(newShip, true);

                            GMData.GMDataScript.teamData[lpm.playerTeamNum].originalFlagShip = newSipSM;
                            GMData.GMDataScript.teamData[lpm.playerTeamNum].flagShip = newSipSM;

                            pc.cmds.SetShipPilot(newShip, true);

                            sm = newSipSM;
                            yield return new WaitUntil(() => newSipSM.IsDone());

                            RpcRequestAirshipCompleteConfirmation(newSipSM.gameObject);

                            yield return WaitForCheckIn();

                            newSipSM.AddAIGunner();
                            newSipSM.AddAIGunner();

                            if (newSipSM.skullBounty) {
                                GMData.GMDataScript.teamData[lpm.playerTeamNum].SetTeamSkullBounty();
                            }
                            
                            newSipSM.sProps.ClearShipCost();
                        }

                        // Both homeShip and originalHomeShip point at the fort or at the personal
                        // ship.
                        pc.homeShip = pc.originalHomeShip = sm;

                        RpcReleaseAllPlayers(GMData.GMDataScript.matchTime);

                        RpcFinishResync(pc.originalHomeShip.gameObject);

                        pc.cmds.RpcLinkPlayers(lpm.gameObject, pc.gameObject);

                        completelyLoadedIn = true;
                        pc.cmds.completelyLoadedIn = true;
                    }
                    break;
                }
                default: {
                    break;
                }
            }
        }

        // Only values above -1 are sent.
        if (GMData.GMDataScript.bonusActivity > -1) {
            RpcSyncBonusInfluenceActivity(GMData.GMDataScript.bonusActivity);
        }

        // The null-conditional operator passes null when no pirate king is set.
        RpcSyncPirateKing(GMData.GMDataScript.pirateKing?.gameObject);

        // Each team's placed captain and crew pings are sent again, with a 0.1 s pause per team.
        if (pc.hpModule.team > -1) {
            for (int i = 0; i < GMData.GMDataScript.teamData.Length; i++) {
                GMData.GameTeamData team = GMData.GMDataScript.teamData[i];
                if (team.captainPingPlaced) {
                    RpcSyncIssuedPing(team.captainPingLocation, team.captainPingType, true, i);
                }
                if (team.crewPingPlaced) {
                    RpcSyncIssuedPing(team.crewPingLocation, team.crewPingType, false, i);
                }

                yield return new WaitForSeconds(.1f);
            }
        }

        // ClearDontDeleteShip is called last, after every mode-specific branch has finished.
        ClearDontDeleteShip();
    }
}
