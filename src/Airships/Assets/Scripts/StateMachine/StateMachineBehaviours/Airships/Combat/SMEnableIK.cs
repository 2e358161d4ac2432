/*
 * Animator state hook that sets one IK solver's blend to 1 on entry and 0 on exit. animatedArm 0
 * to 3 selects the left, right, left foot or right foot solver; other values do nothing.
 */
using UnityEngine;

public class SMEnableIK : StateMachineBehaviour
{
    public int animatedArm;
    private thirdPersonAnimationManager tpam;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateEnter(animator, stateInfo, layerIndex);
        // The thirdPersonAnimationManager is looked up on first entry and cached; OnStateExit
        // relies on an entry having happened first.
        if(!tpam) tpam = animator.GetComponent<thirdPersonAnimationManager>();
        switch (animatedArm) {
            case 0:
                tpam.leftIKSolver.blend = 1;
                break;
            case 1:
                tpam.rightIKSolver.blend = 1;
                break;
            case 2:
                tpam.leftFootIKSolver.blend = 1;
                break;
            case 3:
                tpam.rightFootIKSolver.blend = 1;
                break;
        }
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);
        switch (animatedArm) {
            case 0:
                tpam.leftIKSolver.blend = 0;
                break;
            case 1:
                tpam.rightIKSolver.blend = 0;
                break;
            case 2:
                tpam.leftFootIKSolver.blend = 0;
                break;
            case 3:
                tpam.rightFootIKSolver.blend = 0;
                break;
        }
    }
}
