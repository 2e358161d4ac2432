/*
 * Passes particle hits to the owning projectile; only the authoritative copy finds the struck
 * object's root ship part and damages it.
 */
using System.Collections.Generic;
using UnityEngine;

public class ParticleProjectile : MonoBehaviour
{
    [SerializeField]
    private projectile p;

    private void OnParticleCollision(GameObject other)
    {
        if (!p.hasAuthority)
        {
            return;
        }

        shipPart rootPart = damageManager.GetRootPart(other);

        if (rootPart)
        {
            p.HandleDamagePartTargets(new HashSet<shipPart> { rootPart });
        }
    }
}
