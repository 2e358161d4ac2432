/*
 * Finds the child Terrain on load, in the editor as well as in play. On destruction it clears the
 * root CellData's references to the cloud containers, extra props and terrain, so they don't point
 * at destroyed objects.
 */
using UnityEngine;

[ExecuteInEditMode]
public class ExtraPropsLinker : MonoBehaviour
{
    public GameObject hqCloudContainer, lqCloudContainer;
    public Terrain terrain;
    private void Awake()
    {
        terrain = GetComponentInChildren<Terrain>();
    }

    private void OnDestroy()
    {
        CellData cd = transform.root.GetComponent<CellData>();
        if(cd)
        {
            cd.lc.hqCloudContainer = null;
            cd.lc.lqCloudContainer = null;
            cd.extraProps = null;
            cd.terrain = null;
        }
    }
}
