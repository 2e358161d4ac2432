/*
 * Holds a cloud with high- and low-quality renderers, a root object to show or hide, and a
 * transform for placing it.
 */
using UnityEngine;

public class ECloud : MonoBehaviour
{
    private bool highQ = true;
    public Renderer lqCloud;
    public Renderer hqCloud;
    [SerializeField]
    private Transform t;
    public GameObject g;
    bool vis = false;
    public void ConfigureQuality(bool high)
    {
        // highQ starts true, so a first call with true changes nothing and the renderers keep
        // their scene settings.
        if(highQ != high)
        {
            highQ = high;
            hqCloud.enabled = high;
            lqCloud.enabled = !high;
        }
    }

    public void SetVisible(bool vis)
    {
        // The cached flag starts false, so a first call with false does not deactivate g.
        if(this.vis != vis)
        {
            this.vis = vis;
            g.SetActive(vis);
        }
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        t.SetPositionAndRotation(position, rotation);
    }
}
