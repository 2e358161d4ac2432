/*
 * Marks the root ship's map blip as hidden on load and has the ship refresh its blip state.
 */
using UnityEngine;

public class BlipHider : MonoBehaviour
{
	private void Awake()
	{
		shipManager sm = base.transform.root.GetComponent<shipManager>();
		sm.hideBlip = true;
		sm.TryShowBlip();
	}
}
