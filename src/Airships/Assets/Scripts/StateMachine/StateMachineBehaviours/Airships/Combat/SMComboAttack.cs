/*
 * Animator state hook that, on entering, sets the player's comboLockOut and fires the primary or
 * secondary attack command as primaryAttack selects. pc must be assigned before the state is
 * entered.
 */
using UnityEngine;

public class SMComboAttack : StateMachineBehaviour
{
    [SerializeField] private bool primaryAttack = true;
    public playercontrol pc;
    [SerializeField] private float comboLockOut;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateEnter(animator, stateInfo, layerIndex);

        pc.comboLockOut = comboLockOut;
        if (primaryAttack) 
            pc.cmds.PrimaryAttack();
        else 
            pc.cmds.SecondaryAttack();
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);

    }
}
