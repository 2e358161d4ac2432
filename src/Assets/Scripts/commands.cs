/*
 * Relays ship-part interactions, siege and reward messages, and all part damage between clients
 * and the server, using UNet Commands (run on the server) and ClientRpcs (run on every client).
 * Most interactions follow one pattern: the issuing client acts locally, the Command repeats the
 * action on the server and broadcasts an Rpc, and isServer/isLocalPlayer guards keep the host and
 * the issuing client from applying it a second time. Client-side damage helpers push the firing
 * projectile onto the shared projectiles list (counted by projInList) before sending a damage
 * Command. The server side scales damage by clan power, builds per-part damage arrays and ends in
 * DamagePart, which clamps hp, kills orphaned parts and syncs hit points through RpcDamagePart.
 * MatchDamageToProjectile and the lethal branch of DamagePart take entries off the head of that
 * list.
 */
using System.Collections.Generic;
using UnityEngine.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;

/// <summary>
/// Facilitates client-server communications where the server is the truth
/// </summary>
public partial class commands : NetworkBehaviour {
    /// <summary>
    /// Finishes a siege wave on clients
    /// </summary>
    [ClientRpc]
    public void RpcFinishSiegeWave(GameObject fort, ushort p, int waveCompleted) {
        // The fort may already be gone on this client by the time the Rpc arrives, so a null
        // reference ends the call before the part lookup.
        if (!fort)
            return;
        // p is a part number on the fort ship, resolved through GetPartFromShip, and that part
        // must carry a SiegeStarter.
        GetPartFromShip(fort, p).GetComponent<SiegeStarter>().FinishWaveClient(waveCompleted);
    }
    /// <summary>
    /// Success Message for something siege-related
    /// </summary>
    [ClientRpc]
    public void RpcJoinSiegeWaveSuccess() {
        ChatManager.chatManager.AddMessage("Your crew has joined the siege and will receive a share of the rewards.", null);
    }
    /// <summary>
    /// Sync siege status for the given ship. 
    /// </summary>
    [ClientRpc]
    public void RpcSyncSiegeShip(GameObject ship) {
        // No null guard here, unlike the other siege Rpcs, so the ship object must exist on every
        // client that receives this.
        ship.GetComponent<shipManager>().DesignateSiegeShip();
    }
    /// <summary>
    /// Applies the activation on the server with ForceActivate and then rebroadcasts it;
    /// RpcActivate skips the server so a host does not activate twice.
    /// </summary>
    [Command]
    public void CmdActivate(GameObject ship, ushort p) {
        // ForceActivate receives this commands object, while the FromClient Rpc path calls
        // Activate(pc) instead.
        GetPartFromShip(ship,p).GetComponent<Activatable>().ForceActivate(this);
        RpcActivate(ship,p);
    }
    [Command]
    public void CmdActivateFromClient(GameObject ship, ushort p) {
        // The server always uses ForceActivate here, even though the clients that receive the
        // rebroadcast use Activate.
        GetPartFromShip(ship,p).GetComponent<Activatable>().ForceActivate(this);
        RpcActivateFromClient(ship, p);
    }
    [ClientRpc]
    public void RpcActivate(GameObject ship, ushort p) {
        // The host already ran ForceActivate inside CmdActivate, so only pure clients apply it
        // here.
        if (!isServer)
            GetPartFromShip(ship, p).GetComponent<Activatable>().ForceActivate(this);
    }
    [ClientRpc]
    public void RpcActivateFromClient(GameObject ship, ushort p) {
        // The issuing client is skipped because it activated the part locally before sending
        // CmdActivateFromClient.
        if (!isLocalPlayer)
            GetPartFromShip(ship, p).GetComponent<Activatable>().Activate(pc);
    }

    [Command]
    public void CmdActivateGyro(GameObject ship, ushort p) {
        // On a host whose own player sent the command, isLocalPlayer is true, so neither the
        // server activation nor the broadcast happens; that player has already activated locally.
        if (!isLocalPlayer) {
            GetPartFromShip(ship, p).GetComponent<Activatable>().Activate(pc);
            RpcActivateGyro(ship, p);
        }
    }
    
