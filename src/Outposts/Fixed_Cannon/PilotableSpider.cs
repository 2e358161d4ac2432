/*
 * Drives a legged spider vehicle on top of SubVehicle by turning rider input into SpiderBody
 * movement and jump values and firing an optional fixed cannon. Mounting points the body and every
 * leg at the vehicle's rigidbody and wakes them; dismounting shuts the body down again. The local
 * rider also gets HUD bars for body health, cannon health and range, which damage events keep
 * current and dismount removes. Remote riders on clients switch leg animation on or off by
 * distance, and the engine sound follows how many legs are stepping.
 */
using UnityEngine;

public class PilotableSpider : SubVehicle
{
    [SerializeField]SpiderBody body;
    [SerializeField]fixedCannon fc;
    UI_playerHP hpBar;
    UI_playerHP gunHpBar;

    UI_playerHP rangeBar;
    bool tiltToMatchLook = false;

    bool highQuality = true;
    /// <summary>
    /// Squared distance, so the legs animate only within 3000 units of the local player.
    /// </summary>
    float animationRange = 9000000;

    protected override void Awake()
    {
        base.Awake();
    }

    protected override void Start()
    {
        base.Start();
        // The body stays shut down until someone mounts.
        body.Shutdown();
    }

    public override void MountLocalPlayer()
    {
        base.MountLocalPlayer();
        // The body and each leg are given this vehicle's rigidbody before activation, so they push
        // the body that actually moves.
        body.rb = rb;
        foreach(SpiderLeg e in body.legs)
        {
            e.body = rb;
        }
        body.Activate();
        userPC.camCon.BackUpCamera(7, true);
        userPC.stabilizeCamera = true;
        engineAudio.pitch = 0.35f;
        CrosshairManager.crosshair.SetToolTip(
            "E: Dismount"
            + "\nWASD: Steer"
            + "\nSpace/Shift: Jump/Crouch"
            + "\nRight Mouse: Aim",
            5
        );

        hpBar = UI_HUDManager.HUDCanvas.CreateHPBar();
        hpBar.init(sp.hp, sp.props.maxHp, "Body");

        // The damage event keeps the bar in step with sp.hp; DismountUser unsubscribes it.
        sp.SubscribeDamageEvent(UpdateHPBar);

        rangeBar = UI_HUDManager.HUDCanvas.CreateScrapBar();
        rangeBar.init(0, 100, "Range");

        // The cannon is optional; without it no cannon bar is created and no subscription is made.
        if (fc)
        {
            gunHpBar = UI_HUDManager.HUDCanvas.CreateHPBar();
            gunHpBar.init(fc.sp.hp, fc.sp.props.maxHp, "Cannon");

            fc.sp.SubscribeDamageEvent(UpdateGunHPBar);
        }
    }

    void UpdateHPBar(int d)
    {
        hpBar.SetValue(sp.hp);
    }

    void UpdateGunHPBar(int d)
    {
        gunHpBar.SetValue(fc.sp.hp);
    }

    public override void MountRemotePlayer(playercontrol pc)
    {
        base.MountRemotePlayer(pc);
        body.rb = rb;
        foreach(SpiderLeg e in body.legs)
        {
            e.body = rb;
        }
        if(pc.isClient)
            body.ActivateLegs();

        ManageQuality();
        engineAudio.pitch = 0.35f;
    }

    /// <summary>
    /// Only the local rider created the HUD bars and subscriptions, so only then are they removed
    /// before the base dismount runs.
    /// </summary>
    public override void DismountUser()
    {
        if (userPC && userPC.isLocalPlayer)
        {
            userPC.camCon.ReturnFace();
            userPC.stabilizeCamera = false;
            sp.UnsubscribeDamageEvent(UpdateHPBar);
            Destroy(hpBar.gameObject);
            Destroy(rangeBar.gameObject);
            if (fc)
            {
                fc.sp.UnsubscribeDamageEvent(UpdateGunHPBar);
                Destroy(gunHpBar.gameObject);
            }
        }
        base.DismountUser();
        body.Shutdown();
    }

