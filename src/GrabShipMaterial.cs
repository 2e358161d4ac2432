/*
 * Swaps this renderer's material for the shared part material held by the root ship manager.
 */
using UnityEngine;

public class GrabShipMaterial : MonoBehaviour
{
	private void Start()
	{
		GetComponent<Renderer>().material = base.transform.root.GetComponent<shipManager>().universalPartMaterial;
	}
}
