/*
 * Spawns a captain's ship (and optionally a fort first) on the server, charges its cost in
 * expedition mode, and pairs Command and ClientRpc methods that carry time of day, contracts,
 * outposts, ship HP and part state, and late-join resync between server and clients. The spawn
 * coroutine positions the player, builds ships with AirshipGenerator, waits for each build and a
 * client confirmation, then hands a ShipBuildingResults to its callback. ShipUpdateRequest and
 * CmdShipCheckIn share checkId, shipsChecked, lastCheckWasMatched and syncLastSentShip to ask one
 * client, ship by ship, whether it has each airship, and resend any it lacks. Server-side replies
 * are often routed through onlyThisUser so only the requesting client receives them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using TMPro;
using System.Linq;
using System.Collections;

public partial class commands : NetworkBehaviour {
	#region Character Spawning Library
	/// <summary>
	/// Coroutine that either builds a fort at a fort spawn location and places the airship beside
	/// it, or picks a safe spawn cell. It then moves the player, spawns the ship, and makes it the
	/// pilot's home ship and team flagship. After the build finishes and the client confirms, it
	/// adds two AI gunners. The callback is invoked only at the very end, so callers receive
	/// nothing if the coroutine is stopped early.
	/// </summary>
	IEnumerator SpawnCaptainsShip(System.Action<ShipBuildingResults> callback)
	{
		// Decides whether the player still needs teleporting to spawnPosition later, because the
		// fort branch has already moved them, and is also passed into the results.
		bool spawnedAFort = false;
		shipManager fsm = null;
		Vector3 spawnPosition = Vector3.zero;
		// Cell offset used to turn cell-based locations into positions relative to the current
		// cell, at 1024 units per cell.
		Vector2Int spawnedWhileInCell = Vector2Int.zero;
		Quaternion spawnRotation = Quaternion.identity;
		Vector2Int spawnCell = Vector2Int.zero;

		// Set only by the non-fort branch; the claim on it is released once the ship is confirmed.
		ExpeditionMapData.ShipSpawnLocation ssl = null;

		bool forts = GMData.GMDataScript.allowPlayerForts;

		// A fort is built only when the lobby player has a saved fort and the game allows player
		// forts.
		if (lpm.fortSave != null && forts)
		{
			//building fort
			spawnedAFort = true;
			List<ExpeditionMapData.ShipSpawnLocation> ssls = new List<ExpeditionMapData.ShipSpawnLocation>();

			int potentialCells = 0;
			int minimumSaftey = 0;

			// minimumSaftey starts at 0 and is raised by one after each pass that returns no
			// locations, with a fixed-update wait between attempts.
			while (potentialCells < 1)
            {
				ssls = CellManager.cellManager.GetFortSpawnLocations(
					minimumSaftey, 
					lpm.airfort, 
					lpm.landfort, 
					lpm.waterfort, 
					lpm.airship, 
					lpm.waterCraft,
					lpm.landship);

				potentialCells = ssls.Count();

				yield return new WaitForFixedUpdate();

				minimumSaftey++;
			}

			// Random pick by default; replaced below when a redeploy region was requested.
			ExpeditionMapData.ShipSpawnLocation fssl = ssls[Random.Range(0, potentialCells)];

			//Try to find the closest spawn point to the requested location
			if (requestedRedeployRegion > -1)
            {
				float closestDistance = float.MaxValue;
				float totalDistance;
				Vector3 checkedPosition;

				List<ExpeditionMapData.ShipSpawnLocation> targets = GMData.GMDataScript.regionalSpawnLocations[requestedRedeployRegion].redployLocations;

				foreach(var candidate in ssls)
                {
					checkedPosition = candidate.GetGlobalPosition();

					totalDistance = 0;

					foreach(var target in targets)
                    {
						totalDistance += (target.GetGlobalPosition() - checkedPosition).sqrMagnitude;
                    }

					if (totalDistance < closestDistance)
                    {
						closestDistance = totalDistance;
						fssl = candidate;
                    }
                }
            }

			// Marks the chosen location as used by this player.
			fssl.user = this;

			Vector3 fortSpawnPosition = Vector3.zero;

			spawnedWhileInCell = CellManager.cellManager.currentCell;

			// Offset from the current cell to the fort's cell. For a fort cell (5,3) seen from
			// current cell (4,3), the offset is (1,0), so x becomes 1024 plus subLocation.
			spawnedWhileInCell = fssl.cell - spawnedWhileInCell;

			fortSpawnPosition.x = spawnedWhileInCell.x * 1024f;
			fortSpawnPosition.z = spawnedWhileInCell.y * 1024f;

			fortSpawnPosition += fssl.subLocation;
			Quaternion fortSpawnRotation = Quaternion.identity;

			// The player is moved to the fort site first; remote players also get an RPC so their
			// client moves them.
			pc.cmds.positionSync.SnapToPosition(fortSpawnPosition, Quaternion.identity);
			if (!pc.isLocalPlayer)
			{
				RpcSummonPlayer(fortSpawnPosition);
			}

			yield return new WaitForSeconds(0.5f);

			// Recomputed after the half-second wait so the fort is placed correctly even if the
			// current cell changed once the player moved.
			fortSpawnPosition = Vector3.zero;

			spawnedWhileInCell = CellManager.cellManager.currentCell;

			spawnedWhileInCell = fssl.cell - spawnedWhileInCell;

			fortSpawnPosition.x = spawnedWhileInCell.x * 1024f;
			fortSpawnPosition.z = spawnedWhileInCell.y * 1024f;

			fortSpawnPosition += fssl.subLocation;

			GameObject newFort = AirshipGenerator.AsyncFileToShip(lpm.fortSave, fortSpawnPosition, fortSpawnRotation, cmds, 5, lpm.playerTeamNum, false);
			fsm = newFort.GetComponent<shipManager>();

			RpcSaveShipForSolo(newFort);

			pc.cmds.SetShipPilot(newFort, true);

			// Storing the current cell here makes the later subtraction cancel out unless the
			// current cell changes during the next wait.
			spawnedWhileInCell = CellManager.cellManager.currentCell;

			// The airship goes 50 units to the side of the fort and 25 up; with a land or water
			// fort it is raised 60 more.
			spawnPosition = fortSpawnPosition - (Vector3.right * 50) + (Vector3.up * 25);

			if (lpm.airship && (lpm.landfort || lpm.waterfort))
			{
				spawnPosition += Vector3.up * 60; //Spawn the airship ontop of the fort, this allows boots on ground ship starts
			}

			spawnCell = CellManager.cellManager.GetCellOfPosition(spawnPosition);

			// The fort must finish building and the client must confirm it before the captain's
			// ship is spawned.
			yield return new WaitUntil(() => fsm.IsDone());

			RpcRequestAirshipCompleteConfirmation(fsm.gameObject);
			yield return WaitForCheckIn();

		}
        else
        {
			// A zero offset means the later subtraction leaves minus the current cell, shifting
			// spawnPosition by that many 1024-unit cells.
			spawnedWhileInCell = Vector2Int.zero;
			
			spawnPosition = GMData.GMDataScript.GetSafeSpawnCell(
				this, out ssl, 
				lpm.playerTeamNum, 
				out spawnCell, 
				lpm.airship,
				lpm.waterCraft,
				lpm.landship);

			// A spawn linked to a deploy point becomes the team's original spawn, stored on the
			// server and broadcast to clients.
			if (ssl.linkedDeployPoint)
            {
				GMData.GameTeamData gtd = GMData.GMDataScript.teamData[lpm.playerTeamNum];

				gtd.originalSpawnID = ssl.linkedDeployPoint.savedToIndex;
				gtd.originalSpawnX = ssl.linkedDeployPoint.x;
				gtd.originalSpawnY = ssl.linkedDeployPoint.y;

				RpcDesignateOriginalSpawnPoint(ssl.linkedDeployPoint.x, ssl.linkedDeployPoint.y, ssl.linkedDeployPoint.savedToIndex);
			}

			CellData cd = CellManager.cellManager.GetCellData(spawnCell);

			// The first jet stream feature above y 75 in the spawn cell aligns the ship's right
			// axis with the stream and pushes the spawn 20 units along the stream's forward
			// direction.
			foreach(CellFeature feature in cd.cellFeatures)
            {
				if (feature && feature.GetComponent<CFJetStream>() && feature.transform.position.y > 75)
				{
					spawnRotation = Quaternion.FromToRotation(Vector3.right, feature.transform.right);
					spawnPosition += feature.transform.forward * 20;
					break;
                }
            }
        }

		// Only the non-fort path teleports here, because the fort path already moved the player.
		if (!spawnedAFort)
		{
			//find a position in a safe home base
			pc.cmds.positionSync.SnapToPosition(spawnPosition, Quaternion.identity);

			pc.transform.position = spawnPosition;

			if (!pc.isLocalPlayer)
			{
				RpcSummonPlayer(spawnPosition);
			}
		}

		yield return new WaitForSeconds(0.5f);

		//spawn a ship


		//adjust for cell of spawn
		spawnedWhileInCell -= CellManager.cellManager.currentCell;

		spawnPosition += new Vector3(
			spawnedWhileInCell.x * 1024f,
			0, 
			spawnedWhileInCell.y * 1024f);

		GameObject newShip = AirshipGenerator.AsyncFileToShip(lpm.playerShip, spawnPosition, spawnRotation, cmds, 5, lpm.playerTeamNum, false);

		shipManager sm = newShip.GetComponent<shipManager>();

		dontDeleteShip = sm;

		// Flag set before the build completes.
		sm.captainSpawningIn = true;
		RpcSaveShipForSolo(newShip);
		RpcStopOrbiting();

		// Both the original and the current flagship point at the new ship.
		GMData.GMDataScript.teamData[lpm.playerTeamNum].originalFlagShip = sm;
		GMData.GMDataScript.teamData[lpm.playerTeamNum].flagShip = sm;
		pc.cmds.SetShipPilot(newShip, true);

		pc.homeShip = pc.originalHomeShip = sm;

		// The extraction point is chosen from the spawn cell only while the player has not
		// completely loaded in.
		if (GMData.GMDataScript.allowExtraction && !completelyLoadedIn)
        {
			Vector2Int foundExtractionPoint = GMData.GMDataScript.GetExtractionPoint(spawnCell);

			GMData.GMDataScript.teamData[lpm.playerTeamNum].extractionPoint = foundExtractionPoint;

			RpcSendExtractionPoint(foundExtractionPoint.x, foundExtractionPoint.y);
        }

		// Same order as the fort: wait for the build, ask the client to confirm, then wait for its
		// check-in.
		yield return new WaitUntil(() => sm.IsDone());

		RpcRequestAirshipCompleteConfirmation(sm.gameObject);
		yield return WaitForCheckIn();

		// Releases this player's claim on the safe spawn location.
		if (ssl != null)
        {
			ssl.user = null;
        }

		sm.AddAIGunner();
		sm.AddAIGunner();

		if (sm.skullBounty)
		{
			GMData.GMDataScript.teamData[lpm.playerTeamNum].SetTeamSkullBounty();
        }

		// fsm is null and spawnedAFort false when no fort was built.
		ShipBuildingResults sbr = new ShipBuildingResults(sm, fsm, spawnedAFort);

		callback.Invoke(sbr);
	}

	/// <summary>
	/// In expedition mode, sums the ship's cost per acquireable cargo type plus three times the
	/// fort's cost, negates the total and sends it to the owning client to deduct. Example: a ship
	/// cost of 10 and a fort cost of 4 give 10+12=22, which is sent as -22.
	/// </summary>
	IEnumerator ChargeCaptainForShips(bool spawnedAFort, shipManager sm, shipManager fsm)
	{
		if (GMData.GMDataScript.GameMode == GameModesData.GameModes.expedition)
        {
			int[] cost = new int[CargoParcel.allCargoDatas.acquireableCargoCount];

			for (int i = 0; i < cost.Length; i++)
			{
				cost[i] += sm.sProps.shipCost[i];
            }

			if (spawnedAFort)
			{
				// Waits one frame before the fort's cost is added.
				yield return true;
				for (int i = 0; i < cost.Length; i++)
				{
					cost[i] += (fsm.sProps.shipCost[i] * 3);
				}

			}
			

			for (int i = 0; i < cost.Length; i++)
			{
				// Negated because RpcChargeCaptain adds these values to the stockpile.
				cost[i] = -cost[i];
			}

			RpcChargeCaptain(cost);

			if (spawnedAFort)
            {
				fsm.originalCreator = lpm.steamID;
            }
		}
	}

	#endregion

	#region Syncronization Library

	/// <summary>
	/// Applies an installation location on every client.
	/// </summary>
	[ClientRpc]
	public void RpcSyncInstallationLocation(int x, int y)
    {
		GMData.GMDataScript.SetInstallationLocation(x, y);
    }

	/// <summary>
	/// Points the attacking ship's AI brain at the target's shipManager on clients.
	/// </summary>
	[ClientRpc]
	public void RpcSyncShipAttackTarget(GameObject ship, GameObject target)
    {
		shipManager sm = ship.GetComponent<shipManager>();

		shipManager tm = target.GetComponent<shipManager>();

		sm.aiBrain.shipToAttack = tm;
    }

	#endregion

	#region Environment Syncronization Library

	/// <summary>
	/// Sets the time on the server, then mirrors it to every client.
	/// </summary>
	[Command]
	public void CmdSetTimeOfDay(float tod)
    {
		GMData.GMDataScript.SetTimeOfDay(tod);

		RpcSetTimeOfDay(tod);
	}

	[ClientRpc]
	public void RpcSetTimeOfDay(float tod)
    {
		GMData.GMDataScript.SetTimeOfDay(tod);
    }

	#endregion

	#region Contract Syncronization Library

	/// <summary>
	/// Client-side entry point; the provider is remembered so the server's reply can be applied to
	/// it, since only cell coordinates and an index are sent.
	/// </summary>
	public void RequestProviderContracts(ContractProvider cp)
    {
		lastRequestedProvider = cp;
		CmdRequestProviderContracts(cp.cd.location.x, cp.cd.location.y, cp.savedToIndex);
    }

	[Command]
	public void CmdRequestProviderContracts(int x, int y, int cpid)
    {
		// Looks up the provider by cell and index, then returns its contracts for this player's hp
		// module to this client only.
		ContractProvider cp = CellManager.cellManager.GetCellData(x, y).GetContractProvider(cpid);

		onlyThisUser.RpcRequestProviderContracts(cp.GetContracts(pc.hpModule));
    }

	[ClientRpc]
	public void RpcRequestProviderContracts(Contracts.QuickContract[] contracts)
    {
		pc.cmds.ReceiveProviderContracts(contracts);
    }

	/// <summary>
	/// If the remembered provider is gone, the reply is dropped and the HUD is not updated.
	/// </summary>
	void ReceiveProviderContracts(Contracts.QuickContract[] contracts)
    {
		if (lastRequestedProvider)
        {
			lastRequestedProvider.SetContracts(contracts);
			UI_HUDManager.HUDCanvas.contractContainer.UpdateContracts(lastRequestedProvider);
		}
    }

	#endregion

	#region Deploy Point Syncronization Library

	/// <summary>
	/// Applies the full serialized outpost state found by cell and index.
	/// </summary>
	[ClientRpc]
	public void RpcSyncOutpost(int x, int y, int index, DeployPointRandomizer.SerializedOutpostState sos)
    {
		DeployPointRandomizer dpr = CellManager.cellManager.GetCellData(x, y).GetDeployPoint(index);
		dpr.ApplySync(sos);
    }

	/// <summary>
	/// Validated on the server; MaximizeXP returns the resulting XP, which every client then
	/// receives.
	/// </summary>
	[Command]
	public void CmdInvestOutpost(int x, int y, int index)
    {
		DeployPointRandomizer dpr = CellManager.cellManager.GetCellData(x, y).GetDeployPoint(index);

		if (!dpr.CanInvest())
        {
			return;
        }

		int newXP = dpr.MaximizeXP();

		RpcSyncOutpostXP(x, y, index, newXP);
	}

	/// <summary>
	/// Upgrade is checked and applied on the server before clients are told to level up.
	/// </summary>
	[Command]
	public void CmdRequestOutpostUpgrade(int x, int y, int index, int f)
    {
		DeployPointRandomizer dpr = CellManager.cellManager.GetCellData(x, y).GetDeployPoint(index);

		if (!dpr.IsUpgradeAvailable(f))
        {
			return;
        }

		dpr.LevelUp(f);

		RpcOutpostUpgrade(x, y, index, f);
	}

	[ClientRpc]
	public void RpcOutpostUpgrade(int x, int y, int index, int f)
    {
		// The server already levelled up in the command, so a host would otherwise apply it twice.
		if (isServer)
		{
			return;
		}

		DeployPointRandomizer dpr = CellManager.cellManager.GetCellData(x, y).GetDeployPoint(index);

		dpr.LevelUp(f);
	}

	/// <summary>
	/// The local player's notice is computed before SyncXP changes the stored value. Example:
	/// stored 400 and received 650 show "+250 Outpost XP (650/1000)".
	/// </summary>
	[ClientRpc]
	public void RpcSyncOutpostXP(int x, int y, int index, int xp)
    {
		DeployPointRandomizer dpr = CellManager.cellManager.GetCellData(x, y).GetDeployPoint(index);

		if (isLocalPlayer)
        {
			int xpIncrease = xp - dpr.GetXP();

			NotificationCenter.Notify("+" + xpIncrease + " Outpost XP (" + xp + "/1000)");
        }

		if (isServer)
        {
			return;
        }

		dpr.SyncXP(xp);
    }

	/// <summary>
	/// Clients apply the rank loss; the server is skipped.
	/// </summary>
	[ClientRpc]
	public void RpcDelevelOutpost(int x, int y, int savedToIndex, int losingQuality)
    {
		if (isServer)
        {
			return;
        }

		DeployPointRandomizer dpr = CellManager.cellManager.GetCellData(x, y).GetDeployPoint(savedToIndex);

		dpr.RankDown(losingQuality);
	}

	#endregion

	#region Contract Syncronization Library

	/// <summary>
	/// Builds a contract from the quick contract and team data and stores it in this player's
	/// inventory slot. A cost is sent as a negative reward when difficulty is above 1 or the
	/// contract is refining or smuggling. With sendToCrew, each other living teammate gets the
	/// contract in the same slot and every teammate, owner included, gets the client RPC; otherwise
	/// only this player's RPC is sent.
	/// </summary>
	public void ServerBuildAndAssignContract(Contracts.QuickContract baseContract, shipManager sm, bool sendToCrew = false)
	{
		Contracts.Contract contract = Contracts.CreateContract(baseContract, GMData.GMDataScript.teamData[pc.hpModule.team]);
		contract.baseContract = baseContract;

		int slot = pc.inventory.AssignContract(contract);

		if ((lpm && lpm.playerSelectedDifficulty > 1) || baseContract.contractType == (int)Contracts.Contract.ContractType.refining || baseContract.contractType == (int)Contracts.Contract.ContractType.smuggling)
		{
			RpcSendContractReward(1, 0, -contract.contractCost);
		}

		GameObject shipObject = sm ? sm.gameObject : null;

		if (sendToCrew)
		{
			foreach (playerHP php in GMData.GMDataScript.teamData[pc.hpModule.team].livingPlayers)
			{
				if (php)
				{
					if (pc != php.pc)
					{
						php.pc.inventory.AddToContract(contract, slot);
					}

					php.pc.cmds.onlyThisUser.RpcAssignContract(baseContract, shipObject, slot);
				}
			}
		}
		else
		{
			RpcAssignContract(baseContract, shipObject, slot);
		}
	}

	[Command]
	public void CmdAbandonContracts()
    {
		pc.inventory.ServerAbandonContracts();
    }

	/// <summary>
	/// Hunt contracts at difficulty 4 are refused while the player's clan has an active attack.
	/// </summary>
	[Command]
	public void CmdRequestContract(Contracts.QuickContract baseContract, GameObject ship)
    {
		if (baseContract.contractType == (int)Contracts.Contract.ContractType.hunt && baseContract.difficulty == 4)
        {
			if (pc.hpModule.clanId > 0 && GMData.GMDataScript.GetClanData(pc.hpModule.clanId).activeAttacks > 0)
            {
				onlyThisUser.RpcSendChatMessage("Your faction already has an active attack.", null, -1);
				return;
            }
        }

		// Server-managed provider contracts are removed first so two players cannot take the same
		// one; if the cell is not found, no removal is done.
		if (baseContract.providerIndex > -1)
        {
			CellData cd = CellManager.cellManager.GetCellDataSafe((int)baseContract.givenByX, (int)baseContract.givenByY);

			if (cd)
            {
				ContractProvider cp = cd.GetContractProvider(baseContract.providerIndex);

				if (cp.serverManagedContracts)
                {
					if (!cp.RemoveContract(baseContract))
                    {
						onlyThisUser.RpcSendChatMessage("Contract no longer available.", null, -1);
						return;
                    }
                }
            }
        }

		onlyThisUser.ServerBuildAndAssignContract(
			baseContract, 
			ship ? ship.GetComponent<shipManager>() : null, 
			true);
    }

	/// <summary>
	/// The server already assigned the contract, so only clients rebuild it here; a slot of -1 lets
	/// the inventory choose.
	/// </summary>
	[ClientRpc]
	void RpcAssignContract(Contracts.QuickContract playerContract, GameObject ship, int toSlot)
	{
		if (!isServer)
        {
			shipManager sm = ship?.GetComponent<shipManager>();

			Contracts.Contract item = Contracts.CreateContract(playerContract, GMData.GMDataScript.teamData[pc.hpModule.team]);
			item.baseContract = playerContract;

			if (toSlot == -1)
            {
				pc.inventory.AssignContract(item);
			}
			else
            {
				pc.inventory.AssignContract(item, toSlot);
			}
		}
	}

	#endregion

	#region State Syncronization Library

	[ClientRpc]
	public void RpcSyncBonusInfluenceActivity(int a)
    {
		GMData.GMDataScript.SetBonusActivity(a);
    }
	#endregion

	#region Ship Data Synchronization
	/// <summary>
	/// An invalid id or an id that resolves to a ship both start a full check with batches of 10
	/// and clumps of 2; any other id does nothing.
	/// </summary>
	[Command]
	public void CmdRequestShipUpdate(NetworkInstanceId id)
    {
		//If we are given a null ID just sync everything
		if (id == NetworkInstanceId.Invalid)
		{
			onlyThisUser.StartCoroutine(onlyThisUser.ShipUpdateRequest(10, 2));
			return;
        }

		//if we can find this ship, then sync everything
		GameObject po = NetworkServer.FindLocalObject(id);

		if (po && po.GetComponent<shipManager>())
        {
			onlyThisUser.StartCoroutine(onlyThisUser.ShipUpdateRequest(10, 2));
		}
	}

	/// <summary>
	/// Client reply to RpcDoYouHaveThisShip. Each reply raises shipsChecked, which the
	/// ShipUpdateRequest loop watches. An id that is not the latest one marks the reply as
	/// mismatched. syncLastSentShip is true when the client did not have the ship.
	/// </summary>
	[Command]
	void CmdShipCheckIn(bool shipWasNull, int checkID)
    {
		if (checkID != onlyThisUser.checkId)
        {
			Debug.Log("got a mismatched check");
			onlyThisUser.lastCheckWasMatched = false;
        }
        else
        {
			onlyThisUser.lastCheckWasMatched = true;
		}

		onlyThisUser.shipsChecked++;
		onlyThisUser.syncLastSentShip = shipWasNull;
	}

	[ClientRpc]
	void RpcDoYouHaveThisShip(GameObject ship, int checkID)
    {
		pc.cmds.CmdShipCheckIn(!ship, checkID);
    }

	/// <summary>
	/// Runs only when no check is in progress and reconnect has completed. It snapshots all
	/// airships and asks the client about each one in turn, waiting until shipsChecked moves past
	/// the index. A mismatched reply resets the counter and resends with a new id. About 10 seconds
	/// without a reply also triggers a resend. Null entries count as checked and are skipped.
	/// </summary>
	IEnumerator ShipUpdateRequest(int batchSize, int batchClumpSize)
    {
		if (!updatingAirships && reconnectCompleted)
        {
			shipsChecked = 0;

			Debug.Log("Got ship update request from " + pc.hpModule.alias);

			updatingAirships = true;

			shipManager[] tempList = GMData.GMDataScript.allAirships.ToArray();

			int i = 0;

			checkId = -1;

			while (i < tempList.Length)
            {
				checkId++;

				syncLastSentShip = false;
				shipManager sm = tempList[i];

				if (!sm)
				{
					shipsChecked++;

					i++;
					continue;
				}

				RpcDoYouHaveThisShip(sm.gameObject, checkId);

				float resendTimer = 0;
				
				while (sm)
                {
					// shipsChecked differs from i only after a reply has arrived for the current
					// ship.
					if (shipsChecked != i)
                    {
						if (lastCheckWasMatched)
                        {
							break;
                        }
                        else
                        {
							shipsChecked = i;
							checkId++;
							syncLastSentShip = false;
							RpcDoYouHaveThisShip(sm.gameObject, checkId);
						}
					}
                    else
                    {
						yield return new WaitForFixedUpdate();

						if (resendTimer > 10 && sm)
                        {
							resendTimer = 0;
							checkId++;
							RpcDoYouHaveThisShip(sm.gameObject, checkId);
                        }
                    }
					// Advances by one fixed step per pass, so resendTimer approximates seconds
					// waited.
					resendTimer += Time.fixedDeltaTime;
				}

				if (syncLastSentShip && sm)
				{
					Debug.Log(pc.hpModule.alias + " was missing ship " + i);

					//Get rid of them as an observer of the ship
					sm.GetComponent<NetworkIdentity>().RemoveObserver(pc.connectionToClient);
					
					yield return new WaitForFixedUpdate();
					yield return new WaitForFixedUpdate();

					//Send them all the ship information we have.
					yield return SyncExistingAirship(sm, i, batchSize, batchClumpSize, true);
				}

				i++;

				yield return new WaitForFixedUpdate();
			}

			Debug.Log("Finished update request");

			updatingAirships = false;
		}
    }

	[ClientRpc]
	void RpcSyncJourneyTarget(GameObject ship, int x, int y)
    {
		if (ship)
        {
			SyncJourneyTarget(ship.GetComponent<shipManager>(), x, y);
        }
    }

	/// <summary>
	/// Sets the target now if the ship is built; otherwise retries once the ship finalizes.
	/// </summary>
	void SyncJourneyTarget(shipManager sm, int x, int y)
    {
		if (sm.IsDone())
        {
			sm.aiBrain.journeyTarget = new Vector2Int(x, y);
        }
        else
        {
			sm.SubscribeFinalize(() => 
			{ 
				SyncJourneyTarget(sm, x, y); 
			});
        }
    }

	/// <summary>
	/// Sends HP values for all non-null parts and the journey target, then collects each part's
	/// syncState into a message. A batch is sent whenever it reaches batchSize, with a 0.5 s pause
	/// after every batchClumpSize batches. With batchSize 10 and clump 2, it pauses after the
	/// second and fourth batches, and so on. Any remainder is sent at the end; destroying the ship
	/// mid-way stops the sync.
	/// </summary>
	IEnumerator SyncShipState(shipManager sm, int batchSize, int batchClumpSize)
    {
		if (!sm)
		{
			yield break;
		}

		shipPart.BuildableSyncMessage sync = new shipPart.BuildableSyncMessage(sm.gameObject, this);

		int batches = 0;

		if (sm)
        {
			List<ushort> hps = new List<ushort>();

			foreach(shipPart p in sm.sProps.parts)
            {
				if (p)
                {
					// HPs carry no part index, so the receiver relies on the same part order with
					// null parts skipped.
					hps.Add((ushort)p.hp);
                }
            }

			RpcSyncAllAirshipHPs(sm.gameObject, hps.ToArray());

			if (sm.aiBrain)
            {
				RpcSyncJourneyTarget(sm.gameObject, sm.aiBrain.journeyTarget.x, sm.aiBrain.journeyTarget.y);
			}
		}

		int partCount = sm.sProps.parts.Length;

		for (int i = 0; i < partCount; i++)
		{
			if (!sm)
			{
				yield break;
			}

			shipPart sp = sm.sProps.parts[i];

			if (!sp)
			{
				continue;
			}

			if (sp.syncState != null)
			{
				sp.syncState(sync);
			}

			if (sync.GetSize() >= batchSize)
			{
				sync.ship = sm.gameObject;
				RpcSendSyncBatch(sync.GetFinal());

				sync = new shipPart.BuildableSyncMessage(sm.gameObject, this);

				batches++;

				if (batches >= batchClumpSize)
				{
					batches = 0;

					yield return new WaitForSeconds(0.5f);
				}
			}
		}

		if (sync.GetSize() <= 0)
		{
			yield break;
		}

		if (!sm)
		{
			yield break;
		}

		sync.ship = sm.gameObject;
		RpcSendSyncBatch(sync.GetFinal());

		yield return new WaitForSeconds(0.5f);
	}

	[ClientRpc]
	void RpcSyncAllAirshipHPs(GameObject ship, ushort[] hps)
    {
		if (!ship)
        {
			Debug.Log("Got HP for missing ship");
			return;
        }

		shipManager sm = ship.GetComponent<shipManager>();

		// HPs are held until the ship's combines are complete, or dropped if the ship is destroyed
		// first.
		if (!sm.combinesComplete)
		{
			StartCoroutine(ApplyHPsLate(sm, hps));
			return;
        }

		ApplyHPSync(sm, hps);
    }

	IEnumerator ApplyHPsLate(shipManager sm, ushort[] hps)
    {
		yield return new WaitUntil(() => !sm || sm.combinesComplete);

		if (!sm)
        {
			yield break;
        }

		ApplyHPSync(sm, hps);
    }

	/// <summary>
	/// The two loops cover indices 0 to partCount-1, then partCount to the end, which is the full
	/// array in order. hpCounter stops consuming once the array runs out.
	/// </summary>
	void ApplyHPSync(shipManager sm, ushort[] hps)
    {
		shipProps sp = sm.sProps;

		int hpCounter = 0;

		for (int i = 0; i < sm.partCount; i++)
		{
			if (sp.parts[i] && hpCounter < hps.Length)
			{
				sp.parts[i].SyncHP(hps[hpCounter]);
				hpCounter++;
			}
		}

		int partCount = sp.parts.Length;

		for (int i = sm.partCount; i < partCount; i++)
		{
			if (sp.parts[i] && hpCounter < hps.Length)
			{
				sp.parts[i].SyncHP(hps[hpCounter]);
				hpCounter++;
			}
		}
	}

	/// <summary>
	/// Restores a Random.State from JSON on the named cannon part.
	/// </summary>
	[ClientRpc]
	public void RpcSyncCannonRNG(string stateString, GameObject ship, ushort part)
    {
		Random.State state = JsonUtility.FromJson<Random.State>(stateString);

		shipPart sp = GetPartFromShip(ship, part);

		fixedCannon fc = sp.GetComponent<fixedCannon>();

		fc.SyncRandomState(state);
	}
	#endregion

	#region Late Join Syncronization
	/// <summary>
	/// Applies the ship cost multiplier, adds the values to the stockpile and saves resources.
	/// </summary>
	[ClientRpc]
	void RpcChargeCaptain(int[] resourceCosts)
    {
		QuestManager.ApplyShipCostMultiplier(resourceCosts);

		QuestManager.qm.AddToStockpile(resourceCosts, 0);
		QuestManager.qm.SaveResources();
    }

	/// <summary>
	/// Late-join loop on the server that retries every 0.5 s. It disconnects a player with no team,
	/// or a captain who was not the team's original captain. It searches living players of team t
	/// and crew c for a home ship, preferring homeShip over originalHomeShip, and stops at a
	/// captain who has one. Once a ship is found, it moves the player there, sets the home ship,
	/// releases players, finishes the resync and links the lobby player.
	/// </summary>
	IEnumerator LookForCaptainsShip(int t, int c)
    {
		while (true)
		{
			if (lpm.playerTeamNum < 0)
			{
				pc.connectionToClient.Disconnect();
			}

			if (pc.hpModule.isCaptain && !GMData.GMDataScript.teamData[pc.hpModule.team].WasOriginalCaptain(pc.hpModule.steamId))
			{
				pc.connectionToClient.Disconnect();
			}

			if (GMData.GMDataScript.teamData != null)
			{
				shipManager shipObject = null;

				foreach (playerHP php in GMData.GMDataScript.teamData[t].livingPlayers)
				{
					if (php.crew == c)
					{
						if (php.pc.homeShip)
                        {
							shipObject = php.pc.homeShip;
                        }
                        else if (php.pc.originalHomeShip)
                        {
							shipObject = php.pc.originalHomeShip;
                        }

						if (php.isCaptain && shipObject)
						{
							break;
						}
					}
				}

				if (shipObject)
				{
					//Move player to spot above ship

					pc.cmds.positionSync.SnapToPosition(shipObject.transform.localPosition, Quaternion.identity);

					if (!isClient)
					{
						RpcSummonPlayer(shipObject.transform.localPosition);
					}

					//Set home ship
				
					pc.homeShip = pc.originalHomeShip = shipObject;

					//Make sure all other players are released from death
					RpcReleaseAllPlayers(GMData.GMDataScript.matchTime);

					//Sync all required player controls for ship
					RpcFinishResync(shipObject.gameObject);

					//link LPM
					pc.cmds.RpcLinkPlayers(lpm.gameObject, pc.gameObject);
					yield break;
				}
			}
			yield return new WaitForSeconds(0.5f);
		}
	}

	/// <summary>
	/// Reached when the client's resync had no home ship in expedition mode.
	/// </summary>
	[Command]
	void CmdGotNoHomeShip()
    {
		Debug.Log(pc.hpModule.alias + " was missing home ship");
		onlyThisUser.StartCoroutine(onlyThisUser.ResolveMissingHomeShip());
    }

	/// <summary>
	/// Runs a full ship check, waits 3 seconds, then resends the original home ship or disconnects
	/// the client if there is none.
	/// </summary>
	IEnumerator ResolveMissingHomeShip()
	{
		yield return ShipUpdateRequest(10, 2);

		yield return new WaitForSeconds(3);

		if (pc)
        {
			if (pc.originalHomeShip)
            {
				RpcFinishResync(pc.originalHomeShip.gameObject);
            }
            else
            {
				pc.cmds.connectionToClient.Disconnect();
            }
        }
	}

	/// <summary>
	/// Copies the lobby player's steam ID onto the player's playerHP after clearing it on the lobby
	/// side.
	/// </summary>
	[ClientRpc]
	public void RpcLinkPlayers(GameObject lobbyPlayer, GameObject player)
    {
		lobbyPlayerManager lpm = lobbyPlayer.GetComponent<lobbyPlayerManager>();
		playerHP phm = player.GetComponent<playerHP>();

		lpm.ClearScp();
		phm.steamId = lpm.steamID;
    }

	/// <summary>
	/// With a ship, sets both home ships, drops the inventory and respawns. Without one, expedition
	/// asks the server to resolve it and returns early, leaving reconnect incomplete. Other modes
	/// simply end orbiting.
	/// </summary>
	[ClientRpc]
	public void RpcFinishResync(GameObject newHomeShip)
	{
		if (newHomeShip)
		{
			shipManager sm = newHomeShip.GetComponent<shipManager>();

			pc.originalHomeShip = sm;
			pc.homeShip = sm;

			pc.hpModule.orbitNextDeath = false;
			pc.inventory.dropAll();

			pc.hpModule.InitiateRespawn();
		}
		else
        {
			if (GMData.GMDataScript.GameMode == GameModesData.GameModes.expedition)
            {
				pc.cmds.CmdGotNoHomeShip();
				return;
			}
            else
            {
				//for skirmish resyncs and others that  you can respawn on
				pc.camCon.EndOrbit();
            }
        }

		pc.cmds.reconnectCompleted = true;

		UI_HUDManager.HUDCanvas.ShowReconnectOverlay(false);
		ChatManager.chatManager.AddMessage("Sync complete!");

		if (lobbyPlayerManager.localLobbyPM.GetGameMode() == 1)
        {
			UI_HUDManager.HUDCanvas.QuestCompletePopup("Siege Joined", "Defend the fort from attacking ships!", string.Empty);
        }
	}

	/// <summary>
	/// damage holds the absolute HP value. Positive HP on a valid team revives the player; zero or
	/// less only calls the third-person disable with false.
	/// </summary>
	[ClientRpc]
	void RpcSyncHP(GameObject player, int damage)
	{
		if (!player)
		{
			Debug.Log("ERROR: Got null player");
			return;
		}

		playerHP php = player.GetComponent<playerHP>();

		if (php.hp != damage)
		{
			php.hp = damage;
		}

		if (php.hp > 0 && php.team > -1)
		{
			php.dead = false;

			if (php.pc.tpam)
			{
				php.pc.tpam.Disable(true);
			}
		}
		else if (php.hp <= 0)
		{
			if (php.pc.tpam)
            {
				php.pc.tpam.Disable(false);
			}
		}
	}

	/// <summary>
	/// Sets the cell stored on that player's commands component.
	/// </summary>
	[ClientRpc]
	void RpcSyncCell(GameObject player, int x, int y)
	{
		if (!player)
		{
			Debug.Log("Got null player");
			return;
		}

		commands c = player.GetComponent<commands>();

		c.cell = new Vector2Int(x, y);
	}

	#endregion

	#region Weapon Update Stuff

	/// <summary>
	/// Broadcasts the target first; the server then applies it only when ClientHasAuthority returns
	/// false.
	/// </summary>
	[Command]
	public void CmdSyncDroneSwarmTarget(GameObject ship, ushort p, GameObject targetShip, ushort targetPart)
    {
		RpcSyncDroneSwarmTarget(ship, p, targetShip, targetPart);

		if (ClientHasAuthority())
		{
			return;
		}

		shipPart sp = GetPartFromShip(ship, p);

		DroneSwarm ds = sp.GetComponent<DroneSwarm>();

		if (targetShip)
        {
			ds.SyncTarget(targetShip, targetPart);
        }
        else
        {
			ds.SyncTarget(null, targetPart);
        }
    }

    #endregion
}
