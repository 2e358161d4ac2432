/*
 * Keeps the local player in ladder mode while they are inside this trigger, unless they are under
 * movement override, and turns ladder mode off when they leave.
 */
using UnityEngine;

public class ladder : MonoBehaviour
{
    private void OnTriggerStay(Collider col)
    {
        if (col != null)
        {
            if (col.GetComponent<playercontrol>() != null)
            {
                playercontrol pc = col.GetComponent<playercontrol>();
                if (pc.isLocalPlayer && !pc.movementOverride)
                {
                    // If the player already stands on this ladder's ship, only the ladder is
                    // recorded; otherwise this ladder becomes their platform and their relative
                    // position is recomputed.
                    if (pc.activePlatform != null && pc.activePlatform.root == transform.root)
                    {
                        pc.lastLadder = gameObject;
                        pc.ladderMode = true;
                        return;
                    }
                    pc.activePlatform = transform;
                    pc.GetPlatformRelativePosition();
                    pc.lastLadder = gameObject;
                    pc.ladderMode = true;
                }
            }
        }
    }

    private void OnTriggerExit(Collider col)
    {
        playercontrol pc = col.gameObject.GetComponent<playercontrol>();
        if (pc && pc.isLocalPlayer)
        {
            pc.ladderMode = false;
        }
    }
}
