using System.Collections.Generic;

/// <summary>
/// Base class for FP incentives that are added to a ship by its parts
/// </summary>
public class FPIncentive
{
    /// <summary>
    /// Subclasses skip the fp deduction when this is null.
    /// </summary>
    public partProps targetProps;

    /// <summary>
    /// Data shared between all incentives of a ship while evaluating them
    /// </summary>
    public class IncentiveData
    {
        public List<FPIncentive> incentives;
    }

    public virtual int GetIncentiveValue(IncentiveData id)
    {
        return 0;
    }

    /// <summary>
    /// Called between evaluations to clear per-pass state such as pairing.
    /// </summary>
    public virtual void Reset()
    {
    }
}
