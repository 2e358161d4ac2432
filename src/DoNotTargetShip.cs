/*
 * Marks the whole ship, through the root's ship manager, as excluded from auto-targeting.
 */
using UnityEngine;

public class DoNotTargetShip : MonoBehaviour
{
	private void Awake()
	{
		base.transform.root.GetComponent<shipManager>().doNotAutoTarget = true;
	}
}
