/*
 * Spawns a debris object at this point's pose when sp is disabled, only below quality level 3, and
 * destroys that debris five seconds later.
 */
using UnityEngine;

public class DebrisDropPoint : MonoBehaviour
{
    [SerializeField] shipPart sp;
    [SerializeField] GameObject debris;

    private void Awake()
    {
        sp.SubscribeDisable(DropDebris);
    }

    private void DropDebris()
    {
        if(sp.sm.qualityLevel < 3)
        {
            Destroy(Instantiate(debris, transform.position, transform.rotation), 5);
        }
    }
}
