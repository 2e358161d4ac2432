/*
 * Flies a projectile forward with a growing downward drop, raycasts a little ahead on each physics
 * step, and on its first hit attaches to a ship part, a tree or terrain, damages a player, or asks
 * to be destroyed. Once Affix has run, FixedUpdate stops moving it and calls PullTarget instead,
 * which asks for destruction when the target goes away. Hit handling and detach input run only
 * where c.GetAuthority() is true, and results go out as network commands keyed by sp.sm and
 * sp.partNum. SyncState replays the current attachment into sync messages, and ForceAttach applies
 * one received from elsewhere.
 */
using UnityEngine;

public class AttachingProjectile : projectile
{
    /// <summary>
    /// Set to true by Affix. While true, FixedUpdate calls PullTarget instead of MoveUnconnected
    /// and the projectile no longer translates; OnEnable clears it.
    /// </summary>
    public bool pooned;
    [SerializeField]
    private bool attachToParts = true;
    protected shipManager targetSM;
    protected GameObject target;
    public Transform choke; //spot on the harpoon that conces it to perfectly align with the target
    /// <summary>
    /// Layer mask for the forward raycast in MoveUnconnected.
    /// </summary>
    protected int hitMask = 1074399489;
    /// <summary>
    /// Shared by both detach modes, each with a 0.25 s threshold: in doubleTap it times the window
    /// for a second tap, and in groupDisabled it times how long c.sp.active has stayed false.
    /// </summary>
    protected float dcTimer;

    public int lastTargetType = -1; //0 = ship, 1 = terrain, 2 = tree, negative = destroyed or otherwise invalid

    [SerializeField]
    protected shipPart sp;

    [SerializeField]
    private CaptainDetachMode captainDetachMode = CaptainDetachMode.doubleTap;
    /// <summary>
    /// Last seen value of c.sp.active; in doubleTap mode each change of that value counts as one
    /// tap.
    /// </summary>
    protected bool lastFlag;
    private bool waitingForDouble;
    /// <summary>
    /// Makes sure only one raycast hit is handled per firing; ExtraFire clears it again.
    /// </summary>
    private bool attemptedHitThisLife;
    /// <summary>
    /// True only while Affix reparents and subscribes, so an OnDisable during that span returns
    /// early instead of asking for destruction.
    /// </summary>
    protected bool dontKillOnDisable;

    public enum CaptainDetachMode
    {
        doubleTap,
        groupDisabled
    }

    protected override void Awake()
    {
        base.Awake();
        // Lets the part's sync step call SyncState, which writes the current attachment into the
        // outgoing message.
        sp.syncState += SyncState;
        c.lastShot = gameObject;
    }

    protected override void Start()
    {
        base.Start();

        // When the ship that owns sp is destroyed, ShipDestroyed destroys this projectile as well.
        sp.sm.shipDestroyedCallback += ShipDestroyed;
    }

    private void ShipDestroyed(shipManager sm)
    {
        // Unity's overloaded bool checks make this callback do nothing if the projectile is
        // already destroyed.
        if (this && gameObject)
        {
            Destroy(gameObject);
        }
    }

    protected void SyncState(shipPart.BuildableSyncMessage syncMessage)
    {
        // An inactive projectile has no attachment to report, so the message is left untouched.
        if (gameObject.activeSelf)
        {
            switch (lastTargetType)
            {
                // Covers -1 and any other unlisted value: nothing is attached, so nothing is sent.
                default:
                    return;
                case 0:
                    if (target)
                    {
                        // localPosition is relative to target.transform.root, because Affix
                        // parents non-tree targets to the root.
                        syncMessage.cmds.RpcAttachHarpoon2(sp.sm.gameObject, sp.partNum, target.GetComponent<shipPart>().sm.gameObject, target.GetComponent<shipPart>().partNum, transform.localPosition);
                    }
                    break;
                case 1:
                    // Terrain attachments have no parent (Affix sets it to null), so the world
                    // position is sent.
                    syncMessage.cmds.RpcAttachHarpoon2(sp.sm.gameObject, sp.partNum, null, 0, transform.position);
                    break;
                case 2:
                    if (target)
                    {
                        CellData component = target.transform.root.GetComponent<CellData>();
                        pseudoTree component2 = target.GetComponent<pseudoTree>();
                        // Trees are identified by their cell location cut to ushort plus treeID;
                        // the position is local to the tree, which Affix made the parent.
                        syncMessage.cmds.RpcAttachToTree2(sp.sm.gameObject, sp.partNum, (ushort)component.location.x, (ushort)component.location.y, component2.treeID, transform.localPosition);
                    }
                    break;
            }
        }
    }

