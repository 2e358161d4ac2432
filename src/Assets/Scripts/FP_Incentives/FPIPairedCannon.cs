/*
 * Scores a cannon only when another cannon with the same tag points the opposite way and both
 * point mostly sideways. Each instance scans the shared incentive list. When it finds a partner,
 * it marks that partner as paired so a third cannon cannot also claim it. Reset clears that flag,
 * so it must run on every incentive before a new evaluation pass.
 */
using UnityEngine;

/// <summary>
/// Incentivises pairing up cannons and placing them opposite of another cannon
/// </summary>
public class FPIPairedCannon : FPIncentive
{
    [SerializeField] public int value = 1200;
    [SerializeField] public string tag = string.Empty;
    [SerializeField] public Vector3 forward;

    bool paired = false;

    public override int GetIncentiveValue(FPIncentive.IncentiveData id)
    {
        // A forward whose x component has magnitude below 0.5 scores 0, e.g. (0.3, 0, 0.95).
        if (Mathf.Abs(forward.x) < 0.5f)
        {
            return 0;
        }

        foreach (var item in id.incentives)
        {
            if (item != this && item is FPIPairedCannon)
            {
                var c = item as FPIPairedCannon;
                if (DoesMatch(c))
                {
                    // When a match is found, the partner is flagged and fp drops by a tenth of
                    // value using integer division, so 1200 costs 120.
                    c.paired = true;
                    if (targetProps != null)
                        targetProps.fp -= value / 10;
                    return value;
                }
            }
        }
        return 0;
    }

    public override void Reset()
    {
        base.Reset();
        paired = false;
    }

    /// <summary>
    /// Checktag and forward dot
    /// </summary>
    /// <param name="other"></param>
    /// <returns></returns>
    private bool DoesMatch(FPIPairedCannon other)
    {
        if (other.paired)
            return false;

        var match = tag == other.tag && Vector3.Dot(forward, other.forward) < -0.9f;
        return match;
    }
}
