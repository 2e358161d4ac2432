/*
 * Toggles the linked spotlight by sending the opposite light state through the activator's
 * commands, and lights it locally at once when turning on.
 */
using UnityEngine;

public class SpotlightTrigger : Activatable
{
	[SerializeField] TurnableSpotlight tSpotlight;

	public override bool Activate (playercontrol activator)
	{
		if (tSpotlight.lightOn) {
			activator.cmds.CmdSendLightState (tSpotlight.sm.gameObject, tSpotlight.sp.partNum, false);
		} else {
			activator.cmds.CmdSendLightState (tSpotlight.sm.gameObject, tSpotlight.sp.partNum, true);
			tSpotlight.SpotlightOn ();
		}
		return true;
	}

}
