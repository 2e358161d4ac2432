/*
 * Holds the ship spawn entries set on this component in the Unity inspector.
 */
using UnityEngine;


public class ShipSpawnList : MonoBehaviour
{
    public CellData.ShipSpawn[] spawns;
}
