/*
 * Lets one tree object switch its own instance slot in a TreeInstanceCombine batch off and on.
 * Hide zeroes the slot, which collapses the instanced mesh to a point. Unhide rebuilds the slot
 * from the transforms between this object and the combine.
 */
using UnityEngine;

public class CombinedTree : MonoBehaviour
{
    public TreeInstanceCombine treeCombine;
    public int combineIndex = -1, matrixIndex = -1;
    public bool visible = true;


    public void Hide()
    {
        if (!visible || combineIndex < 0)
        {
            return;
        }
        visible = false;
        // Both arrays are zeroed because TreeInstanceCombine.Draw rebuilds finalMatrices from
        // matrices only when its position changes.
        treeCombine.treeSets[combineIndex].matrices[matrixIndex] = 
            treeCombine.treeSets[combineIndex].finalMatrices[matrixIndex] = Matrix4x4.zero;
    }
    public void Unhide()
    {
        if(visible || combineIndex < 0)
        {
            return;
        }
        visible = true;
        var localMatrix = Matrix4x4.identity;
        var transform = base.transform;
        // Prepends each ancestor's local TRS, which gives this object's pose relative to
        // treeCombine's transform.
        for (int ok = 0; transform != treeCombine.transform || ok > 1000; transform = transform.parent, ok++)
        {
            localMatrix = Matrix4x4.TRS(transform.localPosition, transform.localRotation, transform.localScale) * localMatrix;
        }
        treeCombine.treeSets[combineIndex].matrices[matrixIndex] = localMatrix;
        treeCombine.treeSets[combineIndex].finalMatrices[matrixIndex] = treeCombine.transform.localToWorldMatrix * localMatrix;
    }
}
