/*
 * Tracks what a build preview cube overlaps. Trigger contact with any collider not on layer 13
 * sets the shared focus.isGhostcubeColliding flag, and FixedUpdate clears that flag each step
 * unless controlled is set. Entering or leaving layer 2 colliders updates the root part's
 * colliding state for this focus. Roots are remembered while that state is non-zero, so Hide,
 * Reveal and ResetCollisionCounter can reshade or reset them.
 */
using System.Collections.Generic;
using UnityEngine;

public class ghostcube : MonoBehaviour
{
    //Collision Statistics
    public bool onValidConnectionSurface;
    public bool currentlyNotColliding;
    public bool gridLocationVacant;
    public bool controlled;
    public focus f;
    public bool hidden;

    /// <summary>
    /// A HashSet, so a part touched through several child colliders is stored once.
    /// </summary>
    private HashSet<cubeProps> collidingRoots = new HashSet<cubeProps>();

    private void OnTriggerStay(Collider col)
    {
        // Layer 13 is ignored here, and any other layer counts as a collision for this step.
        if (col.gameObject.layer != 13)
            focus.isGhostcubeColliding = true;
    }

    public void ResetCollisionCounter()
    {
        // Destroyed roots are skipped by the null check. Each live root resets its state for this
        // focus before the set is emptied.
        foreach (cubeProps root in collidingRoots)
        {
            if (root)
                root.ResetGhostCubeColliding(f);
        }
        collidingRoots.Clear();
    }

    private void OnTriggerExit(Collider col)
    {
        if (col.gameObject.layer == 2)
        {
            // Uses the root object, so colliders on child pieces all report to the same part.
            this.PartExit(col.transform.root.gameObject);
        }
    }

    private void OnTriggerEnter(Collider col)
    {
        if (col.gameObject.layer == 2)
        {
            this.PartEnter(col.transform.root.gameObject);
        }
    }

    void PartEnter(GameObject part)
    {
        cubeProps cubeData = part.GetComponent<cubeProps>();
        if (!cubeData)
            return;

        // Checked before SetGhostCubeColliding, so only the first contact adds the root.
        if (cubeData.GetGhostCubeColliding() == 0)
            collidingRoots.Add(cubeData);

        cubeData.SetGhostCubeColliding(true, f);
    }

    void PartExit(GameObject part)
    {
        cubeProps cubeData = part.GetComponent<cubeProps>();
        if (!cubeData)
            return;

        cubeData.SetGhostCubeColliding(false, f);
        // Checked after SetGhostCubeColliding(false), so the root leaves the set only once its
        // count is back to zero.
        if (cubeData.GetGhostCubeColliding() == 0)
            collidingRoots.Remove(cubeData);
    }

    public void Hide()
    {
        // Shading of touched roots is recomputed only when hidden actually changes.
        if (!hidden)
        {
            hidden = true;
            foreach (cubeProps cubeData in collidingRoots)
            {
                if (cubeData)
                {
                    cubeData.DetermineShade(f);
                }
            }
        }
    }
    public void Reveal()
    {
        if (hidden)
        {
            hidden = false;
            foreach (cubeProps cubeData in collidingRoots)
            {
                if (cubeData)
                {
                    cubeData.DetermineShade(f);
                }
            }
        }
    }

    private void FixedUpdate()
    {
        if (!controlled)
        {
            // When controlled is true, the flag is left untouched.
            focus.isGhostcubeColliding = false;
        }
    }
}
