/*
 * Holds three textures and an integer position as a serialized asset made from the editor's create
 * menu.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Scriptable Objects/Atlas Customizer")]
public class AtlasEditor : ScriptableObject
{
    [SerializeField]
    private Texture2D colorAtlas;
    [SerializeField]
    private Texture2D specularAtlas;
    [SerializeField]
    private Texture2D highlighter;
    /// <summary>
    /// Stores whole-number x and y only.
    /// </summary>
    [SerializeField]
    private Vector2Int location;
}
