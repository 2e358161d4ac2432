/*
 * Sets two shared focus flags during trigger contact and clears them in FixedUpdate, so they stay
 * set only while overlaps keep being reported.
 */
using UnityEngine;

public class ghostcubeM : MonoBehaviour
{
    private void OnTriggerStay(Collider col)
    {
        focus.isGhostcubeMColliding = true;

        // With several overlaps, whichever collider reports last decides this flag.
        if(col.gameObject.layer == 13)
            focus.isGhostcubeMCollidingWithOriginal = true;
        else
            focus.isGhostcubeMCollidingWithOriginal = false;
    }
    private void FixedUpdate()
    {
        focus.isGhostcubeMColliding = false;
        focus.isGhostcubeMCollidingWithOriginal = false;
    }
}
