/*
 * Each LateUpdate, sits at the midpoint of t1 and t2 and copies t1's rotation.
 */
using UnityEngine;

public class FakeTreadWheel : MonoBehaviour
{
    public Transform t1, t2;

    private void LateUpdate()
    {
        transform.position = (t1.position + t2.position) / 2;
        transform.rotation = t1.rotation;
    }
}
