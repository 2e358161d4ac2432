/*
 * Holds inspector-assigned spawn point objects and a player spawn object.
 */
using UnityEngine;

public class spawnManager : MonoBehaviour
{
    public GameObject[] spawnPoints;

    public GameObject playerSpawn;
}
