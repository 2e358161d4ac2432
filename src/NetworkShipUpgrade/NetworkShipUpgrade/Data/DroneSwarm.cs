/*
 * Runs a ship part that launches a pool of pre-placed drones at nearby enemy ships or airmen.
 * Awake registers the part with the ship's pressure draw, its weapon list and its lifecycle
 * events, and PrepareDrones later hides and unparents each drone. On the peer with authority,
 * Update picks and checks a target at fixed intervals. When the weapon group is active and
 * firepower is legal, it also paces deployments with deployTimer. Deploy and target changes go out
 * as commands through the local player's command object. DeployDrone, SyncDeploy, Undeploy and
 * SyncTarget then keep activeDrones, dronesDeployed and the target fields in step.
 */
using UnityEngine;

public class DroneSwarm : MonoBehaviour
{
    [SerializeField] public shipPart sp;
    public Transform deployPoint;
    [SerializeField] private ParticleSystem deployPS;
    [SerializeField] private int droneCount;
    /// <summary>
    /// The default of 360000 squared units is a range of 600.
    /// </summary>
    [SerializeField] private float maxRangeSquared = 360000;
    [SerializeField] private float targetCheckTimer = 0;
    [SerializeField] private float timeBetweenTargetChecks = 5;
    [SerializeField] private bool traitorous;
    [SerializeField] private float deployTimer = 0;
    [SerializeField] private float timeBetweenDeploys = 5;
    [SerializeField] private bool allowRedeploy = true;
    /// <summary>
    /// This is the lowest dot product between deployPoint.forward and the direction to a target. At
    /// -0.5, a target up to 120° off forward still counts.
    /// </summary>
    [SerializeField] private float safeDeployAngle = -0.5f;
    [SerializeField] private bool deployOnSpawn = false;
    [SerializeField] private int pressureDraw = 300;

    public Drone[] drones;
    shipManager sm;
    public shipManager targetShip;
    public shipPart subTarget;
    public playerHP playerTarget;
    public GameObject target;
    [SerializeField] private bool deployWithoutTarget;

    [SerializeField] public DroneSwarmTargetType targetType;
    public enum DroneSwarmTargetType { ships, airmen, nothing }
    bool dronesDeployed = false;
    int activeDrones = 0;

    bool tryBuildingADrone = false;
    private void Awake()
    {
        sm = transform.root.GetComponent<shipManager>();
        deployTimer = timeBetweenDeploys;
        sm.SubscribeDraw(GetPressureDraw);
        sp.SubscribeDisableRebuild(DisableSelf, ReinstateSelf);
        sp.syncState += SyncState;
        sp.initialize += PrepareDrones;
        sm.sProps.AddWeaponOnShip(sp);
        // This assignment overrides the one above, so the first deployment comes after one more
        // second of efficiency-scaled time.
        deployTimer = timeBetweenDeploys - 1;
        if (deployOnSpawn)
        {
            sm.SubscribeFinalize(DeployAllDrones);
        }
    }

    void DeployAllDrones()
    {
        // Seeding from the ship's netId gives every peer the same orbit vectors. Restoring the
        // saved state afterwards leaves other users of Random unaffected.
        var state = Random.state;
        Random.InitState((int)sm.netId.Value);
        foreach (Drone d in drones)
        {
            // The deploy point is moved onto each drone's pose before that drone is launched.
            deployPoint.position = d.transform.position;
            deployPoint.rotation = d.transform.rotation;
            DeployDrone(d, GetOrbitData());
        }
        Random.state = state;
    }

