/*
 * Base trigger zone whose enter and exit hooks do nothing by default.
 */
using UnityEngine;

public class EnterableZone : MonoBehaviour
{
    public virtual void ZoneEntered(playercontrol pc)
    {

    }

    public virtual void ZoneExited(playercontrol pc)
    {

    }
}
