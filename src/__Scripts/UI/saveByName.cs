/*
 * Defines a component whose Start and Update methods have empty bodies.
 */
using UnityEngine;

public class saveByName : MonoBehaviour
{
    void Start()
    {
    }
    void Update()
    {
    }
}
