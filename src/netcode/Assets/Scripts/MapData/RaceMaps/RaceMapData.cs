/*
 * Map data extended with an array of checkpoint positions for race maps.
 */
using UnityEngine;

public class RaceMapData : MapData {
    public Vector3[] checkpoints;
    
}
