/*
 * Plays a pooled hit effect: Detonate switches the object on, starts its particles and records the
 * hit point. Update then tracks the given parent and switches the object off once the particles
 * stop, so the same object can be detonated again.
 */
using UnityEngine;

public class ProjectileExplosion : MonoBehaviour
{
    [SerializeField] ParticleSystem ps;
    Transform followThis;
    Vector3 localPosition;

    public void Detonate(Vector3 p, Quaternion r, Transform parent)
    {
        gameObject.SetActive(true);
        ps.Play();

        transform.localPosition = p;
        followThis = parent;
        if (parent)
        {
            // The point is stored in the parent's local space so the effect can follow the parent
            // as it moves.
            localPosition = parent.InverseTransformPoint(p);
        } else
        {
            localPosition = p;
        }
    }

    void Update()
    {
        if (followThis)
        {
            transform.localPosition = followThis.TransformPoint(localPosition);
        }        

        // pool
        if (!ps.isPlaying)
        {
            gameObject.SetActive(false);
        }
    }
    private void Reset()
    {        
        ps = GetComponent<ParticleSystem>();
        transform.root.GetComponent<projectile>().hitPuff = this;
    }

    private void OnDestroy()
    {
        followThis = null;
        ps = null;
    }
}
