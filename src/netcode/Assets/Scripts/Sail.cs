/*
 * Drives a sail part: players channel it to raise or lower it, the setting is copied to every sail
 * reachable through neighbouring parts, and the ship's thrust callback turns it into forward
 * force. desiredFolded is the target, set by input, network trim or AI, and folded eases toward it
 * each frame at raiseSpeed. Thrust scales with folded cubed, wind alignment, sail tilt and height
 * above a depth limit. GetThrust must run before GetBonusThrust, because the latter reuses the
 * alignment terms it computes.
 */
using System.Collections.Generic;
using UnityEngine;

public class Sail : Turnable
{
    [SerializeField]
    float windEmissionRate = 3;
    [SerializeField]
    Transform sailDirection;
    [SerializeField]
    Animator a;
    int windHash;
    int foldHash;
    int angleHash;
    [SerializeField]
    Transform windAnchor;
    [SerializeField]
    ParticleSystem windPS;
    private ParticleSystem.EmissionModule windPSEM;
    float folded;
    [Range(0, 1)]
    [SerializeField]
    public float desiredFolded;
    float startFold;
    [SerializeField]
    float raiseSpeed = 1;
    [System.NonSerialized, HideInInspector]
    float timeChanneled = 0;
    [SerializeField]
    float thrustForce = 100;
    [SerializeField]
    float bonusThrustForce = 500;
    [SerializeField]
    float maxSpeed = 20;
    Vector3 limitingForce;
    Vector3 f;
    Vector3 bonusForce;
    float alignment;
    float windAlignment;
    float alignmentModifiers;
    [SerializeField]
    AnimationCurve alignmentCurve;
    [SerializeField]
    AnimationCurve alignmentCurveHard;

    List<Sail> connectSails = new List<Sail>();

    bool playAnimations = true;
    readonly string channelingToolTip = "Hold W/S: Raise/Lower Sail\nHold A/D: Angle Sail\nHold F: Recenter Sail";

    float thrustLossDepth = 0f;

    public override void Awake()
    {
        base.Awake();
        windHash = Animator.StringToHash("Wind");
        foldHash = Animator.StringToHash("Folded");
        angleHash = Animator.StringToHash("Angle");
        sp.initialize += InitializeSail;
        sp.SubscribeDisableRebuild(DisableSail, ReinstateSail);
        sp.syncState += SyncState;
        // The emission module is cached once and starts at zero; StartChannel turns it on.
        windPSEM = windPS.emission;
        windPSEM.rateOverTime = 0;
    }

    private void Start()
    {
        // Without a local player controller, the wind particles are removed and animator updates
        // are skipped through playAnimations.
        if (!playercontrol.localPC)
        {
            Destroy(windPS);
            a.StopPlayback();
            playAnimations = false;
        }

        thrustLossDepth = GMData.GMDataScript.GetBaseSeaLevel() + 2;
    }

    public void InitializeSail()
    {
        sm = transform.root.GetComponent<shipManager>();
        sm.applyThrustsCallback += ApplyThrust;
        // After this rotation, the thrust code uses forwardDirection as a fixed ship-relative
        // direction.
        forwardDirection = (transform.localRotation * forwardDirection);
        // The search for connected sails waits until the ship's finalize callbacks run.
        sm.SubscribeFinalize(FindConnectedSails);
        // AI sails start fully raised, which gives the full fold factor of 1.
        if (sm.isAI)
            desiredFolded = 1;
    }
    public void DisableSail()
    {
        sm.applyThrustsCallback -= ApplyThrust;
    }

    public void ReinstateSail()
    {
        sm.applyThrustsCallback += ApplyThrust;
        // A rebuilt sail restarts at zero, so it gives no thrust until it is raised again.
        folded = 0;
        desiredFolded = 0;
    }

    private void SyncState(shipPart.BuildableSyncMessage syncMessage)
    {
        // The float's raw bits are packed into a uint, so the trim passes through the integer sync
        // entry unchanged.
        syncMessage.AddEntry(sp.partNum, 17, System.BitConverter.ToUInt32(System.BitConverter.GetBytes(desiredFolded), 0));
    }
    void FindConnectedSails()
    {
        CheckForConnectedSails(sp);
    }
    /// <summary>
    /// A depth-first walk over neighbours. The Contains check stops revisits, so loops end, and the
    /// starting sail can enter its own list when it is reached back through a neighbour.
    /// </summary>
    void CheckForConnectedSails(shipPart s)
    {
        foreach(int n in s.props.neighbors)
        {
            if (n == s.partNum)
                continue;
            if (!sm.sProps.parts[n].GetComponent<Sail>())
                continue;
            if (!connectSails.Contains(sm.sProps.parts[n].GetComponent<Sail>()))
            {
                connectSails.Add(sm.sProps.parts[n].GetComponent<Sail>());
                CheckForConnectedSails(sm.sProps.parts[n]);
            }
        }
    }

