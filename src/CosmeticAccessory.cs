/*
 * Attaches this accessory to a player dummy in the Inspector-set slot once the cosmetic anchor
 * raises OnCreate.
 */
using UnityEngine;

public class CosmeticAccessory : MonoBehaviour
{
    [SerializeField] private PlayerCosmeticAnchor pca;
    [SerializeField] public int accessorySlot;
    private void Awake()
    {
        pca.OnCreate += Initialize;
    }
    private void Initialize(PlayerDummy pd)
    {
        pd.ParentAccessory(this, accessorySlot, true);
    }

    /// <summary>
    /// Editor reset finds the anchor on this object, falling back to the parent.
    /// </summary>
    private void Reset()
    {
        pca = GetComponent<PlayerCosmeticAnchor>();
        if(!pca && transform.parent)
        {
            pca = transform.parent.GetComponent<PlayerCosmeticAnchor>();
        }
    }
}
