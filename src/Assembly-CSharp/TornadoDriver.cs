/*
 * Drives a tornado along a looping path and pushes rigidbodies caught in its funnel. It registers
 * with the world cell where its ship part's ship sits once that ship is finished. Update places
 * the funnel from either its own clock or the shared match time. FixedUpdate and
 * ApplyPhysicsEffect both feed ApplyForce, which adds spin, lift and radial force with a radial
 * falloff.
 */
using System.Collections.Generic;
using UnityEngine;

public class TornadoDriver : CellFeature
{
	protected override void Awake()
	{
		this.sp.initialize += this.Init;
		// The renderer's local bounds are widened five times in x and z, so the culling box covers
		// the wider area.
		Bounds localBounds = this.mr.localBounds;
		Vector3 size = localBounds.size;
		size.x *= 5f;
		size.z *= 5f;
		localBounds.size = size;
		this.mr.localBounds = localBounds;
	}

	private void Init()
	{
		// If the ship is not finished, registration waits for its finalize callback; otherwise it
		// happens at once.
		if (!this.sp.sm.IsDone())
		{
			this.sp.sm.SubscribeFinalize(this.ShipComplete);
			return;
		}
		this.ShipComplete();
	}

	private void ShipComplete()
	{
		// The tornado joins the cell's feature list so the cell can reach it; OnDestroy removes it
		// again.
		this.cell = CellManager.cellManager.GetCellDataSafe(CellManager.cellManager.GetCellOfPosition(this.sp.sm.transform.position));
		if (this.cell)
		{
			this.cell.cellFeatures.Add(this);
		}
	}

	private void Update()
	{
		if (this.autodriven)
		{
			this.t += Time.deltaTime;
		}
		else
		{
			// Driving from the match time instead of a local clock gives the same position on
			// every machine that shares that time.
			this.t = GMData.GMDataScript.matchTime;
		}
		// A Lissajous path: with multiplier 2 and ratio 2, x repeats each second and z every half
		// second, both scaled by maxDisplacement around the anchor.
		this.localPosition.Set(Mathf.Sin(Mathf.PI * this.t * this.speedMultiplier), 0f, Mathf.Cos(Mathf.PI * this.t * this.speedMultiplier * this.speedRatio));
		this.localPosition *= this.maxDisplacement;
		this.position = this.anchor.TransformPoint(this.localPosition);
		if (!this.autodriven)
		{
			this.position.y = GMData.GMDataScript.GetSeaLevel(this.position);
		}
		this.tornadoRoot.position = this.position;
	}

	private void FixedUpdate()
	{
		// Autodriven tornadoes push only through ApplyPhysicsEffect, never through this cell-wide
		// pass.
		if (this.autodriven)
		{
			return;
		}
		if (this.cell)
		{
			foreach (shipManager ship in this.cell.GetNearbyShips())
			{
				this.ApplyForce(ship.rb, ship.sProps.berth);
			}
		}
	}

	public override void ApplyPhysicsEffect(Rigidbody rb)
	{
		// Size 1 scales the final force by 1/15.
		this.ApplyForce(rb, 1f);
	}

	private void ApplyForce(Rigidbody rb, float size)
	{
		Vector3 samplePoint = rb.worldCenterOfMass;
		Vector3 toward = this.tornadoRoot.position;
		toward.y = samplePoint.y;
		// The sample point moves up to size units toward the funnel axis at its own height, so
		// larger ships feel the force as if nearer the center.
		samplePoint = Vector3.MoveTowards(samplePoint, toward, size);
		Vector3 offset = Vector3.Scale(samplePoint - toward, this.flattener);
		float falloff = offset.magnitude;
		// The reversed ends give 1 on the axis and 0 at radius or beyond.
		falloff = Mathf.InverseLerp(this.radius, 0f, falloff);
		float heightAbove = Vector3.Dot(samplePoint - this.tornadoRoot.position, Vector3.up);
		if (falloff > 0f & heightAbove > 0f & heightAbove < this.height)
		{
			falloff = this.radiusCurve.Evaluate(falloff);
			// Spin is horizontal and perpendicular to the offset; the third term acts along the
			// offset, pointing away from the axis when suckForce is positive.
			Vector3 force = Vector3.Cross(offset.normalized, Vector3.up) * falloff * this.spinForce;
			force += Vector3.up * this.liftForce * falloff;
			force += offset.normalized * falloff * this.suckForce;
			// Forces scale with size up to 15, so a berth of 7.5 receives half.
			rb.AddForceAtPosition(force * Mathf.Clamp01(size / 15f), samplePoint);
		}
	}

	private void OnDestroy()
	{
		if (this.cell)
		{
			this.cell.cellFeatures.Remove(this);
		}
	}

	[SerializeField]
	private float speedMultiplier = 2f;

	[SerializeField]
	private float speedRatio = 2f;

	[SerializeField]
	private float maxDisplacement = 300f;

	[SerializeField]
	private Transform tornadoRoot;

	[SerializeField]
	private Transform anchor;

	[SerializeField]
	private bool autodriven;

	/// <summary>
	/// Zeroes the vertical part so falloff uses horizontal distance only.
	/// </summary>
	private Vector3 flattener = new Vector3(1f, 0f, 1f);

	private float t;

	private Vector3 position;

	private Vector3 localPosition;

	[SerializeField]
	private shipPart sp;

	[SerializeField]
	private float spinForce;

	[SerializeField]
	private float liftForce;

	[SerializeField]
	private float radius;

	[SerializeField]
	private float height;

	[SerializeField]
	private float suckForce;

	[SerializeField]
	private AnimationCurve radiusCurve;

	[SerializeField]
	private AnimationCurve heightCurve;

	private CellData cell;

	[SerializeField]
	private MeshRenderer mr;
}
