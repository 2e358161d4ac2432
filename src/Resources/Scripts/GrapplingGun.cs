/*
 * Runs a grappling hook tool that fires a projectile, moves it by hand along ray-tested steps, and
 * then attaches it, damages another player or recalls it. A shot is requested through PrimaryAtk;
 * ActivateProjectile (via SecondaryAtk) and NetFire set the shared flight state (pPosition,
 * pVelocity, fireTimer, reel flags) and take one step at once. FixedUpdate advances the projectile
 * until reeling is set. After that, LateUpdate calls Reel, which pulls the player, runs PrimaryHit
 * once and finally calls DeactivateProjectile. Ammo comes back one charge at a time from
 * reloadTimer in LateUpdate, and misses, kills and pickups add to that timer.
 */
using UnityEngine;

public class GrapplingGun : toolBase
{
    /// <summary>
    /// While set, LateUpdate pins the projectile to attachedTo each frame, so the hook follows a
    /// moving target.
    /// </summary>
    private bool attached;
    private Transform attachedTo;
    /// <summary>
    /// Hit point stored in the hit root's local space, so it stays valid as that root moves.
    /// </summary>
    private Vector3 localAttachPoint;

    [SerializeField]
    private Transform projectile;
    /// <summary>
    /// Gates firing and selects the FixedUpdate and LateUpdate branches.
    /// </summary>
    private bool projectileActive;

    [SerializeField]
    private LineRenderer rope;
    [SerializeField]
    private ParticleSystem firePS;
    /// <summary>
    /// Starts at maxAmmo in Awake, drops by one per shot in both ActivateProjectile and NetFire,
    /// and rises by one in LongReloadDone.
    /// </summary>
    private int ammo;
    [SerializeField]
    private int maxAmmo = 2;
    /// <summary>
    /// Stays -1 until FirstEquip supplies the HUD slot.
    /// </summary>
    private int equipedToSlot = -1;
    [SerializeField]
    private AudioSource fireAudio;
    [SerializeField]
    private AudioSource reloadAudio;
    [SerializeField]
    private AudioSource hitAudio;
    [SerializeField]
    private AudioSource pullAudio;

    //Reload
    [SerializeField]
    private float timeToReload = 10f;

    //Movement projection
    private float fireTimer;
    /// <summary>
    /// Simulated tip position and world velocity, which includes the inherited velocity for local
    /// shots.
    /// </summary>
    private Vector3 pPosition = Vector3.zero, pVelocity = Vector3.zero;

    //Ray data and setup
    private readonly int grapplingHitMask = 1074400001;

    //Projectile data
    private Quaternion projectileStartRotation;
    private Vector3 projectileStartPosition;
    /// <summary>
    /// Visual start point, advanced at the same velocity so the model can blend from the muzzle
    /// onto the simulated path.
    /// </summary>
    private Vector3 projectileFiredFrom;
    private Vector3 bonusVelocity;
    private Vector3 firingVector;

    [SerializeField]
    private Animation anim;
    private bool reloading;
    private float reloadTimer;
    private RaycastHit hitData;
    //Properties
    [SerializeField]
    private Vector3 pInitialVelocity;

    /// <summary>
    /// Holds the distance from pc to the projectile, recomputed on each step rather than summed.
    /// </summary>
    private float distanceTraveled;
    [SerializeField]
    private gunSmokeHandler gs;

    //Pickup data
    private CargoParcel pickUpThisParcel;

    //Reel data
    [SerializeField]
    private Transform ropeStart, ropeEnd;
    private float reelTimer;
    [SerializeField]
    private float timeToReel = 0.2f;
    private bool reeling;
    /// <summary>
    /// Makes PrimaryHit run only once per shot.
    /// </summary>
    private bool reeled;
    [SerializeField]
    private AnimationCurve ropePointWeighting;
    private Vector3 v1;
    [SerializeField]
    private AnimationCurve forceCurve;
    [SerializeField]
    private AnimationCurve bonusHeightCurve;
    /// <summary>
    /// DrawRopeUniversal overwrites all 75 points every frame.
    /// </summary>
    private Vector3[] ropePositions = new Vector3[75];
    /// <summary>
    /// Caches the projectile's local pose so DeactivateProjectile can restore it. Starting with
    /// reloading set blocks PrimaryAtk until ReloadDone clears it.
    /// </summary>
    public override void Awake()
    {
        base.Awake();
        ammo = maxAmmo;
        projectileStartPosition = projectile.localPosition;
        projectileStartRotation = projectile.localRotation;

        if (am)
        {
            am.a.SetInteger("equipment", toolID);
            am.activeEquipment = this;
        }
        reloading = true;
    }
    public void OnEnable()
    {
        // Gives non-local copies a timer above timeToReload, so with the default 10 s (20 s
        // stored) the first frame below maxAmmo grants a charge at once.
        if (pc && !pc.isLocalPlayer) reloadTimer = timeToReload * 2;
    }