    protected virtual void Update()
    {
    }

    public override void FixedUpdate()
    {
        if (!pooned)
        {
            MoveUnconnected();
        }
        else {
            PullTarget();
        }
        if (c.GetAuthority())
        {
            ManageIfOwnerWantsToDetach();
        }
    }

    private void ManageIfOwnerWantsToDetach()
    {
        // Outside slaveMode, the chosen captainDetachMode reads c.sp.active. Otherwise
        // c.master.g2On requests destruction on every step it stays on.
        if (!c.slaveMode)
        {
            switch (captainDetachMode)
            {
                case CaptainDetachMode.doubleTap:
                    // The first change sets dcTimer to one step, and the same call adds another.
                    // With 0.02 s steps the timer reaches 0.26 and the window closes 11 steps
                    // after the first tap. A change before that calls TryToDestroy.
                    if (c.sp.active != lastFlag)
                    {
                        lastFlag = c.sp.active;
                        if (!waitingForDouble)
                        {
                            dcTimer = Time.fixedDeltaTime;
                            waitingForDouble = true;
                        }
                        else if (waitingForDouble)
                        {
                            waitingForDouble = false;
                            TryToDestroy();
                        }
                    }
                    if (waitingForDouble)
                    {
                        dcTimer += Time.fixedDeltaTime;
                        if (dcTimer >= 0.25f)
                        {
                            waitingForDouble = false;
                        }
                    }
                    break;
                case CaptainDetachMode.groupDisabled:
                    // Uses the non-short-circuit & operator. Once it fires, dcTimer is set to -1,
                    // so another request needs 1.25 s more of c.sp.active staying false.
                    if (!c.sp.active & gameObject.activeSelf)
                    {
                        dcTimer += Time.fixedDeltaTime;
                        if (dcTimer >= 0.25f)
                        {
                            dcTimer = -1f;
                            TryToDestroy();
                        }
                    }
                    else
                    {
                        // Any step with the group active, or with the object inactive, restarts
                        // the count.
                        dcTimer = 0f;
                    }
                    break;
                default:

                    break;
            }
        }
        else
        {
            if (c.master.g2On)
            {
                TryToDestroy();
            }
        }
    }

    protected virtual void MoveUnconnected()
    {
        // Velocity is forward times speed plus the downward drop built up so far. Facing is then
        // set along that velocity, so the next step's forward already includes the tilt and the
        // path curves down.
        moveForce = transform.forward * speed;
        accumulatedDropVelocity -= Time.fixedDeltaTime * drop;
        moveForce.y += accumulatedDropVelocity;
        transform.forward = moveForce;

        timeAlive += Time.fixedDeltaTime;
        // The ray covers 1.1 times this step's travel, so a surface is found before the Translate
        // below passes it. It only runs with authority and only once per firing.
        if (c.GetAuthority() && !attemptedHitThisLife && Physics.Raycast(new Ray(transform.position, transform.forward), out predict, moveForce.magnitude * Time.fixedDeltaTime*1.1f, hitMask))
        {
            target = predict.collider.gameObject;
            attemptedHitThisLife = true;
            // Damage, reduced by the root part's damageReductionPercent, is sent before Poon
            // decides whether to attach. AI-owned shooters send it through auxiliaryCommands.
            shipPart rootPart = damageManager.GetRootPart(target);
            if (rootPart)
            {
                int amount = damageManager.ApplyDamageReduction(damage, armorPenetration, rootPart.props.damageReductionPercent, 1);
                if (!c.shipMan.isClient)
                {
                    commands.cmds.DamagePart(rootPart, amount);
                }
                if (c.shipMan.isAI)
                {
                    playercontrol.localPC.cmds.auxiliaryCommands.CmdDamageStandalonePart(rootPart.GetDamageMessage(amount));
                }
                else
                {
                    playercontrol.localPC.cmds.CmdDamageStandalonePart(rootPart.GetDamageMessage(amount));
                }
            }
            pointOfImpact = predict.point;
            // If Poon attaches, pooned is true and the Translate below is skipped for this step.
            Poon();
        }

        if (!pooned)
        {
            transform.Translate(moveForce * Time.fixedDeltaTime, Space.World);
        }

        if (tr)
        {
            tr.UpdateTrail();
        }

        // Once lifeTime is passed without attaching, a destroy request is sent on every step until
        // it takes effect.
        if (c != null && timeAlive > lifeTime)
        {
            TryToDestroy();
        }
    }

