/*
 * Marks a candidate ship spawn holding a spawn list, drawn in the editor as a blue sphere.
 */
using UnityEngine;

public class PotentialShipSpawnPoint : MonoBehaviour
{
    public ShipSpawnList spawnList; 

    void OnDrawGizmos()
    {
        Gizmos.color = Color.blue;
        Gizmos.DrawSphere(transform.position, 10f);
    }
}
