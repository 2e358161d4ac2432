/*
 * Collects every pseudoTree below it, inactive ones included, and numbers them 0, 1, 2 in array
 * order. Each tree also gets its active CombinedTree children.
 */
using UnityEngine;
using System;

public class LayerCake : MonoBehaviour
{
    public Transform treeContainer;
    public pseudoTree[] AllTrees;
    [NonSerialized] public GameObject hqCloudContainer, lqCloudContainer;
    
    public void GetTrees()
    {
        AllTrees = GetComponentsInChildren<pseudoTree>(true);
        int id = 0;
        foreach(pseudoTree pst in AllTrees)
        {
            // The ID equals the tree's index in AllTrees, and pseudoTree sends it with the cell
            // location in CmdDamageTree.
            pst.treeID = id;
            pst.combines = pst.GetComponentsInChildren<CombinedTree>();
            ++id;
        }
    }
}
