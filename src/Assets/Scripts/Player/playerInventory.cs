/*
 * Manages one player's carried tools, scrap, four contract slots and per-item mining progress
 * toward cargo parcel drops. Tool switches and delayed drops are queued as listeners on equipEvent
 * and run together when TriggerEquipEvent is called, with equiping and toolToEquip marking a
 * switch in progress. Non-equipable tools act as equipment: only one is carried, it never becomes
 * the active tool, and it is shown on the turret body and reported through commands. Slot changes
 * are mirrored to the HUD as they happen.
 */
using UnityEngine;
using System;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.Events;

public class playerInventory : MonoBehaviour
{
    public int maxScrap;
    private float _scrap = 0;
    public float scrap{
       get { return _scrap; }
       set { 
            // Every write, including those in Start and dropAll, clamps to 0..maxScrap and
            // refreshes the HUD bar; setting 150 with maxScrap 100 stores 100.
            _scrap = Mathf.Clamp(value, 0, maxScrap);
            UI_HUDManager.HUDCanvas.GetComponent<UI_HUDManager>().scrapUI.GetComponent<UI_playerScrap>().updateBar();
        }
    }
    [NonSerialized]
    public const int maximumActiveContracts = 4;
    [NonSerialized]
    private Contracts.Contract[] contracts = new Contracts.Contract[maximumActiveContracts];
    [NonSerialized]
    public toolBase[] inventoryTools = new toolBase[3];
    [HideInInspector]
    public playercontrol plcon;
    /// <summary>
    /// First-person animation manager, assigned in Start only for the local player.
    /// </summary>
    private animationManager am;
    /// <summary>
    /// Indexed by cargo item id; since IncreaseParcelProgress skips 0, slots 1 to 50 are the ones
    /// reached.
    /// </summary>
    [System.NonSerialized]
    public float[] parcelProgresses = new float[51];
    public float startScrap;
    public int invSize;
    [SerializeField]
    public GameObject cargoParcel;
    private int idleHash;
    [SerializeField]
    private GameObject[] allTools;
    /// <summary>
    /// True while a non-equipable tool is held, which blocks picking up a second one.
    /// </summary>
    private bool carryingEquipment = false;
    public int equipedEquipment = -1;
    private int activeSlot = -1;
    /// <summary>
    /// Slot targeted by the pending switch or drop; read by the cancel check in startEquipLoop.
    /// </summary>
    private int toolToEquip;
    [System.NonSerialized]
    public bool equiping = false;
    /// <summary>
    /// Pending switch and drop actions; TriggerEquipEvent runs them together and then clears them.
    /// </summary>
    public UnityEvent equipEvent;

    void Awake()
    {
        plcon = GetComponent<playercontrol>();
    }

    void Start()
    {
        idleHash = Animator.StringToHash("idle");
        if (plcon.isLocalPlayer)
        {
            scrap = startScrap;
            am = plcon.fpam;
        }
        
    }
    
    /// <summary>
    /// Fills the first empty slot, records the slot on the contract and advances its stage. When
    /// all four slots are taken nothing changes and it returns contracts.Length (4), which is not a
    /// valid index.
    /// </summary>
    public int AssignContract(Contracts.Contract c)
    {
        // Find available slot
        int slot = contracts.Length;
        for(int b = 0; b < contracts.Length; b++)
        {
            if (contracts[b] == null)
            {
                contracts[b] = c;
                c.savedIntoSlot = b;
                c.AdvanceStage();
                slot = b;
                break;
            }
        }
        return slot;
    }

    /// <summary>
    /// Overwrites forceSlot whatever it holds; an index outside 0..3 throws.
    /// </summary>
    public void AssignContract(Contracts.Contract c, int forceSlot)
    {
        contracts[forceSlot] = c;
        c.savedIntoSlot = forceSlot;
        c.AdvanceStage();
    }

