/*
 * Adds bonus hit points to a ship part on initialization, but only when mounted facing sideways.
 */
using UnityEngine;

public class BroadsideBuff : MonoBehaviour
{
	[SerializeField]
	private Vector3 forwardDirection = Vector3.forward;

	[SerializeField]
	private int bonusHP = 600;

	private shipPart sp;

	private void Awake()
	{
		sp = GetComponent<shipPart>();
		sp.initialize += ApplyBuff;
	}

	private void ApplyBuff()
	{
		// Rotates the forward axis into parent space; a dot magnitude above 0.9 means pointing
		// within about 26 degrees of either side.
		if (Mathf.Abs(Vector3.Dot(base.transform.localRotation * forwardDirection, Vector3.right)) > 0.9f)
		{
			sp.hp += bonusHP;
			sp.props.maxHp += bonusHP;
		}
	}
}
