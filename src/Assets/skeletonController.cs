/*
 * Animator state behaviour whose per-frame update hook does nothing.
 */
using UnityEngine;

public class skeletonController : StateMachineBehaviour
{
    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
    }
}
