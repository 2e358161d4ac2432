/*
 * Draws a tracer between two points with a LineRenderer and fades it out. Draw lays out a straight
 * line plus a Perlin-noise displaced copy. Each Update, Fade blends the points toward that copy,
 * scales width by widthCurve and sets gradient alpha from fadeCurve until its timer reaches 2.
 * Without an active network client, the component disables itself and Draw does nothing.
 */
using UnityEngine;
using UnityEngine.Networking;

public class BulletTrail : MonoBehaviour
{
    [SerializeField] private LineRenderer lr;
    private int resolution = 40;
    private float scale = 0.05f;
    [SerializeField] private float fadeSpeed = 1;
    [SerializeField] private float noiseMagnitude = 1;
    [SerializeField] private AnimationCurve fadeCurve = new AnimationCurve(new Keyframe(0, 1), new Keyframe(0.5f, 0), new Keyframe(1, 1));
    [SerializeField] private AnimationCurve widthCurve = new AnimationCurve(new Keyframe(0, 0.02f), new Keyframe(1, 1 / 30f));
    [SerializeField] private float maxFade = 0.4f;
    [SerializeField] private float trailStartFade;
    private float fade = 0;
    /// <summary>
    /// v is the straight line, v2 the noise-displaced line and v3 the blend shown during the fade;
    /// each has resolution entries.
    /// </summary>
    private Vector3[] v;
    private Vector3[] v2;
    private Vector3[] v3;
    private GradientAlphaKey[] keys;
    private Gradient g;
    private bool initialized;
    private void Awake()
    {
        v = new Vector3[resolution];
        v2 = new Vector3[resolution];
        v3 = new Vector3[resolution];
        if(lr != null) {
            lr.positionCount = resolution;
            lr.numCornerVertices = 0;
            // Fade and Draw write alpha keys 0 to 2, so the gradient needs at least three.
            keys = lr.colorGradient.alphaKeys;
            g = lr.colorGradient;
        }
    }

    private void Start()
    {
        if (!NetworkClient.active) {
            enabled = false;
            return;
        }
        initialized = true;
    }

    void Fade() {
        if (vtTimer < 2) {
            vtTimer += Time.deltaTime * fadeSpeed;
            lr.widthMultiplier = widthCurve.Evaluate(vtTimer);

            // With the default curve, fade is 0 at timer 0, reaches maxFade at 0.5 and returns to
            // 0 at 1.
            fade = Mathf.Lerp(maxFade, 0, fadeCurve.Evaluate(vtTimer));
            for (int i = 0; i < resolution; i++) {
                // Noise grows in over the 2 unit timer; at 1, points are halfway to v2.
                v3[i] = Vector3.Lerp(v[i], v2[i], vtTimer / 2);
            }
            lr.SetPositions(v3);
            keys[0].alpha = fade * trailStartFade;
            keys[1].alpha = fade;
            keys[2].alpha = fade;
            g.SetKeys(lr.colorGradient.colorKeys, keys);
            lr.colorGradient = g;
        }
    }

    float f;
    private float vtTimer;
    public void Draw(Vector3 start, Vector3 end) {
        if (!enabled | !initialized) return;
        float distance = (start - end).magnitude;
        transform.position = start;
        transform.LookAt(end, Vector3.up);
        float seed1 = Random.value * 5;
        float seed2 = Random.value * 5 + 5;
        for (int i = 0; i < resolution; i++) {
            f = i / ((float)(resolution - 1));
            v[i] = Vector3.Lerp(start, end, f);
            // Offsets are sideways and upward, using two seeds, and grow linearly over the first
            // 10 units from the start, so the muzzle end stays straight.
            v2[i] = v[i] + ((Mathf.PerlinNoise(seed1, f * distance * scale) - 0.5f) * transform.right + (Mathf.PerlinNoise(seed2, f * distance * scale) - 0.5f) * transform.up) * Mathf.Clamp01(f * distance/ 10) * noiseMagnitude;
        }
        lr.SetPositions(v);
        fade = 0;
        // Alpha key times along the line: for a 100 unit trail, key 0 sits at 0.03 and key 1 at
        // 0.1.
        keys[1].time = Mathf.Clamp01(10/ distance);
        keys[0].time = Mathf.Clamp01(3 / distance);
        keys[1].alpha = fade;
        keys[2].alpha = fade;
        g.SetKeys(lr.colorGradient.colorKeys, keys);
        lr.colorGradient = g;
        vtTimer = 0;
    }

    // Update is called once per frame
    void Update()
    {
        Fade();
    }
}
