/*
 * Runs each ship's per-step flight physics and much of its lifecycle. FindLocalVelocities caches
 * rigidbody state in ship-local space, Thrust adds prop forces and torques into the shared
 * totalRelative* accumulators, LimitTotalForces scales those totals against mass-based caps, and
 * ApplyTotalForces pushes them into the rigidbody and zeroes them, so limiting only has an effect
 * between accumulation and application. RudderForce skips the accumulators and applies its own
 * mass-capped force directly. Build finalization, AI gunner seats, buffs and pressure draws share
 * the done flag and the finalizeParts delegate, which holds work that arrives before the build
 * finishes and runs it inside FinalizeBuild.
 */
using UnityEngine;
using UnityEngine.Networking;
using System;
using System.Linq;
using System.Collections.Generic;
using Collider = UnityEngine.Collider;
using static QuestManager;

public partial class shipManager : NetworkBehaviour {





    #region Math

    // Vectors

    // Converts a position local to the ship in terms of the center of mass to world coordinates.
    Vector3 CoMLocalToWorld(Vector3 v) {
        // The offset v is added to rb.centerOfMass before TransformPoint applies position,
        // rotation and scale, so a zero v gives the transformed centre of mass.
        return gameObject.transform.TransformPoint(v + rb.centerOfMass);
    }

    // Converts a direction local to the ship and its relative point of caculation to world coordinates.
    Vector3 CoMLocalToWorldDirection(Vector3 v) {
        // Only localRotation is applied, with no translation, and the centre-of-mass vector is
        // added to v before rotating, so the result carries that offset as well as the direction.
        return gameObject.transform.localRotation * (v + rb.centerOfMass);
    }

    #endregion Math





    #region Physics



    /// <summary>
    /// Thrust and RudderForce read these cached local-space values, so this must run before them
    /// for the current physics step to be used.
    /// </summary>
    void FindLocalVelocities() {
        localAngularVelocity = transform.InverseTransformDirection(rb.angularVelocity);
        localVelocity = transform.InverseTransformDirection(rb.velocity);
        localUp = transform.InverseTransformDirection(up);
        worldRight = transform.right;
        shipMass = rb.mass;
        worldCOM = rb.worldCenterOfMass;
        worldYVelocity = rb.velocity.y;
    }

    /// <summary>
    /// Chained assignment sets all seven accumulators to the shared zero value, so each step's sums
    /// start fresh.
    /// </summary>
    private void ResetTotalForces() {
        totalRelativeForce = totalRelativeForceHeightUnlimited = totalRelativeBonusForce = totalRelativeTorques = totalRelativeRawForce =
            totalRelativeRawBonusForce = totalRelativeRawTorque = zero;
    }

    // Force limiter. Caps the theoretical potential for engine, lift, and wind. One number for all three due to fuel management.
    void LimitTotalForces() {
        // Both caps scale with current mass, so a ship that loses parts also loses absolute thrust
        // allowance.
        maxThrust = maxThrustPercent * shipMass;
        maxBonusThrust = shipMass * maxBonusThrustPercent;

        // The raw force is measured as the sum of absolute components and the limiter is cap over
        // that sum, clamped to 0..1. With maxThrust 500 and raw (300, 0, -400), the sum is 700 and
        // both force totals are scaled by about 0.714. A zero sum with a positive cap divides to
        // infinity and clamps to 1, leaving forces unchanged.
        float totalRF = Mathf.Abs(totalRelativeRawForce.x) + Mathf.Abs(totalRelativeRawForce.y) + Mathf.Abs(totalRelativeRawForce.z);
        float limiter = Mathf.Clamp01(maxThrust / totalRF);
        // The applied scale factor is kept in forceReduction for use outside this method.
        forceReduction = limiter;
        totalRelativeForce *= limiter;
        totalRelativeForceHeightUnlimited *= limiter;
        // Bonus force goes through the same L1 cap, measured from its own raw total.
        totalRF = Mathf.Abs(totalRelativeRawBonusForce.x) + Mathf.Abs(totalRelativeRawBonusForce.y) + Mathf.Abs(totalRelativeRawBonusForce.z);
        limiter = Mathf.Clamp01(maxBonusThrust / totalRF);
        totalRelativeBonusForce = limiter * totalRelativeBonusForce;
        // Each torque axis is capped on its own against mass times maxTorquePercent. With mass
        // 1000 and a percent of 2 the cap is 2000, so a raw x torque of 4000 halves x while y and
        // z can pass untouched.
        limiter = Mathf.Clamp01(shipMass * maxTorquePercent / Mathf.Abs(totalRelativeRawTorque.x));
        totalRelativeTorques.x *= limiter;
        limiter = Mathf.Clamp01(shipMass * maxTorquePercent / Mathf.Abs(totalRelativeRawTorque.y));
        totalRelativeTorques.y *= limiter;
        limiter = Mathf.Clamp01(shipMass * maxTorquePercent / Mathf.Abs(totalRelativeRawTorque.z));
        totalRelativeTorques.z *= limiter;
    }

    void ApplyTotalForces() {

        // Height-limited and unlimited forces are summed and both scaled by thrustMultiplier;
        // AddRelativeForce treats the vector as ship-local.
        rb.AddRelativeForce((totalRelativeForce + totalRelativeForceHeightUnlimited) * thrustMultiplier);
        rb.AddRelativeTorque(totalRelativeTorques * thrustMultiplier);

        // Zeroing here keeps this step's totals from adding into the next step.
        ResetTotalForces();
    }