    [ClientRpc]
    public void RpcActivateGyro(GameObject ship, ushort p) {
        // Skips the server, which activated in CmdActivateGyro, and the issuing client, which
        // activated locally.
        if (!isServer && !isLocalPlayer)
            GetPartFromShip(ship, p).GetComponent<Activatable>().ForceActivate(this);
    }
    /// <summary>
    /// Server-side arbitration of who may hold a control station on a ship that can have several of
    /// them.
    /// </summary>
    [Command]
    public void CmdWheelMountRequest(GameObject ship, ushort p) {
        controlStation panel = GetPartFromShip(ship, p).GetComponent<controlStation>();
        // If PvP is not allowed between the ship's team and pc.hpModule.team, the request is
        // dropped silently and no Rpc is sent.
        if (!GMData.GMDataScript.AllowPvP(panel.sm.team, pc.hpModule.team))
            return;
        // Only a captain whose team matches the ship's spawnedOnTeam counts as owner, so a captain
        // of a ship captured by another team does not.
        bool isOwner = pc.hpModule.isCaptain && pc.hpModule.team == panel.sm.spawnedOnTeam;
        bool canMount = true;
        // Checks every station on the ship, not just the requested one, because only one active
        // station may be held at a time.
        foreach (controlStation b in panel.sm.sProps.controlStations) {
            if (b.isActive && b.sp.alive) {
                // The owner evicts each current user: clients are told first through
                // RpcForceDismountWheel, then the server dismounts its own copy.
                if (isOwner){
                    RpcForceDismountWheel(ship, b.sp.partNum, b.user?b.user.gameObject:null);
                    b.RemoteDismount(b.user);
                } else {
                    // A non-owner who finds any active station with a living part gives up at
                    // once, with no Rpc sent to the requester.
                    canMount = false;
                    return;
                }
            }
        }
        // An owner always mounts after the evictions above; anyone else mounts only if the
        // requested panel is free.
        if ((!panel.isActive && canMount) || isOwner) {
            // A local player on the host mounts through RpcMountWheel, which calls Mount on its
            // side, so RemoteMount is only needed for remote players.
            if (!pc.isLocalPlayer)
                panel.RemoteMount(pc);
            // Mounting a station on a ship whose current team differs from the mounter's adds a
            // scoreboard entry with category 3 and a value of -5000.
            if (panel.sm.team != pc.hpModule.team)
                GMData.GMDataScript.AddScoreboardEntry(gameObject,scp,null,3,-5000);
            RpcMountWheel(ship,p);
        }
    }
    [Command]
    public void CmdWheelDismount(GameObject ship, ushort p, GameObject player) {
        controlStation panel = GetPartFromShip(ship, p).GetComponent<controlStation>();
        // A null player is passed on as a null playercontrol so that RemoteDismount still runs for
        // a station whose user has left.
        panel.RemoteDismount(player?player.GetComponent<playercontrol>():null);
        RpcDismountWheel(ship, p, player);
    }
    // RpcDismountWheel is insufficient for shared links, since the link owner is always a server
    // must catch all cases
    [ClientRpc]
    public void RpcForceDismountWheel(GameObject ship, ushort p, GameObject player) {
        controlStation panel = GetPartFromShip(ship, p).GetComponent<controlStation>();
        // The evicted player's own client needs a full local Dismount; every other client only
        // updates the remote view of the station.
        if (player == playercontrol.localPC.gameObject)
            panel.Dismount();
        else
            panel.RemoteDismount(player?player.GetComponent<playercontrol>():null);
    }
    [ClientRpc]
    public void RpcDismountWheel(GameObject ship, ushort p, GameObject player) {
        // Returns quietly if the ship has already been removed on this client.
        if (!ship)
            return;
        controlStation panel = GetPartFromShip(ship, p).GetComponent<controlStation>();
        // The dismounting player has already dismounted locally, so only the other clients update.
        if (player != playercontrol.localPC.gameObject)
            panel.RemoteDismount(player?player.GetComponent<playercontrol>():null);
    }
    [ClientRpc]
    public void RpcMountWheel(GameObject ship, ushort p) {
        if (!ship)
            return;
        controlStation panel = GetPartFromShip(ship, p).GetComponent<controlStation>();
        // isLocalPlayer belongs to this commands object, so the client that owns it mounts with
        // its own gameObject and the rest show it as a remote mount.
        if (isLocalPlayer)
            panel.Mount(gameObject);
        else
            panel.RemoteMount(pc);
    }
    [ClientRpc]
    public void RpcSyncWellPressure(GameObject ship, ushort pnum, int p) {
        // Overwrites the capacitor's stored pressure with the server's value; no change is
        // computed here.
        GetPartFromShip(ship, pnum).GetComponent<Capacitor>().pressureStored = p;
    }
    /// <summary>
    /// The three magnetic drive Command/Rpc pairs share one rule: the server applies the step
    /// unless it is the issuer's own host, and clients apply it unless they are the server or the
    /// issuer.
    /// </summary>
    [Command]
    public void CmdEndMagDriveCharge(GameObject ship, ushort pnum) {
        if(!isLocalPlayer)
            GetPartFromShip(ship, pnum).GetComponent<MagneticDrive>().EndDischarge();
        RpcEndMagDriveCharge(ship, pnum);
    }
    [ClientRpc]
    public void RpcEndMagDriveCharge(GameObject ship, ushort pnum) {
        // Skipping both the server and the issuer means each machine runs EndDischarge exactly
        // once for this request.
        if (!isServer && !isLocalPlayer)
            GetPartFromShip(ship,pnum).GetComponent<MagneticDrive>().EndDischarge();
    }
    [Command]
    public void CmdStartMagDriveDischarge(GameObject ship, ushort pnum) {
        if(!isLocalPlayer)
            GetPartFromShip(ship, pnum).GetComponent<MagneticDrive>().StartDischarge();
        RpcStartMagDriveDischarge(ship, pnum);
    }
    [ClientRpc]
    public void RpcStartMagDriveDischarge(GameObject ship, ushort pnum) {
        if (!isServer && !isLocalPlayer)
            GetPartFromShip(ship,pnum).GetComponent<MagneticDrive>().StartDischarge();
    }
    /// <summary>
    /// direction travels with both the Command and the Rpc so that every machine starts the charge
    /// with the same vector.
    /// </summary>
    [Command]
    public void CmdStartMagDriveCharge(GameObject ship, ushort pnum, Vector3 direction) {
        if(!isLocalPlayer)
            GetPartFromShip(ship, pnum).GetComponent<MagneticDrive>().StartCharge(direction);
        RpcStartMagDriveCharge(ship, pnum, direction);
    }
    [ClientRpc]
    public void RpcStartMagDriveCharge(GameObject ship, ushort pnum, Vector3 direction) {
        if (!isServer && !isLocalPlayer)
            GetPartFromShip(ship,pnum).GetComponent<MagneticDrive>().StartCharge(direction);
    }
    
