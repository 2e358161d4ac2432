/*
 * Moves a chain of worm segments so each trails the one before it at a fixed distance, and thins
 * its particle emission as the part loses health. Start detaches every segment after the first so
 * they move in world space, and because of that OnEnable and OnDisable switch them on and off by
 * hand. Damage events from the shipPart drive the emission rate.
 */
using UnityEngine;

public class Worm : MonoBehaviour
{

	[SerializeField] Transform[] segments;

	[SerializeField] float distanceBetweenSegments;

	[SerializeField] ParticleSystem[] particles;
	[SerializeField] shipPart sp;
	[SerializeField] fixedCannon fc;

	/// <summary>
	/// Emission multiplier of the first particle system, used as the full-health rate for all of
	/// them.
	/// </summary>
	float initialRate;

	bool skipStart = true;

	private void Start()
	{
		//divorce segments from parent
		for (int i = 1; i < segments.Length; i++)
		{
			segments[i].parent = null;
		}

		sp.SubscribeDamageEvent(OnDamage);

		if (particles.Length > 0)
		{
			initialRate = particles[0].emission.rateOverTimeMultiplier;
		}
	}

	void OnDamage(int damage)
	{
		// Rate runs from 30% of the initial rate at no health to 100% at full; at half health Lerp
		// gives 0.65.
		float rate = Mathf.Lerp(0.3f, 1f, sp.hpPercent()) * initialRate;
		ParticleSystem.EmissionModule em;

		foreach (ParticleSystem p in particles)
		{
			em = p.emission;
			em.rateOverTimeMultiplier = rate;
		}
	}

	private void Update()
	{
		Transform segment1;
		Transform segment2;
		for (int i = 0; i < segments.Length - 1; i++)
		{
			segment1 = segments[i];
			if (!segment1)
			{
				// A destroyed segment ends the chain for this frame, so the segments after it stay
				// where they are.
				return;
			}
			segment2 = segments[i + 1];
			// Keeps segment2 on its current bearing from segment1 but exactly
			// distanceBetweenSegments away.
			segment2.position = segment1.position + (segment2.position - segment1.position).normalized * distanceBetweenSegments;
			segment2.LookAt(segment1);
		}
	}

	private void OnDisable()
	{
		for (int i = 1; i < segments.Length; i++)
		{
			if (segments[i])
			{
				segments[i].gameObject.SetActive(false);
			}
		}
	}
	private void OnEnable()
	{
		for (int i = 1; i < segments.Length; i++)
		{
			if (segments[i])
			{
				segments[i].gameObject.SetActive(true);
			}
		}

		if (skipStart)
		{
			skipStart = false;
			return;
		}
	}

}
