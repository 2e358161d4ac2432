/*
 * Bends a two-bone arm so the hand reaches target, solving the shoulder angle with the law of
 * cosines and then applying three tuning offsets. elbowAngle twists the arm about the
 * shoulder-to-target line, while upperArmAngle and forearmAngle add rotation about each bone's own
 * X axis. FindAngles measures such offsets from the current pose with temporary dummy transforms
 * and logs them, and ModAngle nudges one offset by an integer step. Solve runs in each LateUpdate
 * while blend is above zero, and from OnValidate when autoSolve is set.
 */
using UnityEngine;

public class IKSolver : MonoBehaviour
{
	[SerializeField] Transform upperArm, lowerArm, hand;
	[SerializeField] public Transform target;
	[SerializeField] Transform localUp;
	[SerializeField] [Range(-360, 360)] float elbowAngle;
	[SerializeField] [Range(-360, 360)] float upperArmAngle;
	[SerializeField] [Range(-360, 360)] float forearmAngle;
	public float blend;

	[SerializeField] bool autoSolve = false;

	public void Solve()
	{
		if (!target)
		{
			return;
		}

		//Measure triangle
		float armA = (upperArm.position - lowerArm.position).magnitude;
		float armB = (lowerArm.position - hand.position).magnitude;
		float distance = (upperArm.position - target.position).magnitude;
		// Solving happens only when the target is nearer than the two bone lengths combined;
		// otherwise the pose is left alone and a message is logged in the editor.
		if (armB + armA > distance)
		{
			// The shoulder angle comes from the law of cosines: with both bones 1 and distance 1
			// the cosine is 0.5, which is 60 degrees, and the clamp keeps rounding from pushing
			// Acos outside its domain.
			float angle = Mathf.Acos(Mathf.Clamp((armB * armB - armA * armA - distance * distance) / (-2 * armA * distance), -1f, 1f));
			Vector3 toTargetVector = -upperArm.position + target.position;
			Vector3 elbowVector = toTargetVector;

			// Aims the upper arm at the target, turns it 90 degrees about its Y axis, twists it by
			// elbowAngle around the target line, then swings it by the solved angle.
			upperArm.LookAt(upperArm.position + elbowVector, localUp.up);
			upperArm.Rotate(0, 90, 0, Space.Self);
			upperArm.Rotate(toTargetVector, elbowAngle, Space.World);
			upperArm.Rotate(upperArmAngle, angle * Mathf.Rad2Deg, 0);

			// The forearm then aims straight from its own position at the target.
			lowerArm.LookAt(lowerArm.position + (target.position - lowerArm.position), localUp.up);

			lowerArm.Rotate(forearmAngle, 90, 0);

			//Stop hands
			hand.transform.rotation = target.transform.rotation;
		}
		else
		{
			if (Application.isEditor)
			{
				Debug.Log("too far");
			}
		}
	}

	public void FindAngles()
	{
		// The two dummies copy the arm's pose and stay in the scene, parented under upperArm, when
		// the method ends.
		Transform upperArmDummy = (new GameObject()).transform;
		upperArmDummy.name = "dummy";

		Transform forearmDummy = (new GameObject()).transform;
		forearmDummy.name = "dummy";

		forearmDummy.parent = upperArmDummy;

		upperArmDummy.position = upperArm.position;
		upperArmDummy.rotation = upperArm.rotation;

		forearmDummy.rotation = lowerArm.rotation;
		forearmDummy.position = lowerArm.position;

		float armA = (upperArm.position - lowerArm.position).magnitude;
		float armB = (lowerArm.position - hand.position).magnitude;
		float distance = (upperArm.position - hand.position).magnitude;

		float eAngle = 0;
		float uArmAngle = 0;
		float lArmAngle = 0;

		if (armB + armA > distance)
		{
			float angle = Mathf.Acos((armB * armB - armA * armA - distance * distance) / (-2 * armA * distance));
			Vector3 toTargetVector = -upperArm.position + hand.position;

			upperArmDummy.LookAt(upperArmDummy.position + toTargetVector, localUp.up);
			upperArmDummy.Rotate(0, 90, 0, Space.Self);
			upperArmDummy.Rotate(0, angle * Mathf.Rad2Deg, 0, Space.Self);

			Vector3 rightNoGo = Vector3.ProjectOnPlane(-upperArmDummy.right, toTargetVector).normalized;
			Vector3 rightActual = Vector3.ProjectOnPlane(-upperArm.right, toTargetVector).normalized;
			// Measured as the angle between the untwisted and actual right axes, each flattened
			// onto the plane across the target line.
			eAngle = -Vector3.Angle(rightNoGo, rightActual);
			Debug.Log("Elbow Angle: " + eAngle.ToString());

			upperArmDummy.LookAt(upperArmDummy.position + toTargetVector, localUp.up);
			upperArmDummy.Rotate(0, 90, 0, Space.Self);
			upperArmDummy.Rotate(toTargetVector, elbowAngle, Space.World);
			upperArmDummy.Rotate(0, angle * Mathf.Rad2Deg, 0, Space.Self);

			uArmAngle = Vector3.Angle(upperArmDummy.forward, upperArm.forward);
			Debug.Log("Upper Arm Angle: " + uArmAngle.ToString());
			upperArmDummy.Rotate(upperArmAngle, 0.0f, 0.0f);
			Debug.Log("Error: " + Quaternion.Angle(upperArmDummy.rotation, upperArm.rotation).ToString());

			forearmDummy.LookAt(lowerArm.position + (target.position - lowerArm.position), localUp.up);
			forearmDummy.Rotate(0, 90, 0, Space.Self);
			lArmAngle = Vector3.Angle(forearmDummy.forward, lowerArm.forward);
			forearmDummy.Rotate(forearmAngle, 0, 0);

			Debug.Log("Lower Arm Angle: " + lArmAngle.ToString());
		}
		else
		{
			Debug.Log("too far");
		}
		upperArmDummy.parent = upperArm;
	}

	public void ModAngle(int a, int m)
    {
		// Any a other than 0, 1 or 2 changes nothing.
		switch (a)
		{
			case 0:
				elbowAngle += m;
				break;
			case 1:
				upperArmAngle += m;
				break;
			case 2:
				forearmAngle += m;
				break;
		}
	}

	private void LateUpdate()
	{
		if (blend > 0.0f)
		{
			Solve();
		}
	}

	public void OnValidate()
	{
		if (autoSolve)
		{
			Solve();
		}
	}
}
