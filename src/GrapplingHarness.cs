/*
 * Runs a grappling hook tool whose projectile flies on a simulated path and, on a hit, anchors to
 * the struck object so the rope can swing the player. A shot starts in ActivateProjectile, reached
 * through SecondaryAtk, or in NetFire, which takes position and velocity from its caller;
 * FixedUpdate then steps it with MoveProjectile, which raycasts ahead, applies damage to players
 * and either attaches, keeps flying or ends the shot. Once attached, LateUpdate calls Reel each
 * frame, which fills the pendulum fields on pc for the local player and keeps a segmented Rope
 * wrapped around obstacles. DeactivateProjectile returns the hook to the harness and sets
 * reloading, while ammo regenerates one round at a time on reloadTimer.
 */
using UnityEngine;

public class GrapplingHarness : toolBase
{
    [SerializeField]
    int maxAmmo = 2;
    /// <summary>
    /// Stays -1 until FirstEquip stores the slot index that every HUD ammo and slot update here
    /// uses.
    /// </summary>
    int equipedToSlot = -1;
    [SerializeField]
    float timeToReload = 10f;

    /// <summary>
    /// Simulated hook position and world-space velocity; the visible projectile is blended toward
    /// this path rather than placed on it directly.
    /// </summary>
    Vector3 pPosition = Vector3.zero, pVelocity = Vector3.zero;

    bool attached = false;
    Transform attachedTo;
    Vector3 localAttachPoint;

    [SerializeField] Transform projectile;
    bool projectileActive = false;
    [SerializeField] float drop = 3f;

    [SerializeField] LineRenderer rope;

    [SerializeField] ParticleSystem firePS;

    /// <summary>
    /// The Rope class uses the same mask value for its linecasts.
    /// </summary>
    readonly int grapplingHitMask = 656129;

    Rope physicsRope;

    int ammo;

    [SerializeField] AudioSource fireAudio, reloadAudio, hitAudio, pullAudio;
    /// <summary>
    /// Seconds since firing, advanced by fixed steps; Move divides it by 2 as a blend factor, so
    /// the visible hook reaches the simulated path after 2 seconds.
    /// </summary>
    float fireTimer;

    Quaternion projectileStartRotation;
    /// <summary>
    /// projectileFiredFrom is the muzzle point carried along with the hook; bonusVelocity is the
    /// shooter's own motion added at launch.
    /// </summary>
    Vector3 projectileStartPosition, projectileFiredFrom, bonusVelocity;
    Vector3 firingVector;

    [SerializeField] Animation anim;

    bool reloading;
    /// <summary>
    /// Progress toward the next regenerated round; a shot that runs out of reach or kills its
    /// target adds half of timeToReload.
    /// </summary>
    float reloadTimer;
    RaycastHit hitData;
    [SerializeField] Vector3 pInitialVelocity;

    /// <summary>
    /// Straight-line distance from player to hook, not the length of the path flown.
    /// </summary>
    float distanceTraveled;

    [SerializeField]gunSmokeHandler gs;

    /// <summary>
    /// Rope length handed to pc.pendulumLength; set to the hit distance on attach, then changed by
    /// Shift or Space while reeling.
    /// </summary>
    float desiredLength;
    [SerializeField] Transform ropeStart, ropeEnd;
    /// <summary>
    /// The 25 points of the straight rope drawn during flight.
    /// </summary>
    Vector3[] ropePositions = new Vector3[25];
    float reelTimer;
    [SerializeField]float timeToReel = 0.2f;
    /// <summary>
    /// reeling means attached and pulling; reeled records that PrimaryHit has already run for this
    /// shot.
    /// </summary>
    bool reeling, reeled;
    [SerializeField] AnimationCurve ropePointWeighting;
    Vector3 v1;
    [SerializeField] AnimationCurve forceCurve, bonusHeightCurve;
    public override void Awake()
    {
        // Saves the projectile's local pose so DeactivateProjectile can restore it after each
        // flight, and registers this tool with am's animator when am is set.
        base.Awake();
        ammo = maxAmmo;

        projectileStartPosition = projectile.localPosition;
        projectileStartRotation = projectile.localRotation;

        //Setup the animator
        if (am)
        {
            am.a.SetInteger("equipment", toolID);
            am.activeEquipment = this;
        }

        // Starting in reloading makes the first idle LateUpdate call Reload; the ReloadDone event
        // clears the flag.
        reloading = true;
    }

