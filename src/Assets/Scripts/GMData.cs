using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Steamworks;
using UnityEngine;
using UnityEngine.Networking;

// The scene's match manager: teams, factions, scoreboard, game mode, match time, weather, sea and the expedition's state.
public class GMData : NetworkBehaviour
{
	public static GMData GMDataScript;

	public class ScoreboardEntry
	{
		public GameObject target;
		public int type; // 0 damage, 1 repair, 2 kill, 3 team damage
		public float amount;
		public int count;
	}

	public class GameTeamData
	{
		public int teamNumber;
		public int playersOnTeam;
		public List<playerHP> livingPlayers = new List<playerHP>();
		public List<shipManager> shipManagers = new List<shipManager>();
		public shipManager flagShip;
		public shipManager originalFlagShip;
		public ClanData clanData;
		public bool pvp;
		public int teamBounty;
		public bool[] attackedByTeams;
		public int captainShares = 3;
		public int crewShares = 1;
		public float lastRedeployTime;
		public Vector2Int extractionPoint;
		public int originalSpawnID = -1;
		public int originalSpawnX;
		public int originalSpawnY;
		public bool captainPingPlaced;
		public bool crewPingPlaced;
		public int captainPingType = -1;
		public int crewPingType = -1;
		public int captainPingIndex = -1;
		public int crewPingIndex = -1;
		public Vector3 captainPingLocation;
		public Vector3 crewPingLocation;
		public event System.Action<playerHP> OnPlayerAddition;
		public event System.Action<GameTeamData> OnTeamReset;

		HashSet<int> allies = new HashSet<int>();
		HashSet<playerHP> members = new HashSet<playerHP>();
		bool skullBounty;
		ulong originalCaptain;
		ulong _clanID;

		public GameTeamData(int number, int teamCount, bool pvp)
		{
			teamNumber = number;
			attackedByTeams = new bool[teamCount];
			this.pvp = pvp;
		}

		public ulong clanID
		{
			get { return _clanID; }
			set
			{
				if (_clanID == value)
					return;
				_clanID = value;
				clanData = GMDataScript.GetClanData(value);
				if (teamNumber == GMDataScript.LocalTeam())
					GMDataScript.LocalPlayerClanSet?.Invoke(this);
				GMDataScript.OnFactionAlliesUpdated?.Invoke();
			}
		}

		public void AddPlayerToTeam(playerHP p)
		{
			if (!livingPlayers.Contains(p))
				livingPlayers.Add(p);
			if (p.isCaptain && originalCaptain == 0)
				originalCaptain = p.steamId;
			if (p.clanId != 0)
				clanID = p.clanId;
			if (members.Add(p))
			{
				playersOnTeam++;
				OnPlayerAddition?.Invoke(p);
			}
		}

		public void RemovePlayerFromTeam(playerHP p)
		{
			livingPlayers.Remove(p);
			if (members.Remove(p) && --playersOnTeam == 0)
				ResetTeam();
		}

		// The last player left: the team number is free for a new crew.
		void ResetTeam()
		{
			OnTeamReset?.Invoke(this);
			foreach (GameTeamData td in GMDataScript.teamData)
				td.allies.Remove(teamNumber);
			allies.Clear();
			System.Array.Clear(attackedByTeams, 0, attackedByTeams.Length);
			skullBounty = false;
			teamBounty = 0;
			flagShip = originalFlagShip = null;
			originalCaptain = 0;
			originalSpawnID = -1;
			captainPingPlaced = crewPingPlaced = false;
			pvp = GMDataScript.pvp;
			clanID = 0;
		}

		public void AddAlly(int t)
		{
			if (t != teamNumber && allies.Add(t))
				GMDataScript.OnFactionAlliesUpdated?.Invoke();
		}

		public void RemoveAlly(int t)
		{
			if (allies.Remove(t))
				GMDataScript.OnFactionAlliesUpdated?.Invoke();
		}

		public bool HasAlly(int t)
		{
			return allies.Contains(t);
		}

		public int[] GetAllies()
		{
			return allies.ToArray();
		}

		public void SetTeamSkullBounty()
		{
			skullBounty = true;
		}

		public bool HasSkullBounty()
		{
			return skullBounty;
		}

		public shipManager GetFlagShip()
		{
			return flagShip && !flagShip.sProps.destroyed ? flagShip : null;
		}

		public bool WasOriginalCaptain(ulong steamId)
		{
			return originalCaptain == 0 || originalCaptain == steamId;
		}

		// An allied captain's ping on the local compass (icons as for the own captain's pings).
		public void ShowCaptainPings()
		{
			if (!captainPingPlaced || !UI_HUDManager.HUDCanvas)
				return;
			if (captainPingIndex > -1)
				UI_HUDManager.HUDCanvas.RemoveMarker(captainPingIndex);
			captainPingIndex = UI_HUDManager.HUDCanvas.AddCompassMarker(captainPingType == 1 ? 16 : 15, new UI_HUDManager.CompassMarker(Vector2Int.zero, captainPingLocation), "", true, true, true);
		}
	}

	public class ClanData
	{
		public ulong id;
		public FlagGenerator.Flag flag;
		public int teamPower;
		public int factoriesControlled;
		public int listeningPostsControlled;
		public int activeAttacks;

		const int facilityInfluencePercent = 10;
		string name;
		int bonusInfluence;
		List<shipManager> ships = new List<shipManager>();
		Dictionary<ClanData, int> damageDealt = new Dictionary<ClanData, int>();

