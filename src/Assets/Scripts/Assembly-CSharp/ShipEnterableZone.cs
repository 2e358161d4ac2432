/*
 * When any collider enters this trigger, passes the ship on that collider's root object, if there
 * is one, to the event set up in the inspector.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class ShipEnterableZone : MonoBehaviour
{
	private void OnTriggerEnter(Collider other)
	{
		shipManager ship = other.transform.root.GetComponent<shipManager>();
		if (ship)
		{
			this.action.Invoke(ship);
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