    void PrepareDrones()
    {
        for(int i = 0; i < droneCount; i++)
        {
            Drone d = drones[i];
            d.gameObject.SetActive(false);
            // This spreads the drones' attack timers evenly. With 4 drones and timeBetweenAttacks
            // 2, the offsets are 0, 0.5, 1 and 1.5. The loop indexes drones by droneCount, so the
            // array needs at least that many entries.
            d.attackTimer += i * drones[i].timeBetweenAttacks / droneCount;
            // Each drone is unparented so that it moves on its own rather than with the ship.
            d.transform.parent = null;
            d.sp.alive = false;
        }
    }
    void Update()
    {
        // The non-short-circuit | and & evaluate every operand. Building is allowed for the active
        // weapon group or an AI ship, and only when firepower is legal.
        tryBuildingADrone = (sm.GetWeaponGroup(sp.groupNum) | sm.isAI) & sm.IsFirepowerLegal();
        if (activeDrones < droneCount)
            deployTimer += Time.deltaTime * sm.efficiency;
        if (sm.HasAuthority() && sm.IsDone())
        {
            targetCheckTimer += Time.deltaTime;
            if(targetCheckTimer > timeBetweenTargetChecks)
            {
                // Subtracting the interval, rather than resetting to zero, keeps the leftover time
                // so checks stay on schedule.
                targetCheckTimer -= timeBetweenTargetChecks;
                if (!dronesDeployed || (!target && dronesDeployed))
                {
                    switch (targetType)
                    {
                        case DroneSwarmTargetType.ships:
                            FindDroneShipTargets();
                            break;
                        case DroneSwarmTargetType.airmen:
                            FindDroneAirmanTargets();
                            break;
                        default:
                            break;
                    }

                }
                switch (targetType)
                {
                    case DroneSwarmTargetType.ships:
                        // A ship target is dropped once it is gone, destroyed or outside
                        // maxRangeSquared, and every peer is told with a null target.
                        if (!targetShip || targetShip.sProps.destroyed || (target.transform.position - transform.position).sqrMagnitude > maxRangeSquared)
                        {
                            targetShip = null;
                            target = null;
                            subTarget = null;
                            playercontrol.localPC.cmds.CmdSyncDroneSwarmTarget(sm.gameObject, sp.partNum, null, 0);
                        }
                        break;
                    case DroneSwarmTargetType.airmen:
                        if (!target || playerTarget.dead || (target.transform.position - transform.position).sqrMagnitude > maxRangeSquared)
                        {
                            target = null;
                            playerTarget = null;
                            subTarget = null;
                            playercontrol.localPC.cmds.CmdSyncDroneSwarmTarget(sm.gameObject, sp.partNum, null, 0);
                        }
                        break;
                    default:
                        break;
                }
                if (target && targetType == DroneSwarmTargetType.ships)
                {
                    // The engine sub-target is refreshed on each check, and a sync is sent only
                    // when it changes.
                    shipPart sub = turretAI.GetEngineTarget(targetShip, 300);
                    if (sub != subTarget)
                    {
                        subTarget = sub;
                        playercontrol.localPC.cmds.CmdSyncDroneSwarmTarget(sm.gameObject, sp.partNum, targetShip ? targetShip.gameObject : null, subTarget ? subTarget.partNum : (ushort)0);
                    }
                }
            }
            if (tryBuildingADrone)
            {
                ManageDeployment();
            }

        }
    }

    void DisableSelf()
    {
        sm.UnsubscribeDraw(GetPressureDraw);
        sm.sProps.RemoveWeaponOnShip(sp);
        // Only the peer with authority detonates the drones. ReinstateSelf restores the draw and
        // weapon registration but deploys none.
        if(sm.HasAuthority())
        {
            foreach(Drone d in drones)
            {
                d.Detonate();
            }
        }
    }
    void ReinstateSelf()
    {
        sm.SubscribeDraw(GetPressureDraw);
        sm.sProps.AddWeaponOnShip(sp);
    }

    bool NeedsPressure()
    {
        return deployTimer < timeBetweenDeploys && activeDrones < droneCount;
    }

