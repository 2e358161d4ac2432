/*
 * Networked command relay for one player, used in three roles: the main instance, a per-user
 * instance (onlyThisUser) and an auxiliary instance, each with its own reference back to the
 * player. Start registers the static instance and waits for the local player. In sand mode the
 * server spawns the per-user object, then the auxiliary object once the client connection is
 * ready, and both link themselves to the local player's commands on the client. Cargo extraction
 * and ally changes run on the server and are mirrored to clients through RPCs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

public partial class commands : NetworkBehaviour
{
	/// <summary>
	/// Start assigns this when it is still null or when this object is tagged "network", so a
	/// tagged object replaces any earlier instance.
	/// </summary>
	public static commands cmds;

	/// <summary>
	/// Marks the auxiliary instance; it gates RpcAttachAux and WaitToAssignAux, and auxiliary
	/// instances skip spawning per-user commands.
	/// </summary>
	public bool auxiliary;

	public GameObject onlyThisUserPrefab;

	/// <summary>
	/// ExtractShipCargo sends every haul through this reference, so it must be set for each crew
	/// member and the captain.
	/// </summary>
	public commands onlyThisUser;

	public GameObject auxiliaryCommandsPrefab;

	public commands auxiliaryCommands;

	public playercontrol pc;

	public Vector2Int cell;

	public bool cellMode;

	public ScoreboardPlayer scp;

	private bool sentPosThisFrame;

	private int projInList;

	public bool reconnectCompleted;

	public bool completelyLoadedIn;

	private bool syncLastSentShip;

	public int shipsChecked;

	private bool updatingAirships;

	public lobbyPlayerManager lpm;

	public bool reconnectCheckIn;

	public Vector2Int extractionPoint;

	[SerializeField]
	public syncPlayerPos positionSync;

	public Fortress lastFortress;

	public bool canBeKicked;

	[NonSerialized]
	public GameObject savedSyncGameObject;

	[NonSerialized]
	public ushort savedSyncPartNumber;

	[NonSerialized]
	public bool requestedInitialSpawnLocation;

	[NonSerialized]
	public bool thinkingAboutInitialSpawnLocation;

	public GotSpawnMaskEvent OnGotSpawnMask;

	private shipManager dontDeleteShip;

	private ContractProvider lastRequestedProvider;

	private bool lastCheckWasMatched;

	private int checkId;

	private bool badCheckIn;

	/// <summary>
	/// Polls once per fixed step until pc is set, adopting playercontrol.localPC as soon as it
	/// exists.
	/// </summary>
	private IEnumerator WaitForPlayer()
	{
		while (true)
		{
			if (pc)
			{
				yield break;
			}
			if (playercontrol.localPC)
			{
				pc = playercontrol.localPC;
				yield break;
			}
			yield return new WaitForFixedUpdate();
		}
	}

	public override void OnStartAuthority()
	{
		base.OnStartAuthority();
		if (auxiliary)
		{
			StartCoroutine(WaitToAssignAux());
		}
	}

	private IEnumerator WaitToAssignAux()
	{
		while (true)
		{
			// The host is excluded; there the server already linked the object in
			// WaitForConnection.
			if (playercontrol.localPC && !isServer)
			{
				playercontrol.localPC.cmds.auxiliaryCommands = this;
				yield break;
			}
			yield return new WaitForFixedUpdate();
		}
	}

	private IEnumerator WaitForPlayerCommands()
	{
		while (true)
		{
			if (playercontrol.localPC)
			{
				// Only non-auxiliary instances on pure clients become the local player's
				// onlyThisUser.
				if (!auxiliary && !isServer)
				{
					playercontrol.localPC.cmds.onlyThisUser = this;
				}
				yield break;
			}
			yield return new WaitForFixedUpdate();
		}
	}

	private IEnumerator WaitForConnection()
	{
		while (true)
		{
			// Spawning, adding the observer and assigning authority wait until the client
			// connection reports ready.
			if (connectionToClient != null && connectionToClient.isReady)
			{
				GameObject auxObject = Instantiate(auxiliaryCommandsPrefab);
				auxiliaryCommands = auxObject.GetComponent<commands>();
				auxiliaryCommands.pc = pc;
				NetworkServer.Spawn(auxObject);
				// Observer and authority both use the player's connection, not this object's.
				auxObject.GetComponent<NetworkIdentity>().AddObserver(pc.connectionToClient);
				auxObject.GetComponent<NetworkIdentity>().AssignClientAuthority(pc.connectionToClient);
				auxiliaryCommands.RpcAttachAux(pc.gameObject);
				yield break;
			}
			yield return new WaitForFixedUpdate();
		}
	}

	[ClientRpc]
	public void RpcAttachAux(GameObject player)
	{
		// Non-auxiliary instances ignore this RPC, so only the auxiliary object links itself and
		// adopts the player's playercontrol.
		if (auxiliary)
		{
			player.GetComponent<commands>().auxiliaryCommands = this;
			pc = player.GetComponent<playercontrol>();
		}
	}

	private void Start()
	{
		if (!cmds || gameObject.CompareTag("network"))
		{
			cmds = this;
		}
		if (isClient && !pc)
		{
			StartCoroutine(WaitForPlayer());
		}
		if (CellManager.cellManager)
		{
			cellMode = true;
			if (isLocalPlayer)
			{
				CellManager.cellManager.CellSwapEventHandler += new CellManager.CellSwap(CellSwap);
				lpm = lobbyPlayerManager.localLobbyPM;
			}
		}
		// In sand mode every non-auxiliary instance counts as loaded immediately;
		// SpawnSoloCommands itself acts only on an active server with a prefab.
		if (GMData.GMDataScript && GMData.GMDataScript.GameMode == GameModesData.GameModes.sand && !auxiliary)
		{
			SpawnSoloCommands();
			completelyLoadedIn = true;
		}
		if (!onlyThisUserPrefab && isClient && !name.Contains("Server"))
		{
			StartCoroutine(WaitForPlayerCommands());
		}
	}

	public void CreateScp()
	{
		// Guards against adding the same player to the scoreboard twice.
		if (scp)
		{
			Debug.Log("Tried to create scp twice");
			return;
		}
		scp = GMData.GMDataScript.AddPlayerToScoreboard(pc.hpModule);
	}

	public void SpawnSoloCommands()
	{
		if (NetworkServer.active && onlyThisUserPrefab)
		{
			GameObject soloObject = Instantiate(onlyThisUserPrefab);
			onlyThisUser = soloObject.GetComponent<commands>();
			onlyThisUser.pc = pc;
			// The parent connection is set before Spawn so the spawned identity already has it.
			onlyThisUser.GetComponent<NetworkIdentitySolo>().parent = connectionToClient;
			NetworkServer.Spawn(soloObject);
			StartCoroutine(WaitForConnection());
		}
	}

	public void CellSwap(Vector2Int c)
	{
		cell = c;
		// On a host both branches run, so the cell is sent to the server and broadcast.
		if (isClient)
		{
			CmdSetCell(c.x, c.y);
		}
		if (isServer)
		{
			cmds.cell = c;
			cmds.RpcSetCell(c.x, c.y);
			if (onlyThisUser)
			{
				onlyThisUser.cell = c;
			}
		}
	}

	[ClientRpc]
	private void RpcRewardReputation(int rep)
	{
		if (pc.cmds.lastFortress)
		{
			QuestManager.qm.AdvanceChallenge(pc.cmds.lastFortress.reputationChallenge, rep);
			pc.cmds.lastFortress.UpdateLevel();
		}
	}

	[Command]
	public void CmdRequestCargoExtraction(GameObject ship, float efficiency)
	{
		// The client supplies efficiency, so it is clamped to the range 0 to 1 before scaling the
		// haul.
		ExtractShipCargo(ship, Mathf.Clamp01(efficiency));
	}

	[Command]
	public void CmdRequestCargoExtractionAtProvider(GameObject ship, int x, int y, int index)
	{
		// XP is a tenth of the extracted value under integer division, e.g. value 257 gives 25 XP.
		ContractProvider provider = CellManager.cellManager.GetCellData(x, y).GetContractProvider(index);
		int value = ExtractShipCargo(ship, 1f);
		if (provider.linkedDeployPoint)
		{
			DeployPointRandomizer deployPoint = provider.linkedDeployPoint;
			int xp = deployPoint.IncreaseXP(value / 10);
			RpcSyncOutpostXP(deployPoint.x, deployPoint.y, deployPoint.savedToIndex, xp);
		}
	}

	private int ExtractShipCargo(GameObject ship, float efficiency)
	{
		shipManager extractedShip = ship.GetComponent<shipManager>();
		// Cargo on a ship of another team is neither counted nor removed, and the result is 0.
		if (extractedShip.team != pc.hpModule.team)
		{
			return 0;
		}
		int[] haul = new int[CargoParcel.allCargoDatas.acquireableCargoCount];

		// The first living captain found on the team receives the remainder and reputation; the
		// caller stands in when there is none.
		playercontrol captain = null;
		foreach (playerHP member in GMData.GMDataScript.teamData[pc.hpModule.team].livingPlayers)
		{
			if (member && member.isCaptain)
			{
				captain = member.pc;
				break;
			}
		}
		if (!captain)
		{
			captain = pc;
		}

		int totalValue = 0;
		int bonusInfluence = 0;
		foreach (CargoPad pad in extractedShip.sProps.cargoPads)
		{
			for (int slot = 0; slot < pad.GetCapacity(); slot++)
			{
				if (!pad.SlotOccupied(slot))
				{
					continue;
				}
				CargoParcel parcel = pad.GetCargoInSlot(slot);
				int item;
				int amount = buildPrefabs.bpf.UnboxParcel(parcel.cargoType, out item);
				haul[CargoItemExtensions.CargoToIndex((CargoParcel.CargoItem)item)] += amount;
				int costItem;
				// Each parcel's value is its amount times the delivery cost divided by 1000 with
				// integer division, e.g. 3 × 500 / 1000 = 1.
				totalValue += buildPrefabs.bpf.UnboxParcel(parcel.cargoType, out costItem) * buildPrefabs.bpf.GetDeliveryCost(costItem) / 1000;
				CargoParcel.CargoData cargoData = CargoParcel.allCargoDatas.cargoDatas[(int)parcel.cargoType];
				bonusInfluence += cargoData.bonusInfluence;
			}
		}

		int[] crewHaul = new int[haul.Length];
		// The captain counts captainShares and each other living member counts crewShares, both
		// read from the captain's lobby manager; a zero total becomes 1 to avoid dividing by zero.
		int totalShares = 0;
		int captainShares = captain.cmds.lpm.captainShares;
		int crewShares = captain.cmds.lpm.crewShares;
		foreach (playerHP member in GMData.GMDataScript.teamData[pc.hpModule.team].livingPlayers)
		{
			if (member)
			{
				totalShares += member.isCaptain ? captainShares : crewShares;
			}
		}
		if (totalShares == 0)
		{
			totalShares = 1;
		}

		for (int i = 0; i < haul.Length; i++)
		{
			haul[i] = (int)(haul[i] * efficiency);
			// Efficiency truncates first, then a crew share divides before multiplying: haul 10,
			// captainShares 2 and two crew with crewShares 1 give totalShares 4 and 10 / 4 × 1 = 2
			// each.
			crewHaul[i] = haul[i] / totalShares * crewShares;
		}

		// Each non-captain member gets crewHaul, which is subtracted from haul, so in the example
		// above the captain keeps 10 − 2 − 2 = 6.
		foreach (playerHP member in GMData.GMDataScript.teamData[pc.hpModule.team].livingPlayers)
		{
			if (member && member.gameObject != captain.gameObject)
			{
				member.pc.cmds.onlyThisUser.RpcSendCargoHaul(crewHaul, 1, 0, 0);
				for (int i = 0; i < haul.Length; i++)
				{
					haul[i] -= crewHaul[i];
				}
			}
		}

		Debug.Log(captain.hpModule.alias + " extracted cargo. Value: " + totalValue);
		// Bonus influence goes only to a captain whose clan id is positive.
		if (bonusInfluence > 0 && captain && captain.hpModule.clanId > 0)
		{
			GMData.GMDataScript.GetClanData(captain.hpModule.clanId).AddBonusInfluence(bonusInfluence);
		}
		captain.cmds.onlyThisUser.RpcSendCargoHaul(haul, 1, 0, 0);
		captain.cmds.onlyThisUser.RpcRewardReputation(totalValue);
		// Cargo is destroyed only after every share and reputation RPC has been sent.
		extractedShip.DestroyCargoOnShip(true, false);
		return totalValue;
	}

	[Command]
	public void CmdStartConfirmation()
	{
		DMTeamManager.DMTM.playersConfirmed++;
	}

	[ClientRpc]
	public void RpcStartConfirmation()
	{
		// Each client answers through its own local player's commands, so the server counter rises
		// once per responding client.
		playercontrol.localPC.cmds.CmdStartConfirmation();
	}

	[Command]
	public void CmdBounceTest()
	{
		onlyThisUser.RpcBounceTest();
	}

	[ClientRpc]
	public void RpcBounceTest()
	{
		ChatManager.chatManager.AddMessage("Bounce", null, null, FontStyles.Normal, false, false, null);
	}

	[ClientRpc]
	public void RpcSoloTest()
	{
		ChatManager.chatManager.AddMessage("Solo messenger created", null, null, FontStyles.Normal, false, false, null);
	}

	[ClientRpc]
	public void RpcSyncAllies(int forTeam, int[] allies, bool skullBounty, ulong clanID)
	{
		// Team indices are remapped on the client with AlterTeam, both for the team and for each
		// ally.
		forTeam = GMData.GMDataScript.AlterTeam(forTeam);
		foreach (int ally in allies)
		{
			GMData.GMDataScript.teamData[forTeam].AddAlly(GMData.GMDataScript.AlterTeam(ally));
		}
		GMData.GMDataScript.ResortScoreboard();
		if (skullBounty)
		{
			GMData.GMDataScript.teamData[forTeam].SetTeamSkullBounty();
		}
		GMData.GMDataScript.teamData[forTeam].clanID = clanID;
	}

	[Command]
	public void CmdAddAlly(GameObject player, bool ally)
	{
		if (!player)
		{
			Debug.Log("Allied missing player");
			return;
		}
		// The game-mode check applies only when a lobby manager is set; the team index is then
		// bounds-checked.
		if (lpm && !GMData.GameModeCanSetAllies(lpm.GetGameMode()))
		{
			return;
		}
		int team = player.GetComponent<playerHP>().team;
		if (team < 0 || team >= GMData.GMDataScript.teamData.Length)
		{
			return;
		}
		SetAndSyncAlly(ally, team);
	}

	/// <summary>
	/// Changes the ally list of this player's team on the server, then mirrors it to clients.
	/// </summary>
	public void SetAndSyncAlly(bool ally, int team)
	{
		if (!ally)
		{
			GMData.GMDataScript.teamData[pc.hpModule.team].RemoveAlly(team);
		}
		else
		{
			GMData.GMDataScript.teamData[pc.hpModule.team].AddAlly(team);
		}
		RpcAddAlly(team, ally);
	}

	[ClientRpc]
	public void RpcAddAlly(int t, bool ally)
	{
		// The client remaps and rechecks the team, then tells the local player who added the ally,
		// or the local captain of the added team.
		int team = GMData.GMDataScript.AlterTeam(t);
		if (team < 0 || team >= GMData.GMDataScript.teamData.Length)
		{
			return;
		}
		if (!ally)
		{
			GMData.GMDataScript.teamData[pc.hpModule.team].RemoveAlly(team);
		}
		else
		{
			GMData.GMDataScript.teamData[pc.hpModule.team].AddAlly(team);
			if (pc.hpModule.isLocalPlayer)
			{
				ChatManager.chatManager.AddMessage("You added an ally. Your auto turrets and AI gunners will not target their ships or crew.", null, Color.grey, FontStyles.Normal, false, false, null);
			}
			else if (team == playercontrol.localPC.hpModule.team && playercontrol.localPC.hpModule.isCaptain)
			{
				ChatManager.chatManager.AddMessage(pc.hpModule.alias + " has added you as an ally. Their auto turrets and AI gunners will not target your ships or crew.", null, Color.grey, FontStyles.Normal, false, false, null);
			}
		}
		GMData.GMDataScript.ResortScoreboard();
	}

	[Command]
	public void CmdSendPlayerDamage(int damage, GameObject target)
	{
		// Forwards the client's request unchanged to NetworkDamagePlayer.
		NetworkDamagePlayer(damage, target);
	}
}
