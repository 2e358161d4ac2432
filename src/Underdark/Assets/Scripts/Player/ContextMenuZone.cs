/*
 * While a player stands in the zone, gives them a context-menu callback that fires the configured
 * activation event, and posts the entry text. Leaving the zone clears the callback.
 */
using UnityEngine;

public class ContextMenuZone : EnterableZone
{
    [SerializeField]
    private Activatable.PlayerActivation contextMenuOpenEvent = new Activatable.PlayerActivation();
    [SerializeField]
    private string entryText = "Press \"G\" for resupply options.";
    public override void ZoneEntered(playercontrol pc)
    {
        pc.contextMenuActivated = new playercontrol.ContextMenuActivated(OpenMenu);
        NotificationCenter.Notify(entryText);
    }
    public override void ZoneExited(playercontrol pc)
    {
        pc.contextMenuActivated = null;
    }
    public void OpenMenu(playercontrol pc)
    {
        contextMenuOpenEvent.Invoke(pc);
    }
}