		public ClanData(ulong id, string name, FlagGenerator.Flag flag)
		{
			this.id = id;
			this.name = name;
			this.flag = flag;
		}

		public string GetName()
		{
			return name;
		}

		public void AddShip(shipManager sm)
		{
			if (!ships.Contains(sm))
				ships.Add(sm);
			UpdatePower();
		}

		public void RemoveShip(shipManager sm)
		{
			if (ships.Remove(sm))
				UpdatePower();
		}

		void UpdatePower()
		{
			ships.RemoveAll(s => !s);
			teamPower = ships.Sum(s => s.GetTeamPower());
			GMDataScript.OnFactionAlliesUpdated?.Invoke();
		}

		public void AddBonusInfluence(int influence)
		{
			bonusInfluence += influence;
		}

		// Banked bonus influence is paid out once, with the next influence the faction gains.
		public int GetBonusInfluence()
		{
			int b = bonusInfluence;
			bonusInfluence = 0;
			return b;
		}

		// Each facility the faction holds adds to the influence it gains.
		public int ModifyInfluence(int influence)
		{
			return influence + influence * factoriesControlled * facilityInfluencePercent / 100;
		}

		public void AddDamageDealt(int damage, ClanData target)
		{
			damageDealt.TryGetValue(target, out int dealt);
			damageDealt[target] = dealt + damage;
		}

		public int GetClanTeam()
		{
			foreach (GameTeamData td in GMDataScript.teamData)
			{
				if (td.clanData == this && td.playersOnTeam > 0)
					return td.teamNumber;
			}
			return -1;
		}

		// Factions allied with this one: the factions of teams that this faction's teams are allied with.
		IEnumerable<ClanData> GetAllies()
		{
			GameTeamData[] teams = GMDataScript.teamData;
			return teams.Where(td => td.clanData == this)
				.SelectMany(td => td.GetAllies())
				.Where(t => t >= 0 && t < teams.Length && teams[t].clanData != null && teams[t].clanData != this)
				.Select(t => teams[t].clanData).Distinct();
		}

		// Adds the power of this faction's allies to its side of a fight, each faction counted once.
		public void SumPowers(HashSet<ClanData> sideA, ref int powerA, HashSet<ClanData> sideB, ref int powerB, bool onSideA)
		{
			HashSet<ClanData> side = onSideA ? sideA : sideB;
			HashSet<ClanData> other = onSideA ? sideB : sideA;
			int added = 0;
			foreach (ClanData ally in GetAllies())
			{
				if (!other.Contains(ally) && side.Add(ally))
					added += ally.teamPower;
			}
			if (onSideA)
				powerA += added;
			else
				powerB += added;
		}

		// A listening post gives the position of the nearest rival faction ship.
		public void HandleEnemyPositionRequest(commands requester)
		{
			if (listeningPostsControlled < 1)
			{
				requester.onlyThisUser.RpcSendChatMessage("Your faction controls no listening post.", null, -1);
				return;
			}
			shipManager rival = null;
			float best = float.MaxValue;
			foreach (ClanData clan in GMDataScript.clans.Values)
			{
				if (clan == this)
					continue;
				foreach (shipManager s in clan.ships)
				{
					float d = s ? (s.transform.position - requester.transform.position).sqrMagnitude : float.MaxValue;
					if (d < best && !s.sProps.destroyed)
					{
						best = d;
						rival = s;
					}
				}
			}
			if (rival)
				requester.onlyThisUser.RpcSendRivalLocationPing(rival.transform.position);
			else
				requester.onlyThisUser.RpcSendChatMessage("No rival faction ships were found.", null, -1);
		}

		public string GetFactionDossier()
		{
			StringBuilder sb = new StringBuilder("<b>" + name + "</b>");
			sb.Append("\nFleet power: " + teamPower + " (" + ships.Count + " ships)");
			sb.Append("\nFacilities: " + factoriesControlled + ", listening posts: " + listeningPostsControlled);
			sb.Append("\nActive attacks: " + activeAttacks);
			foreach (KeyValuePair<ClanData, int> d in damageDealt)
				sb.Append("\nDamage dealt to " + d.Key.name + ": " + d.Value);
			return sb.ToString();
		}
	}

	[Header("Match")]
	public GameModesData.GameModes GameMode;
	public MapData md;
	public bool pvp;
	public bool matchStarted;
	public float matchTime;
	public float matchTimeDelta;
	public float matchTimeElapsed;
	public float matchLength;
	public float resetMatchTimeAt = 1800f;
	public float lastContractAbandonTime;
	public bool allowAllies = true;
	public bool allowBounties = true;
	public bool allowExtraction = true;
	public bool allowPlayerForts = true;
	public bool spawnInstallations = true;
	public bool spawnCargoShips = true;
	public bool spawnEnemyAIOnIslands = true;
	public bool weaponsEmitShells = true;
	public bool spawnOnCamera;
	public bool orbitBuildingShips;
	public bool checkForDisabled;
	public bool acceptedWoodRefine;
	public bool acceptedAetheriumRefine;
	public bool acceptedNitraniteRefine;
	public int bonusActivity = -1;
	[SerializeField] int teamCount = 16;
	[SerializeField] FlagGenerator flagGenerator;

