using UnityEngine;

/// <summary>
/// This can be attached to a transform that is already a child of dummy in want of becoming the parent for a cosmetic
/// </summary>
[ExecuteInEditMode]
public class PlayerCosmeticAnchor : MonoBehaviour
{
    public PlayerDummy.CosmeticPart cosmeticInformation;

    //for branching cosmetics
    public int parentIndex;

    public delegate void OnCreateCallback(PlayerDummy pd);

    public OnCreateCallback OnCreate;

    /// <summary>
    /// Runs after PlayerDummy activates the instance. Does nothing without subscribers.
    /// </summary>
    public void Create(PlayerDummy pd)
    {
        if (OnCreate != null)
        {
            OnCreate(pd);
        }
    }
}
