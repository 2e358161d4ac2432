/*
 * Relays combat, turret, ping, ship service, race, minefield, cargo-dump and attack events between
 * one player's client and the server. Commands run on the server, apply authoritative state there,
 * and broadcast a matching ClientRpc. Most RPC handlers return early on the server, which already
 * acted, and some also skip the local player or authority holder, who acted before sending. Server
 * damage is sent to clients as per-part hitpoint hashes that each client decodes back into a part
 * and a new hp. Parts left orphaned by kills go out as part numbers through RpcPropagateDamage,
 * and the projectiles list with its projInList counter is popped by each damage path.
 */
using UnityEngine;
using UnityEngine.Networking;
using System.Collections;
using System.Collections.Generic;
using System;
using TMPro;


public partial class commands : NetworkBehaviour
{
	/// <summary>
	/// Server-side batch damage to parts of one ship, taken as the ship of targets[0]. targets and
	/// sentDamages are parallel arrays, and sentDamages is overwritten in place with hitpoint
	/// hashes before it goes to clients. Negative damage heals.
	/// </summary>
	public void DamageManyParts(shipPart[] targets, int[] sentDamages)
	{
		bool anyPartKilled = false;
		List<shipPart> killedParts = new List<shipPart>();
		int i;
		shipPart shipPart = null;
		bool allStandalone = true;
		bool pvpBlocked = false;
		bool toSelfInflicted = false;
		if (targets.Length != 0)
		{
			shipManager sm = targets[0].sm;
			if (sm)
			{
				// Stamps the ship with the current match time, which the repair, refill and
				// destruction commands later test against their 30-second window.
				sm.SetRecentlyDamaged(GMData.GMDataScript.matchTime, ownerDifficulty > 0);
			}
			// When PvP between the two teams is forbidden, every damage in the batch is zeroed.
			// The loop still runs, so clients still get current hashes.
			if (!auxiliary && pc && !GMData.GMDataScript.AllowPvP(sm.spawnedOnTeam, pc.hpModule.team))
			{
				pvpBlocked = true;
			}
			// Invincibility is read from the first part's ship and zeroes damage only on
			// non-standalone parts; standalone parts are still hurt.
			toSelfInflicted = sm.GetInvincible();
		}
		for (i = 0; i < targets.Length; i++)
		{
			shipPart = targets[i];
			allStandalone &= shipPart.standalone;
			int damage = sentDamages[i];
			if (!shipPart.standalone && toSelfInflicted)
			{
				damage = 0;
			}
			if (pvpBlocked)
			{
				damage = 0;
			}
			if (shipPart.alive)
			{
				// Damage is limited to the hp left, and healing to the hp missing. With maxHp 100
				// and hp 30, damage 50 applies 30 and damage -90 applies -70, so hp ends at 0 or
				// 100.
				int appliedDamage = Mathf.Clamp(damage, -(shipPart.props.maxHp - shipPart.hp), shipPart.hp);
				shipPart.hp = Mathf.Clamp(shipPart.hp - appliedDamage, 0, shipPart.props.maxHp);
				// Parts at zero hp are not killed here; they are gathered for reconcileManyOrphans
				// below.
				if (shipPart.hp < 1)
				{
					killedParts.Add(shipPart);
					anyPartKilled = true;
				}
				damageManager.damageEffects(shipPart, appliedDamage);
			}
			// Runs for dead parts too. Clients decode this value as the part's new hp, so the
			// array carries final state, not the damage that was requested.
			sentDamages[i] = shipPart.GetHitpointHash();
		}
		this.RpcDamageManyParts(targets[0].sm.gameObject, sentDamages);
		// shipPart is the last part in the loop. The ship is credited to the player unless every
		// part in the batch was standalone.
		if (pc && shipPart && !auxiliary && !allStandalone)
		{
			shipPart.sm.DamageByPlayer(pc.hpModule);
		}
		if (anyPartKilled)
		{
			shipManager shipManager = targets[0].sm;
			// Orphans are sent to clients as part numbers, which they turn back into parts with
			// convertToSP.
			shipPart[] orphans = damageManager.reconcileManyOrphans(killedParts).ToArray();
			this.RpcPropagateDamage(damageManager.convertToPNums(orphans), shipManager.gameObject);
			float totalDamage = 0f;
			foreach (shipPart orphan in orphans)
			{
				if (orphan.alive)
				{
					// On the server, isLocalPlayer is true only for the host's own player object.
					if (base.isLocalPlayer)
					{
						this.MatchDamageToProjectile(orphan, orphan.hp, false);
					}
					// Sums the hp removed by killing orphans outright; only this amount, not the
					// direct hits, goes to the scoreboard.
					totalDamage += orphan.hp;
					damageManager.instantKillPart(orphan);
				}
			}
			shipManager.doRebuildCombines = true;
			// Pops one queued projectile per batch, keeping projectiles and projInList in step;
			// the client RPC handlers do the same.
			if (base.isLocalPlayer && !auxiliary && this.projInList > 0)
			{
				this.projectiles.RemoveAt(0);
				this.projInList--;
			}
			// The entry kind passed to AddScoreboardEntry depends on whether the ship's team
			// matches the shooter's team.
			if (totalDamage > 0f && pc)
			{
				if (shipManager.team != pc.hpModule.team)
				{
					GMData.GMDataScript.AddScoreboardEntry(base.gameObject, scp, orphans[0].gameObject, 0, totalDamage);
				}
				else
				{
					GMData.GMDataScript.AddScoreboardEntry(base.gameObject, scp, orphans[0].gameObject, 3, totalDamage);
				}
			}
			// The whole ship is destroyed once no living parts remain.
			if (shipManager.livingParts < 1)
			{
				damageManager.DestroyShip(shipManager, false);
			}
		}
	}