	[Header("Teams and things in the world")]
	public GameTeamData[] teamData;
	public List<shipManager> allAirships = new List<shipManager>();
	public List<playerHP> allPlayers = new List<playerHP>();
	public CargoParcel[] allParcels = new CargoParcel[4096];
	public shipManager pirateKing;
	public GameObject activeSiege;
	public CellData installationCell;
	public EscortTheArtifact escortArtifact;
	public CaptureSynthesizer activeSynthesizer;
	public RaceManager raceManager;
	public DeathmatchManager deathmatchManager;
	public spawnManager spm;
	public ExpeditionMapData.SpawnRegion[] regionalSpawnLocations = new ExpeditionMapData.SpawnRegion[0];
	public TextAsset[] aiShips = new TextAsset[0];
	public event System.Action<GameTeamData> LocalPlayerClanSet;
	public event System.Action OnFactionAlliesUpdated;

	[Header("Weather, sea and sky")]
	public int newWeather = -1;
	public bool skipNextWeatherChange;
	public bool interiorWeather;
	public List<MapData.Weather> extraWeatherEffects = new List<MapData.Weather>();
	public List<Microstorm.SubWeather> subWeathers = new List<Microstorm.SubWeather>();
	[SerializeField] Microstorm.SubWeather[] weathers = new Microstorm.SubWeather[0]; // the world's kinds of weather, by newWeather (-1: none)
	int weather = -1;
	float nextLightning;
	public float ceilingStart;
	public float playerHeight;
	public float waterTime;
	public Transform waterPlane;
	public UnityStandardAssets.Water.WaterBase waterBase;
	public Material waterMaterial;
	public Material CloudMaterial;
	public Shader airshipMaterial;
	[SerializeField] float seaLevel;
	[SerializeField] float waveStrength;
	[SerializeField] Vector3 wind;
	[SerializeField] GameObject underwaterEffects;
	[SerializeField] GameObject lightningStrikePrefab;
	MapData.LightingData interiorLighting;

	[Header("Prefabs and UI")]
	public GameObject parcelPrefab;
	public GameObject dashedMapLine;
	public GameObject enemyPositionMarker;
	public GameObject extractionBeaconPrefab;
	public Color blueTeamColor = Color.blue;
	[SerializeField] ScoreboardPlayer scoreboardPlayerPrefab;
	[SerializeField] Transform scoreboardContent;

	const int bonusActivities = 4; // 0 resource cache, 1 escort, 2 race, 3 synthesizer
	const float siegeCleanUpDelay = 10f;
	Dictionary<ulong, ClanData> clans = new Dictionary<ulong, ClanData>();
	List<ScoreboardPlayer> scoreboard = new List<ScoreboardPlayer>();
	List<Timer> timers = new List<Timer>();
	List<shipManager> installationShips = new List<shipManager>();
	bool installationSpawned;
	bool[] availableSpawnMask = new bool[0];
	int earlyEndWinner = -1;

	void Awake()
	{
		GMDataScript = this;
		if (teamData == null || teamData.Length == 0)
		{
			teamData = new GameTeamData[teamCount];
			for (int i = 0; i < teamCount; i++)
				teamData[i] = new GameTeamData(i, teamCount, pvp);
		}
	}

	void Start()
	{
		if (!spm)
		{
			GameObject s = GameObject.FindGameObjectWithTag("spawnMan");
			if (s)
				spm = s.GetComponent<spawnManager>();
		}
		if (NetworkServer.active && GameMode == GameModesData.GameModes.expedition)
			SetBonusActivity(Random.Range(0, bonusActivities));
		if (GameMode == GameModesData.GameModes.sand)
			StartCoroutine(StartSandbox());
	}

	// The single-player sandbox: the world hosts itself on its network manager, and the ship built in the hangar (its autosave)
	// spawns for the local player at the scene's spawn point; he is its captain on its team 0, at full hit points, as the world's launch
	// and respawn leave a player.
	IEnumerator StartSandbox()
	{
		if (!NetworkServer.active && NetworkManager.singleton)
			NetworkManager.singleton.StartHost();
		yield return new WaitUntil(() => playercontrol.localPC);
		matchStarted = true;
		SpawnLocalPlayerShip();
		playerHP hp = playercontrol.localPC.hpModule;
		hp.SetTeam(0, 0, true, false);
		teamData[0].AddPlayerToTeam(hp);
		hp.dead = false;
		hp.hp = hp.hpMax;
	}

	void Update()
	{
		matchTimeDelta = Time.deltaTime;
		matchTimeElapsed += matchTimeDelta;
		waterTime += Time.deltaTime;
		matchTime += matchTimeDelta;
		if (matchTime >= resetMatchTimeAt)
		{
			matchTime %= resetMatchTimeAt;
			NewDay();
		}
		foreach (Timer t in timers.ToArray())
			t.Update();
		timers.RemoveAll(t => t.IsComplete());
		UpdateWeather();
		UpdateLightning();
	}

	// A new day brings new weather, unless somebody just changed it.
	void NewDay()
	{
		if (skipNextWeatherChange)
			skipNextWeatherChange = false;
		else if (NetworkServer.active)
			ForceWeather(Random.Range(-1, 9));
	}

	#region Game mode rules
	// The per-player lobby mode (lobbyPlayerManager.GetGameMode()): 0 expedition, 1 battlefield/siege, 4 deathmatch, -1 siege over.
	static GameModesData.GameModes LobbyGameMode(int gm)
	{
		if (gm == 1)
			return GameModesData.GameModes.battlefield;
		return gm == 4 ? GameModesData.GameModes.Tournament : GameModesData.GameModes.expedition;
	}