    /// <summary>
    /// The part draws pressureDraw while a deployment is charging and drones remain, 10 while
    /// drones are out otherwise, and nothing when idle.
    /// </summary>
    void GetPressureDraw(ref int draw)
    {
        if(NeedsPressure())
            draw += pressureDraw;
        else if (dronesDeployed)
            draw += 10;
    }
    void SyncState(shipPart.BuildableSyncMessage syncMessage)
    {
        ushort p = sp.partNum;
        if (target)
        {
            // The target is written as its network ID and the sub-target as a part number.
            syncMessage.AddEntry(p, shipPart.BUILDABLE_SYNC_TYPE.weaponTargeting, target.GetComponent<UnityEngine.Networking.NetworkIdentity>().netId.Value);
        }
        if (subTarget)
        {
            syncMessage.AddEntry(p, shipPart.BUILDABLE_SYNC_TYPE.weaponSubTargeting, subTarget.partNum);
        }
    }
    void ManageDeployment()
    {
        
        if (deployTimer > timeBetweenDeploys && allowRedeploy)
        {
            // The timer resets whenever it is due, even if the launch below ends up skipped.
            deployTimer = 0;
            if (activeDrones < droneCount)
            {
                if (target)
                {
                    // A target outside the safe cone sets the timer to one second short of due, so
                    // the check retries soon instead of waiting a full interval.
                    if (Vector3.Dot((target.transform.localPosition - sm.transform.position).normalized, deployPoint.forward) > safeDeployAngle)
                    {
                        DeployDrones();
                    }
                    else
                    {
                        deployTimer = timeBetweenDeploys - 1;
                    }
                }
                else
                {
                    if (deployWithoutTarget)
                    {
                        DeployDrones();
                    }
                }
            }
        }
    }
    public bool IsTargetStillValid()
    {
        switch(targetType)
        {
            case DroneSwarmTargetType.ships:
                return targetShip && subTarget && !targetShip.sProps.destroyed;
            case DroneSwarmTargetType.airmen:
                return playerTarget && !playerTarget.dead;
            case DroneSwarmTargetType.nothing:
                return true;
            default:
                return false;
        }
    }
    public void FindDroneShipTargets()
    {
        shipManager potentialTarg = null;
        float esqrMag;
        float cSqrMag = float.MaxValue;
        // This picks the nearest verified, undestroyed ship within range and inside the forward
        // cone.
        foreach (shipManager s in GMData.GMDataScript.allAirships)
        {
            if (s && sm.VerifyTarget(s, false, traitorous))
            {
                Vector3 offset = s.transform.localPosition - sm.transform.localPosition;
                esqrMag = offset.sqrMagnitude;
                if (esqrMag < maxRangeSquared && !s.sProps.destroyed && Vector3.Dot(offset.normalized, deployPoint.forward) > safeDeployAngle)
                {
                    if(s.sProps.defeated)
                    {
                        // Defeated ships get a 100000 penalty, so live ships usually win. A
                        // defeated ship at 200 units scores 140000 and loses to a live one at 350
                        // units, which scores 122500.
                        esqrMag += 100000;
                    }
                    if (esqrMag < cSqrMag)
                    {
                        cSqrMag = esqrMag;
                        potentialTarg = s;
                    }
                }
            }
        }
        if (targetShip != potentialTarg)
        {
            targetShip = potentialTarg;
            if (targetShip)
            {
                target = targetShip.gameObject;
                subTarget = turretAI.GetEngineTarget(potentialTarg, 300);
                playercontrol.localPC.cmds.CmdSyncDroneSwarmTarget(sm.gameObject, sp.partNum, target, subTarget ? subTarget.partNum : (ushort)0);
            }
            else
            {
                target = null;
                playercontrol.localPC.cmds.CmdSyncDroneSwarmTarget(sm.gameObject, sp.partNum, target, 0);
            }
        }
        // This requests a launch straight away, whatever the state of deployTimer.
        if (targetShip != null && allowRedeploy)
        {
            DeployDrones();
        }
    }
    void FindDroneAirmanTargets()
    {
        playerHP potentialTarg = null;
        float esqrMag;
        float cSqrMag = float.MaxValue;
        foreach (playerHP s in GMData.GMDataScript.allPlayers)
        {
            if (s && !GMData.GMDataScript.IsTeamAlly(sm.team, s.team))
            {
                Vector3 offset = s.transform.localPosition - sm.transform.localPosition;
                esqrMag = offset.sqrMagnitude;
                // Airmen are chosen by plain nearest distance among living non-allies, with no
                // penalty, and their launch ignores allowRedeploy.
                if (esqrMag < maxRangeSquared && !s.dead && Vector3.Dot(offset.normalized, deployPoint.forward) > safeDeployAngle && esqrMag < cSqrMag)
                {
                        cSqrMag = esqrMag;
                        potentialTarg = s;
                }
            }
        }
        if (playerTarget != potentialTarg)
        {
            playerTarget = potentialTarg;
            if (playerTarget)
            {
                target = playerTarget.gameObject;
                playercontrol.localPC.cmds.CmdSyncDroneSwarmTarget(sm.gameObject, sp.partNum, target, 0);
            }
            else
            {
                target = null;
                playercontrol.localPC.cmds.CmdSyncDroneSwarmTarget(sm.gameObject, sp.partNum, target, 0);
            }
        }
        if (playerTarget != null)
        {
            DeployDrones();
        }
    }
    public void DeployDrone(byte d, Vector3 normal)
    {
        DeployDrone(drones[d], normal);
        // This entry point plays the deploy effect, which the private overload used by
        // DeployAllDrones does not.
        deployPS.Play();
    }

