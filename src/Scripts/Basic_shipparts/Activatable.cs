/*
 * Base for ship-part interactions that a player triggers either at once or by channelling.
 * TryActivate routes instant activations to Activate and starts a channel with the player's brain
 * otherwise; subclasses override the virtual steps, and UnityEvents expose activation, abort,
 * deactivation and note requests. When the part is disabled or destroyed mid-channel, the
 * channelling player's speed and the crosshair spin are reset.
 */
using UnityEngine;
using UnityEngine.Events;

public class Activatable : MonoBehaviour
{
    public bool channelled;
    public float channelTime;
    public bool channelling;
    public shipPart sp;
    public shipManager sm;
    public bool mustFaceWhileChanneling = true;
    [SerializeField]public float enemyTeamChannelSpeedMultiplier = 0.1f;
    [SerializeField]public float channelSpeedMultiplier = 1;
    float spd = 1;
    playerBrain lastAct;

    [TextArea]public string activateText;

    [System.Serializable]
    public class PlayerActivation : UnityEvent<playercontrol>{}
    [SerializeField]PlayerActivation onActivation;
    [SerializeField]PlayerActivation onChannelAbort;
    [SerializeField]UnityEvent onDeactivation;

    [System.Serializable]class PlayerGetNote : UnityEvent<Activatable> {}
    [SerializeField]PlayerGetNote onGetNote;

    public virtual void Awake()
    {
        if(!sp)
            sp = GetComponent<shipPart>();
        if(sp)
        {
            // Init runs on part initialization; Disable and ReinstatePart are called when the part
            // is disabled or rebuilt.
            sp.initialize += Init;
            sp.SubscribeDisableRebuild(Disable, ReinstatePart);
        }
        sm = transform.root.GetComponent<shipManager>();
    }
    
    public virtual void CrosshairEffects()
    {
        CrosshairManager.crosshair.SetText(GetNote());
        CrosshairManager.crosshair.baseBloomMult = 1.5f;
    }

    public void TryActivate(playercontrol activator)
    {
        // A channelled activatable already channelling ignores further attempts.
        if(channelled && !channelling)
        {
            StartChannel();
            lastAct = activator.brain;
            lastAct.StartChannel(this);
            return;
        }
        if(!channelled)
        {
            Activate(activator);
        }
    }

    public virtual void Init(){}

    public virtual bool Activate(playercontrol activator)
    {
        onActivation.Invoke(activator);
        // The base version only raises the event and returns false.
        return false;
    }

    public virtual void Deactivate(playercontrol activator)
    {
        onDeactivation.Invoke();
    }

    public virtual void ActivateAbortion(playercontrol activator)
    {
        onChannelAbort.Invoke(activator);
    }

    public virtual void ForceActivate(commands activator)
    {}
    public virtual void BeingChanneled(){}

    // channelled by pc
    protected virtual void StartChannel()
    {}
    
    public virtual float GetConditionalChannelSpeedMultiplier(playercontrol pc)
    {
        // Players not allied with the ship's team channel at the enemy multiplier; without a ship
        // manager the result is 1.
        if(sm && !GMData.GMDataScript.AreTeamsAllied(pc.hpModule.team, sm.team))
        {
            return enemyTeamChannelSpeedMultiplier;
        }
        return 1;
    }

    void Disable()
    {
        if(channelling)
        {
            // spd is never changed here, so the speed modifier is restored to 1.
            lastAct.pc.speedMod = spd;
            lastAct.channelling = false;
            CrosshairManager.crosshair.spinOverride = 0;
        }
    }
    void ReinstatePart(){}
    void OnDestroy()
    {
        if(channelling)
        {
            lastAct.pc.speedMod = spd;
            CrosshairManager.crosshair.spinOverride = 0;
        }
    }

    public virtual string GetNote()
    {
        // Listeners receive this instance and can change activateText before it is returned.
        onGetNote.Invoke(this);
        return activateText;
    }
}