	public static bool GameModeCanExtract(int gm) { return LobbyGameMode(gm) == GameModesData.GameModes.expedition; }
	public static bool GameModeCanRedeploy(int gm) { return LobbyGameMode(gm) == GameModesData.GameModes.expedition; }
	public static bool GameModeCanAbandonShip(int gm) { return LobbyGameMode(gm) == GameModesData.GameModes.expedition; }
	public static bool GameModeCanSetShares(int gm) { return LobbyGameMode(gm) == GameModesData.GameModes.expedition; }
	public static bool GameModeCanSetAllies(int gm) { return LobbyGameMode(gm) == GameModesData.GameModes.expedition; }
	public static bool GameModeCanUseFort(int gm) { return LobbyGameMode(gm) == GameModesData.GameModes.expedition; }
	public static bool GameModeShipsCostResources(int gm) { return LobbyGameMode(gm) == GameModesData.GameModes.expedition; }
	public static bool GameModeCanPrivateCrew(int gm) { return LobbyGameMode(gm) != GameModesData.GameModes.Tournament; }
	public static bool GameModeCanKickCrew(int gm) { return LobbyGameMode(gm) != GameModesData.GameModes.Tournament; }
	#endregion

	#region Teams, alliances and factions
	bool ValidTeam(int t)
	{
		return t > -1 && t < teamData.Length;
	}

	int LocalTeam()
	{
		if (playercontrol.localPC && playercontrol.localPC.hpModule)
			return playercontrol.localPC.hpModule.team;
		return lobbyPlayerManager.localLobbyPM ? lobbyPlayerManager.localLobbyPM.playerTeamNum : -1;
	}

	// a counts b as an ally (its auto turrets and AI gunners spare b).
	public bool IsTeamAlly(int a, int b)
	{
		return ValidTeam(a) && ValidTeam(b) && (a == b || teamData[a].HasAlly(b));
	}

	// Both teams count each other as allies.
	public bool AreTeamsAllied(int a, int b)
	{
		return IsTeamAlly(a, b) && IsTeamAlly(b, a);
	}

	// Player-vs-player needs both teams' pvp; the own team, no team and the AI team (the last) can always be fought.
	public bool AllowPvP(int a, int b)
	{
		if (a == b || !ValidTeam(a) || !ValidTeam(b) || a == teamData.Length - 1 || b == teamData.Length - 1)
			return true;
		return teamData[a].pvp && teamData[b].pvp;
	}

	// Clients see their own team as team 0: server team numbers are swapped with the local player's.
	public int AlterTeam(int t)
	{
		int original = GetOriginalTeam();
		if (NetworkServer.active || original < 1 || t < 0)
			return t;
		return t == original ? 0 : t == 0 ? original : t;
	}

	// The local player's team as the server numbers it.
	public int GetOriginalTeam()
	{
		return lobbyPlayerManager.localLobbyPM ? lobbyPlayerManager.localLobbyPM.playerTeamNum : LocalTeam();
	}

	public ClanData GetClanData(ulong id)
	{
		if (id == 0)
			return null;
		if (!clans.TryGetValue(id, out ClanData clan))
		{
			clan = new ClanData(id, ClanName(id), flagGenerator ? flagGenerator.GenerateFlag(id) : null);
			clans.Add(id, clan);
		}
		return clan;
	}

	static string ClanName(ulong id)
	{
		switch (id)
		{
			case 1: return "Azure Knights";
			case 2: return "Scarlet Company";
			case 3: return "Emerald Guild";
		}
		string clanName = SteamManager.Initialized ? SteamFriends.GetClanName((CSteamID)id) : string.Empty;
		return string.IsNullOrEmpty(clanName) ? "Faction " + id : clanName;
	}

	public void listAsDead(playerHP p)
	{
		if (p && ValidTeam(p.team))
			teamData[p.team].livingPlayers.Remove(p);
	}

	public void ChangeShipTeam(shipManager sm, int newTeam, int oldTeam)
	{
		if (ValidTeam(oldTeam))
		{
			teamData[oldTeam].shipManagers.Remove(sm);
			if (teamData[oldTeam].clanData != null)
				teamData[oldTeam].clanData.RemoveShip(sm);
		}
		if (ValidTeam(newTeam) && !teamData[newTeam].shipManagers.Contains(sm))
			teamData[newTeam].shipManagers.Add(sm);
		sm.team = newTeam;
	}

	public void RemoveShip(shipManager sm)
	{
		allAirships.Remove(sm);
		if (ValidTeam(sm.team))
			teamData[sm.team].shipManagers.Remove(sm);
		foreach (ClanData clan in clans.Values)
			clan.RemoveShip(sm);
		if (pirateKing == sm)
			ClearPirateKing();
	}

	public void TryCleaningUpAirships()
	{
		allAirships.RemoveAll(s => !s);
		foreach (GameTeamData td in teamData)
			td.shipManagers.RemoveAll(s => !s);
	}

	// Player ships without a pilot whose crew has left the match.
	public void CleanUpAbandonedAirships(playerHP leaving)
	{
		if (!NetworkServer.active)
			return;
		foreach (shipManager s in allAirships.ToArray())
		{
			if (!s || s.isAI || s.pilot || s.playerFortress || !ValidTeam(s.spawnedOnTeam))
				continue;
			if (!allPlayers.Any(p => p && p != leaving && p.team == s.spawnedOnTeam))
				damageManager.DestroyShip(s, true);
		}
	}

