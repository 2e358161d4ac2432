/*
 * Forwards trigger enter and exit on colliders tagged "zone" to their EnterableZone, always
 * passing the local player, not this object's owner; Enter and Exit are virtual for overrides.
 */
using UnityEngine;

public class ZoneEnterer : MonoBehaviour
{
    private void OnTriggerEnter(Collider other)
    {
        Enter(other);
    }
    public virtual void Enter(Collider other)
    {
        if (other.CompareTag("zone"))
        {
            other.GetComponent<EnterableZone>().ZoneEntered(playercontrol.localPC);
        }
    }
    private void OnTriggerExit(Collider other)
    {
        Exit(other);
    }
    public virtual void Exit(Collider other)
    {
        if (other.CompareTag("zone"))
        {
            other.GetComponent<EnterableZone>().ZoneExited(playercontrol.localPC);
        }
    }
}