    public void OnEnable()
    {
        if (pc && !pc.isLocalPlayer)
        {
            // Twice timeToReload already passes the threshold, so on a non-local copy the first
            // LateUpdate with ammo below maxAmmo grants a round at once; with timeToReload 10 the
            // timer starts at 20.
            reloadTimer = timeToReload * 2;
        }
    }

    public override void FirstEquip(int slot)
    {
        equipedToSlot = slot;

        if (pc.isLocalPlayer)
        {
            UI_HUDManager.HUDCanvas.SetSlotAmmo(equipedToSlot, ammo.ToString());
        }
    }

    public override void PrimaryAtk()
    {
        // Fires only when no hook is out and reloading is clear; pressing again while reeling
        // releases the hook instead.
        if (CanStartAttack() && !projectileActive && !reloading &&
              (!pc.activeTool || pc.activeTool.canUseEquipment))
        {
            am.a.SetTrigger(PrimaryAnimHash);
            pc.GetComponent<commands>().CmdFireGrappling();
        }
        else if(reeling)
        {
            DeactivateProjectile();
        }
    }

    public override void Unequip()
    {
    }
    public override void SecondaryAtk()
    {
        // firePS plays only on clients, while ActivateProjectile runs either way.
        if (pc.isClient)
        {
            firePS.Play();
        }

        ActivateProjectile();
    }

    void ActivateProjectile()
    {
        fireAudio.Play();

        ammo--;
        UI_HUDManager.HUDCanvas.SetSlotAmmo(equipedToSlot, ammo.ToString());
        gs.Burst();

        projectileActive = true;
        // Unparenting lets the hook move in world space apart from the player;
        // DeactivateProjectile reparents it.
        projectile.parent = null;
        // The hook starts at the camera with pInitialVelocity read in camera space, so (0,0,50)
        // means 50 units per second straight along the view.
        pPosition = pc.cam.transform.position;
        pVelocity = pc.cam.transform.TransformDirection(pInitialVelocity);
        bonusVelocity = pc.cc.velocity;
        projectileFiredFrom = projectile.position;

        //Support for moving platforms
        if (pc.activePlatform && pc.activePlatform.root.GetComponent<Rigidbody>())
        {
            // On a platform with a Rigidbody, the platform's velocity at the muzzle point is added
            // too.
            bonusVelocity +=
                pc.activePlatform.root.GetComponent<Rigidbody>().GetPointVelocity(projectileFiredFrom);
        }
        
        projectile.gameObject.layer = 0;
        // The shooter's motion is added after aiming: running forward at 5 with a forward launch
        // speed of 50 gives 55.
        pVelocity += bonusVelocity;
        desiredLength = 0;
        distanceTraveled = 0;
        firingVector = -projectile.up;
        fireTimer = 0;
        reelTimer = 0;
        reeling = false;
        reeled = false;

        rope.enabled = true;

        UI_HUDManager.HUDCanvas.SetActiveSlot(-1, equipedToSlot);

        // Sends the launch position and velocity, then steps once at once so the hook moves in the
        // firing frame instead of waiting for the next FixedUpdate.
        pc.GetComponent<commands>().CmdLaunchHookGrappling(pPosition, pVelocity);

        MoveProjectile();
    }

    void DeactivateProjectile()
    {
        // Only the local player resets the layer and releases the pendulum; every instance
        // reparents the hook and restores the pose saved in Awake.
        if (pc.isLocalPlayer)
        {
            projectile.gameObject.layer = 16;

            pc.activePendulum = false;
        }

        projectileActive = false;
        projectile.parent = transform;
        projectile.localPosition = projectileStartPosition;
        projectile.localRotation = projectileStartRotation;
        projectile.localScale = Vector3.zero;

        rope.enabled = false;

        // Setting reloading makes LateUpdate call Reload until the ReloadDone event clears it.
        reloading = true;
        attached = false;
    }

