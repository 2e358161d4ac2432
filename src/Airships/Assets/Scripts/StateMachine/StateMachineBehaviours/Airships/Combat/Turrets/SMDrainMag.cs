/*
 * Subtracts expendsRounds from the animator's Magazine integer on entry; on exit, calls
 * FinishReload only if rounds remain. With Magazine 1 and expendsRounds 1, it leaves 0, so exit
 * skips FinishReload.
 */
using UnityEngine;

public class SMDrainMag : StateMachineBehaviour
{
    public fixedCannon fc;
    public int expendsRounds = 1;
    private int MagHash;

    private void Awake() {
        MagHash = Animator.StringToHash("Magazine");
    }

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        animator.SetInteger(MagHash, animator.GetInteger(MagHash) - expendsRounds);
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);
        if(animator.GetInteger(MagHash) > 0) fc.FinishReload();
    }
}
