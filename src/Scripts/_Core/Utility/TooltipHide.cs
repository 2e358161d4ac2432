/*
 * Lets all tooltip objects be shown or hidden at once through the static
 * ToggleAllToolTipsCallback. Each instance subscribes in Start and unsubscribes in OnDestroy.
 */
using UnityEngine;
using UnityEngine.UI;

public class TooltipHide : MonoBehaviour
{
    public delegate void ToggleAllToolTips(bool visible);

    public static ToggleAllToolTips ToggleAllToolTipsCallback;

    private void Start()
    {
        // A missing "tooltips" key reads as 0, so tooltips start hidden until the setting is
        // stored as 1 or more.
        if (PlayerPrefs.GetInt("tooltips") < 1)
        {
            this.gameObject.SetActive(false);
        }

        ToggleAllToolTipsCallback += Toggle;
    }

    private void Toggle(bool visible)
    {
        this.gameObject.SetActive(visible);
    }

    private void OnDestroy()
    {
        ToggleAllToolTipsCallback -= Toggle;
    }
}
