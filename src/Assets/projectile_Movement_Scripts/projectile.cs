/*
 * Simulates one pooled cannon shot from launch to impact. fire() or NetFire() resets the per-shot
 * state and places the shot at its cannon (c). Each FixedUpdate then builds a velocity from drop,
 * wobble, guidance and thrust, moves the shot and, where the shot has authority, raycasts ahead
 * for hits. A hit or an expiry goes through Explode, HandleDamage and HandleDetonation, which
 * gather the ship parts or players struck and send damage and detonation commands to the client or
 * server. Detonate plays the detached impact effects and deactivates the object so it can be fired
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Networking;
using UnityEngine;

public class projectile : MonoBehaviour
{
    /// <summary>
    /// Compares the count of damage applications for this shot with damagesPerShot. damageDealt
    /// starts at 1, so with the default limit of 1 a shot that has never been fired reports false
    /// until fire or NetFire sets the count to 0.
    /// </summary>
    public bool SafeToDealDamage()
    {
        return damageDealt < damagesPerShot;
    }

    public int gArmorPenetration => armorPenetration;

    /// <summary>
    /// On instances with no active network client, the child objects used only for visuals are
    /// destroyed. trailPS is detached on every instance, so its particles stay in the world rather
    /// than following or vanishing with the pooled projectile.
    /// </summary>
    protected virtual void Awake()
    {
        if (!NetworkClient.active)
        {
            if (hitPuff)
            {
                Destroy(hitPuff.gameObject);
            }

            if (splash)
            {
                Destroy(splash.gameObject);
            }

            if (CellManager.cellManager)
            {
                simulateProjectile = false;
            }

            if (tr)
            {
                Destroy(tr.gameObject);
            }
        }

        if (trailPS)
        {
            trailPS.transform.parent = null;
        }
    }

    /// <summary>
    /// splash, hitPuff and the audio source are unparented here because Detonate deactivates the
    /// projectile, and children of an inactive object could not play.
    /// </summary>
    protected virtual void Start()
    {
        if (splash)
        {
            splash.transform.parent = null;
            splash.transform.forward = Vector3.up;
            splash.transform.Rotate(0, 0, UnityEngine.Random.value * 360);
        }

        if (hitPuff)
        {
            hitPuff.transform.parent = null;
            hitPuff.gameObject.SetActive(false);
        }

        if (audSrc)
        {
            audSrc.transform.parent = null;
            audSrc.gameObject.SetActive(true);
            // Stored squared so Detonate can compare it with sqrMagnitude without a square root.
            // For example, maxDistance 150 gives 22500.
            maxAudioRange = audSrc.maxDistance * audSrc.maxDistance;
            defaultPitch = audSrc.pitch;
        }

        // Start runs once per instance, so the range bonus and damage buff for AI-crewed slave
        // cannons are applied once, not once per firing.
        if (c.slaveMode && c.shipMan.isAI)
        {
            NerfForAI(30f);
            Buff(c.shipMan.dmgBuff);
        }

        if (c.slaveMode)
        {
            canIncreaseGriefScore = c.preventGriefing;
        }
    }

    #region Movement

    /// <summary>
    /// Builds the world-space velocity for one physics step by summing the virtual Turn and
    /// SpeedAdjust terms with optional wobble, guidance and forward thrust. fraction scales only
    /// the returned value; the facing is set from the unscaled sum.
    /// </summary>
    private Vector3 GetMoveForce(float fraction = 1f)
    {
        var force = Vector3.zero;

        force += Turn();
        force += SpeedAdjust();
        if (wobble)
        {
            force += GetWobble();
        }

        if (guided)
        {
            force += GetGuidance();
        }

        // With rocketThrust the thrust follows the current facing, which lookInMovementDirection
        // keeps turning toward the summed velocity, so drop and guidance bend the flight path.
        // Otherwise the thrust stays on the direction fixed at launch.
        if (rocketThrust)
        {
            force += transform.forward * speed;
        }
        else
        {
            force += firingDirection * speed;
        }

        // The threshold keeps a near-zero vector from being assigned as the facing.
        if (force.sqrMagnitude > 0.001f & lookInMovementDirection)
        {
            transform.forward = force;
        }

        return force * fraction;
    }

    /// <summary>
    /// Each tick, moveForce is computed before TryToHit because the hit ray takes its direction and
    /// length from it. Once the shot outlives lifeTime or an airburst fuse, it either explodes or
    /// detonates silently.
    /// </summary>
    public virtual void FixedUpdate()
    {
        var dT = Time.fixedDeltaTime;
        timeAlive += dT;

        // Authority is read again from the cannon every tick, so it replaces the value that fire
        // or NetFire set.
        hasAuthority = c.GetAuthority();
        if (timeAlive < lifeTime & timeAlive < airburstFuseTime)
        {
            moveForce = GetMoveForce();
            if (hasAuthority)
            {
                TryToHit();
            }

            if (!submerged)
            {
                var current = transform.position;
                seaLevel = GMData.GMDataScript.GetSeaLevel(current);
                // Predicts whether this step crosses sea level. The splash is placed at the
                // crossing by scaling the step by the fraction needed to reach sea level. For
                // example, y 31, sea level 30 and a step of -4 give 0.25 of the step.
                if (current.y + moveForce.y * Time.fixedDeltaTime < seaLevel)
                {
                    submerged = true;
                    if (splash)
                    {
                        splash.transform.position = transform.position + moveForce * Time.fixedDeltaTime *
                            ((seaLevel - transform.position.y) / (moveForce.y * Time.fixedDeltaTime));
                        splash.Play();
                    }
                }
            }

            if (!detonated)
            {
                transform.Translate(moveForce * dT, Space.World);
            }

            if (tr)
            {
                tr.UpdateTrail();
            }

            // Emission is spaced by distance, not time. With distanceBetweenEmits 10 and speed
            // 200, the next particle is due 0.05 s later.
            if (trailPS && timeAlive > nextEmitAt)
            {
                particleParams.position = trailPS.transform.InverseTransformPoint(transform.localPosition);
                trailPS.Emit(particleParams, 1);
                nextEmitAt = timeAlive + distanceBetweenEmits / speed;
            }
        }
        else
        {
            if (explodeOnExpire)
            {
                // Moves only the part of the final step that lies before expiry. With lifeTime 2,
                // a step of 0.02 and timeAlive 2.01, the previous time was 1.99, so dT2 is
                // 0.01/0.02 = 0.5 of the step.
                var dT2 = Mathf.Min(lifeTime, airburstFuseTime) - (timeAlive - dT);
                dT2        = Mathf.Clamp01(dT2 / dT);
                moveForce  = GetMoveForce(dT2);
                transform.Translate(moveForce * dT, Space.World);
                if (hasAuthority)
                    Explode(null, transform.position);
            }
            else
            {
                Detonate();
            }
        }
    }

    /// <summary>
    /// Perlin noise in the range 0..1 is shifted to about -0.5..0.5 and scaled by wobbleMagnitude
    /// along the shot's up and right axes. The per-shot seeds from ExtraFire give each axis its own
    /// noise path.
    /// </summary>
    private Vector3 GetWobble()
    {
        return transform.up * ((Mathf.PerlinNoise(timeAlive * wobbleSpeed, wobbleYSeed) - 0.5f) * wobbleMagnitude) +
               transform.right *
               ((Mathf.PerlinNoise(wobbleXSeed, timeAlive * wobbleSpeed) - 0.5f) * wobbleMagnitude);
    }

    /// <summary>
    /// Steers toward a point on the cannon's ideal firing line, taken from the cannon's current
    /// position along -projSpawnPosition.forward. The point is the projection of the shot's offset
    /// onto that line, moved 10 units further along it, so the shot aims slightly ahead of where it
    /// rejoins the line.
    /// </summary>
    private Vector3 GetGuidance()
    {
        var position               = transform.position;
        var firstDeviationPosition = c.transform.position;
        var deviationSinceFiring   = position - firstDeviationPosition;
        var idealFiringNormal      = -c.projSpawnPosition.forward;
        var idealPosition = firstDeviationPosition + Vector3.Project(deviationSinceFiring, idealFiringNormal) +
                            idealFiringNormal * 10f;
        var idealCorrection = (idealPosition - position).normalized;

        // Removes the forward component, so guidance only pushes sideways and never speeds up or
        // slows down the shot.
        idealCorrection -= Vector3.Project(idealCorrection, transform.forward);
        if (c.captainAimableFirepower)
        {
            // The accuracy multiplier is floored at 0.75, so captain-aimable guidance is at most
            // about 1.33 times guidancePower before the maxGuidance clamp.
            idealCorrection *= guidancePower / Mathf.Max(0.75f, c.shipMan.accuracyMultiplier);
        }
        else
        {
            idealCorrection *= guidancePower;
        }

        idealCorrection = Vector3.ClampMagnitude(idealCorrection, maxGuidance);
        return idealCorrection;
    }

    #endregion

    /// <summary>
    /// Extends lifetime so the shot travels rangeBonus more units. For example, 30 / speed 200 adds
    /// 0.15 s.
    /// </summary>
    public void NerfForAI(float rangeBonus)
    {
        lifeTime += rangeBonus / speed;
    }

    /// <summary>
    /// The result is truncated to an int. For example, damage 25 with amount 1.1 becomes 27.
    /// </summary>
    public void Buff(float amount)
    {
        damage = (int)(damage * amount);
    }

    /// <summary>
    /// The ray starts raycastAdvance ahead of the shot and reaches 1.1 times this step's travel, so
    /// a surface lying between this tick and the next is found before the shot passes it.
    /// </summary>
    public virtual void TryToHit()
    {
        predictRay.direction = moveForce.normalized;
        predictRay.origin = transform.position + transform.forward * raycastAdvance;
        if (airburst & !bursted)
        {
            if (timeAlive > airburstPrimeTime)
            {
                if (Physics.SphereCast(predictRay, airburstRadius, out predict,
                        moveForce.magnitude * Time.fixedDeltaTime * 1.1f, targettingMask))
                {
                    bursted = true;
                    // Sets a fuse that expires after the time to reach the contact plus half the
                    // blast radius of travel. For example, blastRadius 8, speed 200 and distance
                    // 20 give 0.02 + 0.1 = 0.12 s from now.
                    airburstFuseTime = timeAlive + blastRadius / speed / 2 + predict.distance / speed;
                }
            }
        }

        if (Physics.Raycast(predictRay, out predict, moveForce.magnitude * Time.fixedDeltaTime * 1.1f, targettingMask))
        {
            Explode(predict.collider, predict.point);
        }
    }

    public virtual Vector3 SpeedAdjust()
    {
        return Vector3.zero;
    }

    public virtual Vector3 Turn()
    {
        // Drop speed grows linearly like gravity. With drop 5, after 1 s the shot falls at 5 units
        // per second on top of its thrust.
        accumulatedDropVelocity += drop * Time.fixedDeltaTime;
        return accumulatedDropVelocity * Vector3.down;
    }

    /// <summary>
    /// Authoritative launch from the cannon's local spawn point. It resets every per-shot field so
    /// a pooled instance starts clean, and airburstFuseTime returns to float.MaxValue so only a new
    /// airburst contact can shorten the flight.
    /// </summary>
    public void fire()
    {
        hasAuthority                = true;
        submerged                   = false;
        damageDealt                 = 0;
        ExtraFire();
        detonated                   = false;
        gameObject.SetActive(true);
        timeAlive                   = 0;
        airburstFuseTime            = float.MaxValue;
        accumulatedDropVelocity     = 0;
        bursted                     = false;

        if (a)
        {
            a.Play();
        }

        transform.position = c.projSpawnPosition.position;
        // Spread grows with cannon temperature. For example, temp 50, tempBloom 1 and baseAccuracy
        // 10 give (50 + 10) / 300 = 0.2, before the captain's accuracy multiplier.
        var baseSpread = (c.temp * tempBloom + c.baseAccuracy) / 300f;
        if (c.captainAimableFirepower)
        {
            baseSpread *= c.shipMan.accuracyMultiplier;
        }

        firingDirection = transform.forward =
            -c.barrel.transform.forward + c.barrel.transform.TransformDirection(c.randomCV2() * baseSpread);

        if (tr)
        {
            var trailDistance = transform.position - playercontrol.localPC.cam.transform.position;
            // maxTrailPlayRange is a squared distance of 9,000,000, so trails are shown only
            // within 3000 units of the local camera.
            if (trailDistance.sqrMagnitude < maxTrailPlayRange)
            {
                tr.enabled    = true;
                tr.lr.enabled = true;
                tr.ResetTrail();
            }
            else
            {
                tr.enabled    = false;
                tr.lr.enabled = false;
            }
        }

        if (trailPS)
        {
            // Moves the emitter onto the shot and emits the first trail particle there. nextEmitAt
            // is measured from timeAlive 0, which was just reset.
            particleParams.position = trailPS.transform.InverseTransformPoint(trailPS.transform.localPosition =
                transform.localPosition);
            trailPS.Emit(particleParams, 1);
            nextEmitAt = distanceBetweenEmits / speed;
        }
    }

    /// <summary>
    /// Launch for a shot fired remotely with no local authority. The spawn point is converted into
    /// the ship's local space and re-placed with the ship's synced netRotation and netPosition, so
    /// the shot starts where the network says the ship is rather than at its locally drawn pose.
    /// The barrel direction is rotated the same way before spread is added.
    /// </summary>
    public void NetFire()
    {
        hasAuthority                = false;
        damageDealt                 = 0;
        submerged                   = false;
        ExtraFire();
        detonated                   = false;
        gameObject.SetActive(true);
        timeAlive                   = 0;
        airburstFuseTime            = float.MaxValue;
        accumulatedDropVelocity     = 0;
        bursted                     = false;

        var     trans = c.shipMan.GetComponent<syncPos>();
        Vector3 pos   = trans.transform.InverseTransformPoint(c.projSpawnPosition.position);
        transform.position = trans.netRotation * pos + trans.netPosition;


        var baseSpread = (c.temp * tempBloom + c.baseAccuracy) / 300f;
        if (c.captainAimableFirepower)
        {
            baseSpread *= c.shipMan.accuracyMultiplier;
        }

        transform.forward = firingDirection =
            trans.netRotation * Quaternion.Inverse(trans.transform.rotation) * -c.barrel.transform.forward +
            c.barrel.transform.TransformDirection(c.randomCV2() * baseSpread);

        if (tr)
        {
            var trailDistance = transform.position - playercontrol.localPC.cam.transform.position;
            if (trailDistance.sqrMagnitude < maxTrailPlayRange)
            {
                tr.enabled    = true;
                tr.lr.enabled = true;
                tr.ResetTrail();
            }
            else
            {
                tr.enabled    = false;
                tr.lr.enabled = false;
            }
        }


        if (trailPS)
        {
            particleParams.position = trailPS.transform.InverseTransformPoint(trailPS.transform.localPosition =
                transform.localPosition);

            trailPS.Emit(particleParams, 1);
            nextEmitAt =  distanceBetweenEmits / speed;
        }
    }

    /// <summary>
    /// Called by both launch paths before the object is activated. Subclasses can override it to
    /// reset their own per-shot state; the base version only rolls new wobble seeds.
    /// </summary>
    public virtual void ExtraFire()
    {
        if (wobble)
        {
            wobbleXSeed = c.RandomFloat() * 100;
            wobbleYSeed = c.RandomFloat() * 100;
        }
    }

    /// <summary>
    /// Schedules destruction of the detached objects 8, 9 and 10 seconds ahead, on top of the
    /// projectile itself.
    /// </summary>
    public void CleanUp()
    {
        Destroy(gameObject, 10);
        if (hitPuff)
        {
            Destroy(hitPuff.gameObject, 9);
        }

        if (audSrc)
        {
            Destroy(audSrc.gameObject, 8);
        }
    }

    public virtual bool ShouldIncreaseGriefScore()
    {
        return canIncreaseGriefScore;
    }

    /// <summary>
    /// The impact point sits a quarter unit back along the flight direction, on the near side of
    /// the hit surface, and is used as the blast origin and as the start of the occlusion
    /// linecasts.
    /// </summary>
    public void Explode(Collider hitCollider, Vector3 hitPoint)
    {
        pointOfImpact = hitPoint - transform.forward / 4;
        transform.position = pointOfImpact;
        if (c == null)
        {
            Detonate();
            return;
        }

        // HandleDamage returns a part only when the shot has authority and struck a ship, and only
        // then is a hit marker shown and the detonation attached to that part.
        var foundPart = HandleDamage(hitCollider);
        if (foundPart)
        {
            if (CrosshairManager.crosshair != null & !c.shipMan.isAI)
                CrosshairManager.crosshair.HitMarker();
            HandleDetonation(foundPart);
        }
        else
        {
            HandleDetonation(null);
        }
    }

    public delegate void DamageDealtEvent(shipPart part, int damage);

    /// <summary>
    /// Lifetime of a shot in seconds. It is also the denominator of the damage falloff curve's
    /// input.
    /// </summary>
    public float lifeTime;
    /// <summary>
    /// Identifies this shot in the detonation commands sent over the network.
    /// </summary>
    public ushort index;
    [NonSerialized]
    public ushort shipWideId;

    [NonSerialized]
    public int damageDealt = 1;

    [SerializeField]
    private int damagesPerShot = 1;

    public  float   drop              = 5f;
    [SerializeField]
    protected int    damage;
    [SerializeField]
    protected int    armorPenetration;
    [SerializeField]
    protected float  brDamageMult = 1f;
    [SerializeField]
    public    float  blastRadius;
    [SerializeField]
    public    float  blastPenetration;
    /// <summary>
    /// The default of -1 means the blast is armed from launch. Before arming there is no area
    /// damage and the impact effect is shown at small scale.
    /// </summary>
    [SerializeField]
    public    float  blastPrimeTime     = -1;
    /// <summary>
    /// Scales blastRadius per axis into the half-extents of the blast overlap box, which is
    /// oriented with the shot.
    /// </summary>
    [SerializeField]
    public    Vector3 blastShape        = Vector3.one;
    [SerializeField]
    private   bool   blastOcclussion    = true;
    [SerializeField]
    public    bool   airburst;
    [SerializeField]
    private   float  airburstRadius;
    [SerializeField]
    public    float  airburstPrimeTime;
    [SerializeField]
    private   float  airburstFuseTime;
    private   bool   bursted;
    public    float  tempBloom             = 1.0f;
    public    float  playerDamageMultiplier = 1.0f;
    public    float  speed;
    [SerializeField]
    private   bool   rocketThrust;
    [SerializeField]
    private   float  wobbleMagnitude       = 1f;
    [SerializeField]
    private   float  wobbleSpeed           = 1f;
    [SerializeField]
    public    bool   wobble;
    [SerializeField]
    private   float  guidancePower         = 1f;
    [SerializeField]
    private   float  maxGuidance           = 1f;
    [SerializeField]
    public    bool   guided;
    public    fixedCannon c;
    public    ProjectileExplosion hitPuff;
    [SerializeField]
    private   float distanceBetweenEmits = 10f;
    [SerializeField]
    private   bool  superShortRangeNerf  = true;
    [SerializeField]
    private   Vector3 trailStartPosition = Vector3.zero;
    [SerializeField]
    private   ParticleSystem trailPS;
    private float             nextEmitAt;
    [SerializeField]
    public AnimationCurve damageFalloff;
    [SerializeField]
    public LocalTrailRenderer tr;
    [SerializeField]
    private AudioSource audSrc;

    private float defaultPitch = 1;

    public Vector3 pointOfImpact;
    public RaycastHit predict;
    private Ray predictRay;
    public Vector3 moveForce;
    [SerializeField]
    private float raycastAdvance;
    public float timeAlive;
    public Animation a;
    [SerializeField]
    private bool explodeOnExpire;
    [SerializeField]
    private ParticleSystem splash;
    private bool submerged;
    private bool increaseGriefScore;
    public  bool detonated;

    [SerializeField]
    private bool doPartsDestroyed;
    [SerializeField]
    private QuestManager.Challenge partsDestroyedChallenge;
    [SerializeField]
    private bool doEnginesDestroyed;
    [SerializeField]
    private QuestManager.Challenge enginesDestroyedChallenge;
    [SerializeField]
    private bool doWeaponsDestroyed;
    [SerializeField]
    private QuestManager.Challenge weaponsDestroyedChallenge;
    [SerializeField]
    private bool doTurretsDestroyed;
    [SerializeField]
    private QuestManager.Challenge turretsDestroyedChallenge;
    [SerializeField]
    private bool doPropsDestroyed;
    [SerializeField]
    private QuestManager.Challenge propsDestroyedChallenge;
    [SerializeField]
    private bool doRuddersDestroyed;
    [SerializeField]
    private QuestManager.Challenge ruddersDestroyedChallenge;
    [SerializeField]
    private bool doBalloonsDestroyed;
    [SerializeField]
    private QuestManager.Challenge balloonsDestroyedChallenge;
    [SerializeField]
    private bool doPlayersKilled;
    [SerializeField]
    private QuestManager.Challenge playersKilledChallenge;
    [SerializeField]
    public  bool doHits;
    [SerializeField]
    public  QuestManager.Challenge hitsChallenge;

    //variable to prevent projectiles from nerfing friends
    public bool canIncreaseGriefScore = true;

    private float  maxAudioRange       = 22500f;
    /// <summary>
    /// Squared distance, compared against sqrMagnitude.
    /// </summary>
    private readonly float maxTrailPlayRange   = 9000000f;
    protected bool simulateProjectile = true;
    private Vector3 fullSizeBlast = Vector3.one;
    /// <summary>
    /// Effect scale used by Detonate for a hit before blastPrimeTime, against fullSizeBlast after
    /// it.
    /// </summary>
    private Vector3 smallSizeBlast = new Vector3(.25f, .25f, .25f);
    public DamageDealtEvent onDamageDealt;
    [NonSerialized]
    public bool hasAuthority;
    [SerializeField]
    private bool lookInMovementDirection = true;

    /// <summary>
    /// Layer mask of six layers. The blast overlap and occlusion linecasts always use it, while
    /// raycasts use targettingMask, which subclasses can change.
    /// </summary>
    protected const int defaultTargettingMask = (1<<0) + (1<<8) + (1<<11) + (1<<17) + (1<<19) + (1<<30);
    protected int targettingMask = defaultTargettingMask;

    private float seaLevel = 30f;

    private float wobbleXSeed;
    private float wobbleYSeed;
    protected float accumulatedDropVelocity;
    private Vector3 firingDirection;
    private ParticleSystem.EmitParams particleParams;

    /// <summary>
    /// Groups the struck parts by owning ship so each ship gets one damage command carrying all of
    /// its part numbers. For example, two parts on ship A and one on ship B produce two commands,
    /// with arrays of 2 and 1 entries. Clients send through the AI auxiliary commands or the
    /// player's commands, and the server applies damage directly with the firing team.
    /// </summary>
    public virtual void HandleDamagePartTargets(HashSet<shipPart> selectTargets)
    {
        HashSet<shipManager> seen = new HashSet<shipManager>();
        foreach (shipPart target in selectTargets)
        {
            var sm = target.sm;
            if (seen.Add(target.sm))
            {
                var sameSmParts = selectTargets.Where(part => part.sm == sm);
                int[] parts = new int[sameSmParts.Count()];
                int k = 0;
                foreach (var item in sameSmParts)
                {
                    parts[k] = item.partNum;
                    k++;
                }

                if (c.shipMan.isClient)
                {
                    if (c.shipMan.isAI)
                    {
                        playercontrol.localPC.cmds.auxiliaryCommands.DamagePartsWithProjectile(sm.gameObject, parts,
                            this);
                    }
                    else
                    {
                        playercontrol.localPC.cmds.DamagePartsWithProjectile(sm.gameObject, parts, this);
                    }
                }
                else
                {
                    commands.cmds.DamageManyParts(sm.gameObject, parts, this, c.shipMan.team);
                }
            }
        }
    }

    /// <summary>
    /// Gathers targets only when the shot has authority: the directly hit part, or otherwise a
    /// player, plus every part inside an armed blast box. The HashSet keeps a part with several
    /// colliders from being counted more than once. Returns a part from the set, or null if no ship
    /// part was struck.
    /// </summary>
    public shipPart HandleDamage(Component hitCollider)
    {
        bool hitShip = false;
        shipPart firstHit = null;

        increaseGriefScore = ShouldIncreaseGriefScore();

        if (hasAuthority)
        {
            HashSet<shipPart> selectTargets = new HashSet<shipPart>();
            if (hitCollider)
            {
                //get the part that it hits
                shipPart sp = damageManager.GetRootPart(hitCollider);

                //check to see if that part is valid
                if (sp)
                {
                    selectTargets.Add(sp);
                    hitShip = true;

                    // When an AI-crewed slave cannon hits its own team, the master AI pauses
                    // firing.
                    if (c.slaveMode && c.master.isAI)
                    {
                        if (sp.sm.team == c.sp.sm.team)
                        {
                            c.master.activeAIModule.PauseFire();
                        }
                    }
                }

                if (!hitShip)
                {
                    
                    playerHP hitPlayer = hitCollider.transform.root.GetComponent<playerHP>();
                    if (hitPlayer != null)
                    {
                        // Player damage follows the falloff curve at the fraction of lifetime used
                        // up, so a shot at half its lifetime samples the curve at 0.5. It is then
                        // scaled by playerDamageMultiplier and truncated, and is applied only
                        // where the game mode allows PvP between the two teams.
                        var dmg = damageFalloff.Evaluate(timeAlive / lifeTime) * damage * playerDamageMultiplier;
                        
                        if (c.shipMan.isClient)
                        {
                            if (GMData.GMDataScript.AllowPvP(c.shipMan.team, hitPlayer.team))
                            {
                                hitPlayer.hp -= (int)dmg;
                                if (c.shipMan.isAI)
                                {
                                    playercontrol.localPC.cmds.auxiliaryCommands.CmdSendPlayerDamage((int)dmg, hitPlayer.gameObject);
                                }
                                else
                                {
                                    CrosshairManager.crosshair.PlayerHitMarker();
                                    playercontrol.localPC.cmds.CmdSendPlayerDamage((int)dmg, hitPlayer.gameObject);
                                    // Counts a kill only when the local hp reaches zero on an
                                    // enemy player and the challenge is enabled.
                                    if (hitPlayer.hp <= 0 && hitPlayer.team != playercontrol.localPC.hpModule.team && doPlayersKilled)
                                    {
                                        QuestManager.qm.AdvanceChallenge(playersKilledChallenge, 1);
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (GMData.GMDataScript.AllowPvP(c.shipMan.team, hitPlayer.team))
                            {
                                hitPlayer.hp -= (int)dmg;
                                commands.cmds.RpcServerDamagePlayer((int)dmg, hitPlayer.gameObject);
                            }
                        }
                    }
                }
            }

            // Offsetting the box center by blastPenetration along the flight direction lets the
            // blast reach into the target past the surface.
            if (blastRadius > 0 & timeAlive > blastPrimeTime)
            {
                //run another overlap test to see if we hit anything else
                var parts = Physics.OverlapBox(pointOfImpact + transform.forward * blastPenetration,
                    blastRadius * blastShape, transform.rotation, defaultTargettingMask);
                foreach (Collider objectHit in parts)
                {
                    //sort out the part that it is
                    shipPart blastTarget = damageManager.GetRootPart(objectHit);

                    //sort out the parts being invalid and the projectile hitting itself
                    if (blastTarget && blastTarget.gameObject != gameObject)
                    {
                        if (blastOcclussion)
                        {
                            if (IsInExplosionFast(pointOfImpact, objectHit))
                            {
                                selectTargets.Add(blastTarget);
                                hitShip = true; //set up bool to read if we hit a ship or not
                            }
                        }
                        else
                        {
                            selectTargets.Add(blastTarget);
                            hitShip = true; //set up bool to read if we hit a ship or not
                        }
                    }
                }
            }

            if (hitShip)
            {
                firstHit = selectTargets.First();
                HandleDamagePartTargets(selectTargets);
            }
        }

        return firstHit;
    }

    /// <summary>
    /// A standalone part or a miss detonates without a target. Otherwise the position is sent in
    /// the hit ship's local space so peers can place the effect relative to that ship even after it
    /// has moved.
    /// </summary>
    protected void HandleDetonation(shipPart part)
    {
        GameObject gameObjectSmObjectHit;
        if (part)
        {
            gameObjectSmObjectHit = part.standalone ? null : part.sm.gameObject;
        }
        else
        {
            gameObjectSmObjectHit = null;
        }

        Detonate(gameObjectSmObjectHit);

        Vector3 detonationPosition;
        if (gameObjectSmObjectHit)
        {
            detonationPosition =
                    gameObjectSmObjectHit.transform.InverseTransformPoint(transform.localPosition);
        }
        else
        {
            detonationPosition = transform.localPosition;
        }


        if (c.shipMan.isClient)
        {
            playercontrol.localPC.cmds.CmdDetonateCannonShot(c.sp.sm.gameObject, c.sp.partNum, detonationPosition,
                index, gameObjectSmObjectHit);
        }
        else
        {
            commands.cmds.RpcDetonateCannonShot(c.sp.sm.gameObject, c.sp.partNum, detonationPosition, index,
                gameObjectSmObjectHit);
        }
    }

    private bool IsInExplosion(Vector3 aoeCenter, Collider c)
    {
        foreach (Vector3 c2 in damageManager.FindBoundCorners(c.bounds))
        {
            if (!Physics.Linecast(aoeCenter, c2, defaultTargettingMask))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A collider counts as in the blast when a linecast from the center to its closest point, or
    /// failing that to its bounds center, is unobstructed or first hits that same collider. It
    /// counts as shielded only if other colliders block both lines.
    /// </summary>
    private bool IsInExplosionFast(Vector3 aoeCenter, Collider c)
    {
        if (Physics.Linecast(aoeCenter, c.ClosestPoint(aoeCenter), out var hitInfo, defaultTargettingMask))
        {
            if (hitInfo.collider == c)
            {
                return true;
            }
        }
        else
        {
            return true;
        }

        if (Physics.Linecast(aoeCenter, c.bounds.center, out hitInfo, defaultTargettingMask))
        {
            if (hitInfo.collider == c)
            {
                return true;
            }
        }
        else
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Multiplies base damage by the falloff curve, a close-range reduction and, for
    /// blast-resistant parts, brDamageMult, then truncates. timeAlive * speed is the distance
    /// flown, so the reduction factor is 0.25 up to 10 units, for example 0.5 at about 13.3 units,
    /// and 1 from 20 units on.
    /// </summary>
    public virtual int GetDamage(shipPart sp)
    {
        var dmg = damageFalloff.Evaluate(timeAlive / lifeTime) * damage;

        if (superShortRangeNerf)
        {
            dmg *= Mathf.Clamp(timeAlive * speed * 0.075f - 0.5f, 0.25f, 1);
        }

        if (sp.props.blastResist)
        {
            dmg *= brDamageMult;
        }

        return (int)dmg;
    }

    public int GetBaseDamage()
    {
        return damage;
    }

    public float GetBRDamageMult()
    {
        return brDamageMult;
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
    }

    /// <summary>
    /// The detached effects are not children, so they are destroyed here explicitly. References are
    /// cleared afterward.
    /// </summary>
    protected virtual void OnDestroy()
    {
        if (hitPuff)
        {
            Destroy(hitPuff.gameObject);
        }

        if (tr)
        {
            Destroy(tr.gameObject);
        }

        if (audSrc)
        {
            Destroy(audSrc.gameObject);
        }
        if (splash)
        {
            Destroy(splash.gameObject);
        }
        if (trailPS)
        {
            Destroy(trailPS.gameObject);
        }

        hitPuff = null;
        tr      = null;
        audSrc  = null;
        splash  = null;
        trailPS = null;
        c       = null;
        onDamageDealt = null;
        predict = new RaycastHit();
    }

    /// <summary>
    /// Runs once per shot, guarded by detonated. Server-only instances just deactivate. Clients
    /// show the impact effect for hits before lifetime ends or for explode-on-expire shots, with
    /// pitch jittered by ±0.2 when within audio range of the local player.
    /// </summary>
    public void Detonate(GameObject onTarget = null)
    {
        if (!detonated)
        {
            detonated = true;
            if (!c.shipMan.isClient)
            {
                gameObject.SetActive(false);
                return;
            }
            if ((hitPuff) & (timeAlive < lifeTime | explodeOnExpire))
            {
                if (timeAlive > blastPrimeTime)
                {
                    hitPuff.transform.localScale = fullSizeBlast;
                }
                else
                {
                    hitPuff.transform.localScale = smallSizeBlast;
                }

                hitPuff.transform.localRotation = transform.localRotation;
                hitPuff.Detonate(transform.localPosition, transform.localRotation,
                    onTarget ? onTarget.transform : null);
                audSrc.transform.position = transform.position;
                if ((audSrc.transform.position - playercontrol.localPC.transform.position).sqrMagnitude < maxAudioRange)
                {
                    audSrc.pitch = defaultPitch + UnityEngine.Random.Range(-.2f, .2f);
                    audSrc.Play();
                }
            }

            ExtraDetonate();
            gameObject.SetActive(false);

            // (nextEmitAt - timeAlive) * speed is the distance left before the next scheduled
            // trail particle. If more than a third of the spacing remains, for example 5 of 10,
            // one last particle is emitted at the detonation point so the trail reaches it.
            if ((trailPS) & (nextEmitAt - timeAlive) * speed > distanceBetweenEmits / 3)
            {
                particleParams.position =
                    trailPS.transform.InverseTransformPoint(transform.localPosition);
                trailPS.Emit(particleParams, 1);
            }


        }
    }

    /// <summary>
    /// Only destroyed parts count. A part advances every enabled challenge whose category it
    /// contains, so one part can advance several challenges, along with its own reverse-engineering
    /// challenge when that is set.
    /// </summary>
    public virtual void AdvanceChallenges(shipPart sp, bool destroyed)
    {
        if (destroyed)
        {
            if (sp.reverseEngineeringChallenge != QuestManager.Challenge.none)
            {
                QuestManager.qm.AdvanceChallenge(sp.reverseEngineeringChallenge, 1);
            }
            if (doPartsDestroyed)
            {
                QuestManager.qm.AdvanceChallenge(partsDestroyedChallenge, 1);
            }
            if (doEnginesDestroyed && sp.partTypes.Contains(BuildPart.PartCategories.Engine))
            {
                QuestManager.qm.AdvanceChallenge(enginesDestroyedChallenge, 1);
            }
            if (doWeaponsDestroyed && sp.partTypes.Contains(BuildPart.PartCategories.Weapon))
            {
                QuestManager.qm.AdvanceChallenge(weaponsDestroyedChallenge, 1);
            }
            if (doTurretsDestroyed && sp.partTypes.Contains(BuildPart.PartCategories.Turret))
            {
                QuestManager.qm.AdvanceChallenge(turretsDestroyedChallenge, 1);
            }
            if (doPropsDestroyed && sp.partTypes.Contains(BuildPart.PartCategories.Propulsion))
            {
                QuestManager.qm.AdvanceChallenge(propsDestroyedChallenge, 1);
            }
            if (doRuddersDestroyed && sp.partTypes.Contains(BuildPart.PartCategories.Rudder))
            {
                QuestManager.qm.AdvanceChallenge(ruddersDestroyedChallenge, 1);
            }
            if (doBalloonsDestroyed && sp.partTypes.Contains(BuildPart.PartCategories.Lift))
            {
                QuestManager.qm.AdvanceChallenge(balloonsDestroyedChallenge, 1);
            }
        }
    }

    /// <summary>
    /// Hook for subclasses, called by Detonate after the impact effects and before the object is
    /// deactivated.
    /// </summary>
    public virtual void ExtraDetonate()
    {
    }
}