        #endregion Physics

        // Thrust
        void Thrust() {



        // Calculate using thrust curves. 
        fThrustForce = 0;
        // Per-axis sums and the thrust centre are rebuilt from scratch on every call.
        sThrustForce = 0;
        uThrustForce = 0;
        sThrustTorque = zero;
        uThrustTorque = zero;
        fThrustTorque = zero;
        centerOfThrust = zero;

        // Despite its name, absAvgSpd ends up as the largest |speedMod| / 150 among props that are
        // not excluded from audio.
        absAvgSpd = 0;
        float thrustSum = 0;
        foreach (propellor p in sProps.thrustParts) {
            absAvgSpd = Mathf.Max(Math.Abs(p.speedMod / 150f) * (p.excludeAudio ? 0 : 1), absAvgSpd);
            // Lever arm from the centre of mass to the prop's thrust point, used for both torque
            // and the thrust centre.
            Vector3 offset = p.localThrustPoint - rb.centerOfMass;

            // Refreshes p.thrust before its components are read below.
            p.GetThrust();

            Vector3 shipTorque;
            float reaction;
            // sideMode picks the ship-local axis a prop pushes along: 0 uses thrust.z, 1 uses
            // thrust.x and 2 uses thrust.y; any other value adds nothing.
            switch (p.sideMode) {
                case 0:
                    // f
                    plainThrust = p.thrust.z;
                    // Thrust is scaled by 20 minus the ship's speed along the axis, signed by spin
                    // direction. With plainThrust 10, positive speedMod and local z speed 5,
                    // qthrust is 10 * 15 = 150; at speed 20 it is 0, and faster than 20 it turns
                    // negative.
                    qthrust = plainThrust * (20 - Mathf.Sign(p.speedMod) * localVelocity.z);
                    // The reaction term is the spin already present at this lever arm; below,
                    // torque is multiplied by max(MaxAngularV - reaction, 0), so it fades as the
                    // reaction nears MaxAngularV and stops beyond it.
                    shipTorque = Vector3.Cross(Vector3.Scale(localAngularVelocity, upRight), offset);
                    reaction = shipTorque.z;
                    fThrustForce += qthrust;
                    thrustSum += Mathf.Abs(qthrust);
                    // Running weighted mean of forward-prop offsets. Prop A with |q| 10 sets the
                    // centre to A's offset; prop B with |q| 30 makes the sum 40 and moves it 0.75
                    // of the way to B, matching (10A + 30B) / 40. The guard skips division while
                    // the sum is still zero.
                    if (thrustSum != 0)
                        centerOfThrust += Mathf.Abs(qthrust) / thrustSum * (offset - centerOfThrust);
                    // Torque from this prop is the lever arm crossed with its thrust along the
                    // ship's forward vector.
                    shipTorque = plainThrust * forward;
                    shipTorque = Vector3.Cross(offset, shipTorque);
                    fThrustTorque += shipTorque * Mathf.Max(MaxAngularV - reaction, 0);
                    break;
                case 1:
                    // s
                    plainThrust = p.thrust.x;
                    qthrust = plainThrust * (20 - Mathf.Sign(p.speedMod) * localVelocity.x);
                    shipTorque = Vector3.Cross(Vector3.Scale(localAngularVelocity, upForward), offset);
                    reaction = shipTorque.x;
                    sThrustForce += qthrust;
                    shipTorque = plainThrust * right;
                    shipTorque = Vector3.Cross(offset, shipTorque);
                    sThrustTorque += shipTorque * Mathf.Max(MaxAngularV - reaction, 0);
                    break;
                case 2:
                    // u
                    plainThrust = p.thrust.y;
                    qthrust = plainThrust * (20 - Mathf.Sign(p.speedMod) * localVelocity.y);
                    shipTorque = Vector3.Cross(Vector3.Scale(localAngularVelocity, forwardRight), offset);
                    reaction = shipTorque.y;
                    uThrustForce += qthrust;
                    shipTorque = plainThrust * up;
                    shipTorque = Vector3.Cross(offset, shipTorque);
                    uThrustTorque += shipTorque * Mathf.Max(MaxAngularV - reaction, 0);
                    break;
            }
        }
        // Components are ordered x = side, y = up, z = forward, matching the sideMode mapping, and
        // each is scaled by efficiency.
        f = new Vector3(sThrustForce * efficiency, efficiency * uThrustForce, efficiency * fThrustForce);
        // A NaN component is zeroed before it reaches the accumulators and the rigidbody; debug
        // mode also posts a chat warning.
        for (int i = 0; i < 3; i++)
            if (float.IsNaN(f[i])) {
                f[i] = 0;
                if (ChatManager.debug)
                    ChatManager.chatManager.AddMessage("NaN in prop thrust", null, Color.red);
            }
        // Volume and pitch follow the fastest prop: absAvgSpd 0.6 gives volume 0.5 and pitch 0.6.
        propSpin.volume = absAvgSpd / 1.5f + .1f;
        propSpin.pitch = absAvgSpd;
        // Finally, we apply the forces here.

        totalRelativeForce += f;

        // Roll torque from forward props is multiplied by AirshipGenerator.ShiftToZero of the
        // thrust centre's height.
        fThrustTorque.x = AirshipGenerator.ShiftToZero(centerOfThrust.y, 5f) * fThrustTorque.x;
        // Force limiter
        if (vTurn == 0 &&
            Mathf.Abs(centerOfThrust.x) < 0.5f && fThrust != 0)
            fThrustTorque.y =  0;
        // Before this, forward-prop yaw was zeroed when there is no turn input, the thrust centre
        // lies within 0.5 of the centreline and fThrust is nonzero; all three axis groups are then
        // summed and scaled by efficiency.
        fThrustTorque = efficiency * (fThrustTorque + sThrustTorque + uThrustTorque);
        for (int i = 0; i < 3; i++)
            if (float.IsNaN(fThrustTorque[i]))
            {
                fThrustTorque[i] = 0;
                if (ChatManager.debug)
                    ChatManager.chatManager.AddMessage("NaN in prop torque", null, Color.red);
            }
        // Torque goes into both raw and limited totals, so LimitTotalForces can measure and scale
        // it, while f above went only into totalRelativeForce.
        totalRelativeRawTorque += fThrustTorque;
        totalRelativeTorques += fThrustTorque;
    }

