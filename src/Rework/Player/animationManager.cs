/*
 * Links a player's animator to gameplay: animation events call its methods to run tool hits, swap
 * the held tool between hands, zoom, and set animator parameters. Awake builds a per-player
 * override controller that swaps clips for owned cosmetics, and Start finds the root player and
 * its camera, which every attack cast uses. Melee, firearm, charge drop and repair all cast from
 * that camera against one layer mask, then apply damage or repair locally and send it through the
 * player's commands, passing negative damage for healing.
 */
using System.Collections.Generic;
using UnityEngine;

public class animationManager : MonoBehaviour
{
    
    public IKSolver leftHandIK, rightHandIK;
    GameObject player;
    Transform playerCam;
    public playercontrol pc;
    
    
    public GameObject rightHand;
    [SerializeField]Transform leftHand;
    public Transform[] toolAnchors;
    public AnimatorOverrideController aOverride;
    [System.Serializable]
    public class AnimationSwap
    {
        public AnimationClip replacesAnimation;
        public AnimationClip newAnimation;
        public QuestManager.Cosmetic requiresCosmetic;
    }
    [SerializeField]AnimationSwap[] cosmeticAnimationSwaps;
    public class AnimationClipOverrides : List<KeyValuePair<AnimationClip, AnimationClip>>
    {
        public AnimationClipOverrides(int capacity) : base(capacity) { }
        /// <summary>
        /// Lookup by clip name; get returns the first match's value, and set replaces only an
        /// existing entry, so unknown names are ignored.
        /// </summary>
        public AnimationClip this[string name]
        {
            get { return this.Find(x => x.Key.name.Equals(name)).Value; }
            set
            {
                int index = this.FindIndex(x => x.Key.name.Equals(name));
                if (index != -1) this[index] = new KeyValuePair<AnimationClip, AnimationClip>(this[index].Key, value);
            }
        }
    }
    public Animator a;
    string idle = "idle";
    string treeTag = "tree";

    int equipHash;
    int gripHash;
    int reloadRevolverHash;

    /// <summary>
    /// Bitmask of layers 0, 8, 11, 17, 19 and 30; layer 1 is not included.
    /// </summary>
    int targetingMask = 1 << 0 | 1 << 8 | 1 << 11 | 1 << 17 | 1 << 19 | 1 << 30;
    public int hitMode = 0;

    public toolBase activeEquipment;

    void Awake()
    {
        // Without a QuestManager the animator keeps its assigned controller and no cosmetic swaps
        // happen.
        if(QuestManager.qm)
        {
            AnimatorOverrideController aoc = new AnimatorOverrideController(aOverride);
            var overrides = new AnimationClipOverrides(aoc.overridesCount);
            aoc.GetOverrides(overrides);
            foreach(AnimationSwap animSwap in cosmeticAnimationSwaps)
            {
                if(QuestManager.qm.cosmeticLoadout.Contains(animSwap.requiresCosmetic))
                {
                    // Replaces the clip for the named base animation only if the loadout holds the
                    // required cosmetic.
                    overrides[animSwap.replacesAnimation.name] = animSwap.newAnimation;
                }
            }
            aoc.ApplyOverrides(overrides);
            a.runtimeAnimatorController = aoc;
        }
        // Gives each SMSwapHand behaviour a reference back to this manager.
        foreach(SMSwapHand smsh in a.GetBehaviours<SMSwapHand>())
        {
            smsh.am = this;
        }
        equipHash = Animator.StringToHash("equipTool");
        gripHash = Animator.StringToHash("Grip");

        reloadRevolverHash = Animator.StringToHash("reloadRevolver");
        a.keepAnimatorControllerStateOnDisable = true;
    }

    // Start is called before the first frame update
    void Start()
    {
        player = transform.root.gameObject;
        playerCam = player.GetComponent<playercontrol>().brain.cameraTransform;
        pc = player.GetComponent<playercontrol>();
        if(playerCam == null)
        {
            print("null Cam");
        }
    }

    public void EnableLeftHandIK()
    {
        leftHandIK.target = pc.activeTool.leftHandIKTarget;
    }
    public void EnableRightHandIK()
    {
        if(pc.activeTool && pc.activeTool.rightHandIKTarget)
            rightHandIK.target = pc.activeTool.rightHandIKTarget;
    }