    //AN EVENT
    void ReloadDone()
    {
        // Clears the reloading gate that PrimaryAtk checks and calls SetActiveSlot with the slot
        // as the first argument, the reverse of the call made at launch.
        reloading = false;

        UI_HUDManager.HUDCanvas.SetActiveSlot(equipedToSlot, -1);
    }

    public override void Reload()
    {
        // Plays only when a round is available and the animation is not already running, so being
        // called every LateUpdate does not restart it.
        if (ammo > 0 && !anim.isPlaying)
        {
            reloadAudio.Play();
            anim.Play();
        }
    }
    void MoveProjectile()
    {
        // Going beyond reach ends the shot and credits half a reload: with timeToReload 10, that
        // is five seconds toward the next round.
        distanceTraveled = (pc.transform.position - projectile.transform.position).magnitude;
        // Uses fixedDeltaTime because FixedUpdate drives this method.
        fireTimer += Time.fixedDeltaTime;
        if (distanceTraveled > reach)
        {
            reloadTimer += timeToReload/2;
            DeactivateProjectile();
            return;
        }
        // drop acts as a downward acceleration: drop 3 with a 0.02 s step removes 0.06 from the
        // vertical velocity each step.
        pVelocity -= new Vector3(0, drop * Time.fixedDeltaTime, 0);

        int mask = pc.gameObject.layer;
        // The player's layer is swapped for the cast, and every path after this point puts the
        // saved value back.
        pc.gameObject.layer = 1;
        // The cast covers one step of travel plus 10 percent, so 50 units per second at a 0.02 s
        // step casts 1.1 units and the span is checked before the hook moves; trigger colliders
        // count as hits.
        if (Physics.Raycast(pPosition, pVelocity, out hitData, pVelocity.magnitude * Time.fixedDeltaTime * 1.1f,
            grapplingHitMask, QueryTriggerInteraction.Collide))
        {
            bool killed = false;
            // Using the root makes a hit on any child collider count as a hit on the whole object.
            GameObject hit = hitData.transform.root.gameObject;

            if (hit.GetComponent<playercontrol>() != null)
            {
                playerHP hitHP = hit.GetComponent<playerHP>();
                // A hit on the shooter's own body is ignored and the hook keeps flying this step.
                if(hitHP.pc == pc)
                {
                    //hit ourself
                    Move();
                    pc.gameObject.layer = mask;
                    DrawRope();
                    return;
                }

                // Damage applies only to a target with hp left: the local player subtracts it and
                // sends it, while other instances only predict the outcome, so hp 30 against
                // damage 40 counts as killed.
                if (hitHP.hp > 0)
                    if (pc.isLocalPlayer)
                {
                    CrosshairManager.crosshair.PlayerHitMarker(0);
                        pc.cmds.CmdSendPlayerDamage(damage, hit);
                        hitHP.hp -= damage;
                        killed = hitHP.hp <= 0;
                    }
                    else
                    {
                        killed = hitHP.hp - damage <= 0;
                    }
            }
            // A kill ends the shot; any other hit anchors the hook.
            if (!killed)
            {
                hitAudio.Play();

                projectile.position = hitData.point;
                attachedTo = hitData.transform.root;
                // Storing the hit in the root's local space lets LateUpdate keep the hook on an
                // object that moves.
                localAttachPoint = attachedTo.InverseTransformPoint(hitData.point);

                // The rope starts at exactly the current distance to the player.
                desiredLength = (projectile.position - pc.transform.position).magnitude;

                if (pc.isLocalPlayer)
                {
                    pc.GetComponent<commands>().CmdGrapplingHit();
                }

                attached = true;
                // reeling stops FixedUpdate from stepping the hook and makes LateUpdate call Reel.
                reeling = true;
                physicsRope = new Rope(ropeStart, ropeStart.position, ropeEnd, ropeEnd.position);
            }
            else
            {
                hitAudio.Play();

                reloadTimer += timeToReload / 2;
                pc.gameObject.layer = mask;
                DeactivateProjectile();
                return;
            }
        }
        else
        {
            Move();
        }
        pc.gameObject.layer = mask;
    }