    public override void FirstEquip(int slot)
    {
        equipedToSlot = slot;
        if (pc.isLocalPlayer) UI_HUDManager.HUDCanvas.SetSlotAmmo(equipedToSlot, ammo.ToString());
    }

    public override void PrimaryAtk()
    {
        //Fire the grapple if a) reloaded, and b) no projectile deployed
        if (CanStartAttack() & !projectileActive & !reloading)
        {
            // If the current tool forbids equipment use, startEquipLoop(-1) is called and no shot
            // is fired.
            if (pc.activeTool && !pc.activeTool.canUseEquipment)
            {
                pc.inventory.startEquipLoop(-1);
                return;
            }
            am.a.SetTrigger(PrimaryAnimHash);
            // Only the animation runs here; the projectile is launched later from SecondaryAtk or
            // NetFire.
            pc.cmds.CmdFireGrappling();
        }
    }

    public override void Unequip() { }

    public override void SecondaryAtk()
    {
        if (pc.isClient) firePS.Play();
        ActivateProjectile();
    }

    private void ActivateProjectile()
    {
        pickUpThisParcel = null;
        //Audio feedback
        fireAudio.Play();

        //Ammo & associated clerical stuff
        ammo--;
        UI_HUDManager.HUDCanvas.SetSlotAmmo(equipedToSlot, ammo.ToString());

        //Effects
        gs.Burst();

        //Update state variables
        projectileActive = true;

        //Projectile
        projectile.parent = null;

        //Cache some vectors
        pPosition = pc.cam.transform.position;
        // pInitialVelocity is in camera space, so (0,0,60) becomes 60 units/s along the camera's
        // forward axis.
        pVelocity = pc.cam.transform.TransformDirection(pInitialVelocity);
        bonusVelocity = pc.cc.velocity;
        projectileFiredFrom = projectile.position;

        // Adds the platform rigidbody's velocity at the muzzle, so a shot from a moving platform
        // keeps that platform's motion.
        if (pc.activePlatform && pc.activePlatform.root.GetComponent<Rigidbody>())
        {
            bonusVelocity += pc.activePlatform.root.GetComponent<Rigidbody>().GetPointVelocity(projectileFiredFrom);
        }

        // Layer 0 in flight; DeactivateProjectile puts it back on layer 16 for the local player.
        projectile.gameObject.layer = 0;
        //Add on player velocity so that an inherent velocity is preserved in each projectile
        pVelocity += bonusVelocity;
        distanceTraveled = 0;
        firingVector = -projectile.up;

        //Reset the projectile's graphical firing timer
        fireTimer = 0f;

        //Reset reeling stuff
        reelTimer = 0f;
        reeling = false;
        reeled = false;

        //Turn on the rope drawing
        rope.enabled = true;

        // Shows the slot as inactive while the hook is out; ReloadDone reverses it.
        UI_HUDManager.HUDCanvas.SetActiveSlot(-1, equipedToSlot);

        // Sends the cached start position and combined velocity, the same values used by the local
        // simulation.
        pc.GetComponent<commands>().CmdLaunchHookGrappling(pPosition, pVelocity);
        pc.fpam.a.ResetTrigger("PullGrapple");

        //Move the projectile manually once even if the Fixed Timestep == 0
        MoveProjectile();
    }

    /// <summary>
    /// Hides the projectile by scaling it to zero back in the hand, sets reloading, and clears the
    /// attachment and parcel. The reel flags are reset by the next launch, not here.
    /// </summary>
    private void DeactivateProjectile()
    {
        if (pc.isLocalPlayer) projectile.gameObject.layer = 16;
        projectileActive = false;

        projectile.parent = transform;
        projectile.localPosition = projectileStartPosition;
        projectile.localRotation = projectileStartRotation;
        projectile.localScale = Vector3.zero;

        rope.enabled = false;

        reloading = true;
        attached = false;
        pickUpThisParcel = null;
    }

