/*
 * Holds references to one terrain chunk's renderer, grass, trees, rocks and clouds.
 */
using UnityEngine;

public class CakeChunk : MonoBehaviour
{
    public Renderer r;
    public Vector3 worldPos;
    public GameObject grass;
    public GameObject trees;
    public MeshRenderer grassRend;
    public GameObject rocks, clouds;
    public bool hasGrass;

    private void Awake()
    {
        // Unity's bool conversion is true only if grassRend is assigned and not destroyed.
        hasGrass = grassRend;
    }
}