    void Move()
    {
        // Inside FixedUpdate, Time.deltaTime returns the fixed step, so this matches the gravity
        // step above.
        pPosition += pVelocity * Time.deltaTime;
        projectileFiredFrom += pVelocity * Time.deltaTime;
        // The visible hook slides from the moving muzzle point onto the simulated path: at
        // fireTimer 0.5 it sits a quarter of the way, and Lerp clamps the factor once 2 seconds
        // have passed.
        projectile.position = Vector3.Lerp(projectileFiredFrom,
            pPosition, fireTimer / 2);
        // The hook's negative up axis points along travel and turns from the firing direction
        // toward the velocity on the same schedule.
        projectile.up = -Vector3.Lerp(firingVector, pVelocity, fireTimer / 2);
    }

    void DrawRope()
    {
        float x;
        int i;
        Vector3 transformedStart = ropeStart.position;

        if (pc.isLocalPlayer)
        {
            // For the local player, the start is mapped through fpCam's viewport into cam's world
            // space so it lines up on screen with where fpCam shows ropeStart.
            transformedStart = pc.camCon.fpCam.WorldToViewportPoint(transformedStart);
            transformedStart = pc.camCon.cam.ViewportToWorldPoint(transformedStart);
        }

        for (i = 0; i < ropePositions.Length; i++)
        {
            // Spreads the points evenly from ropeEnd to the start: with 25 points, i = 12 gives x
            // = 0.5, the midpoint.
            x = (float)i / (ropePositions.Length - 1);
            ropePositions[i] = Vector3.Lerp(ropeEnd.position, transformedStart, x);
        }
        rope.SetPositions(ropePositions);
    }

    public void Reel()
    {
        // With timeToReel 0.2, PrimaryHit runs once at 0.2 s and the hook is released at 0.8 s.
        reelTimer += Time.deltaTime;

        Vector3 projected = Vector3.ProjectOnPlane(Vector3.up, ropeStart.position - ropeEnd.position).normalized;

        float distanceFromUs = (projectile.position - pc.transform.position).magnitude;

        Vector3 transformedStart = ropeStart.position;
        if (pc.isLocalPlayer)
        {
            transformedStart = pc.camCon.fpCam.WorldToViewportPoint(transformedStart);
            transformedStart = pc.camCon.cam.ViewportToWorldPoint(transformedStart);

            ApplyPushForce();

            // While airborne, Shift pulls the player toward the hook and sets the rope to the
            // current distance less 5 units per second, and Space lengthens it by 5 units per
            // second; at 0.02 s a frame, either changes it by 0.1.
            if (!pc.Grounded())
            {
                if (Input.GetKey(KeyCode.LeftShift))
                {
                    float delta = Time.deltaTime * -5;
                    pc.translations -= (projectile.transform.position - pc.transform.position).normalized * delta;
                    desiredLength = distanceFromUs + delta;
                }
                else if (Input.GetKey(KeyCode.Space))
                {
                    float delta = Time.deltaTime * 5;
                    desiredLength += delta;
                }
            }
        }


        // Segments are updated before drawing so the line shows any bend added or dropped this
        // frame.
        physicsRope.MaintainRopeSegments();
        physicsRope.DrawRope(rope);

        if (reelTimer >= timeToReel && !reeled)
        {
            PrimaryHit();
        }

        if (reelTimer >= timeToReel * 4)
        {
            DeactivateProjectile();
        }

    }

