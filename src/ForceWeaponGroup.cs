/*
 * Sets the part's weapon group to the serialized value once the part initializes.
 */
using UnityEngine;

public class ForceWeaponGroup : MonoBehaviour
{
	[SerializeField]
	private int group;

	private void Awake()
	{
		shipPart sp = GetComponent<shipPart>();
		sp.initialize += delegate
		{
			sp.groupNum = group;
		};
	}
}
