/*
 * Records its hierarchy root on editor reset, plus a critical flag.
 */
using UnityEngine;

public class subPart : MonoBehaviour
{
    void Reset()
    {
        rootPart = transform.root.gameObject;
    }

    public GameObject rootPart;
    public bool critical;
}
