using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using TMPro;

public partial class shipManager : NetworkBehaviour
{
    /// <summary> Shows, hides and paints this ship's map blip for the local player. </summary>
    public void TryShowBlip()
    {
        // If the client exists, and this object should have a blip, and we are not special, then we need to show a blip.
        if (isClient & playercontrol.localPC & !hideBlip & !(special == SpecialVariants.heliumSalesman))
        {
            // If this ship is destroyed, we hide the blip and abort the update.
            if (sProps.destroyed)
            {
                sProps.blip.SetActive(false);
                return;
            }
            sProps.blip.SetActive(true);
            // First, we hide the core.
            sProps.blipRenderer.gameObject.SetActive(false);

            bool isClan = false;
            // If this ship is on a team, we need to check for clan colors.
            if (team > -1)
            {
                GMData.GameTeamData teamData = GMData.GMDataScript.teamData[team];
                // If the clanID is set (because clanID == 0 is unclanned) Then we prepare to show the core, bounty, and clan.
                if (teamData.clanID != 0ul)
                {
                    isClan = true;
                    sProps.blipRenderer.gameObject.SetActive(true);
                    sProps.blipRenderer.material = teamData.clanData.flag.blipCoreMaterial;
                }
            }

            // If this ship has ever had a bounty, we show the bounty elements
            if (everHadABounty)
            {
                // We need to show at least the core (purple. Unless clanned, then the clan color is shown)
                sProps.blipRenderer.gameObject.SetActive(true);
                // Faded skull sprite for the bounty can be shown
                if (skullBounty)
                {
                    sProps.skullRend.gameObject.SetActive(true);
                    if (pirateKing)
                    {
                        // Faded skull sprite for the bounty can be shown as the King skull
                        sProps.ShowKingSkullBountyMarker();
                    }
                    else
                    {
                        sProps.ShowSkullBountyMarker();
                    }
                }
                else
                {
                    sProps.skullRend.gameObject.SetActive(false);
                }

                // If there is no clan color being applied, we show the standard purple sprite
                if (!isClan)
                {
                    // A bounty never overrides the clan colour.
                    sProps.blipRenderer.material = sProps.bountyBlipMat;
                }

                // Update the bounty text
                bountyAmountText.text = bounty.ToString();
            }
            else
            {
                // Otherwise, we kill all the bounty elements
                bountyAmountText.text = string.Empty;
                sProps.skullRend.gameObject.SetActive(false);
                if (!isClan)
                {
                    sProps.blipRenderer.material = sProps.vanillaBlipMat;
                }
                else
                {
                    // A clanned ship with no bounty still shows its clan-coloured core.
                    sProps.blipRenderer.gameObject.SetActive(true);
                }
            }

            // If this ship is on the local player's team, we gotta show the core and hide the ally, because you cannot be an ally of yourself
            if (team == playercontrol.localPC.hpModule.team)
            {
                sProps.blipRenderer.gameObject.SetActive(true);
                sProps.allyRend.gameObject.SetActive(false);
            }
            // If this ship is allied with the local player's team, we show the ally icon
            else if (GMData.GMDataScript.AreTeamsAllied(team, playercontrol.localPC.hpModule.team))
            {
                sProps.allyRend.gameObject.SetActive(true);
            }
            // Aint our teammate or our ally? better hide that friendly icon!
            else
            {
                sProps.allyRend.gameObject.SetActive(false);
            }

            PaintMapMarker();
        }
        // Otherwise we turn off the blip
        else
        {
            // SetActive is called only when the blip is still active.
            if (sProps.blip.activeSelf)
                sProps.blip.SetActive(false);
        }
    }

    /// <summary>Has this ship moved into a new cell? If so, update the cell information to be tracked.</summary>
    private void TrackCell()
    {
        // After cleanup the ship is never registered in cells again.
        if (done & !cleanedUp)
        {
            currentCell = CellManager.cellManager.GetCellOfPosition(transform.position);
            if (currentCell != lastCell)
            {
                Track();
            }
        }
    }

