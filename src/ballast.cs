/*
 * Vertical thruster part that adds its lift to the ship's ballast thrust total and its list of
 * vertical thrust parts. Each GetThrust call turns the ship's vertical lift input into a force
 * along the ship's up axis, scaled by effectiveness. The part draws pressure while its power is
 * nonzero. A part marked mustBeSumberged produces no thrust above sea level.
 */
using UnityEngine;


public class ballast : MonoBehaviour
{
	public shipPart partData;

	public int lift;

	private shipManager ship;

	[SerializeField]
	private int pressureDraw;

	public float power;

	public Vector3 thrust;

	private Vector3 limitedThrust;

	public Vector3 localThrustLocation;

	[SerializeField]
	private bool mustBeSumberged;

	public bool inv;

	private void Awake()
	{
		partData = GetComponent<shipPart>();
		partData.initialize += initProps;
		partData.SubscribeDisableRebuild(DisableSelf, ReinstateSelf);
	}

	private void GetPressureDraw(ref int draw)
	{
		draw += pressureDraw * ((power != 0f) ? 1 : 0);
	}

	public void initProps()
	{
		ship = partData.sm;
		ship.SubscribeDraw(GetPressureDraw);
		ship.sProps.uThrustParts.Add(this);
		ship.sProps.ballastThrust += lift;
		localThrustLocation = base.transform.localPosition + base.transform.localRotation * partData.props.COMOff;
	}

	public void GetThrust()
	{
		if (mustBeSumberged)
		{
			Vector3 position = base.transform.TransformPoint(partData.props.COMOff);
			if (GMData.GMDataScript.GetAboveSeaLevel(position))
			{
				power = 0f;
				thrust = Vector3.zero;
				return;
			}
		}
		power = ship.uLift * (ship.GetWeaponGroup(partData.groupNum) ? 1 : 0) * (inv ? (-1f) : 1f);
		thrust = ship.localUp * (lift * power * partData.effectiveness);
		ship.totalRelativeRawForce += thrust;
		Vector3 pointVelocity = ship.transform.rotation * ship.GetLocalPointVelocity(localThrustLocation - ship.rb.centerOfMass);
		// The force is multiplied by 20 minus the thrust point's upward velocity times the sign of
		// the power. Pushing up while rising at 5 gives a factor of 15, so thrust eases as speed
		// builds in its direction.
		thrust *= 20f - pointVelocity.y * Mathf.Sign(power);
	}

	public void DisableSelf()
	{
		ship.UnsubscribeDraw(GetPressureDraw);
		ship.sProps.uThrustParts.Remove(this);
		ship.sProps.ballastThrust -= lift;
	}

	public void ReinstateSelf()
	{
		ship.SubscribeDraw(GetPressureDraw);
		ship.sProps.uThrustParts.Add(this);
		ship.sProps.ballastThrust += lift;
	}
}