    void FixedUpdate()
    {
        if (projectileActive && !reeling)
        {
            // Flight is stepped only until the hook attaches.
            MoveProjectile();
        }
    }
    private void LateUpdate()
    {
        if (attached)
        {
            // LateUpdate runs after every Update, so the hook is pinned to the anchor's pose after
            // the anchor has moved this frame.
            projectile.position = attachedTo.TransformPoint(localAttachPoint);
        }

        if (projectileActive)
        {
            if (!reeling)
            {
                DrawRope();
            }
            else
            {
                Reel();
            }
        }
        else if (reloading)
        {
            Reload();
        }

        if (ammo < maxAmmo)
        {
            // Regeneration runs whatever the hook is doing: each time reloadTimer passes
            // timeToReload one round comes back, so from 0 of 2 with timeToReload 10 both rounds
            // return after about 20 s.
            reloadTimer += Time.deltaTime;
            if (reloadTimer > timeToReload)
            {
                LongReloadDone();
            }
        }
    }
    public override void LongReloadDone()
    {
        // Adds one round, updates the HUD for the local player and restarts the timer at zero,
        // dropping any overshoot.
        ammo++;

        if (pc.isLocalPlayer)
        {
            UI_HUDManager.HUDCanvas.SetSlotAmmo(equipedToSlot, ammo.ToString());
        }

        reloadTimer = 0.0f;
    }

    public override void PrimaryHit()
    {
        reeled = true;
        pullAudio.Play();
    }

    void ReroutePlayerMovement()
    {
        v1 = projectile.position - pc.transform.position;
        // When the hook is level with or above the player and moveForce points down, the downward
        // part is quartered, so -8 becomes -2.
        if(v1.y >= 0 && pc.moveForce.y < 0)
        {
            pc.moveForce.y /= 4;
        }
    }
    void ApplyPushForce()
    {
        // pendulumVector points from hook to player and pendulumLength takes desiredLength;
        // DeactivateProjectile and OnDestroy clear activePendulum again.
        Vector3 offset = pc.transform.position - projectile.position;
        pc.activePendulum = true;
        pc.pendulumLength = desiredLength;
        pc.pendulumVector = offset;
    }


    //		Networking
    public void NetFire(Vector3 pos, Vector3 dir)
    {
        // Does nothing until pc is set.
        if (!pc)
        {
            return;
        }
        if (pc.isClient)
        {
            firePS.Play();
        }
        fireAudio.Play();

        // This path adds no shooter velocity and makes no HUD update; dir is taken as the whole
        // launch velocity.
        ammo--;
        gs.Burst();

        projectileActive = true;
        projectile.parent = null;
        pPosition = pos;
        pVelocity = dir;
        projectile.gameObject.layer = 0;
        projectileFiredFrom = projectile.position;
        distanceTraveled = 0;

        firingVector = -projectile.up;
        fireTimer = 0;
        reelTimer = 0;
        reeling = false;
        reeled = false;

        rope.enabled = true;

        MoveProjectile();
    }

    public void NetHit()
    {
        
    }
    public void NetCleanUp()
    {
        
    }

    private void OnDestroy()
    {
        // The hook can be unparented during flight, so it is destroyed explicitly.
        Destroy(projectile.gameObject);

        if (pc && pc.isLocalPlayer)
        {
            pc.activePendulum = false;
        }
    }

    void OnDrawGizmos()
    {
        if (physicsRope != null)
        {
            physicsRope.DrawGizmos();
        }
    }

    //	Defines how the lasso rope is managed and stuff.
    class Rope
    {
        /// <summary>
        /// Holds the rope as an ordered list of anchored points: segments[0] is the start,
        /// segments[segmentCount-1] is the end, and bends where the rope wraps geometry sit between
        /// them, at most 10 points in all.
        /// </summary>
        private static readonly int maxSegmentCount = 10;

        int segmentCount;
        int raycastLayer = 656129;
        Segment[] segments = new Segment[maxSegmentCount];

        public Rope(Transform startAnchor, Vector3 startPoint, Transform endAnchor, Vector3 endpoint)
        {
            // The second AddSegment inserts at index 1, so the end anchor lands there; both are
            // marked critical, and MaintainRopeSegments only removes points that are not.
            AddSegment(startAnchor, startPoint, Vector3.zero);
            segments[0].criticalSegment = true;
            AddSegment(endAnchor, endpoint, Vector3.zero);
            segments[1].criticalSegment = true;
        }

