using UnityEngine;

public class BlipHider : MonoBehaviour
{
	private void Awake()
	{
		shipManager componentInParent = base.transform.root.GetComponent<shipManager>();
		componentInParent.hideBlip = true;
		componentInParent.TryShowBlip();
	}
}
