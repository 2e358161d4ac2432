using UnityEngine;

public class SpotlightTrigger : Activatable
{
	[SerializeField] TurnableSpotlight tSpotlight;

	public override bool Activate (playercontrol activator)
	{
		if (tSpotlight.lightOn) {
			activator.cmds.CallCmdSendLightState (tSpotlight.sm.gameObject, tSpotlight.sp.partNum, false);
		} else {
			activator.cmds.CallCmdSendLightState (tSpotlight.sm.gameObject, tSpotlight.sp.partNum, true);
			tSpotlight.SpotlightOn ();
		}
		return true;
	}

}
