/*
 * While its weapon-group button is held, each repulsor counts as active on a per-ship
 * MSPShipWidePartData. Each physics step, that shared object pushes and tilts every other nearby
 * ship away from this one. The part itself only tracks button edges, keeps its pressure draw alive
 * for a while after release, and hands its tuning values to the shared object. The shared object
 * owns the particle and audio effects. It applies forces by adding to the other ships' accumulated
 * relative force and torque, and adds nothing to its own ship.
 */
using System.Collections.Generic;
using UnityEngine;

public class MagneticShipRepulsor : MonoBehaviour
{
    //Range dropoff references a linear value between extra range and max range, the max total range is extra range + rangeFade

    [SerializeField] float rangeFade = 20;
    [SerializeField] float extraRange = 5;
    [SerializeField] float massWorthOfForce = 5000;
    [SerializeField] float massWorthOfTorque = 5000;
    [SerializeField] int pressureDraw = 50;

    shipManager sm;
    Transform shipTransform;

    int weaponGroup = -1; //this is now the button.

    [SerializeField] float extendedPressureDrawTime = 2; //Time to keep draw after switching off

    bool active = false;

    float pressureDrawTimer = 0;

    [SerializeField] shipPart sp;

    [SerializeField] GameObject particlePrefab;
    [SerializeField] GameObject droneAudioPrefab;
    [SerializeField] GameObject activateAudPrefab;

    MSPShipWidePartData shipWideData;

    private void Awake()
    {
        sp.initialize += Init;
        sp.SubscribeDisableRebuild(DisablePart, Reinstate);

        massWorthOfForce *= 0.36f; //Because of legacy reasons we need to scale it down.
        massWorthOfTorque *= 0.36f;
    }

    void Init()
    {
        sm = sp.sm;

        shipTransform = sm.transform;
        weaponGroup = sp.groupNum;

        sm.SubscribeDraw(GetDraw);

        shipWideData = sm.GetShipWidePartData<MSPShipWidePartData>(out _, 0);
        shipWideData.Add(this);

        // Every repulsor writes these values into the one shared object, so the ship uses the
        // values of whichever repulsor initialized last.
        shipWideData.rangeFade = rangeFade;
        shipWideData.massWorthOfForce = massWorthOfForce;
        shipWideData.massWorthOfTorque = massWorthOfTorque;
        shipWideData.extraRange = extraRange;
    }

    void DisablePart()
    {
        if (active){
            shipWideData.DeactivateOne();
            active = false;
            // A negative timer stops the extended draw at once instead of letting it run out.
            pressureDrawTimer = -1f;
        }
        shipWideData.Remove(this);
    }

    void Reinstate()
    {
        shipWideData.Add(this);
    }

    void GetDraw(ref int d)
    {
        // The timer is refilled on every active step and counts down after release, so draw lasts
        // extendedPressureDrawTime seconds past the release.
        if (pressureDrawTimer > 0) d += pressureDraw;
        //This means the draw from this machine is extended beyond the press of the button, so the ship user can make optimal predictions for when to press what etc.
    }

    void FixedUpdate()
    {
        bool newActive = sm.GetWeaponGroup(weaponGroup);
        
        // Only changes in button state touch the shared active count, which keeps each ActivateOne
        // paired with one DeactivateOne.
        if(newActive != active)
        {
            //Something happened
            active = newActive;

            if (active) Activate();
            else Deactivate();
        }

        if (active) pressureDrawTimer = extendedPressureDrawTime;
        else pressureDrawTimer -= Time.fixedDeltaTime;
    }

    void Activate()
    {
        shipWideData.ActivateOne();
    }

    void Deactivate()
    {
        shipWideData.DeactivateOne();
    }

    private void Reset()
    {
        sp = GetComponent<shipPart>();
    }

    private void OnDestroy()
    {
        shipWideData = null;
    }

    /// <summary>
    /// Per-ship shared state: activeCount is the number of held repulsors, and forces are applied
    /// only while it is above zero.
    /// </summary>
    private class MSPShipWidePartData : ShipWidePartData
    {
        int count = 0;
        int activeCount = 0;

        ParticleSystem ps;

        AudioSource droneAud;
        AudioSource activateAud;

        float volume = 1;
        float startVolume = 1;

        public float rangeFade;
        public float extraRange;
        public float massWorthOfForce;
        public float massWorthOfTorque;

        public void Add(MagneticShipRepulsor msr)
        {
            count++;

            if (!ps) ps = Instantiate(msr.particlePrefab, msr.sm.transform).GetComponent<ParticleSystem>();
            if (!activateAud) activateAud = Instantiate(msr.activateAudPrefab, msr.sm.transform).GetComponent<AudioSource>();
            if (!droneAud)
            {
                droneAud = Instantiate(msr.droneAudioPrefab, msr.sm.transform).GetComponent<AudioSource>();
                startVolume = droneAud.volume;
            }
        }

