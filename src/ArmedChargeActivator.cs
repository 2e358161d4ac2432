/*
 * Activate sends this object through CmdActivateNetworkPart and reports success; ForceActivate
 * calls Disarm on the ArmedCharge field.
 */
using UnityEngine;

public class ArmedChargeActivator : Activatable
{
	[SerializeField] ArmedCharge ac;
    public override bool Activate(playercontrol activator)
    {
        activator.cmds.CmdActivateNetworkPart(gameObject);
        return true;
    }

    public override void ForceActivate(commands activator)
    {
        ac.Disarm();
    }
}