        bool AddSegment(Transform t, Vector3 p, Vector3 n)
        {
            // Later points go in at index 1, right after the start, shifting the rest up, so
            // [start, end] becomes [start, new, end]; once 10 points exist the call returns false
            // and adds nothing.
            if (segmentCount == 0)
            {
                segments[0] = new Segment(t, p, n);
                segmentCount++;
                return true;
            }
            else if (segmentCount < maxSegmentCount)
            {
                for (int i = segmentCount - 1; i > 0; i--)
                {
                    segments[i + 1] = segments[i];
                }
                segments[1] = new Segment(t, p, n);
                segmentCount++;
                return true;
            }
            else
            {
                return false;
            }
        }

        void RemoveSegment(int i)
        {
            // Moves every later point down one place to close the gap at i, then lowers the count.
            i++;
            for (; i < segmentCount; i++)
            {
                segments[i - 1] = segments[i];
            }
            if (i < maxSegmentCount)
            {
                segments[i] = null;
            }

            segmentCount--;
        }

        public void MaintainRopeSegments()
        {
            if (segmentCount > 1)
            {
                // segmentCount is read on each pass, so points added or removed inside the loop
                // change how far it runs.
                for (int i = 0; i < segmentCount - 1; i++)
                {
                    Segment seg = segments[i];
                    Segment nextSeg = segments[i + 1];
                    Vector3 wA = seg.GetWorldPosition();
                    Vector3 wB = nextSeg.GetWorldPosition();

                    Vector3 wDir = wB - wA;
                    RaycastHit hit;

                    // Only the first span, from the start point, can gain a bend: when something
                    // blocks it more than 0.1 from the far point, a new point goes 0.05 off the
                    // surface along the hit normal, anchored to the hit transform.
                    if (Physics.Linecast(wA, wB, out hit, raycastLayer) && i == 0 && (hit.point - wB).magnitude > 0.1f)
                    {
                        //Add new seg
                        Vector3 norm = hit.normal;
                        AddSegment(hit.transform, hit.point + norm * 0.05f, norm);
                    }

                    // A non-critical bend is dropped when the span toward it runs against its
                    // stored normal and the line from this point to the one after the bend is
                    // clear.
                    if (!nextSeg.criticalSegment && Vector3.Dot(wDir, nextSeg.normal) < 0 &&
                        !Physics.Linecast(wA, segments[i+2].GetWorldPosition(), out hit, raycastLayer))
                    {
                        //Remove a seg
                        RemoveSegment(i + 1);
                    }
                }
            }
        }

        public void DrawRope(LineRenderer r)
        {
            Vector3[] positions = new Vector3[r.positionCount];

            // Fills every position the LineRenderer holds, repeating the last point for the extra
            // entries, so 5 positions over 3 points give start, bend, end, end, end.
            for(int i = 0; i < r.positionCount; i++)
            {
                if(i < segmentCount - 1)
                {
                    positions[i] = segments[i].GetWorldPosition();
                }
                else
                {
                    positions[i] = segments[segmentCount-1].GetWorldPosition();
                }
            }

            r.SetPositions(positions);
        }

        public void DrawGizmos()
        {
            
            for(int i = 0; i < segmentCount - 1; i++)
            {
                Segment seg = segments[i];
                Segment nextSeg = segments[i + 1];
                Vector3 wA = seg.GetWorldPosition();
                Vector3 wB = nextSeg.GetWorldPosition();

                Gizmos.color = Color.red;
                Gizmos.DrawLine(wA, wB);
                Gizmos.color = Color.blue;
                Gizmos.DrawRay(wA, seg.normal);
            }
        }


        class Segment
        {
            public Transform anchor;
            public Vector3 point;
            public Vector3 normal;
            public bool criticalSegment;

            /// <summary>
            /// Point and normal are stored in the anchor's local space so they move with the
            /// anchor; GetWorldPosition and GetWorldNormal map them back.
            /// </summary>
            public Segment(Transform t, Vector3 p, Vector3 n)
            {
                anchor = t;
                point = t.InverseTransformPoint(p);
                normal = t.InverseTransformDirection(n);
            }

            public Vector3 GetWorldPosition()
            {
                return anchor.TransformPoint(point);
            }
            public Vector3 GetWorldNormal()
            {
                return anchor.TransformDirection(normal);
            }
        }
    }
}
