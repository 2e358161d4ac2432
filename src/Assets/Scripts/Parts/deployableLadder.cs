/*
 * Moves a ladder between retracted and deployed. Activate flips isActive and sends the new state
 * through the activator's commands, and Update slides every rung's local Y toward upPos or downPos
 * at one unit per second. Deployment stalls while something lies just below raycastPoint. The
 * component disables itself when there is no local player, and it adds a sync entry only while
 * deployed.
 */
using UnityEngine;

public class deployableLadder : Activatable
{
    public bool isActive;
    public GameObject[] rungs;
    [SerializeField] private Transform raycastPoint;
    public float upPos = -0.05f;
    public float downPos = -1.3f;

    // Start is called before the first frame update
    void Start()
    {
        GetComponent<shipPart>().syncState += SyncState;
        if(!playercontrol.localPC)
        {
            enabled = false;
        }
    }

    private void SyncState(shipPart.BuildableSyncMessage syncMessage)
    {
        if(isActive)
        {
            syncMessage.AddEntry(sp.partNum, shipPart.BUILDABLE_SYNC_TYPE.MsgLadderDeploySync, 0);
        }
    }

    // Update is called once per frame
    void Update()
    {
        if(!isActive)
        {           
            // Only the first rung's height decides whether to keep moving; all rungs are stepped
            // together.
            if (Mathf.Abs(upPos - rungs[0].transform.localPosition.y) > 0)
            {
                Vector3 rungPos;

                foreach(GameObject rung in rungs)
                {
                    rungPos =  rung.transform.localPosition;
                    rungPos.y = upPos;
                    rung.transform.localPosition = Vector3.MoveTowards(rung.transform.localPosition, rungPos, Time.deltaTime);
                }
            }
        }
        else
        {
            if (Mathf.Abs(downPos - rungs[0].transform.localPosition.y) > 0)
            {
                // A non-trigger hit within 0.5 units below raycastPoint, on the given layer mask,
                // holds the rungs in place until the space clears.
                if(!Physics.Raycast(new Ray(raycastPoint.position, -transform.up), 0.5f, 1048833, QueryTriggerInteraction.Ignore))
                {
                    foreach (GameObject rung in rungs)
                    {
                        Vector3 rungPos = rung.transform.localPosition;
                        rungPos.y = downPos;
                        rung.transform.localPosition = Vector3.MoveTowards(rung.transform.localPosition, rungPos, Time.deltaTime);
                    }
                }
            }
        }
    }

    public override string GetNote()
    {
        if (isActive)
        {
            return "Retract";
        }
        else
        {
            return "Deploy";
        }
    }

    public override bool Activate(playercontrol activator)
    {
        if(!isActive)
        {
            activator.cmds.CmdSendActiveState(sm.gameObject, sp.partNum, true);
            isActive = true;
        }
        else if(isActive)
        {
            activator.cmds.CmdSendActiveState(sm.gameObject, sp.partNum, false);
            isActive = false;
        }
        return true;
    }
}
