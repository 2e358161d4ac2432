/*
 * Serializable wrapper that lets a list of MeshRenderers be edited as one inspector field.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class RendererGroup
{
    public List<MeshRenderer> renderers = new List<MeshRenderer>();
}
