using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class ShipEnterableZone : MonoBehaviour
{
	private void OnTriggerEnter(Collider other)
	{
		shipManager component = other.transform.root.GetComponent<shipManager>();
		if (component)
		{
			this.action.Invoke(component);
		}
	}

	[SerializeField]
	private ShipEnterableZone.ShipEnteredEvent action;

	private Button b;

	[Serializable]
	public class ShipEnteredEvent : UnityEvent<shipManager>
	{
	}
}
