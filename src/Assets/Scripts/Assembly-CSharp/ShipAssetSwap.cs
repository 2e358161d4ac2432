using UnityEngine;

public class ShipAssetSwap : MonoBehaviour
{
	private void Start()
	{
		shipManager component = base.transform.root.GetComponent<shipManager>();
		if (this.engineAudio != null)
		{
			component.engineHuff.clip = this.engineAudio;
		}
		if (this.engineDestroyedAudio != null)
		{
			component.engineDestroyedSound.clip = this.engineDestroyedAudio;
		}
	}

	[SerializeField]
	private AudioClip engineAudio;

	[SerializeField]
	private AudioClip engineDestroyedAudio;
}
