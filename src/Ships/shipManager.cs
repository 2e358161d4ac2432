/*
 * Networked ship state for one vessel: server-side bounty bookkeeping mirrored to clients, kill
 * rewards, firepower legality and damage attribution. On the server, bounty changes go through
 * IncreaseBounty and are sent as absolute values with RpcSetBounty; clients apply them in
 * AddClientBounty. DamageByPlayer fills damagedByPlayers and damagedByShips as hits land, and the
 * reward methods (DistributeBounty, TryDistributeFactionKillInfluence, DistributeSkullBounty,
 * GiveResourcesToAttackers) later read those sets to pick recipients, so attribution must happen
 * before those calls. Firepower legality compares summed part firepower with the rigidbody mass
 * and is only re-evaluated after MarkDone has set the done flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using static UI_HUDManager;
using UnityEngine;
using UnityEngine.Networking;
using static cubeProps;

[NetworkSettings(sendInterval = 0.05f)]
public partial class shipManager : NetworkBehaviour
{
    // Networked variables

    [SyncVar]
    public float fThrust;

    /// <summary>
    /// Steering input. Like the other SyncVars, values set on the server are replicated to clients
    /// at the sendInterval given on the class.
    /// </summary>
    [SyncVar]
    public float vTurn;

    [SyncVar]
    public float uLift;

    [NonSerialized]
    public int overrideAI;

    /// <summary>
    /// Backing field for the isAI property. It is serialized so prefabs can set it in the
    /// inspector.
    /// </summary>
    [SerializeField]
    private bool _isAI;

    public syncPos positionSync;

    public GameObject autoCaptainModule;
    public GameObject turretAIModule;
    public RentASound rentASound;
    /// <summary>
    /// Set to true by the team setter whenever the team changes after the match has started.
    /// </summary>
    [NonSerialized] public bool ignoreTeamDamage;
    public CrewOrders crewOrders;

    [NonSerialized] public int collectedBounty;
    /// <summary>
    /// Current bounty. On the server it changes only through IncreaseBounty. On clients it is
    /// overwritten by AddClientBounty with the absolute value from RpcSetBounty.
    /// </summary>
    [NonSerialized] public int bounty;
    /// <summary>
    /// Once set by a positive bounty change it is never cleared here. DistributeBounty uses it as
    /// its gate, and DamageByPlayer uses it to stop attackers of this ship from gaining bounty.
    /// </summary>
    [NonSerialized] public bool everHadABounty;
    [NonSerialized] public bool skullBounty;
    [NonSerialized] public bool pirateKing;
    [NonSerialized] public int skullBountiesCollected;
    /// <summary>
    /// Subtracted together with the base 10 when DistributeSkullBounty works out king coins.
    /// </summary>
    [NonSerialized] public int startBounty;
    [SerializeField] private TextMeshPro bountyAmountText;
    public Transform skullBountyMapMarker;
    public SpriteRenderer skullBountyMapMarkerSprite;
    [NonSerialized] public bool despawned;
    public ulong spawnedInFaction;
    public Rigidbody rb;
    public int totalLift;

    public bool DidPlayerDamageShip(playerHP p)
    {
        // Membership in damagedByPlayers. DamageByPlayer adds only non-allied players to it, and
        // AbsolvePlayers removes players from it.
        return damagedByPlayers.Contains(p);
    }

    public void GrabAttackerTeams(HashSet<int> attackers)
    {
        // Adds into the caller's set without clearing it, so teams collected from several ships
        // accumulate. Destroyed or null player entries are skipped.
        foreach (playerHP otherPlayer in damagedByPlayers)
        {
            if (!otherPlayer)
                continue;
            attackers.Add(otherPlayer.team);
        }
    }

    public int GetFirepower()
    {
        return firePower;
    }

    public bool GetInvincible()
    {
        // Ships being rebuilt and player fortresses both count as invincible.
        return rebuildingShip || playerFortress;
    }

    public int GetStartMass()
    {
        // startMass is a float; the cast truncates, so 1234.9 returns 1234.
        return (int)startMass;
    }

    /// <summary>
    /// Delegates to the cached cell data, so it needs currentCellData to be set for the ship's
    /// cell.
    /// </summary>
    public IEnumerable<shipManager> nearbyShips { get { return currentCellData.GetNearbyShips();} }

    #region Bounty

    /// <summary>
    /// Sends the absolute bounty, not a delta, plus an index into bountyReasons for the popup text.
    /// Callers here use 0 for combat and reset, 1 for PlaceBounties and 3 for GiveBounty.
    /// </summary>
    [ClientRpc]
    private void RpcSetBounty(int b, int reason)
    {
        AddClientBounty(b, reason);
    }

    /// <summary>
    /// Client mirror of IncreaseBounty. It returns at once on the server (including a host),
    /// because the server already applied the change before sending the RPC.
    /// </summary>
    public void AddClientBounty(int b, int reason)
    {
        if (isServer)
            return;
        // The previous value is kept so the team total can move by the difference. For example,
        // going from 5 to 10 adds 5 to teamBounty.
        int previousBounty = bounty;
        bounty = b;
        // The team total and everHadABounty are only touched when the new value is positive. A
        // reset to 0 leaves both unchanged.
        if (b > 0)
        {
            everHadABounty = true;
            GMData.GMDataScript.teamData[spawnedOnTeam].teamBounty += b - previousBounty;
        }
        // Skull bounty threshold is 15 and applies only to non-AI ships on a positive update.
        if (bounty >= 15 && !isAI && b > 0)
        {
            // The marker is created once. skullBounty stays true afterwards, so later updates only
            // reposition nothing and just re-check the pirate king.
            if (!skullBounty && !sProps.destroyed)
            {
                skullBounty = true;
                skullBountyMapMarker = Instantiate(skullBountyMapMarkerPrefab).transform;
                skullBountyMapMarkerSprite = skullBountyMapMarker.GetComponentInChildren<SpriteRenderer>();
                PositionSkullBountyMarker();
                // The acquisition popup and compass marker appear only for players on this ship's
                // team.
                if (isClient && team == playercontrol.localPC.hpModule.team)
                {
                    HUDCanvas.QuestCompletePopup("Skull Bounty Acquired", $"Destroy skull bounty ship for resource rewards.", string.Empty);
                    HUDCanvas.AddCompassMarker(CompassMarkerIDs.skullBounty, new UI_HUDManager.CompassMarker(), "", true, true);
                }
            }
            // Runs on every qualifying update, including when the skull bounty already existed.
            GMData.GMDataScript.CheckPirateKingStatus();
        }
        TryShowBlip();
        // Only the local player whose home ship this is gets the reason popup showing the new
        // total.
        if (b > 0 && playercontrol.localPC && gameObject == playercontrol.localPC.homeShip)
            HUDCanvas.QuestCompletePopup(bountyReasons[reason], $"{bounty} gold", "Extract to Claim Half");
    }

    /// <summary>
    /// Server-only entry point for outside bounty grants. It does nothing when the game data
    /// disables bounties, and replicates with reason 3 only if IncreaseBounty accepted the amount.
    /// </summary>
    public void GiveBounty(int b)
    {
        if (!isServer || !GMData.GMDataScript.allowBounties)
            return;
        if (IncreaseBounty(b))
            RpcSetBounty(bounty, 3);
    }

    /// <summary>
    /// Server-side change applied by the callers before they send an RpcSetBounty. It returns
    /// false, changing nothing, when rejectBounties is set. Negative amounts lower the bounty
    /// without touching teamBounty or everHadABounty; DistributeBounty passes -bounty to reset it
    /// to zero.
    /// </summary>
    private bool IncreaseBounty(int amount)
    {
        if (rejectBounties)
            return false;
        bounty += amount;
        if (amount > 0)
        {
            everHadABounty = true;
            GMData.GMDataScript.teamData[spawnedOnTeam].teamBounty += amount;
        }
        // Same skull bounty rules as AddClientBounty: at least 15, non-AI, positive change, with
        // the marker created only once.
        if (bounty >= 15 && !isAI && amount > 0)
        {
            if (!skullBounty && !sProps.destroyed)
            {
                skullBounty = true;
                skullBountyMapMarker = Instantiate(skullBountyMapMarkerPrefab).transform;
                skullBountyMapMarkerSprite = skullBountyMapMarker.GetComponentInChildren<SpriteRenderer>();
                PositionSkullBountyMarker();
                if (isClient && team == playercontrol.localPC.hpModule.team)
                {
                    HUDCanvas.QuestCompletePopup("Skull Bounty Acquired", $"Destroy skull bounty ship for resource rewards.", string.Empty);
                    HUDCanvas.AddCompassMarker(CompassMarkerIDs.skullBounty, new UI_HUDManager.CompassMarker(), "", true, true);
                }
            }
            GMData.GMDataScript.CheckPirateKingStatus();
        }
        // Only a server that is also a client (host) updates the blip here.
        if (isClient)
            TryShowBlip();
        return true;
    }

    // Server
    public void PlaceBounties()
    {
        // Expedition mode only. Cleaned-up ships are skipped, and AI ships that already carry a
        // bounty place nothing more.
        if (gameMode != GameModesData.GameModes.expedition || cleanedUp || (bounty != 0 && isAI))
            return;
        // Bounty handed to each qualifying attacker ship. For example, a startFirepower of 4500
        // gives 4500 / 1000 + 10 = 14 by integer division.
        int b = (startFirepower / 1000) + 10;
        foreach (shipManager sm in damagedByShips)
        {
            if (!sm || sm == this)
                continue;
            // Only attacker ships within 1000 units that have had a bounty before are raised, and
            // each is replicated with reason 1.
            if ((sm.transform.position - transform.position).magnitude < 1000 && sm.everHadABounty)
            {
                if (sm.IncreaseBounty(b))
                    sm.RpcSetBounty(sm.bounty, 1);
            }
        }
    }
    #endregion

    #region Kill rewards
    // Server
    // Distribute bounty to the team that killed this
    public void DistributeBounty()
    {
        // Ships that never carried a bounty pay out nothing and skip the reset below.
        if (!everHadABounty)
            return;
        HashSet<int> teams = new HashSet<int>();
        int teamCount = 0;
        foreach (playerHP otherPlayer in damagedByPlayers)
        {
            // Skips null players, players on the ship's spawn team, negative teams, and teams
            // already counted, because HashSet.Add returns false for duplicates.
            if (!otherPlayer || otherPlayer.team == spawnedOnTeam || otherPlayer.team <= -1 || !teams.Add(otherPlayer.team))
                continue;
            teamCount += 1;
        }
        GMData.GameTeamData myTeamData = GMData.GMDataScript.teamData[team];
        if (teamCount > 0)
        {
            // Integer split between teams. A bounty of 25 over 2 teams gives each team 12.
            int amount = this.bounty / teamCount;
            var cd = CellManager.cellManager.GetCellDataSafe(currentCell);
            // In a missing or temporary cell nobody is paid, but the bounty is still reset below.
            if (cd && !cd.tempCell)
            {
                // Teams are visited in descending clanID order. Each team's flagship banks the
                // amount in collectedBounty and each living player receives a reward RPC.
                foreach (int t in teams.OrderByDescending(t => GMData.GMDataScript.teamData[t].clanID))
                {
                    GMData.GameTeamData tData = GMData.GMDataScript.teamData[t];
                    if (tData.flagShip)
                        tData.flagShip.collectedBounty += amount;

                    foreach (playerHP playerHp in tData.livingPlayers)
                        if (playerHp)
                            playerHp.pc.cmds.onlyThisUser.RpcShipDestroyedReward(amount, gameObject, special);
                }
            }
        }

        // Resets the bounty to zero on the server and on clients. If rejectBounties is set,
        // IncreaseBounty refuses the change, so neither the reset nor the RPC happens.
        if (IncreaseBounty(-bounty))
        {
            RpcSetBounty(0, 0);
        }
    }

    //server
    //give influence to an attacking faction if this ship would add to the faction influence of the cell
    public void TryDistributeFactionKillInfluence()
    {
        //don't distribute if zero difference between colony and sea zone owned factions
        if (spawnedInFaction == 0)
            return;

        // Counts distinct attacking teams whose clan differs from the faction the ship spawned in.
        // The teams set still holds every distinct eligible attacking team, including ones from
        // that faction.
        int teamCount = 0;
        HashSet<int> teams = new HashSet<int>();
        foreach (playerHP otherPlayer in damagedByPlayers)
        {
            if (!otherPlayer || otherPlayer.team == spawnedOnTeam || otherPlayer.team <= -1)
                continue;

            if (teams.Add(otherPlayer.team))
            {
                var tData = GMData.GMDataScript.teamData[otherPlayer.team];
                if (tData.clanID != spawnedInFaction)
                    teamCount++;
            }
        }

        // If all attackers belong to the spawned-in faction, nobody gains influence.
        if (teamCount == 0)
            return;

        // OrderByDescending is lazy; teamData clanIDs are read when the loop below enumerates it.
        var orderedTeams = teams.OrderByDescending(t => GMData.GMDataScript.teamData[t].clanID);
        var cd = CellManager.cellManager.GetCellDataSafe(currentCell);
        // A missing or temporary cell gives no influence.
        if (!cd || cd.tempCell)
            return;

        //only claimable where this ship's spawned faction is the main influencer
        if (cd.mainInfluencer == null || cd.mainInfluencer.factionID != spawnedInFaction)
            return;

        var influenceBombList = new List<CellData.InfluenceStack>();
        var anyInfluence = false;
        var allZeroFactions = true;
        foreach (int t in orderedTeams)
        {
            var tData = GMData.GMDataScript.teamData[t];
            // The 200-point pool is split by integer division over the differing-clan count, for
            // example 3 teams gives 66 each. Every team in the set gets a stack of that size,
            // before any clan-specific ModifyInfluence adjustment.
            var influnceGive = 200 / teamCount;
            if (tData.clanData != null)
                influnceGive = tData.clanData.ModifyInfluence(influnceGive);

            influenceBombList.Add(new CellData.InfluenceStack(tData.clanID, influnceGive));

            anyInfluence = true;

            // A clanID of 0 is treated as no faction. Stacks are only applied if at least one team
            // has a non-zero clan.
            if (tData.clanID != 0UL)
                allZeroFactions = false;
        }

        if (anyInfluence && !allZeroFactions)
        {
            // The server applies the bomb to its own cell data and then broadcasts the same stacks
            // with the cell coordinates so clients match.
            var stackArray = influenceBombList.ToArray();
            cd.InfluenceBomb(stackArray);
            commands.cmds.RpcInfluenceBomb(currentCell.x, currentCell.y, stackArray);
        }
    }

    // Server
    // Distribute skull bounty rewards to the team that killed this
    public void DistributeSkullBounty()
    {
        // Server-only and expedition-only.
        if (!isServer || GMData.GMDataScript.GameMode != GameModesData.GameModes.expedition)
            return;

        // Despite the name, this sums shares: captainShares for each captain and crewShares for
        // each other player on the rewarded team.
        int captainCount = 0;
        // Find the last player who damaged us in case last hit isn't available
        if (!lastDamagedBy)
        {
            // Fallback when no last hitter is recorded: the closest attacker outside the spawn
            // team is chosen by squared distance and stored in lastDamagedBy.
            float f = float.MaxValue;
            foreach (playerHP otherPlayer in damagedByPlayers)
            {
                if (!otherPlayer || otherPlayer.team == spawnedOnTeam)
                    continue;
                float fSqr = (transform.position - otherPlayer.transform.position).sqrMagnitude;
                if (fSqr < f)
                {
                    f = fSqr;
                    lastDamagedBy = otherPlayer;
                }
            }
        }
        if (!lastDamagedBy)
            return;
        // Only the living players of the last hitter's team are rewarded.
        List<playerHP> otherPlayers = GMData.GMDataScript.teamData[lastDamagedBy.team].livingPlayers;
        bool skullBountyCollected = false;
        bool forceAwardAll = false;
        int captainShares = GMData.GMDataScript.teamData[lastDamagedBy.team].captainShares;
        int crewShares = GMData.GMDataScript.teamData[lastDamagedBy.team].crewShares;

        foreach (playerHP otherPlayer in otherPlayers)
        {
            if (!otherPlayer)
                continue;
            if (otherPlayer.pc.originalHomeShip)
            {
                shipManager otherHomeShip = otherPlayer.pc.originalHomeShip;
                // If any rewarded player's original home ship is the pirate king, every cargo
                // amount below is doubled.
                forceAwardAll |= otherHomeShip.pirateKing;

                // Distribute skull bounty rewards
                if (otherHomeShip.skullBounty && !skullBountyCollected)
                {
                    skullBountyCollected = true;
                    otherHomeShip.skullBountiesCollected++;
                }
            }

            if (otherPlayer.isCaptain)
            {
                // Example: captainShares 2, crewShares 1, and a team of one captain plus two crew
                // gives a total of 2 + 1 + 1 = 4.
                captainCount += captainShares;
            }
            else
            {
                captainCount += crewShares;
            }
        }

        // Cargo is paid only when a teammate's home ship held a skull bounty or this ship was the
        // pirate king.
        if (captainCount > 0 && (skullBountyCollected || pirateKing))
        {
            int[] cargo = new int[CargoParcel.allCargoDatas.acquireableCargoCount];
            foreach (playerHP otherPlayer in otherPlayers)
            {
                float share;
                if (otherPlayer.isCaptain)
                {
                    // Fraction of the total for this player. With the numbers above, a captain
                    // gets 2 / 4 = 0.5 and each crew member 0.25.
                    share = captainShares / ((float)captainCount);
                }
                else
                {
                    share = crewShares / ((float)captainCount);
                }

                for (int i = 0; i < cargo.Length; i++)
                {
                    // Each cargo type pays 67% of this ship's cost scaled by the share. For
                    // example, a cost of 300 with share 0.5 gives 100.5, truncated to 100, or 201
                    // when doubled.
                    float cost = this.sProps.shipCost[i] * share * 0.67f;
                    if (forceAwardAll || pirateKing)
                    {
                        cost *= 2f;
                    }
                    cargo[i] = (int)cost;
                }

                // The same array is refilled for each player; every index is rewritten, so no
                // value carries over from the previous player.
                otherPlayer.pc.cmds.onlyThisUser.RpcSendCargoHaul(cargo, 7, 0, 0);
            }
        }
        //non skull bounties give king coins
        if (captainCount > 0 && !skullBountyCollected)
        {
            int[] cargo = new int[CargoParcel.allCargoDatas.acquireableCargoCount];
            //one king coin for every 5 bounty above the starting 10
            int kingcoins = (bounty - 10 - startBounty) / 5;
            if (kingcoins > 0)
            {
                foreach (playerHP otherPlayer in otherPlayers)
                {
                    // Every living teammate receives the same coin count.
                    cargo[CargoParcel.CargoItem.pirateKingCoin.CargoToIndex()] = kingcoins;
                    otherPlayer.pc.cmds.onlyThisUser.RpcSendCargoHaul(cargo, 11, 0, 0);
                }
            }
        }
        // After a pirate king is killed, the title is cleared and then re-evaluated across the
        // remaining ships.
        if (pirateKing)
        {
            GMData.GMDataScript.ClearPirateKing();
            GMData.GMDataScript.CheckPirateKingStatus();
        }
    }

    // Server
    // Distribute resources to the team that did damages
    public void GiveResourcesToAttackers(PartCost reward)
    {
        // Expedition mode only.
        if (GMData.GMDataScript.GameMode != GameModesData.GameModes.expedition)
            return;
        // Distribute resources
        HashSet<shipManager> shipManagers = new HashSet<shipManager>();
        int teamCount = 0;
        // Attackers are deduplicated by their team's flagship. Same-team, negative-team and
        // flagship-less attackers are left out, so teamCount counts distinct flagships.
        foreach (playerHP otherPlayer in damagedByPlayers)
        {
            if (!otherPlayer || otherPlayer.team == team || otherPlayer.team <= -1)
                continue;
            shipManager flagShip = GMData.GMDataScript.teamData[otherPlayer.team].GetFlagShip();
            if (flagShip && shipManagers.Add(flagShip))
            {
                teamCount += 1;
            }
        }
        if (teamCount > 0)
        {
            HashSet<int> teams = new HashSet<int>();
            int[] cargo = new int[CargoParcel.allCargoDatas.acquireableCargoCount];
            foreach (shipManager sm in shipManagers)
            {
                // Guards the teamData index against out-of-range team values.
                if (sm.team < 0 || sm.team >= GMData.GMDataScript.teamData.Length)
                    continue;
                int pieces = 0;
                if (!teams.Add(sm.team)) // We can't give resources to the same team twice
                    continue;
                int captainShares = GMData.GMDataScript.teamData[sm.team].captainShares;
                int crewShares = GMData.GMDataScript.teamData[sm.team].crewShares;
                // Same share sum as in DistributeSkullBounty: captains add captainShares and other
                // players add crewShares.
                foreach (playerHP playerHp in GMData.GMDataScript.teamData[sm.team].livingPlayers)
                {
                    if (!playerHp)
                        continue;
                    if (playerHp.isCaptain)
                    {
                        pieces += captainShares;
                    }
                    else
                    {
                        pieces += crewShares;
                    }
                }
                foreach (playerHP playerHp in GMData.GMDataScript.teamData[sm.team].livingPlayers)
                {
                    if (!playerHp)
                        continue;
                    if (playerHp.isCaptain)
                    {
                        foreach (ResourceCost resource in reward.GetResource())
                        {
                            // Integer math evaluated left to right, with a floor of 1. For
                            // example, a cost of 90, captainShares 2, teamCount 2 and pieces 4
                            // gives 180 / 2 / 4 = 22.
                            cargo[resource.resource.CargoToIndex()] =
                                Mathf.Clamp(resource.cost * captainShares / teamCount / pieces, 1, Int32.MaxValue);
                        }
                    }
                    else
                    {
                        foreach (ResourceCost resource in reward.GetResource())
                        {
                            cargo[resource.resource.CargoToIndex()] =
                                Mathf.Clamp(resource.cost * crewShares / teamCount / pieces, 1, Int32.MaxValue);
                        }
                    }
                    // Reason code 1 for attack-resource hauls, compared with 7 for skull bounty
                    // cargo and 11 for king coins.
                    playerHp.pc.cmds.onlyThisUser.RpcSendCargoHaul(cargo, 1, 0, 0);
                }
            }
        }
    }
    #endregion

    /// <summary>
    /// Sets the flag that IncreaseFirepower checks before it re-evaluates warcrime and legality.
    /// </summary>
    public void MarkDone()
    {
        done = true;
    }

    public bool IsDone()
    {
        return done;
    }

    // Tell us whether we have legal firepower
    public bool IsFirepowerLegal()
    {
        return firePowerLegal;
    }

    // Adjust for changing parts on ships
    public void IncreaseFirepower(int f)
    {
        // The total is always updated. The warcrime and legality checks are skipped until MarkDone
        // has run.
        firePower += f;
        if (!done)
            return;
        // warcrime is on while total firepower exceeds the rigidbody mass and off otherwise. For
        // example, mass 1000 with firepower 1200 turns it on.
        if (warcrime && firePower <= rb.mass)
        {
            warcrime = false;
        }
        else if (!warcrime && firePower > rb.mass)
        {
            warcrime = true;
        }
        CalculateFirepowerLegality();
    }

    /// <summary>
    /// AI ships and fortresses return before anything is reset, so they keep their previous
    /// firePowerLegal value.
    /// </summary>
    private void CalculateFirepowerLegality()
    {
        int fP = firePower;
        if (isAI || sProps.fortress)
            return;
        firePowerLegal = true;
        foreach (shipPart fireParty in firePowerParts)
        {
            if (!fireParty.alive)
                continue;
            fP -= fireParty.props.fp;
            // Parts are judged in list order against what remains after subtracting each living
            // part. Example with mass 1000 and fP 1300: a 200 part leaves 1100 and is flagged
            // illegal, then a 150 part leaves 950 and is legal, so the ship overall is illegal.
            firePowerLegal &= fireParty.firepowerLegal = fP <= rb.mass;
        }
    }

    /// <summary>
    /// Besides registering the part, this tracks the smallest single-part firepower seen so far.
    /// </summary>
    public void AddFirepowerPart(shipPart sp)
    {
        firePowerParts.Add(sp);
        if (sp.props.fp < lowestFirePower)
            lowestFirePower = sp.props.fp;
    }

    [SerializeField]
    public NetworkIdentity networkIdentity;

    public shipManager master;

    public ShipEnteredCellCallback shipEnteredCellEventHandler;
    [NonSerialized] public bool starterShip;

    public Vector2Int currentCell;
    public bool escorting;
    public ulong originalCreator;
    public bool playerFortress;
    public bool captainSpawningIn;
    [NonSerialized] public bool cleanedUp;

    public bool serverDistributed;
    private bool enteredACell;
    public shipProps.ShipDefeatedEvent shipDestroyedCallback;

    private bool extracted;
    [NonSerialized] public bool doNotAutoTarget;
    public bool rebuildingShip;
    private int firePower;
    private int captainAimableFirepower;
    private int startFirepower;

    public void IncreaseCaptainAimableFirepower(int f)
    {
        captainAimableFirepower += f;
        // The bonus starts above 3000. For example, 6000 gives (3000 / 10000) / 3 = 0.1, and
        // anything up to 3000 gives 0.
        accuracyMultiplier = Mathf.Max((captainAimableFirepower - 3000) / 10000f, 0) / 3f;
    }

    [NonSerialized] public int livingParts;

    [SerializeField] public int qualityLevel;
    public float submersibleBuoyancy;
    private bool done;
    public bool doNotCleanUp;
    private bool lodsDone;
    private int shipArrayIndex;
    private int shipArrayLength;
    private shipManager[] shipArray;
    private float speedBoost;
    private bool warcrime;
    private Vector3 normalizedVelocity;

    [SerializeField] private float ballastTorqueReduction;
    [NonSerialized] public bool hideBlip;
    public float unliftedWeight;
    public Vector3 localAngularVelocity;
    public Vector3 localVelocity;
    public Vector3 localUp;
    public float worldYVelocity;
    public Vector3 worldRight;
    private float shipMass;
    /// <summary>
    /// Counts maintained elsewhere; not changed by this code.
    /// </summary>
    [NonSerialized] public int BalCt; // Number of functional ballasts
    public int pressureMax;
    public int pressureReq;
    public int cargoWeight;
    private Vector3 worldCOM;
    private Vector3 fThrustTorque;

    /// <summary>
    /// Creates per-ship copies of the first part material and its colour and specular textures, so
    /// recolouring this ship's palette does not alter the shared assets. The copy replaces slots 0,
    /// 2, 5 and 10, so partMaterials needs at least 11 entries.
    /// </summary>
    private void Awake()
    {
        preCombines = new PreCombine[partMaterials.Length];
        if (GMData.GMDataScript)
        {
            GMData.GMDataScript.allAirships.Add(this);
        }
        else
        {
            Debug.Log("Did not detect game manager");
        }

        // The blip object is active only on client instances.
        sProps.blip.SetActive(isClient);

        rb.maxAngularVelocity = 1f;
        // airSpace is squared in place, so after Awake the field holds the square of the
        // configured value.
        airSpace *= airSpace;
        colorPallete = (Texture2D)Instantiate(partMaterials[0].mainTexture);
        specularPallete = (Texture2D)Instantiate(partMaterials[0].GetTexture("_SpecularTex"));
        Material tempMat = new Material(partMaterials[0]);
        universalPartMaterial = new Material(universalPartMaterial);

        tempMat.mainTexture = colorPallete;
        universalPartMaterial.mainTexture = colorPallete;
        tempMat.SetTexture("_SpecularTex", specularPallete);
        universalPartMaterial.SetTexture("_SpecularTex", specularPallete);

        partMaterials[0] = tempMat;
        partMaterials[2] = tempMat;
        partMaterials[5] = tempMat;
        partMaterials[10] = tempMat;
        
        for (int j = 0; j < preCombines.Length; j++)
        {
            preCombines[j] = new PreCombine();
        }

        // Scales the second detail distance by the global LOD bias, once per ship.
        squareDetailDistances[1] *= QualitySettings.lodBias;

        MakeMapMarker();
    }

    [SerializeField]  private GameObject mapMarkerPrefab;
    [SerializeField]  private GameObject skullBountyMapMarkerPrefab;

    private Renderer mapMarkerSprite;

    private Transform mapMarkerTransform;

    /// <summary>
    /// Creates the map marker only if none exists. It starts inactive and DecideToShowMarker then
    /// decides whether to show it.
    /// </summary>
    private void MakeMapMarker()
    {
        if (!mapMarkerTransform)
        {
            mapMarkerTransform = Instantiate(mapMarkerPrefab).transform;
            mapMarkerSprite = mapMarkerTransform.GetComponent<Renderer>();
            PositionMapMarker();
            mapMarkerTransform.gameObject.SetActive(false);
            PaintMapMarker();
            DecideToShowMarker();
        }
    }

    public int showMapMarker;
    private bool eligableToShowMarker;
    private bool showingMarker;
    private int desiredPower;
    private GameModesData.GameModes gameMode;

    private void Start()
    {
        pressureReq = 0;

        if (GMData.GMDataScript)
        {
            // The cached mode is what PlaceBounties and DamageByPlayer check, so those methods
            // assume Start has already run.
            gameMode = GMData.GMDataScript.GameMode;
            altSoftCap = GMData.GMDataScript.ceilingStart;
        }
        else
        {
            Debug.Log("Did not detect game manager");
        }

        if (isAI && isServer)
        {
            team = team;
        }

        TryShowBlip();
        // On instances that are not clients, collisions and local simulation are switched off.
        if (!isClient)
        {
            rb.detectCollisions = false;
            simulate = false;
        }

        // When bounties are disabled, targeting aggression is forced to aggressive.
        if (!GMData.GMDataScript.allowBounties)
        {
            targetingAggression = TargetingAggression.aggressive;
        }
    }

    [SerializeField] private LODGroup lodgroup;

    public int [] combineTypes;
    public MeshFilter[] combineMFs;
    public Renderer[] combineRends;
    public Material universalPartMaterial;
    private int meshGroup;

    [SerializeField] private Material[] materialSwapOptions;

    [NonSerialized] public bool doRebuildCombines;
    [NonSerialized] public bool doReshadeCombines;

    private float ramDamage;
    public bool hasTeleported;
    public bool canFastTravel;
    private bool sailingShip;

    public Texture2D colorPallete;
    public Texture2D specularPallete;

    public AudioSource autoRepairSound;
    public AudioSource engineDestroyedSound;

    [NonSerialized] public bool rejectBounties;

    [NonSerialized] public playerHP lastDamagedBy;
    [NonSerialized] public playerHP trueLastDamagedBy;
    private int francisDrakeProgress;

    private CellData currentCellData;

    #region Ship Spawning
    /// <summary>
    /// A ship carrying a bounty or spawned in a faction always blocks extraction. Otherwise only
    /// timeLastDamaged moves and the extraction timer is left unchanged.
    /// </summary>
    public void SetRecentlyDamaged(float time, bool preventExtraction)
    {
        preventExtraction |= (bounty > 0 || spawnedInFaction != 0UL);
        if (preventExtraction)
        {
            timeLastDamaged = timeLastDamagedExtract = time;
            return;
        }
        timeLastDamaged = time;
    }
    #endregion

    /// <summary>
    /// Thin wrapper over the serialized _isAI field.
    /// </summary>
    public bool isAI
    {
        get
        {
            return _isAI;
        }
        set
        {
            _isAI = value;
        }
    }

    /// <summary>
    /// Keeps the local capacitor count in step with the shipProps registration; calls to Add and
    /// Remove must be paired.
    /// </summary>
    public void AddCapacitor(Capacitor c)
    {
        capacitorCount++;
        sProps.AddCapacitor(c);
    }

    public void RemoveCapacitor(Capacitor c)
    {
        capacitorCount--;
        sProps.RemoveCapacitor(c);
    }
    
    /// <summary>
    /// lastDamagedBy ignores players on the ship's spawn team, while trueLastDamagedBy records
    /// every hitter. Only non-allied hits are recorded as attacks.
    /// </summary>
    public void DamageByPlayer(playerHP php)
    {
        if(php.team != spawnedOnTeam)
            lastDamagedBy = php;

        trueLastDamagedBy = php;
        if (!GMData.GMDataScript.AreTeamsAllied(php.team, team))
        {
            GMData.GameTeamData myData = GMData.GMDataScript.teamData[team];
            GMData.GameTeamData theirData = GMData.GMDataScript.teamData[php.team];
            myData.attackedByTeams[php.team] = true;
            damagedByPlayers.Add(php);

            //only enqueue for bounty if it doesnt challenge the influence by the owned faction
            //of the spawned in cell. this means their influence remains unchallenged
            //and the player will still be attacked by those factions
            var cd = CellManager.cellManager.GetCellData(currentCell);
            // Bounty is only applied when the attacker's clan is not the main influencer of this
            // cell. For cells owned by the attacker's faction, the attack is recorded without a
            // bounty.
            if (!cd || cd.mainInfluencer == null || cd.mainInfluencer.factionID != theirData.clanID)
            {
                if (isServer && gameMode == GameModesData.GameModes.expedition)
                {
                    // Do bounties
                    foreach (shipManager sm in theirData.shipManagers)
                    {
                        // damagedByShips.Add deduplicates, so each attacking team ship gains 5 at
                        // most once per victim. Nothing is added if this ship is already defeated
                        // or has ever had a bounty.
                        if (damagedByShips.Add(sm) && !sProps.defeated && !everHadABounty)
                        {
                            if (sm.IncreaseBounty(5))
                                sm.RpcSetBounty(sm.bounty, 0);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Removes only players. damagedByShips and bounties already placed are kept.
    /// </summary>
    public void AbsolvePlayers(HashSet<playerHP> players)
    {
        foreach (playerHP player in players)
        {
            damagedByPlayers.Remove(player);
            if (lastDamagedBy == player)
                lastDamagedBy = null;
        }
    }

    /// <summary>
    /// Setting the same value is a no-op. On a real change it notifies GMData with the new and old
    /// team, refreshes the blip and living AI turret dummies, and on the server broadcasts the new
    /// team.
    /// </summary>
    public int team
    {
        get => _team;
        set
        {
            if (_team == value)
                return;
            // The old team is read before _team is overwritten, so GMData gets the correct
            // previous value.
            int last = team;
            _team = value;
            if (GMData.GMDataScript.matchStarted)
                ignoreTeamDamage = true;

            GMData.GMDataScript.ChangeShipTeam(this, value, last);
            TryShowBlip();
            foreach (turret t in sProps.turrets)
            {
                if (!t || !t.isAI || !t.sp.alive)
                    continue;
                t.UpdateDummyAppearance();
            }
            if (isServer)
                commands.cmds.RpcFirstSetShipTeam(gameObject, team);
        }
    }

    // Movement variables

    public GameObject pilot;
    public bool dontDespawnForSoloTransition;
    public float fThrustForce;

    public float turnTime;
    public Vector3 CoL;

    public Vector3 bonusThrustPercent;
    public Vector3 thrustPercent;
    public Vector3 limitedThrust;
    public Vector3 totalThrust;
    public float maxThrust;
    public float maxBonusThrust;
    /// <summary>
    /// Constant cap on the thrust fraction, shared by every instance.
    /// </summary>
    public const float maxThrustPercent = 0.36f;
    private float plunge;
    private Vector3 worldSpaceBalloonPos;
    private float plungeForce;

    private Vector3 f; // Used for multiple items in force calculations
    private float qthrust;
    private Vector3 sThrustTorque;
    private float sThrustForce;
    private Vector3 uThrustTorque;
    private float uThrustForce;
    private float absAvgSpd;
    [SerializeField] private Vector3 centerOfThrust;
    private float plainThrust;

    public float playerInputFThrust;
    public float playerInputVTurn;
    public float playerInputULift;
    public bool playerInputFirePort;
    public bool playerInputFireStarboard;
    public bool playerInputFireAft;
    public bool playerInputFireForward;

    public bool slavedControls;

    public float efficiency;

    /// <summary>
    /// Each broadside has an owning object and a fire flag, all replicated as SyncVars.
    /// </summary>
    [SyncVar]
    public GameObject portOwner;

    [SyncVar]
    public bool firePort;

    [SyncVar]
    public GameObject starboardOwner;

    [SyncVar]
    public bool fireStarboard;

    [SyncVar]
    public GameObject aftOwner;

    [SyncVar]
    public bool fireAft;

    [SyncVar]
    public GameObject forwardOwner;

    [SyncVar]
    public bool fireForward;

    public bool tiltControls;
    public bool maintainAltitude;
    public float altitudeMaintainLift;
    public float startDragLinear;
    public float startDragAngular;
    private float startMass;

    public int capacitorCount;
    public int capacitorPressure;
    public uint availableCapcitorPressure;
    public shipProps sProps;

    /// <summary>
    /// Delegates registered by parts; invoked elsewhere to query or supply capacitor pressure.
    /// </summary>
    public GetCapacitorPressure getCapacitorPressure;
    public GiveCapacitorPressure giveCapacitorPressure;
    private GetPressureDraw getPressureDraw;
    private FinalizeParts finalizeParts;
    public disabledStatus shipState;

    public AutoPilot aiBrain;

    public int aiGunners;
    public bool airship;
    public bool landship;
    public bool waterCraft;
    [SerializeField] private AnimationCurve angularDragCoefficientCurve;
    public float rammingCD;
    public int partCount;
    public AudioSource creek;
    public AudioSource engineHuff;
    public AudioSource propSpin;
    public AudioSource jointConnectSound;
    public AudioSource jointDisconnectSound;
    public AudioSource tireLoop;
    public WeaponAudio[] WeaponAudios;

    public ShipRebuildStartedServerCallback shipRebuildFinished;
    private bool buffed;
    [NonSerialized] public bool siegeShip;
    [NonSerialized] public bool siegeFort;
    [NonSerialized] public int slaveDepth;
    private float sendStateTimer;

    /// <summary>
    /// Sized in Awake to one PreCombine per part material slot.
    /// </summary>
    private PreCombine[] preCombines;

    public bool combinesComplete;
    public FinalizeParts CombinesCompleteEvent;
    private float lastCheckedMass;

    public Vector3 wind;
    private float downForce;
    public ApplyThrustsCallback applyThrustsCallback;
    public ApplyThrustsCallback applyPostLimitThrustsCallback;

    public int buffEffect;
    public int special;
    private float superSubmergeTimer;
}
