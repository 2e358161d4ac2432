/*
 * Pushes or pulls every ship rigidbody tracked in this cell along the line to this feature's
 * position, once per physics step. The force grows as a ship gets closer and its sign swings with
 * match time. Ships are added and removed as they enter and leave the cell, and FixedUpdate does
 * nothing while the inherited ship count is below one.
 */
using System.Collections.Generic;
using UnityEngine;

public class CFMagnet : CellFeature
{
    float magnetStrength = 0.0004f;
    float maxDistance = 125f;
    float period = 300f;
    List<Rigidbody> shipRBs = new List<Rigidbody>();

    Vector3 v;
    float d;

    protected override void Initialize()
    {
        base.Initialize();

        // Squared once so it can be compared with squared distance without a square root: 125
        // becomes 15625.
        maxDistance *= maxDistance;
        // Dividing by 2π makes Sin(matchTime / period) complete one full cycle every 300 units of
        // match time.
        period /= 6.2831855f;
    }

    public override void ShipEnteredCell(shipManager sm)
    {
        base.ShipEnteredCell(sm);
        shipRBs.Add(sm.rb);
    }
    public override void ShipExitedCell(shipManager sm)
    {
        base.ShipExitedCell(sm);

        shipRBs.Remove(sm.rb);
    }
    void FixedUpdate()
    {
        //Use AddForce to accelerate ships towards the center point, scaled by distance and oscillating over the match time.
        if (shipsInCell < 1)
            return;

        foreach (var r in shipRBs)
        {
            ApplyPhysicsEffect(r);
        }
    }

    public override void ApplyPhysicsEffect(Rigidbody rb)
    {
        if (rb && !rb.IsSleeping())
        {
            v = transform.position - rb.position;
            d = Vector3.SqrMagnitude(v);
            // The strength is maxDistance² minus distance², clamped at zero. A ship 100 away gets
            // 0.0004 × (15625 − 10000) = 2.25, and one beyond 125 gets nothing. A positive sine
            // pulls the ship toward the centre and a negative one pushes it away. Acceleration
            // mode ignores mass.
            rb.AddForce(magnetStrength * Mathf.Clamp(maxDistance - d, 0, Mathf.Infinity) * v.normalized * Mathf.Sin(GMData.GMDataScript.matchTime / period), ForceMode.Acceleration);
        }
    }
}
