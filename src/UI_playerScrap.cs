/*
 * Sizes a scrap bar and number from the local player's inventory, scaling the width stored at init
 * linearly so 20 scrap gives that width and 10 gives half; nothing happens when there is no local
 * player.
 */
using UnityEngine;
using UnityEngine.UI;

public class UI_playerScrap : MonoBehaviour
{
	public GameObject scrapBar, scrapCounter;
	private playercontrol localPC;

	private float startWidth;

	public void init()
	{
		this.gameObject.SetActive(true);
		localPC = playercontrol.localPC;
		startWidth = scrapBar.GetComponent<RectTransform>().sizeDelta.x;

		updateBar();
	}

	public void updateBar()
	{
		if (localPC != null)
		{
			scrapCounter.GetComponent<Text>().text = localPC.inventory.scrap.ToString("0.0");
			Vector2 change = scrapBar.GetComponent<RectTransform>().sizeDelta;
			change.x = startWidth * localPC.inventory.scrap / 20;
			scrapBar.GetComponent<RectTransform>().sizeDelta = change;
		}
	}
}
