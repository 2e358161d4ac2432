/*
 * Moves the local player to a fixed destination, refreshes its platform-relative position and
 * starts a HUD blackout.
 */
using UnityEngine;

public class PlayerTeleporter : MonoBehaviour
{
    [SerializeField] private Transform destination;
    public void Teleport()
    {
        playercontrol.localPC.transform.position = destination.position;
        playercontrol.localPC.GetPlatformRelativePosition();
        UI_HUDManager.HUDCanvas.StartBlackout(1.179f);
    }
}
