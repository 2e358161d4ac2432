/*
 * Throttles sound playback and rotates through a set of sources: each RentableSound owns several
 * AudioSources, and the outer component forwards play requests by index, ticks every sound's timer
 * each frame and reads the default pitches at Start. A request plays only once the sound's timer
 * exceeds its lockout. It then uses the next source in turn, shifts the pitch at random and
 * restarts the timer.
 */
using UnityEngine;

public class RentASound : MonoBehaviour
{
    [SerializeField] RentableSound[] RentableSounds;

    /// <summary>
    /// sound indexes RentableSounds; this overload also moves the chosen source to p before it
    /// plays.
    /// </summary>
    public void RequestPlay(int sound, Vector3 p)
    {
        RentableSounds[sound].RequestPlay(p);
    }

    public void RequestPlay(int sound)
    {
        RentableSounds[sound].RequestPlay();
    }

    /// <summary>
    /// Runs in the editor when values change and recomputes lockouts from the assigned clips; it is
    /// skipped while the array is still null.
    /// </summary>
    private void OnValidate()
    {
        if (RentableSounds == null) 
        {
            return;
        }
        foreach (RentableSound rs in RentableSounds)
        {
            rs.GetLockout();
        }
    }

    private void Start()
    {
        foreach (RentableSound rs in RentableSounds)
        {
            rs.GetDefaultPitch();
        }
    }

    private void Update()
    {
        float dt = Time.deltaTime;        
        foreach (RentableSound rs in RentableSounds)
        {
            rs.TickTimer(dt);
        }
    }

    public void SetSize(float berth, AnimationCurve animationCurve)
    {
        foreach (RentableSound rs in RentableSounds)
        {
            rs.SetSize(berth, animationCurve);
        }
    }

    [System.Serializable]
    public class RentableSound
    {
        [SerializeField] AudioSource[] sources;
        float defaultPitch = 1f;
        float playTimer;
        [SerializeField] float playLockout;
        int ind;

        public RentableSound() { }
        public RentableSound(GameObject prefab, int count, Transform parent) 
        {            
            sources = new AudioSource[count];
            for (int i = 0; i < count; i++)
            {
                sources[i] = GameObject.Instantiate(prefab, parent).GetComponent<AudioSource>();
            }
            GetLockout();
        }

        public void GetDefaultPitch() 
        {
            defaultPitch = sources[0].pitch;
        }

        public void RequestPlay(Vector3 position)
        {
            // The comparison is strict and playTimer starts at 0, so the first play waits until
            // more than playLockout seconds have ticked, unless the lockout is negative.
            if (playTimer > playLockout)
            {
                // Pitch varies at random by up to 0.2 either side of the pitch read in
                // GetDefaultPitch.
                sources[ind].pitch = defaultPitch + UnityEngine.Random.Range(-0.2f, 0.2f);
                sources[ind].transform.position = position;
                sources[ind].Play();
                playTimer = 0f;
                // Advances the cursor and wraps it, so with 3 sources it cycles 0, 1, 2, 0.
                ind++;
                ind %= sources.Length;
            }
        }public void RequestPlay()
        {
            if (playTimer > playLockout)
            {
                sources[ind].pitch = defaultPitch + UnityEngine.Random.Range(-0.2f, 0.2f);
                sources[ind].Play();
                playTimer = 0f;
                ind++;
                ind %= sources.Length;
            }
        }
        public void TickTimer(float dt)
        {
            playTimer += dt;
        }

        public void GetLockout()
        {
            if (sources.Length == 0)
            {
                return;
            }
            int c = sources.Length;
            // Spreads one clip's playing time over all sources, less 0.05 s: a 1 s clip at pitch 1
            // with 4 sources gives 0.25 - 0.05 = 0.2 s between plays.
            playLockout = (sources[0].clip.length / sources[0].pitch) / c;
            playLockout -= 0.05f;
        }

        public void SetSize(float berth, AnimationCurve animationCurve)
        {
            foreach (AudioSource source in sources)
            {
                source.minDistance = berth;
                source.SetCustomCurve(AudioSourceCurveType.SpatialBlend, animationCurve);
            }
        }
    }
}
