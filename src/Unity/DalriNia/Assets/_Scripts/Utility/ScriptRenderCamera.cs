/*
 * Renders the assigned Camera by hand once every frame from Update.
 */
using UnityEngine;

public class ScriptRenderCamera : MonoBehaviour
{
    [SerializeField]
    private Camera c;

    private void Update()
    {
        c.Render();
    }
}