    private void ReloadDone()
    {
        reloading = false;
        UI_HUDManager.HUDCanvas.SetActiveSlot(equipedToSlot, -1);
    }

    public override void Reload()
    {
        // Only plays feedback; charges come from the timer in LateUpdate.
        if (ammo > 0 & !anim.isPlaying)
        {
            reloadAudio.Play();
            anim.Play();
        }
    }

    /// <summary>
    /// Advances the flight by one fixed step. It aborts when pc is more than reach away, or when
    /// fireTimer times speed exceeds reach (speed 60 and reach 30 abort after 0.5 s).
    /// </summary>
    private void MoveProjectile()
    {
        //Move the projectile
        distanceTraveled = (pc.transform.position - projectile.transform.position).magnitude;
        fireTimer += Time.fixedDeltaTime;
        //Killswitch if too long and somehow hasn't hit anything
        if (distanceTraveled > reach | fireTimer * pVelocity.magnitude > reach)
        {
            // An abort moves the next charge closer by half of timeToReload (5 s at the default
            // 10).
            reloadTimer += timeToReload / 2;
            DeactivateProjectile();
            return;
        }

        // pc's layer is changed only for the raycast and restored on every path out of this
        // method.
        int layerStorage = pc.gameObject.layer;
        pc.gameObject.layer = 1;
        // Casts one fixed step of travel plus 10%. At speed 60 and a 0.02 step the ray is 1.32
        // units, overlapping the next step.
        if (Physics.Raycast(pPosition, pVelocity, out hitData, (pVelocity.magnitude * Time.fixedDeltaTime) * 1.1f, grapplingHitMask, QueryTriggerInteraction.Ignore))
        {
            bool killswitch = false;

            GameObject hitObject = hitData.transform.root.gameObject;

            // A hit on the firing player is ignored and the flight continues. On a living other
            // player, the local player sends damage and lowers hp itself; other copies only test
            // whether that damage would be lethal.
            if (hitObject.GetComponent<playercontrol>() != null)
            {
                playerHP php = hitObject.GetComponent<playerHP>();
                if (php.pc == pc)
                {
                    Move();
                    pc.gameObject.layer = layerStorage;
                    DrawRope();
                    return;
                }
                else if (php.hp > 0f) {
                    if (pc.isLocalPlayer)
                    {
                        CrosshairManager.crosshair.PlayerHitMarker(0);
                        pc.cmds.CmdSendPlayerDamage(damage, hitObject);
                        php.hp -= damage;
                        killswitch = php.hp <= 0;
                    }
                    else killswitch = (php.hp - damage) <= 0;
                }
            }
            else if (hitObject.GetComponent<CargoParcel>() && pc.isLocalPlayer) pickUpThisParcel = hitObject.GetComponent<CargoParcel>();

            // A non-lethal hit snaps the hook to the hit point and sets reeling, which stops
            // FixedUpdate stepping and makes LateUpdate call Reel.
            if (!killswitch)
            {
                hitAudio.Play();
                projectile.position = hitData.point;
                attachedTo = hitData.transform.root;
                localAttachPoint = attachedTo.InverseTransformPoint(hitData.point);
                if (pc.isLocalPlayer) pc.GetComponent<commands>().CmdGrapplingHit();

                attached = true;
                reeling = true;

                if (pc.isLocalPlayer) pc.fpam.a.SetTrigger("PullGrapple");
            }
            else
            {
                hitAudio.Play();
                // A lethal hit recalls the hook without attaching and also shortens the reload by
                // half.
                reloadTimer += timeToReload / 2f;
                DeactivateProjectile();
                if (pc.isLocalPlayer) pc.fpam.a.SetTrigger("PullGrapple");
                pc.gameObject.layer = layerStorage;
                return;
            }
        }
        else
        {
            Move();
        }
        pc.gameObject.layer = layerStorage;
    }