    /// <summary>
    /// For each rudder, the ship's velocity at the rudder (angular part scaled by angularForce plus
    /// linear part scaled by force) is projected onto the rudder's local right axis and negated,
    /// giving a force that opposes flow across the blade. That force, scaled by
    /// rudderReactionReduction, is summed into trueTorqueSum and applied as a force; its moment
    /// about the centre of mass, scaled by rudderSwayReduction and effectiveness, is summed into
    /// trueLatSum and applied as torque.
    /// </summary>
    void RudderForce() {
        Vector3 localRudderPlane, gRudd, gOffset;
        Vector3 trueTorqueSum = zero;
        Vector3 trueLatSum = zero;
        Vector3 gTorque, gLat;
        float calcRudderEffectiveness, komatsu = 0;
        foreach (rudder r in sProps.vRudders) {
            localRudderPlane = transform.InverseTransformDirection(r.rudd.transform.right);
            gOffset = r.localThrustPosition - rb.centerOfMass;
            gTorque = -Vector3.Dot(Vector3.Cross(localAngularVelocity * r.angularForce, gOffset) + localVelocity * r.force, localRudderPlane) * localRudderPlane;
            gRudd = Vector3.Scale(gTorque, rudderReactionReduction);
            gLat = Vector3.Cross(gOffset, gTorque);
            calcRudderEffectiveness = r.partData.effectiveness * r.effectiveness;
            gLat = Vector3.Scale(gLat, rudderSwayReduction) * calcRudderEffectiveness;
            trueTorqueSum += gRudd;
            trueLatSum += gLat;
            // komatsu totals each rudder's absolute yaw lever from its stored plane, force and
            // effectiveness, and later sets how hard the sums are scaled down.
            komatsu += Mathf.Abs(Vector3.Cross(gOffset, r.shipLocalRudderPlane * r.force * calcRudderEffectiveness).y);
            // Rudders with sideMode 0 or 2 also add a mirrored twin: the offset is negated and the
            // plane's x flipped, then the same force and moment math runs again.
            if (r.sideMode == 0 | r.sideMode == 2) {
                gOffset *= -1;
                gTorque = Vector3.Cross(localAngularVelocity * r.angularForce, gOffset) + localVelocity * r.force;
                localRudderPlane.x *= -1;
                gTorque = -Vector3.Dot(gTorque, localRudderPlane) * localRudderPlane;
                trueTorqueSum += Vector3.Scale(gTorque, rudderReactionReduction);
                gLat = Vector3.Cross(gOffset, gTorque);
                trueLatSum += Vector3.Scale(gLat, rudderSwayReduction) * calcRudderEffectiveness;
            }
        }
        // The yaw allowance is four times start mass. With startMass 5000 the cap is 20000, so
        // komatsu 40000 scales both sums by 0.5; komatsu of 1 or less leaves them at full
        // strength.
        float sigmaKomatsu = startMass * 4;
        if (komatsu > 1)
            sigmaKomatsu = Mathf.Clamp01(sigmaKomatsu / komatsu);
        else
            sigmaKomatsu = 1;
        // Rudder output is applied here directly, so LimitTotalForces and thrustMultiplier never
        // touch it.
        rb.AddRelativeForce(trueTorqueSum * sigmaKomatsu);
        rb.AddRelativeTorque(trueLatSum * sigmaKomatsu);
    }




    /// <summary>
    /// Each cannon group's active flag is set from its matching fire flag on every call, so
    /// clearing a flag turns that side off.
    /// </summary>
    private void fireFixedCannons() {

        foreach (shipPart s in sProps.portsideCannons) {
            s.active = firePort;
        }
        foreach (shipPart s in sProps.starboardCannons) {
            s.active = fireStarboard;
        }
        foreach (shipPart s in sProps.aftCannons) {
            s.active = fireAft;
        }
        foreach (shipPart s in sProps.forwardCannons) {
            s.active = fireForward;
        }

    }

    /// <summary>
    /// getPressureDraw is a multicast delegate; every subscriber is called when pressure is summed.
    /// </summary>
    public void SubscribeDraw(GetPressureDraw sub) {
        getPressureDraw += sub;
    }
    /// <summary>
    /// Removal runs inside try/catch, and any exception only prints a message.
    /// </summary>
    public void UnsubscribeDraw(GetPressureDraw sub) {
        try {
            getPressureDraw -= sub;
        } catch {
            print("unsubscribe error");
        }
    }