    public override void BeingChanneled()
    {
        base.BeingChanneled();
        windAnchor.transform.forward = sm.wind;
        // Forward input raises the sail and backward input lowers it, at raiseSpeed per second
        // clamped to 0..1; with raiseSpeed 1, going from 0 to 1 takes one second.
        if(UniversalInput.currentInput.GetAxis(UniversalControl.moveForward) > 0)
            desiredFolded = Mathf.Clamp01(desiredFolded + Time.deltaTime * raiseSpeed);
        else if (UniversalInput.currentInput.GetAxis(UniversalControl.moveForward) < 0)
            desiredFolded = Mathf.Clamp01(desiredFolded - Time.deltaTime * raiseSpeed);
        foreach (Sail s in connectSails)
            s.desiredFolded = desiredFolded;
        // While channeling, the trim is sent about every 0.1 seconds instead of every frame.
        timeChanneled += Time.deltaTime;
        if(timeChanneled > 0.1f)
        {
            timeChanneled = 0;
            playercontrol.localPC.cmds.CmdSetSailTrim(sm.gameObject, sp.partNum, 0, desiredFolded);
        }
    }

    public override void ActivateAbortion(playercontrol activator)
    {
        base.ActivateAbortion(activator);
        if (windPS)
        {
            windPSEM.rateOverTime = 0;
            windPS.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
        // On release, a final trim is sent only if it changed since StartChannel recorded
        // startFold.
        if(desiredFolded - startFold != 0)
            activator.cmds.CmdSetSailTrim(sm.gameObject, sp.partNum, 0, desiredFolded);
    }

    protected override void StartChannel()
    {
        base.StartChannel();
        CrosshairManager.crosshair.SetToolTip(channelingToolTip, 5, false);
        if (windPS)
        {
            windPSEM.rateOverTime = windEmissionRate;
            windPS.Play();
        }
        timeChanneled = 0;
        startFold = desiredFolded;
    }

    public void SetTrim(float ang, float fol)
    {
        // Network trim lands here and is copied to all connected sails.
        desiredFolded = fol;
        foreach (Sail s in connectSails)
            s.desiredFolded = desiredFolded;
    }

    public void GetThrust()
    {
        f = forwardDirection;
        Vector3 localF = (sm.transform.localRotation * forwardDirection);

        windAlignment = Vector3.Angle(sailDirection.forward, sm.wind);
        alignment = alignmentCurve.Evaluate(windAlignment);

        // Tilt penalty, with d = |dot(forward, up)|: full strength up to d 0.25, half at d 0.5 and
        // none from d 0.75.
        alignmentModifiers = 1 - Mathf.Clamp01(2 * Mathf.Abs(Vector3.Dot(localF, Vector3.up)) - .5f);
        // The height factor ramps from 0 at thrustLossDepth to 1 at three units above it.
        alignmentModifiers *= Mathf.Clamp01((windAnchor.position.y - thrustLossDepth) / 3);
        alignment *= alignmentModifiers;

        // Fold enters cubed, so a half-raised sail gives 0.125 of full thrust.
        f = folded * folded * folded * thrustForce * alignment * f;
        // The raw force is recorded before the speed factor below is applied.
        sm.totalRelativeRawForce += f;
        // The force is scaled by how far forward speed is below maxSpeed; above maxSpeed the
        // factor turns negative and the force pushes back.
        f *= maxSpeed - Vector3.Dot(sm.transform.InverseTransformDirection(sm.rb.velocity), forwardDirection);


    }
    public void GetBonusThrust()
    {
        bonusForce = forwardDirection;
        // Reuses windAlignment and alignmentModifiers from GetThrust but evaluates the hard curve.
        // It leaves this value in alignment, and Update sends that to the animator.
        alignment = alignmentCurveHard.Evaluate(windAlignment) * alignmentModifiers;
        bonusForce = folded * folded * folded * bonusThrustForce * alignment * bonusForce;
        sm.totalRelativeRawBonusForce += bonusForce;
        bonusForce *= maxSpeed - Vector3.Dot(sm.transform.InverseTransformDirection(sm.rb.velocity), forwardDirection);


    }

    public void ApplyThrust()
    {
        GetThrust();
        GetBonusThrust();
        sm.totalRelativeForce += f;
        sm.totalRelativeBonusForce += bonusForce;
    }


	protected override void Update()
	{
        base.Update();
		// Eases toward the target at raiseSpeed per second, so network and AI changes show up
		// gradually.
		folded = Mathf.MoveTowards(folded, desiredFolded, Time.deltaTime * raiseSpeed);

        if (playAnimations)
        {
            a.SetFloat(windHash, alignment);
            a.SetFloat(foldHash, folded);
        }
    }

}