    /// <summary>
    /// fireTimer/2 blends the visual model fully onto the simulated path after 2 s. At 0.5 s it
    /// sits a quarter of the way from the muzzle path to the simulated point.
    /// </summary>
    private void Move()
    {
        pPosition += pVelocity * Time.deltaTime;
        projectileFiredFrom += pVelocity * Time.deltaTime;
        projectile.position = Vector3.Lerp(projectileFiredFrom, pPosition, fireTimer / 2);
        projectile.up = -Vector3.Lerp(firingVector, pVelocity, fireTimer / 2);
    }

    private void DrawRope()
    {
        DrawRopeUniversal();
    }

    /// <summary>
    /// Timeline with the default 0.2 s: PrimaryHit runs at 0.2 s and the hook is released at 0.8 s.
    /// The push applies only for the local player when no parcel is hooked.
    /// </summary>
    public void Reel()
    {
        
        reelTimer += Time.deltaTime;

        if (pc.isLocalPlayer && !pickUpThisParcel) ApplyPushForce();

        DrawRopeUniversal();

        if(reelTimer >= timeToReel & !reeled) PrimaryHit();
        

        if (reelTimer >= timeToReel * 4f)
        {
            if (pickUpThisParcel)
            {
                // CanCarryTool(9) is checked again here; a successful pickup also shortens the
                // reload by 80% of timeToReload.
                if (pc.inventory.CanCarryTool(9))
                {
                    reloadTimer += timeToReload * 0.8f;
                    pc.cmds.CmdRequestParcelPickup(pickUpThisParcel.id);
                    CrosshairManager.crosshair.HitMarker(-1);
                }
                pickUpThisParcel = null;
            }
            DeactivateProjectile();
        }
    }
    /// <summary>
    /// limp falls from 1 to 0 over the first eighth of timeToReel, which removes the sway. The sway
    /// offset is 0.1 times sin(pi t), so it is zero at both ends.
    /// </summary>
    private void DrawRopeUniversal()
    {
        float t1;
        float limp = 1f - Mathf.Clamp((reelTimer / timeToReel) * 8f, 0f, 1f);
        Vector3 positionOnRope, rotationOffset;
        Vector3 offsetRopeStart = ropeStart.position;
        // For the local player, the start is mapped through the fpCam viewport into cam world
        // space, so the rope leaves the first-person model.
        if (pc.isLocalPlayer)
        {
            offsetRopeStart = pc.camCon.fpCam.WorldToViewportPoint(offsetRopeStart);
            offsetRopeStart = pc.camCon.cam.ViewportToWorldPoint(offsetRopeStart);
        }

        Vector3 ropeDirection = ropeStart.position - ropeEnd.position;

        // When the rope is vertical this projection is zero and normalizes to zero, so no sway is
        // drawn.
        Vector3 ropeAxis = Vector3.ProjectOnPlane(Vector3.up, ropeDirection).normalized;
        float distCur = (ropeEnd.position - offsetRopeStart).magnitude;
        for (int i = 0; i < ropePositions.Length; i++)
        {
            // The twist grows with length: a 30-unit rope gets 12 full turns along its span.
            t1 = (float)i / (ropePositions.Length - 1);
            positionOnRope = Vector3.Lerp(offsetRopeStart, ropeEnd.position, t1);
            
            //Bakes in rope sway
            rotationOffset = Quaternion.AngleAxis((t1 * Mathf.LerpUnclamped(0f, 12f, distCur / 30f)) * (360f), ropeDirection) * ropeAxis;
            rotationOffset *= Mathf.Sin(Mathf.PI * t1) * 0.1f * limp;

            ropePositions[i] = positionOnRope + rotationOffset;
        }

        rope.SetPositions(ropePositions);
    }

    /// <summary>
    /// Steps the projectile only in flight, before it latches.
    /// </summary>
    private void FixedUpdate()
    {
        //Move the projectile where it needs to go
        if (projectileActive & !reeling) MoveProjectile();
    }

