/*
 * When the part starts, overrides the engine running and engine destroyed audio clips of the ship
 * at this object's root, and a clip left empty keeps the ship's existing sound.
 */
using UnityEngine;

public class ShipAssetSwap : MonoBehaviour
{
	private void Start()
	{
		shipManager ship = base.transform.root.GetComponent<shipManager>();
		if (this.engineAudio != null)
		{
			ship.engineHuff.clip = this.engineAudio;
		}
		if (this.engineDestroyedAudio != null)
		{
			ship.engineDestroyedSound.clip = this.engineDestroyedAudio;
		}
	}

	[SerializeField]
	private AudioClip engineAudio;

	[SerializeField]
	private AudioClip engineDestroyedAudio;
}
