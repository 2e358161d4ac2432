/*
 * The finalizer logs when the garbage collector finalizes this component's managed object.
 */
using UnityEngine;

public class TestScript : MonoBehaviour
{
    ~TestScript()
    {
        Debug.Log("cleaned up test");
    }
}