	public IEnumerator StartSiegeCleanUp(shipManager sm, SiegeStarter siege)
	{
		yield return new WaitForSeconds(siegeCleanUpDelay);
		if (sm && siege && ValidTeam(sm.spawnedOnTeam))
			siege.CleanUpSiege(teamData[sm.spawnedOnTeam]);
	}

	// The skull-bounty ship with the highest bounty is the pirate king.
	public void CheckPirateKingStatus()
	{
		if (!NetworkServer.active)
			return;
		shipManager king = null;
		foreach (shipManager s in allAirships)
		{
			if (s && s.skullBounty && !s.sProps.destroyed && (!king || s.bounty > king.bounty))
				king = s;
		}
		if (king == pirateKing)
			return;
		SyncPirateKing(king ? king.gameObject : null);
		if (commands.cmds)
			commands.cmds.RpcSyncPirateKing(king ? king.gameObject : null);
	}

	public void ClearPirateKing()
	{
		if (pirateKing)
			pirateKing.pirateKing = false;
		pirateKing = null;
	}

	public void SyncPirateKing(GameObject ship)
	{
		ClearPirateKing();
		pirateKing = ship ? ship.GetComponent<shipManager>() : null;
		if (pirateKing)
			pirateKing.pirateKing = true;
	}

	// Shared out by the team's captain and crew shares.
	public void GiveResourceRewardToTeam(int team, int[] reward, int reason)
	{
		if (!ValidTeam(team))
			return;
		GameTeamData td = teamData[team];
		List<playerHP> players = td.livingPlayers.Where(p => p).ToList();
		int totalShares = players.Sum(p => p.isCaptain ? td.captainShares : td.crewShares);
		foreach (playerHP p in players)
		{
			float share = totalShares > 0 ? (p.isCaptain ? td.captainShares : td.crewShares) / (float)totalShares : 1f / players.Count;
			int[] haul = reward.Select(r => Mathf.CeilToInt(r * share)).ToArray();
			p.pc.cmds.onlyThisUser.RpcSendCargoHaul(haul, reason, 0, 0);
		}
	}

	// A claimed cache is shared with the claimer's allied crews.
	public void GiveResourceRewardToTeam(playerHP claimer, cubeProps.PartCost cost, int reason)
	{
		int[] reward = new int[CargoParcel.allCargoDatas.acquireableCargoCount];
		cost.AddToTotal(reward);
		List<int> teams = Enumerable.Range(0, teamData.Length).Where(t => teamData[t].playersOnTeam > 0 && AreTeamsAllied(claimer.team, t)).ToList();
		if (!teams.Contains(claimer.team))
			teams.Add(claimer.team);
		int[] part = reward.Select(r => Mathf.CeilToInt(r / (float)teams.Count)).ToArray();
		foreach (int t in teams)
			GiveResourceRewardToTeam(t, part, reason);
	}
	#endregion

	#region Scoreboard
	public ScoreboardPlayer AddPlayerToScoreboard(playerHP p)
	{
		ScoreboardPlayer scp = Instantiate(scoreboardPlayerPrefab, scoreboardContent);
		scoreboard.Add(scp);
		UpdatePlayerScoreboardData(p, scp);
		return scp;
	}

	public ScoreboardPlayer AddLobbyPlayerToScoreboard(lobbyPlayerManager lpm)
	{
		ScoreboardPlayer scp = Instantiate(scoreboardPlayerPrefab, scoreboardContent);
		scoreboard.Add(scp);
		scp.lpm = lpm;
		scp.playerName.text = lpm.alias;
		ResortScoreboard();
		return scp;
	}

	public void UpdatePlayerScoreboardData(playerHP p, ScoreboardPlayer scp)
	{
		if (!scp)
			return;
		scp.player = p;
		scp.playerName.text = p.alias;
		if (scp.clanBadge)
		{
			ClanData clan = GetClanData(p.clanId);
			scp.clanBadge.gameObject.SetActive(clan != null);
			if (clan != null && clan.flag != null)
				scp.clanBadge.material = clan.flag.bannerMaterial;
		}
		ResortScoreboard();
	}

	// Records what a player did to a target and updates that player's damage, repair and kill columns.
	public void AddScoreboardEntry(GameObject player, ScoreboardPlayer scp, GameObject target, int type, float amount)
	{
		if (!scp)
			return;
		ScoreboardEntry entry = scp.entries.Find(e => e.type == type && e.target == target);
		if (entry == null)
		{
			entry = new ScoreboardEntry { target = target, type = type };
			scp.entries.Add(entry);
		}
		entry.amount += amount;
		entry.count++;
		float damage = scp.entries.Sum(e => e.type == 0 ? e.amount : e.type == 3 ? -e.amount : 0f);
		float repair = -scp.entries.Where(e => e.type == 1).Sum(e => e.amount);
		scp.shipDamage.text = Mathf.RoundToInt(damage).ToString();
		scp.shipRepair.text = Mathf.RoundToInt(repair).ToString();
		scp.kills.text = scp.entries.Where(e => e.type == 2).Sum(e => e.count).ToString();
	}