    [Command]
    public void CmdRequestMatchTimeUpdate() {
        // The reply goes out through onlyThisUser and carries the server's current matchTime.
        onlyThisUser.RpcRequestMatchTimeUpdate(GMData.GMDataScript.matchTime);
    }
    [ClientRpc]
    public void RpcRequestMatchTimeUpdate(float t) {
        GMData.GMDataScript.UpdateMatchTime(t);
    }
    /// <summary>
    /// Runs on the clients to show the kill popup and advance quest challenges; special selects
    /// extra challenges (1 only with a ghost buff, 2, and 5, 6 or 7 for the three meat variants).
    /// </summary>
    [ClientRpc]
    public void RpcShipDestroyedReward(int bounty, GameObject sm, int special) {
        QuestManager qm = QuestManager.qm;

        if (bounty>0) {
            UI_HUDManager.HUDCanvas.QuestCompletePopup("Enemy Ship Defeated", bounty.ToString() + " gold", "Extract to Claim");
            if (sm) {
                // These ghost challenges need sm to still exist so that its buffEffect can be
                // read.
                if (sm.GetComponent<shipManager>().buffEffect == shipManager.BuffEffecs.ghost) {
                    qm.AdvanceChallenge(QuestManager.Challenge.ghostShipHunter, 1);
                    qm.AdvanceChallenge(QuestManager.Challenge.dailyMediumGhostShipDefeated, 1);
                    qm.AdvanceChallenge(QuestManager.Challenge.spookeningMatchPlayed, 1);
                    if (special == 1) {
                        qm.AdvanceChallenge(QuestManager.Challenge.dutchmanDestroyer, 1);
                        qm.AdvanceChallenge(QuestManager.Challenge.achGhostShipDestroyed, 1);
                    }
                }
                if (special == 2) {
                    qm.AdvanceChallenge(QuestManager.Challenge.sharksDefeated, 1);
                    qm.AdvanceChallenge(QuestManager.Challenge.achMechalodonKill, 1);
                }
                // The single-bounty thresholds stack: a bounty of 17 advances the easy and medium
                // challenges but not the hard one, and they are skipped entirely if sm is null.
                if (bounty >= 10) {
                    qm.AdvanceChallenge(QuestManager.Challenge.dailyEasySingleBountyCollect, 1);
                }
                if (bounty >= 15) {
                    qm.AdvanceChallenge(QuestManager.Challenge.dailyMediumSingleBountyCollect, 1);
                }
                if (bounty >= 20) {
                    qm.AdvanceChallenge(QuestManager.Challenge.dailyHardSingleBountyCollect, 1);
                }
            }
            // pirateKing needs both this kill's bounty and the bounty on pc.originalHomeShip to be
            // at least 50.
            if (bounty >= 50) {
                if (pc.originalHomeShip && pc.originalHomeShip.GetComponent<shipManager>().bounty >= 50)
                    qm.AdvanceChallenge(QuestManager.Challenge.pirateKing, 1);
            }
            qm.AdvanceChallenge(QuestManager.Challenge.achPirateHunter, 1);
        }
        else
            UI_HUDManager.HUDCanvas.QuestCompletePopup("Enemy Ship Defeated", "pride and accomplishment", string.Empty);
        // The meat branches are checked outside the bounty test, so they also apply to kills that
        // award no gold.
        if (special == 5) {
            qm.AdvanceChallenge(QuestManager.Challenge.beatAnyMeat, 1);
            qm.AdvanceChallenge(QuestManager.Challenge.defeatVanillaMeat, 1);
            // The variant's own challenge is advanced before this check, so the kill that finishes
            // the last variant also advances allMeatBeat; the single & evaluates all three
            // IsChallengeComplete calls.
            if (qm.IsChallengeComplete(QuestManager.Challenge.defeatTaintedMeat) &
                        qm.IsChallengeComplete(QuestManager.Challenge.defeatUnstableMeat) &
                        qm.IsChallengeComplete(QuestManager.Challenge.defeatVanillaMeat)) {
                qm.AdvanceChallenge(QuestManager.Challenge.allMeatBeat, 1);
            }
        }
        else if (special == 6) {
            qm.AdvanceChallenge(QuestManager.Challenge.beatAnyMeat, 1);
            qm.AdvanceChallenge(QuestManager.Challenge.defeatUnstableMeat, 1);
            if (qm.IsChallengeComplete(QuestManager.Challenge.defeatTaintedMeat) &
                        qm.IsChallengeComplete(QuestManager.Challenge.defeatUnstableMeat) &
                        qm.IsChallengeComplete(QuestManager.Challenge.defeatVanillaMeat)) {
                qm.AdvanceChallenge(QuestManager.Challenge.allMeatBeat, 1);
            }
        }
        else if (special == 7) {
            qm.AdvanceChallenge(QuestManager.Challenge.beatAnyMeat, 1);
            qm.AdvanceChallenge(QuestManager.Challenge.defeatTaintedMeat, 1);
            if (qm.IsChallengeComplete(QuestManager.Challenge.defeatTaintedMeat) &
                        qm.IsChallengeComplete(QuestManager.Challenge.defeatUnstableMeat) &
                        qm.IsChallengeComplete(QuestManager.Challenge.defeatVanillaMeat)) {
                qm.AdvanceChallenge(QuestManager.Challenge.allMeatBeat, 1);
            }
        }
    }

