using System;
using UnityEngine;

// Describes a map prefab: its rules for the lobby and the match, its size and its weather.
public class MapData : MonoBehaviour
{
    public enum Weather
    {
        None,
        snowy,
        rainy
    }

    // A lighting preset (LightingPreset, GMData.SetInteriorLighting); no code reads its values, so it holds none.
    [Serializable]
    public class LightingData
    {
    }

    public int teams = 2;
    public int maxShipsPerTeam = 1;
    public int maxGlobalMass;
    public bool ffa;
    public bool lockLastTeam;
    public bool massBrackets;
    public bool balanceCrews;
    public bool captainInProgress;
    public bool allowWaterCraft;
    public bool allowLandships;
    public bool allowSiege;
    public bool allowForts;
    public bool allowEdgeExtraction;
    public float metersAcross;
    public Weather weather = Weather.None;
}
