/*
 * Draws batches of identical trees with GPU instancing instead of one renderer per tree. Each
 * InstancedTreeSet keeps instance matrices relative to the combine's transform, along with their
 * world versions. Draw is hooked to the render pipeline's per-camera callback and refreshes the
 * world matrices when the object has moved. It draws full meshes within 1200 units of the camera
 * and imposters beyond that. CombinedTree writes individual slots to hide or restore single trees.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
              
[ExecuteInEditMode]
public class TreeCombine : MonoBehaviour
{
}

[ExecuteInEditMode]
public class TreeInstanceCombine : MonoBehaviour
{
    [System.Serializable]
    public class PreInstancedTreeSet
    {
        public Mesh mesh;
        public Material[] materials;
        public int setSize;
        public List<Matrix4x4> matrices = new List<Matrix4x4>();
        public List<CombinedTree> combinedTrees = new List<CombinedTree>();
    }

    [System.Serializable]
    public class InstancedTreeSet
    {
        public Mesh mesh;
        public Material imposterMaterial;
        public Mesh imposterMesh;
        public Material[] materials;
        /// <summary>
        /// matrices are relative to the combine's transform, and finalMatrices hold the world
        /// matrices that are actually drawn.
        /// </summary>
        public Matrix4x4[] matrices, finalMatrices;
        /// <summary>
        /// Instances are drawn from the front of the arrays, and Graphics.DrawMeshInstanced takes
        /// at most 1023 per call.
        /// </summary>
        public int size;

        public void UpdateMatrices(Matrix4x4 localToWorld)
        {
            for (int i = 0; i < size; i++)
            {
                finalMatrices[i] = localToWorld * matrices[i];
            }
        }

        public void Render(Camera c)
        {
            for (int i = 0; i < materials.Length; i++)
            {
                // One call is made per submesh, with submesh i drawn using materials[i].
                Graphics.DrawMeshInstanced(mesh, i, materials[i], finalMatrices, size, null, UnityEngine.Rendering.ShadowCastingMode.On, true, 0, c);
            }
        }

        public void RenderImposter(Camera c)
        {
            Graphics.DrawMeshInstanced(imposterMesh, 0, imposterMaterial, finalMatrices, size, null, UnityEngine.Rendering.ShadowCastingMode.Off, true, 0, c);
        }
    }
    public InstancedTreeSet[] treeSets = new InstancedTreeSet[0];
    /// <summary>
    /// Position at the last matrix refresh. Only position is compared, so a change to rotation or
    /// scale alone doesn't trigger a refresh.
    /// </summary>
    private Vector3 lastPosition = new Vector3(0, 0, 123478);
    public MeshRenderer boundingBox;

    void Draw(UnityEngine.Rendering.ScriptableRenderContext context, Camera c)
    {
        // Renderer.isVisible reports whether any camera sees the bounding box, so the batch is
        // skipped only when none does.
        if (!boundingBox.isVisible)
        {
            return;
        }
        Vector3 thisPosition = transform.position;
        Vector3 direction = c.transform.position - thisPosition;
        float distance = direction.magnitude;
        if (thisPosition != lastPosition)
        {
            Matrix4x4 localToWorld = transform.localToWorldMatrix;
            lastPosition = thisPosition;
            if (distance < 1200f)
            {
                foreach (var treeSet in treeSets)
                {
                    treeSet.UpdateMatrices(localToWorld);
                    treeSet.Render(c);
                }
            }
            else
            {
                foreach (var treeSet in treeSets)
                {
                    treeSet.UpdateMatrices(localToWorld);
                    // Sets without an imposter material draw nothing at long range.
                    if (treeSet.imposterMaterial)
                    {
                        treeSet.RenderImposter(c);
                    }
                }
            }
        }
        else
        {

            if (distance < 1200f)
            {
                foreach (var treeSet in treeSets)
                {
                    treeSet.Render(c);
                }
            }
            else
            {
                foreach (var treeSet in treeSets)
                {
                    if (treeSet.imposterMaterial)
                    {
                        treeSet.RenderImposter(c);
                    }
                }
            }
        }
    }

    private void OnEnable()
    {
        // Removing first keeps a repeated OnEnable from subscribing Draw twice.
        UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering -= Draw;
        UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += Draw;
    }
    private void OnDisable()
    {
        UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering -= Draw;
    }
}