    private void Track()
    {
        PositionSkullBountyMarker();

        // If on client side, and this ship is a player ship, and it hasn't teleported, we update the Challenge progress
        if (isClient && sailingShip && !hasTeleported)
        {
            RunFrancisDrakeChallenge();
        }

        // Debug ship tracking.
        if (ChatManager.debug)
        {
            string message = "Ship entered cell " + currentCell.ToString() + " mass: " + rb.mass.ToString();
            ChatManager.chatManager.AddMessage(message);
            Debug.Log(message);
        }

        // Make sure the game knows we entered a cell.
        enteredACell = true;
        // Register this ship in the new cell
        CellManager.cellManager.RegisterShipInCell(this, lastCell, currentCell);

        // Update the current cell data
        currentCellData = CellManager.cellManager.GetCellDataSafe(currentCell);

        // Next, we build the grid of cells around the ship in the new cell, registering and unregistering the nearby cells
        oldNearbyCells = new List<Vector2Int>(newNearbyCells);
        newNearbyCells.Clear();
        // These are relative cell positions.
        dif.x = -nearbyRange;
        // This builds a (2r + 1)² square of cells, so 9 cells for a range of 1. It writes into the
        // dif field, which CheckingCorner reads.
        while (dif.x <= nearbyRange)
        {
            dif.y = -nearbyRange;
            while (dif.y <= nearbyRange)
            {
                newNearbyCells.Add(currentCell + dif);
                dif.y++;
            }
            dif.x++;
        }
        // Anything in the old cells that's not in the new cells gets unregistered
        foreach (Vector2Int v in oldNearbyCells)
        {
            if (!newNearbyCells.Contains(v))
                CellManager.cellManager.UnregisterShipNearbyCell(this, v);
        }
        // And anything in the new cells that's not in the old cells gets registered
        foreach (Vector2Int v in newNearbyCells)
        {
            if (!oldNearbyCells.Contains(v))
                CellManager.cellManager.RegisterShipNearbyCell(this, v);
        }

        shipEnteredCellEventHandler?.Invoke(this);

        // Server-side ownership timout and orphaned ship despawning
        if (isServer && isAI)
        {
            if (!CellManager.CellOnMap(currentCell))
            {
                bool reprieved = false;

                foreach (shipManager ship in GMData.GMDataScript.allAirships)
                {
                    if (ship && !ship.isAI)
                    {
                        // This local shadows the dif field used by the nearby-cell loop. Distance
                        // is Euclidean in cells: (2, 2) gives 2.83 and is reprieved, while (3, 1)
                        // gives 3.16 and is not.
                        Vector2Int dif = ship.currentCell - currentCell;
                        if (dif.magnitude <= 3)
                        {
                            reprieved = true;
                            break;
                        }
                    }
                }

                if (!reprieved)
                {
                    Debug.Log("Cleaned up out of bounds distant ship");
                    damageManager.DestroyShip(this, true);
                }
            }
            // If this AI ship is more than 2 cells away from its pilot's cell, find a new owner.
            if (pilot)
            {
                // A difference of (2, 1) has length 2.24, which triggers an owner change. (2, 0)
                // does not.
                Vector2Int dif = currentCell - pilot.GetComponent<commands>().cell;
                if (dif.magnitude > 2f)
                {
                    AirshipGenerator.FindNewAirshipOwner(this, null);
                }
            }
        }
        // lastCell is updated last. RegisterShipInCell above needs the previous cell, and
        // TrackCell compares against it.
        lastCell = currentCell;
    }

    private void Untrack()
    {
        // If the game knows that this ship has entered a cell...
        if (enteredACell)
        {
            // If the current cell is on the map, the ship exits it.
            if (CellManager.CellOnMap(currentCell))
                CellManager.cellManager.cellPropsGrid[currentCell.x, currentCell.y].ShipExit(this);

            // Next, we unregister from all nearby cells.
            foreach (Vector2Int v in newNearbyCells)
            {
                CellManager.cellManager.UnregisterShipNearbyCell(this, v);
            }
        }
    }

    private void PositionSkullBountyMarker()
    {
        // Cells are 1024 units apart on the map, measured from the cell manager's current cell.
        // The height is fixed at 99.9.
        if (skullBounty)
            skullBountyMapMarker.position = new Vector3((currentCell.x - CellManager.cellManager.currentCell.x) * 1024f, 99.9f, (currentCell.y - CellManager.cellManager.currentCell.y) * 1024f);
    }