	[ClientRpc]
	private void RpcDamageManyParts(GameObject ship, int[] hpHashes)
	{
		if (!base.isServer && ship)
		{
			shipProps component = ship.GetComponent<shipProps>();
			int damage;
			shipPart shipPart = null;
			bool allStandalone = true;
			int totalDamage = 0;
			for (int i = 0; i < hpHashes.Length; i++)
			{
				damage = damageManager.GetDamageFromHash(hpHashes[i]);
				shipPart = component.GetPartFromHash(hpHashes[i], damage < 0);
				// Damage is the difference from local state. A local hp of 80 and a decoded value
				// of 50 give damage 30, leaving hp at 50.
				damage = shipPart.hp - damage;
				totalDamage += damage;
				allStandalone &= shipPart.standalone;
				if (base.isLocalPlayer)
				{
					this.MatchDamageToProjectile(shipPart, damage, false);
				}
				// hp is capped at maxHp but not floored, and any part at or below zero that is
				// still alive is killed.
				shipPart.hp = System.Math.Min(shipPart.hp - damage, shipPart.props.maxHp);
				damageManager.damageEffects(shipPart, damage);
				if (shipPart.hp <= 0 && shipPart.alive)
				{
					damageManager.instantKillPart(shipPart);
				}
			}
			// Scoring uses the last decoded part for the standalone check and the team test.
			if (!shipPart.standalone && !auxiliary && pc)
			{
				// Either team field differing from the shooter's picks the first kind; a negative
				// total (net healing) uses kind 1 in both branches.
				if (component.sm.team != pc.hpModule.team || component.sm.spawnedOnTeam != pc.hpModule.team)
				{
					GMData.GMDataScript.AddScoreboardEntry(base.gameObject, scp, shipPart.gameObject, (totalDamage >= 0) ? 0 : 1, totalDamage);
				}
				else
				{
					GMData.GMDataScript.AddScoreboardEntry(base.gameObject, scp, shipPart.gameObject, (totalDamage >= 0) ? 3 : 1, totalDamage);
				}
			}
			// Clan damage is recorded only for positive totals against non-AI ships, when both
			// teams have a nonzero clan ID and the two IDs differ.
			if (pc && !auxiliary && !shipPart.sm.isAI && totalDamage > 0)
			{
				GMData.GameTeamData targetTeam = GMData.GMDataScript.teamData[shipPart.sm.team];
				GMData.GameTeamData ownTeam = GMData.GMDataScript.teamData[pc.hpModule.team];
				if (targetTeam.clanID != ownTeam.clanID && targetTeam.clanID != 0UL && ownTeam.clanID != 0UL)
				{
					ownTeam.clanData.AddDamageDealt(totalDamage, targetTeam.clanData);
				}
			}
			if (base.isLocalPlayer && !auxiliary && this.projInList > 0)
			{
				this.projectiles.RemoveAt(0);
				this.projInList--;
			}
			if (pc && shipPart && !auxiliary && !allStandalone)
			{
				shipPart.sm.DamageByPlayer(pc.hpModule);
			}
		}
	}

