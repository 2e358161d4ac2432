/*
 * Base for cell features: Awake registers it with the CellData on its root, and the cell drives
 * one-time initialization, enter/exit and physics hooks that subclasses override.
 */
using UnityEngine;
public class CellFeature : MonoBehaviour
{
    protected int shipsInCell;
    private bool initialized;

    protected virtual void Awake()
    {
        transform.root.GetComponent<CellData>().cellFeatures.Add(this);
    }

    public void InitializeFeature()
    {
        // Repeat calls are ignored, so Initialize runs once.
        if (initialized) return;
        initialized = true;
        Initialize();
    }

    protected virtual void Initialize()
    {

    }

    public virtual void PlayerEnteredCell(playerHP php)
    {

    }

    public virtual void PlayerExitedCell(playerHP php)
    {
        
    }

    public virtual void ShipEnteredCell(shipManager sm)
    {
        shipsInCell++;
    }

    public virtual void ShipExitedCell(shipManager sm)
    {
        shipsInCell--;
    }

    public virtual void ApplyPhysicsEffect(Rigidbody rb)
    {
        
    }
}
