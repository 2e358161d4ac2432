/*
 * Drives a ragdoll body. Awake records each adjustable bone's pose relative to this transform and
 * detaches the rigidbodies, so OnEnable and OnDisable toggle them alongside this object.
 * ActivateClient shows the body unless it is out of bounds, pushes its parts outward and hides it
 * after a delay. Update and FixedUpdate keep deactivating it whenever any part strays out of
 * bounds or becomes NaN.
 */
using System;
using System.Collections;
using UnityEngine;

public class DeadBody : MonoBehaviour
{
	private void Awake()
	{
		// Poses are stored in this object's local space, so ResetAlignment can restore them
		// wherever the body has since moved or turned.
		this.originalPositions = new Vector3[this.adjustableBones.Length];
		this.originalRotations = new Quaternion[this.adjustableBones.Length];
		for (int i = 0; i < this.originalPositions.Length; i++)
		{
			this.originalPositions[i] = base.transform.InverseTransformPoint(this.adjustableBones[i].position);
			this.originalRotations[i] = Quaternion.Inverse(base.transform.rotation) * this.adjustableBones[i].rotation;
		}
		for (int j = 0; j < this.rigidbodies.Length; j++)
		{
			this.rigidbodies[j].maxDepenetrationVelocity = 10f;
			// Unparented rigidbodies no longer follow this object's active state, which is why
			// OnEnable and OnDisable set it by hand.
			this.rigidbodies[j].transform.parent = null;
		}
	}

	private void OnDisable()
	{
		for (int i = 0; i < this.rigidbodies.Length; i++)
		{
			this.rigidbodies[i].gameObject.SetActive(false);
		}
	}

	private void OnEnable()
	{
		for (int i = 0; i < this.rigidbodies.Length; i++)
		{
			this.rigidbodies[i].gameObject.SetActive(true);
		}
	}

	private void Update()
	{
		if (base.transform.position.y < -100f)
		{
			base.gameObject.SetActive(false);
		}
		this.CheckToDisable();
	}

	private void FixedUpdate()
	{
		this.CheckToDisable();
	}

	private bool CheckToDisable()
	{
		Collider[] array = this.colliders;
		for (int i = 0; i < array.Length; i++)
		{
			Vector3 position = array[i].transform.position;
			// The limits are y in [-100, 1000] and x, z in [-2000, 2000], and NaN on any axis also
			// fails. For example, a collider at y = -150 deactivates the whole body and returns
			// true.
			if (position.y < -100f || position.y > 1000f || position.x > 2000f || position.x < -2000f || position.z > 2000f || position.z < -2000f || float.IsNaN(position.x) || float.IsNaN(position.y) || float.IsNaN(position.z))
			{
				Debug.Log("Had to disable distant body parts");
				base.gameObject.SetActive(false);
				return true;
			}
		}
		foreach (Rigidbody rigidbody in this.rigidbodies)
		{
			Vector3 position2 = rigidbody.transform.position;
			if (position2.y < -100f || position2.y > 1000f || position2.x > 2000f || position2.x < -2000f || position2.z > 2000f || position2.z < -2000f || float.IsNaN(position2.x) || float.IsNaN(position2.y) || float.IsNaN(position2.z))
			{
				Debug.Log("Had to disable distant body parts");
				base.gameObject.SetActive(false);
				return true;
			}
		}
		return false;
	}

	public void ResetAlignment()
	{
		for (int i = 0; i < this.originalPositions.Length; i++)
		{
			this.adjustableBones[i].transform.position = base.transform.TransformPoint(this.originalPositions[i]);
			this.adjustableBones[i].transform.rotation = base.transform.rotation * this.originalRotations[i];
		}
	}

	/// <summary>
	/// Bones are matched by index, so bones must not have more entries than adjustableBones.
	/// </summary>
	public void AlignToRig(Transform[] bones)
	{
		for (int i = 0; i < bones.Length; i++)
		{
			this.adjustableBones[i].transform.position = bones[i].transform.position;
			this.adjustableBones[i].transform.rotation = bones[i].transform.rotation;
		}
	}

	private void ExplodeBody()
	{
		// The first loop applies velocity changes opposite to each body's current velocity and
		// angular velocity. The outward force then points away from a spot half a unit below this
		// transform's position, and a random torque is added.
		for (int i = 0; i < this.rigidbodies.Length; i++)
		{
			this.rigidbodies[i].AddForce(-this.rigidbodies[i].velocity, ForceMode.VelocityChange);
			this.rigidbodies[i].AddRelativeTorque(-this.rigidbodies[i].angularVelocity, ForceMode.VelocityChange);
		}
		foreach (Rigidbody rigidbody in this.rigidbodies)
		{
			rigidbody.AddForce(80f * Vector3.Normalize(rigidbody.worldCenterOfMass - base.transform.position - Vector3.up * 0.5f));
			rigidbody.AddTorque(new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f)) * 50f);
		}
	}

	private IEnumerator HideBody()
	{
		// The body stays visible for 5 seconds when deadBodyCollisions is set, otherwise for 1
		// second.
		yield return new WaitForSeconds(DeadBody.deadBodyCollisions ? 5f : 1f);
		base.gameObject.SetActive(false);
	}

	public void ActivateClient()
	{
		// A failed bounds check has already deactivated the object, so no explosion or hide
		// coroutine starts.
		if (!this.CheckToDisable())
		{
			base.gameObject.SetActive(true);
		}
		else
		{
			return;
		}
		this.ExplodeBody();
		base.StartCoroutine(this.HideBody());
	}

	[SerializeField]
	private Rigidbody[] rigidbodies;

	private Vector3 zero = Vector3.zero;

	[SerializeField]
	private Transform[] adjustableBones;

	[SerializeField]
	private Collider[] colliders;

	public static bool deadBodyCollisions = true;

	private Vector3[] originalPositions;

	private Quaternion[] originalRotations;
}