	[ClientRpc]
	public void RpcDamagePart(shipPart.DamageMessage dm)
	{
		if (!base.isServer && dm.ship)
		{
			int damage = damageManager.GetDamageFromHash(dm.damageHash);
			shipPart partFromHash = dm.ship.GetComponent<shipProps>().GetPartFromHash(dm.damageHash, damage < 0);
			damage = partFromHash.hp - damage;
			if (base.isLocalPlayer)
			{
				this.MatchDamageToProjectile(partFromHash, damage, true);
			}
			// Same result as a maxHp cap: a new hp at or above maxHp is stored as maxHp.
			if (partFromHash.hp - damage < partFromHash.props.maxHp)
			{
				partFromHash.hp -= damage;
			}
			else
			{
				partFromHash.hp = partFromHash.props.maxHp;
			}
			damageManager.damageEffects(partFromHash, damage);
			if (partFromHash.hp <= 0 && partFromHash.alive)
			{
				damageManager.instantKillPart(partFromHash);
				if (partFromHash.sm)
				{
					partFromHash.sm.doRebuildCombines = true;
				}
			}
			// Only non-standalone parts add scoreboard entries or credit DamageByPlayer.
			if (pc && !auxiliary && !partFromHash.standalone)
			{
				if (partFromHash.sm.spawnedOnTeam != pc.hpModule.team || partFromHash.sm.team != pc.hpModule.team)
				{
					GMData.GMDataScript.AddScoreboardEntry(base.gameObject, scp, partFromHash.gameObject, (damage < 0) ? 1 : 0, damage);
				}
				else
				{
					GMData.GMDataScript.AddScoreboardEntry(base.gameObject, scp, partFromHash.gameObject, (damage < 0) ? 1 : 3, damage);
				}
				partFromHash.sm.DamageByPlayer(pc.hpModule);
			}
			if (pc && !auxiliary && !partFromHash.sm.isAI && damage > 0)
			{
				GMData.GameTeamData targetTeam = GMData.GMDataScript.teamData[partFromHash.sm.team];
				GMData.GameTeamData ownTeam = GMData.GMDataScript.teamData[pc.hpModule.team];
				if (targetTeam.clanID != ownTeam.clanID && targetTeam.clanID != 0UL && ownTeam.clanID != 0UL)
				{
					ownTeam.clanData.AddDamageDealt(damage, targetTeam.clanData);
				}
			}
		}
	}

	[ClientRpc]
	public void RpcPropagateDamage(int[] killedPartIDs, GameObject ship)
	{
		if (!base.isServer && ship)
		{
			int totalDamage = 0;
			shipManager component = ship.GetComponent<shipManager>();
			shipPart[] killedParts = damageManager.convertToSP(component.sProps, killedPartIDs);
			foreach (shipPart shipPart in killedParts)
			{
				if (shipPart.alive)
				{
					if (base.isLocalPlayer)
					{
						this.MatchDamageToProjectile(shipPart, shipPart.hp, false);
					}
					totalDamage += shipPart.hp;
					if (base.isLocalPlayer && playercontrol.localPC.activeTool)
					{
						playercontrol.localPC.activeTool.RegisterPartDamage(shipPart, shipPart.hp, true);
					}
					damageManager.instantKillPart(shipPart);
				}
			}
			// Combines are rebuilt whenever any part IDs arrived, even if all of those parts were
			// already dead here.
			if (killedParts.Length != 0)
			{
				component.doRebuildCombines = true;
			}
			if (base.isLocalPlayer && !auxiliary && this.projInList > 0)
			{
				this.projectiles.RemoveAt(0);
				this.projInList--;
			}
			if (totalDamage > 0 && !auxiliary && pc)
			{
				if (component.team != pc.hpModule.team || component.spawnedOnTeam != pc.hpModule.team)
				{
					GMData.GMDataScript.AddScoreboardEntry(base.gameObject, scp, killedParts[0].gameObject, 0, totalDamage);
				}
				else
				{
					GMData.GMDataScript.AddScoreboardEntry(base.gameObject, scp, killedParts[0].gameObject, 3, totalDamage);
				}
			}
		}
	}

	[Command]
	public void CmdRequestShipRepairs(GameObject ship)
	{
		shipManager component = ship.GetComponent<shipManager>();
		if (component.IsRecentlyDamaged(false, 30f))
		{
			float elapsed = GMData.GMDataScript.matchTime - component.timeLastDamaged;
			this.onlyThisUser.RpcRefuseRepairs(30f - elapsed);
			return;
		}
		// In expedition mode, RpcAcceptRepairs subtracts a cost of 3 from this user's stockpile
		// before the repair waves start.
		if (GMData.GMDataScript.GameMode == GameModesData.GameModes.expedition)
		{
			this.onlyThisUser.RpcAcceptRepairs(3);
		}
		base.StartCoroutine(this.RepairWave(component));
	}

