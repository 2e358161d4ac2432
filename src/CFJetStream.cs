/*
 * Registers a jet stream in every map cell its beam crosses, lays a flat marker sprite under it,
 * and pushes ships along its forward axis. Initialize sets the length, force direction, trail
 * lifetime and cell registration; FixedUpdate then runs each physics step. FixedUpdate toggles the
 * trail by the local player's distance to the axis, then passes tracked ships to
 * ApplyPhysicsEffect. The cell enter and exit overrides keep the tracked ship list. FixedUpdate
 * stores the world-to-local matrix in a shared field that ApplyPhysicsEffect reads, so it must run
 * first.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class CFJetStream : CellFeature
{
    [SerializeField] ParticleSystem ps;
    ParticleSystem.MainModule psmm;
    ParticleSystem.TrailModule pstm;
    float length = 1000;

    float maxSpeed = 30;
    float power = 9;
    float centeringPower = -0.01f;
    float radius = 30;
    Vector3 force;
    List<shipManager> shipRBs = new List<shipManager>();

    Transform player;

    /// <summary>
    /// Scratch values shared between FixedUpdate and ApplyPhysicsEffect; p is only valid after
    /// FixedUpdate has assigned it in the current step.
    /// </summary>
    Matrix4x4 p;
    Vector3 v;
    float d;

    void Start()
    {
        // Without a CellManager the feature cannot register in cells, so the whole object is
        // switched off.
        if(!CellManager.cellManager)
            gameObject.SetActive(false);
    }

    public float GetLength()
    {
       return ps.main.startLifetimeMultiplier * 60 ;
    }

    protected override void Initialize()
    {
        base.Initialize();
        transform.parent = null;

        //Obtain length
        psmm = ps.main;
        // Length is lifetime times 60, so a lifetime multiplier of 10 gives 600, then 610 after
        // the extra 10.
        length = (psmm.startLifetimeMultiplier * 60);
        length += 10; //Push it a little past the end.
        force = transform.forward;

        pstm = ps.trails;
        // Trail lifetime shrinks as the stream grows: a length of 610 gives 0.1 / 610 * 1000 ≈
        // 0.164.
        pstm.lifetimeMultiplier = 0.1f / length * 1000;

        //Obtain Cells it spans across
        Vector2Int cStart = CellManager.cellManager.GetCellOfPosition(transform.position);
        // Covers every cell in the rectangle from the start cell to the end cell, inclusive. Sign
        // flips the step for negative deltas; a zero delta gives Sign 0, so that axis runs once on
        // the start cell.
        Vector2Int deltaCells = CellManager.cellManager.GetCellOfPosition(transform.position + transform.forward * length) - cStart;
        Vector2Int cellIterator = Vector2Int.zero;

        GameObject marker = Instantiate(CellManager.cellManager.jetStreamMarkerPrefab);
        marker.transform.position = transform.position + Vector3.down * 150;
        marker.transform.rotation = transform.rotation;

        // Subtracting the extra 10 centres the marker on the visible length; the 90 degree X
        // rotation lays the sprite flat.
        marker.transform.position += transform.forward * (length-10) / 2;
        marker.transform.Rotate(90, 0, 0);


        marker.GetComponent<SpriteRenderer>().size = new Vector2(2, (length - 100) / 100);
        for (int x = 0; x <= Mathf.Abs(deltaCells.x); x++)
        {
            for (int y = 0; y <= Mathf.Abs(deltaCells.y); y++)
            {
                cellIterator.x = cStart.x + (x * System.Math.Sign(deltaCells.x));
                cellIterator.y = cStart.y + (y * System.Math.Sign(deltaCells.y));

                // Cells off the map are skipped, and the Contains check stops double registration.
                if (CellManager.CellOnMap(cellIterator) && !CellManager.cellManager.cellPropsGrid[cellIterator.x, cellIterator.y].cellFeatures.Contains(this))
                {
                    CellManager.cellManager.cellPropsGrid[cellIterator.x, cellIterator.y].cellFeatures.Add(this);
                }
            }
        }

        if (!NetworkClient.active && GMData.GMDataScript.GameMode != GameModesData.GameModes.sand)
        {
            // With no active network client and a mode other than sand, the particle system is
            // removed and FixedUpdate stops, so no push is applied.
            Destroy(ps);
            enabled = false;
        }
    }
    void OnDrawGizmos()
    {
        Gizmos.color = Color.blue;
        Gizmos.DrawRay(transform.position, transform.forward * GetLength());
    }

    public override void ShipEnteredCell(shipManager sm)
    {
        base.ShipEnteredCell(sm);
        shipRBs.Add(sm);
    }

    public override void ShipExitedCell(shipManager sm)
    {
        base.ShipExitedCell(sm);

        shipRBs.Remove(sm);
    }

    void FixedUpdate()
    {
        //Toggle the trail effect depending on the local player's distance to the jet stream axis.
        if(playercontrol.localPC)
        {
            //Quickly Reject to prevent unnecessary computations

            if (pstm.enabled)
            {
                // Projects the player onto the axis clamped to [0, length], then compares the
                // squared distance against 1.44E+06, which is 1200 squared.
                v = transform.InverseTransformPoint(playercontrol.localPC.transform.position);
                v.x = 0;
                v.y = 0;
                v.z = Mathf.Clamp(v.z, 0, length);
                v = transform.TransformPoint(v);

                if ((v - playercontrol.localPC.transform.position).sqrMagnitude > 1.44E+06f)
                {
                    pstm.enabled = false;
                }
            }
            else
            {
                v = transform.InverseTransformPoint(playercontrol.localPC.transform.position);
                v.x = 0;
                v.y = 0;
                v.z = Mathf.Clamp(v.z, 0, length);
                v = transform.TransformPoint(v);

                if ((v - playercontrol.localPC.transform.position).sqrMagnitude < 1.44E+06f)
                {
                    pstm.enabled = true;
                }
            }
        }
        // shipsInCell comes from the base class; with none present there is nothing to push.
        if (shipsInCell < 1)
            return;

        //Track ships in jet stream, apply direction force, and distance centering force.

        p = transform.worldToLocalMatrix;

            foreach (shipManager c in shipRBs)
            {
                // Only ships whose qualityLevel is below 3 receive the push.
                if(c.qualityLevel < 3)
                    ApplyPhysicsEffect(c.rb);
            }
    }
        
        public override void ApplyPhysicsEffect(Rigidbody rb)
        {
        v = p.MultiplyPoint(rb.transform.position);
        // Ships slightly behind the origin, down to -10 on the local axis, are still affected.
        if (v.z > -10 & v.z < length)
        {
            v.z = 0;
            d = v.magnitude;
            if (d < radius)
            {
                // The falloff is full inside 5/6 of the radius: with radius 30, d = 27 gives
                // (3/30)*6 = 0.6, and d ≤ 25 clamps to 1. Multiplying by mass makes the
                // acceleration independent of mass.
                d = Mathf.Clamp01((radius - d) / radius * 6) * rb.mass;
                // The push fades as forward speed nears maxSpeed: at 10 along force it is 9 * 20 =
                // 180 per unit of falloff, and at 30 or more it is zero.
                rb.AddForce(force * (power * Mathf.Max(maxSpeed - Vector3.Dot(rb.velocity, force), 0) * d));
                // centeringPower is negative, so this pulls the ship toward the axis in proportion
                // to its local offset.
                rb.AddForce(transform.TransformDirection(d * centeringPower * v));
            }
        }
    }
}
