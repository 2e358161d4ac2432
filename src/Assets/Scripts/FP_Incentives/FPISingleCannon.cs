/*
 * Scores a cannon only when no other single-cannon incentive in the shared list carries the same
 * tag.
 */
using UnityEngine;

/// <summary>
/// FP incentive for single cannons
/// </summary>
public class FPISingleCannon : FPIncentive
{
    [SerializeField] public int value = 1200;
    [SerializeField] public string tag = string.Empty;

    public override int GetIncentiveValue(FPIncentive.IncentiveData id)
    {

        foreach (var item in id.incentives)
        {
            if (item != this && item is FPISingleCannon)
            {
                var c = item as FPISingleCannon;
                if (DoesMatch(c))
                {
                    // Each cannon sees the other, so two cannons sharing a tag both return 0.
                    return 0;
                }
            }
        }
        // Integer division applies here, so a value of 1200 takes 120 off fp.
        if (targetProps != null)
            targetProps.fp -= value / 10;
        return value;
    }

    public override void Reset()
    {
        base.Reset();
    }

    private bool DoesMatch(FPISingleCannon other)
    {
        var match = tag == other.tag;
        return match;
    }
}