	[Command]
	public void CmdRequestShipDestruction(GameObject ship)
	{
		shipManager component = ship.GetComponent<shipManager>();
		if (component.IsRecentlyDamaged(false, 30f))
		{
			float elapsed = GMData.GMDataScript.matchTime - component.timeLastDamaged;
			this.onlyThisUser.RpcRefuseRepairs(30f - elapsed);
			return;
		}
		damageManager.DestroyShip(component, false);
		if (base.isLocalPlayer)
		{
			DMManager.mainMenu.toHangar();
			return;
		}
		foreach (playerHP playerHP in GMData.GMDataScript.teamData[this.pc.hpModule.team].livingPlayers)
		{
			if (playerHP.crew == this.pc.hpModule.crew)
			{
				base.connectionToClient.Disconnect();
			}
		}
	}

	[ClientRpc]
	private void RpcAcceptRepairs(int cost)
	{
		// A one-element negative array makes AddToStockpile deduct the cost.
		int[] array = new int[1];
		array[0] = -cost;
		QuestManager.qm.AddToStockpile(array, 2);
	}

	[ClientRpc]
	private void RpcAcceptRebuild(GameObject ship)
	{
		shipManager component = ship.GetComponent<shipManager>();
		int[] array = new int[1];
		array[0] = -10;
		QuestManager.qm.AddToStockpile(array, 0);
		QuestManager.qm.AddToStockpile(component.sProps.GetRebuildCost(-1), 0);
	}

	[ClientRpc]
	private void RpcRefuseRepairs(float t)
	{
		// The "##.0" format prints 18 as "18.0" and 0.4 as ".4".
		ChatManager.chatManager.AddMessage("Ship recently damaged. Available in: " + t.ToString("##.0") + " seconds", null, Color.red, FontStyles.Normal, false, false, null);
	}

	/// <summary>
	/// Up to three RepairShip calls, half a second apart. The sequence stops when a call returns
	/// false or the ship object is gone; the result of the last call is ignored.
	/// </summary>
	private IEnumerator RepairWave(shipManager sm)
	{
		if (!sm.RepairShip(10000))
		{
			yield break;
		}
		yield return new WaitForSeconds(0.5f);
		if (!sm || !sm.RepairShip(10000))
		{
			yield break;
		}
		yield return new WaitForSeconds(0.5f);
		if (sm)
		{
			sm.RepairShip(10000);
		}
		yield break;
	}

	/// <summary>
	/// Same gate as repairs, with a charge of 2 in expedition mode.
	/// </summary>
	[Command]
	public void CmdRequestToolRefill(GameObject ship)
	{
		shipManager component = ship.GetComponent<shipManager>();
		if (component.IsRecentlyDamaged(false, 30f))
		{
			float elapsed = GMData.GMDataScript.matchTime - component.timeLastDamaged;
			this.onlyThisUser.RpcRefuseRepairs(30f - elapsed);
			return;
		}
		if (GMData.GMDataScript.GameMode == GameModesData.GameModes.expedition)
		{
			this.onlyThisUser.RpcAcceptRepairs(2);
		}
		base.StartCoroutine(this.ToolRefillWave(component));
	}

	/// <summary>
	/// Up to five tool refills of 10 each, half a second apart. Stops when a refill returns false
	/// or the ship is gone.
	/// </summary>
	private IEnumerator ToolRefillWave(shipManager sm)
	{
		for (int i = 0; i < 5; i++)
		{
			if (!sm || !sm.RefillTools(10))
			{
				yield break;
			}
			yield return new WaitForSeconds(0.5f);
		}
		yield break;
	}

	[Command]
	public void CmdRequestScrapRefill(GameObject ship)
	{
		shipManager component = ship.GetComponent<shipManager>();
		if (component.IsRecentlyDamaged(false, 30f))
		{
			float elapsed = GMData.GMDataScript.matchTime - component.timeLastDamaged;
			this.onlyThisUser.RpcRefuseRepairs(30f - elapsed);
			return;
		}
		if (GMData.GMDataScript.GameMode == GameModesData.GameModes.expedition)
		{
			this.onlyThisUser.RpcAcceptRepairs(2);
		}
		base.StartCoroutine(this.ScrapRefillWave(component));
	}

	/// <summary>
	/// Up to four scrap refills of 600 each, in the same pattern as the tool refills.
	/// </summary>
	private IEnumerator ScrapRefillWave(shipManager sm)
	{
		for (int i = 0; i < 4; i++)
		{
			if (!sm || !sm.RefillScrap(600f))
			{
				yield break;
			}
			yield return new WaitForSeconds(0.5f);
		}
		yield break;
	}

