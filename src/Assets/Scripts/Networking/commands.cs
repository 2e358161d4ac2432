/*
 * Carries player actions and shared world changes between the server and the clients of a
 * networked match, as one part of the commands component on each player. Most actions follow one
 * pattern: a wrapper or client calls a [Command] that runs on the server, and the server relays it
 * with a matching [ClientRpc]. isLocalPlayer, isServer and authority checks then skip the copies
 * that have already applied the change. Positions sent across the network pass through
 * ApplyCellShift, which offsets them by 1024 units for each cell of difference between this
 * player's cell and the receiver's current cell. Longer jobs, such as cell tree syncs and kicks,
 * run as coroutines that space their messages out over time.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public partial class commands : NetworkBehaviour
{
    /// <summary>
    /// Runs on the server. The Rpc goes out first so clients see the grip change. The server
    /// applies the grip itself only for remote players, because the host's own player has already
    /// changed it locally. Nothing is applied when pc.tpam is missing.
    /// </summary>
    [Command]
    void CmdAdjustGrip(bool grip, int tool)
    { //generic grip ownership transfer

        RpcAdjustGrip(grip, tool);
        if (!isLocalPlayer && pc.tpam) {
            pc.tpam.rightHandGrip(grip, tool);
            //right hand uses tool,, but grip needs handling too..
        }

    }
    [ClientRpc]
    void RpcAdjustGrip(bool grip, int tool)
    { //generic grip ownership transfer, and attack rpc
        // The sending client already changed its grip, and the host changed it in the command, so
        // only other pure clients act here.
        if (!isLocalPlayer && !isServer && pc.tpam) {
            pc.tpam.rightHandGrip(grip, tool);
        }
    }
    /// <summary>
    /// Unlike the grip relay, this applies to whichever player object is passed, including the
    /// local one, so it overwrites any grip the receiver predicted locally. An equipment value of
    /// -1 or below leaves equipment unchanged.
    /// </summary>
    [ClientRpc]
    void RpcSyncTool(GameObject player, bool grip, int tool, int equipment)
    { //sends our true tool to the client, and undoes the illusion in the target
        if (player && player.GetComponent<playercontrol>().tpam) {
            player.GetComponent<playercontrol>().tpam.rightHandGrip(grip, tool);
            if (equipment > -1) {
                player.GetComponent<playercontrol>().tpam.EquipEquipment(equipment, true);
            }
        }
    }

    /// <summary>
    /// Only asks the server to relay the attack; the Rpc skips this player's own client.
    /// </summary>
    public void PrimaryAttack()
    {
        CmdPrimaryAttack();
    }

    /// <summary>
    /// Uses the same relay order as CmdAdjustGrip: Rpc first, then a server-side play for remote
    /// players only.
    /// </summary>
    [Command]
    void CmdPrimaryAttack()
    {
        RpcPrimaryAttack();
        if (!isLocalPlayer && pc.tpam) {
            pc.tpam.PrimaryAttack();
        }
        // Attacks made while hpModule reports dead still go through; they are only logged with
        // alias and id.
        if(pc.hpModule.dead) { Debug.Log(pc.hpModule.alias + " attacked while dead " + pc.hpModule.steamId); }
    }

    [ClientRpc]
    void RpcPrimaryAttack()
    {
        if (!isLocalPlayer && !isServer && pc && pc.tpam) {
            pc.tpam.PrimaryAttack();
        }
    }

    /// <summary>
    /// targetPoint is in this player's cell coordinates, and each receiver shifts it into its own
    /// cell before aiming.
    /// </summary>
    public void FireRevolver(Vector3 targetPoint)
    {
        CmdFireRevolver(targetPoint);
    }

    [Command]
    void CmdFireRevolver(Vector3 targetPoint)
    {
        RpcFireRevolver(targetPoint);
        if (!isLocalPlayer && pc.tpam) {
            // Worked example: this player's cell is (3,2) and the server's current cell is (2,2),
            // so a target at x 100 becomes 100 + 1024 = 1124, and z is unchanged.
            targetPoint = ApplyCellShift(targetPoint);
            pc.tpam.FireRevolver(targetPoint);
        }
        if (pc.hpModule.dead) { Debug.Log(pc.hpModule.alias + " attacked while dead " + pc.hpModule.steamId); }
    }

    [ClientRpc]
    void RpcFireRevolver(Vector3 targetPoint)
    {
        if (!isLocalPlayer && !isServer && pc.tpam) {
            targetPoint = ApplyCellShift(targetPoint);
            pc.tpam.FireRevolver(targetPoint);
        }

    }

    /// <summary>
    /// The host returns early from these escort RPCs. The target position is shifted with
    /// cmds.ApplyCellShift, while the artifact position below uses ApplyCellShiftServer, which
    /// reads cmds.cell instead of this object's cell.
    /// </summary>
    [ClientRpc]
    public void RpcSetEscortTargetPosition(Vector3 p)
    {
        if (isServer) { return; }
        p = cmds.ApplyCellShift(p);
        GMData.GMDataScript.SetEscortArtifactTargetPosition(p);
    }

    [ClientRpc]
    public void RpcSetEscortPosition(Vector3 p)
    {
        if (isServer) { return; }
        p = ApplyCellShiftServer(p);
        GMData.GMDataScript.SetEscortArtifactPosition(p);
    }

    [ClientRpc]
    public void RpcDeliverEscort()
    {
        if (isServer) { return; }
        GMData.GMDataScript.escortArtifact.DeliverArtifact();
    }

    /// <summary>
    /// This call has no isServer check, so progress is applied on every receiver, the host
    /// included.
    /// </summary>
    [ClientRpc]
    public void RpcUpdateEscortProgress(float p)
    {
        GMData.GMDataScript.escortArtifact.NotifyOfProgress(p);
    }

    public void ToggleVisibility(bool state)
    {
        CmdToggleVisibility(state);
    }

    /// <summary>
    /// Remote copies of this player call pc.tpam.Disable(state). The owner is skipped on the
    /// server, and both the owner and the host are skipped in the Rpc.
    /// </summary>
    [Command]
    void CmdToggleVisibility(bool state)
    {
        RpcToggleVisibility(state);
        if (!isLocalPlayer) {
            pc.tpam.Disable(state);
        }
    }

    [ClientRpc]
    void RpcToggleVisibility(bool state)
    {
        if (!isLocalPlayer && !isServer) {
            pc.tpam.Disable(state);
        }

    }

    /// <summary>
    /// Both parts must be free: if either JointLinker is already connected, nothing changes and
    /// nothing is relayed. The Rpc is sent only when CreateLink reports success, so clients never
    /// get a link that the server did not make.
    /// </summary>
    [Command]
    public void CmdLinkJoints(GameObject ship1, ushort part1, GameObject ship2, ushort part2)
    {
        JointLinker A = GetPartFromShip(ship1, part1).GetComponent<JointLinker>();
        JointLinker B = GetPartFromShip(ship2, part2).GetComponent<JointLinker>();
        if(A.connected || B.connected) { return; } //don't connect on double eject
        if(!A.CreateLink(B)) { return; } //don't keep info of how to connect to / from unlinked
        RpcLinkJoints(ship1, part1, ship2, part2);
    }

    [ClientRpc]
    public void RpcLinkJoints(GameObject ship1, ushort part1, GameObject ship2, ushort part2)
    { //there ARE instances where clients actually DO desync and need to be prompted to do the right thing
        if (isServer) { return; }
        // Uses the Safe lookup with null-conditional GetComponent. A client that lacks either ship
        // logs the problem and returns instead of throwing.
        JointLinker A = GetPartFromShipSafe(ship1, part1)?.GetComponent<JointLinker>();
        JointLinker B = GetPartFromShipSafe(ship2, part2)?.GetComponent<JointLinker>();
        if (!A || !B) {
            Debug.Log("Missing ship in link");
            return;
        }
        A.CreateLink(B);
    }
    [ClientRpc]
    public void RpcSyncSlave(GameObject slave, GameObject master, int depth)
    {
        // A null master clears the relation by hand, resetting master, slavedControls and
        // slaveDepth instead of calling Enslave. All of this is skipped where cmds is the local
        // player.
        if (!cmds.isLocalPlayer) {
            shipManager sm = slave.GetComponent<shipManager>();
            if (master) {
                shipManager M = master.GetComponent<shipManager>();
                sm.Enslave(M);
                sm.slaveDepth = depth;
            } else {
                sm.master = null;
                sm.slavedControls = false;
                sm.slaveDepth = 0;
            }
        }
    }

    [Command]
    public void CmdEjectJoints(GameObject ship)
    { //give command to commands of player that should own this, ideally
        // The server ejects for every caller, host included. The null-conditional skips a missing
        // ship, but the Rpc is still sent.
        ship?.GetComponent<shipManager>().EjectJoints();
        RpcEjectJoints(ship);
    }

    [ClientRpc]
    public void RpcEjectJoints(GameObject ship)
    {
        if(!isServer) {
            ship?.GetComponent<shipManager>().EjectJoints();
        }
    }

    [Command]
    public void CmdEjectJoint(GameObject ship, ushort p)
    { //give command to commands of player that should own this, ideally
        // The server skips its own eject for the host's own player. The Rpc then ejects on every
        // receiver where this object is not the local player.
        if(!isLocalPlayer) { GetPartFromShip(ship, p).GetComponent<JointLinker>().Eject(); }
        RpcEjectJoint(ship, p);
    }

    [ClientRpc]
    public void RpcEjectJoint(GameObject ship, ushort p)
    {
        if (!isLocalPlayer) {
            GetPartFromShip(ship, p).GetComponent<JointLinker>().Eject();
        }
    }

    /// <summary>
    /// Synthesizers are looked up by cell grid coordinates, and the host skips them. t is passed
    /// unchanged to ActivateSynthesizer.
    /// </summary>
    [ClientRpc]
    public void RpcSetActiveSynthesizer(int x, int y, float t)
    {
        if (isServer) { return; }
        CellManager.cellManager.GetCellData(x, y).synthesizer.ActivateSynthesizer(t);
    }

    [ClientRpc]
    public void RpcDeactivateSynthesizer(int x, int y)
    {
        if (isServer) { return; }
        CellManager.cellManager.GetCellData(x, y).synthesizer.UnlockSynthesizer();
    }

    [ClientRpc]
    public void RpcSetSynthesizerController(GameObject ship)
    {
        if (isServer) { return; }
        // Clients with no active synthesizer ignore the controller change.
        if (GMData.GMDataScript.activeSynthesizer) {
            GMData.GMDataScript.activeSynthesizer.SetControllingShip(ship);
        }

    }

    [Command]
    public void CmdSetShipTeam(GameObject ship)
    {
        //register it on server
        if (!ship) { return; }
        // The server gives the ship the sender's team, which later server-side checks such as
        // factory claims read. It then mirrors the team to clients.
        ship.GetComponent<shipManager>().team = pc.hpModule.team;
        //now factories can be claimed by the right team!
        RpcSetShipTeam(ship);
    }
    [ClientRpc]
    public void RpcSetShipTeam(GameObject ship)
    {
        //set it for local clients. Both places to avoid ho
        if (!ship) {
            // If the ship has not spawned on this client, it requests a ship update with an
            // invalid id instead of setting the team.
            CmdRequestShipUpdate(NetworkInstanceId.Invalid);
            return;
        }
        ship.GetComponent<shipManager>().team = pc.hpModule.team;
    }

    [Command]
    public void CmdKickCrewMember(GameObject player)
    {
        //ensure server-side validation of permission to kick
        playerHP kickee = player.GetComponent<playerHP>();

        // The sender must be a captain on the kickee's team. The kickee must either be in the
        // sender's crew or be flagged canBeKicked by RpcCanBeKicked. Example: the captain of crew
        // 1 can kick a teammate from crew 2 only when that teammate is flagged.
        if (pc.hpModule.isCaptain && pc.hpModule.team == kickee.team && (pc.hpModule.crew == kickee.crew || kickee.pc.cmds.canBeKicked)) {
            // Game modes that forbid crew kicks still allow a flagged player to be kicked.
            if (!GMData.GameModeCanKickCrew(lpm.GetGameMode()) && !kickee.pc.cmds.canBeKicked) { return; }
            // The kick is recorded only when both crew and team are 0 or above; CmdSendCrewInvite
            // removes the record again.
            if (kickee.crew > -1 && kickee.team > -1) {
                DMTeamManager.DMTM.teamData.AddKickedCrew(kickee.steamId, kickee.team, kickee.crew);
            }
            //kick them f r g o n e
            kickee.pc.cmds.onlyThisUser.KickFromServer(); //needs commands from them for the Conn.Disconnect()
        }
    }

    [Command]
    public void CmdKickLobbyCrew(GameObject kickee)
    {
        lobbyPlayerManager kickeeLPM = kickee.GetComponent<lobbyPlayerManager>();
        // A lobby kick needs a matching team and captain slot, a kickee who is crew, and a sender
        // who is captain. The kickee then abandons their post through DMTeamManager.
        if (lpm.playerTeamNum == kickeeLPM.playerTeamNum && lpm.playerCaptainNum == kickeeLPM.playerCaptainNum && kickeeLPM.IsCrew() && lpm.IsCaptain()) {
            DMTeamManager.DMTM.abandonPost(kickee);
        }
    }

    public void KickFromServer() //called by those who have say over it (host and probably will have a per-match captain)
    {
        // The kick notice is sent first. The half-second wait in the coroutine lets that RPC go
        // out before the server closes the connection.
        RpcSelfKick(0);
        StartCoroutine(delayedKick());
    }

    IEnumerator delayedKick()
    {
        yield return new WaitForSeconds(0.5f);
        pc.connectionToClient.Disconnect();
    }

    [ClientRpc]
    void RpcSelfKick(int reason)
    {
        // dontRehost is set before the client returns to the hangar. Reason 0 means a kick and 1
        // means the captain left; any other value still returns to the hangar, but posts no chat
        // message.
        NetworkManager.singleton.GetComponent<lobbyOverrides>().dontRehost = true; //don't reconnect to this server, none of them want you here
        DMManager.mainMenu.toHangar();
        switch (reason) {
            case 0:
                ChatManager.chatManager.AddMessage("You have been kicked from the match.", null, Color.red);
                break;
            case 1:
                ChatManager.chatManager.AddMessage("Your captain has left the lobby.", null, Color.red);
                break;
        }
    }

    [ClientRpc]
    public void RpcCanBeKicked()
    {
        // Runs on every client. Each marks this player as kickable, but only the local captain of
        // the same team acts on it: with autoKickGriefingCrew on, that captain sends the kick
        // command, otherwise they get a prompt.
        canBeKicked = true;
        playerHP localHp = playercontrol.localPC.hpModule; //localhp tells us what to do!
        Debug.Log(this.name);
        if (pc.hpModule.team == localHp.team && localHp.isCaptain) {
            if (localHp.autoKickGriefingCrew) { //if autokick we prompt captain to do so
                ChatManager.chatManager.AddMessage(pc.hpModule.alias + " has done too much team damage and has been automatically kicked.", null, Color.red);
                localHp.pc.cmds.CmdKickCrewMember(this.gameObject);
            } else {
                ChatManager.chatManager.AddMessage(pc.hpModule.alias + " has done too much team damage. Right click this player on the scoreboard to kick.", null, Color.red);
            }
        }
    }

    [Command]
    public void CmdDestroyPoon2(GameObject ship, ushort p)
    {
        //await destruction authority rights!
        DestroyPoon2(ship, p);
    }
    /// <summary>
    /// Runs on the server: it relays first, then unparents the attaching projectile, kills its part
    /// and clears pooned. RpcDestroyPoon2 repeats the same steps in the same order on pure clients.
    /// </summary>
    public void DestroyPoon2(GameObject ship, ushort p)
    {
        RpcDestroyPoon2(ship, p);
        shipPart s = GetPartFromShip(ship, p);
        AttachingProjectile ap = s.GetComponent<AttachingProjectile>();
        ap.transform.parent = null;
        damageManager.instantKillPart(s);
        ap.pooned = false;
    }
    [ClientRpc]
    public void RpcDestroyPoon2(GameObject ship, ushort p)
    {
        if (isServer) { return; }
        shipPart s = GetPartFromShip(ship, p);
        AttachingProjectile ap = s.GetComponent<AttachingProjectile>();
        ap.transform.parent = null;
        damageManager.instantKillPart(s);
        ap.pooned = false;
    }

    [Command]
    public void CmdAttachToTree2(GameObject ship, ushort p, ushort x, ushort y, int treeID, Vector3 localPoint)
    {
        if (!isLocalPlayer) {
            pseudoTree pt = CellManager.cellManager.GetCellData(x, y).lc.AllTrees[treeID];
            AttachingProjectile ap = GetPartFromShip(ship, p).GetComponent<AttachingProjectile>();
            // lastTargetType 2 marks a tree target, beside 0 for a ship part and 1 for a null
            // target in CmdAttachHarpoon2. The tree is found by cell grid x, y and its index in
            // that cell's AllTrees.
            ap.lastTargetType = 2; //tree
            ap.ForceAttach(pt.gameObject, localPoint);
        }
        RpcAttachToTree2(ship, p, x, y, treeID, localPoint);
    }

    [ClientRpc]
    public void RpcAttachToTree2(GameObject ship, ushort p, ushort x, ushort y, int treeID, Vector3 localPoint)
    {
        // The client with authority and the host skip this. An inactive projectile first has its
        // recoil started and is reactivated, so the attachment still shows on a client whose
        // projectile was inactive.
        if (isServer || ClientHasAuthority()) { return; }
        pseudoTree pt = CellManager.cellManager.GetCellData(x, y).lc.AllTrees[treeID];
        AttachingProjectile ap = GetPartFromShip(ship, p).GetComponent<AttachingProjectile>();
        if (!ap.gameObject.activeSelf) { ap.c.StartRecoil(); ap.gameObject.SetActive(true); }
        ap.ForceAttach(pt.gameObject, localPoint);
    }

    [Command]
    public void CmdAttachHarpoon2(GameObject poonShip, ushort p1, GameObject targetShip, ushort p2, Vector3 pos)
    {
        // Relays first; the server then attaches only when ClientHasAuthority is false. With no
        // target ship, pos is a world point and is cell-shifted. With a target ship, pos is passed
        // unshifted along with the part's GameObject.
        RpcAttachHarpoon2(poonShip, p1, targetShip, p2, pos);
        if (!ClientHasAuthority()) {
            AttachingProjectile poon = GetPartFromShip(poonShip, p1).GetComponent<AttachingProjectile>();
            if (targetShip) {
                poon.lastTargetType = 0;
                poon.ForceAttach(GetPartFromShip(targetShip, p2).gameObject, pos);
            } else {
                poon.lastTargetType = 1; //marine
                pos = ApplyCellShift(pos);
                poon.ForceAttach(null, pos);
            }
        }
    }
    [ClientRpc]
    public void RpcAttachHarpoon2(GameObject poonShip, ushort p1, GameObject targetShip, ushort p2, Vector3 pos)
    {
        if (!ClientHasAuthority() && !isServer) {
            shipPart s1 = GetPartFromShip(poonShip, p1);
            // A missing part, or a part with no AttachingProjectile, is logged as an error and
            // dropped instead of throwing.
            if (!s1) { Debug.LogError("Missing poon part"); return; }
            AttachingProjectile poon = s1.GetComponent<AttachingProjectile>();
            if (!poon) { Debug.LogError("Not a harpoon"); return; }
            if (!poon.gameObject.activeSelf) { poon.c.StartRecoil(); poon.gameObject.SetActive(true); }
            if (targetShip) { poon.ForceAttach(GetPartFromShip(targetShip, p2).gameObject, pos); } else {
                pos = ApplyCellShift(pos);
                poon.ForceAttach(null, pos);
            }
        }
    }

    [ClientRpc]
    public void RpcMakeCaptain(bool isCaptain)
    {
        // Runs on all clients. It sets the flag, promotes or demotes in DMTeamManager when one
        // exists, and always resorts the scoreboard.
        pc.hpModule.isCaptain = isCaptain;
        if (isCaptain && DMTeamManager.DMTM) {
            DMTeamManager.DMTM.PromoteCaptain(pc.hpModule, pc.hpModule.team, pc.hpModule.crew);
        } else if (!isCaptain && DMTeamManager.DMTM) {
            DMTeamManager.DMTM.DemoteCaptain(pc.hpModule, pc.hpModule.team, pc.hpModule.crew);
        }
        GMData.GMDataScript.ResortScoreboard();
    }

    [Command]
    public void CmdSendCrewInvite(GameObject invitee)
    {
        lobbyPlayerManager lpmInvitee = invitee.GetComponent<lobbyPlayerManager>();
        // Clears the invitee's kick record for the sender's team and captain slot before inviting,
        // so a player kicked earlier may rejoin.
        DMTeamManager.DMTM.teamData.RemoveKickedCrew(lpmInvitee.steamID, lpm.playerTeamNum, lpm.playerCaptainNum); //now they're allowed back in
        lpm.RpcSendCrewInvite(invitee);
    }

    [Command]
    public void CmdDeliverRescueShip(GameObject ship, int contract, int objective)
    {
        pc.inventory.GetContract(contract);
    }

    public Vector3 ApplyCellShiftServer(Vector3 p)
    { //if there's some discrepancy between cell positioning, fix it.
        // Does the same offset as ApplyCellShift but reads cmds.cell. Outside cellMode, p comes
        // back unchanged. Example: a cell difference of -2 in y moves z by -2048.
        if (cellMode) {
            p.x += (cmds.cell.x - CellManager.cellManager.currentCell.x) * 1024f;
            p.z += (cmds.cell.y - CellManager.cellManager.currentCell.y) * 1024f;
            //all cells are the same externally
        }
        return p;
    }

    public Vector3 ApplyCellShift(Vector3 p)
    { //if there's some discrepancy between cell positioning, fix it.
        if (cellMode) {
            // Cell x shifts world x and cell y shifts world z, at 1024 units per cell. Matching
            // cells add 0.
            p.x += (cell.x - CellManager.cellManager.currentCell.x) * 1024f;
            p.z += (cell.y - CellManager.cellManager.currentCell.y) * 1024f;
            //all cells are the same externally
        }
        return p;
    }

    public void SetShipPilot(GameObject targ, bool setCosmetics = false)
    { //runs on any client, should grant authority on server
        shipManager sm = targ.GetComponent<shipManager>();
        NetworkIdentity id = sm.networkIdentity;
        // A NetworkIdentity has one client owner at a time, so any previous owner is removed
        // first. Authority goes to this player's connection only when the object is marked
        // localPlayerAuthority. These authority calls are server-side UNet calls.
        if (id.clientAuthorityOwner != null) {
            id.RemoveClientAuthority(id.clientAuthorityOwner);
        }
        if (id.localPlayerAuthority) {
            id.AssignClientAuthority(connectionToClient);
        }

        sm.pilot = this.gameObject;
        if (setCosmetics) {
            sm.ApplyPaletteSwap(lpm.cosmeticLoadout);
        }
        // Clients get the pilot and cosmetics through RpcShareOwnership. The server applies
        // lpm.cosmeticLoadout, while clients apply pc.hpModule.cosmeticLoadout.
        RpcShareOwnership(targ, setCosmetics); //can aval this loop because pilot is serialized, but ultimately this is more in the right place

    }
    [ClientRpc]
    void RpcShareOwnership(GameObject ship, bool setCosmetics)
    {
        // If this client does not know the ship, the local player requests a ship update instead.
        if (!ship) {
            playercontrol.localPC.cmds.CmdRequestShipUpdate(NetworkInstanceId.Invalid);
            return;
        }
        ship.GetComponent<shipManager>().pilot = this.gameObject;
        if (setCosmetics) {
            ship.GetComponent<shipManager>().ApplyPaletteSwap(pc.hpModule.cosmeticLoadout);
        }
    }

    [ClientRpc]
    void RpcSetShipCosmetics(GameObject ship, int[] cosmetics)
    {
        // The cosmetics arrive as an int array and are turned back into a loadout by
        // QuestManager.IntToCosmeticLoadout.
        ship.GetComponent<shipManager>().ApplyPaletteSwap(QuestManager.IntToCosmeticLoadout(cosmetics));
    }

    [ClientRpc]
    void RpcSetPilot(GameObject ship, GameObject pilot)
    {
        ship.GetComponent<shipManager>().pilot = pilot;
    }

    [ClientRpc]
    public void RpcRollCellResources(ushort x, ushort y, int seed)
    {
        // The host skips this. For an off-grid location, GetCellDataSafe gives nothing and the
        // roll is skipped; otherwise the client rolls with the server's seed.
        if (isServer) { return; }
        CellData cd = CellManager.cellManager.GetCellDataSafe(x, y);
        if (cd) { //if it's not offgrid
            cd.RollResources(seed);
        }
    }

    [ClientRpc]
    public void RpcTeleport(Vector3 v)
    {
        // Moves the player's original home ship, not the player, after the shift into this
        // client's cell.
        pc.originalHomeShip.transform.position = ApplyCellShift(v);
    }
    [Command]
    public void CmdRequestCellSync(int x, int y)
    {
        // The sync runs as a coroutine, so its batches are spread over time.
        StartCoroutine(SyncCell(CellManager.cellManager.cellPropsGrid[x, y]));
    }
    public IEnumerator SyncCell(CellData cd)
    {
        // Waits until onlyThisUser is set, because every message below is sent to that user alone.
        // Order: outposts, the resource seed, then tree batches.
        yield return new WaitUntil(() => onlyThisUser);
        foreach (DeployPointRandomizer d in cd.deployPointsInCell) {
            d.SyncOutpost(onlyThisUser);
        }

        onlyThisUser.RpcRollCellResources((ushort)cd.location.x, (ushort)cd.location.y, cd.seed);

        // The array always holds 16 entries, and the same objects are refilled for each send.
        TreeSyncBatch[] batch = new TreeSyncBatch[16];

        for (int i = 0; i < 16; i++) {
            batch[i] = new TreeSyncBatch();
        }

        int batchCt = 0;

        foreach (pseudoTree pt in cd.lc.AllTrees) {
            // Only trees below max HP or marked doNotDespawn are sent. HP and id are cast to
            // ushort.
            if (pt.treeHP < pt.maxHP || pt.doNotDespawn) {
                batch[batchCt].hp = (ushort)pt.treeHP;
                batch[batchCt].id = (ushort)pt.treeID;
                batchCt++;

                //synchronize downed trees

                if (batchCt == 16) {
                    batchCt = 0;
                    onlyThisUser.RpcSyncMultipleTreeDamage((ushort)cd.location.x, (ushort)cd.location.y, batch);
                    // Each full batch is followed by a 0.1 s wait. Example: 20 matching trees send
                    // one batch of 16, wait, then send the remaining 4.
                    yield return new WaitForSeconds(0.1f);
                }
            }
        }
        if (batchCt > 0) {
            //we didn't have enough for a full sync
            int cpyIndex = batchCt - 1; //only have to sync once per such
            while (batchCt < 16) {
                batch[batchCt].hp = batch[cpyIndex].hp;
                batch[batchCt].id = batch[cpyIndex].id;
                batchCt++;
            }
            onlyThisUser.RpcSyncMultipleTreeDamage((ushort)cd.location.x, (ushort)cd.location.y, batch);
        }

    }

    [ClientRpc]
    public void RpcSyncMultipleTreeDamage(ushort x, ushort y, TreeSyncBatch[] batch)
    {
        // Null entries are skipped. A tree's HP is set first, and the tree is hidden when that HP
        // is below 1.
        foreach (TreeSyncBatch ts in batch) {
            if (ts == null) { continue; }
            pseudoTree pt = CellManager.cellManager.GetCellData(x, y).lc.AllTrees[ts.id];
            pt.treeHP = ts.hp;
            if (ts.hp < 1) { pt.HideTree(); }
        }

        if (ChatManager.debug) {
            ChatManager.chatManager.AddMessage("Got tree batch sync for " + x + " " + y);
        }
    }

    [Command]
    public void CmdRequestFactionRivalLocation()
    {
        GMData.GameTeamData gtd = GMData.GMDataScript.teamData[pc.hpModule.team];
        // A clanID of 0 means no clan, and no rival location is handled.
        if (gtd.clanID == 0) { return; }
        gtd.clanData.HandleEnemyPositionRequest(this);
    }

    [ClientRpc]
    public void RpcSendRivalLocationPing(Vector3 p)
    {
        // The ping is shifted into this client's cell, flattened to y 0, and parented under the
        // cell manager. It is destroyed after 10 × 60 = 600 seconds.
        p = ApplyCellShift(p);
        p.y = 0;
        GameObject g = Instantiate(GMData.GMDataScript.enemyPositionMarker);
        g.transform.parent = CellManager.cellManager.transform;
        g.transform.position = p;
        Destroy(g, 10 * 60); //10 minute pings cause it's long as hell
    }

    public void ResyncPlayer(NetworkConnection conn, GameObject gamePlayer, GameObject lobbyPlayer)
    {
        StartCoroutine(ResyncPlayerAsync(conn, gamePlayer, lobbyPlayer));
    }

    IEnumerator ResyncPlayerAsync(NetworkConnection conn, GameObject gamePlayer, GameObject lobbyPlayer)
    {
        // Takes pc from the game player when it is not set yet, then waits for CompleteResync to
        // finish.
        if (!pc)
        {
            pc = gamePlayer.GetComponent<playercontrol>();
        }
        yield return CompleteResync(conn, lobbyPlayer);
    }

    [ClientRpc]
    public void RpcSendSyncBatch(shipPart.SyncMessage syncMessage)
    {
        if (syncMessage.ship) {
            // A batch for a ship that has not finished building on this client is logged and
            // dropped, not queued.
            if (syncMessage.ship.GetComponent<shipManager>().IsDone()) {
                ApplySyncMessage(syncMessage);
            } else {
                Debug.Log("Got sync data for unfinished ship");
            }
        } else { Debug.Log("Got sync for null ship"); }
    }

    void ApplySyncMessage(shipPart.SyncMessage syncMessage)
    {
        if (syncMessage.ship) {
            for (int i = 0; i < syncMessage.partNumbers.Length; i++) {
                GetPartFromShip(syncMessage.ship, syncMessage.partNumbers[i]).ApplySync(syncMessage.operations[i], syncMessage.values[i]);
            }

            // Progress is the last part number in the batch divided by the ship's part count.
            // Example: a batch ending at part 50 of 200 shows 0.25.
            UI_HUDManager.HUDCanvas.UpdateSyncProgress((float)(syncMessage.partNumbers[syncMessage.partNumbers.Length - 1]) / syncMessage.ship.GetComponent<shipManager>().partCount, "syncing ship state");
        }
    }

    [ClientRpc]
    public void RpcSetSyncProgress(string reason, float progress, float outOf)
    {
        // Progress and its total arrive separately, and the client divides them: 3 of 12 shows
        // 0.25.
        UI_HUDManager.HUDCanvas.UpdateSyncProgress(((float)progress) / outOf, reason);
    }

    [Command]
    public void CmdRequestFortExtract(GameObject ship)
    {
        // The sender's lobby steamID must match the fort's originalCreator; otherwise the sender
        // gets the failure message.
        if (GMData.GMDataScript.GameMode != GameModesData.GameModes.expedition) { return; } //can't extract forts outside expeditions
                                                                                            //this check happens again when the /real/ expeditionary fort is decoded and extracted
        shipManager sm = ship.GetComponent<shipManager>();
        if (lpm && lpm.steamID != sm.originalCreator) { onlyThisUser.RpcExtractingFortFailed(); return; }

        if (sm) {
            bool isClanning = GMData.GMDataScript.teamData[sm.team].clanID != 0;
            // The 30 s recent-damage block applies only with an owner difficulty, a bounty or a
            // clan team; the | operator evaluates all three. The refusal reports the time left:
            // damage taken 12 s ago gives 30 - 12 = 18 s.
            if (ownerDifficulty > 0 | sm.bounty > 0 | isClanning) { //bounties disable durability
                if (sm.IsRecentlyDamaged(true, 30f)) {
                    float timeSinceDamage = GMData.GMDataScript.matchTime - sm.timeLastDamagedExtract; //shipyard damage can't be skipped
                    onlyThisUser.RpcRefuseRepairs(30f - timeSinceDamage);
                    return;
                }
            }
        }

        // Extracts the fort, then the player's home ship if it is within 100 m, which is a squared
        // distance below 10000. Only the home-ship call passes true as the third argument.
        ExtractWithShip(sm, false, false);
        if (pc.originalHomeShip) {
            if ((pc.originalHomeShip.transform.position - ship.transform.position).sqrMagnitude < 10000) { //within 100m
                ExtractWithShip(pc.originalHomeShip, false, true);
            }
        }
    }

    [ClientRpc]
    public void RpcExtractingFortFailed()
    {
        ChatManager.chatManager.AddMessage("You cannot extract another's fort", null, Color.red);
    }

    public void ExtractFromFort(GameObject ship)
    {
        CmdExtractFromFort(ship);
    }

    [Command]
    void CmdExtractFromFort(GameObject ship)
    { //if there's any commitment, it won't teleport
        shipManager us = ship.GetComponent<shipManager>();
        bool isClanning = GMData.GMDataScript.teamData[us.team].clanID != 0;
        if (ownerDifficulty > 0 | us.bounty > 0 | isClanning) { //bounties disable durability
            if (us.IsRecentlyDamaged(true, 30f)) {
                float timeSinceDamage = GMData.GMDataScript.matchTime - us.timeLastDamagedExtract; //shipyard damage can't be skipped
                onlyThisUser.RpcRefuseRepairs(30f - timeSinceDamage);
                return;
            }
        }
        // The ship must be the player's original home ship; otherwise failure code 2 is sent.
        if (us != pc.originalHomeShip) {
            onlyThisUser.RpcServerRequestFailed(2, 0); return;
        }
        // At most one fortress goes along: the first one in allAirships that this player created
        // and that is marked playerFortress.
        foreach (shipManager tst in GMData.GMDataScript.allAirships) {
            if (lpm && lpm.steamID == tst.originalCreator && tst.playerFortress) {
                ExtractWithShip(tst, false, false);
                break;
            }
        }
        ExtractWithShip(us, false, true);
    }

    /// <summary>
    /// Runs the same damage and ownership checks as CmdExtractFromFort, but extracts only the home
    /// ship, with false as the third argument.
    /// </summary>
    [Command]
    public void CmdExtractOnlyShip(GameObject ship)
    {
        shipManager us = ship.GetComponent<shipManager>();
        bool isClanning = GMData.GMDataScript.teamData[us.team].clanID != 0;
        if (ownerDifficulty > 0 | us.bounty > 0 | isClanning) { //bounties disable durability
            if (us.IsRecentlyDamaged(true, 30f)) {
                float timeSinceDamage = GMData.GMDataScript.matchTime - us.timeLastDamagedExtract; //shipyard damage can't be skipped
                onlyThisUser.RpcRefuseRepairs(30f - timeSinceDamage);
                return;
            }
        }
        if (us != pc.originalHomeShip) {
            onlyThisUser.RpcServerRequestFailed(2, 0); return;
        }
        ExtractWithShip(us, false, false);
    }

    [Command]
    public void CmdAbandonShip(GameObject ship)
    {
        shipManager us = ship.GetComponent<shipManager>();
        // The sender may abandon either the home ship or a ship they created. The damage check
        // here uses IsRecentlyDamaged(false, 30f) and timeLastDamaged for every ship, whatever the
        // difficulty, bounty or clan.
        if (us != pc.originalHomeShip && (!lpm || lpm.steamID != us.originalCreator)) {
            onlyThisUser.RpcServerRequestFailed(2, 0); return;
        }
        if (us.IsRecentlyDamaged(false, 30f)) {
            float timeSinceDamage = GMData.GMDataScript.matchTime - us.timeLastDamaged;
            onlyThisUser.RpcRefuseRepairs(30f - timeSinceDamage);
            return;
        }
        // Contracts are abandoned before the ship is destroyed.
        pc.inventory.ServerAbandonContracts();
        damageManager.DestroyShip(us, true);
    }
}
