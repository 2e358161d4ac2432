// Stand-in for Unity audio: sources play clips for their length in game time, nothing is heard (Airmen build without Unity).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public class AudioClip : Object
    {
        public float length { get; set; }
    }

    public class AudioSource : Behaviour
    {
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        [System.NonSerialized] float start, offset; [System.NonSerialized] bool playing;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public bool loop { get; set; }
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        float Elapsed => offset + (Time.time - start) * System.Math.Abs(pitch);
        public bool isPlaying => playing && clip && isActiveAndEnabled && (loop || Elapsed < clip.length);
        public float time
        {
            get => !isPlaying ? 0 : loop && clip.length > 0 ? Elapsed % clip.length : Elapsed;
            set { offset = value; start = Time.time; }
        }
        public void Play() { if (!clip || !isActiveAndEnabled) return; playing = true; offset = 0; start = Time.time; }
        public void Stop() { playing = false; offset = 0; }
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[type] = curve;
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1;
    }

    public class AudioLowPassFilter : Behaviour { }
}
