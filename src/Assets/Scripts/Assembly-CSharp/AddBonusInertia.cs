/*
 * Adds the serialized inertia bonus to the root ship's shipManager once, when this object wakes.
 */
using UnityEngine;

public class AddBonusInertia : MonoBehaviour
{
    private void Awake()
    {
        base.transform.root.GetComponent<shipManager>().bonusInertia += this.bonusIntertia;
    }

    [SerializeField]
    private Vector3 bonusIntertia = new Vector3(94386f, 129557f, 123250f);
}