	[Command(channel = 1)]
	public void CmdSyncTurretPartTarget(GameObject ship, ushort p, GameObject target, ushort subTarget)
	{
		if (!base.isLocalPlayer)
		{
			if (ship)
			{
				shipPart partFromShipSafe = commands.GetPartFromShipSafe(ship, p);
				shipPart shipPart;
				if (target)
				{
					shipPart = commands.GetPartFromShipSafe(target, subTarget);
				}
				else
				{
					shipPart = null;
				}
				if (partFromShipSafe)
				{
					turret component = partFromShipSafe.GetComponent<turret>();
					if (component.activeAIModule)
					{
						component.activeAIModule.ForceTarget(target, shipPart);
					}
				}
			}
			else
			{
				// Without a ship, a remote sender's request ends here and nothing is relayed.
				return;
			}
		}
		this.RpcSyncTurretPartTarget(ship, p, target, subTarget);
	}

	[ClientRpc(channel = 1)]
	public void RpcSyncTurretPartTarget(GameObject ship, ushort p, GameObject target, ushort subTarget)
	{
		if (!base.isLocalPlayer && ship)
		{
			shipPart partFromShipSafe = commands.GetPartFromShipSafe(ship, p);
			shipPart shipPart = target ? commands.GetPartFromShipSafe(target, subTarget) : null;
			if (partFromShipSafe)
			{
				turret component = partFromShipSafe.GetComponent<turret>();
				if (component.activeAIModule)
				{
					component.activeAIModule.ForceTarget(target, shipPart);
				}
			}
		}
	}

	[Command(channel = 1)]
	public void CmdSyncTurretPlayerTarget(GameObject ship, ushort p, GameObject target)
	{
		if (!base.isLocalPlayer)
		{
			commands.GetPartFromShip(ship, p).GetComponent<turret>().activeAIModule.ForceTarget(target, null);
		}
		this.RpcSyncTurretPlayerTarget(ship, p, target);
	}

	[ClientRpc(channel = 1)]
	public void RpcSyncTurretPlayerTarget(GameObject ship, ushort p, GameObject target)
	{
		if (!base.isLocalPlayer && ship)
		{
			turret component = commands.GetPartFromShip(ship, p).GetComponent<turret>();
			if (component.activeAIModule)
			{
				component.activeAIModule.ForceTarget(target, null);
			}
		}
	}

	[Command(channel = 2)]
	public void CmdRotateTurret(GameObject ship, ushort p, Quaternion desiredRot)
	{
		commands.GetPartFromShip(ship, p).GetComponent<turret>().desiredRot = desiredRot;
		this.RpcRotateTurret(ship, p, desiredRot);
	}

	[ClientRpc(channel = 2)]
	public void RpcRotateTurret(GameObject ship, ushort p, Quaternion desiredRot)
	{
		commands.GetPartFromShip(ship, p).GetComponent<turret>().desiredRot = desiredRot;
	}

	[Command]
	public void CmdIssuePing(Vector3 globalLocation, int pingType)
	{
		int team = this.pc.hpModule.team;
		if (team < 0)
		{
			return;
		}
		if (!base.isClient)
		{
			GMData.GameTeamData gameTeamData = GMData.GMDataScript.teamData[team];
			if (pingType == -1)
			{
				gameTeamData.captainPingPlaced = false;
				gameTeamData.captainPingType = -1;
				if (gameTeamData.captainPingIndex > -1)
				{
					gameTeamData.captainPingIndex = -1;
				}
			}
			else if (pingType == -2)
			{
				gameTeamData.crewPingPlaced = false;
				gameTeamData.crewPingType = -1;
				if (gameTeamData.crewPingIndex > -1)
				{
					gameTeamData.crewPingIndex = -1;
				}
			}
			else if (this.pc.hpModule.isCaptain)
			{
				gameTeamData.captainPingType = pingType;
				gameTeamData.captainPingLocation = globalLocation;
				gameTeamData.captainPingIndex = 0;
				gameTeamData.captainPingPlaced = true;
			}
			else
			{
				gameTeamData.crewPingType = pingType;
				gameTeamData.crewPingLocation = globalLocation;
				gameTeamData.crewPingIndex = 0;
				gameTeamData.crewPingPlaced = true;
			}
		}
		this.RpcIssuePing(globalLocation, pingType);
	}

	[ClientRpc]
	public void RpcSyncIssuedPing(Vector3 globalLocation, int pingType, bool fromCaptain, int t)
	{
		t = GMData.GMDataScript.AlterTeam(t);
		this.ReceivePing(globalLocation, pingType, fromCaptain, t, false);
	}

	[ClientRpc]
	public void RpcIssuePing(Vector3 globalLocation, int pingType)
	{
		this.ReceivePing(globalLocation, pingType, this.pc.hpModule.isCaptain, this.pc.hpModule.team, true);
	}