	// Own team first, then by team, captains before their crews; ally marks as seen by the local team.
	public void ResortScoreboard()
	{
		scoreboard.RemoveAll(s => !s);
		int local = LocalTeam();
		List<ScoreboardPlayer> rows = scoreboard.OrderBy(s => RowTeam(s) == local ? -1 : RowTeam(s) < 0 ? int.MaxValue : RowTeam(s)).ThenBy(s => RowCaptain(s) ? 0 : 1).ToList();
		for (int i = 0; i < rows.Count; i++)
		{
			int t = RowTeam(rows[i]);
			bool other = t != local && ValidTeam(t);
			rows[i].Configure(RowCaptain(rows[i]), other && IsTeamAlly(local, t), other && IsTeamAlly(t, local));
			rows[i].transform.SetSiblingIndex(i);
		}
	}

	static int RowTeam(ScoreboardPlayer s)
	{
		return s.player ? s.player.team : s.lpm ? s.lpm.playerTeamNum : -1;
	}

	static bool RowCaptain(ScoreboardPlayer s)
	{
		return s.player ? s.player.isCaptain : s.lpm && s.lpm.IsCaptain();
	}
	#endregion

	#region Time, weather and sea
	public void UpdateMatchTime(float t)
	{
		matchTime = t;
	}

	public float GetTimeOfDay()
	{
		return matchTime / resetMatchTimeAt;
	}

	public void SetTimeOfDay(float tod)
	{
		matchTime = Mathf.Repeat(tod, 1f) * resetMatchTimeAt;
	}

	public Timer AddTimer(int seconds)
	{
		Timer t = new Timer(matchTime, seconds);
		timers.Add(t);
		return t;
	}

	public void ToggleEarlyEndTimer(bool on, int winner)
	{
		if (on == (earlyEndWinner > -1))
			return;
		earlyEndWinner = on ? winner : -1;
		if (ChatManager.chatManager)
			ChatManager.chatManager.AddMessage(on ? "Team " + (winner + 1) + " is about to win. The match ends early." : "The early end was called off.", null, Color.yellow);
	}

	public void ForceWeather(int w)
	{
		newWeather = w;
		if (NetworkServer.active && commands.cmds)
			commands.cmds.RpcSyncWeather(w);
	}

	// The weather newWeather selects is the world's, at full strength, and the local player sees its effect.
	void UpdateWeather()
	{
		if (newWeather != weather)
		{
			SetWeather(weather, false);
			weather = newWeather;
			SetWeather(weather, true);
		}
		if (playercontrol.localPC)
		{
			GameObject[] effects = playercontrol.localPC.weatherEffects;
			for (int i = 0; i < effects.Length; i++)
			{
				if (effects[i].activeSelf != (i == weather))
					effects[i].SetActive(i == weather);
			}
		}
	}

	// A storm (a sub-weather of type 1, as a microstorm's) strikes lightning near a player every few seconds, the more often the stronger it is.
	void UpdateLightning()
	{
		float storm = subWeathers.Where(sw => sw.weatherType == 1).Select(sw => sw.strength).DefaultIfEmpty().Max();
		if (!NetworkServer.active || !commands.cmds || storm <= 0f)
			return;
		nextLightning -= Time.deltaTime * storm;
		if (nextLightning > 0f)
			return;
		nextLightning = Random.Range(2f, 8f);
		playerHP target = allPlayers.Where(pl => pl && !pl.dead).OrderBy(pl => Random.value).FirstOrDefault();
		if (!target)
			return;
		Vector3 p = target.transform.position + new Vector3(Random.Range(-300f, 300f), 0f, Random.Range(-300f, 300f));
		p.y = GetSeaLevel(p);
		LightningStrike(p);
		commands.cmds.RpcCallLightning(p);
	}

	void SetWeather(int w, bool on)
	{
		if (w < 0 || w >= weathers.Length)
			return;
		Microstorm.SubWeather sw = weathers[w];
		sw.strength = on ? 1f : 0f;
		if (on)
			subWeathers.Add(sw);
		else
			subWeathers.Remove(sw);
		if (sw.weatherEffect == MapData.Weather.None)
			return;
		if (on)
			extraWeatherEffects.Add(sw.weatherEffect);
		else
			extraWeatherEffects.Remove(sw.weatherEffect);
	}

	public bool IsWeatherActive(MapData.Weather w)
	{
		return (md && md.weather == w) || extraWeatherEffects.Contains(w);
	}

	public bool IsSnowing()
	{
		return IsWeatherActive(MapData.Weather.snowy);
	}

	public void SetInteriorLighting(MapData.LightingData lighting)
	{
		interiorLighting = lighting;
	}

	public void LightningStrike(Vector3 p)
	{
		if (lightningStrikePrefab)
			Instantiate(lightningStrikePrefab, p, Quaternion.identity).GetComponent<global::LightningStrike>().ForceStrike();
	}

	public Vector3 GetWind()
	{
		return wind;
	}

	public float GetBaseSeaLevel()
	{
		return seaLevel;
	}

	public float GetMaxWaveStrength(Vector3 p)
	{
		return waveStrength;
	}

	public float GetSeaLevel(Vector3 p)
	{
		return seaLevel + waveStrength * Mathf.Sin(waterTime + (p.x + p.z) * 0.05f);
	}

	public bool GetAboveSeaLevel(Vector3 p)
	{
		return p.y > GetSeaLevel(p);
	}

	// Positive below the sea surface.
	public float GetDepthBelowSeaLevel(Vector3 p)
	{
		return GetSeaLevel(p) - p.y;
	}