    public void Blackout()
    {
        UI_HUDManager.HUDCanvas.StartBlackout(1.5f);
    }

    public void ToggleZoom()
    {
        pc.camCon.ToggleZoom(6);
    }

    /// <summary>
    /// When already zoomed, toggling twice turns zoom off and on again so the zoom is applied
    /// afresh.
    /// </summary>
    public void ZoomIn()
    {
        if(!pc.camCon.zoom)
        {
            pc.camCon.ToggleZoom(6);
        }else
        {
            pc.camCon.ToggleZoom(6);
            pc.camCon.ToggleZoom(6);
        }
    }

    public void ZoomOut()
    {
        if(pc.camCon.zoom)
        {
            pc.camCon.ToggleZoom(6);
        }
    }

    public void hit()
    {
        if(pc.activeTool)
        {
            // hitMode 0, 1 and 2 select the primary, secondary and tertiary hit; other values do
            // nothing, and with no tool the unarmed strike is used.
            switch(hitMode)
            {
                default:
                    break;
                case 0:
                    pc.activeTool.PrimaryHit();
                    break;
                case 1:
                    pc.activeTool.SecondaryHit();
                    break;
                case 2:
                    pc.activeTool.TertiaryHit();
                    break;
            }
        }else
        {
            switch(hitMode)
            {
                default:
                    break;
                case 0:
                    pc.unarmedStrike.PrimaryHit();
                    break;
                case 1:
                    pc.unarmedStrike.SecondaryHit();
                    break;
                case 2:
                    pc.unarmedStrike.TertiaryHit();
                    break;
            }
        }
    }

    /// <summary>
    /// Idle means the current states on layers 0 and 1 carry the idle tag; during a layer 0
    /// transition its next state must be idle too.
    /// </summary>
    public bool IsIdle()
    {
        if(a.IsInTransition(0))
        {
            return a.GetCurrentAnimatorStateInfo(0).IsTag(idle) 
            && a.GetNextAnimatorStateInfo(0).IsTag(idle)
            && a.GetCurrentAnimatorStateInfo(1).IsTag(idle);
        }else
        {
            return a.GetCurrentAnimatorStateInfo(0).IsTag(idle)
            && a.GetCurrentAnimatorStateInfo(1).IsTag(idle);
        }
    }

    public void SwapToLeft()
    {
        if(pc.activeTool)
            pc.activeTool.transform.parent = leftHand;
    }

    /// <summary>
    /// Unlike SwapToLeft, this also restores the tool's held position and rotation in the right
    /// hand.
    /// </summary>
    public void SwapToRight()
    {
        if(pc.activeTool)
        {
            pc.activeTool.transform.parent = rightHand.transform;
            pc.activeTool.transform.localPosition = pc.activeTool.heldPosition;
            pc.activeTool.transform.localRotation = Quaternion.Euler(pc.activeTool.heldRotation);
        }
    }

    public void MeleeRecoil()
    {
        a.SetTrigger("hitSuccess");
    }

    public void FireEquipment()
    {
        activeEquipment.SecondaryAtk();
    }

