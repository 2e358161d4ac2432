/*
 * When a trigger on a ship's ram touches another physics body's ship part, the component measures
 * the closing velocity at the ram in its own local frame and scores it against every damage
 * profile, keeping the strongest. That score, multiplied by the ship's mass, plus the profile's
 * flat bonus and clamped by the ship manager, becomes the damage. A hit worth more than 1 plays
 * sound and particles and sets the ship's ramming cooldown, and only the authoritative side sends
 * the damage. Each part is struck once until ResetHitParts clears the set; Start registers the ram
 * in the ship's rams list.
 */
using System.Collections.Generic;
using UnityEngine;

public class Ram : MonoBehaviour
{
    private shipManager sm;
    private Rigidbody rb;
    /// <summary>
    /// Holds the damage from the latest qualifying hit; DealDamage reads it, so it must be set
    /// before DealDamage runs.
    /// </summary>
    public float speedInDamage;
    public int armorPenetration = 100;
    /// <summary>
    /// Parts already hit by this ram; HashSet.Add returns false for a duplicate, which blocks a
    /// second hit.
    /// </summary>
    HashSet<shipPart> hitParts = new HashSet<shipPart>();
    [SerializeField] projectile p;
    /// <summary>
    /// Local axis whose velocity component, taken as an absolute value, is subtracted from every
    /// profile's score.
    /// </summary>
    [SerializeField] Vector3 noDamageDirection;
    [System.Serializable]
    public class RamDamageProfile
    {
        public int freeDamage;
        /// <summary>
        /// Subtracted once it is exceeded, so damage starts from zero at the threshold rather than
        /// jumping.
        /// </summary>
        public float velocityThreshhold;
        public float momentumMultiplier;
        public Vector3 ramDirection; // front-most point should have magnitude 1
        public ParticleSystem ps;
    }
    [SerializeField] RamDamageProfile[] damageProfiles;

    private void Start()
    {
        // The ship's root must carry a shipManager; rb comes from it, so velocity and mass are
        // those of the whole ship.
        sm = transform.root.GetComponent<shipManager>();
        rb = sm.rb;
        sm.sProps.rams.Add(this);
    }
    public void ResetHitParts()
    {
        hitParts.Clear();
    }

    private void DealDamage(shipPart target)
    {
        // speedInDamage is truncated to int before the target's damage reduction and this ram's
        // armor penetration are applied.
        int damage = damageManager.ApplyDamageReduction((int)speedInDamage, armorPenetration, target.props.damageReductionPercent, 1);

        // With a local player controller, AI ships send through auxiliary commands and others
        // through the player's commands; without one, the damage goes straight to commands.cmds.
        if (playercontrol.localPC)
        {
            if (sm.isAI)
            {
                playercontrol.localPC.cmds.auxiliaryCommands.DamagePartWithProjectile(target, damage, p, true);
            }
            else
            {
                playercontrol.localPC.cmds.DamagePartWithProjectile(target, damage, p, true);
            }
        }
        else
        {
            commands.cmds.DamagePart(target, damage);
        }
    }

    private void OnTriggerEnter(Collider col)
    {
        // Colliders on the ram's own ship are skipped only when qualityLevel is below 2.
        if (sm.transform == col.transform.root && sm.qualityLevel < 2)
        {
            return;
        }

        // Subtracting the other body's velocity at the same point gives the closing velocity: own
        // forward 10 and target forward 4 leaves 6.
        Vector3 localVelocity = transform.InverseTransformDirection(rb.GetPointVelocity(transform.position));

        Rigidbody otherRb = col.attachedRigidbody;

        shipPart part;
        if (otherRb != null)
        {
            localVelocity -= transform.InverseTransformDirection(otherRb.GetPointVelocity(transform.position));
            part = col.GetComponent<shipPart>();
            // A hit on a subPart is credited to its root part.
            if (col.GetComponent<subPart>())
            {
                part = col.GetComponent<subPart>().rootPart.GetComponent<shipPart>();
            }

        }
        else return;

        if (!part) return;
        // Don't do work if this ram has hit a part in the last physics frame

        if (!hitParts.Add(part)) return;

        float momentum = 0;

        float momentumStrongestHit = 0;

        RamDamageProfile damageProfileUsed = null;

        // Example: localVelocity (0,0,12), ramDirection (0,0,1), noDamageDirection (1,0,0) gives
        // 12; threshold 5 leaves 7; multiplier 2 gives 14. A profile must score above 0 to win,
        // and on a tie the earlier profile stays.
        foreach (RamDamageProfile profile in damageProfiles)
        {
            momentum = Vector3.Dot(localVelocity, profile.ramDirection);

            momentum -= Mathf.Abs(Vector3.Dot(localVelocity, noDamageDirection));

            if (momentum > profile.velocityThreshhold)
            {
                momentum -= profile.velocityThreshhold;
                momentum *= profile.momentumMultiplier;
                if (momentum > momentumStrongestHit)
                {
                    momentumStrongestHit = momentum;
                    damageProfileUsed = profile;
                }
            }
        }

        if (damageProfileUsed == null) return;

        // Continuing the example, mass 50 gives 700, and freeDamage 20 makes 720 before the clamp.
        speedInDamage = momentumStrongestHit * rb.mass;

        speedInDamage += damageProfileUsed.freeDamage;

        speedInDamage = sm.ClampRamDamage(speedInDamage);
        if (speedInDamage > 1) // check for less than one to stop sound when brakes are applied
        {
            if (!aud.isPlaying)
            {
                aud.Play();
            }

            if (damageProfileUsed.ps && !damageProfileUsed.ps.isPlaying)
            {
                damageProfileUsed.ps.Play();
            }

            // The cooldown is set for every hit over 1, including on sides without authority.
            sm.rammingCD = 10f;
            if (sm.HasAuthority())
            {
                DealDamage(part);
            }
        }
    }

    public AudioSource aud;
}