    /// <summary>
    /// Advances the challenge when the ship reaches its next destination cell.
    /// </summary>
    private void RunFrancisDrakeChallenge()
    {
        // First, this ship needs to belong to our team
        if (spawnedOnTeam != playercontrol.localPC.hpModule.team)
            return;
        // Second, we need to be captain
        if (!playercontrol.localPC.hpModule.isCaptain)
            return;

        // If ship is in the next cell it needs to be...
        if (francisDrakeProgress < francisDrakeDestination.Length && currentCell == francisDrakeDestination[francisDrakeProgress])
        {
            // Destinations must be reached in order. The challenge advances once, on the last one,
            // and the length check stops any further counting.
            francisDrakeProgress++;
            if (francisDrakeProgress == francisDrakeDestination.Length)
            {
                QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.achFrancisDrake, 1);
            }
        }
    }

    #region ship management functions
    public void decreaseRootCt()
    {
        sProps.rootCt--;
        // The ship becomes dynamic when the count reaches zero. Nothing here makes it kinematic
        // again.
        if (sProps.rootCt <= 0)
        {
            rb.isKinematic = false;
        }
    }

    [ClientRpc]
    public void RpcDestroyShip()
    {
        // The server cleans up on its own side, so only clients need to do it here.
        if (!isServer)
        {
            // This runs only on clients. On the server, the later OnDestroy call is a no-op thanks
            // to the cleanedUp flag.
            CleanUpProcedures();
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Clears all delegates so no persisting objects keep calling into this ship.
    /// </summary>
    private void ClearDelegates()
    {
        finalizeParts = null;
        getPressureDraw = null;
        getCapacitorPressure = null;
        applyThrustsCallback = null;
        applyPostLimitThrustsCallback = null;
        giveCapacitorPressure = null;

        sProps.shipDefeatedEvent = null;
        shipDestroyedCallback = null;
        sProps.shipPressurelessEvent = null;

        CombinesCompleteEvent = null;
    }

    /// <summary>
    /// Raise defeat and destruction events, deregister from GM, dequeue from surrounding cells, and clear map markers.
    /// </summary>
    public void CleanUpProcedures()
    {
        // Runs only once per ship.
        if (!cleanedUp)
        {
            // The flag is set before any callback runs, so a callback that re-enters this method
            // returns immediately.
            cleanedUp = true;

            shipDestroyedCallback?.Invoke(this);

            if (pirateKing)
                GMData.GMDataScript.ClearPirateKing();

            // Each event is raised only if its flag was not already set, so an earlier defeat or
            // destruction is not reported twice.
            if (!sProps.destroyed)
            {
                sProps.destroyed = true;
                sProps.shipPressurelessEvent?.Invoke(this);
            }

            if (!sProps.defeated)
            {
                sProps.defeated = true;
                sProps.shipDefeatedEvent?.Invoke(this);
            }

            if (GMData.GMDataScript)
            {
                if (ChatManager.debug)
                {
                    string message = "Ship destroyed. Mass: " + startMass.ToString() + " Cell: " + currentCell.ToString();
                    ChatManager.chatManager.AddMessage(message);
                    Debug.Log(message);
                }
                GMData.GMDataScript.checkForDisabled = true;
                GMData.GMDataScript.RemoveShip(this);
                Untrack();
            }

            if (mapMarkerSprite)
            {
                mapMarkerSprite.gameObject.SetActive(false);
            }

            if (mapMarkerSprite && mapMarkerSprite.gameObject)
                Destroy(mapMarkerSprite.gameObject);

            if (skullBountyMapMarker)
            {
                Destroy(skullBountyMapMarker.gameObject);
            }

            shipEnteredCellEventHandler = null;
        }
    }

    private bool CheckingCorner()
    {
        // This is true for cells near the corners of the square. With range 2, cells whose |x| +
        // |y| is at least 3 count, such as (2, 1), (1, 2) and (2, 2).
        return Mathf.Abs(dif.x) + Mathf.Abs(dif.y) >= 2 * nearbyRange - 1;
    }


    // Draws a line showing whether the ship's rigidbody is asleep.
    private void OnDrawGizmos()
    {
        Gizmos.color = rb.IsSleeping() ? Color.green : Color.red;
        Gizmos.DrawLine(transform.position, transform.position + Vector3.up * 20);
    }

    private void OnDestroy()
    {
        // The non-short-circuit & evaluates every operand. Setting extracted first keeps a second
        // pass from adding the same parts twice.
        if (!extracted & isClient & !cleanedUp & gameMode == GameModesData.GameModes.expedition && playerFortress & dontDespawnForSoloTransition)
        {
            extracted = true; // Just in case RpcMarkExtracted doesn't work so I don't extract twice.
            int[] extractedShipPartCounts = AirshipGenerator.DismantleShip(this, true);
            QuestManager.ApplyShipCostMultiplier(extractedShipPartCounts);
            QuestManager.qm.AddToStockpile(extractedShipPartCounts, QuestManager.StockpileTypes.partsGained);
            int cargoCount;
            QuestManager.qm.AddToStockpile(AirshipGenerator.CollectCargo(this, out cargoCount), QuestManager.StockpileTypes.itemsGained);

            // The original home ship may not have travelled with this ship, so it is extracted too if it is close.
            if (playercontrol.localPC.originalHomeShip)
            {
                Vector3 uncoveredOnHome = playercontrol.localPC.originalHomeShip.transform.position - this.transform.position;
                // 10000 is a squared distance, so the home ship must be within 100 units.
                if (uncoveredOnHome.sqrMagnitude < 10000f)
                {
                    shipManager homeShip = playercontrol.localPC.originalHomeShip.GetComponent<shipManager>();
                    homeShip.extracted = true;
                    int[] extractedHomeShipPartCounts = AirshipGenerator.DismantleShip(homeShip, true);
                    QuestManager.ApplyShipCostMultiplier(extractedHomeShipPartCounts);
                    QuestManager.qm.AddToStockpile(extractedHomeShipPartCounts, QuestManager.StockpileTypes.partsGained);
                    int homeCargoCount;
                    QuestManager.qm.AddToStockpile(AirshipGenerator.CollectCargo(homeShip, out homeCargoCount), QuestManager.StockpileTypes.itemsGained);

                    // Collected and lost bounties come home with us too.
                    int brought = homeShip.collectedBounty;
                    // The ransom is half the bounty, and 10 less while a skull bounty has none
                    // collected. A bounty of 50 gives 15.
                    int ransom = homeShip.bounty / 2;
                    if (homeShip.skullBounty & homeShip.skullBountiesCollected < 1)
                    {
                        ransom -= 10;
                    }
                    // One array carries both values, earned first and then lost.
                    int[] bountyArray = new int[] { brought };
                    QuestManager.qm.AddToStockpile(bountyArray, QuestManager.StockpileTypes.bountyEarned);
                    bountyArray[0] = ransom;
                    QuestManager.qm.AddToStockpile(bountyArray, QuestManager.StockpileTypes.bountyLost);
                }
            }
        }

        // Cleanup runs before meshes, materials and delegates are destroyed, so the callbacks it
        // raises still see a complete ship.
        CleanUpProcedures();

        // combineMFs and combineRends are parallel arrays. A missing mesh filter means the
        // renderer at the same index is skinned.
        for (int i = 0; i < combineMFs.Length; i++)
        {
            if (combineMFs[i])
            {
                Destroy(combineMFs[i].sharedMesh);
            }
            else
            {
                SkinnedMeshRenderer smr = (SkinnedMeshRenderer)combineRends[i];
                Destroy(smr.sharedMesh);
                smr.bones = null;
            }
        }

        Destroy(partMaterials[0]);

        Destroy(universalPartMaterial);

        DestroyImmediate(colorPallete);
        DestroyImmediate(specularPallete);

        ClearDelegates();

        firePowerParts = null;


        // Clean network stuff
        damagedByPlayers = null;
        damagedByShips = null;
        aiBrain = null;
        sProps = null;
        networkIdentity = null;
        combineVerts = null;
        combineUV2 = null;
        pilot = null;
        aftOwner = null;
        forwardOwner = null;
        portOwner = null;
        starboardOwner = null;
        lastDamagedBy = null;
        trueLastDamagedBy = null;


        // Destroy the map marker.
        if (mapMarkerTransform)
            Destroy(mapMarkerTransform.gameObject);

        foreach (ShipWidePartData shipWidePartData in shipWidePartDatas)
        {
            shipWidePartData.CleanUp();
        }
        shipWidePartDatas = null;
    }
    #endregion

    #region spawning

    /// <summary>
    /// True when the ship has no pressure and no engines to produce more.
    /// </summary>
    public bool NoMorePressureEver()
    {
        // Without pressure and without engines, no pressure can ever be produced again.
        return !hasPressure & sProps.engineCount == 0;
    }

    /// <summary>Whether the given team may respawn on this ship.</summary>
    public bool FitToRespawn(int t, bool teamOverride)
    {
        // The ship must be allied to the team or overridden, able to get pressure, and hold at
        // least one recon pod.
        return (GMData.GMDataScript.AreTeamsAllied(t, team) | teamOverride) & !NoMorePressureEver() & sProps.reconPods.Count > 0;
    }

    private void Update()
    {
        TrackCell();
        if (done)
        {
            ManagePlayerControls();

            foreach (ShipWidePartData shipWideData in shipWidePartDatas)
            {
                shipWideData.Update();
            }
        }
    }

    private void FixedUpdate()
    {
        if (done)
        {
            // Guard against NaN or infinite control values.
            if (float.IsNaN(vTurn) | float.IsInfinity(vTurn))
                vTurn = 0;
            if (float.IsNaN(fThrust) | float.IsInfinity(fThrust))
                fThrust = 0;
            if (float.IsNaN(uLift) | float.IsInfinity(uLift))
                uLift = 0;

            if (simulate)
            {
                if (rammingCD > 0f)
                {
                    rammingCD -= Time.fixedDeltaTime;

                    // Rams forget which parts they have hit only at the moment the cooldown
                    // crosses zero.
                    if (rammingCD <= 0f)
                    {
                        foreach (Ram ram in sProps.rams)
                        {
                            ram.ResetHitParts();
                        }
                    }
                }

                // Ram damage decays linearly to zero in 10 seconds from its maximum. With max 100
                // it drops by 10 per second.
                ramDamage = Mathf.MoveTowards(ramDamage, 0f, Time.fixedDeltaTime * maxRamDamage / 10f);

                SpinProps();

                TurnRudds();
            }

            fireFixedCannons();

            CalcPresReq();

            // The check counts available capacitor pressure, but the ratio uses capacitorPressure.
            // With pressureMax 50, capacitor 30 and requirement 100, efficiency is 0.8.
            if (pressureMax + availableCapcitorPressure > 0L)
            {
                // We want to avoid dividing by a pressure requirement of 0, so full efficiency is used then.
                if (pressureReq <= 0)
                {
                    efficiency = 1;
                }
                else
                {
                    // Efficiency is the current pressure over the required pressure
                    efficiency = Mathf.Clamp01((float)(pressureMax + capacitorPressure) / (float)pressureReq);
                }

                // CheckIfDisabled runs only when pressure is gained or lost, not on every step.
                if (!hasPressure)
                {
                    hasPressure = true;
                    CheckIfDisabled();
                }
            }
            else
            {
                efficiency = 0;

                if (hasPressure)
                {
                    hasPressure = false;
                    CheckIfDisabled();
                }
            }

            foreach (ShipWidePartData shipWideData in shipWidePartDatas)
            {
                shipWideData.FixedUpdate();
            }

            if (tireLoop.isPlaying)
            {
                tireLoop.volume = 0;
                tireLoop.pitch = 0.5f;
            }

            // The order matters. Generic thrusts are added before LimitTotalForces clamps the
            // totals, and post-limit thrusts after it. The speed boost multiplies the limited
            // totals. The altitude limit reads those boosted totals. ApplyTotalForces then applies
            // everything last.
            if (simulate & !rb.isKinematic)
            {
                FindLocalVelocities();

                GetWind();

                Lift();

                Thrust();

                BallastLift();

                RudderForce();

                ConfineToBorders();

                ApplyGenericThrusts();

                LimitTotalForces();

                ApplyPostLimitThrusts();

                GetSpeedBoost();

                limitAltitude();

                ApplyTotalForces();
            }

            TryDisablingCollisions();

            if (isServer && isAI && special != SpecialVariants.heliumSalesman && special != SpecialVariants.cameraMan && (sProps.engineCount > 0 || capacitorCount > 0) && transform.position.y < 15f)
            {
                // The timer is not reset when the ship rises above 15, so time spent below adds up
                // across dips. Every 10 seconds accumulated, the engines take 300 damage.
                superSubmergeTimer += Time.fixedDeltaTime;

                if (superSubmergeTimer > 10)
                {
                    superSubmergeTimer = 0;

                    commands.cmds.DamageShipEngines(gameObject, 300);
                }
            }

            // This uses local height, so ships outside -100 to 1000 are destroyed by the server.
            if (isServer && (transform.localPosition.y < -100f || transform.localPosition.y > 1000f))
            {
                damageManager.DestroyShip(this, true);
            }
        }
    }

    /// <summary> Wind acts on the ship from the outside world. </summary>
    private void GetWind()
    {
        wind = GMData.GMDataScript.GetWind();

        // AI ships without props get no wind force. The wind value is still stored for other code.
        if (isAI && sProps.propCount == 0)
        {
            return;
        }

        // Set of forces experienced by the sail
        Vector3 windForce = transform.InverseTransformDirection(wind);
        windForce = Vector3.Scale(sProps.surfaceArea, windForce);

        // Wind is zero at or below altitude 120 and reaches full strength at 200, so at 160 it is
        // half. It also scales from zero at mass 0 to full once the mass reaches a tenth of
        // startMass.
        windForce *= 25f * Mathf.InverseLerp(120f, 200f, transform.position.y) * Mathf.InverseLerp(0f, startMass / 10f, rb.mass);

        rb.AddRelativeForce(windForce);
    }
    #endregion

    #region Crew Orders and LOD
    public void SetOrders(int order)
    {
        // The change is applied locally at once for responsiveness, then sent to the server.
        if (order != (int)crewOrders && hasAuthority)
        {
            // Tell the server to set our crew orders to this for all clients
            CmdSetOrders(order);
            // Tell ourselves to set our crew orders, which we do locally too, so the value updates immediatedly rather than when the server syncs it
            crewOrders = (CrewOrders)order;
            // Show the new orders on the HUD.
            UI_HUDManager.HUDCanvas.QuestCompletePopup("Crew Orders", orderDescriptions[order], string.Empty);
        }
    }

    public void ReloadAITurrets()
    {
        if (hasAuthority)
        {
            foreach (turret turret in sProps.turrets)
            {
                turret.QueueAIReload();
            }
        }
    }

    [Command]
    void CmdSetOrders(int order)
    {
        // Only known crew orders are accepted.
        if (!System.Enum.IsDefined(typeof(CrewOrders), (CrewOrders)order))
            return;
        // Tell the server to set this value for all clients
        crewOrders = (CrewOrders)order;
        RpcSetOrders(order);
    }

    [ClientRpc]
    void RpcSetOrders(int order)
    {
        // The client with authority already applied the orders in SetOrders. Set this ship's crew orders for the other clients.
        if (!hasAuthority)
        {
            crewOrders = (CrewOrders)order;
            if (isClient && playercontrol.localPC.homeShip == this)
                UI_HUDManager.HUDCanvas.QuestCompletePopup("Crew Orders", orderDescriptions[order], string.Empty);
        }
    }

    [ClientRpc]
    public void RpcSyncOrders(int order)
    {
        crewOrders = (CrewOrders)order;
    }



    [ClientRpc]
    public void RpcSyncAgression(int agression)
    {
        targetingAggression = (TargetingAggression)agression;
    }

    [ClientRpc]
    public void RpcMarkExtracted()
    {
        extracted = true;
    }

    public void ServerSetExtracted()
    {
        extracted = true;
        RpcMarkExtracted();
    }

    private void SwapLevelOfDetail(int swapTo)
    {
        // If the LOD is swappable...
        if (lodsDone)
        {
            // If the LODs to swap are not the same...
            if (swapTo != qualityLevel)
            {
                // Turn off all renderers in the current LOD
                if (qualityLevel > -1 && qualityLevel < 3)
                {
                    foreach (Renderer r in levelsOfDetail[qualityLevel].renderers)
                    {
                        if (r)
                            r.enabled = false;
                    }
                }
                // Turn on all renderers in the new LOD
                if (swapTo > -1 && swapTo < 3)
                {
                    foreach (Renderer r in levelsOfDetail[swapTo].renderers)
                    {
                        if (r)
                            r.enabled = true;
                    }
                }
                qualityLevel = swapTo;
                // Simulating occurs at the two highest levels of detail or with authority
                simulate = qualityLevel < 2 || HasAuthority();
                // Only ships with wheels have a tire loop
                if (sProps.wheelCount > 0)
                {
                    if (qualityLevel > 1)
                    {
                        tireLoop.Stop();
                    }
                    else
                    {
                        if (!tireLoop.isPlaying)
                        {
                            tireLoop.Play();
                        }
                    }
                }
            }
        }
    }

    public override void OnStartAuthority()
    {
        base.OnStartAuthority();
        // Ships we gain authority over are simulated at every level of detail.
        if (isClient)
        {
            simulate = true;
        }
    }

    public override void OnStopAuthority()
    {
        base.OnStopAuthority();
    }

    private void ForceLevelOfDetail(int d)
    {
        lodsDone = true;
        qualityLevel = d;
        // This assumes exactly three levels and non-null renderers, unlike SwapLevelOfDetail.
        for (int i = 0; i < 3; i++)
        {
            if (i != d)
            {
                foreach (Renderer r in levelsOfDetail[i].renderers)
                {
                    r.enabled = false;
                }
            }
            else
            {
                foreach (Renderer r in levelsOfDetail[i].renderers)
                {
                    r.enabled = true;
                }
            }
        }
    }

    /// <summary>Disable collisions to save CPU when you're far away from a ship and not in control of it.</summary>
    private void TryDisablingCollisions()
    {
        // Only clients manage collisions and level of detail here.
        if (isClient)
        {
            float sqrDistance = (playercontrol.localPC.cam.transform.position - transform.position).sqrMagnitude;

            // Subtract renderer berth because we do not need to measure the distance from each renderer, just the closest -> biggest.
            sqrDistance -= sProps.berth * sProps.berth;

            // If collisions are on, but we are far away...
            if (rb.detectCollisions)
            {
                // If we are far away, but we're not controlling it, we turn off collisions to save some CPU
                if (!HasAuthority() && sqrDistance > collisionsOffDistance)
                {
                    rb.detectCollisions = false;

                    // If it has an engine, stop engine huff
                    engineHuff.Stop();

                    // If it has a prop, stop prop spin
                    propSpin.Stop();
                }
            }
            // If collisions are off, but we are closer...
            else
            {
                // If we are in control of the ship, we switch on collisons regardless of distance. We also need to start the engine huff.
                if (HasAuthority())
                {
                    rb.detectCollisions = true;

                    // If it has an engine, start engine huff
                    if (sProps.engineCount > 0)
                    {
                        engineHuff.Play();
                    }

                    // If it has a prop, start prop spin
                    if (sProps.propCount > 0)
                    {
                        propSpin.Play();
                    }
                }
                // If we are not in control of the ship, and it is not far away, we re-enable collisions.
                else if (sqrDistance < collisionsOnDistance)
                {

                    // If it has an engine, start engine huff
                    if (sProps.engineCount > 0)
                    {
                        engineHuff.Play();
                    }

                    // If it has a prop, start prop spin
                    if (sProps.propCount > 0)
                    {
                        propSpin.Play();
                    }

                    rb.detectCollisions = true;
                }
            }

            DetermineLevelOfDetail(sqrDistance);
        }
    }

    /// <summary>Decides the game's level of detail to target based on the distance between the ship and the camera, and asks the LODgroup to swap if the current level of detail is different from the target.</summary>
    private void DetermineLevelOfDetail(float squareDistance)
    {
        // Scale the apparent distance by the camera's zoom.
        squareDistance *= (playercontrol.localPC.camCon.cam.fieldOfView / 60);
        int targetLevel = 0;
        // This picks the first level whose threshold the distance is under. Beyond every
        // threshold, targetLevel equals the array length. With three levels that is 3, which
        // SwapLevelOfDetail treats as "no renderers enabled".
        for (; targetLevel < squareDetailDistances.Length; targetLevel++)
        {
            if (squareDistance < squareDetailDistances[targetLevel])
            {
                break;
            }
        }
        SwapLevelOfDetail(targetLevel);
    }

    /// <summary> Boosts forward thrust when flying towards other ships. </summary>
    private void GetSpeedBoost()
    {
        if (rb.velocity != Vector3.zero & !isAI)
        {
            normalizedVelocity = rb.velocity.normalized;

            ManageSpeedBoostLoop();

            // If this ship itself is in the list, its zero offset makes the dot term zero, so it
            // adds no boost.
            GetShipSpeedBoost(shipArray[shipArrayIndex]);

            // We boost the forward thrusts after everything else has applied.
            totalRelativeForceHeightUnlimited.z *= maxBoost;
            totalRelativeForce.z *= maxBoost;
            totalRelativeBonusForce.z *= maxBoost;
        }
    }

    /// <summary> Checks one ship per step, refreshing the ship list and the max boost at the end of each loop. </summary>
    private void ManageSpeedBoostLoop()
    {
        // Adjust the max boost and get new ships at the end of each loop
        if (shipArrayIndex >= shipArrayLength)
        {
            shipArrayIndex = 0;
            maxBoost = tempMaxBoost;
            tempMaxBoost = 1f;
        }

        // Refresh the ship list at the start of the loop to prepare for the next speed boost final adjustment.
        if (shipArrayIndex == 0)
        {
            shipArray = GMData.GMDataScript.allAirships.ToArray();
            shipArrayLength = shipArray.Length;
        }
    }

    /// <summary> Computes the speed boost given by one other ship. </summary>
    private void GetShipSpeedBoost(shipManager allAirship)
    {
        if (allAirship)
        {
            // Find the vector to the other ship
            Vector3 distantShipVector = allAirship.transform.position - transform.position;

            // Find the angle between us and the other ship
            float angle = Vector3.Angle(transform.forward, distantShipVector);

            // 0 < angle < speedBoostAngle
            if (angle < speedBoostAngle)
            {
                // How much of our velocity points towards the other ship.
                float apparentVelocityProportion = Mathf.Clamp01(Vector3.Dot(normalizedVelocity, distantShipVector.normalized) * 2);

                // 0 < dist < speedBoostRange
                float ourDist = distantShipVector.magnitude;
                // This is the distance factor. With range 200 and falloff 50, it is 1 up to 150
                // units, 0.5 at 175, and 0 at 200 or more.
                ourDist = Mathf.Clamp01((speedBoostRange - ourDist) / speedBoostRangeFalloff);

                // 0 < otherBoost < 1.5
                float otherBoost = apparentVelocityProportion * Mathf.Clamp((speedBoostAngle - angle) / speedBoostAngleFalloff, 0f, 1.5f) * ourDist;

                // tempMaxBoost starts each sweep at 1, so the multiplier applied to forward thrust
                // is never below 1.
                tempMaxBoost = Mathf.Max(tempMaxBoost, otherBoost);
            }
        }
        shipArrayIndex++;
    }

    private void ConfineToBorders()
    {
    }

    /// <summary>Pulls ships back down when they fly above the altitude soft cap.</summary>
    private void limitAltitude()
    {
        // Negative when the ship is above the soft cap.
        float downwardsAltitudeIncentive = Mathf.Min(altMod * (altSoftCap - transform.localPosition.y), 0);

        // We calculate the world force applied by the ship's thrusts.
        Vector3 shipDownwardsForce = transform.localRotation * (totalRelativeForce * thrustMultiplier + totalRelativeBonusForce);

        // Above the soft cap the incentive is negative, and every term pulls down. First, upward
        // thrust is cancelled in proportion to the incentive, fully once it reaches -1. Second,
        // climbing speed is resisted. Third, a pull grows with mass. Below the cap the incentive
        // is 0, and all three terms are zero.
        downForce = Mathf.Max(shipDownwardsForce.y, 0) * Mathf.Clamp(downwardsAltitudeIncentive, -1, 0) + Mathf.Min(downwardsAltitudeIncentive * rb.velocity.y * altVelMod, 0) + downwardsAltitudeIncentive * rb.mass * altMassMod;

        // Apply and pull high airships back down
        rb.AddForce(Vector3.up * Mathf.Min(downForce, 0));
    }

    private void ApplyGenericThrusts()
    {
        applyThrustsCallback?.Invoke();
    }

    private void ApplyPostLimitThrusts()
    {
        applyPostLimitThrustsCallback?.Invoke();
    }

    /// <summary>Adds the thrust and torque of all ballast parts to the ship's totals.</summary>
    private void BallastLift()
    {
        Vector3 totalBallastLift = zero, curTorque, totalBallastTorque = zero;
        float curReduction;
        foreach (ballast b in sProps.uThrustParts)
        {
            // With tilt controls, ballasts behind the centre (negative z) push inversely.
            b.inv = tiltControls && b.localThrustLocation.z < 0;
            b.GetThrust();

            curTorque = b.thrust;
            totalBallastLift += curTorque;

            totalBallastTorque += Vector3.Cross(b.localThrustLocation - rb.centerOfMass, curTorque);
        }

        curReduction = ballastTorqueReduction * rb.mass;

        // Pitch torque is left unreduced under tilt controls, so ballasts can tilt the ship. Yaw
        // and roll are always shrunk toward zero by an amount proportional to mass.
        totalBallastTorque.x = AirshipGenerator.ShiftToZero(totalBallastTorque.x, tiltControls ? 0 : curReduction);
        totalBallastTorque.y = AirshipGenerator.ShiftToZero(totalBallastTorque.y, curReduction);
        totalBallastTorque.z = AirshipGenerator.ShiftToZero(totalBallastTorque.z, curReduction);

        // Ballast thrust and torque are scaled by the engine efficiency.
        totalBallastLift *= efficiency;
        totalRelativeForce += totalBallastLift;
        totalRelativeTorques += totalBallastTorque * efficiency;
    }

    /// <summary>Applies balloon lift, gravity, cargo weight, and water buoyancy and drag on submerged balloons.</summary>
    private void Lift()
    {
        // While the cell's extra props are still loading, lift, gravity, cargo weight and buoyancy
        // are all skipped. The ship is not pulled down before the ground it could fall onto
        // exists.
        if (currentCellData && currentCellData.hasExtraProps && !currentCellData.extraPropsLoaded)
        {
            return;
        }

        Vector3 com = rb.centerOfMass;

        // Initially, the lift status is the same as the mass. Partitioning will happen later.
        float effectiveCargoWeight = cargoWeight;
        // Weight here is mass * 10 plus cargo. Lift and buoyancy are subtracted from it below, and
        // any remainder is clamped at zero at the end.
        unliftedWeight = rb.mass * 10f + cargoWeight;

        if (totalLift > 0)
        {
            // Calculate X and Z offset of the center of lift from the center of mass
            CoLPlanar.x = CoL.x - com.x;
            CoLPlanar.y = CoL.z - com.z;
            // The horizontal offset of the centre of lift has a dead zone of radius 6. Offsets
            // under 6 units are ignored, and larger ones are shortened by 6. For example, (8, 6)
            // has length 10 and becomes (4.8, 3.6), which has length 4.
            if (CoLPlanar.sqrMagnitude < 36f)
            {
                CoLPlanar = Vector2.zero;
            }
            else
            {
                CoLPlanar -= 6 * CoLPlanar.normalized;
            }

            Vector3 lifter;
            // Lift is capped at the full weight, so surplus lift never pushes the ship upward. All
            // the cargo then counts as carried.
            if (totalLift > shipMass * 10f + cargoWeight)
            {
                lifter = new Vector3(0f, shipMass * 10f + cargoWeight, 0f);
                effectiveCargoWeight = 0;
            }
            else
            {
                lifter = new Vector3(0f, (float)totalLift, 0);
                // When lift falls short of the hull weight, the shortfall is added onto the cargo
                // weight. With shipMass 100 (hull weight 1000), totalLift 800 and cargo 50,
                // Min(800 - 1000, 0) is -200, so the effective cargo weight is 250. When lift
                // covers the hull, Min gives 0 and the effective cargo stays at the plain cargo
                // weight.
                effectiveCargoWeight = cargoWeight - Mathf.Min(totalLift - shipMass * 10f, 0);
            }

            float x = CoLPlanar.x;
            float y = CoL.y + 1;
            float z = CoLPlanar.y;

            Vector3 worldLift = base.transform.localRotation * new Vector3(x, y, z);

            rb.AddForce(lifter);
            rb.AddTorque(Vector3.Cross(worldLift, lifter));
            unliftedWeight -= lifter.y;
        }

        // Gravity is added as an acceleration, so it does not depend on mass. Cargo is added as a
        // plain force.
        rb.AddForce(gravityForce, ForceMode.Acceleration);
        rb.AddForce(Vector3.down * cargoWeight);

        Vector3 centerOfPlungedBuoyancy = Vector3.zero;
        plungeForce = 0f;
        float plungedSubmarineBuoyancy = 0f;
        centerOfSubmersibleBuoyancy = Vector3.zero;

        foreach (balloon b in sProps.liftParts)
        {
            if (b.partData.alive)
            {
                worldSpaceBalloonPos = b.transform.TransformPoint(b.centerOfLift);
                plunge = GMData.GMDataScript.GetSeaLevel(worldSpaceBalloonPos) - worldSpaceBalloonPos.y;

                // The balloon is under the sea level.
                if (plunge > 0f)
                {
                    worldSpaceBalloonPos = WorldToComLocal(worldSpaceBalloonPos);

                    // Shift the position towards the centerline.
                    worldSpaceBalloonPos.x = AirshipGenerator.ShiftToZero(worldSpaceBalloonPos.x, 0.5f);
                    worldSpaceBalloonPos.z = AirshipGenerator.ShiftToZero(worldSpaceBalloonPos.z, 0.5f);

                    // The drag point is pushed 1.5 units outward horizontally and 1 unit up before
                    // sampling the velocity there.
                    Vector3 dragDirection = Flatten(worldSpaceBalloonPos).normalized * 1.5f;
                    dragDirection.y = 1f;
                    worldSpaceBalloonPos += dragDirection;

                    // Water drag opposes the velocity at that point.
                    dragDirection = -GetLocalPointVelocity(worldSpaceBalloonPos);
                    dragDirection = AirshipGenerator.ShiftToZero(dragDirection, 1);

                    // Drag reaches full strength at half a unit of depth: plunge 0.25 gives half
                    // drag.
                    dragDirection *= waterDrag * b.buoyancy * Mathf.Clamp01(plunge * 2); // Drag grows with the depth.
                    // This adds 2.5 times the drag component along localUp in the direction of up.
                    dragDirection += Vector3.Dot(dragDirection, localUp) * 2.5f * up;

                    FakeAddForceAtLocalPosition(dragDirection, worldSpaceBalloonPos, waterDragTorqueReduction, ForceMode.Force);

                    worldSpaceBalloonPos = CoMLocalToWorld(worldSpaceBalloonPos);

                    // Submersible and floating balloons are collected separately.
                    plunge = Mathf.Clamp(plunge, 0f, 2f) * b.buoyancy * b.partData.effectiveness / 2;
                    if (b.submersible)
                    {
                        plungedSubmarineBuoyancy += plunge;
                        // This is a running weighted average, so no second pass is needed. A first
                        // balloon of weight 2 at A moves the centre to A. A second balloon of
                        // weight 1 at B moves it to A + (B - A) / 3.
                        centerOfSubmersibleBuoyancy += (worldSpaceBalloonPos - centerOfSubmersibleBuoyancy) * plunge / plungedSubmarineBuoyancy;
                    }
                    else
                    {
                        plungeForce += plunge;
                        centerOfPlungedBuoyancy += (worldSpaceBalloonPos - centerOfPlungedBuoyancy) * plunge / plungeForce;
                    }
                }
            }
        }

        if (plungeForce + plungedSubmarineBuoyancy > 0)
        {
            // Submarine buoyancy may not lift the ship beyond its remaining weight.
            float excessWeight = rb.mass * 10 - plungeForce - totalLift + effectiveCargoWeight;
            excessWeight = Mathf.Max(0, excessWeight);
            plungedSubmarineBuoyancy = Mathf.Clamp(plungedSubmarineBuoyancy, 0, excessWeight);

            if (plungedSubmarineBuoyancy > 0)
            {
                // Shift the submersible buoyancy center towards the center of mass.
                centerOfSubmersibleBuoyancy = WorldToComLocal(centerOfSubmersibleBuoyancy);
                centerOfSubmersibleBuoyancy.x = AirshipGenerator.ShiftToZero(centerOfSubmersibleBuoyancy.x, 5f);
                centerOfSubmersibleBuoyancy.z = AirshipGenerator.ShiftToZero(centerOfSubmersibleBuoyancy.z, 5f);
                centerOfSubmersibleBuoyancy = CoMLocalToWorld(centerOfSubmersibleBuoyancy);
                // The combined centre is weighted by each group's share. With submarine buoyancy 3
                // and floating buoyancy 1, t is 0.75, so the centre sits three quarters of the way
                // to the submersible centre.
                centerOfPlungedBuoyancy = Vector3.Lerp(centerOfPlungedBuoyancy, centerOfSubmersibleBuoyancy, plungedSubmarineBuoyancy / (plungedSubmarineBuoyancy + plungeForce));
            }

            FakeAddForceAtPosition((plungeForce + plungedSubmarineBuoyancy) * up, centerOfPlungedBuoyancy);
            unliftedWeight -= plungeForce + plungedSubmarineBuoyancy;
        }

        unliftedWeight = Mathf.Max(unliftedWeight, 0f);
    }

    public void FakeAddForceAtPosition(Vector3 worldForce, Vector3 worldPosition)
    {
        rb.AddForce(worldForce);
        // The torque is r × F about worldCOM, which gives the same result as applying the force at
        // that point.
        rb.AddTorque(Vector3.Cross(worldPosition - worldCOM, worldForce));
    }

    public void FakeAddForceAtPosition(Vector3 worldForce, Vector3 worldPosition, Vector3 torqueReduction)
    {
        rb.AddForce(worldForce);
        rb.AddTorque(Vector3.Scale(Vector3.Cross(worldPosition - worldCOM, worldForce), torqueReduction));
    }

    public void FakeAddForceAtPosition(Vector3 worldForce, Vector3 worldPosition, Vector3 torqueReduction, ForceMode forceMode)
    {
        rb.AddForce(worldForce, forceMode);
        rb.AddTorque(Vector3.Scale(Vector3.Cross(worldPosition - worldCOM, worldForce), torqueReduction), forceMode);
    }

    public void FakeAddForceAtLocalPosition(Vector3 force, Vector3 position, Vector3 torqueReduction, ForceMode forceMode)
    {
        rb.AddRelativeForce(force, forceMode);
        rb.AddRelativeTorque(Vector3.Scale(Vector3.Cross(position, force), torqueReduction), forceMode);
    }

    /// <summary>The velocity at a point on the body is the velocity plus angular velocity cross the local point.</summary>
    public Vector3 GetLocalPointVelocity(Vector3 comLocalPoint)
    {
        // v + ω × r, with both terms in centre-of-mass local space.
        return localVelocity + Vector3.Cross(localAngularVelocity, comLocalPoint);
    }

    /// <summary>Removes the components of a vector masked out by the flattener.</summary>
    private Vector3 Flatten(Vector3 v)
    {
        return Vector3.Scale(v, flattener);
    }

    /// <summary>Converts a vector in world space to a vector in center of mass space</summary>
    private Vector3 WorldToComLocal(Vector3 v)
    {
        return transform.InverseTransformPoint(v) - rb.centerOfMass;
    }
    #endregion
}
