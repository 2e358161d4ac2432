/*
 * Holds a ship's part objects and a root node that is created with each instance.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Networking;

public class bottledShip
{
    public List<GameObject> parts = new List<GameObject>();

    public GameObject shipNode = new GameObject();
}
