/*
 * Shows a health bar and number, either for the local player or for any value given by the caller.
 * Both init overloads cache the bar's RectTransform, the counter's Text and the bar's current
 * width, so one of them must run before updateBar or SetValue. The bar width is that stored width
 * times value over maximum, clamped to 0..1; for example 30 of 120 gives a quarter of it. Only
 * updateBar reads the local player and toggles damage overlays.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UI_playerHP : MonoBehaviour
{

	public GameObject hpBar, hpCounter;
	public GameObject[] damageOverlays;
	public int[] overlayThresholds;

	private playercontrol localPC;

	/// <summary>
	/// Bar width at init time, taken as the full-health width that every later resize scales from.
	/// </summary>
	private float startWidth;
	/// <summary>
	/// Maximum used only by SetValue; the player path reads hpMax from the hp module instead.
	/// </summary>
	private int max;

	[SerializeField] TextMeshProUGUI label;

	private Text counterText;
	private RectTransform barRect;


	//init for inside airship
	public void init()
	{

		this.gameObject.SetActive(true);
		localPC = playercontrol.localPC;
		barRect = hpBar.GetComponent<RectTransform>();
		counterText = hpCounter.GetComponent<Text>();
		startWidth = barRect.sizeDelta.x;
		updateBar();
	}

	//Init for other uses
	public void init(int value, int max, string label)
	{
		this.gameObject.SetActive(true);
		localPC = playercontrol.localPC;
		barRect = hpBar.GetComponent<RectTransform>();
		counterText = hpCounter.GetComponent<Text>();
		startWidth = barRect.sizeDelta.x;

		this.max = max;
		this.label.text = label;

		SetValue(value);
	}

	public void updateBar()
	{

		if (localPC != null)
		{
			counterText.text = localPC.hpModule.hp.ToString("0");
			Vector2 change = barRect.sizeDelta;
			change.x = startWidth * Mathf.Clamp01((float)localPC.hpModule.hp / localPC.hpModule.hpMax);
			barRect.sizeDelta = change;
			setOverlays(localPC.hpModule.hp);
		}
	}

	//Update hp without needing localPC
	public void SetValue(int v)
	{

		counterText.text = v.ToString("0");
		Vector2 change = barRect.sizeDelta;
		change.x = startWidth * Mathf.Clamp01((float)v / max);
		barRect.sizeDelta = change;

	}

	private void setOverlays(float hp)
	{
		for (int i = 0; i < damageOverlays.Length; i++)
		{
			// Overlay i is on while hp is below threshold i, so overlayThresholds must have at
			// least as many entries as damageOverlays.
			damageOverlays[i].SetActive(hp < overlayThresholds[i]);
		}
	}
}
