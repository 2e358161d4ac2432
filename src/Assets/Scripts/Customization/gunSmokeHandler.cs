/*
 * Draws a muzzle smoke trail with a LineRenderer whose points trail the emitter like a loose
 * chain. Burst() adds a smoke puff. Each LateUpdate moves the chain, then rebuilds the width curve
 * and the alpha gradient from the age of every live puff and pushes both to the renderer. Awake
 * sizes the point and key arrays from resolution, so resolution must not change after it runs.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class gunSmokeHandler : MonoBehaviour
{
    class SmokeBurst
    {
        public float age;
    }

    LineRenderer rend;
    [SerializeField] Gradient colors = new Gradient();
    Vector3[] points = new Vector3[0];

    [SerializeField] int resolution = 8;
    [SerializeField] float rigidness = 0.5f;
    [SerializeField] float colorFade = 0.5f;
    [SerializeField] float flareWidth = 0.5f;
    [SerializeField] float maxLength = 0.5f;
    [SerializeField] float separationForce = 0.1f;
    [SerializeField] float gravity = 0.05f;

    GradientColorKey[] gcKeys = new GradientColorKey[0];
    GradientAlphaKey[] gaKeys = new GradientAlphaKey[0];
    Keyframe[] keys = new Keyframe[0];

    [SerializeField] float ejectionForce = 0.1f;

    [SerializeField] float burstLength = 1;
    [SerializeField] AnimationCurve burstShape = new AnimationCurve();

    List<SmokeBurst> bursts = new List<SmokeBurst>();
    float flareDelayTimer;

    void Awake()
    {
        rend = GetComponent<LineRenderer>();

        rend.positionCount = resolution;
        points = new Vector3[resolution];
        gcKeys = new GradientColorKey[8];
        gaKeys = new GradientAlphaKey[8];
        keys = new Keyframe[resolution];

        for(int i = 0; i < 8; i++)
        {
            gcKeys[i].time = i / 7f;
            gcKeys[i].color = Color.white;
            gaKeys[i].time = i / 7f;
            gaKeys[i].alpha = 0;
        }

        // Width keys are spread evenly along the line, so resolution 8 gives steps of 1/7.
        for(int i = 0; i < resolution; i++)
            keys[i].time = i / (float)(resolution - 1);

        rend.SetPositions(points);
        rend.colorGradient.SetKeys(gcKeys, gaKeys);

        if (!NetworkClient.active)
            enabled = false;
    }

	[SerializeField] AnimationCurve c;
	float smokeSupply;
	public void Burst()
    {
        keys[0].value = flareWidth;

        bursts.Add(new SmokeBurst()); 

        // A burst adds one to the supply but never leaves it below 1.
        smokeSupply = Mathf.Max(1, smokeSupply + 1);  
    }

    private void LateUpdate()
    {
        float smoke = 0;
        if (( flareDelayTimer -= Time.deltaTime ) <= 0)
        {
			smokeSupply -= Time.deltaTime * colorFade;
			smoke = smokeSupply;
        }

		smoke = Mathf.Clamp(smoke, 0, 0.75f);

		// The first point is pinned to the emitter, and each later point is placed relative to the
		// new position of the point before it.
		points[0] = transform.position;

        for(int i = 1; i < resolution; i ++)
        {
            // Points further along rise faster, since gravity scales with i squared, and are
            // pushed forward by sqrt(i); point 4 gets 16 times the lift and twice the push of
            // point 1.
            Vector3 spot = points[i] + Vector3.up * gravity * Time.deltaTime * i * i + transform.forward * Mathf.Sqrt(i) * ejectionForce * Time.deltaTime;

            Vector3 sep = spot - points[i - 1];
            // A signed power with a small exponent squashes each component toward a magnitude of
            // 1; with separationForce 0.1, a gap of 0.01 becomes about 0.63.
            sep.x = Mathf.Pow(Mathf.Abs(sep.x), separationForce) * Mathf.Sign(sep.x);
            sep.y = Mathf.Pow(Mathf.Abs(sep.y), separationForce) * Mathf.Sign(sep.y);
            sep.z = Mathf.Pow(Mathf.Abs(sep.z), separationForce) * Mathf.Sign(sep.z);

            Vector3 displacement = spot + sep * Time.deltaTime - points[i - 1];
            // The link is clamped to maxLength and then scaled by rigidness, so with the defaults
            // each segment is at most 0.25 long.
            displacement = Vector3.ClampMagnitude(displacement, maxLength);
            points[i] = points[i - 1] + displacement * rigidness;
        }

        // Widths and alphas are rebuilt from zero every frame and then accumulated over all
        // bursts.
        for (int i = 0; i < resolution; i++)
        {
            keys[i].value = 0;
        }

        for (int i = 0; i < 7; i++)
        {
            gaKeys[i].alpha = 0;
        }

        foreach (SmokeBurst sb in bursts)
        {
            for (int i = 0; i < 7; i++)
            {
                float t = i / 7f;
                // Alpha takes the strongest burst at each key, scaled by 0.6. The window
                // clamp01(3t)*clamp01(3(1-t)) is zero at both ends and 1 between t 1/3 and 2/3, so
                // t = 0.1 gives 0.3. Only the first seven keys are touched, and the eighth keeps
                // the alpha 0 set in Awake.
                gaKeys[i].alpha = Mathf.Max(gaKeys[i].alpha, 0.6f * burstShape.Evaluate((sb.age - 1 - t) * burstLength) * Mathf.Clamp01(t * 3) * Mathf.Clamp01((1 - t) * 3));
            }

            for (int i = 0; i < resolution; i++)
            {
                float t = (float) i / (float)resolution;
                // Widths from overlapping bursts add up. Sampling the curve at (age - 1 - t) *
                // burstLength makes each puff travel along the line as it ages.
                keys[i].value += burstShape.Evaluate((sb.age - 1 - t) * burstLength) * Mathf.Clamp01(t * 3) * Mathf.Clamp01((1 - t) * 3);
            }

            sb.age += Time.deltaTime;
        }
        // Bursts older than 8 seconds no longer contribute and are dropped.
        bursts.RemoveAll(sb => sb.age > 8);

        c.keys = keys;

        // Tangents are smoothed after the new keys are assigned, because the curve c is reused
        // every frame.
        for (int i = 0; i < resolution; i++)
            c.SmoothTangents(i, 0);

        rend.widthCurve = c;

        rend.SetPositions(points);
        colors.SetKeys(gcKeys, gaKeys);
        rend.colorGradient = colors;
    }
    
    private void OnDisable()
    {
        // Clearing the alphas and the bursts means a re-enabled component starts with no visible
        // smoke.
        for(int i = 0; i < 7; i++)
            gaKeys[i].alpha = 0;

        colors.SetKeys(gcKeys, gaKeys);

        bursts.Clear();
    }
}