    // used by animator
    public bool DropCharge()
    {
        // Sphere cast of radius 0.1 out to 1.8 units; the active tool must be a BoardingCharge,
        // otherwise the cast below throws.
        if(Physics.SphereCast(new Ray(playerCam.position, playerCam.forward), 0.1f, out RaycastHit hit, 1.8f, targetingMask))
        {
            BoardingCharge charge = (BoardingCharge)pc.activeTool;
            shipPart sp = damageManager.GetRootPart(hit.collider.gameObject);
            if(sp)
            {
                // Position and rotation are sent relative to the hit part, so the dropped charge
                // is placed on that part.
                Quaternion rotation = Quaternion.Inverse(sp.transform.rotation) * Quaternion.LookRotation(hit.normal, Vector3.up);
                pc.cmds.CmdSendDropable(
                    charge.dropID, 
                    sp.sm.gameObject, 
                    sp.partNum, 
                    sp.transform.InverseTransformPoint(hit.point), 
                    rotation);
                // Dropping a charge also deals 10 damage to the part; true is returned only when a
                // root part was found.
                pc.cmds.CmdDamageStandalonePart(sp.GetDamageMessage(10));
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns 1 for a player hit, 0 for a part or tree, and -1 otherwise; atk selects entries from
    /// the tool's per-attack radius, reach, damage and armor-pen arrays.
    /// </summary>
    public int damageEvent(toolBase toolStats, int atk = 0)
    {
        int playerLayer = player.layer;
        // The player is moved to layer 1, which the mask excludes, so the cast ignores the
        // player's own colliders; the layer is restored straight after.
        player.layer = 1;
        int res = -1;
        bool hitSomething = Physics.SphereCast(new Ray(playerCam.position, playerCam.forward), toolStats.getFatnesses[atk], out RaycastHit rch, toolStats.getReaches[atk], targetingMask);
        player.layer = playerLayer;
        if(hitSomething)
        {
            GameObject hit = rch.collider.gameObject;
            if(hit.GetComponent<subPart>() != null)
            {
                // Sub-part colliders are redirected to their root part.
                hit = hit.GetComponent<subPart>().rootPart;
            }
            if(hit.transform.root.GetComponent<playercontrol>() != null && hit != player)
            {
                    res = 1;
                    hit = hit.transform.root.gameObject;

                    int finalToolDamage = toolStats.getDamages[atk];

                    playerHP hitting = hit.GetComponent<playerHP>();
                    if (hitting.team != pc.hpModule.team && hitting.hp > 0 && GMData.GMDataScript.AllowPvP(hitting.team, pc.hpModule.team))
                    {
                        if (pc.hpModule.team != hitting.team)
                        {
                            CrosshairManager.crosshair.DisplayHitMarker(1);
                        }
                        else
                        {
                            CrosshairManager.crosshair.DisplayHitMarker(3);
                        }
                        int preHP = hitting.hp;
                        hitting.hp -= finalToolDamage;
                        pc.cmds.CmdSendPlayerDamage(finalToolDamage, hit);
                        if (hitting.hp <= 0)
                        {
                            toolStats.RegisterKill(hitting, false);
                        }
                        else if(preHP - hitting.hp < 0)
                        {
                            toolStats.RegisterPlayerRepair(-finalToolDamage);
                        }
                    }
            }
            else if(hit.GetComponent<shipPart>() != null)
            {
                res = 0;
                shipPart sp = hit.GetComponent<shipPart>();
                int finalDamage = damageManager.ApplyDamageReduction(
                    toolStats.getDamages[atk], 
                    toolStats.getArmorPens[atk], 
                    sp.props.damageReductionPercent, 1);
                if(finalDamage > 0)
                {
                    toolStats.RegisterPartDamage(sp, finalDamage, sp.hp - finalDamage <= 0);
                    CrosshairManager.crosshair.HitMarker(0);

                    pc.cmds.CmdDamageStandalonePart(sp.GetDamageMessage(finalDamage));
                    if(!sp.standalone)
                        player.GetComponent<playerInventory>().scrap += finalDamage/(float)60*0.5f;
                }
            }
            else if(hit.CompareTag(treeTag))
            {
                res = 0;
                hit.GetComponent<pseudoTree>().DamageTreeWithTool(pc.inventory);
            }
        }
        return res;
    }

    public Vector3 FirearmAttack()
    {
        int playerLayer = player.layer;
        player.layer = 1;
        toolBase fireArm = pc.activeTool;
        Vector3 endTracerPosition = Vector3.zero;
        // The ray starts 0.2 ahead of the camera and aims along forward*30 plus the spread in
        // camera space, so a spread of length 1 bends the shot by about 1/30 of the aim.
        Ray shotRay = new Ray(playerCam.position + playerCam.forward * 0.2f, 
        playerCam.forward * 30f + playerCam.TransformDirection(fireArm.GetSpread()));
        bool hitSomething = Physics.Raycast(shotRay, out RaycastHit rch, 
        fireArm.getReach, targetingMask);
        player.layer = playerLayer;
        if(hitSomething)
        {
            GameObject hit = rch.collider.gameObject;
            bool headshot;
            var sp = damageManager.GetRootPart(hit, out headshot);
            if(hit.transform.root.GetComponent<playercontrol>() != null && hit != player)
            {
                float headshotBonus = 1;
                // Only colliders tagged head get the headshot bonus on players; for parts,
                // GetRootPart reports the headshot.
                if(hit.CompareTag("head"))
                {
                    headshotBonus = fireArm.getHeadshotBonus;
                }
                hit = hit.transform.root.gameObject;

                int finalToolDamage = (int)(fireArm.getDamage * headshotBonus);

                playerHP hitting = hit.GetComponent<playerHP>();
                if (hitting.hp > 0 && GMData.GMDataScript.AllowPvP(hitting.team, pc.hpModule.team))
                {
                    if (pc.hpModule.team != hitting.team)
                    {
                        CrosshairManager.crosshair.DisplayHitMarker(1);
                    }
                    else
                    {
                        CrosshairManager.crosshair.DisplayHitMarker(3);
                    }
                    pc.cmds.CmdSendPlayerDamage(finalToolDamage, hit);
                    Destroy(Instantiate(fireArm.a1HitSuccess, rch.point, Quaternion.FromToRotation(Vector3.forward, rch.normal)), 3.5f);
                    hitting.hp -= finalToolDamage;
                    if (hitting.hp <= 0)
                    {
                        // The kill counts as a headshot when the bonus is above 1.1.
                        fireArm.RegisterKill(hitting, headshotBonus > 1.1f);
                    }
                }
            }
            else if (sp != null)
            {
                int toolDamge = fireArm.getDamage;
                if(headshot)
                {
                    toolDamge = (int)(toolDamge * fireArm.getHeadshotBonus);
                }
                int finalDamage = damageManager.ApplyDamageReduction(
                    toolDamge,
                    fireArm.getArmorPen,
                    sp.props.damageReductionPercent, 1);
                if (finalDamage > 0)
                {
                    fireArm.RegisterPartDamage(sp, finalDamage, sp.hp - finalDamage <= 0);
                    CrosshairManager.crosshair.HitMarker(-1);

                    pc.cmds.CmdDamageStandalonePart(sp.GetDamageMessage(finalDamage));
                    Destroy(Instantiate(fireArm.a1HitSuccess, rch.point, Quaternion.FromToRotation(Vector3.forward, rch.normal)), 3.5f);
                }else
                {
                    Destroy(Instantiate(fireArm.a1HitFail, rch.point, Quaternion.FromToRotation(Vector3.forward, rch.normal)), 3.5f);
                }
            }else if(hit.CompareTag(treeTag))
            {
                hit.GetComponent<pseudoTree>().DamageTreeWithTool(pc.inventory);
            }else if(hit.GetComponent<subPart>()?.rootPart.GetComponent<ArmedChargeActivator>())
            {
                hit.GetComponent<subPart>().rootPart.GetComponent<ArmedChargeActivator>().Activate(pc);
                Destroy(Instantiate(fireArm.a1HitSuccess, rch.point, Quaternion.FromToRotation(Vector3.forward, rch.normal)), 3.5f);
            }else
            {
                Destroy(Instantiate(fireArm.a1HitFail, rch.point, Quaternion.FromToRotation(Vector3.forward, rch.normal)), 3.5f);
            }
        }else
        {
            // On a miss the effect is placed at full reach along the shot ray.
            Destroy(Instantiate(fireArm.a1HitMiss, shotRay.GetPoint(fireArm.getReach), Quaternion.identity), 3.5f);
        }
        return rch.point;
    }

    public bool repairEvent()
    {
        int playerLayer = player.layer;
        player.layer = 1;
        // Repair reach is a 0.05-radius sphere cast out to 1.9 units.
        bool hitSomething = Physics.SphereCast(playerCam.position, 0.05f, playerCam.forward, out RaycastHit rch, 1.9f, targetingMask);
        player.layer = playerLayer;
        toolBase repairer = pc.activeTool;
        if (hitSomething)
        {
            var plHP = rch.collider.transform.root.GetComponent<playerHP>();
            // A sub-part hit is redirected to its root part's shipPart.
            var sp = rch.collider.GetComponent<shipPart>();
            if(rch.collider.GetComponent<subPart>())
            {
                sp = rch.collider.GetComponent<subPart>().rootPart.GetComponent<shipPart>();
            }
            // Any repair needs at least 1 scrap.
            if(player.GetComponent<playerInventory>().scrap >= 1)
            {
                bool repairSuccess = false;
                if(sp != null)
                {
                    var sm = sp.sm;
                    if(sp.hp < sp.props.maxHp)
                    {
                        repairSuccess = true;
                        // Repair is sent as negative damage of getRepairVal for 1 scrap.
                        pc.cmds.CmdDamageStandalonePart(sp.GetDamageMessage(-repairer.getRepairVal));
                        repairer.RegisterPartRepair(sp, repairer.getRepairVal);
                        pc.inventory.scrap -= 1;
                    }else
                    {
                        Destroy(Instantiate(repairer.a2HitFail, rch.point, Quaternion.FromToRotation(Vector3.forward, rch.normal)), 3.5f);
                    }
                    // Each damaged, alive neighbor gets half the repair for 0.5 scrap while scrap
                    // lasts, even when the main part was already full.
                    foreach(int e in sp.props.neighbors)
                    {
                        if(sm.sProps.parts[e].hp < sm.sProps.parts[e].props.maxHp
                         && sm.sProps.parts[e].alive && pc.inventory.scrap >= 0.5f )
                        {
                            pc.inventory.scrap -= 0.5f;
                            pc.cmds.CmdDamageStandalonePart(sm.sProps.parts[e].GetDamageMessage(-repairer.getRepairVal/2));
                            repairer.RegisterPartRepair(sm.sProps.parts[e], repairer.getRepairVal/2);
                            repairSuccess = true;
                        }
                    }
                }
                else if( plHP != null && plHP.gameObject != player && 
                    GMData.GMDataScript.AreTeamsAllied(plHP.team, pc.hpModule.team) && plHP.hp < plHP.hpMax)
                {
                    // Player heal is a quarter of the repair value, clamped to the missing hp:
                    // with repair 40 and hp 95 of 100, -10 clamps to -5, healing 5.
                    int valClip = Mathf.Clamp(-repairer.getRepairVal/4, plHP.hp - plHP.hpMax, 0);
                    repairer.RegisterPlayerRepair(-valClip);
                    pc.inventory.scrap -= 1;
                    repairSuccess = true;

                    pc.cmds.CmdSendPlayerDamage(valClip, plHP.gameObject);
                    plHP.hp -= valClip;
                }
                if(repairSuccess)
                {
                    CrosshairManager.crosshair.DisplayHitMarker(4);
                }else
                {
                    Destroy(Instantiate(repairer.a2HitFail, rch.point, Quaternion.FromToRotation(Vector3.forward, rch.normal)), 3.5f);
                }
            }else
            {
                CrosshairManager.crosshair.SetToolTip("Insufficient Scrap", 2, false);
            }
        }
        // Returns whether anything was hit, whether or not a repair happened.
        return hitSomething;
    }

    public void ReloadRevolver()
    {
        a.SetTrigger(reloadRevolverHash);
    }

    public void setRHGripState(int state)
    {
        a.SetInteger(gripHash, state);
    }

    public void animateEquip()
    {
        a.SetTrigger(equipHash);
    }

    public void TriggerEquipEvent()
    {
        player.GetComponent<playerInventory>().TriggerEquipEvent();
    }

    /// <summary>
    /// Clears every trigger listed so none fires late after an interrupted action.
    /// </summary>
    public void ResetTriggers()
    {
        a.ResetTrigger(reloadRevolverHash);
        a.ResetTrigger(equipHash);
        a.ResetTrigger("hitSuccess");
        a.ResetTrigger("longReload");
        a.ResetTrigger("Atk0");
        a.ResetTrigger("Atk1");
        a.ResetTrigger("Atk2");
        a.ResetTrigger("Atk3");
        a.ResetTrigger("Atk4");
        a.ResetTrigger("Atk5");
        a.ResetTrigger("Atk6");
    }
}