    /// <summary>
    /// Actions added here run when FinalizeBuild invokes finalizeParts.
    /// </summary>
    public void SubscribeFinalize(FinalizeParts sub) {
        finalizeParts += sub;
    }


    /// <returns>The pressure required.</returns>
    int SumAllPressureDraws() {
        // Every subscriber gets the same ref int, so the total is whatever the chain leaves in it;
        // with no subscribers the result is 0.
        int sum = 0;
        if (getPressureDraw != null)
            getPressureDraw(ref sum);
        return sum;
    }



    /// <summary>
    /// Capacitor fields are zeroed on each call. With capacitors present, a need below pressureMax
    /// - 1 goes to giveCapacitorPressure and anything else to getCapacitorPressure; with none, both
    /// fields stay 0.
    /// </summary>
    void CalcPresReq() {
        pressureReq = SumAllPressureDraws();
        capacitorPressure = 0;
        availableCapcitorPressure = 0;
        if (capacitorCount > 0) {
            if (pressureReq < pressureMax - 1)
                giveCapacitorPressure();
            else
                getCapacitorPressure();
        }
    }





    /// <summary>
    /// Local to global using center of mass. Make sure to use the local position relative to the center of mass!
    /// </summary>
    /// <param name="localOffset">Local to the ship's center of mass.</param>
    public Vector3 GetWorldCOM(Vector3 localOffset) { return transform.TransformPoint(rb.centerOfMass + localOffset); }



    /// <summary>
    /// Each flag is set or cleared on its own: grounded when totalLift is under ten times mass
    /// (mass 1000 needs 10000 lift), pressureless without pressure, clipped with no thrust parts.
    /// Only a change in the combined state asks GMData to recheck.
    /// </summary>
    public void CheckIfDisabled() {
        shipManager.disabledStatus oldState = shipState;
        if (totalLift < rb.mass * 10)
            shipState |= shipManager.disabledStatus.grounded;
        else
            shipState &= ~shipManager.disabledStatus.grounded;
        if (!hasPressure)
            shipState |= shipManager.disabledStatus.pressureless;
        else
            shipState &= ~shipManager.disabledStatus.pressureless;
        if (sProps.thrustParts.Count <= 0)
            shipState |= shipManager.disabledStatus.clipped;
        else
            shipState &= ~shipManager.disabledStatus.clipped;
        if (oldState != shipState)
            GMData.GMDataScript.checkForDisabled = true;
    }







    /// <summary>
    /// The server also counts as having authority over a ship that no client owns.
    /// </summary>
    public bool HasAuthority() {
        return hasAuthority || (isServer && networkIdentity.clientAuthorityOwner == null);
    }





    /// <summary>
    /// Picks a turret that is not AI, allows AI and has groupNum below 2; negative groups get 10
    /// added so they rank after 0 and 1. Groups 1 and -1 score 1 and 9, so 1 wins, and group 0
    /// beats both. If none qualify, null is passed on.
    /// </summary>
    public void AddAIGunner() {
        int closestSlotIndex = 100;
        turret closestSealedTurret = null;
        foreach (turret t in sProps.turrets) {
            if (!t.isAI && t.sp.groupNum < 2 && t.allowAI) {
                int slotVal = t.sp.groupNum + (t.sp.groupNum < 0 ? 10 : 0);
                if (slotVal < closestSlotIndex) {
                    closestSlotIndex = slotVal;
                    closestSealedTurret = t;
                }
            }
        }
        // The current gunner count doubles as the slot index.
        AddFreeAITurret(closestSealedTurret, aiGunners);
    }

    // ai from edit mode
    public void AddFreeAITurret(turret turr, int slot) {
        // Over the limit, at a negative count or with no turret, the counter still rises without a
        // seat, and RemoveAIGunner's mirrored check lowers it the same way, so calls stay paired.
        if (aiGunners >= maxAIGunners || aiGunners < 0) {
            aiGunners += 1;
            return;
        }
        if (!turr) {
            aiGunners += 1;
            return;
        }
        // The slot is stored on the turret and in aiGunnerSlot so RemoveAIGunner can find it by
        // index.
        turr.freeAI = slot;
        aiGunnerSlot[slot] = turr;
        turretAI ai = Instantiate(turretAIModule, turr.transform).GetComponent<turretAI>();
        ai.transform.localPosition = Vector3.zero;
        ai.transform.localRotation = Quaternion.identity;
        ai.loyal = true;
        turr.isAI = true;
        // Only the server tells clients and requests the turret mount.
        if (isServer) {
            RpcAddAIGunner(turr.sp.partNum);
            commands.cmds.TurretMountRequest(gameObject, turr.sp.partNum);
        }
        aiGunners += 1;
    }

    [ClientRpc]
    void RpcAddAIGunner(ushort p) {
        // The host already added the AI locally, so only pure clients act; before the build is
        // done the call waits in the finalize queue because the parts may not exist yet.
        if (!isServer) {
            if (done)
                AddAIGunnerClient(p);
            else SubscribeFinalize(() => { AddAIGunnerClient(p); });
        }
    }