    protected virtual void PullTarget() {
        // Terrain (type 1) has a null target, so only the owner c becoming inactive ends it. Any
        // other type also ends when the target is gone or inactive.
        if ((lastTargetType != 1 && (!target || !target.activeInHierarchy) || !c.gameObject.activeInHierarchy))
        {
            TryToDestroy();
        }
        if (tr)
        {
            tr.UpdateTrail();
        }
    }

    public virtual void Poon()
    {
        if (c.GetAuthority())
        {
            shipPart rootPart = damageManager.GetRootPart(target);
            // With attachToParts false, a ship part falls through to the player, tree and terrain
            // checks below.
            if (rootPart & attachToParts)
            {
                // If the two teams may not fight, the projectile does not attach and is removed.
                if (!GMData.GMDataScript.AllowPvP(rootPart.sm.team, c.shipMan.team))
                {
                    TryToDestroy();
                    return;
                }
                else
                {
                    lastTargetType = 0;
                    Affix();
                    // The impact point is sent in the root part's local space, so receivers can
                    // place it on their copy of the part.
                    PropagoateAttachment(rootPart);

                    if (doHits)
                    {
                        QuestManager.qm.AdvanceChallenge(hitsChallenge);
                    }
                }
            }
            else
            {
                // A player hit never attaches. The server sends an RPC and lowers hp locally. A
                // client only sends damage while hp is above 0, and lowers hp locally only on the
                // non-AI path.
                if (target.transform.root.GetComponent<playerHP>())
                {
                    if (!c.shipMan.isClient)
                    {
                        commands.cmds.RpcServerDamagePlayer(damage, target);
                        target.GetComponent<playerHP>().hp -= damage;
                    }
                    else if (target.GetComponent<playerHP>().hp > 0)
                    {
                        if (c.shipMan.isAI)
                        {
                            playercontrol.localPC.cmds.auxiliaryCommands.CmdSendPlayerDamage(damage, target);
                        }
                        else
                        {
                            playercontrol.localPC.cmds.CmdSendPlayerDamage(damage, target);
                            target.GetComponent<playerHP>().hp -= damage;
                        }
                    }
                    TryToDestroy();
                    return;
                }
                else if (target.GetComponent<pseudoTree>())
                {
                    lastTargetType = 2;
                    // A tree with a negative treeID is handled like terrain: the target is cleared
                    // and the attachment is sent in world space.
                    if (target.GetComponent<pseudoTree>().treeID < 0)
                    {
                        lastTargetType = 1;
                        target = null;
                        Affix();
                        PropagoateAttachment(null);
                        return;
                    }
                    else
                    {
                        Affix();
                        CellData cd = target.transform.root.GetComponent<CellData>();
                        // The tree attachment goes out directly instead of through
                        // PropagoateAttachment, with the impact point local to the tree.
                        playercontrol.localPC.cmds.CmdAttachToTree2(sp.sm.gameObject, sp.partNum, (ushort)cd.location.x, (ushort)cd.location.y, target.GetComponent<pseudoTree>().treeID, target.transform.InverseTransformPoint(transform.position));
                    }
                }
                else if (target.transform.root.CompareTag("terrain"))
                {
                    lastTargetType = 1;
                    target = null;
                    Affix();
                    PropagoateAttachment(null);
                    return;
                }
                else
                {
                    // Any other collider, such as one with no shipPart, player, tree or terrain
                    // tag, ends the projectile.
                    TryToDestroy();
                    return;
                }
            }
        }
    }

    public override void ExtraFire()
    {
        // Re-arms the projectile for a new firing: it is unparented from any old target and hit
        // detection is allowed again.
        transform.parent = null;
        attemptedHitThisLife = false;
        sp.ResetAlive();
    }