	public void SetUnderwaterMode(bool underwater)
	{
		if (underwaterEffects)
			underwaterEffects.SetActive(underwater);
	}
	#endregion

	#region Expedition: installation, escort, race, synthesizer, bonus activity
	public void SetInstallationLocation(int x, int y)
	{
		installationCell = CellManager.cellManager.GetCellData(x, y);
		installationShips.Clear();
		installationSpawned = false;
	}

	public void AddInstallationShip(shipManager sm)
	{
		installationSpawned = true;
		installationShips.Add(sm);
	}

	public bool CanSpawnInstallation()
	{
		return installationCell && !installationSpawned;
	}

	// No installation placed, or all of its ships are down.
	public bool NoActiveInstallation()
	{
		return !installationCell || (installationSpawned && !installationShips.Any(s => s && !s.sProps.destroyed));
	}

	public bool CanSpawnEscortArtifact()
	{
		return escortArtifact && !escortArtifact.gameObject.activeSelf;
	}

	public void SetEscortArtifactPosition(Vector3 p)
	{
		escortArtifact.SnapToPosition(p);
	}

	public void SetEscortArtifactTargetPosition(Vector3 p)
	{
		escortArtifact.ReceiveTargetPosition(p);
	}

	public bool CanSpawnRace()
	{
		return raceManager && !raceManager.IsRaceActive() && !raceManager.raceAnnounced;
	}

	public bool CanSpawnSynthesizer()
	{
		return !activeSynthesizer;
	}

	public void SetBonusActivity(int a)
	{
		bonusActivity = a;
	}

	// True when the activity was the bonus one; the server then picks the next bonus activity.
	public bool CompletePotentialBonusActivity(int a)
	{
		if (bonusActivity != a)
			return false;
		int next = Random.Range(0, bonusActivities);
		SetBonusActivity(next);
		if (NetworkServer.active && commands.cmds)
			commands.cmds.RpcSyncBonusInfluenceActivity(next);
		return true;
	}
	#endregion

	#region Spawning
	public void RegisterRegionalSpawn(string region, ExpeditionMapData.ShipSpawnLocation location)
	{
		ExpeditionMapData.SpawnRegion r = regionalSpawnLocations.FirstOrDefault(s => s.regionName == region);
		if (r == null)
		{
			r = new ExpeditionMapData.SpawnRegion { regionName = region };
			regionalSpawnLocations = regionalSpawnLocations.Append(r).ToArray();
		}
		if (r.redployLocations == null)
			r.redployLocations = new List<ExpeditionMapData.ShipSpawnLocation>();
		r.redployLocations.Add(location);
	}

	public bool[] GetAvailableSpawnMask()
	{
		int known = availableSpawnMask.Length;
		System.Array.Resize(ref availableSpawnMask, regionalSpawnLocations.Length);
		for (int i = known; i < availableSpawnMask.Length; i++)
			availableSpawnMask[i] = true;
		return availableSpawnMask;
	}

	public void SetAvailableSpawnMask(bool[] mask)
	{
		availableSpawnMask = mask ?? new bool[0];
	}

	// A free spawn spot for the ship's kind: in the requested region if any, else in an available, safe region. Its position
	// is the world's (from cell 0,0): commands.SpawnCaptainsShip moves it into the current cell's frame itself.
	public Vector3 GetSafeSpawnCell(commands user, out ExpeditionMapData.ShipSpawnLocation ssl, int team, out Vector2Int cell, bool airship, bool watercraft, bool landship)
	{
		List<ExpeditionMapData.ShipSpawnLocation> free = new List<ExpeditionMapData.ShipSpawnLocation>();
		List<ExpeditionMapData.ShipSpawnLocation> fitting = new List<ExpeditionMapData.ShipSpawnLocation>();
		bool[] mask = GetAvailableSpawnMask();
		int requested = user.requestedRedeployRegion;
		for (int r = 0; r < regionalSpawnLocations.Length; r++)
		{
			ExpeditionMapData.SpawnRegion region = regionalSpawnLocations[r];
			bool wanted = requested > -1 && requested < regionalSpawnLocations.Length ? r == requested : mask[r] && region.SafeToSpawn(airship, landship, watercraft, team);
			if (!wanted || region.redployLocations == null)
				continue;
			foreach (ExpeditionMapData.ShipSpawnLocation l in region.redployLocations)
			{
				if (!((airship && (l.safeForAir || l.safeForBoats || l.safeForLand)) || (watercraft && l.safeForBoats) || (landship && l.safeForLand)))
					continue;
				fitting.Add(l);
				if (FreeSpawnLocation(l))
					free.Add(l);
			}
		}
		List<ExpeditionMapData.ShipSpawnLocation> pick = free.Count > 0 ? free : fitting;
		if (pick.Count > 0)
			ssl = pick[Random.Range(0, pick.Count)];
		else
			ssl = new ExpeditionMapData.ShipSpawnLocation { cell = Vector2Int.zero, subLocation = new Vector3(0f, ceilingStart, 0f) };
		ssl.user = user;
		cell = ssl.cell;
		return new Vector3(ssl.cell.x * 1024f, 0f, ssl.cell.y * 1024f) + ssl.subLocation;
	}

	bool FreeSpawnLocation(ExpeditionMapData.ShipSpawnLocation l)
	{
		if (l.user || (installationCell && installationCell.location == l.cell))
			return false;
		CellData cd = CellManager.cellManager.GetCellData(l.cell);
		return !cd || (cd.GetNearbyAirships() == 0 && cd.nearbyPlayers.Count == 0);
	}

