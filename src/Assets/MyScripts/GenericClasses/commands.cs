/*
 * Relays player actions across the network. A client calls a Cmd method, the server applies the
 * change to its own state, and then it calls the matching Rpc so every client mirrors it. Ship
 * parts are addressed by a ship GameObject plus a ushort index into its shipProps parts, so every
 * peer must hold the same part ordering. Many handlers skip the local player, whose client issued
 * the command, or the server, which already applied it in the Cmd, so no peer applies a change
 * twice. A few Rpcs only push server state, such as weather, PvP flags and early-end timers.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System.Runtime.InteropServices;
using UnityEngine.Profiling;
using Steamworks;

public partial class commands : NetworkBehaviour
{
	public void NetworkDamagePlayer(int damage,GameObject target)
    {
		playerHP targetHP = target.GetComponent<playerHP>();
		// PvP gate: it only applies when the attacker is a non-auxiliary player with a pc and the
		// damage is positive. Negative damage (healing) always passes it.
		if (!auxiliary && pc && damage > 0 && !GMData.GMDataScript.AllowPvP(targetHP.team, pc.hpModule.team))
        {
			return;
        }
		if(targetHP.hp >= targetHP.hpMax && damage < 0)
        {
			// Healing is clamped for a target already at or above max. With hp 100, hpMax 100 and
			// damage -20, Min(0,0) gives 0 and Max(-20,0) gives 0, so the heal is cancelled.
			damage = Mathf.Max(damage, Mathf.Min(targetHP.hp - targetHP.hpMax,0));
        }
		// newHP is computed before hp is touched, so the kill check below still works when the
		// client holds authority and hp is not decremented here.
		int newHP = targetHP.hp - damage;
		if (!auxiliary && pc)
        {
			targetHP.lastDamagedBy = pc.hpModule;
        }
		if (!ClientHasAuthority())
        {
			targetHP.hp -= damage;
		}
		// Clients receive the server's resulting hp, not the damage, and derive their own delta
		// from it.
		RpcSendPlayerDamage(targetHP.hp, target);
		if (newHP <= 0 && !auxiliary)
        {
			GMData gm = GMData.GMDataScript;
			gm.AddScoreboardEntry(base.gameObject, scp, target, 2, 0);
			// On a kill against a non-allied team that has no bounty, the target team records the
			// attacker's team as an aggressor. Every zero-bounty ship that spawned on the
			// attacker's team then gets a bounty of 5.
			if(!gm.AreTeamsAllied(pc.hpModule.team, targetHP.team) && gm.teamData[targetHP.team].teamBounty == 0)
            {
				gm.teamData[targetHP.team].attackedByTeams[pc.hpModule.team] = true;
				foreach(shipManager sm in GMData.GMDataScript.teamData[pc.hpModule.team].shipManagers)
                {
					if(sm.bounty == 0 && sm.spawnedOnTeam == pc.hpModule.team)
                    {
						sm.GiveBounty(5);
                    }
                }
			}
        }
    }

	[ClientRpc]
	void RpcSendPlayerDamage(int newHP, GameObject target)
    {
		if(!isServer && target)
        {
			playerHP targHP = target.GetComponent<playerHP>();
			// delta is the gap between the local copy and the server value. With a local hp of 80
			// and a sent value of 50, delta is 30.
			int delta = targHP.hp - newHP;
			if (!auxiliary && pc)
            {
				targHP.lastDamagedBy = pc.hpModule;
				// When this commands object is not the local player, the kill test projects hp
				// after the delta (80 - 30 = 50, no kill). Otherwise it tests the current local
				// hp.
				if (targHP.hp - (!isLocalPlayer ? delta : 0) <= 0)
                {
					GMData gm = GMData.GMDataScript;
					gm.AddScoreboardEntry(base.gameObject, scp, target, 2, 0);
					if (!gm.AreTeamsAllied(pc.hpModule.team, targHP.team))
                    {
						gm.teamData[targHP.team].attackedByTeams[pc.hpModule.team] = true;
					}
				}
			}
			if (!ClientHasAuthority())
			{
			    targHP.hp -= delta;
			}
		}
    }

	//Server to All
	[ClientRpc]
	public void RpcSetTeamPVPState(int team, bool pvp)
    {
		GMData gm = GMData.GMDataScript;
		// Team numbers from the server are passed through AlterTeam before indexing teamData, as
		// in the other team Rpcs here.
		team = gm.AlterTeam(team);
		gm.teamData[team].pvp = pvp;
	}
	[ClientRpc]
	public void RpcOrbitYourShip()
    {
		lobbyPlayerManager lpm = lobbyPlayerManager.localLobbyPM;
		GameObject targ = null; int s = 0;
		// A negative team number means the player has no team, and nothing happens. Otherwise the
		// ship is the one at position playerCaptainNum in the team's shipManagers enumeration
		// order.
		if (lpm.playerTeamNum >= 0) {
			foreach (shipManager sm in GMData.GMDataScript.teamData[lpm.playerTeamNum].shipManagers)
			{
				if (s == lpm.playerCaptainNum)
				{
					targ = sm.gameObject;
					break;
				}
				s++;
			}
			if (targ)
            {
				playercontrol.localPC.cam.GetComponent<cameraControl>().OrbitTarget(targ.transform, 50, 1);
            }
            else
            {
				Debug.Log("Could not find your ship");
            }
		}
	}
	//Server to all
	[ClientRpc]
	public void RpcBuildAirship(GameObject targ, Quaternion rot, Vector3 pos, SaveData3 save, bool ai, int team)
    {
		// The server already owns the real ship, so only clients rebuild it from the save data, at
		// a cell-shifted position.
		if (!isServer)
        {
			team = GMData.GMDataScript.AlterTeam(team);
			GameObject airship = AirshipGenerator.BuildShipForClient(targ, rot, ApplyCellShift(pos), save, ai, 5, team);
			shipManager sm = airship.GetComponent<shipManager>();
		}
    }
	[ClientRpc]
	public void RpcFirstSetShipTeam(GameObject targ, int team)
    {
		if(!isServer && targ)
        {
			team = GMData.GMDataScript.AlterTeam(team);
			targ.GetComponent<shipManager>().team = team;
        }
    }
	[Command(channel = 1)]
	public void CmdSendChatMessage(string m, GameObject sender, int team)
    {
		// The lobby player object replaces the given sender when one exists. The log line only
		// runs on a server that is not also a client.
		ChatManager.RecieveMessage(m, lpm ? lpm.gameObject : sender, team, this);
		if (!isClient)
        {
			Debug.Log(pc.hpModule.steamId + ": " + m);
        }
    }
	[ClientRpc(channel = 1)]
	public void RpcSendChatMessage(string m, GameObject sender, int team)
    {
		ChatManager.chatManager.ClientReceiveChat(m, sender, team);
    }
	[ClientRpc]
	public void RpcStartEarlyEnd(int w)
    {
		GMData.GMDataScript.ToggleEarlyEndTimer(true, w);
    }
	[ClientRpc]
	public void RpcEndEarlyEnd()
    {
		GMData.GMDataScript.ToggleEarlyEndTimer(false, 0);
    }
	[ClientRpc]
	public void RpcSyncVictoryPoints(int vp)
    {
		if (isServer) return;
    }
	[Command]
	public void CmdCleanUpDropable(GameObject dropable)
    {
		// Only objects carrying a Dropable component are destroyed. Null or other objects are
		// ignored.
		if (!dropable || !dropable.GetComponent<Dropable>()) return;
		Destroy(dropable);
    }
	/// <summary>
	/// The index is used directly, so a ship without shipProps or an index out of range throws.
	/// </summary>
	public static shipPart GetPartFromShip(GameObject ship, ushort p)
	{
		shipProps sp = ship.GetComponent<shipProps>();
		return sp.parts[p];
	}
	public static shipPart GetPartFromShip(shipManager ship, ushort p)
	{
		return ship.sProps.parts[p];
	}
	/// <summary>
	/// This returns null only when shipProps is missing. The index itself is still unchecked.
	/// </summary>
	public static shipPart GetPartFromShipSafe(GameObject ship, ushort p)
    {
		shipProps sp = ship.GetComponent<shipProps>();
		if (sp) return sp.parts[p];
		return null;
    }
	[Command]
	public void CmdSendDropable(int id, GameObject ship, ushort p, Vector3 lPos, Quaternion lRot)
    {
		shipPart part = GetPartFromShip(ship, p);
		List<GameObject> prefabs = NetworkManager.singleton.spawnPrefabs;
		// id indexes NetworkManager.spawnPrefabs. It must be in range, non-null and carry a
		// Dropable, otherwise nothing is spawned.
		if (id < 0 || id >= prefabs.Count || !prefabs[id] || !prefabs[id].GetComponent<Dropable>()) return;
		GameObject dropable = Instantiate(prefabs[id]);
		NetworkServer.Spawn(dropable);
		// The pose is given relative to the part: lPos in part space, and lRot composed with the
		// part's rotation. Clients repeat the same math in RpcSendDropable.
		dropable.transform.position = part.transform.TransformPoint(lPos);
		dropable.transform.rotation = part.transform.rotation * lRot;
		dropable.transform.parent = part.transform.root;
		dropable.GetComponent<Dropable>().parent = part.transform;
		dropable.GetComponent<Dropable>().placer = base.gameObject;
		// locallyOwned is only set on the host's own player, since this runs on the server.
		if (isLocalPlayer)
        {
			dropable.GetComponent<Dropable>().locallyOwned = isLocalPlayer;
		}
		RpcSendDropable(dropable, ship, p, lPos, lRot);
	}
	[ClientRpc]
	public void RpcSendDropable(GameObject dropable, GameObject ship, ushort p, Vector3 lPos, Quaternion lRot)
    {
		if (!isServer)
		{
			shipPart part = GetPartFromShip(ship, p);
			dropable.transform.position = part.transform.TransformPoint(lPos);
			dropable.transform.rotation = part.transform.rotation * lRot;
			dropable.transform.parent = part.transform.root;
			dropable.GetComponent<Dropable>().placer = base.gameObject;
			dropable.GetComponent<Dropable>().parent = part.transform;
			if(isLocalPlayer)
            {
				dropable.GetComponent<Dropable>().locallyOwned = isLocalPlayer;
			}
		}
	}
	[Command]
	public void CmdMeleeHitEffect()
	{
		// The server just relays the effect. Clients other than the issuer play the hit sound.
		RpcMeleeHitEffect();
	}
	[ClientRpc]
	void RpcMeleeHitEffect()
    {
		if (!isLocalPlayer)
		{
			thirdPersonAnimationManager tpam = pc.tpam;
			// An activeToolID of -1 or less means no tool, so the unarmed strike's sound plays.
			if (tpam.activeToolID > -1)
			{
				tpam.tools[tpam.activeToolID].GetComponent<toolBase>().primaryHitAudioSource.Play();
			}
			else
			{
				pc.unarmedStrike.primaryHitAudioSource.Play();
			}
		}
	}
	[Command]
	public void CmdSecMeleeHitEffect()
	{
		RpcSecMeleeHitEffect();
	}
	[ClientRpc]
	void RpcSecMeleeHitEffect()
	{
		if (!isLocalPlayer)
		{
			thirdPersonAnimationManager tpam = pc.tpam;
			if (!tpam) return;
			if (tpam.activeToolID > -1)
			{
				tpam.tools[tpam.activeToolID].GetComponent<toolBase>().secondaryHitAudioSource.Play();
			}
			else
			{
				pc.unarmedStrike.secondaryHitAudioSource.Play();
			}
		}
	}
	[Command]
	public void CmdEarlyReload(GameObject ship, ushort p)
    {
		// The server reloads the turret first, then every client except the issuer mirrors it.
		shipPart part = GetPartFromShip(ship, p);
		turret t = part.GetComponent<turret>();
		t.EarlyReload(false);
		RpcEarlyReload(ship, p);
    }
	[ClientRpc]
	public void RpcEarlyReload(GameObject ship, ushort p)
    {
		if (!isLocalPlayer)
		{
			shipPart part = GetPartFromShip(ship, p);
			turret t = part.GetComponent<turret>();
			t.EarlyReload(false);
		}
    }
	[Command]
	public void CmdSetSailTrim(GameObject ship, ushort p, float angle, float fold)
    {
		// The server applies the trim unless the command came from the host's own player. The Rpc
		// then covers the remaining clients.
		if (!isLocalPlayer)
		{
			shipPart part = GetPartFromShip(ship, p);
			Sail s = part.GetComponent<Sail>();
			s.SetTrim(angle, fold);
		}
		RpcSetSailTrim(ship, p, angle, fold);
	}
	[ClientRpc]
	public void RpcSetSailTrim(GameObject ship, ushort p, float angle, float fold)
    {
		if (!(isLocalPlayer || isServer))
		{
			shipPart part = GetPartFromShip(ship, p);
			Sail s = part.GetComponent<Sail>();
			s.SetTrim(angle, fold);
		}
    }
	[Command]
	public void CmdSetTurnable(GameObject ship, ushort p, Turnable.TurnablePosition tp)
    {
		if (!isLocalPlayer) 
		{
			shipPart part = GetPartFromShip(ship, p);
			Turnable tb = part.GetComponent<Turnable>();
			// Ownership check: if this player is not the Turnable's user, the command ends without
			// any Rpc. Commands from the host's own player skip the check.
			if (tb.IsPlayerUser(pc.hpModule))
			{
				tb.SetTurn(tp);
			}
			else return;
		}
		RpcSetTurnable(ship, p, tp);
    }
	[Command]
	public void CmdSetTurnableBatch(GameObject ship, ushort p, Turnable.TurnablePosition[] tp)
    {
		if (!isLocalPlayer)
		{
			shipPart part = GetPartFromShip(ship, p);
			Turnable tb = part.GetComponent<Turnable>();
			if (tb.IsPlayerUser(pc.hpModule))
			{
				tb.ReceiveTurnableBatch(tp);
			}
			else return;
		}
		RpcSetTurnableBatch(ship, p, tp);
	}
	[ClientRpc]
	public void RpcSetTurnable(GameObject ship, ushort p, Turnable.TurnablePosition tp)
    {
		if (!ship) return;
		if (!(isLocalPlayer || isServer)) 
		{
			shipPart part = GetPartFromShip(ship, p);
			Turnable tb = part.GetComponent<Turnable>();
			tb.SetTurn(tp);
		}
    }
	[ClientRpc]
	public void RpcSetTurnableBatch(GameObject ship, ushort p, Turnable.TurnablePosition[] tp)
	{
		if (!ship) return;
		if (!(isLocalPlayer || isServer))
		{
			shipPart part = GetPartFromShip(ship, p);
			// Batched turn updates are dropped while the ship is being rebuilt.
			if (part.sm.rebuildingShip) return;
			Turnable tb = part.GetComponent<Turnable>();
			tb.ReceiveTurnableBatch(tp);
		}
	}
	[Command]
	public void CmdRequestShipRebuild()
	{
		shipManager ship = pc.homeShip;
		if (!ship) return;
		if (ship.rebuildingShip) return;
		// Rebuilds are refused within 60 s of damage. If the ship was damaged at matchTime 100 and
		// it is now 130, the requester is told 30 s remain.
		if (ship.IsRecentlyDamaged(false, 60f))
		{
			float deltaT = GMData.GMDataScript.matchTime - ship.timeLastDamaged;
			onlyThisUser.RpcRefuseRepairs(60f - deltaT);
			return;
		}
		// Only expedition mode notifies the requester that the rebuild was accepted. The rebuild
		// then starts in every mode.
		if(GMData.GMDataScript.GameMode == GameModesData.GameModes.expedition)
        {
			onlyThisUser.RpcAcceptRebuild(ship.gameObject);
		}
		ship.ServerStartRebuild();
	}
	[Command]
	public void CmdSpookyTeleporterUsed(GameObject ship, ushort p)
    {
		// The Rpc runs on every peer, server included, so each one deploys its own drone.
		RpcSpookyTeleporterUsed(ship, p);
    }
	[ClientRpc]
	public void RpcSpookyTeleporterUsed(GameObject ship, ushort p)
    {
		if (!ship) return;
		DroneSwarm d = GetPartFromShip(ship, p).GetComponent<DroneSwarm>();
		d.TryDeployDrone();
    }
	public void EarlyReloadOne(GameObject ship, ushort p)
	{
		if (!isLocalPlayer)
		{
			shipPart part = GetPartFromShip(ship, p);
			fixedCannon t = part.GetComponent<fixedCannon>();
			t.EarlyReload(false);
		}
		RpcEarlyReloadOne(ship, p);
	}
	[Command]
	public void CmdEarlyReloadOne(GameObject ship, ushort p)
	{
		EarlyReloadOne(ship, p);
	}
	[ClientRpc]
	public void RpcEarlyReloadOne(GameObject ship, ushort p)
    {
		if (!ship) return;
		if (!isLocalPlayer)
		{
			shipPart part = GetPartFromShip(ship, p);
			fixedCannon t = part.GetComponent<fixedCannon>();
			t.EarlyReload(false);
		}
    }
	[Command]
	public void CmdEquipEquipment(int tool, bool equip)
    {
		if(!isLocalPlayer)
        {
			thirdPersonAnimationManager tpam = pc.tpam;
			tpam.EquipEquipment(tool, equip);
        }
		// Clients that are neither the issuer nor the server mirror the equip.
		RpcEquipEquipment(tool, equip);
    }
	[ClientRpc]
	public void RpcEquipEquipment(int tool, bool equip)
    {
		if (!isLocalPlayer && !isServer)
		{
			thirdPersonAnimationManager tpam = pc.tpam;
			tpam.EquipEquipment(tool, equip);
		}
	}
	[Command]
	public void CmdFireGrappling()
    {
		RpcFireGrappling();
		// RpcFireGrappling skips the server, so a host that is not the issuer starts the animation
		// here instead.
		if(isClient && !isLocalPlayer)
		{
			pc.tpam.StartGrapplingGunFire();
		}
	}
	[ClientRpc]
	void RpcFireGrappling()
    {
		if(!isLocalPlayer && !isServer)
        {
			if (pc.tpam)
			{
				pc.tpam.StartGrapplingGunFire();
			}
		}
    }
	[Command]
	public void CmdSetCell(int x, int y)
	{
		if (!isLocalPlayer)
		{
			// The cell is stored both on this object and on onlyThisUser.
			cell.x = x;
			cell.y = y;
			onlyThisUser.cell.x = x;
			onlyThisUser.cell.y = y;
		}
		RpcSetCell(x, y);
		// Once the player is fully loaded, a cell change triggers AI ship owner reassignment and
		// cleanup of abandoned airships.
		if (completelyLoadedIn)
		{
			StartCoroutine(FindNewAIOwners());
			GMData.GMDataScript.CleanUpAbandonedAirships(null);
		}
	}
	IEnumerator FindNewAIOwners()
    {
		// The routine waits half a second after the cell change before scanning.
		yield return new WaitForSeconds(0.5f);
		// It iterates over a copy, because allAirships can change during the yields below.
		List<shipManager> tempList = new List<shipManager>(GMData.GMDataScript.allAirships);
		foreach(shipManager sm in tempList)
        {
			if (sm)
			{
				if (sm.IsDone())
				{
					// A finished ship gets a new owner when it has no pilot. It also gets one when
					// it is not spawning a captain, is not this player's original home ship, and
					// its pilot is more than 1500 units away.
					if (!sm.pilot ||
						(!sm.captainSpawningIn && sm.gameObject != pc.originalHomeShip && 
						(sm.transform.position - sm.pilot.transform.position).magnitude > 1500))
					{
						AirshipGenerator.FindNewAirshipOwner(sm, null);
					}
					// Only one finished ship is checked per physics step, which spreads the cost.
					yield return new WaitForFixedUpdate();
				}
			}
        }
	}
	[ClientRpc]
	public void RpcSyncWeather(int w)
    {
		if (isServer) return;
		GMData.GMDataScript.newWeather = w;
    }
	[ClientRpc]
	public void RpcSetCell(int x, int y)
	{
		if (!isLocalPlayer && !isServer)
		{
			cell.x = x;
			cell.y = y;
		}
	}
	[Command]
	public void CmdLaunchHookGrappling(Vector3 pos, Vector3 dir)
    {
		RpcLaunchHookGrappling(pos, dir);
        if (isClient && !isLocalPlayer)
		{
			// The server shifts the position unconditionally. Clients only shift it when cellMode
			// is set.
			pos = ApplyCellShift(pos);
			pc.tpam.FireGrapplingGun(pos, dir);
		}
	}
	[ClientRpc]
	void RpcLaunchHookGrappling(Vector3 pos, Vector3 dir)
    {
		if (!isLocalPlayer && !isServer)
		{
			if (cellMode)
			{
				pos = ApplyCellShift(pos);
			}
			pc.tpam.FireGrapplingGun(pos, dir);
		}
	}
	[Command]
	public void CmdGrapplingHit()
    {

    }
	
	
	[Command]
	public void CmdFinishSmelt(GameObject ship, ushort p)
    {
		shipPart part = GetPartFromShip(ship, p);
		ResourceRefiner rr = part.GetComponent<ResourceRefiner>();
		if (!isLocalPlayer)
        {
			rr.ReadyParcelToTake();
        }
		RpcFinishSmelt(ship, p);
    }
	[ClientRpc]
	public void RpcFinishSmelt(GameObject ship, ushort p)
    {
		shipPart part = GetPartFromShip(ship, p);
		ResourceRefiner rr = part.GetComponent<ResourceRefiner>();
		rr.ReadyParcelToTake();
	}

	[Command]
	public void CmdRequestRefineryParcel(GameObject ship, ushort p)
    {
		shipPart part = GetPartFromShip(ship, p);
		ResourceRefiner rr = part.GetComponent<ResourceRefiner>();
		rr.TakeReadyParcel();
		// SpawnParcel returns -1 on failure. In that case clients are never told, although the
		// refinery parcel was already taken above.
		int i = CargoParcel.SpawnParcel(rr.returnsResource, rr.transform.position);
		if (i == -1) return;
		RpcRequestParcel(i, rr.transform.position, (int)rr.returnsResource);
		CargoParcel cp = CargoParcel.GetParcel(i);
		// The new parcel starts hidden as picked up, and clients are told to create it and then
		// mark it as picked up.
		cp.hiddenBecausePickedUp = true;
		RpcRequestParcelPickup(i);
		RpcGiveRefineryParcel(ship, p);
	}
	[ClientRpc]
	public void RpcGiveRefineryParcel(GameObject ship, ushort p)
    {
		if (isServer) return;
		ResourceRefiner rr = GetPartFromShip(ship, p).GetComponent<ResourceRefiner>();
		rr.TakeReadyParcel();
	}
	[Command]
	public void CmdRequestAddRefineryParcel(GameObject ship, ushort p)
    {
		shipPart part = GetPartFromShip(ship, p);
		ResourceRefiner rr = part.GetComponent<ResourceRefiner>();
		rr.AddParcel(isLocalPlayer);
		RpcAddRefineryParcel(ship, p);
	}
	[ClientRpc]
	public void RpcAddRefineryParcel(GameObject ship, ushort p)
    {
		if (isServer) return;
		shipPart part = GetPartFromShip(ship, p);
		ResourceRefiner rr = part.GetComponent<ResourceRefiner>();
		rr.AddParcel(isLocalPlayer);
	}
	void FixedUpdate()
	{
		// sentPosThisFrame is cleared once per physics step.
		if (sentPosThisFrame)
		{
			sentPosThisFrame = false;
		}
	}
	public static void OnReceivePlayerPosFromServer(NetworkMessage netMsg)
	{

	}
	[Command (channel = 1)]
	public void CmdPing(float t)
    {
		// The client's fixedTime is echoed back. A send at 10.00 s and a receive at 10.08 s prints
		// 80 (milliseconds).
		RpcPing(t);
    }
	[ClientRpc (channel = 1)]
	public void RpcPing(float t)
    {
		print((Time.fixedTime - t) * 1000f);
	}
	[ClientRpc]
	public void RpcSetToolCount(GameObject ship, ushort p, int c)
    {
		shipPart part = GetPartFromShip(ship, p);
		toolCabinent tC = part.GetComponent<toolCabinent>();
		// This sets an absolute count, unlike the increment and decrement Rpcs.
		tC.toolCount = c;
	}
	[Command]
	public void CmdDecrementToolCount(GameObject ship, ushort p)
    {
		shipPart part = GetPartFromShip(ship, p);
		toolCabinent tC = part.GetComponent<toolCabinent>();
		tC.toolCount--;
		RpcDecrementToolCount(ship, p);
	}
	[ClientRpc]
	public void RpcDecrementToolCount(GameObject ship, ushort p)
    {
		// If the ship is missing on this client, a ship update with an invalid id is requested
		// instead of applying the change.
		if(!ship)
        {
			CmdRequestShipUpdate(NetworkInstanceId.Invalid);
			return;
        }
		// The server already changed the count in the Cmd, and the issuer is skipped.
		if (!isServer && !isLocalPlayer)
		{
			shipPart part = GetPartFromShip(ship, p);
			toolCabinent tC = part.GetComponent<toolCabinent>();
			tC.toolCount--;
		}
    }
	[Command]
	public void CmdIncrementToolCount(GameObject ship, ushort p)
    {
		if (!ship)
		{
			return;
		}
		shipPart part = GetPartFromShip(ship, p);
		toolCabinent tC = part.GetComponent<toolCabinent>();
		tC.toolCount++;
		RpcIncrementToolCount(ship, p);
	}
	[ClientRpc]
	public void RpcIncrementToolCount(GameObject ship, ushort p)
	{
		if (!ship)
		{
			CmdRequestShipUpdate(NetworkInstanceId.Invalid);
			return;
		}
		if (!isServer && !isLocalPlayer)
		{
			shipPart part = GetPartFromShip(ship, p);
			toolCabinent tC = part.GetComponent<toolCabinent>();
			tC.toolCount++;
		}
	}

	[Command]
	public void CmdDecrementScrap(GameObject ship, ushort p, float scrapAmt)
    {
		shipPart part = GetPartFromShip(ship, p);
		scrapBox sB = part.GetComponent<scrapBox>();
		// The amount is subtracted with no lower bound.
		sB.scrapCount -= scrapAmt;
		RpcDecrementScrap(ship, p, scrapAmt);
	}
	[ClientRpc]
	public void RpcDecrementScrap(GameObject ship, ushort p, float scrapAmt)
	{
		if(!ship)
        {
			return;
        }
		if (!isServer && !isLocalPlayer)
		{
			shipPart part = GetPartFromShip(ship, p);
			scrapBox sB = part.GetComponent<scrapBox>();
			sB.scrapCount -= scrapAmt; ;
		}
	}
	[Command]
	public void CmdSendDoorState(GameObject ship, ushort p, bool s)
    {
		shipPart part = GetPartFromShip(ship, p);
		Door d = part.GetComponent<Door>();
		d.isActive = s;
		RpcSendDoorState(ship, p, s);
    }
	[ClientRpc]
	public void RpcSendDoorState(GameObject ship, ushort p, bool s)
	{
		if(!ship)
        {
			return;
        }
		// This plain assignment runs on every peer, server included. Repeating it on the server
		// leaves the same state.
		shipPart part = GetPartFromShip(ship, p);
		Door d = part.GetComponent<Door>();
		d.isActive = s;
	}
	[Command]
	public void CmdSendLightState(GameObject ship, ushort p, bool s)
	{
		shipPart part = GetPartFromShip(ship, p);
		TurnableSpotlight tsl = part.GetComponent<TurnableSpotlight>();
		tsl.Toggle(s);
		RpcSendLightState(ship, p, s);
	}
	[ClientRpc]
	public void RpcSendLightState(GameObject ship, ushort p, bool s)
	{
		// Toggle receives the target state, so running it on the server again is meant to settle
		// on the same value.
		shipPart part = GetPartFromShip(ship, p);
		TurnableSpotlight tsl = part.GetComponent<TurnableSpotlight>();
		tsl.Toggle(s);
	}
	[Command]
	public void CmdDamageTree(int t, short x, short y)
	{
		// The tree is looked up by cell coordinates and index. A missing tree sends nothing. The
		// host's own hits skip ServerReduceHP.
		pseudoTree tree = CellManager.cellManager.cellPropsGrid[x, y].lc.AllTrees[t];
		if (tree)
		{
			if (!isLocalPlayer)
			{
				tree.ServerReduceHP(pc.hpModule);
			}
			RpcDamageTree(t, x, y);
		}
	}
	[Command]
	public void CmdMoveParcel(int parcelId, Vector3 position)
    {
		CargoParcel cp = CargoParcel.GetParcel(parcelId);
		if(!cp)
        {
			Debug.Log("moved missing parcel");
			return;
        }
		// The server shifts the position for itself but sends the unshifted value, because each
		// client applies its own shift.
		cp.transform.position = ApplyCellShift(position);
		cp.hiddenBecausePickedUp = false;
		// Re-registering moves the parcel into the cell that matches its new position.
		cp.RegisterToCell();
		cp.EvaulateIfHidden();
		cp.transform.rotation = Quaternion.identity;
		RpcMoveParcel(parcelId, position);
    }
	[Command]
	public void CmdMissingCargoMove(int parcelId)
    {
		CargoParcel cp = CargoParcel.GetParcel(parcelId);
		// Recovery path: a client lacking the parcel gets a create and then a move, sent only to
		// that client.
		if(cp)
        {
			onlyThisUser.RpcRequestParcel(parcelId, cp.transform.position, (int)cp.cargoType);
			onlyThisUser.RpcMoveParcel(parcelId, cp.transform.position);
		}
    }
	[ClientRpc]
	void RpcMoveParcel(int parcelId, Vector3 position)
    {
		if(!isServer)
        {
			CargoParcel cp = CargoParcel.GetParcel(parcelId);
			if(!cp)
            {
				// The request goes through the local player's own commands object.
				playercontrol.localPC.cmds.CmdMissingCargoMove(parcelId);
				return;
            }
			cp.hiddenBecausePickedUp = false;
			cp.transform.position = ApplyCellShift(position);
			cp.EvaulateIfHidden();
			cp.transform.rotation = Quaternion.identity;
        }
    }
	[ClientRpc]
	public void RpcDamageTree(int t, short x, short y)
	{
		CellData cd = CellManager.cellManager.cellPropsGrid[x, y];
		// Out-of-range indices are logged and ignored here, unlike in RpcSyncTree.
		if (t < 0 || t >= cd.lc.AllTrees.Length)
		{
			Debug.Log("Out of range tree: " + t);
			return;
		}
		pseudoTree tree = cd.lc.AllTrees[t];
		// The issuer applies the damage too when the server owns the tree's hp and the issuer is
		// not the server.
		if (!isLocalPlayer || (tree.serverManagesHP && !isServer))
		{
			tree.NetworkDamageTree();
		}
	}
	[ClientRpc]
	public void RpcSyncTree(int t, short x, short y, int hp)
    {
		pseudoTree tree = CellManager.cellManager.cellPropsGrid[x, y].lc.AllTrees[t];
		if (!isLocalPlayer || (tree.serverManagesHP && !isServer))
		{
			tree.treeHP = hp;
		}
	}
	[Command]
	public void CmdIncreaseContractProgress(int objective, int progress, int contractSlot, GameObject ship)
    {	
		Contracts.Contract c = pc.inventory.GetContract(contractSlot);
		if (c == null) return;
		if(!isLocalPlayer)
        {
			// The server adds the progress unless the host issued the command. It then sends the
			// resulting absolute value to other living teammates, so they set progress rather than
			// add to it.
			c.objectives[objective].IncreaseProgress(progress, ship?ship.GetComponent<shipManager>():null);
		}
		GMData gm = GMData.GMDataScript;
		foreach (playerHP ohp in gm.teamData[pc.hpModule.team].livingPlayers)
        {
			if(ohp && ohp.gameObject != base.gameObject)
            {
				ohp.pc.cmds.onlyThisUser.RpcSetContractProgress(objective, c.objectives[objective].GetProgress(), contractSlot, ship);
			}
        }
	}
	[Command]
	public void CmdSetContractProgress(int objective, int progress, int contractSlot, GameObject ship)
    {
		Contracts.Contract c = pc.inventory.GetContract(contractSlot);
		if (c == null) return;
		if (!isLocalPlayer)
		{
			// This is the same as the increase path but sets the progress. It also logs when the
			// contract completes.
			c.objectives[objective].SetProgress(progress, ship ? ship.GetComponent<shipManager>() : null);
		}
		GMData gm = GMData.GMDataScript;
		foreach (playerHP ohp in gm.teamData[pc.hpModule.team].livingPlayers)
		{
			if (ohp && ohp.gameObject != base.gameObject)
			{
				ohp.pc.cmds.onlyThisUser.RpcSetContractProgress(objective, c.objectives[objective].GetProgress(), contractSlot, ship);
			}
		}
		if (c.completed)
		{
			Debug.Log("server acknowledge contract complete");
		}
	}
	[ClientRpc]
	public void RpcSetContractProgress(int objective, int progress, int contractSlot, GameObject ship)
	{
		// The server already holds the value, so only clients apply it, and only when the slot has
		// a contract.
		if (isServer)
		{
			return;
		}
		if (pc.inventory.GetContract(contractSlot) != null)
		{
			pc.inventory.GetContract(contractSlot).objectives[objective].SetProgress(progress, ship?ship.GetComponent<shipManager>():null);
		}
	}
}
