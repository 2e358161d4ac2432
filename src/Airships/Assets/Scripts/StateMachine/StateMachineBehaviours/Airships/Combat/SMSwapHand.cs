/*
 * Calls SwapToRight on the animationManager when the state enters, exits, or both, as set by
 * onEnter and onExit; by default, only on exit.
 */
using UnityEngine;

public class SMSwapHand : StateMachineBehaviour
{
    public animationManager am;
    [SerializeField] private bool onEnter;
    [SerializeField] private bool onExit = true;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateEnter(animator, stateInfo, layerIndex);

        if (onEnter) am.SwapToRight();
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);

        if (onExit) am.SwapToRight();
    }
}
