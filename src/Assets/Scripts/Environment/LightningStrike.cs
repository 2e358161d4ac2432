/*
 * Builds a lightning bolt from a particle system. RollStrike lays particles out in a column that
 * wanders sideways by Perlin noise and may spawn fork copies. Strike then emits them and, for the
 * main bolt only, plays a thunder clip chosen by distance to the local camera. Every instance
 * destroys itself ten seconds after Awake.
 */
using UnityEngine;

public class LightningStrike : MonoBehaviour
{
    [SerializeField] int particlesPerStrike = 200;
    [SerializeField] float strikeLength = 200;
    [SerializeField] float strikeLifetime = 0.2f;
    [SerializeField] float strikeLThickness = 1f;
    [SerializeField] public float forkChance = 0.1f;

    [SerializeField] float noiseScroll;
    [SerializeField] float noiseSpeed;
    [SerializeField] float noiseSize;

    ParticleSystem ps;
    ParticleSystem.Particle[] particles;

    [SerializeField] AudioClip[] nearbyAudioClips;
    [SerializeField] AudioClip[] distantAudioClips;
    [SerializeField] AudioSource audioSource;

    /// <summary>
    /// Ranges are kept squared, for 300 and 1600 units, so they can be compared with sqrMagnitude.
    /// </summary>
    float nearbySoundRange = Mathf.Pow(300, 2);
    float distantSoundRange = Mathf.Pow(1600, 2);

    bool mainStrike = true;

    void Awake()
    {
        // The bolt spans the ceiling start plus 60 units; forks overwrite this after they are
        // cloned.
        strikeLength = GMData.GMDataScript.ceilingStart + 60;
        ps = GetComponent<ParticleSystem>();
        Destroy(gameObject, 10);
    }

    public void ForceStrike()
    {
        RollStrike();
        Strike();
    }

    void Initilialize()
    {
        particles = new ParticleSystem.Particle[particlesPerStrike];
    }

    void RollStrike()
    {
        Initilialize();
        // With 200 particles over 260 units, each step is 1.3 units.
        float stepSize = strikeLength / particlesPerStrike;
        float x = 0;
        float z = 0;

        noiseScroll = Random.Range(0f, 100f);
        for (int i = 0; i < particlesPerStrike; i++)
        {
            float s = stepSize * i;
            particles[i] = new ParticleSystem.Particle
            {
                startSize = strikeLThickness,
                position = new Vector3(x, s, z),
                startLifetime = strikeLifetime,
                remainingLifetime = strikeLifetime,
                startColor = Color.white
            };

            // The two noise samples swap their arguments so x and z drift independently, and the
            // offsets accumulate into a random walk.
            float nX = (Mathf.PerlinNoise(s * noiseSpeed, noiseScroll) - 0.5f) * noiseSize;
            float nY = (Mathf.PerlinNoise(noiseScroll, s * noiseSpeed) - 0.5f) * noiseSize;

            x += nX;
            z += nY;

            // Forks start only in the first 80% of the bolt. A fork at i = 100 (s = 130) is turned
            // half a turn about x and gets length 65 and 50 particles. Its forkChance of 0 stops
            // further forking, and mainStrike false keeps it silent.
            if (Random.Range(0f, 1f) < forkChance && s < strikeLength * 0.8f)
            {
                LightningStrike side = Instantiate(gameObject).GetComponent<LightningStrike>();
                side.mainStrike = false;
                side.transform.position = transform.TransformPoint(particles[i].position);
                side.transform.Rotate(180, 0, 0);
                side.forkChance = 0;
                side.strikeLength = s * 0.5f;
                side.particlesPerStrike = i / 2;
                side.RollStrike();
                side.Strike();
            }
        }
    }

    void Strike()
    {
        // Emit creates the live particles, and SetParticles then overwrites them with the
        // precomputed layout.
        ps.Emit(particlesPerStrike);
        ps.SetParticles(particles, particlesPerStrike);
        if (playercontrol.localPC && mainStrike)
        {
            Vector3 posDiff = transform.position - playercontrol.localPC.cam.transform.position;
            // Only horizontal distance decides which sound plays.
            posDiff.y = 0;
            float range = posDiff.sqrMagnitude;
            
            if (range < nearbySoundRange)
            {
                audioSource.clip = nearbyAudioClips[Random.Range(0, nearbyAudioClips.Length)];
                audioSource.Play();
                audioSource.pitch = Random.Range(0.9f, 1.1f);
            }
            else
            {
                if (range < distantSoundRange)
                {
                    audioSource.clip = distantAudioClips[Random.Range(0, distantAudioClips.Length)];
                    audioSource.Play();

                    // At a horizontal distance of 1000, the result is (1,000,000 - 90,000) /
                    // 2,560,000 * 2 ≈ 0.71, so the volume drops to about 29% of its current value.
                    // Near 1600 the factor passes 1 and Lerp clamps the volume to 0.
                    range -= nearbySoundRange;

                    audioSource.volume = Mathf.Lerp(audioSource.volume, 0, (range / distantSoundRange) * 2);
                    audioSource.pitch = Random.Range(0.9f, 1.1f);
                }
            }
        }
    }
}
