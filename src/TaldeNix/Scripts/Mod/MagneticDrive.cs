/*
 * Drives a ship along a fixed direction. Holding the part's weapon-group button charges it, and a
 * full charge turns into a discharge that pushes the rigidbody toward maxSpeed. Releasing the
 * button, taking damage, drifting off course or moving too slowly ends the discharge and starts a
 * cooldown. chargeLevel carries the whole cycle: negative values are cooldown counting up to zero,
 * zero to chargeToFire is charge, and a discharge pins it at chargeToFire. Only the authority
 * instance decides when to start and end and then sends commands; other instances enter these
 * states through the public StartCharge, StartDischarge and EndDischarge. All drives on one ship
 * share one MDShipWidePartData for particles and audio.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MagneticDrive : MonoBehaviour
{
    [SerializeField] shipPart sp;
    [SerializeField] float maximumSpin = 1f;
    [SerializeField] float baseSpin = 1f;
    [SerializeField] float maxSpeed = 30f;
    [SerializeField] float power = 9;
    [SerializeField] float rotationDamping = -1;
    [SerializeField] float velocityDamping = -1;
    /// <summary>
    /// Negative so that EndDischarge leaves chargeLevel below zero; FixedUpdate counts it up one
    /// unit per second, so the default means 60 seconds before charging can restart.
    /// </summary>
    [SerializeField] float cooldown = -60;
    [SerializeField] float maxDeflection = 5;
    [SerializeField] float alignmentForce = 1;
    [SerializeField] int pressureToCharge = 1000;
    [SerializeField] float supportsMass = 12500;

    [SerializeField] Animator a;
    float timeGoingSlow = 0;
    float maxTimeGoingSlow = 1;

    shipManager sm;
    Rigidbody rb;

    int speedHash;

    float chargeLevel = 0;
    [SerializeField] float chargeToFire = 10;
    /// <summary>
    /// Charge level at which GetBrakeLevel reaches 1; with the default chargeToFire of 10, damping
    /// ramps up over the whole charge.
    /// </summary>
    float chargeUntilFullBrake = 10;

    bool discharging = false;

    Vector3 travelDirection;

    int lastHP;

    bool charging = false;

    [SerializeField] GameObject particlePrefab;
    [SerializeField] GameObject activateAudPrefab;
    [SerializeField] GameObject droneAudioPrefab;

    MDShipWidePartData shipWideData;

    private void Awake()
    {
        sp.initialize += Init;
    }

    private void Start()
    {
        speedHash = Animator.StringToHash("speed");
    }

    void Init()
    {
        sm = sp.sm;
        rb = sm.rb;

        sp.SubscribeDisableRebuild(DisableSelf, Reinstate);
        sm.SubscribeDraw(GetDraw);

        sm.canFastTravel = true;

        // One shared instance per ship holds the particle and audio objects for every drive on it
        // and counts how many drives are charging or discharging.
        shipWideData = sm.GetShipWidePartData<MDShipWidePartData>(out _, 0);
        shipWideData.Add(this);

        sp.syncState += SyncState;
    }

    void SyncState(shipPart.BuildableSyncMessage syncMessage)
    {
        // Replays the current state as RPCs. A discharge needs travelDirection, which only the
        // charge call carries, so it is sent as a charge followed by a discharge.
        if (charging) syncMessage.cmds.RpcStartMagDriveCharge(sm.gameObject, sp.partNum, travelDirection);
        else if (discharging)
        {
            syncMessage.cmds.RpcStartMagDriveCharge(sm.gameObject, sp.partNum, travelDirection);
            syncMessage.cmds.RpcStartMagDriveDischarge(sm.gameObject, sp.partNum);
        }
    }

    void GetDraw(ref int draw)
    {
        // Pressure is drawn while any positive charge remains outside a discharge, including while
        // the charge drains after release.
        if (chargeLevel > 0 & !discharging) draw += pressureToCharge;
    }

    float GetChargeRate()
    {
        // Below full efficiency the rate is also halved: at efficiency 0.8 and a 0.02 s step this
        // gives 0.008 per step, so reaching a chargeToFire of 10 takes 1250 steps.
        if (sm.efficiency < 1) return Time.fixedDeltaTime * sm.efficiency * 0.5f;
        else return Time.fixedDeltaTime * sm.efficiency;
    }

    public void EndDischarge()
    {
        chargeLevel = cooldown;
        discharging = false;
        shipWideData.DeactivateOne();
    }

    private void FixedUpdate()
    {
        // Clamped at zero because cooldown makes chargeLevel negative, which would otherwise give
        // the animator a negative speed.
        a.SetFloat(speedHash, Mathf.Clamp(chargeLevel * maximumSpin + baseSpin, 0, float.MaxValue));

        if (discharging)
        {
            charging = false;

            if (sm.qualityLevel < 3)
            {
                
                // Equals 1 at or below the ceiling start and falls linearly to 0 at 50 units above
                // it.
                float middleConcentration = 1 - Mathf.Clamp01((rb.position.y - GMData.GMDataScript.ceilingStart)/ 50.0f);

                // Proportional push toward maxSpeed along travelDirection, which becomes a brake
                // above that speed. Ships heavier than supportsMass lose thrust by the squared
                // ratio: at mass 25000 and supportsMass 12500 the factor is 0.25.
                rb.AddForce(travelDirection * (Mathf.Pow(Mathf.Clamp01(supportsMass / rb.mass), 2.0f) * middleConcentration * rb.mass * power * (maxSpeed - Vector3.Dot(sm.rb.velocity, travelDirection))));
                Damp();
                Align();
            }


            // Accumulates time spent below half of maxSpeed along the travel direction and bleeds
            // it off when faster; more than maxTimeGoingSlow of accumulated slowness ends the
            // discharge.
            if (Vector3.Dot(travelDirection, rb.velocity) < (maxSpeed * 0.5f)) timeGoingSlow += Time.fixedDeltaTime;
            else timeGoingSlow = Mathf.Clamp(timeGoingSlow - Time.fixedDeltaTime, 0, float.MaxValue);


            if (sm.HasAuthority())
            {
                // Ends on turning more than maxDeflection degrees away, staying slow too long,
                // releasing the button, or losing any hp since the last step.
                if (Vector3.Angle(travelDirection, transform.forward) > maxDeflection | timeGoingSlow > maxTimeGoingSlow | !sm.GetWeaponGroup(sp.groupNum) | sp.hp < lastHP)
                {
                    EndDischarge();
                    playercontrol.localPC.cmds.CmdEndMagDriveCharge(sm.gameObject, sp.partNum);
                }
                lastHP = sp.hp;
            }
        }
        else
        {
            // A negative chargeLevel is cooldown, which blocks a new charge even while the button
            // is held.
            bool newCharging = sm.GetWeaponGroup(sp.groupNum) & chargeLevel >= 0;

            if (newCharging != charging)
            {
                if (newCharging & !charging)
                {
                    if (sm.HasAuthority())
                    {
                        // The direction is captured once from the current facing and kept for the
                        // whole charge and discharge.
                        StartCharge(transform.forward);
                        playercontrol.localPC.cmds.CmdStartMagDriveCharge(sm.gameObject, sp.partNum, travelDirection);
                    }
                }
                else if (!newCharging & charging)
                {
                    // Runs on every instance, so a release ends the charge locally without needing
                    // a command.
                    EndCharge();
                }
            }


            if (charging)
            {
                // Any damage during the charge resets it to zero.
                if (sp.hp < lastHP) chargeLevel = 0;
                else chargeLevel = Mathf.Clamp(chargeLevel + GetChargeRate(), 0, chargeToFire);

                lastHP = sp.hp;
                Damp();
                Align();

                if (chargeLevel >= chargeToFire & sm.HasAuthority())
                {
                    StartDischarge();
                    playercontrol.localPC.cmds.CmdStartMagDriveDischarge(sm.gameObject, sp.partNum); //Alert others to an impending lightspeed boom
                }
            }
            else
            {
                if (chargeLevel < 0)
                {
                    chargeLevel += Time.fixedDeltaTime;
                    // Returning here skips the drain and the hp bookkeeping until cooldown has
                    // finished.
                    return;
                }

                if (sp.hp < lastHP) chargeLevel = 0;
                else chargeLevel = Mathf.Clamp(chargeLevel - Time.fixedDeltaTime, 0, chargeToFire);

                lastHP = sp.hp;
            }
        }
    }

    private void EndCharge()
    {
        charging = false;
        // Releasing early still costs half the cooldown, or keeps a longer remaining one: with the
        // default -60, chargeLevel becomes -30.
        chargeLevel = Mathf.Min(cooldown/2, chargeLevel);

        shipWideData.DeactivateOne();
    }

    public void StartCharge(Vector3 direction)
    {
        travelDirection = direction;

        shipWideData.ActivateOne();

        charging = true;
    }

    public void StartDischarge()
    {
        timeGoingSlow = 0;
        discharging = true;
        charging = false;
        // Pinned at full so GetBrakeLevel gives full damping and the drone volume stays at its
        // maximum for the whole discharge.
        chargeLevel = chargeToFire;

        shipWideData.PlayDischargeAudio();
    }

    void Align()
    {
        // The cross product turns forward toward travelDirection, with torque growing with mass
        // and with the sine of the angle between the two directions.
        rb.AddTorque(Vector3.Cross(transform.forward, travelDirection) * (alignmentForce * rb.mass));
    }

    float GetBrakeLevel()
    {
        // Fraction of full damping: at chargeLevel 5 with chargeUntilFullBrake 10 it is 0.5, and
        // during cooldown it is 0.
        return Mathf.Clamp01(chargeLevel / chargeUntilFullBrake);
    }

    void Damp()
    {
        // The damping fields default to negative values, so these forces oppose angular velocity
        // and velocity.
        rb.AddTorque((rb.angularVelocity * (rotationDamping * rb.mass * GetBrakeLevel())));

        if (discharging)
        {
            // While discharging only sideways motion is damped: the factor is 0 when moving
            // exactly along or against travelDirection and 1 when moving across it.
            rb.AddForce(rb.velocity * ((1 - Mathf.Abs(Vector3.Dot(rb.velocity.normalized, travelDirection))) * rb.mass * velocityDamping * GetBrakeLevel()));
        }
        else rb.AddForce(rb.velocity * (rb.mass * velocityDamping * GetBrakeLevel()));
    }

    void Reinstate()
    {
        shipWideData.Add(this);
    }

    void DisableSelf()
    {
        // Releases this drive's active slot before unregistering, so the shared active count stays
        // balanced.
        if (charging | discharging) shipWideData.DeactivateOne();
        charging = discharging = false;
        shipWideData.Remove(this);
    }

    /// <summary>
    /// Per-ship shared state: count tracks registered drives, activeCount tracks charging or
    /// discharging ones, and particles play only while activeCount is above zero.
    /// </summary>
    class MDShipWidePartData : ShipWidePartData
    {
        int count = 0;
        int activeCount = 0;

        ParticleSystem ps;

        AudioSource droneAud;
        AudioSource activateAud;

        float volume = 1;
        float startVolume = 1;

        List<MagneticDrive> drives = new List<MagneticDrive>();
        public void Add(MagneticDrive msr)
        {
            count++;

            // Effects are created from whichever drive registers first and are parented to the
            // ship.
            if (!ps) ps = Instantiate(msr.particlePrefab, msr.sm.transform).GetComponent<ParticleSystem>();
            if (!activateAud) activateAud =  Instantiate(msr.activateAudPrefab, msr.sm.transform).GetComponent<AudioSource>();

            if (!droneAud)
            {
                droneAud = Instantiate(msr.droneAudioPrefab, msr.sm.transform).GetComponent<AudioSource>();
                startVolume = droneAud.volume;
            }
            

            drives.Add(msr);

        }

        public void Remove(MagneticDrive msr)
        {
            count--;

            if (count == 0 && ps)
            {
                // The five-second delay lets particles already emitted finish.
                GameObject.Destroy(ps.gameObject, 5.0f);
                ps = null;
            }

            drives.Remove(msr);
        }

        public void ActivateOne()
        {
            // Only the first activation starts the particles; DeactivateOne stops emission when
            // the last activation ends and leaves live particles to fade.
            if (activeCount == 0) ps.Play();
            activeCount++;
        }

        public void PlayDischargeAudio()
        {
            if (sm.qualityLevel < 2 & !activateAud.isPlaying) activateAud.Play();
        }

        public void DeactivateOne()
        {
            activeCount--;

            if (activeCount == 0) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        public void PositionParticleSystem()
        {
            // Centred on the ship's geometric centre with up to one unit of random offset; scale
            // grows with berth, so a berth of 50 gives 1.4.
            ps.transform.position = sm.transform.position + sm.transform.TransformDirection(sm.sProps.geoCenter) + UnityEngine.Random.insideUnitSphere;
            ps.transform.localScale = sm.sProps.berth * 1.4f / 50 * Vector3.one;
        }

        public override void Create(shipManager sm)
        {
            base.Create(sm);
            sm.SubscribeFinalize(PositionParticleSystem);
        }

        public override void Update()
        {
            // Quality levels above 2 silence the drone entirely.
            if(sm.qualityLevel > 2)
            {
                if (droneAud.isPlaying) droneAud.Stop();
                return;
            }

            if (activeCount > 0)
            {
                if (!droneAud.isPlaying) droneAud.Play();

                float maxLevel = 0;
                foreach(MagneticDrive d in drives)
                {
                    // Volume follows the most charged drive, as a fraction of its own
                    // chargeToFire.
                    maxLevel = Mathf.Max(Mathf.Clamp01(d.chargeLevel / d.chargeToFire), maxLevel);
                }

                // MoveTowards with deltaTime limits the change to one full volume per second.
                volume = Mathf.MoveTowards(volume, maxLevel, Time.deltaTime);
            }
            else
            {
                volume = Mathf.MoveTowards(volume, 0, Time.deltaTime);
                if (volume == 0 & droneAud.isPlaying) droneAud.Stop();
            }

            // 90% of the volume tracks the target and 10% is Perlin flicker, all scaled by the
            // prefab's own volume.
            droneAud.volume = (volume * 0.9f + Mathf.PerlinNoise(0, Time.fixedTime) * 0.1f) * startVolume;
        }
    }
}
