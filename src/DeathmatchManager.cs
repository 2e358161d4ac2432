/*
 * Runs a two-sided team deathmatch. Crews enlist onto side 0, side 1 or a floating pool. Once both
 * sides can be filled and either the countdown runs out or every enlisted crew is ready, the
 * server moves players to a random battle cell, spawns one flagship per crew and starts a timed
 * battle. Update drives the queue countdown and, on the server, periodic capture-point scoring and
 * the time-limit result. The side lists, counters and the matchLoading, activeBattle and matchOver
 * flags are shared by every path. Client methods mirror server state that arrives by RPC, and
 * DecideWinner, SlowEndMatch, ReturnPlayers and ResetTeams tear the match down in that order.
 */
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class DeathmatchManager : MonoBehaviour
{
    /// <summary>
    /// Index 0 and 1 are the two opposing sides. Each side holds any number of enlisted crews, and
    /// StartMatch makes all crews on one side allies of each other.
    /// </summary>
    private List<DMTeam>[] teams = { new List<DMTeam>(), new List<DMTeam>() };
    /// <summary>
    /// Crews that enlisted with requestedTeam -1. StartMatch moves each of them onto whichever side
    /// is smaller at that moment.
    /// </summary>
    private List<DMTeam> floatingTeams = new List<DMTeam>();
    /// <summary>
    /// Queue length in seconds. The default of 120 matches the "2 minutes" in the notifications,
    /// and the 30-second warning fires once startTimer passes 90.
    /// </summary>
    private float startCountdownLength = 120;
    private float startTimer = 0;
    private bool startSoonWarningSent = false;
    /// <summary>
    /// Match length in seconds. The default of 900 is the 15 minutes announced at the start; after
    /// that, Update picks the winner by points.
    /// </summary>
    private float battleDuration = 900;
    /// <summary>
    /// Cached SafeToStart result, refreshed on every enlist and unenlist. SpawnShips clears it, so
    /// the queue countdown stays stopped after a match until crews enlist again.
    /// </summary>
    private bool hasValidTeams = false;
    [SerializeField]
    private Vector2Int[] battleCellOptions;
    private Vector2Int battleCell;
    /// <summary>
    /// activeBattle covers the fight itself. matchLoading covers the gap from StartMatch to the end
    /// of SpawnShips, and again from DecideWinner to the end of SlowEndMatch. matchOver stops
    /// CheckForEnd from deciding a winner twice.
    /// </summary>
    private bool activeBattle = false;
    private bool matchLoading = false;
    private bool matchOver = false;
    private float battleTimer = 0;
    /// <summary>
    /// enlistedTeamCt counts crews on both sides and in the floating pool. readyTeamCt counts crews
    /// whose readyToStart flag is set; it changes only through SetTeamReady. When the two are
    /// equal, the queue starts early.
    /// </summary>
    private int enlistedTeamCt = 0;
    private int readyTeamCt = 0;
    [SerializeField]
    private Text timerText;
    [SerializeField]
    private Text[] teamPointDisplays;

    [NonSerialized]
    private int[] teamPoints = new int[2];
    [SerializeField]
    private float pointDistributionTime = 10;
    private float pointDistributionTimer = 0;
    [SerializeField]
    private int pointsPerCapture = 1;
    [SerializeField]
    private Transform captureNode;
    [SerializeField]
    private float captureRange = Mathf.Pow(200, 2);
    [SerializeField]
    private DMCapturePoint capturePoint;
    [NonSerialized]
    private int localPlayerTeam = 0;

    /// <summary>
    /// Flagships spawned for the current match. ReturnPlayers destroys them and clears the list.
    /// </summary>
    private List<shipManager> ships = new List<shipManager>();

    void Update()
    {
        //Queue for war
        if(hasValidTeams && ((!activeBattle) && !matchLoading))
        {
            startTimer += Time.deltaTime;
            // Starts once the countdown expires or every enlisted crew is ready, and only if
            // SafeToStart still passes. For example, with 3 crews enlisted and 3 ready, the match
            // starts immediately without waiting out the timer.
            if ((startTimer > startCountdownLength || enlistedTeamCt == readyTeamCt) && SafeToStart())
            {
                StartMatch();
            }

            // Fires once per countdown. EnlistTeam and UnenlistTeam reset this flag along with
            // startTimer, so a roster change reopens the warning.
            if(!startSoonWarningSent && startTimer > startCountdownLength - 30)
            {
                startSoonWarningSent = true;
                NotifyParticipants("Match starts in 30 seconds.");
            }
        } else
        {
            // The countdown restarts from zero whenever teams stop being valid or a match is
            // loading or running.
            startTimer = 0;
        }
        if (activeBattle)
        {
            battleTimer += Time.deltaTime;
            // Only the server awards points and decides the time-limit result. Clients only
            // advance battleTimer so the timer text can count down.
            if (NetworkServer.active)
            {
                ManagePointDistribution();
                // DecideWinner sets activeBattle to false, so this branch runs only once per
                // match.
                if(battleTimer > battleDuration)
                {
                    if(teamPoints[0] > teamPoints[1])
                    {
                        DecideWinner(0);
                    } else if (teamPoints[0] < teamPoints[1])
                    {
                        DecideWinner(1);
                    } else
                    {
                        // -1 is the draw value; DecideWinner sends a draw notice to everyone.
                        DecideWinner(-1);
                    }
                }
            }
            // Shows the remaining time, clamped at zero so it never goes negative after the limit.
            if (timerText)
                timerText.text = ContractAbandoner.FormatTime(Mathf.Max(battleDuration - battleTimer, 0));
        }
    }

    /// <summary>
    /// Client side of the start RPC. t is the elapsed battle time: OnPlayerJoinedTeam passes the
    /// current battleTimer so late joiners see the correct remaining time, while SpawnShips passes
    /// 0. The capture node is positioned from the given cell, and points are zeroed before the
    /// first sync.
    /// </summary>
    public void ClientStartMatch(float t, int x, int y)
    {
        activeBattle = true;
        battleTimer = t;
        battleCell.x = x;
        battleCell.y = y;
        timerText.gameObject.SetActive(true);
        captureNode.gameObject.SetActive(true);
        UpdateCaptureNodePosition();
        ResetPoints();
        UpdatePointDisplays();
        // Increment war participant stat
        if (SteamManager.SafeInitialized)
        {
            string statToUpdate = "DMPlay";
            int value;
            SteamUserStats.GetStat(statToUpdate, out value);
            SteamUserStats.SetStat(statToUpdate, value + 1);
            SteamUserStats.StoreStats();
        }
    }

    /// <summary>
    /// Client counterpart that hides the timer and capture node. Points and the point displays are
    /// left as they were.
    /// </summary>
    public void ClientEndMatch()
    {
        activeBattle = false;
        battleTimer = 0;
        timerText.gameObject.SetActive(false);
        captureNode.gameObject.SetActive(false);
    }

    /// <summary>
    /// Server entry point. matchLoading is set first so that EnlistTeam rejects new crews and
    /// Update stops the queue countdown. Each crew is led by its first living captain. Players are
    /// teleported 200 units above the chosen cell with position sync suspended, switched to
    /// deathmatch mode, and made allies with their own side and enemies of the other. Ships are
    /// spawned afterwards in SpawnShips.
    /// </summary>
    public void StartMatch()
    {
        Debug.Log("starting");
        matchLoading = true;
        matchOver = false;
        int teamNumber = 0;
        // Pick battle cell
        battleCell = battleCellOptions[UnityEngine.Random.Range(0, battleCellOptions.Length)];
        // Assign floating teams to the smaller side
        foreach (var ft in floatingTeams)
        {
            // Ties go to side 0. With sides of 2 and 1 crews and two floating crews, the first
            // goes to side 1 (2 to 2) and the second to side 0 (3 to 2).
            teams[teams[0].Count <= teams[1].Count ? 0 : 1].Add(ft);
        }
        floatingTeams.Clear();
        foreach (var t in teams)
        {
            foreach (var team in t)
            {
                // A crew with no living captain gets no leader, so SpawnShips spawns no ship for
                // it and no alliances are set.
                playercontrol teamLeader = null;
                foreach(playerHP php in team.team.livingPlayers)
                {
                    if(php && php.isCaptain)
                    {
                        teamLeader = php.pc;
                        break;
                    }
                }
                if(teamLeader)
                {
                    //Set up warship
                    if (teamLeader.originalHomeShip)
                    {
                        // The leader's home ship is extracted first, and only then are unfinished
                        // contracts dropped.
                        teamLeader.cmds.ExtractWithShip(teamLeader.originalHomeShip, false, false);
                        teamLeader.inventory.ServerAbandonContracts(); //get rid of contracts not completed in time
                    }
                    team.leader = teamLeader.cmds;
                    team.team.pvp = true;
                    commands.cmds.RpcSetTeamPVPState(team.team.teamNumber, true);


                    foreach (playerHP php in team.team.livingPlayers)
                    {
                        if (php)
                        {
                            //Send DM notif, get players to grid
                            php.pc.cmds.onlyThisUser.RpcRedeployAccepted();
                            // Client position reports are ignored so they cannot undo the snap
                            // below. SpawnShips turns them back on after the resync RPC.
                            php.pc.cmds.positionSync.ignorePositionData = true;
                            Vector3 islandLocation = CellManager.cellManager.WorldPositionOfCell(battleCell);
                            islandLocation.y = 200;
                            php.pc.cmds.RpcSummonPlayer(islandLocation);
                            php.pc.cmds.positionSync.SnapToPosition(islandLocation, Quaternion.identity);

                            // Update cell
                            php.pc.TrackCell();

                            // Set match mode
                            php.pc.cmds.lpm.SetAndSyncGameMode(4); // 4 = Deathmatch
                        }
                    }
                    //Set allies
                    foreach (var t2 in teams[teamNumber])
                    {
                        if(t2 != team)
                        {
                            teamLeader.cmds.SetAndSyncAlly(true, t2.team.teamNumber);
                        }
                    }
                    foreach (var t2 in teams[1 - teamNumber])
                    {
                        teamLeader.cmds.SetAndSyncAlly(false, t2.team.teamNumber);
                    }
                }
            }
            teamNumber++;
        }

        // Spawning runs as a coroutine because it waits on the ship builds and on client catch-up
        // delays.
        StartCoroutine(SpawnShips());
    }

    /// <summary>
    /// Hooked to OnPlayerAddition for every enlisted crew. During loading, a new player only gets
    /// the game mode, because SpawnShips sends the start RPC later. During battle, the player also
    /// gets the start RPC with the current battleTimer and their side.
    /// </summary>
    private void OnPlayerJoinedTeam(playerHP php)
    {
        if (matchLoading || activeBattle)
        {
            php.pc.cmds.lpm.SetAndSyncGameMode(4);
        }
        if(activeBattle)
        {
            php.pc.cmds.onlyThisUser.RpcStartDeathmatch(battleTimer, battleCell.x, battleCell.y);
            php.pc.cmds.onlyThisUser.RpcSetDeathmatchTeam(GetPlayerDMTeam(php));
        }
    }

    /// <summary>
    /// Returns 0 or 1 for DM team.
    /// </summary>
    /// <returns></returns>
    private int GetPlayerDMTeam(playerHP php)
    {
        int ct = 0;
        foreach(var t in teams)
        {
            foreach(var t2 in t)
            {
                if(t2.team.teamNumber == php.team)
                {
                    return ct;
                }
            }
            ct++;
        }
        return ct;
    }

    /// <summary>
    /// Waits 1 second after StartMatch and then builds one flagship per led crew, one at a time.
    /// Side 0 is placed 600 units in -x facing 90 degrees, and side 1 600 units in +x facing 270,
    /// so the sides face each other. Along z, ships are centred: with 3 ships the offsets are
    /// setNumber*100 - 100, giving -100, 0 and 100. After a further 10 seconds, players are
    /// resynced onto their ships and the battle flags flip.
    /// </summary>
    private IEnumerator SpawnShips()
    {
        Debug.Log("spawning ships");
        yield return new WaitForSeconds(1f);
        lobbyPlayerManager lpm;
        Vector3 shipWorldPosition = Vector3.zero;
        Quaternion shipRotation = Quaternion.identity;
        Vector3 islandLocation = CellManager.cellManager.WorldPositionOfCell(battleCell);
        islandLocation.y = 200;
        int teamNumber = 0;
        foreach (var t in teams)
        {
            float shipsOnTeam = t.Count;
            int setNumber = 0;
            shipRotation = Quaternion.Euler(0, teamNumber * 180 + 90, 0);
            // Iterates a copy of the list because the coroutine yields inside the loop. Changes to
            // the side list during the wait cannot break the enumeration.
            foreach (var team in new List<DMTeam>(t))
            {
                shipManager ship;
                if (team.leader)
                {
                    //Spawn one ship per team
                    lpm = team.leader.lpm;
                    if (lpm.playerShip == null)
                    {
                        // A leader with no saved ship gets the default ship loaded before the
                        // build.
                        lpm.LoadDefaultShip();
                    }
                    shipWorldPosition = islandLocation + Vector3.right * (teamNumber * 2 - 1) * 600 + Vector3.forward * (setNumber * 100 - ((shipsOnTeam - 1) * 50));
                    ship = AirshipGenerator.AsyncFileToShip(
                            lpm.playerShip,
                            shipWorldPosition,
                            shipRotation,
                            commands.cmds,
                            5,
                            lpm.playerTeamNum,
                            false //cannot be frozen!
                            )
                        .GetComponent<shipManager>();
                    ships.Add(ship);
                    ship.rejectBounties = true;
                    ship.targetingAggression = shipManager.TargetingAggression.aggressive;
                    ship.RpcSyncAgression(2);
                    // Losing pressure on any flagship triggers a full CheckForEnd over both sides.
                    ship.sProps.shipPressurelessEvent += CheckForEnd; //Just for a backup solution
                    // captainSpawningIn stays true on every ship until all players have been
                    // resynced, and is then cleared in the loop after the notifications.
                    ship.captainSpawningIn = true;
                    team.team.originalFlagShip = ship;
                    team.team.flagShip = ship;
                    team.leader.SetShipPilot(ship.gameObject, true);
                    team.ship = ship;
                    setNumber++;
                    // Waits for the asynchronous build to finish before adding gunners, so
                    // flagships are completed one after another.
                    yield return new WaitUntil(() => ship.IsDone());

                    //Let's add automated gunners, as needed
                    if (team.team.playersOnTeam == 1)
                    {
                        ship.AddAIGunner();
                        ship.AddAIGunner();
                    } else if(team.team.playersOnTeam == 2)
                    {
                        ship.AddAIGunner();
                    }
                }
            }
            teamNumber++;
        }

        ResetPoints();

        //Wait a moment for the client to catch up, then switch missions
        yield return new WaitForSeconds(10f);
        NotifyParticipants("Match started. Destroy all enemy ship engines and wells to win. Match ends in 15 minutes.");
        teamNumber = 0;
        foreach (var t in teams)
        {
            foreach (var team in t)
            {
                foreach (playerHP php in team.team.livingPlayers)
                {
                    if (!php)
                        continue;
                    php.pc.cmds.onlyThisUser.RpcFinishResync(team.ship ? team.ship.gameObject : null);
                    php.pc.cmds.positionSync.ignorePositionData = false;
                    // Sent with elapsed time 0, because battleTimer is reset to 0 just below.
                    php.pc.cmds.onlyThisUser.RpcStartDeathmatch(0, battleCell.x, battleCell.y);
                    php.pc.cmds.onlyThisUser.RpcSetDeathmatchTeam(teamNumber);
                }
            }
            teamNumber++;
        }
        foreach (var ship in ships)
        {
            if (ship)
                ship.captainSpawningIn = false;
        }
        // Clearing hasValidTeams stops the queue from counting down again after this match until
        // new enlistments revalidate it.
        hasValidTeams = false;
        battleTimer = 0;
        matchLoading = false;
        activeBattle = true;

        Debug.Log("done");
    }

    /// <summary>
    /// Returns true when one side has a crew and the other side has a crew, or when the floating
    /// pool is non-empty. It also returns true when there are at least two floating crews, since
    /// StartMatch will split them. For example, side 0 with one crew, side 1 empty and one floating
    /// crew gives true, and that floating crew later lands on side 1. The foreach-and-break loops
    /// only test whether a list is non-empty.
    /// </summary>
    public bool SafeToStart()
    {
        Debug.Log("checking for start");
        //go thru each team
        //Choose at least one, able to partake and having another
        for (int teamNumber = 0; teamNumber < teams.Length; teamNumber++)
        {
            List<DMTeam> teamReference = teams[teamNumber];
            bool valid = false;
            foreach (var team in teamReference)
            {
                valid = true;
                break;
            }
            bool valid2 = false;
            for (int teamNumber2 = 0; teamNumber2 < teams.Length; teamNumber2++)
            {
                List<DMTeam> teamReference2 = teams[teamNumber2];
                if (teamNumber != teamNumber2)
                {
                    foreach (var team in teamReference2)
                    {
                        valid2 = true;
                        break;
                    }
                    foreach (var team in floatingTeams)
                    {
                        valid2 = true;
                        break;
                    }
                }
            }

            if (valid && valid2)
            {
                return true;
            }
        }

        return floatingTeams.Count > 1;
    }

    /// <summary>
    /// Unsubscribes the crew event handlers so team events stop reaching this manager after the
    /// match. It then empties both sides and the pool and zeroes the counters and points.
    /// </summary>
    private void ResetTeams()
    {
        foreach (var team in teams)
        {
            foreach (var t2 in team)
            {
                t2.team.OnTeamReset -= UnenlistTeam;
                t2.team.OnPlayerAddition -= OnPlayerJoinedTeam;
            }
            team.Clear();
        }
        enlistedTeamCt = 0;
        readyTeamCt = 0;
        ResetPoints();
        floatingTeams.Clear();
        hasValidTeams = false;
    }

    private void ResetPoints()
    {
        for(int i= 0; i < teamPoints.Length; i++)
        {
            teamPoints[i] = 0;
        }
    }

    /// <summary>
    /// Ignored while a match is loading or running, and for side indices outside -1 to 1. The crew
    /// is unenlisted first, so enlisting again moves it rather than adding a duplicate or counting
    /// it twice. Every successful enlist restarts the full countdown.
    /// </summary>
    public void EnlistTeam(commands requester, int requestedTeam)
    {
        if (matchLoading || activeBattle)
        {
            Debug.Log("Enlist during match");
            return;
        }
        if (requestedTeam < -1 || requestedTeam >= teams.Length)
        {
            Debug.Log("Enlist for unknown team");
            return;
        }
        startTimer = 0;
        startSoonWarningSent = false;

        // The crew record is looked up by the requesting player's team number.
        GMData.GameTeamData gtd = GMData.GMDataScript.teamData[requester.pc.hpModule.team];

        UnenlistTeam(gtd, false);

        DMTeam newTeam = new DMTeam();
        newTeam.team = gtd;
        
        if (requestedTeam == -1)
        {
            enlistedTeamCt ++;
            floatingTeams.Add(newTeam);
        }
        else
        {
            enlistedTeamCt++;
            teams[requestedTeam].Add(newTeam);
            Debug.Log("Added to team");
            if (SafeToStart())
            {
                NotifyParticipants(requester.pc.hpModule.alias + " has joined Team " + (requestedTeam + 1) + ". Match starts in 2 minutes.");
            } else
            {
                NotifyParticipants(requester.pc.hpModule.alias + " has joined Team " + (requestedTeam + 1) + ". Awaiting additional captains.");
            }
        }
        // The earlier UnenlistTeam call removed any previous subscription for this crew, so each
        // handler stays attached only once.
        gtd.OnTeamReset += UnenlistTeam;
        gtd.OnPlayerAddition += OnPlayerJoinedTeam;

        //DecideTeams
        hasValidTeams = SafeToStart();
    }

    /// <summary>
    /// Removes the crew from whichever side list or the floating pool holds it, and adjusts
    /// enlistedTeamCt. teamNumber starts at 1 so the messages read "Team 1" or "Team 2". The
    /// readiness flag is cleared before counting down, which keeps readyTeamCt in step. Each loop
    /// breaks right after Remove, so the foreach never continues over a changed list. Notices are
    /// only sent when notify is set and no match is loading or running. The return value is set
    /// only by removal from a side list.
    /// </summary>
    private bool UnenlistTeam(GMData.GameTeamData team, bool notify)
    {
        bool removed = false;
        int teamNumber = 1;
        foreach (var t in teams)
        {
            foreach (var t2 in t)
            {
                if(t2.team == team)
                {
                    if(!t.Remove(t2))
                    {
                        break;
                    }
                    SetTeamReady(t2, false);
                    team.OnTeamReset -= UnenlistTeam;
                    team.OnPlayerAddition -= OnPlayerJoinedTeam;
                    if (notify && !(activeBattle || matchLoading))
                    {
                        if (SafeToStart())
                        {
                            NotifyParticipants("Team " + teamNumber + " captain has left. Match starts in 2 minutes.");
                        } else
                        {
                            NotifyParticipants("Team " + teamNumber + " captain has left. Awaiting additional captains.");
                        }
                            
                    }
                    Debug.Log("Removed from team");
                    enlistedTeamCt--;
                    removed = true;
                    break;
                }
            }
            teamNumber++;
        }

        foreach (var t2 in floatingTeams)
        {
            if (t2.team == team)
            {
                if(!floatingTeams.Remove(t2))
                {
                    break;
                }
                team.OnTeamReset -= UnenlistTeam;
                team.OnPlayerAddition -= OnPlayerJoinedTeam;
                enlistedTeamCt--;
                break;
            }
        }

        return removed;
    }

    /// <summary>
    /// Resolves the requesting player's crew and unenlists it with notifications.
    /// </summary>
    public void UnenlistTeam(commands requester)
    {
        GMData.GameTeamData gtd = GMData.GMDataScript.teamData[requester.pc.hpModule.team];
        UnenlistTeam(gtd);
    }

    /// <summary>
    /// Restarts the countdown and refreshes hasValidTeams after the removal.
    /// </summary>
    public void UnenlistTeam(GMData.GameTeamData team)
    {
        startTimer = 0;
        startSoonWarningSent = false;

        UnenlistTeam(team, true);

        hasValidTeams = SafeToStart();
    }

    /// <summary>
    /// Per-crew match record. leader is filled in StartMatch and ship in SpawnShips. readyToStart
    /// is changed only through SetTeamReady so readyTeamCt stays consistent.
    /// </summary>
    private class DMTeam
    {
        public GMData.GameTeamData team;
        public commands leader;
        public shipManager ship;
        public bool readyToStart = false;
    }

    /// <summary>
    /// Matches the signature of shipPressurelessEvent. The ship argument is ignored and all
    /// flagships are rechecked.
    /// </summary>
    private void CheckForEnd(shipManager shipToIgnore)
    {
        CheckForEnd();
    }

    /// <summary>
    /// The first side with no living flagship loses. If side 0's flagships are all destroyed, the
    /// result is DecideWinner(1). Sides are checked in order, so if both are gone at once, side 0
    /// is the one that loses.
    /// </summary>
    private void CheckForEnd()
    {
        if (matchOver)
        {
            return;
        }
        int teamNumber = 0;
        foreach(var t in teams)
        {
            bool anyShipStillAlive = false;
            foreach (var team in t)
            {
                if(team.ship && !team.ship.sProps.destroyed)
                {
                    anyShipStillAlive = true;
                    break;
                }
            }
            if(!anyShipStillAlive)
            {
                DecideWinner(1 - teamNumber);
                return;
            }
            teamNumber++;
        }
    }

    /// <summary>
    /// The this == null test uses Unity's destroyed-object comparison, so a late event on a
    /// destroyed manager does nothing. matchLoading stays true during teardown, which keeps
    /// enlistment blocked until SlowEndMatch finishes.
    /// </summary>
    private void DecideWinner(int winner)
    {
        if(this == null)
        {
            return;
        }
        matchOver = true;
        activeBattle = false;
        matchLoading = true;

        int teamNumber = 0;
        foreach(var t in teams)
        {
            foreach(var team in t)
            {
                foreach(playerHP php in team.team.livingPlayers)
                {
                    if (php)
                    {
                        if(winner == -1)
                        {
                            php.pc.cmds.onlyThisUser.RpcSendNotification("Match complete. Draw!");
                        }
                        else if (winner == teamNumber)
                        {
                            php.pc.cmds.onlyThisUser.RpcSendNotification("Match complete. Your team wins!");
                        }
                        else
                        {
                            php.pc.cmds.onlyThisUser.RpcSendNotification("Match complete. Your team lost!");
                        }
                    }
                }
            }
            teamNumber++;
        }

        StartCoroutine(SlowEndMatch());
    }

    /// <summary>
    /// ReturnPlayers must run before ResetTeams, because it walks the side lists that ResetTeams
    /// clears. The 10-second wait leaves the end-of-match notices on screen before players are
    /// redeployed.
    /// </summary>
    private IEnumerator SlowEndMatch()
    {
        ForeachPlayer((playercontrol pc) => {
            pc.cmds.onlyThisUser.RpcEndDeathmatch();
        });
        yield return new WaitForSeconds(10);
        ReturnPlayers();
        ResetTeams();
        matchLoading = false;
    }

    /// <summary>
    /// Restores each crew's PvP state to the global setting and sets game mode 0. Each living
    /// player is redeployed, and each crew's last living captain found is asked for a preferred
    /// spawn. All match flagships are then destroyed.
    /// </summary>
    private void ReturnPlayers()
    {
        foreach (var t in teams)
        {
            foreach (var team in t)
            {
                playercontrol flagB = null;
                team.team.pvp = GMData.GMDataScript.pvp;
                commands.cmds.RpcSetTeamPVPState(team.team.teamNumber, (GMData.GMDataScript.pvp));
                foreach (playerHP php in team.team.livingPlayers)
                {
                    if (php)
                    {
                        //Send DM notif, get players to grid
                        php.pc.cmds.lpm.SetAndSyncGameMode(0);
                        php.pc.cmds.onlyThisUser.StartCoroutine(php.pc.cmds.onlyThisUser.RedeployTeam(15, true));
                        php.pc.cmds.onlyThisUser.RpcStartResync();
                        php.pc.cmds.onlyThisUser.RpcRedeployAccepted();
                        if (php.isCaptain)
                        {
                            flagB = php.pc;
                        }
                    }
                }

                if (flagB)
                {
                    flagB.cmds.onlyThisUser.RpcAskForPreferedSpawn();
                }

            }
        }

        foreach (var ship in ships)
        {
            if (ship)
                damageManager.DestroyShip(ship, true);
        }
        ships.Clear();
    }

    /// <summary>
    /// Builds a snapshot for client lobby displays. A crew without a living captain adds nothing to
    /// the captain arrays but still counts in teamCt. Floating crews are also counted in teamCt
    /// without being listed.
    /// </summary>
    public DMState GetDMState()
    {
        DMState state = new DMState();
        state.matchInProgress = (matchLoading || activeBattle);
        List<GameObject> captains1 = new List<GameObject>();
        List<GameObject> captains2 = new List<GameObject>();
        int teamNumber = 0;
        foreach (var t in teams)
        {
            foreach(var t2 in t)
            {
                playercontrol captain = null;
                //Find captain (should usually be first)
                foreach (playerHP php in t2.team.livingPlayers)
                {
                    if (php && php.isCaptain)
                    {
                        captain = php.pc;
                        break;
                    }
                }

                if(captain)
                {
                    if (teamNumber == 0)
                    {
                        captains1.Add(captain.gameObject);
                    }
                    else
                    {
                        captains2.Add(captain.gameObject);
                    }
                }


            }

            teamNumber++;
        }
        state.team1Captains = captains1.ToArray();
        state.team2Captains = captains2.ToArray();
        state.readyTeamCt = readyTeamCt;
        state.teamCt = enlistedTeamCt;
        return state;
    }

    [Serializable]
    public class DMState
    {
        /// <summary>
        /// Represents all captains on team 1.
        /// </summary>
        public GameObject[] team1Captains;
        /// <summary>
        /// Represents all captains on team 2.
        /// </summary>
        public GameObject[] team2Captains;
        public bool matchInProgress;
        public int teamCt;
        public int readyTeamCt;
    }

    /// <summary>
    /// Builds rich text for the HUD. The status line depends on the progress flag and on whether
    /// both captain arrays are non-empty. "No Captains" is added when no non-null captain object
    /// was found, because captainPHP then stays null. The ready line appears only when at least one
    /// crew is enlisted.
    /// </summary>
    public void UpdateDeathmatchState(DMState state)
    {
        string flavorText = string.Empty;
        if (state.matchInProgress)
        {
            flavorText += "Match in progress...";
        } else if(state.team1Captains.Length > 0 && state.team2Captains.Length > 0)
        {
            flavorText += "Match starting soon...";
        } else
        {
            flavorText += "Awaiting additional captains...";
        }

        flavorText += "\n\nTeam 1:";
        flavorText += "<size=12>";
        playerHP captainPHP = null;
        foreach(GameObject captain in state.team1Captains)
        {
            if (!captain)
                continue;
            captainPHP = captain.GetComponent<playerHP>();
            flavorText += "\n" + captainPHP.alias;
        }
        if (captainPHP == null)
        {
            flavorText += "\nNo Captains";
        }
        flavorText += "</size=12>";
        flavorText += "\n\nTeam 2:";
        flavorText += "<size=12>";
        captainPHP = null;
        foreach (GameObject captain in state.team2Captains)
        {
            if (!captain)
                continue;
            captainPHP = captain.GetComponent<playerHP>();
            flavorText += "\n" + captainPHP.alias;
        }
        if (captainPHP == null)
        {
            flavorText += "\nNo Captains";
        }
        if (state.teamCt > 0)
        {
            flavorText += "\n\nReady Captains: " + state.readyTeamCt + "/" + state.teamCt;
        }
        flavorText += "</size=12>";
        UI_HUDManager.HUDCanvas.contractContainer.DeployPointMode(flavorText);
    }

    private delegate void PlayerOperation(playercontrol pc);
    /// <summary>
    /// Visits every living player of every crew on both sides. Floating crews are not included, so
    /// players in them receive no notifications through this.
    /// </summary>
    private void ForeachPlayer(PlayerOperation func)
    {
        foreach (var t in teams)
        {
            foreach (var team in t)
            {
                foreach (playerHP php in team.team.livingPlayers)
                {
                    if (php)
                    {
                        func(php.pc);
                    }
                }
            }
        }
    }

    private void NotifyParticipants(string s)
    {
        ForeachPlayer((playercontrol pc) => {
            NotifyPlayer(pc, s);
        });
    }

    private void NotifyPlayer(playercontrol pc, string s)
    {
        pc.cmds.onlyThisUser.RpcSendNotification(s);
    }

    /// <summary>
    /// The count changes only on a real transition, so repeated calls with the same value cannot
    /// push readyTeamCt off.
    /// </summary>
    private void SetTeamReady(DMTeam t, bool ready)
    {
        if(t.readyToStart != ready)
        {
            t.readyToStart = ready;
            if (ready)
            {
                readyTeamCt++;
            } else
            {
                readyTeamCt--;
            }
        }
    }

    /// <summary>
    /// Searches only crews already placed on a side. For a crew still in the floating pool, the
    /// call does nothing.
    /// </summary>
    public void SetTeamReady(GMData.GameTeamData team, bool ready)
    {
        foreach(var t in teams)
        {
            foreach(var tm in t)
            {
                if(tm.team == team)
                {
                    SetTeamReady(tm, ready);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Every pointDistributionTime seconds (default 10), counts each side's non-destroyed crew
    /// ships within captureRange of the cell centre, measured horizontally. A side scores only if
    /// it has ships in range and the other side has none; with ships from both sides, nobody
    /// scores. Subtracting the interval keeps any overshoot for the next tick. For example, 2 ships
    /// from side 0 in range and none from side 1 gives side 0 pointsPerCapture. The totals are then
    /// pushed to every player.
    /// </summary>
    private void ManagePointDistribution()
    {
        pointDistributionTimer += Time.deltaTime;
        if(pointDistributionTimer > pointDistributionTime)
        {
            //Distribute points
            pointDistributionTimer -= pointDistributionTime;
            Vector3 islandLocation = CellManager.cellManager.WorldPositionOfCell(battleCell);
            Vector3 diff;
            int teamGroup = 0;
            int[] teamControls = new int[2];
            foreach (var t in teams)
            {
                foreach(var tm in t)
                {
                    foreach(var ship in tm.team.shipManagers)
                    {
                        if (ship.sProps.destroyed)
                            continue;
                        diff = islandLocation - ship.transform.position;
                        diff.y = 0;
                        if (diff.sqrMagnitude < captureRange)
                        {
                            teamControls[teamGroup]++;
                        }
                    }
                }
                teamGroup++;
            }
            if (teamControls[0] > 0 && teamControls[1] < 1)
            {
                teamPoints[0] += pointsPerCapture;
                if(localPlayerTeam == 0)
                {

                    capturePoint.ConfigureControlDisplay(0);
                } else
                {
                    capturePoint.ConfigureControlDisplay(1);
                }
            } else if (teamControls[1] > 0 && teamControls[0] < 1)
            {
                teamPoints[1] += pointsPerCapture;
                if (localPlayerTeam == 0)
                {

                    capturePoint.ConfigureControlDisplay(1);
                }
                else
                {
                    capturePoint.ConfigureControlDisplay(0);
                }
            } else
            {
                capturePoint.ConfigureControlDisplay(-1);
            }
            UpdatePointDisplays();
            ForeachPlayer(SendPoints);
        }
    }

    /// <summary>
    /// Sends the whole points array to one player, who applies it through SyncPoints.
    /// </summary>
    public void SendPoints(playercontrol pc)
    {
        pc.cmds.onlyThisUser.RpcSyncDMPoints(teamPoints);
    }

    /// <summary>
    /// Client side. Infers which side held the point by comparing each side's gain since the last
    /// sync: the side whose total rose more is shown as controlling. For example, old [3,5] and new
    /// [4,5] give gains [1,0], so side 0 is in control. The received array then replaces the local
    /// one.
    /// </summary>
    public void SyncPoints(int[] points)
    {
        int[] diff = new int[teamPoints.Length];
        for(int i = 0; i < teamPoints.Length; i++)
        {
            diff[i] = points[i] - teamPoints[i];
        }
        if (diff[0] > diff[1])
        {
            if (localPlayerTeam == 0)
            {
                capturePoint.ConfigureControlDisplay(0);
            }
            else
            {
                capturePoint.ConfigureControlDisplay(1);
            }
        } else if (diff[0] < diff[1])
        {
            if (localPlayerTeam == 0)
            {
                capturePoint.ConfigureControlDisplay(1);
            }
            else
            {
                capturePoint.ConfigureControlDisplay(0);
            }
        } else
        {
            capturePoint.ConfigureControlDisplay(-1);
        }
        teamPoints = points;
        UpdatePointDisplays();
    }

    /// <summary>
    /// Display 0 always shows the local side. When localPlayerTeam is 1, display 0 shows
    /// teamPoints[1] and display 1 shows teamPoints[0]. Any other value leaves the texts unchanged.
    /// </summary>
    public void UpdatePointDisplays()
    {
        for(int i = 0; i < teamPoints.Length; i++)
        {
            switch (localPlayerTeam)
            {
                case 0:
                    teamPointDisplays[i].text = teamPoints[i].ToString();
                    break;
                case 1:
                    teamPointDisplays[i].text = teamPoints[1 - i].ToString();
                    break;
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Places the capture node 400 units above the battle cell's centre, which is the same centre
    /// used for capture-range checks.
    /// </summary>
    public void UpdateCaptureNodePosition()
    {
        Vector3 islandLocation = CellManager.cellManager.WorldPositionOfCell(battleCell);
        islandLocation.y = 400;
        captureNode.transform.position = islandLocation;
    }

    public void SetLocaLPlayerTeam(int t)
    {
        localPlayerTeam = t;
    }
}