    [ClientRpc]
    public void RpcCallLightning(Vector3 p) {
        // The host returns early, so only pure clients show the strike.
        if (isServer)
            return;
        
        // The position is passed through ApplyCellShift before the strike is shown.
        p = ApplyCellShift( p);
        GMData.GMDataScript.LightningStrike(p);
    }

    [ClientRpc]
    public void RpcServerDamagePlayer(int damage, GameObject target) {
        // The host skips the subtraction, so only pure clients lower hp here.
        if(!isServer)
            target.GetComponent<playerHP>().hp -= damage;
    }

    /// <summary>
    /// Sends the same dmg to every engine and capacitor on the ship as one batch.
    /// </summary>
    public void DamageShipEngines(GameObject ship, int dmg) {
        shipManager s = ship.GetComponent<shipManager>();
        // The array is sized from engineCount plus capacitorCount, so the two loops below must not
        // yield more parts than that or the writes overflow it.
        shipPart[] parts = new shipPart[s.sProps.engineCount + s.capacitorCount]; //max
        int[] damages = new int[parts.Length];

        int cliv = 0;
        foreach (engine p in s.sProps.engines) {
            parts[cliv] = p.partData;
            // Negative dmg is clamped to 0, so this path can never repair; for example a dmg of
            // -20 becomes 0 for every part.
            damages[cliv++] = Mathf.Clamp(dmg,0,int.MaxValue);
        }
        foreach (Capacitor p in s.sProps.capacitors) {
            parts[cliv] = p.partData;
            damages[cliv++] = Mathf.Clamp(dmg,0,int.MaxValue);
        }

        // A ship with no engines and no capacitors sends nothing.
        if (cliv > 0)
            DamageManyParts(parts, damages);
    }

    public void DamagePartWithProjectile(shipPart target, int damage, projectile p, bool increasesGriefScore = true) {
        // Auxiliary instances do not track projectiles, so projectiles and projInList stay
        // unchanged for them.
        if (!auxiliary) {
            projectiles.Add(p);
            projInList++;
        }
        // The damage is packed into a DamageMessage by the target part and unpacked on the server
        // by the Cmd.
        if (increasesGriefScore)
            CmdDamageStandalonePart(target.GetDamageMessage(damage));
        else
            CmdDamageStandalonePartNoGrief(target.GetDamageMessage(damage));
    }

    public void DamagePartsWithProjectile(GameObject ship, int[] targets, projectile p) {
        if (!auxiliary) {
            projectiles.Add(p);
            projInList++;
        }
        // The server receives the firing ship and p.shipWideId instead of a damage number, so it
        // can look up the projectile and compute the damage itself.
        CmdDamageManyPartsWithProjectile(ship, targets, p.c.sp.sm.gameObject, p.shipWideId);
    }

    /// <summary>
    /// p defaults to null, and the value queued here is whatever p is.
    /// </summary>
    public void DamagePartsWithProjectile(GameObject ship, int[] targets, int damage, int pen, projectile p = null) {
        if (!auxiliary) {
            projectiles.Add(p);
            projInList++;
        }
        CmdDamageManyParts(ship, targets, damage, pen);
    }

    /// <summary>
    /// Pairs a damage result with the oldest queued projectile (index 0), so results must be
    /// matched in the order projectiles were queued.
    /// </summary>
    public void MatchDamageToProjectile(shipPart p, int damage, bool removeFromList = true) {
        if (!auxiliary) {
            if (projInList > 0) {
                // Challenges are only advanced for damage on non-standalone parts of another
                // team's ship; the bool tells whether this hit kills the part.
                if(!p.standalone && p.sm.team != pc.hpModule.team)
                    projectiles[0].AdvanceChallenges(p, p.hp - damage <= 0);
                // DamagePart passes false for each orphaned child so that one projectile can be
                // credited with every child, then removes the head itself once.
                if (removeFromList) {
                    projectiles.RemoveAt(0);
                    projInList--;
                }
            }
        }
    }