	/// <summary>
	/// Mirrors ping state into team data and the HUD. A marker index of -1 means no marker is
	/// shown. Markers are drawn only for the local player's own team; captain pings from allied
	/// teams call ShowCaptainPings instead.
	/// </summary>
	private void ReceivePing(Vector3 globalLocation, int pingType, bool fromCaptain, int t, bool alert)
	{
		if (t < 0)
		{
			return;
		}
		GMData gmdataScript = GMData.GMDataScript;
		GMData.GameTeamData gameTeamData = gmdataScript.teamData[t];
		int compassIcon = 0;
		if (pingType == -1)
		{
			gameTeamData.captainPingPlaced = false;
			gameTeamData.captainPingType = -1;
			if (gameTeamData.captainPingIndex > -1)
			{
				UI_HUDManager.HUDCanvas.RemoveMarker(gameTeamData.captainPingIndex);
				gameTeamData.captainPingIndex = -1;
				return;
			}
		}
		else
		{
			if (pingType == -2)
			{
				gameTeamData.crewPingPlaced = false;
				gameTeamData.crewPingType = -1;
				if (gameTeamData.crewPingIndex > -1)
				{
					UI_HUDManager.HUDCanvas.RemoveMarker(gameTeamData.crewPingIndex);
					gameTeamData.crewPingIndex = -1;
				}
				return;
			}
			// Compares against the local player's team, not the sender's.
			bool ownTeam = t == playercontrol.localPC.hpModule.team;
			bool alliedTeam = gmdataScript.AreTeamsAllied(t, playercontrol.localPC.hpModule.team);
			if (fromCaptain)
			{
				gameTeamData.captainPingLocation = globalLocation;
				gameTeamData.captainPingType = pingType;
				gameTeamData.captainPingPlaced = true;
			}
			else
			{
				gameTeamData.crewPingLocation = globalLocation;
				gameTeamData.crewPingType = pingType;
				gameTeamData.crewPingPlaced = true;
			}
			if (ownTeam)
			{
				if (fromCaptain)
				{
					// Ping types 0 and 1 pick separate icons; any other type keeps icon 0.
					if (pingType == 0)
					{
						compassIcon = 15;
					}
					else if (pingType == 1)
					{
						compassIcon = 16;
					}
					// The previous captain marker is removed before the new one is added, so only
					// the newest captain marker stays on the HUD.
					if (gameTeamData.captainPingIndex > -1)
					{
						UI_HUDManager.HUDCanvas.RemoveMarker(gameTeamData.captainPingIndex);
					}
					gameTeamData.captainPingIndex = UI_HUDManager.HUDCanvas.AddCompassMarker(compassIcon, new UI_HUDManager.CompassMarker(Vector2Int.zero, globalLocation), "", true, true, true);
					// Chat alerts appear only for pings from other players and only when alert is
					// set.
					if (alert && !this.pc.isLocalPlayer)
					{
						ChatManager.chatManager.AddMessage("Captain " + this.pc.hpModule.alias + " has issued a ping!", null, Color.grey, FontStyles.Italic, false, false, null);
						return;
					}
				}
				else
				{
					if (pingType == 0)
					{
						compassIcon = 17;
					}
					else if (pingType == 1)
					{
						compassIcon = 18;
					}
					if (gameTeamData.crewPingIndex > -1)
					{
						UI_HUDManager.HUDCanvas.RemoveMarker(gameTeamData.crewPingIndex);
					}
					gameTeamData.crewPingIndex = UI_HUDManager.HUDCanvas.AddCompassMarker(compassIcon, new UI_HUDManager.CompassMarker(Vector2Int.zero, globalLocation), "", true, true, true);
					if (alert && !this.pc.isLocalPlayer)
					{
						ChatManager.chatManager.AddMessage(this.pc.hpModule.alias + " has issued a ping!", null, Color.grey, FontStyles.Italic, false, false, null);
						return;
					}
				}
			}
			else if (alliedTeam && fromCaptain)
			{
				gameTeamData.ShowCaptainPings();
				return;
			}
		}
	}

	[ClientRpc]
	public void RpcSendNotification(string notification)
	{
		NotificationCenter.Notify(notification);
	}

	/// <summary>
	/// Moves the local player to v after applying the server cell shift, and then recenters the
	/// cell grid.
	/// </summary>
	[ClientRpc]
	public void RpcSummonPlayer(Vector3 v)
	{
		if (base.isServer)
		{
			return;
		}
		v = this.ApplyCellShiftServer(v);
		playercontrol.localPC.SnapToPosition(v, null);
		CellManager.cellManager.RelocateCenterCell();
	}

