/*
 * Builds a paired-cannon incentive from asset settings. It rotates localForward by the part's
 * rotation so that the opposite-facing test compares directions in a common frame rather than in
 * each part's own axes.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Scriptable Objects/FP Incentives/Paired Cannon")]
public class FPIPairedCannonProvider : FPIProvider
{
    [SerializeField] int value;
    [SerializeField] Vector3 localForward;
    [SerializeField] string tag;

    public override FPIncentive GetIncentive(Quaternion partRotation)
    {
        var i = new FPIPairedCannon();

        i.tag = tag;
        i.value = value;
        i.forward = (partRotation * localForward);

        return i;
    }
}
