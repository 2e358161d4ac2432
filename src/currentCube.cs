using UnityEngine;

/// <summary>
/// Shows a small in-hand preview of the selected part. UpdateWand rebuilds the preview from a part
/// prefab, and SoftUpdateWand only re-applies position and rotation, so it does nothing until
/// UpdateWand has created a preview.
/// </summary>
public class currentCube : MonoBehaviour
{

    public GameObject subObj;
    [SerializeField] Transform bottomIndicator;

    public Animation a;

    //a has been updated, trigger an update of the wand
    public void UpdateWand(cubeProps cp, Transform tran)
    {
        Destroy(subObj);
        subObj = Instantiate(cp.gameObject, transform);
        subObj.transform.localScale = Vector3.one;
        // Strips connection faces and every collider so the preview cannot hit or trigger
        // anything.
        Destroy(subObj.GetComponent<cubeProps>().connectionFaces);
        Destroy(subObj.GetComponent<Collider>());
        foreach (Collider c in subObj.GetComponentsInChildren<Collider>())
        {
            Destroy(c);
        }
        // The preview's scale was just reset to one, so this is 0.2 times handScale; a handScale
        // of 1.5 gives 0.3.
        transform.localScale = 0.2f * subObj.transform.localScale * cp.handScale;
        subObj.transform.localRotation = Quaternion.identity;

        SoftUpdateWand(tran);
    }

    //just chnaged rotation
    public void SoftUpdateWand(Transform tran)
    {
        if (!subObj)
        {
            return;
        }
        // Offsets the copy by the negative of the reference transform's local position.
        subObj.transform.localPosition = -tran.localPosition;
        transform.localRotation = tran.localRotation;
        // Places the indicator 0.75 scaled units below; at scale 0.3 that is 0.225.
        bottomIndicator.transform.localPosition = Vector3.down * 0.75f * transform.localScale.x;
    }
}
