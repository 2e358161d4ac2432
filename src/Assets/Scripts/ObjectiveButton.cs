/*
 * Button row for one HUD compass marker: Init must run first to bind the marker, and ToggleHidden
 * then flips both the marker's visibility and this button's label.
 */
using UnityEngine;
using UnityEngine.UI;

public class ObjectiveButton : MonoBehaviour
{
    private UI_HUDManager.CompassMarker marker;
    [SerializeField]
    private Text buttonText;

    [SerializeField]
    public Button primaryButton;

    [SerializeField]
    public Button hideButton;

    private bool hidden = false;

    public void Init(UI_HUDManager.CompassMarker m)
    {
        marker = m;
    }

    public void ToggleHidden()
    {
        hidden = !hidden;
        marker.ToggleHidden();
        // The label names the action the next click will perform.
        buttonText.text = hidden ? "Show" : "Hide";
    }
}
