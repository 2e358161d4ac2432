/*
 * Each frame, aims at target with upTransform's up and stretches local Z scale to the distance,
 * keeping X and Y at one.
 */
using UnityEngine;

public class LookAtAndStretchTo : MonoBehaviour
{
	[SerializeField] Transform target;
	[SerializeField] Transform upTransform;
	Vector3 scale = Vector3.one;
	void Update()
	{
		float distance = (target.position - transform.position).magnitude;
		transform.LookAt(target, upTransform.up);
		scale.z = distance;
		transform.localScale = scale;
	}
}
