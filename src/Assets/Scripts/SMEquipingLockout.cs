/*
 * Sets the player inventory's equiping flag while this animator state runs and clears it when the
 * state exits, through the pc reference, which must be assigned.
 */
using UnityEngine;

public class SMEquipingLockout : StateMachineBehaviour
{
    public playercontrol pc;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);
        pc.inventory.equiping = true;
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);
        pc.inventory.equiping = false;
    }
}
