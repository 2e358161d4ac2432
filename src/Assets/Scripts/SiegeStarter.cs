/*
 * Runs a multi-wave siege around a fortress ship part. The server picks a siege layout from the
 * cell's data, spawns each wave's enemy ships, counts their defeats, pays rewards, and ends the
 * siege as complete or failed. Clients mirror that wave state through RPC callbacks and sync
 * entries, which drive the marker text and popups. Once the ship finalizes on the server, the
 * storm starts and the first wave is scheduled 30 seconds later; each completed wave schedules the
 * next after 40 seconds until the layout's wave count is reached. Success and failure both go
 * through guarded methods that clear the active siege, reset each team player's game mode and hand
 * cleanup to GMData.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using static UnityEngine.UI.GridLayoutGroup;
using static GMData;
using static UnityEngine.GraphicsBuffer;
using UnityEngine.SocialPlatforms;

public class SiegeStarter : Activatable
{
    /// <summary>
    /// Zero-based index of the current wave; -1 means no wave has started yet, which the marker
    /// shows as "Start Siege".
    /// </summary>
    private int _siegeWave = -1; 
    /// <summary>
    /// True from the moment a wave is launched until all of its ships are defeated; AdvanceSiege
    /// refuses to start another wave while it is set, and ForceActivate lets new teams join only
    /// while it is set.
    /// </summary>
    private bool betweenWaves;   
    /// <summary>
    /// Defeat counter for the current wave: when shipsInWaveDefeated reaches shipsInWave the wave
    /// completes, so both are reset each time a wave starts.
    /// </summary>
    private int shipsInWave = 0;   
    private int shipsInWaveDefeated = 0;
    /// <summary>
    /// Siege layout chosen once on the server from the cell's list; it stays null on clients.
    /// </summary>
    CellData.ExpeditionSiege playingSiege = null;
    public int activatedByTeam;

    /// <summary>
    /// Defaults to 3 until it is replaced by the chosen layout's wave count on the server, or by
    /// StartWaveClient on clients.
    /// </summary>
    int maxWaves = 3;
    /// <summary>
    /// The setter refreshes the marker text, so every wave change on server or client updates the
    /// label.
    /// </summary>
    private int siegeWave
    {
        get
        {
            return _siegeWave;
        }
        set
        {
            _siegeWave = value;
            UpdateMarker();
        }
    }
    bool siegeFailed;
    [System.NonSerialized]
    public Vector2Int siegeCell = Vector2Int.zero;

    /// <summary>
    /// Stays -1 until the client registers a compass marker in Start; it is passed to RemoveMarker
    /// on destroy.
    /// </summary>
    private int mapMarkerIndex = -1;

    [SerializeField]
    Microstorm storm;

    /// <summary>
    /// Accumulates frame time on the server so the range and position checks run about every 2
    /// seconds rather than every frame.
    /// </summary>
    float cleanUpTimer = 0;

    /// <summary>
    /// Set when the starter part itself is disabled; SiegeFailed reads it when deciding whether to
    /// award clan influence.
    /// </summary>
    bool starterDestroyed;

    [SerializeField]
    TextMeshPro tMesh;
    /// <summary>
    /// Players who have joined the siege. Being a set, re-adding the same player on each wave start
    /// or join keeps one entry. Rewards and ship alerts go to every living player of each team
    /// represented here.
    /// </summary>
    HashSet<playerHP> playersInSiege = new HashSet<playerHP>();
    /// <summary>
    /// Records whether the local player was inside the warning radius at the previous check, so the
    /// return warning pops only when they cross outward.
    /// </summary>
    bool withinRange = true;
    /// <summary>
    /// Stored squared so they compare directly with sqrMagnitude: 900 units kicks (810000) and 700
    /// units warns (490000). A player 800 units away gets the warning but is not kicked.
    /// </summary>
    float maxPlayerRange = Mathf.Pow(900.0f, 2.0f);
    float maxPlayerRangeWarning = Mathf.Pow(700f, 2.0f);
    /// <summary>
    /// Sum of the bounties of the ships spawned this wave; it sets the size of the wave payout.
    /// </summary>
    int waveReward = 0;


    public override void Awake()
    {
        base.Awake();
        sp.SubscribeDisable(PartDestroyed);
        sp.syncState += SyncState;
        sm.siegeFort = true;
    }

    public void Start()
    {
        sp.sm.sProps.fortress = true;
        // Only the server drives the siege, and it starts only once the ship finalizes.
        if(sp.sm.isServer)
        {
            sm.SubscribeFinalize(BeginSiegeServer);
        }
        if(sm.isClient)
        {
            mapMarkerIndex = UI_HUDManager.HUDCanvas.AddCompassMarker(13, new UI_HUDManager.CompassMarker(transform, 800f, false), "", true, true, true);
        }
    }

    void BeginSiegeServer()
    {
        // The cell under the fort is fixed here and sent to clients; every later storm placement,
        // ship target and sync entry uses it.
        siegeCell = CellManager.cellManager.GetCellOfPosition(transform.position);
        commands.cmds.RpcStartStorm(sm.gameObject, sp.partNum, siegeCell.x, siegeCell.y);
        // A reset of the fort's team pays out and clears the siege through CleanUpSiege; OnDestroy
        // removes this handler.
        GMDataScript.teamData[sm.spawnedOnTeam].OnTeamReset += CleanUpSiege;
        StartCoroutine(DelayStartNextWave(30f));
        ReleaseStorm();
    }

    public void BeginSiegeClient(int x, int y)
    {
        siegeCell = new Vector2Int(x, y);
        ReleaseStorm();
    }

    private void Update()
    {
        if(sm.isServer)
        {
            cleanUpTimer += Time.deltaTime;
            if(cleanUpTimer > 2f)
            {
                cleanUpTimer = 0;
                // Kicks loaded-in players on the fort's team who stray past 900 units; players
                // still loading are skipped.
                foreach(playerHP hp in GMDataScript.teamData[sm.spawnedOnTeam].livingPlayers)
                {
                    if(hp.pc.cmds.completelyLoadedIn)
                    {
                        if((transform.position - hp.transform.position).sqrMagnitude > maxPlayerRange)
                        {
                            hp.pc.cmds.onlyThisUser.KickFromServer();
                        }
                    }
                }

                // A finalized fort that has left the siege cell is destroyed.
                if (sm.IsDone() && sm.currentCell != siegeCell)
                {
                    damageManager.DestroyShip(sm, true);
                }

                // Removes at most one far-off finalized ship of the fort's team per check, so
                // several stray ships are cleared over successive checks.
                foreach (shipManager airship in GMData.GMDataScript.allAirships)
                {
                    if (airship.spawnedOnTeam == sm.spawnedOnTeam && airship.IsDone() && (transform.position - airship.transform.position).sqrMagnitude > maxPlayerRange)
                    {
                        damageManager.DestroyShip(airship, true);
                        break;
                    }
                }
            }
        }
        if(sm.isClient)
        {
            // Only the local player on the fort's team, once loaded, gets the range warning.
            if(playercontrol.localPC.hpModule.team == sm.spawnedOnTeam && playercontrol.localPC.cmds.completelyLoadedIn)
            {
                bool temp = (transform.position - playercontrol.localPC.transform.position).sqrMagnitude < maxPlayerRangeWarning;
                if (withinRange && !temp)
                {
                    QuestManager.qm.ChallengePopup("Return to the fort immediately or the siege will end");
                }
                withinRange = temp;
            }
        }
    }

    public void ReleaseStorm()
    {
        // Detaches the storm from the ship so it stays centred on the siege cell instead of
        // following the fort, then fades it in over 10.
        storm.transform.parent = null;
        storm.transform.position = CellManager.cellManager.WorldPositionOfCell(siegeCell);
        storm.StartFadeIn(10);
    }

    void PartDestroyed()
    {
        starterDestroyed = true;
        // Losing the starter part fails the siege; the storm reference is cleared after fading so
        // OnDestroy does not fade it again.
        SiegeFailed();
        if(storm)
        {
            storm.StartFadeOut(10);
            storm = null;
        }
    }


    public void CleanUpSiege(GMData.GameTeamData td)
    {
        if (!sm)
        {
            return;
        }
        // Sums the bounty collected by all of the team's airships and splits it evenly with
        // integer division across the team's player count, clamped to at least 1. Ships holding
        // 300, 200 and 100 with 4 players give 150 each, and a count of 0 divides by 1.
        int collectedBounty = 0;
        int[] upgradesEarned = new int[0];
        // Snapshot of allAirships taken once, so both loops go over the same set of ships.
        List<shipManager> airs = new List<shipManager>(GMData.GMDataScript.allAirships);
        foreach (shipManager airship in airs)
        {
            if (airship.spawnedOnTeam == sm.spawnedOnTeam)
            {
                collectedBounty += airship.collectedBounty;
            }
        }

        int livingPlayers = GMData.GMDataScript.teamData[sm.spawnedOnTeam].playersOnTeam;
        livingPlayers = Mathf.Max(1, livingPlayers);
        collectedBounty /= livingPlayers;

        // Each living player gets the split bounty and an empty upgrade list before the team's
        // ships are destroyed.
        foreach (playerHP hp in GMData.GMDataScript.teamData[sm.spawnedOnTeam].livingPlayers)
        {
            hp.pc.cmds.onlyThisUser.RpcSendCargoHaul(upgradesEarned, 1, collectedBounty, 0);
            hp.pc.cmds.onlyThisUser.RpcPostGameStats(0, null, 0);
        }


        foreach (shipManager airship in airs)
        {
            if (airship.spawnedOnTeam == sm.spawnedOnTeam)
            {
                damageManager.DestroyShip(airship, true);
            }
        }
    }

    bool finishedSiege = false;

    public override bool Activate(playercontrol activator)
    {
        // Clients only forward the activation; the server acts on it in ForceActivate.
        activator.cmds.CmdActivate(sp.sm.gameObject, sp.partNum);
        return true;
    }


    public override void ForceActivate(commands activator)
    {
        if(sm.isServer)
        {
            // A true result means this activation launched a new wave; otherwise a team may still
            // join a wave already under way, but only once.
            if (AdvanceSiege(activator.pc.hpModule.team))
            {
                // If Start wave
                AddPlayersOnTeamToSiege(activator.pc.hpModule.team, true);
            }
            else
            {
                // If joining wave
                if (betweenWaves)
                {
                    int team = activator.pc.hpModule.team;
                    if(!IsTeamPlayingSiege(team))
                    {
                        AddPlayersOnTeamToSiege(team, true);
                    }
                    
                } 
            }
        }
    }

    bool IsTeamPlayingSiege(int t)
    {
        // Destroyed player entries are skipped; a single live member of team t counts the whole
        // team as joined.
        foreach (playerHP hp in playersInSiege)
        {
            if(hp && hp.team == t)
            {
                return true;
            }
        }
        return false;
    }

    void AddPlayersOnTeamToSiege(int t, bool notify)
    {
        // Adds every living player of team t. notify is false when the fort's own team is re-added
        // after a wave completes, so no join message is sent then.
        foreach (playerHP hp in GMData.GMDataScript.teamData[t].livingPlayers)
        {
            playersInSiege.Add(hp);
            if (notify)
            {
                hp.pc.cmds.onlyThisUser.RpcJoinSiegeWaveSuccess();
            }
        }
    }

    void SyncState(shipPart.BuildableSyncMessage syncMessage)
    {
        // Entries 22 and 23 carry the siege cell only while the siege is running. Entry 24 then
        // reports the outcome, 0 for complete and 1 for failed, matching what ApplySync reads
        // back.
        if (!finishedSiege && !siegeFailed)
        {
            syncMessage.AddEntry(sp.partNum, 22, (uint)siegeCell.x);
            syncMessage.AddEntry(sp.partNum, 23, (uint)siegeCell.y);
        }

        if (finishedSiege)
        {
            syncMessage.AddEntry(sp.partNum, 24, 0);
        }
        else if (siegeFailed)
        {
            syncMessage.AddEntry(sp.partNum, 24, 1);
        }
    }

    public void ApplySync(int i)
    {
        if(i == 1)
        {
            siegeFailed = true;
            UpdateMarker();
        }
        else if(i ==0)
        {
            finishedSiege = true;
            UpdateMarker();
        }
    }




    bool AdvanceSiege(int t)
    {
        // Requires no wave in progress, a wave left to play and no final outcome. With siegeWave
        // at -1 and maxWaves 3, the check passes for wave 0; after wave 2, 2 + 1 < 3 fails and no
        // further wave starts.
        if (!betweenWaves && siegeWave + 1 < maxWaves && !siegeFailed && !finishedSiege)
        {
            // The first successful call picks a layout at random from the cell's sieges; the
            // integer Random.Range excludes its upper bound. It returns false without starting if
            // the cell has no data or no sieges.
            if (playingSiege == null)
            {
                CellData cd = CellManager.cellManager.GetCellData(siegeCell);
                if(!cd)
                {
                    return false;
                }
                if(cd.expeditionSieges.Length < 1)
                {
                    return false;
                }
                playingSiege = cd.expeditionSieges[Random.Range(0, cd.expeditionSieges.Length)];
                // The fort's own defeat fails the siege through SiegeFortDestroyed.
                sm.sProps.shipDefeatedEvent += SiegeFortDestroyed;
                maxWaves = playingSiege.waveSpawns.Length;
            }

            // The wave index advances before the RPC, so clients receive the new zero-based wave
            // together with the layout's wave count.
            siegeWave++;
            activatedByTeam = t;
            commands.cmds.RpcStartSiege(siegeCell.x, siegeCell.y,activatedByTeam, siegeWave, maxWaves, sp.sm.gameObject, sp.partNum);
            betweenWaves = true;
            shipsInWaveDefeated = 0;
            waveReward = 0;
            // Expected defeats equal the wave's ship count, set before the coroutine spawns the
            // ships one by one.
            shipsInWave = playingSiege.waveSpawns[siegeWave].shipSpawns.Length;
            StartCoroutine(SpawnWaveShips(playingSiege));
            return true;
        }
        return false;
    }

    void UpdateMarker()
    {
        // The marker text is client-only, and the outcome flags take priority over the wave
        // number.
        if(!sm.isClient)
        {
            return;
        }
        if(finishedSiege)
        {
            tMesh.SetText("Siege Complete");
            return;
        }
        else if(siegeFailed)
        {
            tMesh.SetText("Siege Failed");
            return;
        }
        // Wave labels are written for indices 0 to 2; a negative index shows the start prompt and
        // any higher index shows completion.
        switch(siegeWave)
        {
            case 0:
                tMesh.SetText("Siege Wave (1/3)");
                break;
            case 1:
                tMesh.SetText("Siege Wave (2/3)");
                break;
            case 2:
                tMesh.SetText("Siege Wave (3/3)");
                break;
            default:
                if(siegeWave < 0)
                {
                    tMesh.SetText("Start Siege");
                    break;
                }
                tMesh.SetText("Siege Complete");
                break;
        }

    }

    /// <summary>
    /// Ships of the current wave, kept so the next wave can destroy leftovers and OnDestroy can
    /// unsubscribe from them.
    /// </summary>
    List<shipManager> spawnedShips;
    IEnumerator SpawnWaveShips(CellData.ExpeditionSiege siege)
    {
        // Any ships left from an earlier wave are destroyed before the 10-second lead-in.
        if(spawnedShips != null)
        {
            foreach(shipManager s in spawnedShips)
            {
                if(s)
                {
                    damageManager.DestroyShip(s, true);
                }
            }
        }
        yield return new WaitForSeconds(10);
        spawnedShips = new List<shipManager>();
        // Ship i spawns at spawn point i, so each wave needs at least as many spawn points as ship
        // spawns. siegeWave is read from the field on each access, and the spawned ships join the
        // last team slot in teamData.
        for (int i = 0; i < siege.waveSpawns[siegeWave].shipSpawns.Length; i++)
        {
            shipManager ship = AirshipGenerator.AsyncFileToShip(siege.waveSpawns[siegeWave].shipSpawns[i].GetShip(), siege.waveSpawns[siegeWave].spawnPoints[i].position,
                                                        siege.waveSpawns[siegeWave].spawnPoints[i].rotation, commands.cmds,
                                                        7, GMDataScript.teamData.Length - 1, true).GetComponent<shipManager>();
            // Each ship's bounty is both handed to the ship and added to the wave payout.
            ship.GiveBounty(siege.waveSpawns[siegeWave].shipSpawns[i].bounty);
            waveReward += siege.waveSpawns[siegeWave].shipSpawns[i].bounty;
            ship.sProps.shipDefeatedEvent += SiegeShipDefeated;
            spawnedShips.Add(ship);
            // The defend-cell AI starts now if the ship is already finalized, or is deferred until
            // it finalizes.
            if (ship.IsDone())
            {
                AutoPilot.AIDefendCell(ship, siegeCell);
            }
            else
            {
                ship.SubscribeFinalize(() => { AutoPilot.AIDefendCell(ship, siegeCell); });
            }
            commands.cmds.RpcSyncCellDefense(ship.gameObject, siegeCell.x, siegeCell.y);

            // Buffs, the cell call and the siege designation wait until the ship is done, and the
            // next ship spawns only one second after that.
            yield return new WaitUntil(() => ship.IsDone());
            ship.ServerBuffShip(1, 0, 1.5f);
            ship.RpcCallToCell(siegeCell.x, siegeCell.y);
            ship.DesignateSiegeShip();

            // Each team with a member in the siege is alerted once, and every living player of
            // that team is told about the ship, not only those in playersInSiege.
            HashSet<int> teamsAlerted = new HashSet<int>();
            foreach (playerHP hp in playersInSiege)
            {
                if(hp)
                {
                    int pt = hp.team;
                    if (teamsAlerted.Add(pt))
                    {
                        foreach (playerHP hpp in GMDataScript.teamData[pt].livingPlayers)
                        {
                            if (hpp)
                            {
                                hpp.pc.cmds.onlyThisUser.RpcSyncSiegeShip(ship.gameObject);
                            }
                        }
                    }
                }

            }
            yield return new WaitForSeconds(1);
        }
    }



    void SiegeShipDefeated(shipManager sm)
    {
        // The parameter shadows the fort's sm field, so this reads the defeated ship's bounty. A
        // defeated ship with a bounty of zero fails the siege instead of counting toward the wave.
        if(sm.bounty == 0)
        {
            SiegeFailed();
            return;
        }
        // With 4 ships in the wave, the fourth counted defeat completes it.
        shipsInWaveDefeated++;
        if(shipsInWave == shipsInWaveDefeated)
        {
            WaveComplete();   
        }
    }

    void WaveComplete()
    {
        // Clears the in-progress flag so AdvanceSiege can start the next wave.
        betweenWaves = false;
        if(!siegeFailed)
        {
            // The fort's team is added silently so its players share the wave reward.
            AddPlayersOnTeamToSiege(sm.spawnedOnTeam, false);
            DistributeWaveReward();
            commands.cmds.RpcFinishSiegeWave(sm.gameObject, sp.partNum, siegeWave);

            // With 3 waves, index 2 ends the siege; earlier waves schedule the next one 40 seconds
            // later.
            if (siegeWave + 1 >= maxWaves)
            {
                SiegeComplete();
                return;
            }
            StartCoroutine(DelayStartNextWave(40));
        }
    }

    public IEnumerator DelayStartNextWave(float delay)
    {
        yield return new WaitForSeconds(delay);
        // Waves started by the timer are credited to the fort's own team.
        if(AdvanceSiege(sm.spawnedOnTeam))
        {
            // If Start wave
            AddPlayersOnTeamToSiege(sm.spawnedOnTeam, true);
        }
    }

    public void FinishWaveClient(int wave)
    {
        betweenWaves = false;
        siegeWave = wave;
        // The server sends maxWaves as the wave when the siege fails. With 3 waves, a wave of 2
        // therefore means complete and 3 means failed. Popups go only to the fort's team, and the
        // marker is refreshed again after the flags change.
        if(wave + 1 >= maxWaves)
        {
            if(wave + 1 == maxWaves)
            {
                finishedSiege = true;
                if (playercontrol.localPC.hpModule.team == sm.spawnedOnTeam)
                {
                    UI_HUDManager.HUDCanvas.QuestCompletePopup("Siege Complete", "Returning to hangar in 15 seconds.", string.Empty);
                }
            }
            else
            {
                if (playercontrol.localPC.hpModule.team == sm.spawnedOnTeam)
                {
                    UI_HUDManager.HUDCanvas.QuestCompletePopup("Siege Failed", "Returning to hangar in 10 seconds.", string.Empty);
                }
                siegeFailed = true;
            }
                
        }
        UpdateMarker();
    }



    void DistributeWaveReward()
    {
        // Payouts happen only in expedition mode and never after a failure.
        if ((GMDataScript.GameMode != GameModesData.GameModes.expedition) || siegeFailed)
        {
            return;
        }

        List<playerHP> distributedPlayers = new List<playerHP>();
        HashSet<int> playerTeam = new HashSet<int>();

        // The payees are every living player of every team that has a member in the siege, with
        // each team collected once.
        foreach (playerHP hp in playersInSiege)
        {
            if (hp)
            {
                int t = hp.team;
                if (playerTeam.Add(t))
                {
                    foreach (playerHP hpp in GMDataScript.teamData[t].livingPlayers)
                    {
                        if (hpp)
                        {
                            distributedPlayers.Add(hpp);
                        }
                    }
                }
            }
        }
        int bprefab = buildPrefabs.bpf.GetRandomReward();

        // The reward amount scales with the wave's total bounty and inversely with the chosen
        // reward's delivery cost, then is split with integer division. A wave reward of 500 and a
        // delivery cost of 2000 give 4 × 500 × 1500 / 2000 = 1500, or 500 each for 3 players.
        int rewardCut = 4 * waveReward * 1500 / buildPrefabs.bpf.GetDeliveryCost(bprefab);
        int rewardCount = 0;
        foreach (playerHP hp in distributedPlayers)
        {
            rewardCount++;
        }
        // With no payees the method returns before dividing by the count.
        if (rewardCount <= 0)
        {
            return;
        }

        rewardCut /= rewardCount;
        foreach (playerHP hp in distributedPlayers)
        {
            hp.pc.cmds.onlyThisUser.RpcSendSiegeReward(bprefab, rewardCut, siegeWave); 
        }

        GameTeamData td = GMDataScript.teamData[sm.spawnedOnTeam];
        // Clan teams get bonus influence for the second and third waves (indices 1 and 2); the
        // first wave adds none.
        if (td.clanID > 0UL)
        {
            switch (siegeWave)
            {
                case 1:
                    td.clanData.AddBonusInfluence(100);
                    break;
                case 2:
                    td.clanData.AddBonusInfluence(300);
                    break;
            }
        }
    }

    void SiegeComplete()
    {
        // This guard keeps completion from running twice.
        if (finishedSiege)
        {
            return;
        }
        GMDataScript.activeSiege = null;
        finishedSiege = true;
        foreach (playerHP hp in GMData.GMDataScript.teamData[sm.spawnedOnTeam].livingPlayers)
        {
            hp.pc.cmds.lpm.SetGameMode(-1);
        }
        GMData.GMDataScript.StartCoroutine(GMData.GMDataScript.StartSiegeCleanUp(sm, this));
    }

    void WaveFailed()
    {
        siegeWave--;
    }

    void SiegeFortDestroyed(shipManager sm)
    {
        if(!finishedSiege)
        {
            SiegeFailed();
        }
    }

    public void StartWaveClient(int wave, int team, int waves)
    {
        betweenWaves = true;
        siegeWave = wave;
        activatedByTeam = team;
        maxWaves = waves;
    }

    void SiegeFailed()
    {
        // Only the first outcome sticks; later calls from fort defeat, part loss or OnDestroy
        // return here.
        if (siegeFailed || finishedSiege)
        {
            return;
        }
        siegeFailed = true;
        if (sm.isServer)
        {
            GameTeamData td = GMDataScript.teamData[sm.spawnedOnTeam];
            if (td.clanID > 0UL)
            {
                // Influence goes to the clan of the team that last damaged the fort. This happens
                // only when that damager exists and is not allied with the fort's team, both teams
                // have clans, and the earlier checks on the starter part and the true last damager
                // pass.
                if ((!starterDestroyed || (sm.trueLastDamagedBy && sm.trueLastDamagedBy.team == sm.spawnedOnTeam) ||
                    (sm.lastDamagedBy && GMDataScript.AreTeamsAllied(sm.lastDamagedBy.team, sm.spawnedOnTeam)))
                    && sm.lastDamagedBy && !GMDataScript.AreTeamsAllied(sm.lastDamagedBy.team, sm.spawnedOnTeam))
                {
                    td = GMDataScript.teamData[sm.lastDamagedBy.team];
                    if (td.clanID > 0UL)
                    {
                        td.clanData.AddBonusInfluence(100);
                    }
                }
            }

            GMDataScript.activeSiege = null;

            // Sending maxWaves as the wave index makes clients take the failed branch of
            // FinishWaveClient.
            commands.cmds.RpcFinishSiegeWave(sm.gameObject, sp.partNum, maxWaves);
            foreach (playerHP hp in GMData.GMDataScript.teamData[sm.spawnedOnTeam].livingPlayers)
            {
                hp.pc.cmds.lpm.SetGameMode(-1);
            }
            GMData.GMDataScript.StartCoroutine(GMData.GMDataScript.StartSiegeCleanUp(sm, this));
        }
        else
        {
            // Clients only refresh the marker, because ending the siege is server work.
            UpdateMarker();
        }
    }

    public override string GetNote()
    {
        if(finishedSiege)
        {
            return "Siege Complete";
        }
        else if(siegeFailed)
        {
            return "Fort Destroyed";
        }
        else if(betweenWaves)
        {
            // Shows the wave 1-based, so index 0 reads as wave 1.
            return "Wave " + (siegeWave + 1).ToString() + " in Progress\nActivate to Join";
        }
        return activateText;
    }

    private void OnDestroy()
    {
        // Destroying the starter before completion counts as failure; SiegeFailed ignores the call
        // if the siege has already failed.
        if(!finishedSiege)
        {
            SiegeFailed();
        }
        if (sm && sm.isServer)
        {
            GMDataScript.teamData[sm.spawnedOnTeam].OnTeamReset -= CleanUpSiege;
        }
        // Unsubscribing stops defeats of surviving wave ships from calling back into this
        // destroyed component.
        if (spawnedShips != null)
        {
            foreach (shipManager s in spawnedShips)
            {
                if (s)
                {
                    s.sProps.shipDefeatedEvent -= SiegeShipDefeated;
                }
            }
        }
        if(UI_HUDManager.HUDCanvas)
        {
            UI_HUDManager.HUDCanvas.RemoveMarker(mapMarkerIndex);
        }
        if(storm)
        {
            storm.StartFadeOut(10);
            storm = null;
        }
    }
}
