/*
 * Adds a compass and map marker for this object to the HUD while it is enabled, tints that marker
 * by who controls the point, and removes it when disabled. ConfigureControlDisplay has an effect
 * only between OnEnable, which fetches the marker sprite, and OnDisable, which clears it.
 */
using UnityEngine;
using UnityEngine.UI;

public class DMCapturePoint : MonoBehaviour
{
    /// <summary>
    /// Stays -1 until OnEnable registers a marker, so OnDisable removes a marker only if one was
    /// added.
    /// </summary>
    private int markerIndex = -1;
    [SerializeField]
    private Color contestColor = Color.white;
    [SerializeField]
    private Color youControlColor = Color.blue;
    [SerializeField]
    private Color enemyControlColor = Color.red;
    private Image mapMarkerSprite;

    /// <summary>
    /// t of -1 means contested, 0 means you control it and 1 means the enemy does; any other value
    /// leaves the colour as it is.
    /// </summary>
    public void ConfigureControlDisplay(int t)
    {
        if (!mapMarkerSprite)
        {
            return;
        }
        switch (t)
        {
            case -1:
                mapMarkerSprite.color = contestColor;
                break;
            case 0:
                mapMarkerSprite.color = youControlColor;
                break;
            case 1:
                mapMarkerSprite.color = enemyControlColor;
                break;
            default:
                break;
        }
    }

    void OnEnable()
    {
        //Add marker at location
        UI_HUDManager.CompassMarker marker = new UI_HUDManager.CompassMarker(transform, 800, true);
        markerIndex = UI_HUDManager.HUDCanvas.AddCompassMarker(26, marker, string.Empty, true, true, true);
        mapMarkerSprite = UI_HUDManager.HUDCanvas.GetMarkerSprite(markerIndex);
        // Each new marker starts in the contested colour until ConfigureControlDisplay is called.
        mapMarkerSprite.color = contestColor;
    }

    void OnDisable()
    {
        //remove map marker
        if (markerIndex > -1)
        {
            UI_HUDManager.HUDCanvas.RemoveMarker(markerIndex);
            mapMarkerSprite = null;
        }
    }
}
