/*
 * Drives an unmanned turret: it picks a target ship or crew member, chooses a part on that ship,
 * leads and elevates the aim, and switches the turret's two guns on and off. Update does nothing
 * while someone mans the turret. The full logic runs only after the match starts and on the peer
 * with authority over the ship; other peers at most turn the turret. AcquireTarget scores one
 * candidate ship per timer tick in round-robin order, FindSubTarget then picks a part according to
 * the ship's crew orders, and LookAtTarget writes turret.desiredRot, which Update compares with
 * the ring's actual facing. Damage reports from the guns' projectiles feed TargetProfile records,
 * so parts that lost health quickly score better next time, and target and fire changes go over
 * the network only when they differ from the previous value.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class turretAI : MonoBehaviour
{
    /// <summary>
    /// Caches the first gun's temperature limit, which WeaponsCoolEnough then scales by distance;
    /// it needs turr to be set, so Start calls it only after looking up the turret.
    /// </summary>
    private void TurretInitialized()
    {
        this.maxHeat = this.turr.g1.GetMaxTemp();
    }

    private void Start()
    {
        // The turret component sits on the parent object, and the rest of this class reads it
        // through turr.
        this.turret = this.transform.parent.gameObject;
        this.turr = this.turret.GetComponent<turret>();
        this.turr.AddAI(this);
        // Random start values spread the first one-second clear-shot rechecks of different turrets
        // over time.
        this.lClearTimer = UnityEngine.Random.Range(0f, 3f);
        this.rClearTimer = UnityEngine.Random.Range(0f, 3f);
        this.turr.isAI = true;
        this.turr.DetermineIfActive();
        // A child transform at this object's origin; Update copies desiredRot into it to measure
        // how far the ring still is from the wanted aim.
        this.lookHelper = new GameObject().transform;
        this.lookHelper.transform.parent = base.transform;
        this.lookHelper.transform.localPosition = Vector3.zero;
        // Speed squared and speed to the fourth power are cached for the drop formula in
        // LookAtTarget.
        this.projectileSpeed2 = Mathf.Pow(this.turr.projectileSpeed, 2f);
        this.projectileSpeed4 = Mathf.Pow(this.turr.projectileSpeed, 4f);
        // Snapshot of all airships for round-robin scanning; AcquireTarget reloads it whenever its
        // index wraps to 0.
        this.potentialTargets = GMData.GMDataScript.allAirships.ToArray();
        this.TurretInitialized();
        if (this.turr.g1)
        {
            // Each projectile of both guns reports its hits to DamageDealt, which credits the
            // active profile.
            for (int i = 0; i < this.turr.g1.pArray.Length; i++)
            {
                this.turr.g1.pArray[i].onDamageDealt += this.DamageDealt;
            }
        }
        if (this.turr.g2)
        {
            for (int j = 0; j < this.turr.g2.pArray.Length; j++)
            {
                this.turr.g2.pArray[j].onDamageDealt += this.DamageDealt;
            }
        }
    }

    private void DamageDealt(shipPart part, int damage)
    {
        // Only hits on the part currently being profiled count; damage to any other part is
        // ignored.
        if (this.activeProfile != null && this.activeProfile.target == part)
        {
            this.activeProfile.AddDamage(damage);
        }
    }

    /// <summary>
    /// Only sets a flag; Update performs the reload later, once turr.EarlyReload(false) reports
    /// success, and keeps trying each frame until then.
    /// </summary>
    public void QueueReload()
    {
        this.reloadQueued = true;
    }

    private bool WeaponsCoolEnough()
    {
        // The heat limit follows maxHeatCurve sampled at distance divided by AIRange. Example:
        // maxHeat 100 with a target 150 away and an AIRange of 300 samples the curve at 0.5, and a
        // curve value of 0.8 gives a limit of 80. Only the first gun's temperature is compared,
        // and targetDistance must already have been refreshed by LookAtTarget.
        this.currentMaxHeat = this.maxHeat * this.maxHeatCurve.Evaluate(this.targetDistance / this.turr.AIRange);
        return this.turr.g1.temp <= this.currentMaxHeat;
    }

    private bool TargetWithinRange()
    {
        // Uses the lead-adjusted distance from LookAtTarget, so the target's predicted position
        // decides whether it is in range.
        return this.targetDistance < this.turr.AIRange;
    }

    public void PauseFire()
    {
        // Clearing both flags makes FireLeft and FireRight return false until a later ClearShot
        // succeeds, and those rechecks are gated by the per-gun timers.
        this.lClear = false;
        this.rClear = false;
    }

    private void SearchForOtherTargets()
    {
        // Runs when there is no ship target. Crew-only turrets look for the nearest crew member,
        // while other turrets first look for deployables around their own ship and fall back to
        // crew. The network is told only when the chosen target changes.
        this.oldSubTarget = this.subTarget;
        if (this.onlyTargetCrew)
        {
            this.subTarget = null;
            GameObject oldTarg = this.priTarg;
            this.priTarg = null;
            this.GetPlayerTarget();
            if (oldTarg != this.priTarg)
            {
                this.UpdateNetworkTarget();
                return;
            }
        }
        else
        {
            // Deployables are searched around this turret's own ship (turr.sm), not around an
            // enemy.
            this.subTarget = this.GetDeployableTarget(this.turr.sm);
            if (!this.subTarget)
            {
                GameObject oldTarg2 = this.priTarg;
                this.priTarg = null;
                this.GetPlayerTarget();
                if (oldTarg2 != this.priTarg)
                {
                    this.UpdateNetworkTarget();
                    return;
                }
            }
            else if (this.oldSubTarget != this.subTarget)
            {
                this.UpdateNetworkTarget();
                if (this.subTarget)
                {
                    // Seeds the aim point so LookAtTarget's first movement estimate for the new
                    // part starts from that part rather than from the previous target.
                    this.unmodifiedTargetPosition = this.subTarget.transform.TransformPoint(this.subTarget.props.COMOff);
                }
            }
        }
    }

    private void Update()
    {
        // A manned turret is left entirely to its user.
        if (this.turr.user)
        {
            return;
        }
        // The full AI runs only on the peer with authority over the ship and only after the match
        // starts; every other peer takes the else branch below.
        if (GMData.GMDataScript.matchStarted && this.turr.sm.HasAuthority())
        {
            this.targetTimer += Time.deltaTime;
            // One more candidate ship is scored every timeForNewTarget seconds, so with many
            // airships a switch to a better ship can take several ticks.
            if (this.targetTimer > this.timeForNewTarget)
            {
                this.targetTimer = 0f;
                this.AcquireTarget(0);
            }
            this.subTargetUpdateTimer += Time.deltaTime;
            // The part is chosen again on a fixed period, or at once when the current part is no
            // longer alive.
            if (this.subTargetUpdateTimer > this.timeBetweenSubtargetUpdates || (this.subTarget && !this.subTarget.alive))
            {
                this.subTargetUpdateTimer = 0f;
                if (this.onlyTargetCrew)
                {
                    // Under standDown, crew-only turrets keep searching unless the ship's current
                    // team is allied with the team it spawned on; other turrets stop searching
                    // under standDown.
                    if (this.turr.sm.crewOrders != shipManager.CrewOrders.standDown || !GMData.GMDataScript.AreTeamsAllied(this.turr.sm.team, this.turr.sm.spawnedOnTeam))
                    {
                        this.SearchForOtherTargets();
                    }
                }
                else if (this.turr.sm.crewOrders != shipManager.CrewOrders.standDown)
                {
                    // With a ship target, the part is chosen again on that ship; without one, the
                    // turret falls back to deployables or crew.
                    if (this.targetShip)
                    {
                        this.FindSubTarget(this.targetShip);
                    }
                    else
                    {
                        this.SearchForOtherTargets();
                    }
                }
            }
            // LookAtTarget must run first, because it refreshes the targetDistance, d and
            // desiredRot that the range, heat and alignment checks read. The single & evaluates
            // both the range and the heat check whenever aiming succeeds.
            if (this.LookAtTarget() && this.TargetWithinRange() & this.WeaponsCoolEnough())
            {
                this.lookHelper.transform.localRotation = this.turr.desiredRot;
                // The ring's negative forward axis is treated as the barrel direction, so this
                // angle measures how far the ring still is from the desired rotation.
                float angle = Vector3.Angle(this.turr.ring.transform.forward, -this.lookHelper.forward);
                // Allowed misalignment widens for close targets. Example: d = 10 gives 3 + 40 × (1
                // − 10/50) = 35 degrees, while at 50 or more only the 3-degree minimum remains.
                if (angle < this.minimumAllowedMisalign + this.rangeScalingAllowedMisalign * Mathf.Clamp01(1f - this.d / 50f))
                {
                    this.onTarget = true;
                }
                else
                {
                    this.onTarget = false;
                }
                // The AI fires only when AIFireMode is 0; any other mode keeps both guns off.
                if (this.turr.AIFireMode == 0)
                {
                    this.symbolicG1On = this.FireLeft();
                }
                else
                {
                    this.symbolicG1On = false;
                }
                if (this.turr.AIFireMode == 0)
                {
                    this.symbolicG2On = this.FireRight();
                }
                else
                {
                    this.symbolicG2On = false;
                }
            }
            else
            {
                this.symbolicG1On = false;
                this.symbolicG2On = false;
            }
        }
        else
        {
            // Non-authoritative peers only turn the turret toward the current target, and only
            // when qualityLevel is below 3; they never decide firing.
            if (this.turr.sm.qualityLevel < 3)
            {
                this.LookAtTarget();
            }
            return;
        }
        // A successful EarlyReload clears the request and tells the server, through the pilot's
        // commands component when a pilot exists and through the shared commands object otherwise.
        if (this.reloadQueued && this.turr.EarlyReload(false))
        {
            this.reloadQueued = false;
            (this.turr.sm.pilot ? this.turr.sm.pilot.GetComponent<commands>() : commands.cmds).CmdEarlyReload(this.turr.sm.gameObject, this.turr.sp.partNum);
        }
        // The server applies the fire state itself and broadcasts an RPC only when that state
        // differs from the gun's current one, so no message is sent on frames without change.
        if (this.turr.sm.isServer)
        {
            if (this.turr.g1 && this.turr.g1On != this.symbolicG1On)
            {
                this.turr.g1On = this.symbolicG1On;
                this.turr.g1.fireOverride = this.symbolicG1On;
                commands.cmds.RpcSpoolLeft(this.turr.sm.gameObject, this.turr.sp.partNum, this.turr.g1On);
            }
            if (this.turr.g2 && this.turr.g2On != this.symbolicG2On)
            {
                this.turr.g2On = this.symbolicG2On;
                this.turr.g2.fireOverride = this.symbolicG2On;
                commands.cmds.RpcSpoolRight(this.turr.sm.gameObject, this.turr.sp.partNum, this.turr.g2On);
            }
        }
        else if (this.turr.sm.HasAuthority())
        {
            // A client with authority applies the fire state locally at once and sends a command
            // only when it differs from the previous frame's lastG1On or lastG2On.
            if (this.turr.g1)
            {
                this.turr.g1.fireOverride = this.symbolicG1On;
            }
            if (this.turr.g2)
            {
                this.turr.g2.fireOverride = this.symbolicG2On;
            }
            if (this.symbolicG1On != this.lastG1On)
            {
                this.turr.sm.pilot.GetComponent<commands>().CmdSpoolLeft(this.turr.sp.sm.gameObject, this.turr.sp.partNum, this.symbolicG1On);
            }
            if (this.symbolicG2On != this.lastG2On)
            {
                this.turr.sm.pilot.GetComponent<commands>().CmdSpoolRight(this.turr.sp.sm.gameObject, this.turr.sp.partNum, this.symbolicG2On);
            }
        }
        // Recorded after sending, so the next frame's comparison catches only new changes.
        this.lastG1On = this.symbolicG1On;
        this.lastG2On = this.symbolicG2On;
        if (this.activeProfile != null)
        {
            // Time on the active part feeds TargetProfile's damage-rate score; it counts every
            // authoritative frame, whether or not the guns fire.
            this.activeProfile.timeSpentTargeting += Time.deltaTime;
        }
    }

    /// <summary>
    /// Returns false when there is no target or the muzzle sits exactly on it; otherwise it sets
    /// targetDistance, d and turr.desiredRot. A part target takes priority over priTarg, and the
    /// aim point for a part starts at props.COMOff in the part's local space.
    /// </summary>
    private bool LookAtTarget()
    {
        // Kept so a standalone target's velocity can be estimated from its change since the last
        // frame.
        this.lastTargetPosition = this.unmodifiedTargetPosition;
        if (this.subTarget)
        {
            Vector3 targetPosition = this.subTarget.transform.TransformPoint(this.subTarget.props.COMOff);
            this.targetPosition = targetPosition;
            this.unmodifiedTargetPosition = targetPosition;
        }
        else if (this.priTarg)
        {
            Vector3 position = this.priTarg.transform.position;
            this.targetPosition = position;
            this.unmodifiedTargetPosition = position;
        }
        else
        {
            return false;
        }
        Vector3 position2 = this.turr.g1.projSpawnPosition.position;
        // d is the distance before any lead, and it is used both for the flight time here and for
        // the misalignment tolerance in Update.
        this.d = (position2 - this.targetPosition).magnitude;
        if (this.d <= 0f)
        {
            return false;
        }
        if (this.subTarget && this.subTarget.standalone)
        {
            // A standalone part's velocity is estimated from its movement since the last frame and
            // multiplied by the flight time d / projectileSpeed. Example: moving 0.5 units in a
            // 0.02 s frame is 25 units/s, and at d = 100 with a speed of 200 the flight takes 0.5
            // s, so the aim moves 12.5 units ahead.
            this.targetPosition = this.targetPosition + (this.targetPosition - this.lastTargetPosition) * (this.d / this.turr.projectileSpeed) / Time.deltaTime;
        }
        else if (this.targetShip)
        {
            // Ship parts and crew-free ship targets are led by the ship's rigidbody velocity times
            // the same flight time.
            this.targetPosition += this.targetShip.rb.velocity * (this.d / this.turr.projectileSpeed);
        }
        float vertical = this.targetPosition.y;
        this.elevation = vertical - position2.y;
        this.targetDistance = (this.targetPosition - position2).magnitude;
        this.flatDistance = new Vector2(this.targetPosition.x - position2.x, this.targetPosition.z - position2.z).magnitude;
        // AIDrop acts as gravity in the standard launch-angle formula, and the minus sign picks
        // the flatter of its two solutions. Example: speed 100, AIDrop 10, flat distance 500 and
        // elevation 0 give tan θ ≈ 0.268 (15 degrees), so the aim point is raised about 134 units.
        // When the target is out of reach, the term under the square root is clamped to zero.
        if (this.turr.AIDrop > 0f)
        {
            float theta = Mathf.Atan((this.projectileSpeed2 - Mathf.Sqrt(Mathf.Max(0f, this.projectileSpeed4 - this.turr.AIDrop * (this.turr.AIDrop * this.flatDistance * this.flatDistance + 2f * this.elevation * this.projectileSpeed2)))) / (this.turr.AIDrop * this.flatDistance));
            this.dropAdjustment = this.flatDistance * Mathf.Tan(theta);
            // Only the height is replaced; the horizontal lead from above is kept.
            this.targetPosition.y = position2.y + this.dropAdjustment;
        }
        Transform turretContainer = this.turret.transform;
        Vector3 localUp = turretContainer.up;
        Vector3 spawnPosition = this.turr.g1.projSpawnPosition.position;
        // The direction is expressed in the turret container's space, so desiredRot is a local
        // rotation.
        Vector3 vector = turretContainer.InverseTransformDirection(this.targetPosition - spawnPosition);
        // A zero-length direction cannot be turned into a rotation, so in that case desiredRot
        // keeps its previous value.
        if (vector.sqrMagnitude > 1.401298E-45f)
        {
            this.turr.desiredRot = Quaternion.LookRotation(vector, localUp);
        }
        return true;
    }

    /// <summary>
    /// While the gun is aimed but not yet firing, a clear line is rechecked every frame, and a
    /// blocked line is retried only once its timer passes one second. Once the gun is firing, the
    /// last clear state is held without new raycasts.
    /// </summary>
    private bool FireLeft()
    {
        if (this.onTarget)
        {
            if (!this.symbolicG1On)
            {
                if (this.lClear)
                {
                    this.lClear = this.ClearShot(this.turr.g1);
                }
                else
                {
                    this.lClearTimer += Time.deltaTime;
                    if (this.lClearTimer > 1f)
                    {
                        this.lClear = this.ClearShot(this.turr.g1);
                        this.lClearTimer = 0f;
                    }
                }
            }
            return this.lClear;
        }
        return false;
    }

    /// <summary>
    /// Casts 15 units along the barrel direction. The shot counts as blocked when the ray hits this
    /// turret's own ship or a player allied with its team; with loyal set, the team the ship
    /// spawned on is used instead of its current team. A ray that hits nothing counts as clear.
    /// </summary>
    private bool ClearShot(fixedCannon g)
    {
        if (Physics.Raycast(new Ray(g.projSpawnPosition.position, -this.turr.ring.transform.forward), out this.preFireCheck, 15f, this.clearShotCheckLayer))
        {
            if (this.preFireCheck.collider.transform.root == this.turr.sm.transform)
            {
                return false;
            }
            playerHP ph = this.preFireCheck.transform.root.GetComponent<playerHP>();
            if (ph && GMData.GMDataScript.IsTeamAlly(this.loyal ? this.turr.sm.spawnedOnTeam : this.turr.sm.team, ph.team))
            {
                return false;
            }
        }
        return true;
    }

    private bool FireRight()
    {
        // A turret without a second gun never fires the right side.
        if (!this.turr.g2)
        {
            return false;
        }
        if (this.onTarget)
        {
            if (!this.symbolicG2On)
            {
                if (this.rClear)
                {
                    this.rClear = this.ClearShot(this.turr.g2);
                }
                else
                {
                    this.rClearTimer += Time.deltaTime;
                    if (this.rClearTimer > 1f)
                    {
                        this.rClear = this.ClearShot(this.turr.g2);
                        this.rClearTimer = 0f;
                    }
                }
            }
            return this.rClear;
        }
        return false;
    }

    /// <summary>
    /// Checks one candidate from potentialTargets per call in round-robin order, and lower scores
    /// win. A ship rejected by the cheap checks triggers an immediate recursive check of the next
    /// ship up to depth 4, so at most five ships are examined per call. Under standDown, all
    /// targets are cleared instead.
    /// </summary>
    private void AcquireTarget(int depth = 0)
    {
        if (depth > 4)
        {
            return;
        }
        this.oldPrimaryTarget = this.priTarg;
        if (this.onlyTargetCrew)
        {
            if (this.turr.sm.crewOrders == shipManager.CrewOrders.standDown && GMData.GMDataScript.AreTeamsAllied(this.turr.sm.team, this.turr.sm.spawnedOnTeam))
            {
                this.priTarg = null;
                this.targetShip = null;
                this.subTarget = null;
                this.bestShipScore = float.PositiveInfinity;
            }
        }
        else if (this.turr.sm.crewOrders == shipManager.CrewOrders.standDown)
        {
            this.priTarg = null;
            this.targetShip = null;
            this.subTarget = null;
            this.bestShipScore = float.PositiveInfinity;
        }
        else
        {
            // Advances the round-robin index. Example: with 3 ships the index runs 0, 1, 2, 0. A
            // wrap to 0 at the top level reloads the list from allAirships, while a wrap during
            // recursion stops and sets the index to -1, so the next call starts at 0.
            this.lastCheckedTarget++;
            this.lastCheckedTarget %= this.potentialTargets.Length;
            bool newChoiceMade = false;
            if (this.lastCheckedTarget == 0)
            {
                if (depth != 0)
                {
                    this.lastCheckedTarget = -1;
                    return;
                }
                this.potentialTargets = GMData.GMDataScript.allAirships.ToArray();
                if (this.potentialTargets.Length < 1)
                {
                    return;
                }
            }
            // The clamp keeps the index valid after the list was reloaded with a different length.
            shipManager sm = this.potentialTargets[Mathf.Clamp(this.lastCheckedTarget, 0, this.potentialTargets.Length - 1)];
            this.scoredAValidShip = false;
            this.shipScore = 0f;
            bool willNeedSubTarget = false;
            if (sm != null)
            {
                bool checkWasQuick;
                this.scoredAValidShip = this.ScoreTarget(sm, out this.shipScore, out checkWasQuick);
                if (!this.scoredAValidShip)
                {
                    // Losing the current ship clears it and resets the best score, so any valid
                    // ship can take over.
                    if (sm == this.targetShip)
                    {
                        newChoiceMade = true;
                        this.bestShipScore = float.PositiveInfinity;
                        this.priTarg = null;
                        this.targetShip = null;
                    }
                    // A cheap rejection moves straight on to the next ship. If the current target
                    // was also dropped, execution continues below so that a crew target is sought
                    // when the recursion left no ship.
                    if (checkWasQuick)
                    {
                        this.AcquireTarget(depth + 1);
                        if (!newChoiceMade)
                        {
                            return;
                        }
                    }
                }
                else if (this.targetShip == null)
                {
                    // With no current ship, any valid one is taken.
                    newChoiceMade = true;
                    this.bestShipScore = this.shipScore;
                    this.priTarg = sm.gameObject;
                    this.targetShip = sm;
                    willNeedSubTarget = true;
                }
                else if (sm != this.targetShip)
                {
                    // A different ship replaces the current one only with a strictly lower score.
                    if (this.shipScore < this.bestShipScore)
                    {
                        newChoiceMade = true;
                        this.bestShipScore = this.shipScore;
                        this.priTarg = sm.gameObject;
                        this.targetShip = sm;
                        willNeedSubTarget = true;
                    }
                }
                else
                {
                    // Rescoring the current ship keeps bestShipScore in step with its present
                    // distance, so rivals are compared against a fresh number.
                    newChoiceMade = true;
                    this.bestShipScore = this.shipScore;
                }
            }
            if (newChoiceMade)
            {
                if (this.targetShip)
                {
                    if (willNeedSubTarget)
                    {
                        // Choosing a part restarts the part refresh timer, so the new part is kept
                        // for a full period.
                        this.FindSubTarget(this.targetShip);
                        this.subTargetUpdateTimer = 0f;
                    }
                }
                else
                {
                    // With no ship left, the turret looks for crew instead.
                    this.subTarget = null;
                    this.GetPlayerTarget();
                }
            }
        }
        // The network hears about targets only when one of them differs from the recorded previous
        // values.
        if (this.oldSubTarget != this.subTarget || this.oldPrimaryTarget != this.priTarg)
        {
            this.UpdateNetworkTarget();
        }
    }

    /// <summary>
    /// Lower scores are better. A ship is valid when IsDone returns true, VerifyTarget accepts it,
    /// it is within AIRange, it is not destroyed and it is visible. checkWasQuick stays true when
    /// the ship is rejected before the view-cone and visibility tests. Example: distance 200,
    /// AIRange 300, inside the cone, pressureMax 100 and 4 weapons give 200 − 100 × 4 × 0.1 = 160.
    /// </summary>
    private bool ScoreTarget(shipManager sm, out float shipScore, out bool checkWasQuick)
    {
        checkWasQuick = true;
        shipScore = 0f;
        if (!sm.IsDone())
        {
            return false;
        }
        if (this.turr.sm.VerifyTarget(sm, false, false))
        {
            Vector3 position = base.transform.position;
            Vector3 targetDelta = sm.transform.localPosition - position;
            shipScore = targetDelta.magnitude;
            if (shipScore < this.turr.AIRange && !sm.sProps.destroyed)
            {
                if (!this.CanSeeTarget(targetDelta.normalized, -base.transform.forward, shipScore))
                {
                    // Ships outside the view cone stay valid but get a penalty of a hundred
                    // ranges, so they win only when nothing inside the cone qualifies.
                    shipScore += this.turr.AIRange * 100f;
                }
                checkWasQuick = false;
                if (turretAI.IsShipVisible(position, sm.transform.localPosition, sm.transform.localRotation, sm.sProps.size / 2f))
                {
                    // Ships with more pressure and more weapons score lower and are therefore
                    // preferred.
                    shipScore -= (float)sm.pressureMax * (float)sm.sProps.weaponsOnShip * 0.1f;
                    return true;
                }
            }
        }
        return false;
    }

    private bool CanSeeTarget(Vector3 targetDirection, Vector3 forward, float targetDistance)
    {
        // The cone's half-angle is hAngleMax, widened by up to 30 degrees for near targets.
        // Example: hAngleMax 60 at distance 15 gives 60 + 30 × 0.5 = 75 degrees; from distance 30
        // on, only hAngleMax applies.
        return Vector3.Angle(targetDirection, forward) < this.turr.hAngleMax + 30f * Mathf.Clamp01(1f - targetDistance / 30f);
    }

    public static bool IsShipVisible(Vector3 lookingFrom, Vector3 targetPosition, Quaternion targetRotation, Vector3 shipSize)
    {
        // Samples six points at plus and minus shipSize along each of the target's local axes
        // (ScoreTarget passes half the size). It returns true as soon as one line from lookingFrom
        // is unobstructed and false only when all six are blocked.
        return !Physics.Linecast(lookingFrom, targetPosition + targetRotation * (shipSize.y * Vector3.up), turretAI.visibilityLayerMask) || !Physics.Linecast(lookingFrom, targetPosition + targetRotation * (-shipSize.y * Vector3.up), turretAI.visibilityLayerMask) || !Physics.Linecast(lookingFrom, targetPosition + targetRotation * (shipSize.x * Vector3.right), turretAI.visibilityLayerMask) || !Physics.Linecast(lookingFrom, targetPosition + targetRotation * (-shipSize.x * Vector3.right), turretAI.visibilityLayerMask) || !Physics.Linecast(lookingFrom, targetPosition + targetRotation * (shipSize.z * Vector3.forward), turretAI.visibilityLayerMask) || !Physics.Linecast(lookingFrom, targetPosition + targetRotation * (-shipSize.z * Vector3.forward), turretAI.visibilityLayerMask);
    }

    /// <summary>
    /// Picks a part on sm according to the crew orders, falling back to engines and then to the
    /// part with the lowest hpPercent plus noise. When the part changes, the network is told and a
    /// TargetProfile is reused or created for it.
    /// </summary>
    private void FindSubTarget(shipManager sm)
    {
        this.oldSubTarget = this.subTarget;
        this.subTarget = null;
        if (this.onlyTargetCrew)
        {
            // Crew-only turrets pick the nearest crew member instead of a part.
            if (!this.GetPlayerTarget())
            {
                this.subTarget = null;
            }
        }
        else
        {
            switch (this.turr.sm.crewOrders)
            {
                case shipManager.CrewOrders.targetEngines:
                    this.subTarget = this.GetEngineTarget(sm);
                    break;
                case shipManager.CrewOrders.freeFire:
                case shipManager.CrewOrders.targetWeapons:
                    this.subTarget = this.GetWeaponTarget(sm);
                    if (!this.subTarget)
                    {
                        this.subTarget = this.GetEngineTarget(sm);
                    }
                    break;
                case shipManager.CrewOrders.targetBalloons:
                    this.subTarget = this.GetBalloonsTarget(sm);
                    if (!this.subTarget)
                    {
                        this.subTarget = this.GetEngineTarget(sm);
                    }
                    break;
                case shipManager.CrewOrders.targetProps:
                    this.subTarget = this.GetPropsTarget(sm);
                    if (!this.subTarget)
                    {
                        this.subTarget = this.GetEngineTarget(sm);
                    }
                    break;
                case shipManager.CrewOrders.targetCrew:
                    // A crew target leaves subTarget null; engines are used only when no crew
                    // member qualifies.
                    if (!this.GetPlayerTarget())
                    {
                        this.subTarget = this.GetEngineTarget(sm);
                    }
                    break;
                case shipManager.CrewOrders.targetDeployables:
                    // Deployables are looked up around this turret's own ship, not around sm.
                    this.subTarget = this.GetDeployableTarget(this.turr.sm);
                    if (!this.subTarget)
                    {
                        this.subTarget = this.GetEngineTarget(sm);
                    }
                    break;
            }
            // This is the last resort when the ordered search found nothing, and also when the
            // crew orders match none of the cases above.
            if (!this.subTarget)
            {
                this.GetArbitraryPartTarget(sm);
            }
        }
        if (this.oldSubTarget != this.subTarget)
        {
            this.UpdateNetworkTarget();
            if (this.subTarget)
            {
                this.unmodifiedTargetPosition = this.subTarget.transform.TransformPoint(this.subTarget.props.COMOff);
                bool foundProfile = false;
                // Reuses the history of a part targeted before, so its earlier damage rate keeps
                // counting.
                foreach (turretAI.TargetProfile tp in this.previousProfiles)
                {
                    if (tp.target == this.subTarget)
                    {
                        this.activeProfile = tp;
                        foundProfile = true;
                        break;
                    }
                }
                if (!foundProfile)
                {
                    // Records the part's hp at the start, so later hp loss adds to the profile
                    // score.
                    turretAI.TargetProfile targetProfile = new turretAI.TargetProfile
                    {
                        target = this.subTarget,
                        hpWhenTargeted = this.subTarget.hp
                    };
                    this.previousProfiles.Add(targetProfile);
                    // Both handles are stored so CleanUp can unsubscribe them, and either event
                    // removes the profile once the part is disabled or its ship is destroyed.
                    targetProfile.partDestroyedHandle = delegate()
                    {
                        this.PreviousTargetDestroyed(targetProfile);
                    };
                    this.subTarget.SubscribeDisable(targetProfile.partDestroyedHandle);
                    targetProfile.shipDestroyedHandle = delegate(shipManager ship)
                    {
                        this.PreviousTargetDestroyed(targetProfile);
                    };
                    this.subTarget.sm.shipDestroyedCallback += targetProfile.shipDestroyedHandle;
                    this.activeProfile = targetProfile;
                    return;
                }
            }
            else
            {
                this.activeProfile = null;
            }
        }
    }

    /// <summary>
    /// Sets the targets directly, without scoring, profiles or a network update; the next
    /// AcquireTarget or part refresh can replace them.
    /// </summary>
    public void ForceTarget(GameObject ship, shipPart part)
    {
        this.priTarg = ship;
        if (ship)
        {
            this.targetShip = ship.GetComponent<shipManager>();
        }
        else
        {
            this.targetShip = null;
        }
        this.subTarget = part;
    }

    /// <summary>
    /// Tells other peers what this turret aims at: a part, by ship and part number, when there is
    /// one, and otherwise the primary target object. A peer with a local player control sends a
    /// command; otherwise an RPC is broadcast.
    /// </summary>
    private void UpdateNetworkTarget()
    {
        if (this.subTarget)
        {
            if (playercontrol.localPC)
            {
                playercontrol.localPC.cmds.CmdSyncTurretPartTarget(this.turr.sm.gameObject, this.turr.sp.partNum, this.subTarget.sm.gameObject, this.subTarget.partNum);
                return;
            }
            commands.cmds.RpcSyncTurretPartTarget(this.turr.sm.gameObject, this.turr.sp.partNum, this.subTarget.sm.gameObject, this.subTarget.partNum);
            return;
        }
        else
        {
            if (playercontrol.localPC)
            {
                playercontrol.localPC.cmds.CmdSyncTurretPlayerTarget(this.turr.sm.gameObject, this.turr.sp.partNum, this.priTarg);
                return;
            }
            commands.cmds.RpcSyncTurretPlayerTarget(this.turr.sm.gameObject, this.turr.sp.partNum, this.priTarg);
            return;
        }
    }

    private bool CanTargetTeamCrew(int i)
    {
        // Crew of team i may be targeted when that team is not allied with this turret's team (the
        // spawn team when loyal) and the ship's VerifyTeamTarget accepts it.
        return !GMData.GMDataScript.IsTeamAlly(this.loyal ? this.turr.sm.spawnedOnTeam : this.turr.sm.team, i) && (this.turr.sm.VerifyTeamTarget(i));
    }

    /// <summary>
    /// Picks, across all allowed teams, the nearest living crew member within AIRange that has an
    /// unobstructed line from this turret. On success it clears subTarget and targetShip, so a crew
    /// member stands alone as the primary target. It overwrites d as a scratch value.
    /// </summary>
    private bool GetPlayerTarget()
    {
        float shortestDistance = float.PositiveInfinity;
        playerHP ph = null;
        for (int i = 0; i < GMData.GMDataScript.teamData.Length; i++)
        {
            if (this.CanTargetTeamCrew(i))
            {
                foreach (playerHP playerHP in GMData.GMDataScript.teamData[i].livingPlayers)
                {
                    if (playerHP)
                    {
                        this.d = (playerHP.transform.position - base.transform.position).magnitude;
                        if (this.d < this.turr.AIRange && this.d < shortestDistance && !playerHP.dead && !Physics.Linecast(base.transform.position, playerHP.transform.position, turretAI.visibilityLayerMask))
                        {
                            shortestDistance = this.d;
                            ph = playerHP;
                        }
                    }
                }
            }
        }
        if (!ph)
        {
            return false;
        }
        this.priTarg = ph.gameObject;
        this.subTarget = null;
        this.targetShip = null;
        return true;
    }

    private void GetArbitraryPartTarget(shipManager sm)
    {
        // Starts above any reachable score so the first part wins; after that, the lowest
        // hpPercent plus random noise wins, so damaged parts are preferred.
        float bestScore = 2.1474836E+09f;
        for (int i = 0; i < sm.partCount; i++)
        {
            float score = sm.sProps.parts[i].hpPercent() + UnityEngine.Random.Range(0f, this.targetRandomness);
            if (score < bestScore)
            {
                bestScore = score;
                this.subTarget = sm.sProps.parts[i];
            }
        }
    }

    /// <summary>
    /// Returns the engine with the lowest ScorePart, or the capacitor with the lowest score when
    /// the ship has no engines, or null when it has neither.
    /// </summary>
    public shipPart GetEngineTarget(shipManager sm)
    {
        shipPart foundPart = null;
        if (sm.sProps.engineCount > 0)
        {
            float bestScore = 2.1474836E+09f;
            foreach (engine engine in sm.sProps.engines)
            {
                float score = this.ScorePart(engine.partData);
                if (score < bestScore)
                {
                    bestScore = score;
                    foundPart = engine.partData;
                }
            }
        }
        else if (sm.capacitorCount > 0)
        {
            float bestScore = 2.1474836E+09f;
            foreach (Capacitor capacitor in sm.sProps.capacitors)
            {
                float score = this.ScorePart(capacitor.partData);
                if (score < bestScore)
                {
                    bestScore = score;
                    foundPart = capacitor.partData;
                }
            }
        }
        return foundPart;
    }

    /// <summary>
    /// Makes the same choice as the instance version but without damage history or the ×100 scale,
    /// so callers need no turretAI instance and pass targetRandomness themselves.
    /// </summary>
    public static shipPart GetEngineTarget(shipManager sm, float targetRandomness)
    {
        shipPart foundPart = null;
        if (sm.sProps.engineCount > 0)
        {
            float bestScore = 2.1474836E+09f;
            foreach (engine engine in sm.sProps.engines)
            {
                float score = engine.partData.hpPercent() + UnityEngine.Random.Range(0f, targetRandomness);
                if (score < bestScore)
                {
                    bestScore = score;
                    foundPart = engine.partData;
                }
            }
        }
        else if (sm.capacitorCount > 0)
        {
            float bestScore = 2.1474836E+09f;
            foreach (Capacitor capacitor in sm.sProps.capacitors)
            {
                float score = capacitor.partData.hpPercent() + UnityEngine.Random.Range(0f, targetRandomness);
                if (score < bestScore)
                {
                    bestScore = score;
                    foundPart = capacitor.partData;
                }
            }
        }
        return foundPart;
    }

    /// <summary>
    /// Candidates come from the cell sm is in. Each must sit at a height of 25 or more, lie within
    /// AIRange of sm, and either be a valid target for sm or have no team. The score is the squared
    /// distance plus up to 400 of noise, with 10000 added outside the view cone. Returns null when
    /// the cell lookup fails.
    /// </summary>
    public shipPart GetDeployableTarget(shipManager sm)
    {
        shipPart foundPart = null;
        float bestScore = 2.1474836E+09f;
        CellData cellDataSafe = CellManager.cellManager.GetCellDataSafe(sm.currentCell);
        if (!cellDataSafe)
        {
            return foundPart;
        }
        Vector3 localPosition = sm.transform.localPosition;
        Vector3 forward = -base.transform.forward;
        foreach (DeployableTarget deployableTarget in cellDataSafe.deployableTargets)
        {
            if ((sm.VerifyTarget(deployableTarget.sp.sm, true, false) || deployableTarget.noTeam) && deployableTarget.transform.position.y >= 25f)
            {
                Vector3 vector = deployableTarget.transform.position - localPosition;
                if (vector.magnitude <= this.turr.AIRange)
                {
                    float score = vector.sqrMagnitude + UnityEngine.Random.Range(0f, 400f);
                    // Passing 1000 as the distance removes the near-range widening, so the cone is
                    // just hAngleMax.
                    if (!this.CanSeeTarget(vector.normalized, forward, 1000f))
                    {
                        score += 10000f;
                    }
                    if (score < bestScore)
                    {
                        bestScore = score;
                        foundPart = deployableTarget.sp;
                    }
                }
            }
        }
        return foundPart;
    }

    /// <summary>
    /// Returns the weapon with the lowest ScorePart, or null when the ship reports no weapons.
    /// </summary>
    public shipPart GetWeaponTarget(shipManager sm)
    {
        shipPart foundPart = null;
        if (sm.sProps.weaponsOnShip > 0)
        {
            float bestScore = 2.1474836E+09f;
            foreach (shipPart part in sm.sProps.weapons)
            {
                float score = this.ScorePart(part);
                if (score < bestScore)
                {
                    bestScore = score;
                    foundPart = part;
                }
            }
        }
        return foundPart;
    }

    /// <summary>
    /// Returns the lift part with the lowest ScorePart, or null when BalCt is 0.
    /// </summary>
    public shipPart GetBalloonsTarget(shipManager sm)
    {
        shipPart foundPart = null;
        if (sm.BalCt > 0)
        {
            float bestScore = 2.1474836E+09f;
            foreach (balloon balloon in sm.sProps.liftParts)
            {
                float score = this.ScorePart(balloon.partData);
                if (score < bestScore)
                {
                    bestScore = score;
                    foundPart = balloon.partData;
                }
            }
        }
        return foundPart;
    }

    /// <summary>
    /// Returns the thrust part with the lowest ScorePart, or null when thrustPartsCt is 0.
    /// </summary>
    public shipPart GetPropsTarget(shipManager sm)
    {
        shipPart foundPart = null;
        if (sm.sProps.thrustPartsCt > 0)
        {
            float bestScore = 2.1474836E+09f;
            foreach (propellor propellor in sm.sProps.thrustParts)
            {
                float score = this.ScorePart(propellor.partData);
                if (score < bestScore)
                {
                    bestScore = score;
                    foundPart = propellor.partData;
                }
            }
        }
        return foundPart;
    }

    /// <summary>
    /// Lower is better. Example: hpPercent 0.5 with noise 0.02 gives 52, and a previous damage rate
    /// of 10 lowers that to 42, so parts that lost health quickly before are favored.
    /// </summary>
    private float ScorePart(shipPart part)
    {
        return 100f * (part.hpPercent() + UnityEngine.Random.Range(0f, this.targetRandomness)) + this.GetPreviousEffectiveness(part);
    }

    /// <summary>
    /// Returns the negated profile score of a part targeted before, or 0 for a new part.
    /// </summary>
    private float GetPreviousEffectiveness(shipPart part)
    {
        foreach (turretAI.TargetProfile tp in this.previousProfiles)
        {
            if (tp.target == part)
            {
                return -tp.GetProfileScore(part.hp);
            }
        }
        return 0f;
    }

    /// <summary>
    /// Called from the part-disabled and ship-destroyed handlers; Remove matches through
    /// TargetProfile.Equals, which compares targets.
    /// </summary>
    private void PreviousTargetDestroyed(turretAI.TargetProfile tp)
    {
        this.previousProfiles.Remove(tp);
        tp.CleanUp();
    }

    /// <summary>
    /// Drops profiles whose target has been cleared.
    /// </summary>
    private void CullPreviousTargets()
    {
        this.previousProfiles.RemoveAll((turretAI.TargetProfile p) => p.target == null);
    }

    /// <summary>
    /// Unsubscribes every profile that still has a target, so the part and ship callbacks no longer
    /// hold this turret's handlers.
    /// </summary>
    private void OnDestroy()
    {
        foreach (turretAI.TargetProfile tp in this.previousProfiles)
        {
            if (tp.target)
            {
                tp.CleanUp();
            }
        }
        this.previousProfiles = null;
    }

    /// <summary>
    /// The parent object that holds the turret component.
    /// </summary>
    private GameObject turret;

    private turret turr;

    private Quaternion oldRot;

    /// <summary>
    /// The primary target, which is either a ship's object or a crew member's object.
    /// </summary>
    [SerializeField]
    private GameObject priTarg;

    /// <summary>
    /// Set only for ship targets; it is null when the primary target is crew.
    /// </summary>
    private shipManager targetShip;

    /// <summary>
    /// The part being aimed at; LookAtTarget gives it priority over priTarg.
    /// </summary>
    [SerializeField]
    private shipPart subTarget;

    public bool randomTargetting;

    private Transform lookHelper;

    private bool onTarget;

    private float dropAdjustment;

    /// <summary>
    /// This frame's fire decisions, which are applied or sent according to the peer's network role.
    /// </summary>
    private bool symbolicG1On;

    private bool symbolicG2On;

    /// <summary>
    /// The previous frame's decisions, used to detect changes before sending commands.
    /// </summary>
    private bool lastG1On;

    private bool lastG2On;

    /// <summary>
    /// The muzzle-to-target distance from LookAtTarget; GetPlayerTarget also uses it as a scratch
    /// value.
    /// </summary>
    private float d;

    private float elevation;

    private float flatDistance;

    private float targetDistance;

    /// <summary>
    /// The aim point after the lead and drop corrections.
    /// </summary>
    private Vector3 targetPosition = Vector3.forward;

    private float targetTimer;

    /// <summary>
    /// Seconds between candidate ship checks in AcquireTarget.
    /// </summary>
    public float timeForNewTarget = 5f;

    /// <summary>
    /// Upper bound of the random noise added to part health when scoring.
    /// </summary>
    public float targetRandomness = 0.05f;

    private bool reloadQueued;

    private float maxHeat = 100f;

    private bool lClear;

    private bool rClear;

    private float lClearTimer;

    private float rClearTimer;

    private RaycastHit preFireCheck;

    /// <summary>
    /// Base aim tolerance in degrees; the range-scaled part adds up to 40 more for close targets.
    /// </summary>
    [NonSerialized]
    public float minimumAllowedMisalign = 3f;

    [NonSerialized]
    public float rangeScalingAllowedMisalign = 40f;

    private shipManager potentialTargetShip;

    /// <summary>
    /// Damage histories of parts targeted before, each subscribed to its part's and its ship's
    /// destruction events.
    /// </summary>
    private List<turretAI.TargetProfile> previousProfiles = new List<turretAI.TargetProfile>();

    /// <summary>
    /// Layer mask for the clear-shot raycast.
    /// </summary>
    private int clearShotCheckLayer = 657664;

    /// <summary>
    /// Score of the current ship; infinity means no ship has been chosen.
    /// </summary>
    private float bestShipScore = float.PositiveInfinity;

    private int challenger;

    private int champion;

    /// <summary>
    /// Round-robin index into potentialTargets; -1 makes the next step land on 0, which reloads the
    /// list.
    /// </summary>
    private int lastCheckedTarget = -1;

    /// <summary>
    /// Restricts this turret to crew targets.
    /// </summary>
    [NonSerialized]
    public bool onlyTargetCrew;

    /// <summary>
    /// When set, team checks use the team the ship spawned on instead of its current team.
    /// </summary>
    [NonSerialized]
    public bool loyal;

    /// <summary>
    /// Profile of the current part, credited with damage and time; it is null when there is no part
    /// target.
    /// </summary>
    private turretAI.TargetProfile activeProfile;

    private float projectileSpeed2;

    private float projectileSpeed4;

    /// <summary>
    /// Scales maxHeat by the target's distance as a fraction of AIRange.
    /// </summary>
    [SerializeField]
    private AnimationCurve maxHeatCurve;

    private float currentMaxHeat;

    /// <summary>
    /// Aim point before lead and drop, kept to estimate how far the target moved between frames.
    /// </summary>
    private Vector3 unmodifiedTargetPosition;

    private Vector3 lastTargetPosition;

    private shipManager[] potentialTargets;

    /// <summary>
    /// Seconds between part re-selections.
    /// </summary>
    [NonSerialized]
    public float timeBetweenSubtargetUpdates = 4f;

    private float shipScore;

    private bool scoredAValidShip;

    private shipPart oldSubTarget;

    private GameObject oldPrimaryTarget;

    private float subTargetUpdateTimer;

    private const shipManager.CrewOrders backupTarget = shipManager.CrewOrders.targetEngines;

    /// <summary>
    /// Layer mask for the visibility linecasts.
    /// </summary>
    private static readonly int visibilityLayerMask = 8388609;

    /// <summary>
    /// Per-part damage history, used to favor parts that lost health quickly while targeted;
    /// equality and the hash code rest on the target part.
    /// </summary>
    private class TargetProfile
    {
        public override bool Equals(object other)
        {
            // Lets List.Remove find a profile by its target.
            return ((turretAI.TargetProfile)other).target == this.target;
        }

        public override int GetHashCode()
        {
            return this.target.GetHashCode();
        }

        public bool ProfileMatches(turretAI.TargetProfile tp)
        {
            return tp.target == this.target;
        }

        /// <summary>
        /// Damage rate while targeted: the damage credited plus the hp lost since targeting began,
        /// divided by the time spent. Example: 30 damage with hp falling from 100 to 70 over 4 s
        /// gives (30 + 30) / 4 = 15.
        /// </summary>
        public float GetProfileScore(int currentHP)
        {
            return ((float)this.damageDealt + (float)(this.hpWhenTargeted - currentHP)) / this.timeSpentTargeting;
        }

        public void AddDamage(int damage)
        {
            this.damageDealt += damage;
        }

        /// <summary>
        /// Unsubscribes both handlers and clears target, so it needs target still set.
        /// </summary>
        public void CleanUp()
        {
            this.target.UnsubscribeDisable(this.partDestroyedHandle);
            this.target.sm.shipDestroyedCallback -= this.shipDestroyedHandle;
            this.target = null;
        }

        public shipPart target;

        public shipPart.DisablePart partDestroyedHandle;

        public shipProps.ShipDefeatedEvent shipDestroyedHandle;

        /// <summary>
        /// Starts at 1, so the score's division never divides by zero.
        /// </summary>
        public float timeSpentTargeting = 1f;

        public int damageDealt;

        public int hpWhenTargeted;
    }
}
