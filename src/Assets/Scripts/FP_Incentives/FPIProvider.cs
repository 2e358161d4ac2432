using UnityEngine;

public class FPIProvider : ScriptableObject
{
    [TextArea]public string description = string.Empty;
    /// <summary>
    /// get incentive gets a FPIncentive of whatever type.
    /// if rotation is required, rotate local vectors by the partRotation
    /// </summary>
    /// <param name="partRotation">Rotation of the associated part. For converting vectors.</param>
    /// <returns>The incentive that should be added to a ship.</returns>
    public virtual FPIncentive GetIncentive(Quaternion partRotation)
    {
        // The base provider adds no incentive, so callers get null unless a subclass overrides
        // this.
        return null;
    }
}
