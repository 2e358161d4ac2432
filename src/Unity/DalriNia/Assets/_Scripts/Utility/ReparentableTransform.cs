/*
 * Moves this object under another transform while keeping its local position, rotation and scale.
 */
using UnityEngine;

public class ReparentableTransform : MonoBehaviour
{
    public void Reparent(Transform t)
    {
        transform.SetParent(t, false);
    }
}