    protected virtual void OnEnable()
    {
        if (gameObject.activeSelf)
        {
            // Clears pooned so a reused object flies again instead of pulling.
            pooned = false;
            if (c)
            {
                c.lastShot = gameObject;
            }
        }
    }

    protected virtual void HarpoonDestroyed()
    {
        // The Unity null check catches a callback arriving after this component was destroyed.
        if (!this)
        {
            Debug.Log("detached null harpoon");
            return;
        }
        // Only unsubscribes from a ship that has not been cleaned up.
        if (targetSM && !targetSM.cleanedUp)
        {
            targetSM.shipDestroyedCallback -= AttachedShipDestroyed;
        }
        target = null;
        targetSM = null;
        if (c)
        {
            c.lastShot = null;
        }
        lastTargetType = -1;
        // Only an inactive projectile is unparented here; an active one keeps its parent.
        if (gameObject && !gameObject.activeSelf)
        {
            transform.parent = null;
        }
    }

    protected void AttachedShipDestroyed(shipManager sm)
    {
        HarpoonDestroyed();
    }

    protected virtual void OnDisable()
    {
        if (dontKillOnDisable)
        {
            return;
        }
        if (c)
        {
            c.lastShot = null;
            lastTargetType = -1;
        }
        // If the target's root object was deactivated, only local state is cleared and no destroy
        // request is sent.
        if (target && !target.transform.root.gameObject.activeSelf)
        {
            HarpoonDestroyed();
            return;
        }
        TryToDestroy();
    }

    public virtual void TryToDestroy()
    {
        // Nothing is destroyed locally; with authority and a live owning ship, the local player's
        // command object sends the request, or commands.cmds when there is no local player.
        if (c.GetAuthority() && sp.sm)
        {
            if (playercontrol.localPC)
            {
                playercontrol.localPC.cmds.CmdDestroyPoon2(sp.sm.gameObject, sp.partNum);
            }
            else
            {
                commands.cmds.DestroyPoon2(sp.sm.gameObject, sp.partNum);
            }
        }
    }

    public virtual void ForceAttach(GameObject t, Vector3 pos)
    {
        // Applies an attachment received from the network: pos is local to t when t exists,
        // otherwise a world position. lastTargetType is not set and nothing is sent on.
        targetSM = null;
        if (t)
        {
            pointOfImpact = t.transform.TransformPoint(pos);
        }
        else {
            pointOfImpact = pos;
        }
        target = t;
        Affix();
    }

    protected virtual void PropagoateAttachment(shipPart attachTo)
    {
        if (attachTo)
        {
            playercontrol.localPC.cmds.CmdAttachHarpoon2(sp.sm.gameObject, sp.partNum, attachTo.sm.gameObject, attachTo.partNum, ((Component)attachTo).transform.InverseTransformPoint(pointOfImpact));
        }
        else
        {
            playercontrol.localPC.cmds.CmdAttachHarpoon2(sp.sm.gameObject, sp.partNum, null, 0, pointOfImpact);
        }
    }

    protected virtual void Affix()
    {
        pooned = true;
        // Moves the projectile by pointOfImpact minus choke.position, so the choke point lands
        // exactly on the impact point. For example, a choke 0.5 ahead of the pivot puts the pivot
        // 0.5 back from the hit.
        transform.position = pointOfImpact + transform.position - choke.position;
        if (target)
        {
            dontKillOnDisable = true;
            pseudoTree component = target.GetComponent<pseudoTree>();
            // Trees with a valid ID carry the projectile on the tree itself; anything else is
            // parented to the target's root.
            if (component && component.treeID > -1)
            {
                transform.parent = target.transform;
            }
            else
            {
                transform.parent = target.transform.root;
            }
            // Only targets whose root has a shipManager are watched for destruction, through
            // AttachedShipDestroyed.
            targetSM = target.transform.root.GetComponent<shipManager>();
            if (targetSM)
            {
                targetSM.shipDestroyedCallback += AttachedShipDestroyed;
            }
            dontKillOnDisable = false;
        }
        else
        {
            transform.parent = null;
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Drops the subscription so a destroyed ship cannot call into a destroyed projectile.
        if (targetSM)
        {
            targetSM.shipDestroyedCallback -= AttachedShipDestroyed;
        }
    }
}
