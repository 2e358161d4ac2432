/*
 * Registers this object with a player dummy as the accessory anchor for accessorySlot when the
 * PlayerCosmeticAnchor raises OnCreate; Reset looks for that anchor here, then on the parent.
 */
using UnityEngine;

public class AccessoryAnchor : MonoBehaviour
{
    [SerializeField]PlayerCosmeticAnchor pca;
    [SerializeField]public int accessorySlot;

    void Awake()
    {
        pca.OnCreate += Initialize;
    }

    void Initialize(PlayerDummy pd)
    {
        pd.SetAccessoryAnchor(this, accessorySlot);
    }

    void Reset()
    {
        pca = GetComponent<PlayerCosmeticAnchor>();
        if(!pca && transform.parent)
        {
            pca = transform.parent.GetComponent<PlayerCosmeticAnchor>();
        }
    }

    
}