    /// <summary>
    /// The part is found by its network part number; if no turret is there, only a log line is
    /// written and the count is left alone.
    /// </summary>
    public void AddAIGunnerClient(ushort p) {
        turret t = sProps.parts[p].GetComponent<turret>();
        if (t) {
            GameObject ai = Instantiate(turretAIModule, t.transform);
            ai.transform.localPosition = Vector3.zero;
            ai.transform.localRotation = Quaternion.identity;
            t.isAI = true;
            aiGunners += 1;
        } else {
            Debug.Log("Tried to add AI to missing turret");
        }
    }

    /// <summary>
    /// Removal is last in, first out: with aiGunners 2 and max 2 the count drops to 1 and slot 1 is
    /// cleared. Counts out of range just decrement, mirroring AddFreeAITurret.
    /// </summary>
    public void RemoveAIGunner() {
        if (aiGunners < 1 || aiGunners - 1 >= maxAIGunners) {
            aiGunners -= 1;
            return;
        }
        aiGunners -= 1;
        turret ait = aiGunnerSlot[aiGunners];
        if (ait && ait.isAI) {
            ait.freeAI = -1;
            ait.RemoveAI();
            ait.isAI = false;
            ait.DetermineIfActive();
            if (isServer) {
                RpcRemoveAIGunner(ait.sp.partNum);
            }
        }
    }

    [ClientRpc]
    void RpcRemoveAIGunner(ushort p) {
        if (!isServer)
        {
            // Like the add path, clients queue the removal until parts are finalized.
            if (!done)
                finalizeParts += () => { ClientRemoveAiGunner(p); };
            else ClientRemoveAiGunner(p);
        }
    }

    /// <summary>
    /// Clients also clear both gun flags and fire overrides; g2 may be absent, so it is
    /// null-checked.
    /// </summary>
    void ClientRemoveAiGunner(ushort p) {
        turret t = sProps.parts[p].GetComponent<turret>();
        if (t && t.isAI) {
            t.freeAI = -1;
            t.RemoveAI();
            t.isAI = false;
            t.DetermineIfActive();
            t.g1On = false;
            t.g2On = false;
            t.g1.fireOverride = false;
            if (t.g2 != null)
                t.g2.fireOverride = false;
            aiGunners -= 1; // Subtract only if we found it
        }
    }

    /// <summary>
    /// Ram damage is capped across all calls, and the return value is only the part that fits. With
    /// max 1000 and 900 taken, d 300 returns 100 and stores 1000; any later call then returns 0.
    /// </summary>
    public float ClampRamDamage(float d) {
        ramDamage += d;
        if (ramDamage > maxRamDamage)
        {
            d -= ramDamage - maxRamDamage;
            ramDamage = maxRamDamage;
        }
        return d;
    }

    /// <summary>
    /// Elapsed time must be strictly between 0 and the window, so damage stamped at the current
    /// match time does not count.
    /// </summary>
    public bool IsRecentlyDamaged(bool extraction = false, float time = 30f) {
        float timeSince = GMData.GMDataScript.matchTime - (extraction ? timeLastDamagedExtract : timeLastDamaged);
        return timeSince < time && timeSince > 0;
    }

    /// <summary>
    /// Composes local rotations and positions up the parent chain until this ship's transform,
    /// ignoring scale; the walk ends only there.
    /// </summary>
    public Vector3 GetLocalPoint(Transform part) {
        Vector3 localPoint = Vector3.zero;
        while (part != gameObject.transform) {
            localPoint = part.localRotation * localPoint + part.localPosition;
            part = part.parent;
        }
        return localPoint;
    }
    /// <summary>
    /// Parent rotations are multiplied on the left, so the result maps from the part's frame to
    /// ship-local.
    /// </summary>
    public Quaternion GetLocalRotation(Transform part) {
        Quaternion localRotation = Quaternion.identity;
        while (part != gameObject.transform) {
            localRotation = part.localRotation * localRotation;
            part = part.parent;
        }
        return localRotation;
    }

    public int GetStartFirepower() { return startFirepower; }
    /// <summary>
    /// AI ships and forts count 0; others add half their start firepower using integer division, so
    /// 4001 gives 17000.
    /// </summary>
    public int GetTeamPower() { // power calculated out of limit
        if (isAI || playerFortress || siegeFort)
            return 0;
        return 15000 + startFirepower / 2;
    }



