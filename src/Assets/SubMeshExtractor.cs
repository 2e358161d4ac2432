/*
 * When the component is added or reset in the editor, looks for a MeshCollider on this object and
 * logs when none is present.
 */
using UnityEngine;

public class SubMeshExtractor : MonoBehaviour {
    private void Reset() {
        MeshCollider mc = gameObject.GetComponent<MeshCollider>();
        if (!mc) {
            Debug.Log("No mc");
            return;
        }

        Mesh m = mc.sharedMesh;
    }
}
