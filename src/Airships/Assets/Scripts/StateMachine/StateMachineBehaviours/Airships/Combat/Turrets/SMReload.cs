/*
 * Full reload state: entry empties the Magazine parameter and starts the cannon's long reload;
 * exit refills it to magSize and finishes the reload, so SMDrainMag sees rounds again.
 */
using UnityEngine;

public class SMReload : StateMachineBehaviour
{
    public fixedCannon fc;
    [SerializeField] private int magSize;
    private int MagHash;
    private void Awake() {
        MagHash = Animator.StringToHash("Magazine");
    }

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateEnter(animator, stateInfo, layerIndex);
        animator.SetInteger(MagHash, 0);
        fc.longReloadStart();
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);
        animator.SetInteger(MagHash, magSize);
        fc.FinishReload();
    }
}