	/// <summary>
	/// p packs a part number and a shot index. The part is found through the ShowPart shifts and
	/// the shot index by shifting p right by MaskPart. The server fires only when it does not hold
	/// authority, and the shot is relayed either way.
	/// </summary>
	public void FireCannon(GameObject ship, ushort p)
	{
		if (!this.ClientHasAuthority())
		{
			if (!ship)
			{
				Debug.LogError("Fired cannon with no ship");
				return;
			}
			fixedCannon component = commands.GetPartFromShip(ship, (ushort)(p << this.ShowPart >> this.ShowPart)).GetComponent<fixedCannon>();
			if (!component)
			{
				Debug.LogError("Fired a non-cannon: " + ((ushort)(p << this.ShowPart >> this.ShowPart)).ToString());
				// A part that is not a cannon is still relayed to clients after the error is
				// logged.
				this.RpcFireCannon(ship, p);
				return;
			}
			int shotIndex = (p >> this.MaskPart);
			component.NetFire((ushort)shotIndex, base.isClient);
		}
		this.RpcFireCannon(ship, p);
	}

	[Command]
	public void CmdFireCannon(GameObject ship, ushort p)
	{
		this.FireCannon(ship, p);
	}

	[Command]
	public void CmdDetonateCannonShot(GameObject ship, ushort pnum, Vector3 p, ushort i, GameObject onTarget)
	{
		this.RpcDetonateCannonShot(ship, pnum, p, i, onTarget);
		if (!onTarget)
		{
			p = this.ApplyCellShift(p);
		}
		fixedCannon component = commands.GetPartFromShip(ship, pnum).GetComponent<fixedCannon>();
		if (i < 0 || i >= component.pArray.Length)
		{
			return;
		}
		projectile projectile = component.pArray[i];
		// Only a host moves the projectile before detonating it.
		if (base.isClient)
		{
			projectile.transform.localPosition = (onTarget ? onTarget.transform.TransformPoint(p) : p);
		}
		projectile.Detonate(onTarget);
	}

	[ClientRpc]
	public void RpcDetonateCannonShot(GameObject ship, ushort p, Vector3 poi, ushort i, GameObject onTarget)
	{
		// Skips the server and the sender, both of which already detonated.
		if (!(base.isServer | base.isLocalPlayer) && ship)
		{
			projectile projectile = commands.GetPartFromShip(ship, p).GetComponent<fixedCannon>().pArray[i];
			projectile.transform.localPosition = (onTarget ? onTarget.transform.TransformPoint(poi) : this.ApplyCellShift(poi));
			projectile.Detonate(onTarget);
		}
	}

	[ClientRpc]
	public void RpcFireCannon(GameObject ship, ushort p)
	{
		// Clients that hold authority fired locally, so they skip this.
		if (!(base.isServer | this.ClientHasAuthority()) && ship)
		{
			fixedCannon component = commands.GetPartFromShip(ship, (ushort)(p << this.ShowPart >> this.ShowPart)).GetComponent<fixedCannon>();
			ushort shotIndex = (ushort)(p >> this.MaskPart);
			component.NetFire(shotIndex, !this.ClientHasAuthority());
		}
	}

	/// <summary>
	/// True for this player's own object or any object it has authority over.
	/// </summary>
	public bool ClientHasAuthority()
	{
		return base.isLocalPlayer | base.hasAuthority;
	}

	[Command]
	public void CmdFireRailGun(GameObject gun)
	{
		if (!this.ClientHasAuthority())
		{
			gun.GetComponent<railGun>().startCharge();
		}
		this.RpcFireRailGun(gun);
	}

	[ClientRpc]
	public void RpcFireRailGun(GameObject gun)
	{
		if (!base.isServer)
		{
			gun.GetComponent<railGun>().startCharge();
		}
	}

	[Command]
	public void CmdShipEnteredRaceCheckpoint(GameObject ship, int checkpointID)
	{
		GMData.GMDataScript.raceManager.ShipCompletedCheckpoint(ship.GetComponent<shipManager>(), checkpointID);
		this.RpcSyncRaceCheckpoint(ship, checkpointID);
	}

	[ClientRpc]
	public void RpcSyncRaceCheckpoint(GameObject ship, int checkpointID)
	{
		if (!base.isLocalPlayer && this.pc.hpModule.team == playercontrol.localPC.hpModule.team)
		{
			GMData.GMDataScript.raceManager.PrepareNextCheckpoint(checkpointID);
		}
	}

	[ClientRpc]
	public void RpcSyncRaceRoute(int routeID, float startTime)
	{
		if (base.isServer)
		{
			return;
		}
		GMData.GMDataScript.raceManager.AnnounceRace(startTime, routeID);
	}