    /// <summary>
    /// Pins the attached hook first, so the range check and rope drawing use this frame's position.
    /// </summary>
    private void LateUpdate()
    {
        if (attached)
        {
            projectile.position = attachedTo.TransformPoint(localAttachPoint);
        }

        if (projectileActive)
        {
            if ((pc.transform.position - projectile.transform.position).magnitude > reach)
            {
                reloadTimer += timeToReload / 2;
                DeactivateProjectile();
            }
            else if (!reeling) DrawRope();
            else Reel();
        }
        else if (reloading) Reload();

        // Regeneration runs whenever ammo is below max, even while the hook is out.
        if (ammo < maxAmmo)
        {
            reloadTimer += Time.deltaTime;
            if (reloadTimer > timeToReload)
            {
                LongReloadDone();
            }
        }
    }

    public override void LongReloadDone()
    {
        ammo++;
        if (pc.isLocalPlayer) UI_HUDManager.HUDCanvas.SetSlotAmmo(equipedToSlot, ammo.ToString());
        
        // Resets the timer, so any bonus beyond timeToReload is discarded.
        reloadTimer = 0f;
    }

    /// <summary>
    /// A hooked parcel gets a velocity change equal to its offset to pc plus 5 up. From 10 units
    /// away, that is 10 units/s toward pc and 5 upward.
    /// </summary>
    public override void PrimaryHit()
    {
        reeled = true;
        pullAudio.Play();
        if (pc.isLocalPlayer && pickUpThisParcel) {
            if (pc.inventory.CanCarryTool(9)) pickUpThisParcel.GetComponent<Rigidbody>().AddForce(pc.transform.position - pickUpThisParcel.transform.position + (Vector3.up * 5f), ForceMode.VelocityChange);
            else CrosshairManager.crosshair.SetToolTip("Inventory Full\nDrop a tool with SHIFT+1/2/3", 5f, false);
        }
    }

    /// <summary>
    /// If the hook is level with or above pc and moveForce points down, the downward part is
    /// quartered, so -8 becomes -2.
    /// </summary>
    private void ReroutePlayerMovement()
    {
        v1 = projectile.position - pc.transform.position;

        //Stop player from being launched into the ground if the hook is above them, but they were going down
        if (v1.y >= 0 & pc.moveForce.y < 0f)
        {
            pc.moveForce.y /= 4;
        }
    }

    /// <summary>
    /// The offset gets a vertical boost from bonusHeightCurve at height+1 and is scaled by 2.5.
    /// moveForce then blends toward its non-negative component along the hook direction, fully once
    /// the scaled offset is 2 or more (a real offset of 0.8 or more).
    /// </summary>
    private void ApplyPushForce()
    {

        v1 = projectile.position - pc.transform.position;

        v1.y += bonusHeightCurve.Evaluate(v1.y + 1f);

        v1 *= 2.5f;

        pc.pushForce = v1;

        Vector3 normV1;
        normV1 = v1.normalized;

        //If moving towards the hook, stop moving backward, but if moving away from the hook, slow down

        float dot = Vector3.Dot(pc.moveForce, normV1);
        pc.moveForce = Vector3.Lerp(pc.moveForce, normV1 * Mathf.Max(dot, 0f), Mathf.Clamp01(v1.magnitude - 1f));
    }

    /// <summary>
    /// Counterpart of ActivateProjectile that uses the given position and velocity as they are. It
    /// adds no inherited velocity, updates no HUD and sends no command.
    /// </summary>
    public void NetFire(Vector3 pos, Vector3 dir)
    {
        if (!pc) return;
        //Clientside effect and sound
        if(pc.isClient)firePS.Play();
        fireAudio.Play();

        //Ammo tracking
        ammo--;
        gs.Burst();

        //Update state variables
        projectileActive = true;

        //Projectile
        projectile.parent = null;

        //Cache some vectors
        pPosition = pos;
        pVelocity = dir;
        projectile.gameObject.layer = 0;
        projectileFiredFrom = projectile.position;
        distanceTraveled = 0;
        firingVector = -projectile.up;

        //Reset the projectile's graphical firing timer
        fireTimer = 0;

        //Reset reeling stuff
        reelTimer = 0;
        reeling = false;
        reeled = false;

        //Turn on the rope drawing
        rope.enabled = true;

        //Move the projectile manually once even if the Fixed Timestep == 0
        MoveProjectile();
    }

    public void NetHit() { }

    public void NetCleanUp()
    {

    }

    /// <summary>
    /// The projectile is unparented during flight, so it is destroyed explicitly with this tool.
    /// </summary>
    private void OnDestroy()
    {
        Destroy(projectile.gameObject);
    }
}
