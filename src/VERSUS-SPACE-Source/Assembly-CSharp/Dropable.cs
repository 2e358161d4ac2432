/*
 * Removes a networked object on the frame its parent transform is missing or inactive in the
 * hierarchy.
 */
using UnityEngine;
using UnityEngine.Networking;

public class Dropable : NetworkBehaviour
{
	public Transform parent;

	public GameObject placer;

	public bool locallyOwned;

	public void CheckIfParentAlive()
	{
		if (!parent || !parent.gameObject.activeInHierarchy)
		{
			UnityEngine.Object.Destroy(base.gameObject);
		}
	}

	public virtual void Update()
	{
		CheckIfParentAlive();
	}
}
