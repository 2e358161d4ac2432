/*
 * Holds a stock of one tool type that players take from and return to, shown by scaling the first
 * toolCount hammer models to visible and the rest to zero. When the cabinet is a ship part,
 * Activate changes the count locally on non-server clients and sends an increment or decrement
 * command. The count syncs only while below the maximum, and a rebuild empties the cabinet.
 * Without a ship part, the cabinet still hands out tools, but its count never changes and the note
 * shows no number.
 */
using UnityEngine;

public class toolCabinent : Activatable
{
    Vector3 toolVisibleScale = Vector3.one;
    Vector3 toolHiddenScale = Vector3.zero;

    public GameObject toolCarried;
    toolBase toolStats;
    public GameObject[] hammers;
    public string toolName;
    private int _toolCount;

    [SerializeField]
    private int maxTools;
    [SerializeField]
    private Animation a;

    public int GetMaxTools()
    {
        return maxTools;
    } 

    public int toolCount
    {
        get
        {
            return _toolCount;
        }

        set
        {
           _toolCount = value;
           RemoveHammer();
        }
    }

    public override void Awake()
    {
        base.Awake();
        if (sp)
        {
            // The visible scale is taken from the first hammer, and the visual loop indexes
            // hammers up to maxTools, so the array needs at least that many entries.
            toolVisibleScale = hammers[0].transform.localScale;
            sp.syncState += SyncTools;
            sp.initialize += Initialize;
            sp.SubscribeDisableRebuild(DisablePart, ResetPart);
        }

        toolStats = toolCarried.GetComponent<toolBase>();
        // Starts full; assigning through the property also sets the hammer visuals.
        toolCount = maxTools;
    }

    void DisablePart()
    {

    }

    void ResetPart()
    {
        // A rebuilt cabinet comes back empty with every hammer hidden.
        toolCount = 0;
        for (int i = 0; i < maxTools; i++)
        {
            if (i < toolCount)
            {
                hammers[i].transform.localScale = toolVisibleScale;
            }
            else
            {
                hammers[i].transform.localScale = toolHiddenScale;
            }
        }
    }

    void Initialize()
    {
        sp.sm.sProps.toolCabinents.Add(this);
    }


    void SyncTools(shipPart.BuildableSyncMessage syncMessage)
    {
        // A full cabinet sends no entry, leaving the receiver at the maxTools count set in Awake.
        if(toolCount < maxTools)
        {
            syncMessage.AddEntry(sp.partNum, 1, (uint)toolCount);
        } 
    }

    public override bool Activate(playercontrol activator)
    {



        // Returning is allowed when there is space and the activator either holds this tool as the
        // active tool, or carries it in inventory when the tool is not equipable.
        if (toolCount < maxTools && ((activator.activeTool != null && activator.activeTool.toolID == toolStats.toolID) || (!toolStats.equipable && activator.inventory.CarryingTool(toolStats.toolID) > -1)))
        {
            if (toolStats.equipable)
            {
                activator.inventory.QuickDropActiveTool(true);
            }
            else
            {
                activator.inventory.DropTool(activator.inventory.CarryingTool(toolStats.toolID));
            }
            
            // Non-server clients adjust the count at once so the change shows immediately; the
            // command then lets the server apply it.
            if (sp && !sm.isServer)
            {
                toolCount++;
            }
            if (sp)
            {
                activator.cmds.CmdIncrementToolCount(sm.gameObject, sp.partNum);
            }
            return true;
        }
        else if (toolCount > 0 && activator.inventory.pickUpTool(toolCarried, false))
        {
            // Taking from another team's cabinet advances the tools-stolen challenge.
            if (sm && activator.hpModule.team != sm.team)
            {
                QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.toolsStolen, 1);
            }

            if (sp && !sm.isServer)
            {
                toolCount--;
            }
            if (sp)
            {
                activator.cmds.CmdDecrementToolCount(sm.gameObject, sp.partNum);
            }

            return true;
        }
        return false;
    }

    public override string GetNote()
    {
        playercontrol pc = playercontrol.localPC;
        // Uses the same return test as Activate from the local player's view, so the prompt
        // matches what activation will do.
        if (toolCount < maxTools && ((pc.activeTool != null && pc.activeTool.toolID == toolStats.toolID) || (pc.inventory.CarryingTool(toolStats.toolID) > -1 && !toolStats.equipable)))
        {
            return "Return Tool";
        }
        else if (toolCount <= 0)
        {
            return "Empty";
        }
        else
        {
            if (sp)
            {
                return "E: Take " + toolName + ": " + toolCount.ToString();
            }
            else
            {
                return "E: Take " + toolName;
            }
        }
    }

    void RemoveHammer()
    {
        if (!sp)
        {
            return;
        }

        // The animation plays on every count change unless it is already playing.
        if (a && !a.isPlaying)
        {
            a.Play();
        }

        // With maxTools 4 and a count of 2, hammers 0 and 1 show and hammers 2 and 3 are hidden.
        for (int i = 0; i < maxTools; i++)
        {
            if (i < toolCount)
            {
                hammers[i].transform.localScale = toolVisibleScale;
            }
            else
            {
                hammers[i].transform.localScale = toolHiddenScale;
            }
        }
    }



}
