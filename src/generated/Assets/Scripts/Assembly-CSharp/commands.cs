/*
 * Networked per-player command relay: each Command runs on the server for one client's request,
 * applies it there where needed, and passes it on through a matching ClientRpc, with early returns
 * so the host or the sending side does not apply the same change twice. Drone swarms use this for
 * deployment, targeting, firing and reversing. When a player joins, SyncExistingAirship and
 * SyncPlayerHitpoints replay existing ships and players to that connection one fixed step at a
 * time. WaitForCheckIn then holds the sync until the client answers through CmdReconnectCheckIn,
 * with the reconnectCheckIn and badCheckIn flags shared between them. Team assignment and cleanup
 * on destroy are also here.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using System.Linq;
using System;
using Unity;

public partial class commands : NetworkBehaviour {

    private List<projectile> projectiles = new List<projectile>();
    private ushort MaskPart = 11, ShowPart = 21;

    /// <summary>
    /// Returns early where ClientHasAuthority() is true, so that side keeps its own target; a
    /// destroyed ship ends the call before any part lookup.
    /// </summary>
    [ClientRpc]
    public void RpcSyncDroneSwarmTarget(GameObject ship, ushort p, GameObject targetShip, ushort targetPart) {
        if (!ship) {
            return;
        }
        if (ClientHasAuthority()) {
            return;
        }
        GetPartFromShip(ship, p).GetComponent<DroneSwarm>().SyncTarget(targetShip, targetPart);
    }

    /// <summary>
    /// Broadcasts first and then deploys on the server; RpcDeployDrone returns on the server, so
    /// the host deploys only once, here.
    /// </summary>
    [Command]
    public void CmdDeployDrone(GameObject ship, ushort p, byte droneIndex, Vector3 normal) {
        RpcDeployDrone(ship, p, droneIndex, normal);
        GetPartFromShip(ship, p).GetComponent<DroneSwarm>().DeployDrone(droneIndex, normal);
    }

    [ClientRpc]
    private void RpcDeployDrone(GameObject ship, ushort p, byte droneIndex, Vector3 normal) {
        if (isServer) {
            return;
        }
        if (!ship) {
            return;
        }
        GetPartFromShip(ship, p).GetComponent<DroneSwarm>().DeployDrone(droneIndex, normal);
    }

    /// <summary>
    /// Replies only to the requesting user through onlyThisUser. For ships, both targetShip and
    /// subTarget must exist; for airmen, the target object is sent with part 0. If there is no
    /// target, or the target type is any other value, nothing is sent back and the drone is not
    /// deployed on that client.
    /// </summary>
    [Command]
    private void CmdRequestTarget(GameObject ship, ushort p, byte droneIndex) {
        DroneSwarm ds = GetPartFromShip(ship, p).GetComponent<DroneSwarm>();
        switch (ds.targetType) {
            case DroneSwarm.DroneSwarmTargetType.ships:
                if (ds.targetShip && ds.subTarget) {
                    // The target is sent before the deploy call, so in send order the client holds
                    // the target before its drone deploys.
                    onlyThisUser.RpcSyncDroneSwarmTarget(ship, p, ds.targetShip.gameObject, ds.subTarget.partNum);
                    onlyThisUser.RpcDeployDrone(ship, p, droneIndex, ds.drones[droneIndex].normal);
                }
                break;
            case DroneSwarm.DroneSwarmTargetType.airmen:
                if (ds.target) {
                    onlyThisUser.RpcSyncDroneSwarmTarget(ship, p, ds.target, 0);
                    onlyThisUser.RpcDeployDrone(ship, p, droneIndex, ds.drones[droneIndex].normal);
                }
                break;
        }
    }

    [ClientRpc]
    public void RpcSyncInstallationShip(GameObject ship) {
        shipManager sm = ship.GetComponent<shipManager>();
        GMData.GMDataScript.AddInstallationShip(sm);
    }

    /// <summary>
    /// If the ship has not finished building, the defend order is queued through SubscribeFinalize
    /// and runs once the ship finalizes, not dropped.
    /// </summary>
    [ClientRpc]
    public void RpcSyncCellDefense(GameObject ship, int cellLocationX, int cellLocationY) {
        if (isServer) {
            return;
        }
        shipManager sm = ship.GetComponent<shipManager>();
        if (sm.IsDone()) {
            AutoPilot.AIDefendCell(sm, new Vector2Int(cellLocationX, cellLocationY));
        } else {
            sm.SubscribeFinalize(() => AutoPilot.AIDefendCell(sm, new Vector2Int(cellLocationX, cellLocationY)));
        }
    }

    [ClientRpc]
    private void RpcSyncBuff(GameObject ship, float damageMult, int effect, float hpMult) {
        ship.GetComponent<shipManager>().ApplyBuffClient(damageMult, effect, hpMult);
    }

    [ClientRpc]
    private void RpcSyncBounty(GameObject ship, int bounty) {
        ship.GetComponent<shipManager>().AddClientBounty(bounty, 0);
    }

    /// <summary>
    /// Iterates over a copy of readyGamePlayerList, so players added or removed during the yields
    /// do not break the loop. It skips this connection's own player and sends hp, tool, equipment
    /// and cell for every other player. It waits one fixed step per player to spread the RPCs out.
    /// </summary>
    private IEnumerator SyncPlayerHitpoints() {
        List<GameObject> playerFetch = new List<GameObject>(DMTeamManager.DMTM.readyGamePlayerList);
        foreach (GameObject go in playerFetch) {
            if (go && go != pc.gameObject) { //owner determines state when a client joins, and this isn't the client
                playerHP hpm = go.GetComponent<playerHP>();
                if (hpm) {
                    RpcSyncHP(go, hpm.hp);
                    // A local player's tool comes from the live active tool; a remote one comes
                    // from its tpam mirror. A result of -1 means no tool, so RpcSyncTool gets
                    // false.
                    int toolNum = hpm.isLocalPlayer ? (hpm.pc.activeTool ? hpm.pc.activeTool.toolID : -1) : hpm.pc.tpam.activeToolID;
                    int equipNum = hpm.isLocalPlayer ? hpm.pc.inventory.equipedEquipment : hpm.pc.tpam.equipedEquipment;
                    RpcSyncTool(go, toolNum > -1, toolNum, equipNum);
                    commands thisPlayer = hpm.pc.cmds;
                    int x = thisPlayer.cell.x;
                    int y = thisPlayer.cell.y;
                    RpcSyncCell(go, x, y);
                    // The auxiliaryCommands object is moved to the same cell as its player.
                    RpcSyncCell(thisPlayer.auxiliaryCommands.gameObject, x, y);
                    yield return new WaitForFixedUpdate();
                }
            }
        }
    }

    /// <summary>
    /// Makes the joining connection an observer before any RPC references the ship. With syncShip
    /// false, the ship is placed at a spawn point chosen by i modulo the spawn count, with identity
    /// rotation: i=5 with 3 points gives point 2. Only with syncShip true does the live transform
    /// and SyncShipState get sent.
    /// </summary>
    private IEnumerator SyncExistingAirship(shipManager sm, int i, int batchSize, int batchClumpSize, bool syncShip = true) {
        sm.GetComponent<NetworkIdentity>().AddObserver(pc.connectionToClient);
        Vector3 pos;
        Quaternion rot;
        if (syncShip) {
            pos = sm.transform.position;
            rot = sm.transform.rotation;
        } else {
            pos = GMData.GMDataScript.spm.spawnPoints[i % GMData.GMDataScript.spm.spawnPoints.Length].transform.position;
            rot = Quaternion.identity;
        }

        RpcBuildAirship(sm.gameObject, rot, pos, sm.sProps.buildInstructions.save, sm.sProps.buildInstructions.ai, sm.spawnedOnTeam);

        RpcSetPilot(sm.gameObject, sm.pilot);

        // Cosmetics are sent only when at least one colour swap was applied.
        if (sm.colorSwapsApplied.Length > 0) {
            RpcSetShipCosmetics(sm.gameObject, sm.colorSwapsApplied);
        }

        RpcFirstSetShipTeam(sm.gameObject, sm.team);

        if (sm.everHadABounty) {
            RpcSyncBounty(sm.gameObject, sm.bounty);
        }

        if (sm.sProps.installationShip) {
            RpcSyncInstallationShip(sm.gameObject);
        }

        if (sm.aiBrain) {
            if (sm.aiBrain.defendCell) {
                RpcSyncCellDefense(sm.gameObject, sm.aiBrain.cellToDefend.x, sm.aiBrain.cellToDefend.y);
            }
            if (sm.aiBrain.shipToAttack) {
                RpcSyncShipAttackTarget(sm.gameObject, sm.aiBrain.shipToAttack.gameObject);
            }
        }

        RpcSyncBuff(sm.gameObject, sm.dmgBuff, sm.buffEffect, sm.hpBuff);
        // Orders are sent only when they differ from freeFire.
        if (sm.crewOrders != shipManager.CrewOrders.freeFire) {
            sm.RpcSyncOrders((int)sm.crewOrders);
        }
        if (sm.siegeShip && lpm.GetGameMode() == 1) {
            RpcSyncSiegeShip(sm.gameObject);
        }

        // The client checks in only after combinesComplete. A failed check-in is logged, but the
        // sync still continues to SyncShipState.
        RpcRequestAirshipCompleteConfirmation(sm.gameObject);
        yield return WaitForCheckIn();
        if (badCheckIn) {
            Debug.Log(pc.hpModule.name + " failed a check in after build");
        }
        if (syncShip) {
            yield return SyncShipState(sm, batchSize, batchClumpSize);
        }
    }

    /// <summary>
    /// Reverses on each receiver except where ClientHasAuthority() is true.
    /// </summary>
    [ClientRpc]
    private void RpcReverseDrone(GameObject ship, ushort p) {
        //server local player
        if (ClientHasAuthority()) {
            return;
        }

        if (!ship) {
            return;
        }

        GetPartFromShip(ship, p).GetComponent<Drone>().Reverse();
    }

    /// <summary>
    /// Sends to clients first; the server then reverses the drone itself unless
    /// ClientHasAuthority() is true.
    /// </summary>
    [Command]
    public void CmdReverseDrone(GameObject ship, ushort p) {
        RpcReverseDrone(ship, p);
        //server local player
        if (ClientHasAuthority()) {
            return;
        }

        GetPartFromShip(ship, p).GetComponent<Drone>().Reverse();
    }

    /// <summary>
    /// On the server, effects play here only when the server is also a client and this object is
    /// not its local player. The hit point goes through ApplyCellShift before it is used.
    /// </summary>
    [Command]
    public void CmdFireDrone(GameObject ship, ushort p, int droneIndex, Vector3 hitPoint) {
        RpcFireDrone(ship, p, droneIndex, hitPoint);
        var authority = isLocalPlayer;
        if (!authority && isClient) {
            hitPoint = ApplyCellShift(hitPoint);
            GetPartFromShip(ship, p).GetComponent<DroneSwarm>().drones[droneIndex].FireEffects(hitPoint);
        }
    }

    [ClientRpc]
    private void RpcFireDrone(GameObject ship, ushort p, int droneIndex, Vector3 hitPoint) {
        //client local player
        if (isLocalPlayer) {
            return;
        }

        if (!ship) {
            return;
        }

        hitPoint = ApplyCellShift(hitPoint);
        GetPartFromShip(ship, p).GetComponent<DroneSwarm>().drones[droneIndex].FireEffects(hitPoint);
    }

    /// <summary>
    /// Clears both flags, then waits in rounds of about 10 seconds counted in fixedDeltaTime steps;
    /// at 0.02 that is 500 steps. Each timeout sets badCheckIn, asks all clients to check in again
    /// and starts a new round. The only exit is reconnectCheckIn, so badCheckIn stays true after a
    /// late success.
    /// </summary>
    private IEnumerator WaitForCheckIn() {
        reconnectCheckIn = false;
        badCheckIn = false;
        while (true) {
            for (float t = 0f; t < 10f; t += Time.fixedDeltaTime) {
                yield return new WaitForFixedUpdate();
                if (reconnectCheckIn) {
                    yield break;
                }
            }
            badCheckIn = true;
            RpcGenericConfirmation();
            Debug.Log(pc.hpModule.alias + " failed to check in, trying again");
        }
    }

    [ClientRpc]
    private void RpcGenericConfirmation() {
        // Starts the check-in path GenericCheckIn -> CmdReconnectCheckIn on each client.
        StartCoroutine(GenericCheckIn());
    }

    private IEnumerator GenericCheckIn() {
        yield return new WaitUntil(() => playercontrol.localPC != null);
        pc.cmds.CmdReconnectCheckIn();
    }

    [ClientRpc]
    private void RpcRequestAirshipCompleteConfirmation(GameObject ship) {
        StartCoroutine(WaitUntilShipComplete(ship));
    }

    [Command]
    private void CmdReconnectCheckIn() {
        // Sets the flag on onlyThisUser, so a WaitForCheckIn loop sees it only when it runs on
        // that instance.
        onlyThisUser.reconnectCheckIn = true;
    }

    private IEnumerator WaitUntilShipComplete(GameObject ship) {
        // A destroyed ship also ends the wait, so the check-in is still sent.
        yield return new WaitUntil(() => !ship || ship.GetComponent<shipManager>().combinesComplete);
        pc.cmds.CmdReconnectCheckIn();
    }

    /// <summary>
    /// Skipped on a server without a client. Reactivates an inactive object and maps the team
    /// through AlterTeam before applying it.
    /// </summary>
    [ClientRpc]
    public void RpcSetPlayerTeam(GameObject player, GameObject lobbyPlayer, int team, int crew, bool captain, bool mod, int[] cosmetics, string alias, ulong clanID) {
        if (isServer && !isClient) {
            return;
        }
        if (!gameObject.activeSelf) {
            gameObject.SetActive(true);
        }
        team = GMData.GMDataScript.AlterTeam(team);
        SetPlayerTeam(player, lobbyPlayer, team, crew, captain, mod, cosmetics, alias, clanID);
    }

    [ClientRpc]
    private void RpcSendExtractionPoint(int x, int y) {
        if (GMData.GMDataScript.md.allowEdgeExtraction) {
            Vector2Int extraction = new Vector2Int(x, y);
            Debug.Log("Extraction at: " + extraction);
            extractionPoint = extraction;
            GameObject go = Instantiate(GMData.GMDataScript.extractionBeaconPrefab);
            // Beacon offset is 1024 units per cell from the current cell at height 150. For x=5
            // with the current cell's x=3, it sits at 2048 on the x axis.
            Vector3 corr = new Vector3(1024 * (x - CellManager.cellManager.currentCell.x), 150, 1024 * (y - CellManager.cellManager.currentCell.y));
            go.transform.position = corr;
            UI_HUDManager.HUDCanvas.AddCompassMarker(0, new UI_HUDManager.CompassMarker(new Vector2Int(x, y), Vector3.zero), "", true, true, true);
        } else {
            // When edge extraction is off, a blank marker is added.
            UI_HUDManager.HUDCanvas.AddCompassMarker(0, new UI_HUDManager.CompassMarker(), "", false, true, false);
        }
    }

    /// <summary>
    /// Removes the scoreboard entry and re-sorts. On an active server it also destroys the helper
    /// command objects and drops this player from the ready list. A held dontDeleteShip is passed
    /// on through FindNewAirshipOwner.
    /// </summary>
    void OnDestroy() {
        if (GMData.GMDataScript && scp) {
            Destroy(scp.gameObject);
            GMData.GMDataScript.ResortScoreboard();
        }
        if (onlyThisUser && NetworkServer.active) {
            Destroy(onlyThisUser.gameObject);
        }
        if (auxiliaryCommands && NetworkServer.active) {
            Destroy(auxiliaryCommands.gameObject);
        }
        if (DMTeamManager.DMTM && NetworkServer.active) {
            DMTeamManager.DMTM.readyGamePlayerList.Remove(gameObject);
        }
        if (dontDeleteShip) {
            AirshipGenerator.FindNewAirshipOwner(dontDeleteShip, null);
        }
    }

    [NonSerialized]
    public int ownerDifficulty = 1;
    public int requestedRedeployRegion = -1;

    /// <summary>
    /// A null player is logged and ignored. The steamId is copied only when neither the lobby
    /// player nor this player is local.
    /// </summary>
    private void SetPlayerTeam(GameObject player, GameObject lobbyPlayer, int team, int crew, bool captain, bool mod, int[] cosmetics, string alias, ulong clanID) {
        if (!player) {
            Debug.Log("Error: Set null player's team");
            return;
        }
        playerHP thisPhp = player.GetComponent<playerHP>();
        lobbyPlayerManager lpm = null;
        if (lobbyPlayer) {
            lpm = lobbyPlayer.GetComponent<lobbyPlayerManager>();
        }
        if (lpm) {
            thisPhp.pc.cmds.lpm = lpm;
            if (!(lpm.isLocalPlayer || thisPhp.isLocalPlayer)) {
                thisPhp.steamId = lpm.steamID;
            }
            lpm.ClearScp();
        }
        thisPhp.cosmeticLoadout = QuestManager.IntToCosmeticLoadout(cosmetics);
        thisPhp.SetTeam(team, crew, captain, mod);
        thisPhp.clanId = clanID;
        thisPhp.SetAlias(alias);
        // A team of -1 means no team, and it must not index teamData.
        if (team > -1) {
            GMData.GMDataScript.teamData[team].AddPlayerToTeam(thisPhp);
        }
        GMData.GMDataScript.UpdatePlayerScoreboardData(thisPhp, thisPhp.pc.cmds.scp);
        thisPhp.pc.cmds.scp.gameObject.SetActive(true);
        if (!thisPhp.isLocalPlayer) {
            // Remote players who are alive and on a team are revived, and their tpam is disabled
            // with true. Remote players at 0 hp or below get false.
            if (thisPhp.hp > 0 && thisPhp.team > -1) {
                thisPhp.dead = false;
                thisPhp.pc.tpam.Disable(true);
            } else if (thisPhp.hp <= 0) {
                thisPhp.pc.tpam.Disable(false);
            }
            if (playercontrol.localPC && GMData.GMDataScript.matchStarted && team == playercontrol.localPC.hpModule.team) {
                NotificationCenter.Notify(alias + " has joined your crew.");
            }
        }
        if (player == playercontrol.localPC.gameObject) {
            DMManager.mainMenu.GetComponent<DMManager>().configureForBattle();
        }
    }

    /// <summary>
    /// Both this object and pc.cmds are marked loaded. Only non-server receivers set the match
    /// flags and copy mt into matchTime and lastContractAbandonTime, so their clocks start from the
    /// server's value.
    /// </summary>
    [ClientRpc]
    public void RpcReleaseAllPlayers(float mt) {
        completelyLoadedIn = true;
        pc.cmds.completelyLoadedIn = true;
        if (!isServer) {
            DMTeamManager.DMTM.matchBegun = true;
            GMData.GMDataScript.matchStarted = true;
            GMData.GMDataScript.lastContractAbandonTime = GMData.GMDataScript.matchTime = mt;
        }
    }
    [ClientRpc]
    public void RpcSyncStormState(ulong test) {
    }
}
