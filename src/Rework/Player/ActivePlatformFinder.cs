/*
 * Tracks which surface the local player stands on and clears it when that surface is deactivated,
 * the player dies, or the player has been airborne too long. Collisions with the controller's
 * lower part set the platform and kill the player on surfaces tagged as deadly.
 */
using UnityEngine;

public class ActivePlatformFinder : MonoBehaviour
{
    playercontrol pc;
    string killTag = "kill";
    float nullPlatCt = 0;

    // Start is called before the first frame update
    void Start()
    {
        pc = GetComponent<playercontrol>();
        // Non-local players never track platforms.
        enabled = pc.isLocalPlayer;
    }

    // Update is called once per frame
    void Update()
    {
        if(pc.activePlatform && !pc.activePlatform.gameObject.activeInHierarchy)
        {
            pc.activePlatform = null;
        }

        if(!pc.hpModule.dead)
        {
            if(!pc.ladderMode && !pc.cc.isGrounded && !pc.movementOverride){
                nullPlatCt += Time.deltaTime;
                // More than 3 seconds airborne, off a ladder and without a movement override,
                // drops the platform.
                if(nullPlatCt > 3){
                    nullPlatCt = 0;
                    pc.activePlatform = null;
                }
            }else
                nullPlatCt = 0;
        }else
        {
            if(pc.activePlatform)
                pc.activePlatform = null;
        }
    }

    void UpdatePlatform(Transform t)
    {
        pc.activePlatform = t;
        pc.GetPlatformRelativePosition();
    }

    void OnControllerColliderHit(ControllerColliderHit hit)
    {
        // Only hits below 40 percent of the controller height above the pivot count as standing on
        // something.
        if(!pc.hpModule.dead && hit.point.y < transform.position.y + pc.cc.height * 0.4f)
        {
            UpdatePlatform(hit.transform);
            if(hit.transform.CompareTag(killTag))
            {
                pc.hpModule.Suicide();
            }
        }
    }
}