	public void SetPlayerOriginalSpawnPoint(int x, int y, int id)
	{
		int t = LocalTeam();
		if (!ValidTeam(t))
			return;
		teamData[t].originalSpawnX = x;
		teamData[t].originalSpawnY = y;
		teamData[t].originalSpawnID = id;
	}

	// Extraction lies across the map from where the team spawned.
	public Vector2Int GetExtractionPoint(Vector2Int spawnCell)
	{
		if (!md)
			return spawnCell;
		int cells = Mathf.Max(1, Mathf.RoundToInt(md.metersAcross / 1024f));
		return new Vector2Int(cells - 1 - spawnCell.x, cells - 1 - spawnCell.y);
	}

	public void SpawnLocalPlayerShip()
	{
		SaveDataWrapper save = AirshipGenerator.GetSaveFromFile("autosave");
		if (save == null || !spm || spm.spawnPoints.Length == 0)
			return;
		Transform at = spm.spawnPoints[0].transform;
		GameObject ship = AirshipGenerator.AsyncFileToShip(save, at.position, at.rotation, commands.cmds, 5, 0, false);
		playercontrol.localPC.homeShip = playercontrol.localPC.originalHomeShip = ship.GetComponent<shipManager>();
	}

	public void SpawnLocalShipByName(string shipName)
	{
		SaveDataWrapper save = AirshipGenerator.GetSaveFromFile(shipName);
		if (save == null)
		{
			ChatManager.chatManager.AddMessage("No ship named " + shipName + ".", null, Color.red);
			return;
		}
		SpawnAIShip(save);
	}

	void SpawnAIShip(SaveData3 save)
	{
		Vector3 pos;
		Quaternion rot;
		if ((spawnOnCamera || !spm || spm.spawnPoints.Length == 0) && Camera.main)
		{
			pos = Camera.main.transform.position + Camera.main.transform.forward * 60f;
			rot = Quaternion.LookRotation(Vector3.ProjectOnPlane(Camera.main.transform.forward, Vector3.up));
		}
		else
		{
			Transform at = spm ? spm.spawnPoints[Random.Range(0, spm.spawnPoints.Length)].transform : transform;
			pos = at.position;
			rot = at.rotation;
		}
		AirshipGenerator.AsyncFileToShip(save, pos, rot, commands.cmds, 7, teamData.Length - 1, true);
	}

	public void SaveMapStatus()
	{
		StringBuilder sb = new StringBuilder();
		foreach (CellData cd in FindObjectsOfType<CellData>())
		{
			foreach (CellData.ClanInfluence ci in cd.GetInfluences())
			{
				if (ci != null && ci.influence != 0)
					sb.AppendLine(cd.location.x + "," + cd.location.y + "," + ci.factionID + "," + ci.influence);
			}
		}
		File.WriteAllText(Path.Combine(Application.persistentDataPath, "MapStatus.txt"), sb.ToString());
	}
	#endregion

	#region Debug commands (ChatManager)
	IEnumerable<shipPart> AllParts()
	{
		return allAirships.Where(s => s && s.sProps.parts != null).SelectMany(s => s.sProps.parts).Where(p => p).ToArray();
	}

	public void DamageAll()
	{
		foreach (shipPart p in AllParts().Where(p => p.alive))
			damageManager.DamagePart(p, p.hp / 2);
	}

	public void WeakenAll()
	{
		foreach (shipPart p in AllParts().Where(p => p.alive && p.hp > 1))
			damageManager.DamagePart(p, p.hp - 1);
	}

	public void DestroySome()
	{
		foreach (shipPart p in AllParts().Where(p => p.alive && Random.value < 0.5f))
			damageManager.instantKillPart(p);
	}

	public void Rebuild()
	{
		foreach (shipPart p in AllParts().Where(p => !p.alive))
			p.Rebuild();
	}

	public void DestroyAll()
	{
		foreach (shipManager s in allAirships.ToArray())
		{
			if (s)
				damageManager.DestroyShip(s, true);
		}
	}

	public void DisableCollisions()
	{
		foreach (shipManager s in allAirships)
		{
			if (s && s.rb)
				s.rb.detectCollisions = false;
		}
	}

	public void EndlessSpawn()
	{
		StartCoroutine(SpawnEndlessly());
	}

	IEnumerator SpawnEndlessly()
	{
		for (int i = 0; aiShips.Length > 0; i++)
		{
			SpawnAIShip(AirshipGenerator.TextToSave(aiShips[i % aiShips.Length].bytes));
			yield return new WaitForSeconds(10f);
		}
	}

	public void Benchmark()
	{
		StartCoroutine(RunBenchmark());
	}

	// Spawns every AI ship, lets them settle, then reports the frame rate.
	IEnumerator RunBenchmark()
	{
		foreach (TextAsset ship in aiShips)
			SpawnAIShip(AirshipGenerator.TextToSave(ship.bytes));
		yield return new WaitForSeconds(10f);
		float start = Time.unscaledTime;
		int frames = 0;
		while (Time.unscaledTime - start < 10f)
		{
			frames++;
			yield return null;
		}
		ChatManager.chatManager.AddMessage("Benchmark: " + (frames / (Time.unscaledTime - start)).ToString("0.0") + " fps with " + allAirships.Count + " airships.");
	}
	#endregion
}