    /// <summary>
    /// Damages a standalone shippart, which includes symmetry nodes
    /// </summary>
    [Command]
    public void CmdDamageStandalonePart(shipPart.DamageMessage dm) {
        // The damage amount travels inside the hash; a negative value means repair and changes
        // which part GetPartFromHash returns.
        int damage = damageManager.GetDamageFromHash(dm.damageHash);
        shipPart p = dm.ship.GetComponent<shipProps>().GetPartFromHash(dm.damageHash, damage < 0);

        // Clan scaling only applies to a human-crewed victim when this object is not auxiliary and
        // pc is set.
        if (!auxiliary && pc && !p.sm.isAI) {
            /**
                Force Field allows attacks against enemy ships of different clans to do less damage overall. Attacking friendly players is unaffected.
                */
            GMData.GameTeamData otherTD = GMData.GMDataScript.teamData[p.sm.team];
            GMData.GameTeamData localTD = GMData.GMDataScript.teamData[pc.hpModule.team];
            // Positive damage between two different nonzero clans is scaled by relative clan
            // power.
            if (otherTD.clanID != localTD.clanID && otherTD.clanID != 0 && localTD.clanID != 0 && damage > 0) {

                //the normal attack power
                int teamPower = otherTD.clanData.teamPower;

                //attackers attack power, modified by the force shield
                int localPower = localTD.clanData.teamPower;

                //report my allies power and update my own local teampower based on force fields
                HashSet<GMData.ClanData> friendlyForce = new HashSet<GMData.ClanData>();
                friendlyForce.Add(localTD.clanData);
                HashSet<GMData.ClanData> hostileVictim = new HashSet<GMData.ClanData>();
                hostileVictim.Add(otherTD.clanData);
                // Both SumPowers calls accumulate into the same ref totals: first with the victim
                // clan (flag true), then with the attacking clan (flag false).
                otherTD.clanData.SumPowers(hostileVictim, ref teamPower, friendlyForce, ref localPower, true);
                localTD.clanData.SumPowers(hostileVictim, ref teamPower, friendlyForce, ref localPower, false);
                int multiplier = damageManager.GetDamageMultiplier(localPower, teamPower);
                // The multiplier is a percentage with integer division; 50 damage at a multiplier
                // of 80 becomes 40.
                damage = (damage * multiplier) / 100;
            }
            else if (otherTD.clanID != 0 && localTD.clanID != otherTD.clanID && damage < 0) {
                // Repairing a ship of another clan works at a third of the strength: -30 becomes
                // -990/100, which C# truncates to -9; a repairer with no clan is included as long
                // as the ship's clan is nonzero.
                damage = (damage * 33) / 100;
            }
        }
        // DamagePart may still clamp this value or reduce it to zero.
        DamagePart(p, damage);
        if (!p.standalone && !auxiliary) {
            
            // Category 3 is used only when the ship is both spawned on and currently on pc's team;
            // repairs use category 1 in both cases.
            if (!(((p.sm.spawnedOnTeam == pc.hpModule.team) && (p.sm.team == pc.hpModule.team))))
                GMData.GMDataScript.AddScoreboardEntry(gameObject,scp,p.gameObject,damage<0?1:0,damage);
            else
                GMData.GMDataScript.AddScoreboardEntry(gameObject,scp,p.gameObject,damage<0?1:3,damage);
        }
        // The clan damage total receives the scaled damage before the clamping and zeroing inside
        // DamagePart.
        if (pc && !auxiliary) {
            if (!p.sm.isAI && damage > 0) {
                GMData.GameTeamData otherTD = GMData.GMDataScript.teamData[p.sm.team];
                GMData.GameTeamData localTD = GMData.GMDataScript.teamData[pc.hpModule.team];
                if (otherTD.clanID != localTD.clanID && otherTD.clanID != 0 && localTD.clanID != 0) {
                    localTD.clanData.AddDamageDealt(damage, otherTD.clanData);
                }
            }
        }
    }

    /// <summary>
    /// Duplicate of CmdDamageStandalonePart except it won't count against the player's griefing score
    /// </summary>
    [Command]
    public void CmdDamageStandalonePartNoGrief(shipPart.DamageMessage dm) {
        // Apart from the griefing score, this differs from CmdDamageStandalonePart in three ways:
        // there is no damage > 0 requirement on the clan multiplier, there is no one-third repair
        // rule, and there is no scoreboard entry for the player's own team.
        int damage = damageManager.GetDamageFromHash(dm.damageHash);
        shipPart p = dm.ship.GetComponent<shipProps>().GetPartFromHash(dm.damageHash, damage < 0);
        
        if (!auxiliary && pc && !p.sm.isAI) {
            /**
                Force Field allows attacks against enemy ships of different clans to do less damage overall. Attacking friendly players is unaffected.
                */
            GMData.GameTeamData otherTD = GMData.GMDataScript.teamData[p.sm.team];
            GMData.GameTeamData localTD = GMData.GMDataScript.teamData[pc.hpModule.team];
            // Without a damage > 0 test, repairs on another clan's ship are also scaled by the
            // power multiplier.
            if (otherTD.clanID != localTD.clanID && otherTD.clanID != 0 && localTD.clanID != 0) {

                //the normal attack power
                int teamPower = otherTD.clanData.teamPower;

                //attackers attack power, modified by the force shield
                int localPower = localTD.clanData.teamPower;

                //report my allies power and update my own local teampower based on force fields
                HashSet<GMData.ClanData> friendlyForce = new HashSet<GMData.ClanData>();
                friendlyForce.Add(localTD.clanData);
                HashSet<GMData.ClanData> hostileVictim = new HashSet<GMData.ClanData>();
                hostileVictim.Add(otherTD.clanData);
                otherTD.clanData.SumPowers(hostileVictim, ref teamPower, friendlyForce, ref localPower, true);
                localTD.clanData.SumPowers(hostileVictim, ref teamPower, friendlyForce, ref localPower, false);
                int multiplier = damageManager.GetDamageMultiplier(localPower, teamPower);
                damage = (damage * multiplier) / 100;
            }
        }

        DamagePart(p, damage);
        // pc is read here without a null test, so it must be set whenever the part is not
        // standalone and this object is not auxiliary.
        if (!p.standalone && p.sm.team != pc.hpModule.team && !auxiliary) {
            GMData.GMDataScript.AddScoreboardEntry(gameObject, scp, p.gameObject, damage < 0 ? 1 : 0, damage);
        }
        if (pc && !auxiliary) {
            if (!p.sm.isAI && damage > 0) {
                GMData.GameTeamData otherTD = GMData.GMDataScript.teamData[p.sm.team];
                GMData.GameTeamData localTD = GMData.GMDataScript.teamData[pc.hpModule.team];
                if (otherTD.clanID != localTD.clanID && otherTD.clanID != 0 && localTD.clanID != 0) {
                    localTD.clanData.AddDamageDealt(damage, otherTD.clanData);
                }
            }
        }
    }

