/*
 * Applies the preset's interior lighting and sets interior weather while a player is inside, with
 * a blackout fade on each transition.
 */
using UnityEngine;

public class LightingOverrideZone : EnterableZone
{
    private bool occupied;
    [SerializeField]
    private LightingPreset lightingPreset;
    public override void ZoneEntered(playercontrol pc)
    {
        UI_HUDManager.HUDCanvas.StartBlackout(1.179f);
        GMData.GMDataScript.SetInteriorLighting(lightingPreset.lightingData);
        GMData.GMDataScript.interiorWeather = true;
        occupied = true;
    }

    public override void ZoneExited(playercontrol pc)
    {
        UI_HUDManager.HUDCanvas.StartBlackout(1.179f);
        GMData.GMDataScript.interiorWeather = false;
        occupied = false;
    }

    /// <summary>
    /// If the zone is disabled while occupied, repeats the exit steps so interior weather does not
    /// stay on. occupied keeps this from running when nobody is inside.
    /// </summary>
    private void OnDisable()
    {
        if (occupied)
        {
            UI_HUDManager.HUDCanvas.StartBlackout(1.179f);
            GMData.GMDataScript.interiorWeather = false;
            occupied = false;
        }
    }
}