    public void FinalizeBuild() {

        // Copy this so we can sort it
        if (cleanedUp)
            return;

        // The ship is marked done before the queued finalize actions run at the end of this
        // method.
        MarkDone();
        // Firepower parts are re-sorted by ascending fp into a new list.
        firePowerParts = new List<shipPart>(firePowerParts.OrderBy(p => p.props.fp));

        // Extra inertia is added once to the rigidbody's tensor here.
        rb.inertiaTensor += bonusInertia;

        if (sProps.rootCt < 1)
            rb.isKinematic = false; // Make sure the rigidbody is not kinematic, but only if the root isn't acting as a base
        else {
            // With a root base present, the ship is moved back by its rotated root centre, and the
            // synced position is set to match.
            Vector3 correctOffset = transform.position - transform.localRotation * sProps.rootCenter;
            transform.position = correctOffset;
            positionSync.netPosition = correctOffset;
        }

        if (isClient)
            rb.detectCollisions = true;

        if (skullBounty && GMData.GMDataScript.allowBounties)
            PositionSkullBountyMarker();

        // An airship's lift / 10 covers its mass; a watercraft needs start buoyancy added to reach
        // it. Mass 1000 with lift 8000 and buoyancy 3000 gives 800 (no airship) and 1100
        // (watercraft). Anything with legs, or neither, is a landship.
        airship = totalLift / 10 >= rb.mass;
        waterCraft = !airship && ( totalLift + sProps.startBuoyancy ) / 10 >= rb.mass;
        landship = ( !airship && !waterCraft ) || sProps.legCount > 0;

        // Floating craft with no legs or root base are placed one unit above base sea level.
        if( waterCraft && !landship && sProps.rootCt <= 0 )
        {
            Vector3 correctOffset = transform.position;
            correctOffset.y = GMData.GMDataScript.GetBaseSeaLevel() + 1.0f;
            transform.position = correctOffset;
            positionSync.netPosition = correctOffset;
        }

        // Ships under 10000 mass get one AI gunner seat, heavier ones two.
        if (rb.mass < 10000)
            maxAIGunners = 1;
        else
            maxAIGunners = 2;

        // Every incentive's value comes off firepower, and the list is then dropped.
        int powerReduction = 0;

        FPIncentive.IncentiveData ida = new FPIncentive.IncentiveData();
        ida.incentives = firepowerIncentives;
        foreach (FPIncentive fpi in firepowerIncentives)
        {
            powerReduction += fpi.GetIncentiveValue( ida );
        }
        firePower -= powerReduction;
        firepowerIncentives = null;

        foreach (fixedCannon fc in sProps.fixedCannons)
        {
            if (fc.captainAimableFirepower)
                IncreaseCaptainAimableFirepower(fc.sp.props.fp);
        }

        CalculateFirepowerLegality();

        lastCheckedMass = rb.mass;
        startMass = rb.mass;
        // Ram damage is capped at a quarter of start mass.
        maxRamDamage = startMass / 4; // Subject to change, but clamp the ram damage so that the excessive force exerted by something like a whale doesn't kill
        startFirepower = firePower;
        if (team > -1)
        {
            GMData.GameTeamData teamdata = GMData.GMDataScript.teamData[team];
            if (teamdata.clanData != null)
            {
                teamdata.clanData.AddShip(this);
            }
        }
        // Lerp clamps its t, so mass 15000 gives 0.675 and anything at or above 30000 gives 0.35.
        rb.maxAngularVelocity = Mathf.Lerp(1.0f, 0.35f, startMass / 30000.0f);
        starterShip = sProps.cargoCapacity <= 33 && startMass <= 7500 && startFirepower <= 4000;
        if (isServer)
            team = team;
        // Linear drag is at least mass * 8 / 364000, so mass 36400 gives 0.8; angular drag then
        // comes from a curve on that drag, with a floor of 0.08.
        startDragLinear = rb.drag = Mathf.Max(rb.drag, startMass * 8 / 364000);
        rb.angularDrag = rb.drag * angularDragCoefficientCurve.Evaluate(rb.drag);
        startDragAngular = rb.angularDrag = Mathf.Clamp(rb.angularDrag, 0.08f, Mathf.Infinity);

        sProps.calculateCollisionMatrix();

        // Spawn a ship with landship stuff above water/command given position slightly above ground
        if (landship && sProps.rootCt <= 0)
        {
            Vector3 correctOffset = transform.position;
            correctOffset.y += sProps.height / 2 + 3;
            transform.position = correctOffset;
            positionSync.netPosition = correctOffset;
        }

        // AI setup wires the brain to this ship before it picks gains, weapons and a role; a
        // fortress here is a ship with no props but at least one cargo pad.
        if (isAI) {
            sProps.fortress = ( sProps.propCount == 0 && System.Linq.Enumerable.Any( sProps.cargoPads ) );
            aiBrain.rb = rb;
            aiBrain.shipToManage = this;
            aiBrain.sProps = sProps;
            aiBrain.FindGains();
            NerfAITurrets( 30 );
            aiBrain.PrepFixedWeapons();
            aiBrain.PickCombatRole();
            crewOrders = randomOrders[UnityEngine.Random.Range( 0, randomOrders.Length )];
            aiBrain.enabled = true;
        }

        // Runs every action queued through SubscribeFinalize or finalizeParts while the build was
        // not done.
        finalizeParts?.Invoke();
        StartCoroutine(FinishCombines());
        if (isServer && isAI)
        {
            // AI cargo is filled on the server from a random seed.
            StartCoroutine(FillWithRandomCargo(UnityEngine.Random.Range(int.MinValue, int.MaxValue)));
        }
        // Weather effects on combined meshes are skipped at the lowest quality level.
        if (QualitySettings.GetQualityLevel() > 0)
        {
            switch (GMData.GMDataScript.md.weather)
            {
                case MapData.Weather.snowy:
                    SnowifyCombine();
                    break;
                case MapData.Weather.rainy:
                    RainifyCombine();
                    break;
            }
        }

        CheckIfDisabled();

        if (ChatManager.debug)
            ChatManager.chatManager.AddMessage("Ship created at: " + transform.position.ToString() + " " + GMData.GMDataScript.allAirships.Count.ToString( ));

        PaintMapMarker();
        if (totalLift == 0 && startMass >= 10000 && sProps.propCount == 0 && !canFastTravel)
            sailingShip = true;

        // Huff and spin audio stop when the ship has no engines or props.
        if (sProps.engineCount < 1)
            engineHuff.Stop();
        if (sProps.propCount < 1)
            propSpin.Stop();
    }