    /// <summary>
    /// Server tells everyone to damage a list of parts which may span multiple shipmanager objects, used in multiseat
    /// </summary>
    [Command]
    private void CmdDamageManyParts(GameObject ship, int[] targets, int damage, int pen) {
        // The whole batch is rejected if any index is outside the ship's parts array; a null ship
        // skips the check and is then logged and dropped by DamageManyParts.
        if (ship && System.Array.Exists(targets, t => t < 0 || t >= ship.GetComponent<shipManager>().sProps.parts.Length))
            return;
        // When pc is missing, team 0 is used as the damager team.
        DamageManyParts(ship, targets, damage, pen, pc ? pc.hpModule.team : 0);
    }

    [Command]
    private void CmdDamageManyPartsWithProjectile(GameObject ship, int[] targets, GameObject pShip, ushort p) {
        // The part number of the firing cannon is taken from p through the ShowPart shift pair.
        fixedCannon c = GetPartFromShip(pShip, (ushort)(p<<ShowPart>>ShowPart)).GetComponent<fixedCannon>();
        if (!c) {
            Debug.LogError("Cannon not found: "+ ((ushort)(p<<ShowPart>>ShowPart)));
            return;
        }
        // The bits of p above MaskPart give the projectile's index in the cannon's pArray.
        int pid = (int)(p>>MaskPart);
        if (pid < 0 | pid >= c.pArray.Length) {
            Debug.LogError("Out of bounds pid: "+ pid);
            return;
        }
        projectile proj = c.pArray[pid];
        // A projectile that SafeToDealDamage rejects deals no damage, and its damageDealt count is
        // not raised.
        if (!proj.SafeToDealDamage()) {
            return;
        }
        if (ship && System.Array.Exists(targets, t => t < 0 || t >= ship.GetComponent<shipManager>().sProps.parts.Length))
            return;
        // Counted before the damage is applied, so the count also includes hits that DamagePart
        // later zeroes.
        proj.damageDealt ++;
        // The damager team comes from the ship that owns the cannon, not from pc.
        DamageManyParts(ship, targets, proj, c.shipMan.team);
    }

