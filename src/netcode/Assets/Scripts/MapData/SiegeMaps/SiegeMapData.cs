/*
 * Siege map data holding enemy waves; each wave has messages, a down time and per-enemy arrays of
 * spawns, rotations, ship assets, cleanup flags and teams.
 */
using UnityEngine;

public class SiegeMapData : MapData {
    [System.Serializable]
    public class Wave
    {
        public string waveMessage;
        public string waveCompleteMessage;
        public float downTime;
        public Vector3[] enemySpawns;
        public float[] enemyRotation;
        public TextAsset[] enemyShips;
        public bool[] doNotCleanUp;
        public int[] team;
    }

    public Wave[] waves;
}
