using UnityEngine;

/// <summary>
/// Passes damage received by this object's shipPart on to damagePart.
/// </summary>
public class TransferDamage : MonoBehaviour
{
    [SerializeField] shipPart damagePart;
    // Start is called before the first frame update
    void Start()
    {
        GetComponent<shipPart>().SubscribeDamageEvent(ApplyDamage);
    }
    void ApplyDamage(int d)
    {
        damageManager.DamagePart(damagePart, d);
    }
}
