/*
 * Spawns an effect at this object's position and rotation when something enters its trigger, at
 * most once per cooldown.
 */
using UnityEngine;

public class EffectOnCollision : MonoBehaviour
{
    [SerializeField]
    private float cooldown = 0.25f;
    [SerializeField]
    private GameObject effect;

    private float timer = 0;

    private void Update()
    {
        timer += Time.deltaTime;
    }

    private void OnTriggerEnter(Collider other)
    {
        // The timer starts at 0, so the first effect needs more than 0.25 seconds after start.
        if (timer > cooldown)
        {
            timer = 0;
            GameObject newE = Instantiate(effect, transform.position, transform.rotation);
            // Parented to the other object, keeping its world pose, so it follows that object
            // until it is destroyed after 5 seconds.
            newE.transform.SetParent(other.transform, true);
            Destroy(newE, 5);
        }
    }
}
