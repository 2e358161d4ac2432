/*
 * Keeps this object at a fixed offset from the main camera, looking the camera up again while none
 * is held.
 */
using UnityEngine;
using UnityEngine.UI;

public class TrackPlayer : MonoBehaviour
{
    [SerializeField] private Vector3 offset;
    Transform target;

    void LateUpdate()
    {
        if(target)
        {
            transform.position = target.position + offset;
        }
        else
        {
            target = Camera.main?.transform;
        }
    }
}