	[ClientRpc]
	public void RpcEndRace(int winner)
	{
		if (base.isServer)
		{
			return;
		}
		GMData.GMDataScript.raceManager.EndRace(winner);
	}

	[Command]
	public void CmdActivateMinefield(GameObject ship, ushort id, int seed)
	{
		if (!base.isClient)
		{
			shipManager shipManager = ship.GetComponent<shipManager>();
			if (shipManager.IsDone())
			{
				commands.PlaceMines(shipManager, id, seed);
			}
			else
			{
				shipManager.SubscribeFinalize(delegate()
				{
					commands.PlaceMines(shipManager, id, seed);
				});
			}
		}
		this.RpcActivateMinefield(ship, id, seed);
	}

	private static void PlaceMines(shipManager sm, ushort id, int seed)
	{
		commands.GetPartFromShip(sm, id).GetComponent<Minefield>().PlaceMinesWithSeed(seed);
	}

	[ClientRpc]
	public void RpcFuckYou()
	{
	}

	[ClientRpc]
	public void RpcActivateMinefield(GameObject ship, ushort id, int seed)
	{
		if (!ship)
		{
			return;
		}
		if (base.isServer)
		{
			return;
		}
		shipManager shipManager = ship.GetComponent<shipManager>();
		if (shipManager.IsDone())
		{
			commands.PlaceMines(shipManager, id, seed);
			return;
		}
		shipManager.SubscribeFinalize(delegate()
		{
			commands.PlaceMines(shipManager, id, seed);
		});
	}

	[Command]
	public void CmdRequestDumpContents(int x, int y, int cpIndex)
	{
		CargoDump cargoDump = CellManager.cellManager.GetCellData(x, y).GetCargoDump(cpIndex);
		this.onlyThisUser.RpcSendDumpConents(x, y, cpIndex, cargoDump.GetContents());
	}

	[ClientRpc]
	public void RpcSendDumpConents(int x, int y, int cpIndex, CargoDump.CargoGroup[] groups)
	{
		if (base.isServer)
		{
			return;
		}
		CellManager.cellManager.GetCellData(x, y).GetCargoDump(cpIndex).ReceiveContents(groups, this.pc);
	}

	[Command]
	public void CmdRequestParcelFromDump(int x, int y, int cpIndex, int id, int ind)
	{
		CargoDump.CargoGroup cargoGroup;
		if (CellManager.cellManager.GetCellData(x, y).GetCargoDump(cpIndex).DecrementCargoGroup(id, ind, out cargoGroup))
		{
			this.RpcSyncDump(x, y, cpIndex, id, cargoGroup);
			int parcelIndex = CargoParcel.SpawnParcel((CargoParcel.CargoItem)cargoGroup.cargo[ind].cargo, base.transform.position);
			if (parcelIndex > -1)
			{
				this.RpcRequestParcel(parcelIndex, base.transform.position, cargoGroup.cargo[ind].cargo);
				CargoParcel.GetParcel(parcelIndex).hiddenBecausePickedUp = true;
				this.RpcRequestParcelPickup(parcelIndex);
			}
		}
	}

	[ClientRpc]
	public void RpcAddDump(int x, int y, int cpIndex, int id, CargoDump.CargoGroup cost)
	{
		if (base.isServer)
		{
			return;
		}
		CellManager.cellManager.GetCellData(x, y).GetCargoDump(cpIndex).AddCollection(id, cost, true);
	}

	[ClientRpc]
	public void RpcSyncDump(int x, int y, int cpIndex, int id, CargoDump.CargoGroup cost)
	{
		CellManager.cellManager.GetCellData(x, y).GetCargoDump(cpIndex).UpdateCollectionSize(id, cost, this.pc);
	}

	public void SecondaryAttack()
	{
		this.CmdSecondaryAttack();
	}

	[Command]
	private void CmdSecondaryAttack()
	{
		this.RpcSecondaryAttack();
		if (!base.isLocalPlayer && this.pc.tpam)
		{
			this.pc.tpam.SecondaryAttack();
		}
		if (this.pc.hpModule.dead)
		{
			Debug.Log(this.pc.hpModule.alias + " attacked while dead " + this.pc.hpModule.steamId.ToString());
		}
	}

	[ClientRpc]
	private void RpcSecondaryAttack()
	{
		if (!(base.isLocalPlayer | base.isServer) && this.pc.tpam)
		{
			this.pc.tpam.SecondaryAttack();
		}
	}

	public void adjustGrip(bool grip, int tool)
	{
		this.CmdAdjustGrip(grip, tool);
	}
}
