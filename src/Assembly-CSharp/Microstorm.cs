/*
 * Blends a local storm in and out around the player camera by horizontal distance. Each frame
 * Update derives a weather strength and a shroud opacity from that distance and the fade value,
 * and adds or removes its sub-weather in the global lists whenever strength crosses zero.
 * StartFadeIn and StartFadeOut drive the fade, and fading out ends by destroying the storm, whose
 * OnDestroy frees its copied materials and unregisters its weather.
 */
using System;
using System.Collections;
using UnityEngine;

public class Microstorm : MonoBehaviour
{
	private void Start()
	{
		// Each renderer gets its own material copy, so the alpha changes below affect only this
		// storm; OnDestroy frees the copies.
		this.shroudMaterial = new Material(this.shroudRenderer.sharedMaterial);
		this.shroudRenderer.sharedMaterial = this.shroudMaterial;
		this.shroudColor = this.shroudMaterial.color;
		this.cloudsMaterial = new Material(this.cloudsRenderer.sharedMaterial);
		this.cloudsRenderer.sharedMaterial = this.cloudsMaterial;
		this.cloudsColor = this.cloudsMaterial.color;
	}

	private void Update()
	{
		if (playercontrol.localPC)
		{
			// Without a local player, the last known camera position is kept.
			this.playerPosition = playercontrol.localPC.cam.transform.position;
		}
		Vector3 offset = this.playerPosition - base.transform.position;
		offset.y = 0f;
		float magnitude = offset.magnitude;
		// With the factor's ends reversed, strength is 1 inside innerRadius and 0 beyond
		// outerRadius; at distance 150 with radii 100 and 200 it is 0.5, then multiplied by fade.
		this.strength = Mathf.InverseLerp(this.outerRadius, this.innerRadius, magnitude) * this.fade;
		this.subWeather.strength = this.strength;
		this.cloudsColor.a = this.fade;
		this.cloudsMaterial.color = this.cloudsColor;
		// The shroud is opaque at or beyond innerRadius and fades to clear over the
		// shroudFadeDistance just inside it, from 100 down to 90 by default.
		this.shroudStrength = Mathf.InverseLerp(this.innerRadius - this.shroudFadeDistance, this.innerRadius, magnitude) * this.fade;
		this.shroudColor.a = this.shroudStrength;
		this.shroudMaterial.color = this.shroudColor;
		// The active flag keeps the global add and remove paired, so the sub-weather is listed at
		// most once.
		if (this.strength > 0f & !this.active)
		{
			this.active = true;
			GMData.GMDataScript.subWeathers.Add(this.subWeather);
			if (this.subWeather.weatherEffect != MapData.Weather.None)
			{
				GMData.GMDataScript.extraWeatherEffects.Add(this.subWeather.weatherEffect);
			}
		}
		if (this.strength <= 0f & this.active)
		{
			this.active = false;
			GMData.GMDataScript.subWeathers.Remove(this.subWeather);
			if (this.subWeather.weatherEffect != MapData.Weather.None)
			{
				GMData.GMDataScript.extraWeatherEffects.Remove(this.subWeather.weatherEffect);
			}
		}
	}

	public void StartFadeIn(float t)
	{
		base.StartCoroutine(this.FadeIn(t));
	}

	private IEnumerator FadeIn(float time)
	{
		// With a time of zero the loop does not run and fade keeps its previous value.
		for (float t = 0f; t < time; t += Time.deltaTime)
		{
			this.fade = t / time;
			yield return true;
		}
		yield break;
	}

	public void StartFadeOut(float t)
	{
		base.StartCoroutine(this.FadeOut(t));
	}

	private IEnumerator FadeOut(float time)
	{
		for (float t = time; t > 0f; t -= Time.deltaTime)
		{
			this.fade = t / time;
			yield return true;
		}
		// Destruction happens one second after fade reaches zero.
		UnityEngine.Object.Destroy(base.gameObject, 1f);
		yield break;
	}

	private void OnDestroy()
	{
		if (this.shroudMaterial)
		{
			UnityEngine.Object.Destroy(this.shroudMaterial);
		}
		if (this.cloudsMaterial)
		{
			UnityEngine.Object.Destroy(this.cloudsMaterial);
		}
		// The shared lists are cleaned here too, because a storm destroyed while active never
		// reaches the removal in Update.
		if (this.active && GMData.GMDataScript)
		{
			this.active = false;
			GMData.GMDataScript.subWeathers.Remove(this.subWeather);
			if (this.subWeather.weatherEffect != MapData.Weather.None)
			{
				GMData.GMDataScript.extraWeatherEffects.Remove(this.subWeather.weatherEffect);
			}
		}
	}

	[SerializeField]
	private float innerRadius = 100f;

	[SerializeField]
	private float outerRadius = 200f;

	[SerializeField]
	private float shroudFadeDistance = 10f;

	[SerializeField]
	private MeshRenderer shroudRenderer;

	[SerializeField]
	private Renderer cloudsRenderer;

	[SerializeField]
	private float fade;

	[SerializeField]
	private Microstorm.SubWeather subWeather = new Microstorm.SubWeather();

	private Vector3 playerPosition = Vector3.zero;

	private float strength;

	private float shroudStrength;

	private bool active;

	private Material cloudsMaterial;

	private Color cloudsColor;

	private Material shroudMaterial;

	private Color shroudColor;

	[Serializable]
	public class SubWeather
	{
		public float strength;

		public int weatherType = 1;

		public MapData.Weather weatherEffect;
	}
}