    public void SyncDeploy()
    {
        // Increments the count for a launch without moving any drone.
        activeDrones++;
        if (activeDrones > 0)
        {
            dronesDeployed = true;
        }
    }
    void DeployDrone(Drone d, Vector3 normal)
    {

        activeDrones++;
        if (activeDrones > 0)
        {
            dronesDeployed = true;
        }
        d.DeployOnTarget(normal);
    }

    public void Undeploy()
    {
        activeDrones--;
        if (activeDrones < 1)
        {
            dronesDeployed = false;
        }
    }

    void DeployDrones()
    {
        // Only the first inactive drone is requested, so each call launches at most one. Its index
        // travels as a byte.
        for (int i = 0; i < droneCount; i++)
        {
            if (!drones[i].gameObject.activeSelf)
            {
                Vector3 orbitData = GetOrbitData();
                playercontrol.localPC.cmds.CmdDeployDrone(sm.gameObject, sp.partNum, (byte)i, orbitData);
                return;
            }
        }
    }

    Vector3 GetOrbitData()
    {
        Vector3 orbitData;
        switch (targetType)
        {
            case DroneSwarmTargetType.ships:
            case DroneSwarmTargetType.airmen:
                // Ship and airman targets get a unit-length direction. Any other type gets a
                // random point in the −1..1 cube, which is not normalized.
                orbitData = Random.onUnitSphere;
                break;
            default:
                orbitData = new Vector3(Random.Range(-1f, 1), Random.Range(-1f, 1), Random.Range(-1f, 1));
                break;
        }
        return orbitData;
    }


    public void TryDeployDrone()
    {
        // This always runs the ship search, whatever targetType is set to.
        if (sm.HasAuthority())
            FindDroneShipTargets();
        
    }

    public void SyncTarget(GameObject t, ushort p)
    {
        switch (targetType)
        {
            case DroneSwarmTargetType.ships:
                target = t;
                if(t)
                {
                    targetShip = t.GetComponent<shipManager>();
                    // The incoming part number indexes the target ship's part list directly.
                    subTarget = targetShip.sProps.parts[p];
                }
                else
                {
                    subTarget = null;
                    targetShip = null;
                }
                break;
            case DroneSwarmTargetType.airmen:
                target = t;
                if (t)
                {
                    playerTarget = t.GetComponent<playerHP>();
                }
                else
                {
                    playerTarget = null;
                }
                break;
            default:
                break;


        }
    }
    public void OnDestroy()
    {
        // The drones were unparented in PrepareDrones, so destroying this object does not take
        // them with it, and each one is cleaned up here.
        for (int i = 0; i < droneCount; i++)
        {
            if (drones[i])
            {
                drones[i].CleanUp();
            }
        }
    }
}
