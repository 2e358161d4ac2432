/*
 * Turns the Animator off when its attached state exits.
 */
using UnityEngine;

public class DisableAnimator : StateMachineBehaviour
{
    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);
        animator.enabled = false;
    }
}
