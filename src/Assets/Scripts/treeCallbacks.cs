/*
 * Extends pseudoTree with inspector events. They are raised after a player hit, after a server HP
 * reduction and after the effects of any HP drop.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using Random = System.Random;

public class CallbackTree : pseudoTree
{
    [SerializeField] private UnityEvent playerDamageEvent, serverDamageEvent, damageEffectsEvent;
    public override void DamageTree() {
        // With server-managed HP the local copy isn't decremented: the command asks the server,
        // and a host applies ServerReduceHP itself.
        if (serverManagesHP)
        {
            CellData cd = transform.root.GetComponent<CellData>();
            playercontrol.localPC.cmds.CmdDamageTree(treeID, (short)cd.location.x, (short)cd.location.y);
            if (playercontrol.localPC.isServer)
            {
                ServerReduceHP(playercontrol.localPC.hpModule);
            }
            CrosshairManager.crosshair.HitMarker();
        }
        else
        {
            base.DamageTree();
        }
        // Fires on both branches.
        playerDamageEvent.Invoke();
    }

    public override void ServerReduceHP(playerHP php)
    {
        base.ServerReduceHP(php);
        serverDamageEvent.Invoke();
    }

    public override void DamageEffects(int newHP)
    {
        base.DamageEffects(newHP);
        damageEffectsEvent.Invoke();
    }
}
