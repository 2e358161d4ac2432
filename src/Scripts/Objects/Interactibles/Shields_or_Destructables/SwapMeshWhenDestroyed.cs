/*
 * When this object's shipPart is disabled, swaps in a destroyed mesh and spawns an effect under
 * effectLocation that is removed after 5 seconds. It also exchanges colliders and destroys the
 * given subPart; each step runs only if its field is set.
 */
using UnityEngine;

public class SwapMeshWhenDestroyed : MonoBehaviour
{
    [SerializeField] MeshFilter mf;
    [SerializeField] Mesh newMesh;

    [SerializeField] GameObject destroyedEffect;
    [SerializeField] Transform effectLocation;
    [SerializeField] Collider baseCollider;
    [SerializeField] Collider newCollider;


    [SerializeField] subPart removeSubPart;
    void Start()
    {
        GetComponent<shipPart>().SubscribeDisable(SwapMesh);
        
    }
    void SwapMesh() {
        if (mf) {
            mf.sharedMesh = newMesh;
        }
        
        if (destroyedEffect) {
            Destroy(Instantiate(destroyedEffect, effectLocation),5f);
        }
        
        if (baseCollider) {
            baseCollider.enabled = false;
            // newCollider must be assigned whenever baseCollider is.
            newCollider.enabled = true;
        }
        if(removeSubPart)
            Destroy(removeSubPart);
    }
}
