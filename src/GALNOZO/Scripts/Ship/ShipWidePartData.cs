/*
 * Base class holding a shipManager between Create and CleanUp, with overridable update hooks.
 */
using UnityEngine;

public class ShipWidePartData
{
    public shipManager sm;
    public int id;

    public virtual void Create( shipManager sm )
    {
        this.sm = sm;
    }

    public virtual void Update() { }
    public virtual void FixedUpdate() { }

    public virtual void CleanUp()
    {
        this.sm = null;
    }
}
