/*
 * Holds four public GameObject fields that Unity serializes; it has no behaviour.
 */
using UnityEngine;

public class waterManager : MonoBehaviour
{
    public GameObject splash;
    public GameObject splashout;
    public GameObject submerge;
    public GameObject emerge;
}
