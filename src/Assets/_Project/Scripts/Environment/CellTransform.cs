using UnityEngine;

// Floating origin: CellManager moves every registered transform by the shift when the centre cell changes;
// with centerOnPlayer it is kept over the player instead (and turned with the player's root if matchRotaiton).
public class CellTransform : MonoBehaviour
{
    public bool centerOnPlayer;
    public bool matchRotaiton;
    [HideInInspector]
    public Transform t;

    private void Awake()
    {
        t = transform;
    }

    private void Start()
    {
        if (!CellManager.cellManager)
        {
            return;
        }
        if (centerOnPlayer)
        {
            CellManager.cellManager.centerOnPlayerTransforms.Add(this);
        }
        else
        {
            CellManager.cellManager.AddToEmptyCellTransformSlot(this);
        }
    }

    private void OnDestroy()
    {
        if (!CellManager.cellManager)
        {
            return;
        }
        CellManager.cellManager.RemoveCellTransform(this);
        CellManager.cellManager.centerOnPlayerTransforms.Remove(this);
    }
}
