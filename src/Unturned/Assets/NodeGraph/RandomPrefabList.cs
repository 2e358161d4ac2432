/*
 * Spawns random prefab pieces. Each entry is rolled independently against its spawnChance, and
 * then one of its prefabs is picked uniformly. It draws from Unity's global generator, so a caller
 * that seeds that generator first gets repeatable results.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class RandomPrefabList : MonoBehaviour
{
    public DrawablePrefab[] prefabs;

    [Serializable]
    public class DrawablePrefab
    {
        public GameObject[] prefabs;
        public float spawnChance = 0.5f;
    }

    public List<GameObject> DrawFromList(Transform parent)
    {
        List<GameObject> spawnedGos = new List<GameObject>();

        foreach (DrawablePrefab dp in prefabs)
        {
            if (UnityEngine.Random.Range(0f, 1f) <= dp.spawnChance)
            {
                spawnedGos.Add(Instantiate(dp.prefabs[UnityEngine.Random.Range(0, dp.prefabs.Length)], parent));
            }
        }

        return spawnedGos;
    }
}