    // Update is called once per frame
    protected override void Update()
    {
        base.Update();

        // Jump is queued only on a fresh press while crouch is not held, and only when the cursor
        // is hidden and chat is closed.
        if (userPC && userPC.isLocalPlayer && !Cursor.visible && !ChatManager.chatManager.chatting && (!handsFreeEnabled || pilotableHandsFree))
            if (UniversalInput.currentInput.GetButtonDown(UniversalControl.jump) && !UniversalInput.currentInput.GetButton(UniversalControl.crouch))
                body.jumpQueued = true;
    }

    protected override void ActiveLocalControl()
    {
        if (!Cursor.visible && !ChatManager.chatManager.chatting && (!handsFreeEnabled || pilotableHandsFree))
        {
            body.inputForward = UniversalInput.currentInput.GetAxisRaw(UniversalControl.moveForward);
            body.inputHorizontal = UniversalInput.currentInput.GetAxisRaw(UniversalControl.moveHorizontal);
            body.inputJump = UniversalInput.currentInput.GetAxisRaw(UniversalControl.ascendDescend);
            // Upward input is scaled to 60 percent and downward input to 85 percent.
            body.inputJump *= body.inputJump > 0 ? 0.6f : 0.85f;
            tiltToMatchLook = UniversalInput.currentInput.GetButton(UniversalControl.rightClick);
            // rollVector is reset to the current up while tilt is off and on the first frame it
            // turns on; after that it keeps the up captured at that moment.
            if((tiltToMatchLook && !body.tiltToMatchLook) || !tiltToMatchLook)
                body.rollVector = transform.up;
            body.tiltToMatchLook = tiltToMatchLook;

            if(fc && UniversalInput.currentInput.GetButton(UniversalControl.leftClick))
            {
                fc.AttemptDirectFire(userPC);
            }
        }
        // The look target is a point one unit ahead of the body along the camera's forward
        // direction.
        body.autopilotLookTarget.position = userPC.camCon.transform.forward + body.transform.position;
        float dist = (transform.position - sp.sm.transform.position).sqrMagnitude;
        // Ratio of squared distances, so at half the allowed distance the bar shows 25, not 50.
        float f = dist/maxShipDistanceSquared;
        rangeBar.SetValue((int)(f*100));

        float releventLegs = 0;
        foreach(SpiderLeg e in body.legs)
        {
            if(e.IsStepping())
                releventLegs++;
        }
        // Fraction of stepping legs, so with 2 of 8 stepping the volume moves toward 0.25, within
        // 0.2 to 0.4, at up to 1 per second.
        releventLegs/=body.legs.Length;
        engineAudio.volume = Mathf.MoveTowards(engineAudio.volume, releventLegs * 0.2f + 0.2f, Time.deltaTime*1);
    }

    protected override void ActiveRemoteControl()
    {
        base.ActiveRemoteControl();

        ManageQuality();
        float releventLegs = 0;
        foreach(SpiderLeg e in body.legs)
        {
            if(e.IsStepping())
                releventLegs++;
        }
        releventLegs/=body.legs.Length;
        engineAudio.volume = Mathf.MoveTowards(engineAudio.volume, releventLegs * 0.2f + 0.2f, Time.deltaTime*1);
    }

    /// <summary>
    /// Runs only on clients; one threshold is used both ways, so crossing it shuts the body down or
    /// reactivates the legs once per crossing.
    /// </summary>
    void ManageQuality()
    {
        if(!userPC || !userPC.isClient)
            return;

        if(highQuality)
        {
            if(userPC.squareDistanceFromPlayer > animationRange)
            {
                highQuality = false;
                body.Shutdown();
                return;
            }

        }else
        {
            if(userPC.squareDistanceFromPlayer < animationRange)
            {
                highQuality = true;
                body.ActivateLegs();
                return;
            }
        }
    }

    protected override void PassiveLocalControl()
    {}
}
