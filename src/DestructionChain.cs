/*
 * Instantly kills this object's ship part whenever the assigned parent part reports being
 * disabled.
 */
using UnityEngine;

public class DestructionChain : MonoBehaviour
{
	[SerializeField]
	private shipPart parentPart;

	private void Awake()
	{
		parentPart.SubscribeDisable(PartDestroyed);
	}

	private void PartDestroyed()
	{
		damageManager.instantKillPart(GetComponent<shipPart>());
	}
}
