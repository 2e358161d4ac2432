using UnityEngine;

/// <summary>
/// This provider provides a FPI for single cannons.
/// </summary>
[CreateAssetMenu(menuName = "Scriptable Objects/FP Incentives/Single Cannon")]
public class FPISingleCannonProvider : FPIProvider
{
    [SerializeField] int value;
    [SerializeField] string tag;

    /// <summary>
    /// No direction is stored, so partRotation is not used for single cannons.
    /// </summary>
    public override FPIncentive GetIncentive(Quaternion partRotation)
    {
        var i = new FPISingleCannon();

        i.tag = tag;
        i.value = value;

        return i;
    }
}