    /**
     * This is the true, internal function that damages many parts from an "enemy"
     * It's passed to the ship that "owns" the parts, (but they still will exist on their home ship if it's still alive)
     * In the case of standalone projectiles, they ignore most of this completely and deal damage to whatever ship
     * they collide with
     * Use this function to make sure friendly fire/force fields/damage modifiers are all applied correctly
     */
    public void DamageManyParts(GameObject ship, int[] targets, projectile p, int damagerTeam) {
        //since this can come from enemies, including friendly fire, we'll need to do some checks to
        //adjust damage accordingly
        if (!ship) {
            Debug.Log("Error: Damaged null ship");
            return;
        }
        shipManager smVictim = ship.GetComponent<shipManager>();

        // Stays at 100 (no change) for AI victims, on auxiliary instances and when pc is missing.
        int damageMultiplier = 100; // does not apply to enemies
        if (!auxiliary && pc && !smVictim.isAI) {
            GMData.GameTeamData localTD = GMData.GMDataScript.teamData[smVictim.team];
            GMData.GameTeamData otherTD = GMData.GMDataScript.teamData[damagerTeam];
            // Here localTD is the victim and otherTD the attacker, which is the reverse of the
            // names used in CmdDamageStandalonePart, but the roles passed to SumPowers match.
            if (localTD.clanID != otherTD.clanID && localTD.clanID != 0 && otherTD.clanID != 0) {
                //the normal attack power
                int teamPower = localTD.clanData.teamPower;

                //attackers attack power, modified by the force shield
                int localPower = otherTD.clanData.teamPower;

                //report my allies power and update my own local teampower based on force fields
                HashSet<GMData.ClanData> friendlyForce = new HashSet<GMData.ClanData>();
                friendlyForce.Add(otherTD.clanData);
                HashSet<GMData.ClanData> hostileVictim = new HashSet<GMData.ClanData>();
                hostileVictim.Add(localTD.clanData);
                localTD.clanData.SumPowers(hostileVictim, ref teamPower, friendlyForce, ref localPower, true);
                otherTD.clanData.SumPowers(hostileVictim, ref teamPower, friendlyForce, ref localPower, false);
                damageMultiplier = damageManager.GetDamageMultiplier(localPower, teamPower);
            }
        }

        //first, get all the shipparts, which may be on different ship managers.
        shipProps sProps = smVictim.sProps;
        shipPart[] parts = new shipPart[targets.Length];
        int[] damages = new int[targets.Length];

        int victimTeam = smVictim.team;
        int victimOwner = smVictim.spawnedOnTeam;

        int cliv = 0;
        shipPart target = null;
        int blastableCount = 0;
        // Each index in targets must be valid for sProps.parts; CmdDamageManyPartsWithProjectile
        // checks this before calling.
        foreach (int i in targets) {
            parts[cliv] = sProps.parts[i];
            target = parts[cliv];
            // blastableCount is the number of blast-resistant parts hit in this one batch.
            blastableCount += target.props.blastResist?1:0;
            cliv ++;
        }

        //we need to do this cause the effectiveness of blast armor is dependent on the number of landed blast hits on each part
        int myDamages = 0;
        cliv = 0;
        foreach (shipPart s in parts) {
            // With 3 targets of which 2 are blast-resistant, those two get an effectiveness of 2
            // and the other gets 1.
            int blastEffectiveness = s.props.blastResist?blastableCount:1;
            // The projectile's per-part damage is reduced by armor penetration, the part's
            // reduction percent and blast effectiveness, then scaled by the clan multiplier with
            // integer division.
            damages[cliv] = damageManager.ApplyDamageReduction(p.GetDamage(s), p.gArmorPenetration, s.props.damageReductionPercent, blastEffectiveness) * damageMultiplier / 100;
            // Only non-standalone parts count toward myDamages, and only when pc is set, so
            // myDamages is nonzero only when pc is not null.
            if (!s.standalone && pc)
                myDamages += damages[cliv];
            cliv++;
        }

        // Stats and scoreboard entries are skipped when the batch adds up to zero, which includes
        // batches that only hit standalone parts.
        if (myDamages != 0) {

            //track some stats and quests
            int teamLocal;
            // Only positive totals between two different nonzero clans are added to the attacking
            // clan's damage dealt.
            if (pc && !auxiliary && !smVictim.isAI && myDamages > 0) {
                GMData.GameTeamData localTD = GMData.GMDataScript.teamData[smVictim.team];
                GMData.GameTeamData otherTD = GMData.GMDataScript.teamData[damagerTeam];
                if (localTD.clanID != otherTD.clanID && localTD.clanID != 0 && otherTD.clanID != 0) {
                    otherTD.clanData.AddDamageDealt(myDamages, localTD.clanData);
                }
            }
            // Reading pc here cannot hit null, because myDamages can only be nonzero when pc is
            // set.
            teamLocal = pc.hpModule.team;
            //add it to my scoreboard
            if (!(victimTeam == teamLocal && teamLocal == victimOwner)) {
                // target is the last part in targets; an entry for a ship not fully owned by pc's
                // team is added even on auxiliary instances, while category 3 for the team's own
                // ship needs a non-auxiliary instance.
                GMData.GMDataScript.AddScoreboardEntry(gameObject, scp, target.gameObject, (myDamages<0)?1:0, myDamages);
            }
            else if (!auxiliary)
                GMData.GMDataScript.AddScoreboardEntry(gameObject,scp,target.gameObject,(myDamages<0)?1:3,myDamages);
        }

        // The per-part arrays go to the two-array overload, which applies them part by part.
        DamageManyParts(parts, damages);
    }

    /// <summary>
    /// Flat-damage variant used by CmdDamageManyParts: the same damage and pen for every target, no
    /// clan multiplier, and no stats or scoreboard entries.
    /// </summary>
    public void DamageManyParts(GameObject ship, int[] targets, int damage, int pen, int damagerTeam) {
        //since this can come from enemies, including friendly fire, we'll need to do some checks to
        //adjust damage accordingly
        if (!ship) {
            Debug.Log("Error: Damaged null ship");
            return;
        }
        // GetComponent on a ship without a shipManager would leave smVictim null, and the sProps
        // read below would then fail.
        shipManager smVictim = ship.GetComponent<shipManager>();

        //first, get all the shipparts, which may be on different ship managers.
        shipProps sProps = smVictim.sProps;
        shipPart[] parts = new shipPart[targets.Length];
        int[] damages = new int[targets.Length];

        int victimTeam = smVictim.team;
        int victimOwner = smVictim.spawnedOnTeam;

        int cliv = 0;
        shipPart target = null;
        int blastableCount = 0;
        foreach (int i in targets) {
            parts[cliv] = sProps.parts[i];
            target = parts[cliv];
            blastableCount += target.props.blastResist ? 1 : 0;
            cliv++;
        }

        //we need to do this cause the effectiveness of blast armor is dependent on the number of landed blast hits on each part
        int myDamages = 0;
        cliv = 0;
        foreach (shipPart s in parts) {
            int blastEffectiveness = s.props.blastResist ? blastableCount : 1;
            // With damage 40 and 2 blast-resistant parts in the batch, each of those parts is
            // reduced with an effectiveness of 2, and the other parts with 1.
            damages[cliv] = damageManager.ApplyDamageReduction(damage, pen, s.props.damageReductionPercent, blastEffectiveness);
            if (!s.standalone && pc)
                myDamages += damages[cliv];
            cliv++;
        }

        DamageManyParts(parts, damages);
    }