    /// <summary>
    /// The label compares the local player's team clan with this ship's team clan, but the marker
    /// only becomes eligible when that clan ID is above 0.
    /// </summary>
    void PaintMapMarker() {
        eligableToShowMarker = false;
        if (mapMarkerSprite && team > -1) {
            GMData.GameTeamData gtd = GMData.GMDataScript.teamData[team];
            if ( playercontrol.localPC ) {
                int myTeam = playercontrol.localPC.hpModule.team;
                if ( myTeam > -1 ) {
                    if ( GMData.GMDataScript.teamData[myTeam].clanID == gtd.clanID )
                        mapMarkerSprite.GetComponent<Note>().note = "Ally Ship";
                    else
                        mapMarkerSprite.GetComponent<Note>().note = "Enemy Ship";
                }
            }
            if ( gtd.clanID > 0 ) {
                mapMarkerSprite.material = gtd.clanData.flag.blipCoreMaterial;
                eligableToShowMarker = true;
            }
        }

        DecideToShowMarker();
    }

    public void DecideToShowMarker() {
        // The sprite is toggled only when the desired state differs from the current one.
        bool willShowMarker = eligableToShowMarker && showMapMarker > 0;
        if (willShowMarker != showingMarker) {
            mapMarkerSprite.gameObject.SetActive(willShowMarker);
            showingMarker = willShowMarker;
        }
    }

    /// <summary>
    /// The marker keeps the ship's local x and z and sits at a fixed height of 300.
    /// </summary>
    void PositionMapMarker()
    {
        if (mapMarkerTransform)
        {
            Vector3 static_not_visible = transform.localPosition;
            static_not_visible.y = 300;
            mapMarkerTransform.localPosition = static_not_visible;
        }
    }

    /// <summary>
    /// In battlefield mode, team 0 swaps red cosmetics for blue and team 1 swaps blue for red, each
    /// only if the first was selected.
    /// </summary>
    public void ApplyPaletteSwap(HashSet<Cosmetic> selection)
    {
        // In battlefield, GM's clan is substituted for the team color scheme. This prefers the friendly diffuse pallete.
        if(GMData.GMDataScript.GameMode == GameModesData.GameModes.battlefield)
        {
            if (team == 0)
            {
                // If we don't have that paint scheme as an option, add another paint scheme to the list.
                if (selection.Remove(Cosmetic.redCanvas)) selection.Add(Cosmetic.blueCanvas);
                if (selection.Remove(Cosmetic.redSails)) selection.Add(Cosmetic.blueSails);
                if (selection.Remove(Cosmetic.redStripe)) selection.Add(Cosmetic.blueStripe);
                if (selection.Remove(Cosmetic.deepRedStripe)) selection.Add(Cosmetic.deepBlueStripe);
            } else if (team == 1)
            {
                if (selection.Remove(Cosmetic.blueCanvas)) selection.Add(Cosmetic.redCanvas);
                if (selection.Remove(Cosmetic.blueSails)) selection.Add(Cosmetic.redSails);
                if (selection.Remove(Cosmetic.blueStripe)) selection.Add(Cosmetic.redStripe);
                if (selection.Remove(Cosmetic.deepBlueStripe)) selection.Add(Cosmetic.deepRedStripe);
            }
        }
        // With a local player, every swap whose required cosmetic is selected writes one pixel
        // into the diffuse or specular palette, then both textures upload. Otherwise the selected
        // cosmetics are stored as ints, in shipCosmetics order.
        if (playercontrol.localPC)
        {
            foreach(ColorSwap cs in qm.colorSwapOptions)
            {
                // Skip if we don't have the requisite paint for this
                if (!selection.Contains(cs.requiredCosmetic)) continue;
                switch (cs.targetTexture)
                {
                    case ColorSwap.TargetTexture.diffuse:
                        colorPallete.SetPixel(cs.palleteLocation.x / 4, cs.palleteLocation.y / 4, cs.newColor);
                        break;
                    case ColorSwap.TargetTexture.specular:
                        specularPallete.SetPixel(cs.palleteLocation.x / 4, cs.palleteLocation.y / 4, cs.newColor);
                        break;
                }
            }
            colorPallete.Apply();
            specularPallete.Apply();
        } else
        { // If client authority, we need client authority data for the effects. Generate from passed HS so server can manage inventory to prevent cheating.
            List<int> options = new List<int>();
            foreach(Cosmetic cosm in shipCosmetics)
            {
                if (selection.Contains(cosm))
                    options.Add((int)cosm);
            }
            colorSwapsApplied = options.ToArray();
        }
    }
    // Apply the modified pallette effect on a clip-based materials
    public void ApplyPaletteSwap(int[] selection)
    {
        // Converts the int list back into cosmetics before running the same swap.
        ApplyPaletteSwap(IntToCosmeticLoadout(selection));
    }

    [ClientRpc]
    public void RpcSyncColorPalette(int[] selection)
    {
        // The host already applied the palette during setup.
        if (isServer) return; // Server, being host-authority, will have synced this according to inventory on setup.
        ApplyPaletteSwap(selection);
    }

    // This is designed for free play, so harder enemies are fine.
    void NerfAITurrets(float rangeBonus) {
        foreach (turret t in sProps.turrets) {
            GameObject ai = Instantiate( turretAIModule, t.transform );
            ai.transform.localPosition = Vector3.zero;
            ai.transform.localRotation = Quaternion.identity;
            ai.GetComponent<turretAI>().targetRandomness = 0.2f;
            if ( isServer )
                commands.cmds.TurretMountRequest( gameObject, t.sp.partNum );
        }
    }

