/*
 * Hovering a crew-order or aggression button sets that value on the HUD, and leaving the button
 * sets it back to -1.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class SelectCrewOrder : MonoBehaviour, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler
{
	[SerializeField]
	private shipManager.CrewOrders order;

	[SerializeField]
	private shipManager.TargetingAggression targeting;

	/// <summary>
	/// True drives crew orders, false drives targeting aggression.
	/// </summary>
	[SerializeField]
	private bool mode = true;

	public void OnPointerEnter(PointerEventData eventData)
	{
		if (mode)
		{
			UI_HUDManager.HUDCanvas.SetCrewOrders((int)order);
		}
		else
		{
			UI_HUDManager.HUDCanvas.SetTargettingAggression((int)targeting);
		}
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		if (mode)
		{
			// Clears only when the HUD still holds this button's value, so leaving does not erase
			// a value set by another button.
			if (UI_HUDManager.HUDCanvas.lastIssuedOrder == (int)order)
			{
				UI_HUDManager.HUDCanvas.SetCrewOrders(-1);
			}
		}
		else if (UI_HUDManager.HUDCanvas.lastSetAggression == (int)targeting)
		{
			UI_HUDManager.HUDCanvas.SetTargettingAggression(-1);
		}
	}
}