    /// <summary>
    /// This is the true DamagePart function. It is always called by the shipManager that thinks it "owns" the part,
    /// without regards to where the part really is. We don't try to reconcile orphans on bridge/cockpit destruction
    /// unless a problem occurs.
    /// </summary>
    /// <param name="sentDamage">
    /// This takes the sent damage directly instead of indirading with commands, since we want to send damage directly from other scripts.
    /// </param>
    public void DamagePart(shipPart target, int sentDamage) {
        // Dead parts are ignored, so repeated or late hits on a destroyed part do nothing.
        if (target.alive) {
            shipManager sm = target.sm;
            // The recently-damaged mark is set from sentDamage, so it is set even when the damage
            // is later zeroed.
            if (sentDamage > 0 && sm)
                sm.SetRecentlyDamaged(GMData.GMDataScript.matchTime, ownerDifficulty > 0);
            // Clamps to [-(maxHp - hp), hp]: with maxHp 100 and hp 70, a heal of -50 becomes -30
            // (full hp) and a hit of 90 becomes 70.
            int damage = Mathf.Clamp(sentDamage, -(target.props.maxHp-target.hp), target.hp);

            // Invincibility only covers non-standalone parts; standalone parts can still be
            // damaged.
            if (!target.standalone && sm.GetInvincible()) //buggy with clients
                damage = 0;
            else if (!auxiliary && pc &&
                    !GMData.GMDataScript.AllowPvP(sm.spawnedOnTeam, pc.hpModule.team)) {
                // When PvP between the ship's spawnedOnTeam and pc's team is not allowed, the
                // damage is zeroed but the part still goes through the rest of the path.
                damage = 0;
            }
            //player quick-stats
            if (pc && !auxiliary && sentDamage > 0 && !target.standalone) {
                // Quick-stats credit is based on sentDamage, so a hit that was zeroed above is
                // still recorded.
                target.sm.DamageByPlayer(pc.hpModule);
            }

            // A zero damage on a part already at 0 hp also takes this lethal branch.
            if (target.hp - damage <= 0) {
                // A lethal hit on a standalone part is synced and the part is killed directly,
                // without orphan reconciliation.
                if (target.standalone && target.alive) {
                    //kill this single standalone part that was allocated into the queue for some reason or another
                    //doesn't chain to orphans, though explosive parts may take care of it
                    target.hp -= damage;
                    damageManager.damageEffects(target, damage);
                    RpcDamagePart(target.GetHitpointMessage());
                    damageManager.instantKillPart(target);
                    return;
                }
                // reconcileOrphans returns the parts that die along with target, and childs[0] is
                // later used as the scoreboard object.
                shipPart[] childs = damageManager.reconcileOrphans(target).ToArray();
                // Clients receive the part numbers of all doomed parts before the server kills
                // them below.
                RpcPropagateDamage(damageManager.convertToPNums(childs), sm.gameObject);
                int earnedDamage = 0;

                // Each child still alive adds its remaining hp to earnedDamage, so a child at 25
                // hp adds 25 whatever the incoming damage was.
                foreach (shipPart s in childs) {
                    if (s.alive) {
                        if (!auxiliary) {
                            earnedDamage += s.hp;
                            if (isLocalPlayer) {
                                // removeFromList is false so that every child is credited to the
                                // same head projectile; it is removed once below.
                                MatchDamageToProjectile(s, s.hp, false);
                            }
                            if (isLocalPlayer && playercontrol.localPC.activeTool) {
                                playercontrol.localPC.activeTool.RegisterPartDamage(s, s.hp, true);
                            }
                        }
                        damageManager.instantKillPart(s);
                    }
                }
                // The ship's combined structures are flagged for a rebuild because parts were
                // removed.
                sm.doRebuildCombines = true;
                
                // The projectile that caused this kill leaves the queue, but only on the local
                // player's instance.
                if ((isLocalPlayer && projInList > 0) && !auxiliary) {
                    projectiles.RemoveAt(0);
                    projInList--;
                }
                
                // childs[0] is safe to read here because earnedDamage > 0 means at least one child
                // was alive.
                if (earnedDamage > 0 && pc) {
                    if (!( (sm.team == pc.hpModule.team) && (sm.spawnedOnTeam == pc.hpModule.team)))
                        GMData.GMDataScript.AddScoreboardEntry(gameObject, scp, childs[0].gameObject, 0, earnedDamage);
                    else
                        GMData.GMDataScript.AddScoreboardEntry(gameObject, scp, childs[0].gameObject, 3, earnedDamage);
                }
                // When no living parts remain, the whole ship is destroyed.
                if (sm.livingParts < 1) {
                    damageManager.DestroyShip(sm, false);
                }
            }
            else {
                // Negative damage raises hp here; the clamp above keeps it from going past maxHp.
                target.hp -= damage;
                damageManager.damageEffects(target, damage);
                // Every client receives the part's new hit points after a non-lethal hit or a
                // repair.
                RpcDamagePart(target.GetHitpointMessage());
            }
        }
    }
}
