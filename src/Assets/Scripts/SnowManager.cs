/*
 * Keeps a box of snow particles just ahead of the main camera and fades it with the weather.
 * Quality below 3 destroys the object, and DelayedStart waits for a camera or the local player
 * before Initialize. Each LateUpdate moves the box, eases stormStrength, starts or stops particles
 * and audio, tints the material and sets executeJob. Unity then calls
 * OnParticleUpdateJobScheduled, which schedules UpdateParticlesJob on one slice of particles per
 * call. The job wraps each position back into the box so particles that leave one side reappear on
 * the other.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.ParticleSystemJobs;
using UnityEngine.SceneManagement;

public class SnowManager : MonoBehaviour
{
    private struct UpdateParticlesJob : IJobParticleSystem
    {
        public Vector3 offset;

        public Vector3 offset2;

        public Vector3 boxSizeP;

        public Vector3 boxSizeN;

        public float boxSize;

        public int chunkStart;

        public int chunkEnd;

        public void Execute(ParticleSystemJobData particles)
        {
            ParticleSystemNativeArray3 positions = particles.positions;
            for (int i = chunkStart; i < chunkEnd; i++)
            {
                Vector3 position = positions[i];
                position -= boxSizeN;
                position.x /= boxSize;
                // Wraps each axis modulo boxSize into [boxSizeN, boxSizeN + boxSize): with boxSize
                // 9 and minimum 0, x = 10 becomes 1 and x = −2 becomes 7.
                position.x = boxSize * (position.x - Mathf.Floor(position.x)) + boxSizeN.x;
                position.y /= boxSize;
                position.y = boxSize * (position.y - Mathf.Floor(position.y)) + boxSizeN.y;
                position.z /= boxSize;
                position.z = boxSize * (position.z - Mathf.Floor(position.z)) + boxSizeN.z;
                positions[i] = position;
            }
        }
    }

    private ParticleSystem.Particle[] particles = new ParticleSystem.Particle[0];

    [SerializeField]
    private float seaLevel = 30f;

    public ParticleSystem ps;

    public MapData.Weather weatherType;

    /// <summary>
    /// Replaced in Start by the emitter shape's x scale.
    /// </summary>
    private float boxSize = 9f;

    /// <summary>
    /// Distance ahead of the camera at which the box is centred.
    /// </summary>
    private float boxAdvance = 6f;

    public Transform asTransform;

    private Transform boundTo;

    private bool active;

    private readonly string matColor = "_BaseColor";

    private Color startColor = Color.white;

    private Color fadeColor = Color.white;

    private int size;

    private Vector3 absoluteAdjustment = Vector3.zero;

    private Vector3 offset;

    private Vector3 offset2;

    private Vector3 localP;

    private Vector3 eyeCenter;

    private Vector3 distanceFromEye;

    private int quarter;

    private Material snowMaterial;

    [SerializeField]
    private AudioSource audSrc;

    private float stormStrength;

    private float startVolume;

    public Vector3 minVelocity;

    public Vector3 maxVelocity;

    private int chunkStart;

    private bool executeJob;

    private UpdateParticlesJob job;

    private void Start()
    {
        if (QualitySettings.GetQualityLevel() < 3)
        {
            UnityEngine.Object.Destroy(base.gameObject);
            return;
        }
        Vector3 scale = ps.shape.scale;
        boxSize = scale.x;
        job.boxSize = boxSize;
        if (asTransform)
        {
            asTransform.localPosition = Vector3.zero;
        }
        ParticleSystem.EmissionModule emission = ps.emission;
        size = Mathf.RoundToInt(emission.GetBurst(0).count.constant);
        // One sixteenth of the burst count; 1600 particles give slices of 100.
        quarter = size / 16;
        if (audSrc)
        {
            startVolume = audSrc.volume;
            audSrc.volume = 0f;
            audSrc.Stop();
        }
        StartCoroutine(DelayedStart());
    }

    private IEnumerator DelayedStart()
    {
        yield return new WaitForEndOfFrame();
        // In the lobby scene only a main camera is needed; elsewhere it waits for the local player
        // unless a garage object exists.
        if (SceneManager.GetActiveScene().name == "multiplayerLobby")
        {
            while (!Camera.main)
            {
                yield return true;
            }
            boundTo = Camera.main.transform;
            Initialize();
        }
        else
        {
            if (!playercontrol.localPC && !garage.garageObj)
            {
                yield return new WaitUntil(() => playercontrol.localPC != null);
            }
            boundTo = Camera.main.transform;
            Initialize();
        }
    }

    private void OnDestroy()
    {
        if (active)
        {
            // snowMaterial exists only after Initialize, which also sets active.
            UnityEngine.Object.Destroy(snowMaterial);
        }
    }

    private void Initialize()
    {
        particles = new ParticleSystem.Particle[size];
        // Accessing .material creates a per-renderer copy, so tinting here does not touch the
        // shared asset.
        snowMaterial = ps.GetComponent<Renderer>().material;
        ps.GetComponent<Renderer>().material = snowMaterial;
        startColor = snowMaterial.GetColor(matColor);
        fadeColor = startColor;
        fadeColor.a = 0f;
        job.boxSize = boxSize;
        // Starts cleared and stopped; LateUpdate plays it once stormStrength rises above zero.
        ps.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmittingAndClear);
        active = true;
    }

    private void Shift(Vector3 shift)
    {
    }

    private void OnParticleUpdateJobScheduled()
    {
        if (executeJob)
        {
            offset2 = ps.transform.position;
            // The box centre never goes below seaLevel.
            offset2.y = Mathf.Max(offset2.y, seaLevel);
            job.boxSizeN = offset2 - Vector3.one * (boxSize / 2f);
            job.boxSizeP = offset2 + Vector3.one * (boxSize / 2f);
            // The slice start advances by quarter per call, wrapping modulo size: 0, 100, … 1500,
            // then 0 again for size 1600. chunkEnd is clamped to size.
            job.chunkStart = (chunkStart = (chunkStart + quarter) % size);
            job.chunkEnd = Mathf.Min(chunkStart + quarter, size);
            job.Schedule(ps);
        }
    }

    private void LateUpdate()
    {
        // Cleared every frame, so no job is scheduled unless this frame is active with nonzero
        // strength.
        executeJob = false;
        if (active & boundTo)
        {
            base.transform.position = boundTo.position + boundTo.forward * boxAdvance;
            if (GMData.GMDataScript)
            {
                if (GMData.GMDataScript.IsWeatherActive(weatherType))
                {
                    // Fades in over about 8 seconds and out over about 4.
                    stormStrength = Mathf.MoveTowards(stormStrength, 1f, Time.deltaTime / 8f);
                }
                else
                {
                    stormStrength = Mathf.MoveTowards(stormStrength, 0f, Time.deltaTime / 4f);
                }
                if (GMData.GMDataScript.interiorWeather)
                {
                    stormStrength = 0f;
                }
                if (stormStrength <= 0f)
                {
                    if (ps.isPlaying)
                    {
                        ps.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        if (audSrc)
                        {
                            audSrc.Stop();
                        }
                    }
                }
                else
                {
                    if (!ps.isPlaying)
                    {
                        ps.Play();
                        if (audSrc)
                        {
                            audSrc.Play();
                        }
                    }
                    snowMaterial.SetColor(matColor, Color.Lerp(fadeColor, startColor, stormStrength));
                }
                if (audSrc)
                {
                    audSrc.volume = stormStrength * startVolume;
                }
            }
            else
            {
                // Without GMData the snow stays at full strength, and the material and audio are
                // left unchanged.
                stormStrength = 1f;
            }
            if (stormStrength != 0f)
            {
                executeJob = true;
            }
        }
    }
}
