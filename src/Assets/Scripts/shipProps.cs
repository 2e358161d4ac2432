/*
 * Tracks a ship's parts by category and turns part additions and removals into ship-wide states.
 * Losing every engine and capacitor marks the ship destroyed, and losing every weapon marks it
 * disarmed. Both paths lead into MarkAsDefeated, which raises events, places bounties and notifies
 * the AI through the linked shipManager. Adding an engine, capacitor or weapon clears the defeated
 * state again and refreshes the blip. checkExtents collects part positions, and
 * calculateCollisionMatrix then turns those bounds into size, centre, berth, audio ranges and blip
 * placement, so it has to run after every position has been checked.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class shipProps : MonoBehaviour
{
    public struct BuildInstructions
    {
        public bool                 ai;
        public SaveData3            save;
    }

    /// <summary>
    /// One entry per acquireable cargo type, sized when the component is created.
    /// </summary>
    [System.NonSerialized]
    public int[] shipBaseCost = new int[CargoParcel.allCargoDatas.acquireableCargoCount];

    [System.NonSerialized]
    public int[] shipCost = new int[CargoParcel.allCargoDatas.acquireableCargoCount];

    public shipPart[] parts;

    public HashSet<balloon> liftParts = new HashSet<balloon>();
    public HashSet<propellor> thrustParts = new HashSet<propellor>();
    public HashSet<rudder> vRudders = new HashSet<rudder>();
    public HashSet<engine> engines = new HashSet<engine>();
    public HashSet<Capacitor> capacitors = new HashSet<Capacitor>();
    public HashSet<ballast> uThrustParts = new HashSet<ballast>();
    public HashSet<turret> turrets = new HashSet<turret>();
    public HashSet<fixedCannon> fixedCannons = new HashSet<fixedCannon>();
    public HashSet<controlStation> controlStations = new HashSet<controlStation>();

    public List<reconPod> reconPods = new List<reconPod>();
    public List<CargoPad> cargoPads = new List<CargoPad>();
    public List<toolCabinent> toolCabinents = new List<toolCabinent>();
    public List<scrapBox> scrapBoxes = new List<scrapBox>();
    public List<AutoRepair> autoRepairs = new List<AutoRepair>();
    public List<Ram> rams = new List<Ram>();

    public bool defeated;
    public bool destroyed;

    public bool fortress;

    public HashSet<shipPart> weapons = new HashSet<shipPart>();

    public HashSet<shipPart> portsideCannons = new HashSet<shipPart>();
    public HashSet<shipPart> starboardCannons = new HashSet<shipPart>();
    public HashSet<shipPart> aftCannons = new HashSet<shipPart>();
    public HashSet<shipPart> forwardCannons = new HashSet<shipPart>();

    [System.NonSerialized]
    public int propCount;

    [System.NonSerialized]
    public uint stepCount;

    [System.NonSerialized]
    public int legCount;

    [System.NonSerialized]
    public int wheelCount;

    public int thrustPartsCt;
    public int poweredRudders;
    public int autoRepairCount;

    public int cargoCapacity;
    public int loadedCargoCount;
    public int weaponsOnShip;

    public float rudderTorque;
    public float PropellorThrust;
    public float PropellorTorque;
    public float ballastThrust;
    public float startBuoyancy;
    public int engineCount;
    /// <summary>
    /// These start inverted (max fields at -1000, min fields at 1000), so the first position passed
    /// to checkExtents replaces all six.
    /// </summary>
    float frontExtent = -1000, backExtent = 1000, topExtent = -1000, bottomExtent = 1000, leftExtent = 1000, rightExtent = -1000;
    [System.NonSerialized]
    public Vector3 geoCenter = Vector3.zero;
    public Vector3 comOffsetFromBuild = Vector3.zero;
    private int noisyEngines;

    public GameObject controlStation;

    public int rootCt;
    public Vector3 rootCenter;
    public int width;
    public int length;
    public int height;
    public Vector3 size;
    public Vector3 surfaceArea;

    public Renderer blipRenderer;
    public Material vanillaBlipMat;
    public Material bountyBlipMat;
    public GameObject blip;
    public SpriteRenderer allyRend;
    public SpriteRenderer skullRend;
    [SerializeField] public Sprite[] blipImages;

    [SerializeField] private Color skullColor, pirateKingSkullColor;

    public shipManager sm;

    public bool noPressure;
    public bool disarmed;
    /// <summary>
    /// Both events share the ShipDefeatedEvent signature and are invoked with the ship's
    /// shipManager.
    /// </summary>
    public ShipDefeatedEvent shipDefeatedEvent, shipPressurelessEvent;
    public float berth;

    public BuildInstructions buildInstructions;

    public bool installationShip;
    public bool canPointTurn;

    /// <summary>
    /// The part index sits in the upper 16 bits of the hash. For example, 0x00050003 gives
    /// parts[5], or parts[6] when correctForHealing is set.
    /// </summary>
    public shipPart GetPartFromHash(int hash, bool correctForHealing = false)
    {
        return parts[(hash >> 16) + (correctForHealing ? 1 : 0)];
    }

    public void ShowDefaultMarker()
    {
    }

    public void ShowAllyMarker()
    {
    }

    public void ShowSkullBountyMarker()
    {
        skullRend.sprite = blipImages[1];

        if( sm.skullBountyMapMarker )
        {
            sm.skullBountyMapMarkerSprite.sprite = blipImages[1];
        }
    }

    public void ShowKingSkullBountyMarker()
    {
        skullRend.sprite = blipImages[3];

        if( sm.skullBountyMapMarker )
        {
            sm.skullBountyMapMarkerSprite.sprite = blipImages[3];
        }
    }

    /// <summary>
    /// Bringing a capacitor aboard a destroyed or defeated ship clears both flags before adding it,
    /// and then refreshes the blip.
    /// </summary>
    public void AddCapacitor(Capacitor c)
    {
        if(this.destroyed | this.defeated)
        {
            this.destroyed = this.defeated = false;
            sm.TryShowBlip();
        }
        capacitors.Add(c);
    }

    public void RemoveCapacitor(Capacitor c)
    {
        capacitors.Remove(c);
        // Tests sm.capacitorCount rather than capacitors.Count, so the shipManager's counter
        // decides whether any pressure source is left.
        if(engineCount == 0 & sm.capacitorCount == 0)
        {
            // The skull bounty is paid out before destroyed is set and the pressureless event
            // fires.
            TryDistributingSkullBounty();
            destroyed = true;
            shipPressurelessEvent?.Invoke(sm);
            sm.TryShowBlip();
        }
    }

    public void AddEngineOnShip(engine e)
    {
        if(this.destroyed | this.defeated)
        {
            this.destroyed = this.defeated = false;
            sm.TryShowBlip();
        }
        engines.Add(e);
        // noisyEngines counts the noisy engines aboard, so the engine sound starts only when the
        // first one arrives and stops only when the last one leaves.
        if( e.noisy )
        {
            if( noisyEngines == 0 )
            {
                sm.engineHuff.Play();
            }
            noisyEngines++;
        }
        engineCount++;
    }

    public void RemoveEngineOnShip(engine e)
    {
        engines.Remove(e);
        --engineCount;
        // The last engine leaving always marks the ship as pressureless and defeated. It is also
        // marked destroyed only if there are no capacitors, mirroring RemoveCapacitor.
        if(engineCount == 0)
        {
            noPressure = true;
            MarkAsDefeated();
            if(sm.capacitorCount == 0)
            {
                TryDistributingSkullBounty();
                destroyed = true;
                shipPressurelessEvent?.Invoke(sm);
                sm.TryShowBlip();
            }
        }
        if( e.noisy )
        {
            noisyEngines--;
            if(noisyEngines == 0)
            {
                sm.engineHuff.Stop();
            }
        }
    }

    /// <summary>
    /// Swaps in a new zero-filled array rather than zeroing the old one in place.
    /// </summary>
    public void ClearShipCost()
    {
        this.shipCost = new int[CargoParcel.allCargoDatas.acquireableCargoCount];
    }

    /// <summary>
    /// Runs only when the ship carries a skull bounty, and clears that flag so it pays out at most
    /// once. On the server it also places the normal bounties, which MarkAsDefeated skips while a
    /// skull bounty is set.
    /// </summary>
    public void TryDistributingSkullBounty()
    {
        if ( sm && sm.skullBounty )
        {
            sm.DistributeSkullBounty();

            if ( sm.isServer )
            {
                sm.PlaceBounties();
                sm.DistributeBounty();
            }

            sm.skullBounty = false;
            sm.skullBountyMapMarker.gameObject.SetActive(false);

            sm.TryShowBlip();
        }
    }

    /// <summary>
    /// A null part is ignored. A new weapon clears defeated and disarmed but leaves destroyed
    /// untouched.
    /// </summary>
    public void AddWeaponOnShip(shipPart sp)
    {
        if (sp != null)
        {
            if(this.defeated)
            {
                this.defeated = false;
                sm.TryShowBlip();
            }
            this.disarmed = false;
            weaponsOnShip++;
            weapons.Add(sp);
        }
    }

    public void RemoveWeaponOnShip(shipPart sp)
    {
        if (sp != null)
        {
            weaponsOnShip--;
            weapons.Remove(sp);
            // Uses <= 0 so a count that has gone below zero still marks the ship as disarmed.
            if(weaponsOnShip <= 0)
            {
                    MarkAsDisarmed();
            }
        }
    }

    /// <summary>
    /// The disarmed flag makes this run once. Later calls do nothing until AddWeaponOnShip clears
    /// it.
    /// </summary>
    public void MarkAsDisarmed()
    {
        if(!disarmed)
        {
            disarmed = true;
            //it's not like your defeated per se, but as a mechanic, it works when you're defeated, 
            //which is what this means at the base level until more messaging can be added.
            this.MarkAsDefeated();
            if(sm != null && sm.isAI && sm.aiBrain != null)
                sm.aiBrain.Disarmed();
        }
    }

    /// <summary>
    /// Guarded by defeated, so the event, bounties, AI notification and faction influence happen
    /// once per defeat.
    /// </summary>
    public void MarkAsDefeated()
    {
        if(!defeated)
        {
            // The event fires before defeated is set, so handlers still see defeated as false.
            shipDefeatedEvent?.Invoke(sm);

            defeated = true;

            if(sm != null)
            {
                // While a skull bounty is active, bounty placement is left to
                // TryDistributingSkullBounty.
                if (sm.isServer & !sm.skullBounty)
                {
                    sm.PlaceBounties();
                    sm.DistributeBounty();
                }
                if (sm.isAI && sm.aiBrain != null)
                    sm.aiBrain.Defeated();

                if ( sm.isServer )
                {
                    sm.TryDistributeFactionKillInfluence();
                }
            }

            // Only on a client whose local player damaged this ship, and only when the ship's
            // special value is whale.
            if (sm.isClient && sm.DidPlayerDamageShip(playercontrol.localPC.hpModule) && sm.special == shipManager.SpecialVariants.whale)
                QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.achWhaleKill);

        }
    }

    /// <summary>
    /// Covers the first sm.partCount entries of parts and adds the cost of each dead part, scaled
    /// by sign times QuestManager.shipCostMultiplier, into an array the length of shipCost. With
    /// sign = -1 the totals come out negated.
    /// </summary>
    public int[] GetRebuildCost(int sign = 1)
    {
        int[] cost = new int[this.shipCost.Length];

        for(int i = 0, iMax = this.sm.partCount; i < iMax; i++)
        {
            shipPart sp = this.parts[i];
            if(!sp.alive)
            {
                sp.buildGO.GetComponent<cubeProps>().partCost.AddToTotal(cost, sign * QuestManager.shipCostMultiplier);
            }
        }

        return cost;
    }

    /// <summary>
    /// Widens the six bounds to include pos. Call it for every part before
    /// calculateCollisionMatrix.
    /// </summary>
    public void checkExtents(Vector3 pos)
    {
        rightExtent = Mathf.Max(pos.x, rightExtent);
        topExtent = Mathf.Max(pos.y, topExtent);
        frontExtent = Mathf.Max(pos.z, frontExtent);
        leftExtent = Mathf.Min(pos.x, leftExtent);
        bottomExtent = Mathf.Min(pos.y, bottomExtent);
        backExtent = Mathf.Min(pos.z, backExtent);
    }

    public void calculateCollisionMatrix()
    {
        // Each span is rounded and clamped to at least 1. For example, front 4.2 and back -3.6
        // give 7.8, which rounds to a length of 8.
        length = Mathf.Max(Mathf.RoundToInt(frontExtent - backExtent), 1);
        width = Mathf.Max(Mathf.RoundToInt(rightExtent - leftExtent), 1);
        height = Mathf.Max(Mathf.RoundToInt(topExtent - bottomExtent), 1);
        size = new Vector3(width, height, length);
        // One unit is added on each axis. With width 3, height 2 and length 8 this gives size (4,
        // 3, 9).
        size += Vector3.one;
        geoCenter = new Vector3((rightExtent + leftExtent) / 2, (topExtent + bottomExtent) / 2, (frontExtent + backExtent) / 2);
        // Each axis holds the area of the face perpendicular to it. For size (4, 3, 9) that is
        // (27, 36, 12).
        surfaceArea.Set(size.y * size.z, size.x * size.z, size.x * size.y);
        sm.creek.minDistance = size.magnitude / 3;
        // Half the largest dimension. This value sets the audio ranges below and is only doubled
        // at the end.
        berth = Mathf.Max(length, width, height) / 2;
        sm.engineHuff.minDistance = berth;
        sm.propSpin.minDistance = berth;
        sm.autoRepairSound.minDistance = berth;

        // Spatial blend stays 0 up to 0.9 × berth, ramps to 1 by 1.1 × berth and holds 1 out to
        // 100 + berth. With a berth of 4 the ramp runs from 3.6 to 4.4.
        AnimationCurve inverseSquare = new AnimationCurve(
            new Keyframe(0, 0.0f),
            new Keyframe(berth - 0.1f * berth, 0.0f),
            new Keyframe(berth + 0.1f * berth, 1.0f),
            new Keyframe(100 + berth, 1.0f));

        foreach(WeaponAudio wa in sm.WeaponAudios)
        {
            foreach( AudioSource aso in wa.audios )
            {
                aso.minDistance = berth;
                aso.SetCustomCurve( AudioSourceCurveType.SpatialBlend, inverseSquare );
            }
        }

        sm.rentASound.SetSize(berth, inverseSquare);
        sm.engineHuff.SetCustomCurve( AudioSourceCurveType.SpatialBlend, inverseSquare );
        sm.propSpin.SetCustomCurve( AudioSourceCurveType.SpatialBlend, inverseSquare );
        sm.autoRepairSound.SetCustomCurve( AudioSourceCurveType.SpatialBlend, inverseSquare );
        // The blip sits above the centre, three units over the top extent. The height uses
        // geoCenter before comOffsetFromBuild is subtracted from it, so moving that subtraction
        // earlier would shift the blip.
        blip.transform.localPosition = geoCenter - comOffsetFromBuild;
        blip.transform.localPosition += Vector3.up * ( topExtent - geoCenter.y + 3 );//calls it in from the zenith
        geoCenter -= comOffsetFromBuild;
        // After this, berth equals the largest dimension (8 in the example), while the audio
        // ranges keep using the halved value.
        berth *= 2;
    }

    /// <summary>
    /// Draws the bounds box in the ship's local space, then restores the previous Gizmos matrix so
    /// later gizmos are not transformed.
    /// </summary>
    void OnDrawGizmosSelected()
    {
        Matrix4x4 oldMat = Gizmos.matrix;
        Gizmos.matrix = Matrix4x4.TRS(transform.position, transform.rotation, transform.localScale);
        Gizmos.color = Color.white;
        Gizmos.DrawWireCube(geoCenter, size);
        Gizmos.matrix = oldMat;
    }

    /// <summary>
    /// Drops every collection and the shipManager link when the component is destroyed.
    /// </summary>
    void OnDestroy()
    {
        parts = null;
        liftParts = null;
        thrustParts = null;
        vRudders = null;
        engines = null;
        capacitors = null;
        uThrustParts = null;
        turrets = null;
        fixedCannons = null;
        controlStations = null;
        reconPods = null;
        cargoPads = null;
        toolCabinents = null;
        scrapBoxes = null;
        autoRepairs = null;
        rams = null;
        weapons = null;
        portsideCannons = null;
        starboardCannons = null;
        aftCannons = null;
        forwardCannons = null;
        controlStation = null;
        sm = null;
    }
    public delegate void ShipDefeatedEvent(shipManager sm);
}