    /// <summary>
    /// A buff value of 1 means no change, so that step is skipped; the RPC goes to clients every
    /// time.
    /// </summary>
    public void ServerBuffShip( float dmgBuff, int effect, float hpBuff )
    {
        buffEffect = effect;
        if( hpBuff != 1 )
            BuffPartHP( hpBuff );
        if( dmgBuff != 1 )
            BuffAITurrets( dmgBuff );
        RpcBuff( dmgBuff, effect, hpBuff );
    }

    // host server only
    void BuffPartHP( float buff )
    {
        // Until the build is done the buff is queued. Afterwards each part's max HP is multiplied,
        // truncated to int and copied to current HP: 150 * 1.5 gives 225.
        hpBuff = buff;
        if( !done )
            SubscribeFinalize( () => { BuffPartHP( buff ); } );
        else
        for( int p = 0; p < partCount; p++ )
        {
            shipPart sp = sProps.parts[ p ];
            sp.hp = sp.props.maxHp = (int)(sp.props.maxHp * buff);
        }
    }

    // host server only
    void BuffAITurrets(float amount) {
        // Queued until the build is done; afterwards turrets without an AI module get one, and
        // every loaded projectile on turrets and fixed cannons is buffed.
        dmgBuff = amount;
        if (!done) {
            SubscribeFinalize(() => { BuffAITurrets(amount); });
            return;
        }
        foreach (turret t in sProps.turrets) {
            if (t) {
                if (!t.GetComponentInChildren<turretAI>()) {
                    GameObject ai = Instantiate(turretAIModule, t.transform);
                    ai.transform.localPosition = Vector3.zero;
                    ai.transform.localRotation = Quaternion.identity;
                    ai.GetComponent<turretAI>().targetRandomness = 0.2f;
                    if (isServer)
                        commands.cmds.TurretMountRequest(gameObject, t.sp.partNum);
                }

                if (t.g1 && t.g1.pArray != null)
                    foreach (projectile p in t.g1.pArray)
                        if (p)
                            p.Buff(amount);
                if (t.g2 && t.g2.pArray != null)
                    foreach (projectile p in t.g2.pArray)
                        if (p)
                            p.Buff(amount);
            }
        }
        foreach (fixedCannon t in sProps.fixedCannons) {
            foreach (projectile p in t.pArray)
                if (p)
                    p.Buff(amount);
        }
    }

    // Buff damage is client safe.
    void BuffDamage(float amount) {
        // Only buffs existing projectiles and adds no AI modules.
        foreach (turret t in sProps.turrets)
            if (t) {
                if (t.g1 && t.g1.pArray != null)
                    foreach (projectile p in t.g1.pArray)
                        if (p)
                            p.Buff(amount);
                if (t.g2 && t.g2.pArray != null)
                    foreach (projectile p in t.g2.pArray)
                        if (p)
                            p.Buff(amount);
            }
        foreach (fixedCannon t in sProps.fixedCannons)
            foreach (projectile p in t.pArray)
                if (p)
                    p.Buff(amount);
    }

    /// <summary>
    /// Checks run in order: forts and untargetable ships, unassigned teams, PvP rules, then allies
    /// unless ignoreTeams. AI ships defer to their brain. Defensive players attack AI only if it
    /// ever had a bounty, and players only if that team attacked them or ignoreTeams is set.
    /// </summary>
    public bool VerifyTarget(shipManager sm, bool standalonePart = false, bool ignoreTeams = false) {
        if (sm.playerFortress || (sm.doNotAutoTarget && !standalonePart))
            return false;
        if (team < 0 || sm.team < 0)
            return false;
        if (!GMData.GMDataScript.AllowPvP(team, sm.team))
            return false;
        if (aiBrain) {
            if (GMData.GMDataScript.IsTeamAlly(team, sm.team) && !ignoreTeams)
                return false;
            return aiBrain.VerifyTarget(sm);
        } else {
            if (GMData.GMDataScript.IsTeamAlly(team, sm.team) && !ignoreTeams)
                return false;
            switch( targetingAggression )
            {
                default:
                case TargetingAggression.aggressive:
                    return true;
                case TargetingAggression.defensive:
                    if( sm.isAI )
                        return sm.everHadABounty;
                    else
                        return GMData.GMDataScript.teamData[ team ].attackedByTeams[ sm.team ] || ignoreTeams;
            }
        }
    }

    /// <summary>
    /// Unlike VerifyTarget, this path has no ally check of its own.
    /// </summary>
    public bool VerifyTeamTarget(int t)
    {
        if (!GMData.GMDataScript.AllowPvP(team, t))
            return false;
        if (aiBrain)
            return aiBrain.VerifyTeamTarget( t );
        else
            switch (targetingAggression)
            {
                default:
                case TargetingAggression.aggressive:
                    return true;
                case TargetingAggression.defensive:
                    return GMData.GMDataScript.teamData[ team ].attackedByTeams[ t ];
            }
    }


    /// <summary>
    /// The flag is set before the rebuild coroutine starts.
    /// </summary>
    public void ServerStartRebuild() {
        rebuildingShip = true;
        StartCoroutine(WaveRebuild());
    }
}
