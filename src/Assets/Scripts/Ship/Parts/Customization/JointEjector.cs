/*
 * On activation, orders this ship's joints ejected and plays the animation.
 */
using UnityEngine;

public class JointEjector : Activatable
{
    [SerializeField]
    Animation a;

    public override bool Activate(playercontrol activator)
    {
        activator.cmds.CmdEjectJoints(sm.gameObject);
        a.Play();
        return base.Activate(activator);
    }
}
