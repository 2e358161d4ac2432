/*
 * GerstnerDisplace inherits the displacement keyword toggling unchanged. MeshContainer caches a
 * mesh's vertex and normal arrays; Mesh getters return copies, so edits reach the mesh only when
 * Update writes them back.
 */
using UnityEngine;

namespace UnityStandardAssets.Water {
    [ExecuteInEditMode]
    [RequireComponent(typeof(WaterBase))]
    public class GerstnerDisplace : Displace {
    }
    public class MeshContainer {
        public Mesh mesh;
        public Vector3[] vertices;
        public Vector3[] normals;
        public MeshContainer(Mesh m) {
            mesh = m;
            vertices = m.vertices;
            normals = m.normals;

        }
        public void Update() {
            mesh.vertices = vertices;
            mesh.normals = normals;
        }
    }
}
