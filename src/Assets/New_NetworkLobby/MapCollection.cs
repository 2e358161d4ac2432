using System;
using UnityEngine;

// The map prefabs of one game mode (DMTeamManager.maps is indexed by game mode).
[Serializable]
public class MapCollection
{
    public GameObject[] maps;
}
