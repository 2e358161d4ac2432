/*
 * Carries player actions between client and server for contract warnings and rewards, cargo
 * parcels, ship parts (ladders, turrets, rideables, sub vehicles, fixed cannons, turnables) and
 * siege starts. The usual flow is that a [Command] runs on the server, checks and applies the
 * change, then sends a [ClientRpc]. Many of those Rpcs return early on the server, so a host does
 * not apply the same change twice. Ship parts are addressed as a ship GameObject plus a ushort
 * part index, resolved through GetPartFromShip. When a client lacks a parcel named in an Rpc, it
 * calls a CmdMissingCargo command; the server then respawns the parcel on that user only and
 * replays the Rpc. GMData.GMDataScript.allParcels is indexed by parcel id, and its entry is set to
 * null wherever a parcel is destroyed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Networking;
using UnityEngine;

public partial class commands : NetworkBehaviour {

	/// <summary>
	/// Used to inform players that another team has taken on a contract in whose bounds their ship lies.
	/// </summary>
	[ClientRpc]
	public void RpcWarnOfContract(int sx, int sy, int tx, int ty) {

		Vector3 sp = CellManager.cellManager.WorldPositionOfCell(new Vector2Int(sx, sy));
		Vector3 tp = CellManager.cellManager.WorldPositionOfCell(new Vector2Int(tx, ty));
		// dir is the midpoint of the two cells, where the dashed line is centred, not a direction.
		Vector3 dir = (sp + tp) / 2;

		SpriteRenderer dml = Instantiate(GMData.GMDataScript.dashedMapLine).GetComponentInChildren<SpriteRenderer>();
		dml.transform.parent.position = dir;
		// The parent is turned toward the target cell, so the sprite lies along the path from
		// start to target.
		dml.transform.parent.forward = tp - dir;
		var distance = (tp - sp).magnitude;
		// The sprite's height grows with the distance between the cells; for example, a distance
		// of 512 gives 10 * 512 / 1024 = 5.
		dml.size = new Vector2(2, 10 * distance / 1024f);
		// The line is destroyed 600 seconds after it is created.
		Destroy(dml.transform.parent.gameObject, 600);

		NotificationCenter.Notify("A rival faction has accepted a contract in your territory.");
	}

	[Command]
	public void CmdHuntShipDefeated(int slot, int objective, GameObject ship) {
		// The ship can already be destroyed when the command arrives; the Unity null check then
		// drops the request.
		if (!ship) {
			return;
		}
		if (pc.inventory.GetContract(slot) == null) {
			return;
		}
		Contracts.Contract c = pc.inventory.GetContract(slot);
		// Progress is set on this player's objective for the defeated ship and then copied to
		// every participant.
		c.objectives[objective].SetProgress(2, ship.GetComponent<shipManager>());
		c.objectives[objective].SetProgressForAllParticipants(ship);
	}

	[Command]
	public void CmdRequestHuntSpawn(int slot, int objective) {
		pc.inventory.GetContract(slot).objectives[objective].ServerSpawnEncounter();
	}

	#region contract rewards
	/// <summary>
		/// Sends item and/or gold to a player
		/// </summary>
	[ClientRpc]
	public void RpcSendContractReward(int resource, int amount, int goldRefund) {
		// The array is just long enough to reach the reward's cargo index. For example, index 3
		// gives length 4, with gold added at [0] and amount added at [3]. If the index is 0, both
		// values add into the same slot.
		int[] resources = new int[CargoItemExtensions.CargoToIndex((CargoParcel.CargoItem)resource) + 1];
		resources[0] += goldRefund;
		resources[CargoItemExtensions.CargoToIndex((CargoParcel.CargoItem)resource)] += amount;
		QuestManager.qm.AddToStockpile(resources, 2);
	}

	[ClientRpc]
	public void RpcSendSiegeReward(int resource, int amount, int wave) {
		// The array is sized the same way, but no gold slot is filled.
		int[] resources = new int[CargoItemExtensions.CargoToIndex(resource) + 1];
		resources[CargoItemExtensions.CargoToIndex(resource)] += amount;
		QuestManager.qm.AddToStockpile(resources, 6);
		UI_HUDManager.HUDCanvas.QuestCompletePopup("Siege Wave Complete", amount +" "+ CargoParcel.GetCargoName(resource), "Added to Stockpile");
		QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyMediumSiegeWavesComplete);
		if (GMData.GMDataScript.IsSnowing())
		{
			QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.snowyMatchPlayed);
		}
		// Only wave value 2 advances the victory challenges below; every other wave only counts as
		// a completed wave.
		if (wave == 2)
		{
			QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.siegeWins);
			QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyHardSiegeComplete);
			QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.spookeningMatchWin);
			QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.escortWins);
			// Deaths are read from playercontrol.localPC, while the watercraft check below reads
			// this object's pc.
			if (playercontrol.localPC.hpModule.deaths == 0)
			{
				QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.spookeningUndying);
			}
			if (pc.originalHomeShip && pc.originalHomeShip.waterCraft  && pc.hpModule.isCaptain)
			{
				QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.waterCraftVictory);
			}
			if (GMData.GMDataScript.IsSnowing())
			{
				QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.snowyVictory);
			}
		}
	}
	#endregion


	#region cargo pads
	[Command]
	public void CmdAddCargoToPad(GameObject ship, ushort p, int parcelId) {
		// The server's AddCargo result decides the outcome. On success all clients add the parcel.
		// On failure only the requester is told, and it asks for the parcel to be moved to its own
		// position.
		if (GetPartFromShip(ship, p).GetComponent<CargoPad>().AddCargo(CargoParcel.GetParcel(parcelId))) {
			RpcAddCargoToPad(ship, p, parcelId);
		}
		else {
			onlyThisUser.RpcAddCargoFailed(parcelId);
		}
	}

	[Command]
	public void CmdMissingCargoAddCargoToPad(GameObject ship, ushort p, int parcelId) {
		// Recovery for a client that did not know the parcel: spawn it on that client only, then
		// replay the pad add there.
		CargoParcel parcel = CargoParcel.GetParcel(parcelId);
		if(parcel) {
			onlyThisUser.RpcRequestParcel(parcelId, parcel.transform.position, (int)parcel.cargoType);
			onlyThisUser.RpcAddCargoToPad(ship, p, parcelId);
		}
	}

	[ClientRpc]
	public void RpcAddCargoToPad(GameObject ship, ushort p, int parcelId) {
		// The host already added the cargo in CmdAddCargoToPad.
		if (!isServer) {
			CargoParcel parcel = CargoParcel.GetParcel(parcelId);
			if (!parcel) {
				// The parcel is unknown locally, so the server is asked to recover it. That chain
				// ends with this Rpc again, sent only to this user.
				playercontrol.localPC.cmds.CmdMissingCargoAddCargoToPad(ship, p, parcelId);
				return;
			}

			// Only the owning client whose pad accepted the parcel asks the server to move it to
			// this player's position.
			if(GetPartFromShip(ship, p).GetComponent<CargoPad>().ForceAddCargo(parcel) && isLocalPlayer) {
				playercontrol.localPC.cmds.CmdMoveParcel(parcelId, transform.position);
			}
		}
	}

	[ClientRpc]
	public void RpcAddCargoFailed(int parcelId) {
		// Sent through onlyThisUser, so only the requester issues the move command back.
		CmdMoveParcel(parcelId, transform.position);
	}

	[Command]
	public void CmdDestroyParcelOnPad(GameObject ship, ushort p, int parcelId) {
		CargoPad pad = GetPartFromShip(ship, p).GetComponent<CargoPad>();
		CargoParcel cp = CargoParcel.GetParcel(parcelId);
		if (!cp) {
			Debug.LogError("Destroying null parcel on pad");
			return;
		}
		// The parcel is removed from the pad slot before its GameObject is destroyed, and the
		// allParcels entry is cleared afterwards.
		pad.RemoveCargoFromSlot(cp.gameObject);
		Destroy(cp.gameObject);
		GMData.GMDataScript.allParcels[parcelId] = null;

		RpcDestroyParcelOnPad(ship, p, parcelId);
	}

	[Command]
	public void CmdDestroyParcel(int parcelId) {
		CargoParcel cp = CargoParcel.GetParcel(parcelId);
		if (!cp) {
			Debug.LogError("Destroying null parcel on pad");
			return;
		}
		Destroy(cp.gameObject);
		GMData.GMDataScript.allParcels[parcelId] = null;

		RpcDestroyParcel(parcelId);
	}

	[Command]
	public void CmdExtractParcel(int parcelId, int x, int y, int index) {
		CargoParcel cp = CargoParcel.GetParcel(parcelId);
		if (!cp) {
			Debug.LogError("Destroying null parcel on pad");
			return;
		}
		// Cargo data is looked up by casting the cargo type to an index.
		var data = CargoParcel.allCargoDatas.cargoDatas[(int)cp.cargoType];
		if (data.bonusInfluence>0) {
			ulong clanID = GMData.GMDataScript.teamData[pc.hpModule.team].clanID;
			// A clan ID of 0 skips the influence bonus.
			if (clanID > 0) {
				GMData.GMDataScript.GetClanData(clanID).AddBonusInfluence(data.bonusInfluence);
			}
		}
		CargoDump dump = CellManager.cellManager.GetCellData(x, y).GetCargoDump(index);
		if (dump.linkedDeployPoint)
		{
			// XP uses integer division, so a goldValue of 95 gives 9. The gain returned by
			// IncreaseXP, not the requested amount, is what gets synced.
			var realXpGain = dump.linkedDeployPoint.IncreaseXP(data.goldValue/10);
			RpcSyncOutpostXP(dump.linkedDeployPoint.x, dump.linkedDeployPoint.y, dump.linkedDeployPoint.savedToIndex, realXpGain);
		}
		Destroy(cp.gameObject);
		GMData.GMDataScript.allParcels[parcelId] = null;

		RpcDestroyParcel(parcelId);
	}

	[ClientRpc]
	public void RpcDestroyParcelOnPad(GameObject ship, ushort p, int parcelId) {
		// On the host, CmdDestroyParcelOnPad already did this work.
		if (!isServer) {
			CargoPad pad = GetPartFromShip(ship, p).GetComponent<CargoPad>();
			CargoParcel cp = CargoParcel.GetParcel(parcelId);
			if (cp) {
				pad.RemoveCargoFromSlot(cp.gameObject);
				Destroy(cp.gameObject);
				GMData.GMDataScript.allParcels[parcelId] = null;
			}
		}
	}

	[ClientRpc]
	public void RpcDestroyParcel(int parcelId) {
		if (!isServer) {
			CargoParcel cp = CargoParcel.GetParcel(parcelId);
			if (cp) {
				Destroy(cp.gameObject);
				GMData.GMDataScript.allParcels[parcelId] = null;
			}
		}
	}

	[Command]
	public void CmdTakeCargoFromPad(GameObject ship, ushort p, int parcelId) {
		CargoPad pad = GetPartFromShip(ship, p).GetComponent<CargoPad>();
		// Taking cargo is refused when PvP between the pad ship's team and the player's team is
		// not allowed.
		if (!GMData.GMDataScript.AllowPvP(pad.sm.team, pc.hpModule.team)) {
			return;
		}

		CargoParcel cp = CargoParcel.GetParcel(parcelId);
		if (!cp) {
			Debug.Log("null parcel when removed from pad");
			return;
		}

		// The HasParcel check means a parcel already taken from the pad is not handed out a second
		// time.
		if (pad.HasParcel(parcelId)) {
			RpcTakeCargoFromPad(ship, p, parcelId);
			// The Rpc skips the server, so when the caller is the host's own player the parcel
			// goes into its inventory here.
			if (isLocalPlayer) {
				GameObject picked = pc.inventory.pickUpTool(9);
				if (picked) {
					picked.GetComponent<InventoryCargo>().cargoParcel = cp;
				}
			}

			pad.RemoveCargoFromSlot(cp.gameObject);
			pad.ResortCargo();

			// Taking cargo from a non-allied ship with no bounty counts as damage by this player.
			if (pad.sm.bounty <= 0 && !GMData.GMDataScript.AreTeamsAllied(pad.sm.team, pc.hpModule.team)) {
				pad.sm.DamageByPlayer(pc.hpModule);
			}
		}
	}

	[Command]
	public void CmdMissingCargoTakenFromPad(int parcelId, GameObject ship, ushort p) {
		CargoParcel parcel = CargoParcel.GetParcel(parcelId);
		if (parcel) {
			Debug.Log(pc.hpModule.alias + " was missing a parcel taken from a pad");
			onlyThisUser.RpcRequestParcel(parcelId, parcel.transform.position, (int)parcel.cargoType);
			onlyThisUser.RpcTakeCargoFromPad(ship, p, parcelId);
		}
	}

	[ClientRpc]
	void RpcTakeCargoFromPad(GameObject ship, ushort p, int parcelId) {
		if (!isServer) {
			CargoPad pad = GetPartFromShip(ship, p).GetComponent<CargoPad>();
			var lpc = playercontrol.localPC;

			CargoParcel cp = CargoParcel.GetParcel(parcelId);
			if (!cp) {
				lpc.cmds.CmdMissingCargoTakenFromPad(parcelId, ship, p);
				return;
			}

			// If the local pickup tool cannot be taken, the parcel is sent back out at the
			// player's position instead of vanishing.
			if (isLocalPlayer && pad.HasParcel(parcelId)) {
				GameObject picked = pc.inventory.pickUpTool(9);
				if (picked) {
					picked.GetComponent<InventoryCargo>().cargoParcel = cp;
				} else {
					CmdMoveParcel(cp.id, transform.position);
				}
			} 

			pad.RemoveCargoFromSlot(cp.gameObject);
			pad.ResortCargo();
		}
	}

	[ClientRpc]
	public void RpcBatchDestroyParcels(int[] ids) {
		if (!isServer) {
			foreach (int i in ids) {
				// Negative ids are skipped as empty entries.
				if (i > -1) {
					var cp = GMData.GMDataScript.allParcels[i];
					if (cp) {
						Destroy(cp.gameObject);
					}
				}
			}
		}
	}

	[ClientRpc]
	public void RpcBatchSpawnParcels(CargoSync[] batch) {
		if (!isServer) {
			for (int i = 0; i < batch.Length; i++) {
				// A cargoTypes value of 0 marks an unused batch entry.
				if (batch[i].cargoTypes == 0) continue;
				var p = batch[i].p;
				var cp = CargoParcel.SpawnParcelForClient((CargoParcel.CargoItem)batch[i].cargoTypes, p, batch[i].ids);
				cp.hiddenBecausePickedUp = batch[i].pickedUp;
			}
			// Progress is the last entry's id divided by 2048; for example, id 1024 shows 0.5.
			UI_HUDManager.HUDCanvas.UpdateSyncProgress(batch[batch.Length - 1].ids / 2048f, "syncing cargo parcels");
		}
	}

	[Command]
	public void CmdRequestParcel(Vector3 position, int cargoType) {
		// SpawnParcel returns -1 on failure. The server's copy uses the shifted position, while
		// the raw position is sent on so each client applies its own shift.
		int id = CargoParcel.SpawnParcel((CargoParcel.CargoItem)cargoType, ApplyCellShift(position));
		if (id > -1) {
			RpcRequestParcel(id, position, cargoType);
		}
	}

	[ClientRpc]
	public void RpcRequestParcel(int parcelId, Vector3 position, int cargoType) {
		if (!isServer) {
			CargoParcel.SpawnParcelForClient((CargoParcel.CargoItem)cargoType, ApplyCellShift(position), parcelId);
		}
	}

	[Command]
	public void CmdRequestParcelToInventory(int cargoType) {
		// The parcel spawns at the player's position and is flagged as hidden before the pickup
		// Rpc. CmdRequestParcelPickup then treats any later request for it as a double pickup.
		int id = CargoParcel.SpawnParcel((CargoParcel.CargoItem)cargoType, transform.position);
		if (id > -1) {
			RpcRequestParcel(id, transform.position, cargoType);
			CargoParcel.GetParcel(id).hiddenBecausePickedUp = true;
			RpcRequestParcelPickup(id);
			
		}
	}

	[Command]
	public void CmdRequestParcelPickup(int parcelId) {
		CargoParcel cp = CargoParcel.GetParcel(parcelId);
		if (!cp) {
			Debug.Log(pc.hpModule.alias + " wants to pick up a null parcel");
			return;
		}
		// The first request wins and sets the flag; any later request is only logged.
		if (!cp.hiddenBecausePickedUp) {
			cp.hiddenBecausePickedUp = true;
			RpcRequestParcelPickup(parcelId);
		}
		else {
			Debug.Log("requested double parcel pickup");
		}
	}

	[Command]
	public void CmdMissingCargoPickedup(int parcelId) {
		CargoParcel parcel = CargoParcel.GetParcel(parcelId);
		if (parcel) {
			onlyThisUser.RpcRequestParcel(parcelId, parcel.transform.position, (int)parcel.cargoType);
			onlyThisUser.RpcRequestParcelPickup(parcelId);
		}
	}

	[ClientRpc]
	public void RpcRequestParcelPickup(int parcelId) {
		// isClient is also true on a host, so unlike most Rpcs here this one also runs on the
		// server.
		if (isClient) {
			CargoParcel parcel = CargoParcel.GetParcel(parcelId);
			if (!parcel) {
				playercontrol.localPC.cmds.CmdMissingCargoPickedup(parcelId);
				return;
			}
			parcel.hiddenBecausePickedUp = true;
			// Only the client with authority performs the pickup. If the inventory refuses the
			// parcel, it is moved back into the world at its current position.
			if (ClientHasAuthority() && !parcel.PickUp(pc.inventory)) {
				CmdMoveParcel(parcel.id, parcel.transform.position);
			}
		}
	}

	#endregion

	[Command]
	public void CmdSendActiveState(GameObject ship, ushort p, bool state) {
		// The ladder state is set on the server and then broadcast. The Rpc has no server check,
		// so a host writes the same value again.
		GetPartFromShip(ship, p).GetComponent<deployableLadder>().isActive = state;
		RpcPropagateActiveState(ship, p, state);
	}

	[ClientRpc]
	public void RpcPropagateActiveState(GameObject ship, ushort p, bool state) {
		if (!ship) return;
		GetPartFromShip(ship, p).GetComponent<deployableLadder>().isActive = state;
	}

	[Command]
	public void CmdSpoolLeft(GameObject ship, ushort p, bool state) {
		turret turret = GetPartFromShip(ship, p).GetComponent<turret>();
		// Only a real change is stored and broadcast, so repeated requests with the same state
		// send nothing.
		if (turret.g1On != state) {
			turret.g1On = state;
			RpcSpoolLeft(ship, p, state);
		}
	}

	[ClientRpc]
	public void RpcSpoolLeft(GameObject ship, ushort p, bool state) {
		if (!ship) {
			// A client that cannot resolve the ship asks for a ship update, passing
			// NetworkInstanceId.Invalid.
			CmdRequestShipUpdate(NetworkInstanceId.Invalid);
			return;
		}
		if (!isServer) {
			GetPartFromShip(ship, p).GetComponent<turret>().g1On = state;
		}
	}

	[Command]
	public void CmdSpoolRight(GameObject ship, ushort p, bool state) {
		if (!ship) {
			CmdRequestShipUpdate(NetworkInstanceId.Invalid);
			return;
		}
		turret turret = GetPartFromShip(ship, p).GetComponent<turret>();
		if (turret.g2On != state) {
			turret.g2On = state;
			RpcSpoolRight(ship, p, state);
		}
	}

	[ClientRpc]
	public void RpcSpoolRight(GameObject ship, ushort p, bool state) {
		// !!ship is a plain Unity existence check on the ship.
		if (!isServer && !!ship) {
			GetPartFromShip(ship, p).GetComponent<turret>().g2On = state;
		}
	}

	#region turret mounts
	[Command]
	public void CmdTurretMountRequest(GameObject ship, ushort p) {
		TurretMountRequest(ship, p);
	}

	public void TurretMountRequest(GameObject ship, ushort p) {
		turret turret = GetPartFromShip(ship, p).GetComponent<turret>();
		playerHP hp;
		//assume we are an ai ship. check for playerHP. if we don't have one, we are an AIControl.
		if (!TryGetComponent(out hp)) {
			turret.isAI = true;
			RpcMountTurret(ship, p, null);
			turret.DetermineIfActive();
		}
		//if we do have this component, we are a player. claim the turret for this player (or remove another, if opposing team)
		else {
			if (!GMData.GMDataScript.AllowPvP(turret.sm.team, pc.hpModule.team)) {
				return;
			}
			int team = hp.team;
			// A user from another team holding a turret on this team's ship is only removed. The
			// request returns there, so mounting takes a second request.
			if (turret.user && turret.sm.team == team && turret.user.hpModule.team != team) {
				RpcDismountTurret(ship, p, turret.user.gameObject);
				turret.user = null;
				turret.DetermineIfActive();
				return;
			}
			if (!turret.user) {
				// A free turret held by AI on an AI ship cannot be claimed.
				if (turret.isAI && turret.sm.isAI) {
					return;
				}
				RpcMountTurret(ship, p, gameObject);
				turret.MountRemoteUser(gameObject);
			}
		}
	}

	[Command]
	public void CmdTurretDismount(GameObject ship, ushort p, GameObject player) {
		TurretDismount(ship, p, player);
	}

	public void TurretDismount(GameObject ship, ushort p, GameObject player) {
		turret turret = GetPartFromShip(ship, p).GetComponent<turret>();

		// When the dismounting player is the host's local player, the local dismount path runs on
		// the server.
		if (playercontrol.localPC && player == playercontrol.localPC.gameObject) {
			turret.dismount();
		}
		if (!player) { //it's an ai ship
			turret.isAI = false;
		}
		RpcDismountTurret(ship, p, player);
		// Non-local players get the remote-user dismount on the server.
		if (!isLocalPlayer)
			turret.DismountRemoteUser(player);
	}

	[ClientRpc]
	public void RpcDismountTurret(GameObject ship, ushort p, GameObject player) {
		if (isServer) {
			return;
		}
		turret turret = GetPartFromShip(ship, p).GetComponent<turret>();
		if (!player) { //it's an ai ship
			turret.isAI = false;
		}
		// This compares against playercontrol.localPC, so the local player must exist when the Rpc
		// arrives.
		if (player == playercontrol.localPC.gameObject) {
			turret.dismount();
		}
		else {
			turret.DismountRemoteUser(player);
		}
	}

	[ClientRpc]
	public void RpcMountTurret(GameObject ship, ushort p, GameObject player) {
		if (ship) {
			// A ship that has not finished building defers the mount until its finalize callback
			// runs.
			if (IsShipDone(ship)) {
				ClientMountTurret(ship, p, player);
			}
			else {
				ship.GetComponent<shipManager>().SubscribeFinalize(() => {
					ClientMountTurret(ship, p, player);
				});
			}
		}
	}

	bool IsShipDone(GameObject ship) {
		return ship.GetComponent<shipManager>().IsDone();
	}

	void ClientMountTurret(GameObject ship, ushort p, GameObject player) {
		turret turret = GetPartFromShip(ship, p).GetComponent<turret>();

		// The local player gets the full mount; everyone else, including a null AI player, gets
		// the remote representation.
		if (player == playercontrol.localPC.gameObject) {
			turret.mount(player);
		}
		else {
			turret.MountRemoteUser(player);
		}
	}
	#endregion

	#region rideables
	[Command]
	public void CmdMountRideable(GameObject ship, ushort p) {
		// The server decides the mount; the Rideable receives both pc and this component.
		GetPartFromShip(ship, p).GetComponent<Rideable>().AttemptMountServer(pc, this);
	}

	[ClientRpc]
	public void RpcMountRideable(GameObject ship, ushort p) {
		if (isServer) return;
		if (!ship) return;

		GetPartFromShip(ship, p).GetComponent<Rideable>().SyncMount(pc);
	}

	[Command]
	public void CmdToggleHandsFreeRideable(GameObject ship, ushort p, bool handsFree) {
		// The Rpc goes out first. The server then applies the change itself, except for the host's
		// own player, which the Rpc also skips.
		RpcToggleHandsFreeRideable(ship, p, handsFree);
		var rideable = GetPartFromShip(ship, p).GetComponent<Rideable>();
		if (!isLocalPlayer) {
			if (handsFree) {
				rideable.EnableHandsFree();
			} else {
				rideable.DisableHandsFree(false);
			}
		}
	}

	[ClientRpc]
	public void RpcToggleHandsFreeRideable(GameObject ship, ushort p, bool handsFree) {
		if (isServer || isLocalPlayer) return;
		if (!ship) return;
		var rideable = GetPartFromShip(ship, p).GetComponent<Rideable>();
		if (handsFree) {
			rideable.EnableHandsFree();
		} else {
			rideable.DisableHandsFree(false);
		}
	}

	[Command]
	public void CmdDismountRideable(GameObject ship, ushort p) {
		Rideable rideable = GetPartFromShip(ship, p).GetComponent<Rideable>();
		if (!isLocalPlayer) {
			rideable.DismountUser();
		}
		RpcDismountRideable(ship, p);
	}

	[ClientRpc]
	public void RpcDismountRideable(GameObject ship, ushort p) {
		if (isLocalPlayer || isServer) return;
		if (!ship) return;
		GetPartFromShip(ship, p).GetComponent<Rideable>().DismountUser();
	}
	#endregion


	#region sub vehicles
	[Command]
	public void CmdDockSubVehicle(GameObject dockShip, ushort pd, GameObject vehicleShip, ushort pv) {
		SubVehicle vehicle = GetPartFromShip(vehicleShip, pv).GetComponent<SubVehicle>();
		SubVehicleDock dock = GetPartFromShip(dockShip, pd).GetComponent<SubVehicleDock>();
		if (!isLocalPlayer) {
			// Acts as a toggle: a vehicle already in this dock is undocked, and any other vehicle
			// is docked.
			if (dock.dockedVehicle == vehicle) {
				dock.UndockVehicle(vehicle, true);
			}
			else {
				dock.DockVehicle(vehicle);
			}
		}
		RpcDockSubVehicle(dockShip, pd, vehicleShip, pv);
	}

	[ClientRpc]
	public void RpcDockSubVehicle(GameObject dockShip, ushort pd, GameObject vehicleShip, ushort pv) {
		if (isLocalPlayer || isServer) return;
		if (!vehicleShip) return;
		var vehicle = GetPartFromShip(vehicleShip, pv).GetComponent<SubVehicle>();
		var dock = GetPartFromShip(dockShip, pd).GetComponent<SubVehicleDock>();
		if (dock.dockedVehicle == vehicle) {
			dock.UndockVehicle(vehicle, true);
		}
		else {
			dock.DockVehicle(vehicle);
		}
	}

	[Command(channel = 2)]
	public void CmdSendSubVehiclePosition(SubVehicle.SubVehiclePositionMessage svpm) {
		// The Rpc is sent before the position is shifted here, so clients get the unshifted
		// position and shift it themselves.
		RpcSendSubVehiclePostion(svpm);
		svpm.position = ApplyCellShift(svpm.position);
		GetPartFromShip(svpm.ship, svpm.partNum).GetComponent<SubVehicle>().ReceivePositionUpdate(svpm);
	}

	[ClientRpc(channel = 2)]
	void RpcSendSubVehiclePostion(SubVehicle.SubVehiclePositionMessage svpm) {
		if (!svpm.ship) return;
		svpm.position = ApplyCellShift(svpm.position);
		GetPartFromShip(svpm.ship, svpm.partNum).GetComponent<SubVehicle>().ReceivePositionUpdate(svpm);
	}
	#endregion

	#region fixed cannon
	[ClientRpc]
	public void RpcSyncGun(GameObject ship, ushort p, uint shotsFired) {
		// The cannon's RandomInt sequence is advanced shotsFired times, once per frame; for
		// example, 5 shots take 5 frames.
		StartCoroutine(ScrollRng(shotsFired, GetPartFromShip(ship, p).GetComponent<fixedCannon>()));
	}

	public IEnumerator ScrollRng(uint target, fixedCannon fc) {
		for (uint i = 0; i < target; i++) {
			fc.RandomInt();
			yield return new WaitForEndOfFrame();
		}
	}
	#endregion

	#region turnables
	[Command]
	public void CmdMountTurnable(GameObject ship, ushort p) {
		// If SetUser refuses, only the requester is told, and it ends its channel.
		if (!GetPartFromShip(ship, p).GetComponent<Turnable>().SetUser(pc.hpModule)) {
			onlyThisUser.RpcDismountTurnable(ship, p);
		}
	}

	[Command]
	public void CmdDismountTurnable(GameObject ship, ushort p) {
		GetPartFromShip(ship, p).GetComponent<Turnable>().DismountUser(pc.hpModule);
	}

	[ClientRpc]
	public void RpcDismountTurnable(GameObject ship, ushort p) {
		pc.brain.EndChannel();
	}
	#endregion

	[Command]
	public void CmdActivateNetworkPart(GameObject part) {
		// The part is activated on the server and then broadcast; the Rpc skips the host.
		part.GetComponent<Activatable>().ForceActivate(this);
		RpcActivateNetworkPart(part);
	}

	[ClientRpc]
	public void RpcActivateNetworkPart(GameObject part) {
		if (!isServer) {
			part.GetComponent<Activatable>().ForceActivate(this);
		}
	}

	[ClientRpc]
	public void RpcStartStorm(GameObject ship, ushort p, int x, int y) {
		if (isServer) return;
		shipManager sm = ship.GetComponent<shipManager>();
		// Uses the same deferral as turret mounts, but indexes sProps.parts directly instead of
		// going through GetPartFromShip.
		if (sm.IsDone()) {
			sm.sProps.parts[p].GetComponent<SiegeStarter>().BeginSiegeClient(x, y);
		} else {
			sm.SubscribeFinalize(() => {
				sm.sProps.parts[p].GetComponent<SiegeStarter>().BeginSiegeClient(x, y);
			});
		}
	}

	[ClientRpc]
	public void RpcStartSiege(int x, int y, int startedByTeam, int wave, int waves, GameObject fort, ushort p) {
		// The popup shows only for the team that started the siege, with the wave shown 1-based;
		// for example, wave 0 shows "Siege Wave 1". Every client starts the wave.
		if (GMData.GMDataScript.GetOriginalTeam() == startedByTeam) {
			UI_HUDManager.HUDCanvas.QuestCompletePopup("Siege Wave " + (wave+1) + " Started", "Defeat enemy airships and defend the fort!", string.Empty);
		}
		GetPartFromShip(fort, p).GetComponent<SiegeStarter>().StartWaveClient(wave, startedByTeam, waves);
	}
}
