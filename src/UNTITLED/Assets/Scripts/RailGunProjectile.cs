/*
 * Scales damage by a falloff curve sampled at the hit part's center-of-mass distance along the
 * barrel's forward axis.
 */
using UnityEngine;

public class RailGunProjectile : projectile
{
    public override int GetDamage(shipPart sp)
    {
        Vector3 diff = sp.transform.rotation * sp.localCenterOfMass + sp.transform.position - c.barrel.transform.position;
        Vector3 normed = c.barrel.transform.forward;
        float dot = Vector3.Dot(diff, normed);

        dot = damageFalloff.Evaluate(dot);

        return (int)(damage * dot);
    }
}
