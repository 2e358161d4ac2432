/*
 * Lets only the captain abandon contracts, at most once every 900 seconds of match time. The time
 * of the last use is stored on the shared GMData object.
 */
using UnityEngine;

public class ContractAbandoner : Activatable
{
    public override bool Activate(playercontrol activator)
    {
        if (!activator.hpModule.isCaptain)
        {
            ChatManager.chatManager.AddMessage("Only the captain can abandon contracts.", null, Color.red);
            return false;
        }

        float timeDiff = GMData.GMDataScript.matchTime - GMData.GMDataScript.lastContractAbandonTime;

        if (timeDiff < 900f)
        {
            // The remaining wait is shown as mm:ss, e.g. a timeDiff of 300 leaves 600, shown as
            // 10:00.
            ChatManager.chatManager.AddMessage("Contract abandon available in: " + FormatTime(900f - timeDiff), null, Color.red);
            return false;
        }

        activator.cmds.CmdAbandonContracts();
        GMData.GMDataScript.lastContractAbandonTime = GMData.GMDataScript.matchTime;

        return true;
    }

    public static string FormatTime(float time)
    {
        // The time is truncated to whole seconds before dividing, so 125.9 becomes 125 and is
        // shown as 02:05.
        int minutes = (int)time / 60;
        int seconds = (int)time - 60 * minutes;
        return string.Format("{0:00}:{1:00}", minutes, seconds);
    }
}