        public void Remove(MagneticShipRepulsor msr)
        {
            count--;

            if (count == 0 && ps)
            {
                GameObject.Destroy(ps.gameObject, 5.0f);
                ps = null;
            }
        }

        public void ActivateOne()
        {
            if (activeCount == 0)
            {
                ps.Play();
                // Effects and the activation sound start only on the first activation; quality
                // levels of 2 and above skip the sound.
                if(sm.qualityLevel < 2 & !activateAud.isPlaying) activateAud.Play();
            }
            activeCount++;
        }

        public void DeactivateOne()
        {

            activeCount--;

            if (activeCount == 0) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        public void PositionParticleSystem()
        {
            ps.transform.position = sm.transform.position + sm.transform.TransformDirection(sm.sProps.geoCenter) + UnityEngine.Random.insideUnitSphere;
            ps.transform.localScale = sm.sProps.berth * 1.4f / 50 * Vector3.one;
        }

        public override void Create(shipManager sm)
        {
            base.Create(sm);
            sm.SubscribeFinalize(PositionParticleSystem);
        }

        public override void FixedUpdate()
        {
            if (activeCount > 0) ApplyForces();
        }

        public override void Update()
        {
            if (sm.qualityLevel > 2)
            {
                if (droneAud.isPlaying) droneAud.Stop();
                return;
            }

            if (activeCount > 0)
            {
                if (!droneAud.isPlaying)
                {
                    droneAud.Play();
                }

                // The drone fades in and out at one full volume per second, with 10% Perlin
                // flicker scaled by the prefab's volume.
                volume = Mathf.MoveTowards(volume, 1, Time.deltaTime);
            }
            else
            {
                volume = Mathf.MoveTowards(volume, 0, Time.deltaTime);
                if (volume == 0 & droneAud.isPlaying) droneAud.Stop();
            }

            droneAud.volume = (volume * 0.9f + Mathf.PerlinNoise(0, Time.fixedTime) * 0.1f) * startVolume;
        }

        void ApplyForces()
        {
            float dist;
            Vector3 delta;
            Vector3 shipPos = sm.transform.rotation * sm.sProps.geoCenter + sm.transform.position;
            Vector3 force;

            foreach(shipManager loopShip in sm.nearbyShips)
            {
                if (loopShip == sm) continue;

                // Points from this ship's centre toward the other ship's centre, so the force
                // below pushes the other ship away.
                delta = loopShip.transform.rotation * loopShip.sProps.geoCenter + loopShip.transform.position - shipPos;
                dist = delta.magnitude;
                if (dist > 300) continue; //Check if in 300 meter range before doing other calculations

                // Two held repulsors double the effect; any beyond two add nothing.
                float groupNum = Mathf.Clamp(activeCount, 0, 2);

                // Subtracting both half-berths and extraRange gives a gap, which the next line
                // maps to 1 at zero gap, falling to 0 at rangeFade. Example: berths 20 and 30,
                // extraRange 5 and a centre distance of 45 give a gap of 15, and with rangeFade 20
                // the factor is 0.25.
                dist -= sm.sProps.berth/2 + loopShip.sProps.berth/2 + extraRange;

                dist = Mathf.Clamp01((rangeFade - dist) / rangeFade);

                delta.Normalize();

                Vector3 axisTV = Vector3.Cross(delta, new Vector3(0, -Mathf.Sign(delta.y), 0)); //Half-assed attempt at a custom ground plane check. :)

                // Lerp clamps to the range 0 to 1, so torque applies only while the other ship
                // closes in, and it saturates at one unit per second of closing speed.
                float dot = Mathf.Lerp(0, 1, -Vector3.Dot(delta, loopShip.rb.velocity));

                // Capped at 1 and then cubed: a ship with half the other's mass pushes with about
                // 0.125 of full force, while a heavier ship gets no bonus.
                float massDiff = Mathf.Clamp01((sm.rb.mass + 1) / (loopShip.rb.mass + 1));
                massDiff *= massDiff * massDiff;

                // Efficiency enters squared, so at 0.5 efficiency the force is a quarter.
                delta *= dist * massWorthOfForce * groupNum * sm.efficiency * sm.efficiency * massDiff;

                // Converted into the other ship's local frame because its accumulators hold
                // relative values.
                force = loopShip.transform.InverseTransformDirection(delta);

                loopShip.totalRelativeRawForce += force; //This relative force is important further ahead in the processing.
                loopShip.totalRelativeForce += force * 20f;

                // Scaled like the force, and also by the closing factor.
                axisTV = dist * massWorthOfTorque * groupNum * sm.efficiency * sm.efficiency * massDiff * dot * axisTV.normalized;

                axisTV = loopShip.transform.InverseTransformDirection(axisTV);

                loopShip.totalRelativeRawTorque += axisTV;
                loopShip.totalRelativeTorques += axisTV * 20f;
            }
        }
    }
}
