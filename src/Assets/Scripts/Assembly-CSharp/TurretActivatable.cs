/*
 * Connects the interaction system to the turret on the same object. Activating sends a mount
 * request to the server, and deactivating sends a dismount command and then dismounts locally. The
 * note text depends on whether the seat is empty, AI-manned, held by the local player or held by
 * someone else.
 */
using UnityEngine;

public class TurretActivatable : Activatable
{

    turret t;


    public override void Awake ()
    {
        base.Awake();
        t = GetComponent<turret>();
        var shipPart = GetComponent<shipPart>();
        shipPart.initialize += InitProps;
    }
    void InitProps()
    {
        // sm is only set once the ship part raises its initialize event, so it is unset between
        // Awake and that event.
        sm = transform.root.GetComponent<shipManager>();
    }

    public override bool Activate (playercontrol activator)
    {
        if(activator.movementOverride) //if we are in the driver's seat, just ignore
        {
            return false;
        }
        activator.cmds.CmdTurretMountRequest(t.sp.sm.gameObject, t.sp.partNum);
        return true;
    }
    public void LocalPlayerActivate()
    {
        playercontrol pc = playercontrol.localPC;
        if (pc.movementOverride)
        {
            return;
        }
        pc.cmds.CmdTurretMountRequest(t.sp.sm.gameObject, t.sp.partNum);
    }

    public override void Deactivate(playercontrol activator)
    {
        // The command reads t.user, so it must run before dismount clears that field.
        t.user.cmds.CmdTurretDismount(t.sp.sm.gameObject, t.sp.partNum, t.user.gameObject);
        t.dismount();
    }
    public void LocalPlayerDeactivate()
    {
        if (!(t.user && t.user.isLocalPlayer)) //don't do it
        {
            return;
        }
        playercontrol.localPC.cmds.CmdTurretDismount(t.sp.sm.gameObject, t.sp.partNum, t.user.gameObject);
        t.dismount();
    }
    
    public override string GetNote()
    {
        if (t.user == null)
        {
            // Empty seat: an AI gunner on an AI ship shows no prompt, an AI gunner on a player
            // ship can be replaced, and an unmanned seat can be piloted.
            return t.isAI ? (t.sm.isAI ? string.Empty : "Hold E: Replace Gunner") : "Hold E: Pilot Turret";
        }
        else if (t.user.isLocalPlayer)
        {
            return "Dismount";
        }
        else
        {
            return "Busy";
        }
    }
}
