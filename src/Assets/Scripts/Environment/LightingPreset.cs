/*
 * Stores lighting settings as an asset that can be created from the editor menu.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "LightingPreset", menuName = "Lighting/Lighting Preset", order = 1)]
public class LightingPreset : ScriptableObject
{
    public MapData.LightingData lightingData;
}
