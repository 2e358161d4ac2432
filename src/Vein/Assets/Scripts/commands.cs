/*
 * Server-side commands and client RPCs for a networked player that handle redeploying and first
 * spawn, extracting a ship with its cargo, deathmatch team flow, spawn-region masks and the staged
 * resync of parcels, ships and cell influence to a joining client. A redeploy runs in a fixed
 * order: the captain's command checks cooldown, region and recent damage, extracts the old ship
 * without disconnecting anyone, then starts RedeployTeam on every living teammate. In that
 * coroutine the captain builds the new ship while crew wait for it. ExtractWithShip splits the
 * ship's hold and bounty between crew and captain by share counts and sends each split through
 * RpcSendCargoHaul. Values meant for the player's own client are written both to this object and
 * to onlyThisUser.
 */
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public partial class commands : NetworkBehaviour
{
    /// <summary>
    /// Only the team's captain may redeploy. A region of -1 skips both region checks. Otherwise the
    /// region must be set in the spawn mask and safe for the player's craft types.
    /// </summary>
    [Command]
    public void CmdRequestRedeploy(int region)
    {
        if (!pc.hpModule.isCaptain)
            return;
        // The mask is indexed directly by region, so a region at or above the mask length is not
        // caught here.
        if (region > -1 && !GMData.GMDataScript.GetAvailableSpawnMask()[region])
        {
            onlyThisUser.RpcServerRequestFailed(1, 0);
            return;
        }

        // The cooldown is kept per team in teamData, not per player. Any captain redeploy resets
        // it for the whole crew.
        GMData.GameTeamData thisTeamData = GMData.GMDataScript.teamData[pc.hpModule.team];
        float elapsedSinceLastRedeploy = GMData.GMDataScript.matchTime - thisTeamData.lastRedeployTime;
        
        // Worked case: with lastRedeployTime at 100 and matchTime at 250, elapsed is 150, so the
        // request fails and reason 0 shows 150 seconds remaining.
        if (elapsedSinceLastRedeploy < 300)
        {
            onlyThisUser.RpcServerRequestFailed(0, 300 - elapsedSinceLastRedeploy);
            return;
        }

        shipManager sm = pc.homeShip;
        if (sm)
        {
            // The repair ban applies if the owner's difficulty is above 0, the ship carries
            // bounty, or the ship's team has a nonzero clan ID. It blocks redeploy for 30 seconds
            // after the ship was last damaged and reports the seconds left.
            bool isClan = GMData.GMDataScript.teamData[sm.team].clanID != 0;
            bool triggersRepairBan = ownerDifficulty > 0 || sm.bounty > 0 || isClan;
            if (triggersRepairBan && sm.IsRecentlyDamaged(true, 30))
            {
                float elapsedSinceSmDamaged = GMData.GMDataScript.matchTime - sm.timeLastDamagedExtract;
                onlyThisUser.RpcRefuseRepairs(30 - elapsedSinceSmDamaged);
                return;
            }
        }

        // The safety check runs after the cooldown and damage checks. A crowded region therefore
        // fails with reason 1 even when the timer has expired. The value sent with it is not shown
        // by the reason 1 message.
        if (region > -1 && !GMData.GMDataScript.regionalSpawnLocations[region].SafeToSpawn(lpm.airship, lpm.landship, lpm.waterCraft, pc.hpModule.team))
        {
            
            onlyThisUser.RpcServerRequestFailed(1, elapsedSinceLastRedeploy);
            return;
        }

        //Only regenerate if there's an old ship to despawn
        if (sm && !sm.sProps.destroyed)
            ExtractWithShip(pc.homeShip, false, false);

        // RedeployTeam is started on onlyThisUser at the end of this method, so the copy written
        // to onlyThisUser is the one that coroutine sees.
        requestedRedeployRegion = region;
        onlyThisUser.requestedRedeployRegion = region;
        // The cooldown is stamped only once every check has passed, so failed attempts do not
        // restart the 300 second wait.
        thisTeamData.lastRedeployTime = GMData.GMDataScript.matchTime;
        pc.inventory.ServerAbandonContracts();

        List<playerHP> thisTeam = thisTeamData.livingPlayers;
        for (int i = 0; i < thisTeam.Count; i++)
        {
            // Each living teammate's client kills its own player without respawn. Each teammate's
            // server copy then runs RedeployTeam with a 3 second delay.
            thisTeam[i].pc.cmds.onlyThisUser.RpcRedeployAccepted();
            thisTeam[i].pc.cmds.onlyThisUser.StartCoroutine(thisTeam[i].pc.cmds.onlyThisUser.RedeployTeam(3));
        }
    }

    /// <summary>
    /// Records the captain's chosen first spawn region. Choosing a region ends the "thinking"
    /// state, which lets a waiting RedeployTeam loop exit right away.
    /// </summary>
    [Command]
    public void CmdRequestInitialSpawn(int region)
    {
        // The mask and the safety check are joined in one condition, so either failure reports
        // reason 1 with no value.
        if (!lpm.IsCaptain())
            return;

        if (region > -1 && (!GMData.GMDataScript.GetAvailableSpawnMask()[region] || !GMData.GMDataScript.regionalSpawnLocations[region].SafeToSpawn(lpm.airship, lpm.landship, lpm.waterCraft, pc.hpModule.team)))
        {
            onlyThisUser.RpcServerRequestFailed(1, 0);
            return;
        }
        thinkingAboutInitialSpawnLocation = false;
        onlyThisUser.thinkingAboutInitialSpawnLocation = false;

        requestedInitialSpawnLocation = true;
        onlyThisUser.requestedInitialSpawnLocation = true;
        requestedRedeployRegion = region;
        onlyThisUser.requestedRedeployRegion = region;
    }

    /// <summary>
    /// Marks that the captain has the spawn picker open. While this flag is true, RedeployTeam's
    /// wait timer stops advancing, so the captain is not rushed. A later CmdRequestInitialSpawn
    /// clears the flag.
    /// </summary>
    [Command]
    public void CmdThinkingAboutInitialSpawn()
    {
        if (!lpm.IsCaptain())
            return;
        thinkingAboutInitialSpawnLocation = true;
        onlyThisUser.thinkingAboutInitialSpawnLocation = true;

        requestedInitialSpawnLocation = false;
        onlyThisUser.requestedInitialSpawnLocation = false;
    }


    /// <summary>
    /// Shows the spawn-selection button on the receiving client's HUD.
    /// </summary>
    [ClientRpc]
    public void RpcAskForPreferedSpawn()
    {
        UI_HUDManager.HUDCanvas.selectSpawnButton.SetActive(true);
    }

    [ClientRpc]
    public void RpcRedeployAccepted()
    {
        // SuicideWithoutRespawn removes the local player's body. The actual return comes from
        // RedeployTeam on the server.
        playercontrol.localPC.hpModule.SuicideWithoutRespawn();
        ChatManager.chatManager.AddMessage("Starting redeploy...");
    }

    /// <summary>
    /// The reason codes are 0 for the redeploy cooldown (value is seconds left), 1 for a region
    /// that is unavailable or unsafe, and 2 for a ship that is not the player's original home ship.
    /// Any other code prints nothing.
    /// </summary>
    [ClientRpc]
    void RpcServerRequestFailed(int reason, float value)
    {
        switch (reason)
        {
            case 0:
                ChatManager.chatManager.AddMessage("Next redeploy available in: " + ContractAbandoner.FormatTime(value), null, Color.red);
                break;
            case 1:
                ChatManager.chatManager.AddMessage("Region is not available.", null, Color.red);
                break;
            case 2:
                ChatManager.chatManager.AddMessage("Ship is not your original homeship.", null, Color.red);
                break;
        }
    }

    /// <summary>
    /// Runs on the server for each crew member. The captain first waits, either a fixed delay or,
    /// with waitForSpawnSelect, for a spawn choice. Non-captains wait 3 seconds. The captain then
    /// builds and pays for the ship and releases everyone. Crew wait for that ship, confirm it is
    /// complete and join it.
    /// </summary>
    public IEnumerator RedeployTeam(float delay = 3, bool waitForSpawnSelect = false)
    {
        if (pc.hpModule.isCaptain)
        {
            if (!waitForSpawnSelect)
            {
                yield return new WaitForSeconds(delay);
            } else
            {
                //gets triggered by the captain's ready button, but the spawn point is set to not sync via command before that
                requestedInitialSpawnLocation = false;
                if (!requestedInitialSpawnLocation)
                {
                    RpcSetSyncProgress("Waiting for Spawn Point Selection", 0, 1);
                    float elapsed = 0;
                    // The loop advances one frame per pass. It ends once delay seconds have been
                    // counted or a spawn location has been requested. Frames in which the captain
                    // is still thinking add nothing, so an open picker can hold the loop
                    // indefinitely.
                    while (elapsed < delay && !requestedInitialSpawnLocation)
                    {
                        if (!thinkingAboutInitialSpawnLocation)
                            elapsed += Time.deltaTime;
                        yield return true;
                    }
                }
            }
        }
        else {
            yield return new WaitForSeconds(3f);
        }




        if (pc.hpModule.isCaptain)
        {

            RpcSetSyncProgress("Building Your Ship", 0, 1);
            // The captain's current share settings are copied into team data before building.
            // Later extractions read the shares from the captain's own lpm.
            GMData.GMDataScript.teamData[lpm.playerTeamNum].captainShares = lpm.captainShares;
            GMData.GMDataScript.teamData[lpm.playerTeamNum].crewShares = lpm.crewShares;
            ShipBuildingResults sbr = null;
            
            // Position updates from this client are ignored while the ship is built. They are
            // turned back on after RpcFinishResync.
            pc.cmds.positionSync.ignorePositionData = true;

            lpm.fortSave = null;
            if (lpm.playerShip == null)
            {
                // A captain with no saved ship gets the default layout, so SpawnCaptainsShip
                // always has a design to build.
                lpm.playerShip = lpm.LoadDefaultShip();
            }
            // SpawnCaptainsShip delivers its result only through the callback. sbr is read on the
            // next step, after the nested coroutine has finished.
            yield return SpawnCaptainsShip((ShipBuildingResults returnValue) =>
            {
                sbr = returnValue;
            });

            shipManager sm = sbr.ship;

            // The ship is charged for after it exists. Players are released only once charging has
            // finished.
            yield return ChargeCaptainForShips(false, sm, null);

            RpcReleaseAllPlayers(GMData.GMDataScript.matchTime);
            RpcFinishResync(sm.gameObject);
            pc.cmds.positionSync.ignorePositionData = false;
            
        }
        else
        {
            // The 2 second wait on top of the earlier 3 gives the captain's branch time to start
            // building before crew search for the ship.
            yield return new WaitForSeconds(2f);
            RpcSetSyncProgress("Joining Crew", 0, 1);

            // Look for your team's captain's ship
            yield return (LookForCaptainsShip(lpm.playerTeamNum, lpm.playerCaptainNum));
            if (lpm.playerTeamNum > -1 && pc.originalHomeShip)
            {
                yield return new WaitForSeconds(1);
                if (!pc.originalHomeShip)
                {
                    //bye bye. server, please accept my exit request.
                    pc.connectionToClient.Disconnect();
                }
                shipManager sm = pc.originalHomeShip.GetComponent<shipManager>();
                // This waits until the captain's ship reports it is done, or until the ship object
                // is gone.
                yield return new WaitUntil(() => !sm || sm.IsDone());
                
                //confirm you're dissolved correctly after players finish disconnecting
                RpcRequestAirshipCompleteConfirmation(sm.gameObject);

                yield return WaitForCheckIn(); 

                //Usher our stragglers (late connectors) into the new ship
                GMData.GameTeamData thisTeam = GMData.GMDataScript.teamData[lpm.playerTeamNum];
                // An originalSpawnID of -1 means the team has no recorded spawn, and then no spawn
                // point is sent.
                if (thisTeam.originalSpawnID > -1)
                    RpcDesignateOriginalSpawnPoint(thisTeam.originalSpawnX, thisTeam.originalSpawnY, thisTeam.originalSpawnID);
                //Clear out from the old ship
                if (!pc.originalHomeShip) //just in case you get kicked anyway
                {
                    pc.connectionToClient.Disconnect();
                }
                sm.RemoveAIGunner();
            }
        }
    }

    /// <summary>
    /// Only the player's original home ship may be extracted through this command. Any other object
    /// fails with reason 2. A successful call refunds no contracts and disconnects the team.
    /// </summary>
    [Command]
    public void CmdExtractWithShip(GameObject ship)
    {
        if (!pc.originalHomeShip || ship != pc.originalHomeShip.gameObject)
        {
            onlyThisUser.RpcServerRequestFailed(2, 0);
            return;
        }
        ExtractWithShip(ship.GetComponent<shipManager>());
    }

    /// <summary>
    /// The captain is the first living teammate flagged as captain. If there is none, this player
    /// stands in, so the split below always has a recipient for the remainder.
    /// </summary>
    public void ExtractWithShip(shipManager sm, bool refundContract = false, bool disconnectTeam = true)
    {
        playercontrol captain = null;
        List<playerHP> team = GMData.GMDataScript.teamData[pc.hpModule.team].livingPlayers;
        for (int i = 0; i < team.Count; i++)
        {
            if (team[i] && team[i].isCaptain)
            {
                captain = team[i].pc;
                break;
            }
        }
        if (!captain)
        {
            captain = pc;
        }
        // Research is generated only at selected difficulty 2 or above. DismantleShip receives the
        // inverse flag.
        bool generateResearch = lpm.playerSelectedDifficulty >= 2;
        int[] newParts = AirshipGenerator.DismantleShip(sm, !generateResearch);
        int influenceDome;
        int[] hold = AirshipGenerator.CollectCargo(sm, out influenceDome);
        int totalCollectedBounty = sm.collectedBounty;
        // Acquired bounty counts only half the bounty gained since the ship started. For example,
        // a start of 10 and a current bounty of 30 give 10.
        int totalAcquiredBounty = (sm.bounty - sm.startBounty) / 2;
        int[] comradeHold = new int[CargoParcel.allCargoDatas.acquireableCargoCount];
        int contractSideExtractionCost = 0; //for contracts
        int captainShares = captain.cmds.lpm.captainShares;
        int crewShares = captain.cmds.lpm.crewShares;
        // The total shares add captainShares for each captain and crewShares for each other living
        // member. A total of zero is raised to 1 so the divisions below cannot divide by zero.
        for (int i = 0; i < team.Count; i++)
        {
            if (team[i])
            {
                contractSideExtractionCost += team[i].isCaptain ? captainShares : crewShares;
            }
        }
        if (contractSideExtractionCost == 0)
            contractSideExtractionCost = 1;
        for (int i = 0; i < hold.Length; i++)
        {
            // The division happens before the multiplication, so each crew cut is rounded down per
            // share. Example: captain 2 shares, two crew at 1 share each, total 4. A hold of 10
            // gives each crew member 10/4*1 = 2, and the captain is left with 10-2-2 = 6.
            comradeHold[i] = hold[i] / contractSideExtractionCost * crewShares;
        }
        int comradeCollectedBounty = totalCollectedBounty / contractSideExtractionCost * crewShares;
        int comradeAcquiredBounty = totalAcquiredBounty / contractSideExtractionCost * crewShares;
        for (int i = 0; i < team.Count; i++)
        {
            if (team[i])
            {
                // Every non-captain teammate receives the same comrade cut. That cut is then
                // subtracted from the running totals, so whatever remains, including the rounding
                // leftovers, goes to the captain.
                if (team[i].gameObject != captain.gameObject)
                {
                    if (disconnectTeam)
                        Debug.Log(team[i].alias + " extracted");
                    //Comrades return parts
                    team[i].pc.cmds.onlyThisUser.RpcSendCargoHaul(comradeHold, 1, comradeCollectedBounty, comradeAcquiredBounty);
                    if (disconnectTeam)
                        team[i].pc.cmds.onlyThisUser.RpcPostGameStats(sm.bounty, sm.gameObject, sm.collectedBounty);
                    totalCollectedBounty -= comradeCollectedBounty;
                    totalAcquiredBounty -= comradeAcquiredBounty;
                    for (int k = 0; k < hold.Length; k++)
                    {
                        hold[k] -= comradeHold[k];
                    }
                }
            }
        }

        if (refundContract && disconnectTeam)
        {
            playerInventory captainInventory = captain.inventory;
            // Slots 0 to 3 are checked. Each filled, uncompleted contract refunds its full cost to
            // the captain.
            for (int i = 0; i < 4; i++)
            {
                if (captainInventory.GetContract(i) != null && !captainInventory.GetContract(i).completed)
                {
                    captain.cmds.onlyThisUser.RpcSendContractReward(1, 0, captainInventory.GetContract(i).contractCost);
                }
            }
        }

        //captain returns parts
        if (disconnectTeam)
            Debug.Log(captain.hpModule.alias + " extracted");
        // The ship is marked extracted before the captain's haul goes out. Influence from domes
        // goes to the captain's clan only when the clan ID is above 0.
        sm.ServerSetExtracted();
        if (influenceDome > 0 && captain && captain.hpModule.clanId > 0)
        {
            GMData.GMDataScript.GetClanData(captain.hpModule.clanId).AddBonusInfluence(influenceDome);
        }


        // Reason 3 makes the client apply the ship cost multiplier to the dismantled parts before
        // stockpiling them. The hold is sent separately with reason 1 and carries the captain's
        // bounty remainder.
        captain.cmds.onlyThisUser.RpcSendCargoHaul(newParts, 3, 0, 0);
        captain.cmds.onlyThisUser.RpcSendCargoHaul(hold, 1, totalCollectedBounty, totalAcquiredBounty);
        if (disconnectTeam)
            captain.cmds.onlyThisUser.RpcPostGameStats(sm.bounty, sm.gameObject, sm.collectedBounty);
        

        //Destroy ship before despawning so we do not spawn any loot parcels
        sm.bounty = 0;
        damageManager.DestroyShip(sm, true);
        

        
    }

    /// <summary>
    /// The deathmatch commands and RPCs below forward directly to the shared deathmatch manager.
    /// The server passes this commands object so the manager can reach the player.
    /// </summary>
    [Command]
    public void CmdRequestDeathmatchTeam(int team)
    {
        GMData.GMDataScript.deathmatchManager.EnlistTeam(this, team);
    }

    [Command]
    public void CmdLeaveDeathmatchTeam()
    {
        GMData.GMDataScript.deathmatchManager.UnenlistTeam(this);
    }

    [Command]
    public void CmdRequestDeathmatchState()
    {
        onlyThisUser.RpcReturnDeathmatchState(GMData.GMDataScript.deathmatchManager.GetDMState());
    }

    [ClientRpc]
    void RpcReturnDeathmatchState(DeathmatchManager.DMState state)
    {
        GMData.GMDataScript.deathmatchManager.UpdateDeathmatchState(state);
    }

    [ClientRpc]
    public void RpcStartDeathmatch(float t, int x, int y)
    {
        GMData.GMDataScript.deathmatchManager.ClientStartMatch(t, x, y);
    }

    [ClientRpc]
    public void RpcSetDeathmatchTeam(int t)
    {
        GMData.GMDataScript.deathmatchManager.SetLocaLPlayerTeam(t);
    }

    [ClientRpc]
    public void RpcEndDeathmatch()
    {
        GMData.GMDataScript.deathmatchManager.ClientEndMatch();
    }

    [Command]
    public void CmdReadyDMTeam(bool ready)
    {
        // The ready flag is stored against the caller's whole team data, so any member's call sets
        // it for the team.
        GMData.GMDataScript.deathmatchManager.SetTeamReady(GMData.GMDataScript.teamData[pc.hpModule.team], ready);
    }

    [ClientRpc]
    public void RpcSyncDMPoints(int[] points)
    {
        if (isServer) //avoid doubling up points in server mode
            return;
        GMData.GMDataScript.deathmatchManager.SyncPoints(points);
    }


    /// <summary>
    /// Runs on the client when it leaves through extraction. It bumps the Steam extraction count,
    /// records the elapsed match time and stores both. It then advances quests and challenges and
    /// returns to the hangar.
    /// </summary>
    [ClientRpc]
    public void RpcPostGameStats(int totalAcquiredBounty, GameObject ship, int totalCollectedBounty)
    {
        if (SteamManager.Initialized)
        {
            string name = "ExpExtract";
            int stat = 0;
            SteamUserStats.GetStat(name, out stat);
            SteamUserStats.SetStat(name, stat + 1);

            name = "ExpLength";
            float f_stat = GMData.GMDataScript.matchTimeElapsed;
            SteamUserStats.SetStat(name, f_stat);

            SteamUserStats.StoreStats();
        }
        //extra bounty stats
        if (pc.hpModule.isCaptain)
        {
            // The first parameter holds whatever the server passed, which in this file is the
            // ship's full current bounty.
            if (totalAcquiredBounty >= 50)
            {
                QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.pirateLord, 1);
            }
            CellManager.cellManager.GetCellData(pc.cmds.cell);
            QuestManager.qm.AdvanceQuestObjective(1, 0, 1);
        }
        if (ship)
            AirshipGenerator.AwardResearchShortcuts(ship.GetComponent<shipProps>().parts);

        // The 10, 30 and 50 tiers are checked separately. A value of 50 or more advances all three
        // daily challenges.
        if (totalAcquiredBounty >= 10)
        {
            QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyEasyBountyGetExtract, 1);
        }
        if (totalAcquiredBounty >= 30)
        {
            QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyMediumBountyGetExtract, 1);
        }
        if (totalAcquiredBounty >= 50)
        {
            QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyHardBountyGetExtract, 1);
        }

        if (totalCollectedBounty >= 10)
        {
            QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyEasyBountyCollectExtract, 1);
        }
        if (totalCollectedBounty >= 30)
        {
            QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyMediumBountyCollectExtract, 1);
        }
        if (totalCollectedBounty >= 50)
        {
            QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyHardBountyCollectExtract, 1);
        }
        DMManager.mainMenu.toHangar();
    }

    [ClientRpc]
    public void RpcSendCargoHaul(int[] haul, int reason, int collectedBounty, int acquiredBounty)
    {
        // Reason codes select the popups and quest progress that go with the haul. Every haul,
        // whatever its reason, is then added to the stockpile under that reason.
        if (reason == 7) //SKULL
        {
            UI_HUDManager.HUDCanvas.QuestCompletePopup("Skull Bounty Claimed", "Half Bounty Build Cost", "Added to Stockpile");
            if (GMData.GMDataScript.pirateKing && GMData.GMDataScript.pirateKing.gameObject == playercontrol.localPC.originalHomeShip)
            {
                QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.skullBountiesClaimedAsKing, 1);
            }
        }
        if (reason == 9) //Cargo cache
        {
            QuestManager.qm.AdvanceQuestObjective(8, 2, 1);
        }
        if (reason == 8) //Installation
        {
            QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyMediumInstallationComplete, 1);
            QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.claimInstallationCaches, 1);
        }
        if (reason == 11) //Biomech Bounty
        {
            UI_HUDManager.HUDCanvas.QuestCompletePopup("Skull Bounty Claimed", "Bounty Hunter Coin", "Added to Stockpile");
        }
        // Reason 3 changes haul in place before it is stockpiled, so the stockpile receives the
        // multiplied amounts.
        if (reason == 3) //New owner
        {
            QuestManager.ApplyShipCostMultiplier(haul);
        }
        if (reason == 12) //transmutation Loop
        {
            UI_HUDManager.HUDCanvas.QuestCompletePopup("Transmutation Loop Charged", "Each Ring Passed Increases Output", "Added to Stockpile");
        }

        QuestManager.qm.AddToStockpile(haul, reason);

        // A single-element array is reused to add the collected bounty as bountyEarned and the
        // acquired bounty as bountyLost.
        int[] bounties = new int[] { collectedBounty };
        QuestManager.qm.AddToStockpile(bounties, QuestManager.StockpileTypes.bountyEarned);
        bounties[0] = acquiredBounty;
        QuestManager.qm.AddToStockpile(bounties, QuestManager.StockpileTypes.bountyLost);
    }

    /// <summary>
    /// The submitted ship design goes through server verification. The allowed craft types come
    /// from the current map, and the default response handler is used.
    /// </summary>
    [Command]
    public void CmdSendShip(SaveData3 ship)
    {
        DMTeamManager.DMTM.StartCoroutine(
            AirshipGenerator.IndependentVerification
            (ship, lpm, DMTeamManager.DMTM.GetMapData().allowWaterCraft,
                DMTeamManager.DMTM.GetMapData().allowLandships,
                AirshipGenerator.BuildType.ship,
                AirshipGenerator.DefaultVerificationResponse
                )
             );
    }

    /// <summary>
    /// The callback is stored on onlyThisUser, and the reply RPC invokes it once and then clears
    /// it. If a second request arrives before the reply, the stored callback is replaced, so only
    /// the latest one fires.
    /// </summary>
    public void RequestSpawnMask(GotSpawnMaskEvent cb)
    {
        onlyThisUser.OnGotSpawnMask = cb;
        CmdRequestAvailableSpawnRegions();
    }

    [Command]
    void CmdRequestAvailableSpawnRegions()
    {
        onlyThisUser.RpcUpdateAvailableSpawnRegions(GMData.GMDataScript.GetAvailableSpawnMask());
    }

    [ClientRpc]
    void RpcUpdateAvailableSpawnRegions(bool[] availabilityMask)
    {
        GMData.GMDataScript.SetAvailableSpawnMask(availabilityMask);
        OnGotSpawnMask?.Invoke();
        OnGotSpawnMask = null;
    }


    /// <summary>
    /// Only captains can lock or unlock their slot in the game.
    /// </summary>
    [Command]
    public void CmdSendLockRequest(bool s)
    {
        if (pc.hpModule.isCaptain)
        {
            DMTeamManager.DMTM.LockSlotInGame(lpm, s);
        }
    }

    [ClientRpc]
    public void RpcStartResync()
    {
        UI_HUDManager.HUDCanvas.ShowReconnectOverlay(true);
    }

    /// <summary>
    /// Sends every non-null parcel to clients in batches of 16 and pauses half a second after every
    /// third batch. Positions are shifted by the current cell times 1024 on x and z. Example: 40
    /// parcels send batches at 16 and 32, and the final 8 go out padded.
    /// </summary>
    IEnumerator SyncCargo()
    {
        int batchSize = 16;
        int batchClumpSize = 3;
        int parcelsAddedToBatch = 0;
        int clumpsBuilt = 0;

        CargoSync[] cargoBatch = new CargoSync[batchSize];
        for (int i = 0; i < batchSize; i++)
        {
            cargoBatch[i] = new CargoSync();
        }

        int parcelCount = GMData.GMDataScript.allParcels.Length;
        for (int n = 0; n < parcelCount; n++)
        {
            Vector3 worldPosShift = new Vector3(CellManager.cellManager.currentCell.x, 0, CellManager.cellManager.currentCell.y) * 1024;
            CargoParcel parcel = GMData.GMDataScript.allParcels[n];
            if (parcel)
            {
                cargoBatch[parcelsAddedToBatch].ids = n;
                cargoBatch[parcelsAddedToBatch].cargoTypes = (short)parcel.cargoType;
                cargoBatch[parcelsAddedToBatch].p = parcel.transform.position + worldPosShift;
                cargoBatch[parcelsAddedToBatch].pickedUp = parcel.hiddenBecausePickedUp;
                parcelsAddedToBatch++;
                if (parcelsAddedToBatch >= batchSize)
                {
                    parcelsAddedToBatch = 0;
                    RpcBatchSpawnParcels(cargoBatch);
                    clumpsBuilt++;
                    if (clumpsBuilt >= batchClumpSize)
                    {
                        clumpsBuilt = 0;
                        yield return new WaitForSeconds(0.5f);
                    }
                }
            }
        }
        if (parcelsAddedToBatch > 0)
        {
            // Unused trailing entries still hold the previous batch's data. Setting their
            // cargoTypes to 0 marks them as empty.
            while (parcelsAddedToBatch < batchSize)
            {
                cargoBatch[parcelsAddedToBatch].cargoTypes = 0;
                parcelsAddedToBatch++;
            }
            RpcBatchSpawnParcels(cargoBatch);
        }
    }
    /// <summary>
    /// Ships are synced one at a time, in list order. Each one waits for the client's completion
    /// check-in before the next begins. Null entries are skipped, but their index still counts
    /// toward the progress display.
    /// </summary>
    IEnumerator SpawnAirships(shipManager[] shipList)
    {
        //Sync all airships

        int shipCount = shipList.Length;
        int batchSize = 16;
        int batchClumpSize = 3;
        //We are obtaining the full IN ORDER ship list but some entries could be null
        for (int i = 0; i < shipCount; i++)
        {
            RpcSetSyncProgress("Building Ships", i, shipCount);
            shipManager sm = shipList[i];
            if (sm)
            {
                yield return SyncExistingAirship(sm, i, batchSize, batchClumpSize, false);

                //Wait until synced airship is marked as arrived
                if (sm) //just in case a ship gets destroyed in the syncing process (if a player manually disconnected)
                {
                    RpcRequestAirshipCompleteConfirmation(sm.gameObject);

                    yield return WaitForCheckIn();
                }
            }
        }
    }

    /// <summary>
    /// Sends the influence of every cell in groups of 8 cells, with three influence slots per cell
    /// stored at index cell*3+slot. There is a 0.1 second pause after each group. A missing
    /// influence is sent as faction 0 with influence 0.
    /// </summary>
    IEnumerator SyncCellInfluencers()
    {
        CellData[,] cells = CellManager.cellManager.cellPropsGrid;
        int pauseEveryXSyncs = 8;
        int syncs = 0;
        int[] x = new int[pauseEveryXSyncs];
        int[] y = new int[pauseEveryXSyncs];
        // The influence array is created once and reused for every group. Each slot is overwritten
        // before each send.
        CellData.ClanInfluence[] influences = new CellData.ClanInfluence[pauseEveryXSyncs * 3];
        for (int i = 0; i < 3 * pauseEveryXSyncs; i++)
        {
            influences[i] = new CellData.ClanInfluence();
        }
        for (int i = 0; i < CellManager.cellManager.mapSize; i++)
        {
            for (int j = 0; j < CellManager.cellManager.mapSize; j++)
            {
                CellData cell = cells[i, j];
                x[syncs] = cell.location.x;
                y[syncs] = cell.location.y;
                CellData.ClanInfluence[] cellInfluences = cell.GetInfluences();
                for (int n = 0; n < 3; n++)
                {
                    if (cellInfluences[n] != null)
                    {
                        influences[syncs * 3 + n].factionID = cellInfluences[n].factionID;
                        influences[syncs * 3 + n].influence = cellInfluences[n].influence;
                    } else {
                        influences[syncs * 3 + n].factionID = 0;
                        influences[syncs * 3 + n].influence = 0;
                    }
                }
                syncs++;
                if (syncs >= pauseEveryXSyncs)
                {
                    syncs = 0;
                    foreach (CellData.ClanInfluence c in influences)
                    {
                        if (c == null)
                            Debug.Log("null influence");
                    }
                    RpcSyncCellInfluence(x, y, influences);
                    yield return new WaitForSeconds(0.1f);
                }
            }
        }
    }

    /// <summary>
    /// When a group contains cell (11,11), every cell display in the 12 by 12 range is redrawn
    /// after that cell is applied.
    /// </summary>
    [ClientRpc]
    void RpcSyncCellInfluence(int[] x, int[] y, CellData.ClanInfluence[] influences)
    {
        if (isServer) //no self-sync
            return;

        for (int i = 0; i < x.Length; i++)
        {
            CellData cell = CellManager.cellManager.GetCellData(x[i], y[i]);
            cell.SyncInfluencers(influences, i * 3);

            //Update cell influence render after everything is done
            if (x[i] == 11 && y[i] == 11)
            {
                for (int xx = 0; xx < 12; xx++)
                {
                    for (int yy = 0; yy < 12; yy++)
                    {
                        cell = CellManager.cellManager.GetCellData(xx, yy);
                        if (cell.influenceMapDisplay)
                        {
                            cell.influenceMapDisplay.UpdateDisplay();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Applies an influence bomb to one cell on clients. The server skips it.
    /// </summary>
    [ClientRpc]
    public void RpcInfluenceBomb(int x, int y, CellData.InfluenceStack[] stacks)
    {
        if (isServer)
            return;
        CellManager.cellManager.GetCellData(x, y).InfluenceBomb(stacks);
    }

    /// <summary>
    /// Releases the held ship by clearing its captainSpawningIn flag and dropping the reference. It
    /// does nothing when no ship is held.
    /// </summary>
    void ClearDontDeleteShip()
    {
        if (dontDeleteShip)
        {
            dontDeleteShip.captainSpawningIn = false;
            dontDeleteShip = null;
        }
    }

    [ClientRpc]
    public void RpcSyncPirateKing(GameObject ship)
    {
        if (isServer)
            return;

        GMData.GMDataScript.SyncPirateKing(ship);
    }


    /// <summary>
    /// For each of the four contract slots, the first living teammate holding a contract in that
    /// slot supplies it. That contract is copied into this player's inventory, assigned to clients
    /// with the original home ship (or null) and then synced. Later teammates' contracts in the
    /// same slot are skipped.
    /// </summary>
    void SyncContracts()
    {
        bool[] contractSlotsToSync = new bool[4];
        //sync for the server so it can reinstantiate
        foreach (playerHP comrade in GMData.GMDataScript.teamData[lpm.playerTeamNum].livingPlayers)
        {
            if (comrade)
            {
                for (int i = 0; i < 4; i++)
                {
                    Contracts.Contract c = comrade.pc.inventory.GetContract(i);
                    if (c != null && !contractSlotsToSync[i])
                    {
                        contractSlotsToSync[i] = true;
                        pc.inventory.AddToContract(c, i);
                        RpcAssignContract(c.baseContract, pc.originalHomeShip ? pc.originalHomeShip.gameObject : null, i);
                        c.SyncContract(this);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Marks the ship so it is not despawned during the solo transition and makes it this player's
    /// home ship.
    /// </summary>
    [ClientRpc]
    void RpcSaveShipForSolo(GameObject ship)
    {
        shipManager sm = ship.GetComponent<shipManager>();
        sm.dontDespawnForSoloTransition = true;
        pc.homeShip = sm;
    }


    [ClientRpc]
    void RpcStopOrbiting()
    {
        GMData.GMDataScript.orbitBuildingShips = false;
    }

    /// <summary>
    /// Stores the team's original spawn cell and ID on the client. RedeployTeam uses this to point
    /// late joiners at the spawn.
    /// </summary>
    [ClientRpc]
    void RpcDesignateOriginalSpawnPoint(int x, int y, int id)
    {
        GMData.GMDataScript.SetPlayerOriginalSpawnPoint(x, y, id);
    }
}