    public void UnlistContract(int slot)
    {
        if(Application.isEditor)Debug.Log("delisting contract in slot "+slot);
        contracts[slot] = null;
    }

    /// <summary>
    /// Stores only: unlike AssignContract, savedIntoSlot and the stage are left unchanged.
    /// </summary>
    public void AddToContract(Contracts.Contract c, int contractSlot)
    {
        contracts[contractSlot] = c;
    }

    public Contracts.Contract GetContract(int fromSlot)
    {
        return contracts[fromSlot];

    }

    /// <summary>
    /// Pushes progress -1 on each held contract's first objective to every participant; the slots
    /// themselves are not cleared.
    /// </summary>
    public void ServerAbandonContracts()
    {
        for(int a = 0; a < maximumActiveContracts; a++)
        {
            Contracts.Contract c = GetContract(a);
            if (c != null)
            {
                c.objectives[0].SetProgress(-1, null);
                c.objectives[0].SetProgressForAllParticipants();
            }
        }
    }

    public bool IncreaseParcelProgress(int parcel, float progress, Vector3 dropPosition)
    {
        // Parcel 0 never accumulates and always returns false.
        if(parcel>0){
            // Each call adds 1.5x progress, and any excess over 1 carries over. With 0.5 per call
            // the total goes 0.75, then 1.5, which drops a parcel and leaves 0.5. At most one
            // parcel drops per call.
            parcelProgresses[parcel]+=progress*1.5f;
            if(parcelProgresses[parcel]>1){
                parcelProgresses[parcel]-=1f;
                RequestParcelDrop(parcel, dropPosition);
                // Each item advances its own objective in quest 0; every item except wood also
                // counts toward the mineAnything challenge.
                switch ((CargoParcel.CargoItem)parcel) 
                {
                    case CargoParcel.CargoItem.wood:
                        QuestManager.AdvanceQuestObjectiveSafe(0, 0, 1);
                        break;
                    case CargoParcel.CargoItem.aetherium:
                        QuestManager.AdvanceQuestObjectiveSafe(0, 1, 1);
                        QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.mineAnything, 1);
                        break;
                    case CargoParcel.CargoItem.nitranite:
                        QuestManager.AdvanceQuestObjectiveSafe(0, 2, 1);
                        QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.mineAnything, 1);
                        break;
                    case CargoParcel.CargoItem.cyprium:
                        QuestManager.AdvanceQuestObjectiveSafe(0, 3, 1);
                        QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.mineAnything, 1);
                        break;
                    case CargoParcel.CargoItem.oil:
                        QuestManager.AdvanceQuestObjectiveSafe(0, 5, 1);
                        QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.mineAnything, 1);
                        break;
                    case CargoParcel.CargoItem.floatStone:
                        QuestManager.AdvanceQuestObjectiveSafe(0, 6, 1);
                        QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.mineAnything, 1);
                        break;
                    case CargoParcel.CargoItem.magnesite:
                        QuestManager.AdvanceQuestObjectiveSafe(0, 4, 1);
                        QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.mineAnything, 1);
                        break;                    
                }
                return true;
            }
        }
        return false;
        
    }

    void RequestParcelDrop(int parcel, Vector3 dropPosition)
    {
        plcon.cmds.CmdRequestParcel(dropPosition, parcel);
    }

    /// <summary>
    /// Returns the slot holding a tool with this toolID, or -1; the bool test also skips destroyed
    /// tools.
    /// </summary>
    public int CarryingTool(int id)
    {
        int i = -1;
        foreach (toolBase t in inventoryTools)
        {
            i++;
            if(t && t.toolID == id)return i;
        }
        return -1;
    }
    public bool CanPickUpTool(int t)
    {
        return CanPickUpTool(allTools[t]);
    }
    // Can I pick up t tool?
    public bool CanPickUpTool(GameObject tool)
    {
        // No.
        if (equiping) return false;

        bool emptySlot = false;
        // Only one non-equipable tool can be carried at a time.
        if(!tool.GetComponent<toolBase>().equipable && carryingEquipment)return false;
        for (int i = 0; i<inventoryTools.Length; i++)
        {
            emptySlot = emptySlot || inventoryTools[i] == null;
            // Needs an empty slot and the first-person animator's layer 0 in an idle-tagged state.
            // With a free slot but no idle state it returns false without a tooltip.
            if (emptySlot && am.a.GetCurrentAnimatorStateInfo(0).tagHash == idleHash) return true;
        }
        if (!emptySlot) CrosshairManager.crosshair.SetToolTip("Inventory Full\nDrop a tool with SHIFT+1/2/3",5);
        
        return false;
    }
    public bool CanCarryTool(int t)
    {
        return CanCarryTool(allTools[t]);
    }
    public bool CanCarryTool(GameObject tool)
    {
        // Same slot and equipment rules as CanPickUpTool, without the idle or equiping checks.
        if(!tool.GetComponent<toolBase>().equipable && carryingEquipment)return false;
        for (int i = 0; i < inventoryTools.Length; i++)
        {
            if (inventoryTools[i] == null) return true;
        }
        return false;
    }

    public GameObject pickUpTool(int t)
    {
        return pickUpTool(allTools[t]);
    }

    public GameObject pickUpTool(GameObject tool, bool doNotEquip = false)
    {
        toolBase t = tool.GetComponent<toolBase>();
        GameObject heldtool = null;
        bool emptySlot = false;
        // Returns null whenever nothing was picked up.
        if (!t.equipable && carryingEquipment)return heldtool;

        for (int i = 0; i<inventoryTools.Length; i++)
        {
            emptySlot = emptySlot || inventoryTools[i] == null;
            // doNotEquip skips the idle and equiping checks, so a tool can be added mid-animation;
            // the tool fills the first empty slot.
            if (emptySlot && (am.a.GetCurrentAnimatorStateInfo(0).tagHash == idleHash && !equiping || doNotEquip))
            {
                heldtool = Instantiate(tool, am.rightHand.transform);
                inventoryTools[i] = heldtool.GetComponent<toolBase>();
                inventoryTools[i].pc = plcon;
                heldtool.transform.parent = am.toolAnchors[inventoryTools[i].toolAnchor];
                heldtool.transform.localPosition = inventoryTools[i].heldPosition;
                heldtool.transform.localRotation = Quaternion.Euler(inventoryTools[i].heldRotation);
                inventoryTools[i].am = am;
                inventoryTools[i].FirstEquip(i);
                if (inventoryTools[i].equipable)
                {
                    // Equipable tools stay hidden until setActiveTool shows them when equipEvent
                    // fires.
                    heldtool.SetActive(false);
                    if(!doNotEquip){
                        startEquipLoop(i);
                    }
                }
                else
                {
                    // Equipment is never the active tool. Instead it is flagged, sent to the
                    // server by command and shown on the turret body.
                    carryingEquipment = true;
                    equipedEquipment = inventoryTools[i].toolID;
                    GetComponent<commands>().CmdEquipEquipment(inventoryTools[i].toolID, true);
                    plcon.turretBody.tools[inventoryTools[i].toolID].SetActive(true);
                }
                UI_HUDManager.HUDCanvas.FillToolSlot(i,inventoryTools[i].toolID);
                break;
            }
        }
        if (!emptySlot) CrosshairManager.crosshair.SetToolTip("Inventory Full\nDrop a tool with SHIFT+1/2/3",5);
        return heldtool;
    }

    public void NextTool(int dir)
    {
        // Mathf.Repeat wraps around invSize: with invSize 3, activeSlot 2 and dir 1 give 0, and
        // activeSlot -1 with dir 1 also gives 0. A slot holding equipment is skipped by stepping
        // dir twice, for example from 0 to 2.
        int checkNext = Mathf.RoundToInt(Mathf.Repeat(activeSlot + dir, invSize));
        if(inventoryTools[checkNext] && !inventoryTools[checkNext].equipable)checkNext = Mathf.RoundToInt(Mathf.Repeat(activeSlot + dir*2, invSize));
        // An empty target slot goes through startEquipLoop as an unequip.
        startEquipLoop(checkNext);
    }

    public void setActiveTool(int slot)
    {
        // Reaching here ends any pending switch, even when nothing else changes.
        equiping = false;
        UI_HUDManager.HUDCanvas.SetActiveSlot(slot,activeSlot);
        // Picking the slot whose tool is already out changes only the HUD. An out-of-range or
        // empty slot clears the active tool, the grip and the animator value.
        if (slot >= 0 && slot < inventoryTools.Length && inventoryTools[slot] != null)
        {
            if (plcon.activeTool != inventoryTools[slot])
            {
                if (plcon.activeTool != null)
                {
                    plcon.activeTool.gameObject.SetActive(false);
                    plcon.activeTool.Unequip();
                }
                am.setRHGripState(inventoryTools[slot].gripMode);
                plcon.cmds.adjustGrip(true, inventoryTools[slot].toolID);
                activeSlot = slot;
                plcon.activeTool = inventoryTools[slot];
                plcon.activeTool.gameObject.SetActive(true);
                plcon.activeTool.Equip();
                plcon.anim.SetInteger("tool", plcon.activeTool.toolID);
            }
        }
        else
        {
            UI_HUDManager.HUDCanvas.SetActiveSlot(-1,slot);
            activeSlot = -1;
            am.setRHGripState(-1);
            if (plcon.activeTool != null)
            {
                plcon.activeTool.gameObject.SetActive(false);
                plcon.activeTool.Unequip();
            }
            plcon.anim.SetInteger("tool",-1);
            plcon.cmds.adjustGrip(false, -1);
            plcon.activeTool = null;
        }
        // The crosshair refresh runs on every path.
        plcon.brain.UpdateCH();
    }

    public void StartDropTool(int t)
    {
        if (inventoryTools[t])
        {
            // The drop waits for TriggerEquipEvent, and the animation is started only if no switch
            // is already running.
            equipEvent.AddListener(delegate { DropTool(t); });
            toolToEquip = t;
            if(!equiping)am.animateEquip();
            equiping = true;
        }
        
    }
    public void SlowDropActiveTool()
    {
        int count = 0;
        foreach (toolBase t in inventoryTools)
        {
            if (t != null && t == plcon.activeTool)
            {
                // Clears any queued switch first. The closure captures count, and the break stops
                // count from changing, so it still holds the active slot index when the drop runs.
                equipEvent.RemoveAllListeners();
                equipEvent.AddListener(delegate {DropTool(count);});
                toolToEquip = count;
                am.animateEquip();
                break;
            }
            count++;
        }
    }
    public void QuickDropActiveTool(bool toolIsGone = true)
    {
        // Drops at once, and plays the equip animation only if an active tool was found.
        if(DropActiveTool(true)){
            equiping = true;
            am.animateEquip();
        }
    }

    public bool DropActiveTool(bool toolIsGone = true)
    {
        int i = 0;
        foreach (toolBase t in inventoryTools)
        {
            if (t != null && t == plcon.activeTool)
            {
                // Equipment also has its model hidden on the turret body.
                if(!t.equipable)plcon.turretBody.tools[t.toolID].SetActive(false);
                // Destroy is deferred to the end of the frame, so t.DropTool() below still runs on
                // the tool; setActiveTool(-1) clears the active tool and the grip.
                Destroy(t.gameObject);
                setActiveTool(-1);
                if (!toolIsGone)
                {
                    t.DropTool();
                }
                UI_HUDManager.HUDCanvas.SetSlotAmmo(i, String.Empty);
                UI_HUDManager.HUDCanvas.FillToolSlot(i, -1);
                return true;
            }
            i++;
        }
        return false;
    }


    public void DropTool(int t)
    {
        toolBase p = inventoryTools[t];
        if (p)
        {
            Destroy(p.gameObject);
            inventoryTools[t] = null;
            UI_HUDManager.HUDCanvas.SetSlotAmmo(t, String.Empty);
            UI_HUDManager.HUDCanvas.FillToolSlot(t, -1);
            p.DropTool();
            // Dropping equipment frees the equipment flag and tells the server; an equipable tool
            // clears the active tool only if it was the active one.
            if(!p.equipable)
            {
                p.Unequip();
                carryingEquipment = false;
                equipedEquipment = -1;
                plcon.cmds.CmdEquipEquipment(p.toolID, false);
                plcon.turretBody.tools[p.toolID].SetActive(false);
            } else if(p == plcon.activeTool)setActiveTool(-1);
        }
    }

    public void dropAll()
    {
        // Complete purge
        int count = 0;
        // Clears the HUD and every slot, whatever is currently being equipped.
        UI_HUDManager.HUDCanvas.SetSlotsOff();
        UI_HUDManager.HUDCanvas.ClearAmmos();
        foreach (toolBase t in inventoryTools)
        {
            if (t != null)
            {
                UI_HUDManager.HUDCanvas.FillToolSlot(count,-1);
                Destroy(t.gameObject);
                t.DropTool();
                if(!t.equipable)
                {
                    t.Unequip();
                    carryingEquipment = false;
                    equipedEquipment = -1;
                    plcon.cmds.CmdEquipEquipment(t.toolID, false);
                    plcon.turretBody.tools[t.toolID].SetActive(false);
                }
            }
            count++;
        }
        activeSlot = -1;
        plcon.fpam.animateEquip();
        plcon.anim.SetInteger("tool",-1);
        plcon.anim.SetInteger("equipment", -1);
        // Replaces the array with invSize slots and discards the destroyed references; activeSlot
        // and the active tool are reset alongside.
        inventoryTools = new toolBase[invSize];
        plcon.activeTool = null;

        am.setRHGripState(-1);
        GetComponent<commands>().adjustGrip(false, -1);
        scrap = 0; // Also eject scrap for added emphasis
    }

    /// <summary>
    /// Decides what a switch to slot means: cancel a pending switch, queue an equip or unequip, or
    /// use equipment.
    /// </summary>
    public void startEquipLoop(int slot)
    {
        // You're already having it ie same tool
        if (slot != -1 && plcon.activeTool == inventoryTools[slot] && toolToEquip != slot && equiping)
        {
            // Switching back to the tool already out while another slot's switch is pending
            // cancels that queued switch instead of queueing a new one.
            equipEvent.RemoveAllListeners();
            return;
        }
        else
        if ((slot == -1 && plcon.activeTool != null) || (slot != -1 && plcon.activeTool != inventoryTools[slot]))
        {
            // A target of -1, an empty slot or an equipable tool queues setActiveTool(slot).
            // Queued switches run in order when the event fires, so the last requested slot is the
            // one left active.
            if (slot == -1 || inventoryTools[slot] == null || inventoryTools[slot].equipable)
            {
                equipEvent.AddListener(delegate { setActiveTool(slot); });
                if (!equiping) am.animateEquip();
                equiping = true;
                toolToEquip = slot;
            }
            else
            {

                // Equipment is never made the active tool; choosing its slot uses it through
                // PrimaryAtk instead, unless a switch is pending.
                if (!equiping)
                {
                    inventoryTools[slot].PrimaryAtk();
                }
            }

        }
    }

    public void TriggerEquipEvent()
    {
        // Ignored while the animator's layer 0 is in a transition; the queued actions stay until a
        // later call.
        if (am.a.IsInTransition(0))return;
        if(equipEvent!= null){
            equipEvent.Invoke();
            // Listeners run once; clearing them afterwards stops them repeating on the next
            // trigger.
            if(equipEvent!= null)equipEvent.RemoveAllListeners();
        }
    }
}
