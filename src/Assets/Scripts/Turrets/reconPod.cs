/*
 * A ship's respawn pod that players can set as their home ship. On part initialization it joins
 * the ship's recon pod list and pressure draw; disabling the part removes both and a rebuild
 * restores them. While a user occupies it, Update advances an estimated progress and the pod draws
 * pressure. FinishRespawn clears the user and, on clients, plays the door animation.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class reconPod : Activatable
{
	/// <summary>
	/// Busy exactly while a user is set; SetUser and FinishRespawn reset the progress.
	/// </summary>
	public bool busy { get { return user != null; } }
	GameObject user;
	public GameObject podDoor;
	public GameObject particleEmit;
    GameObject node;
	public Vector3 respawnPosition;
	public shipPart partData;
	public FloatingButton fb;
	public float estimatedProgress;

    public void SetUser(GameObject user)
    {
        this.user = user;
        estimatedProgress = 0;
    }

    public void FinishRespawn()
    {
        user = null;
	    estimatedProgress = 0;
	    if(sm.isClient)
		    StartCoroutine(openClose());
    }

    private void Update()
    {
	    if (busy)
	    {
		    // Efficiency 1 fills the progress in 5 seconds and 0.5 in 10; the value is clamped at
		    // 1.
		    estimatedProgress = Mathf.Clamp01(estimatedProgress + sm.efficiency * Time.deltaTime / 5f);
	    }
	    else
	    {
		    estimatedProgress = 0;
	    }
    }

    public override void Awake()
	{
		base.Awake();
		partData = GetComponent<shipPart>();
		partData.initialize += initProps;
		partData.SubscribeDisableRebuild(disableSpecial, ReinstatePart);
		fb.gameObject.SetActive(false);
		if (!NetworkClient.active)
		{
			if (particleEmit) Destroy(particleEmit);
		}
	}

	public override bool Activate(playercontrol activator)
	{
		// Allied teams set the home ship, but activation succeeds only for the same team.
		if (GMData.GMDataScript.AreTeamsAllied(activator.hpModule.team, sm.team)) activator.homeShip = sm;

		return activator.hpModule.team == sm.team;
	}

	public override string GetNote()
	{
        // The enemy check runs first; the current home ship is matched by root transform.
        if (!GMData.GMDataScript.AreTeamsAllied(playercontrol.localPC.hpModule.team, sm.team)) return "Enemy Ship";
        if (playercontrol.localPC.homeShip != null && transform.root == playercontrol.localPC.homeShip.transform) return "Current Homeship";
        return "Hold E: Set Homeship";

    }

	void GetPressureDraw(ref int draw)
	{
        // pressureDraw is charged only while busy.
        draw += partData.props.pressureDraw * (busy ? 1 : 0);
	}

	public void initProps()
	{
		// sm is set here, not in Awake, so code using sm relies on initialize having fired.
		sm = transform.root.GetComponent<shipManager>();
		sm.SubscribeDraw(GetPressureDraw);
		sm.sProps.reconPods.Add(this);
	}

	public void disableSpecial()
	{
		fb.gameObject.SetActive(false);
		sm.UnsubscribeDraw(GetPressureDraw);
		sm.sProps.reconPods.Remove(this);
	}

	void ReinstatePart()
	{
		sm.SubscribeDraw(GetPressureDraw);
		sm.sProps.reconPods.Add(this);
	}

	IEnumerator openClose()
	{
		float timer = 0;
		if (particleEmit)
		{
			particleEmit.GetComponent<ParticleSystem>().Play();
		}
		//Lid up.
		while (timer < .5f)
		{
			// The lid swings from 0 to 90° on z over 0.5 seconds (timer 0.25 gives 45°), holds
			// 0.25 seconds, then closes along the same path.
			podDoor.transform.localRotation = Quaternion.Euler(new Vector3(-90, 0, 90 * Mathf.Clamp01(timer / .5f)));
			yield return new WaitForEndOfFrame();
			timer += Time.deltaTime;
		}
		//Lid open.
		timer = 0;
		while (timer < .25f)
		{
			yield return new WaitForEndOfFrame();
			timer += Time.deltaTime;
		}
		//Lid down.
		timer = 0.5f;
		while (timer > 0)
		{
			podDoor.transform.localRotation = Quaternion.Euler(new Vector3(-90, 0, 90 * Mathf.Clamp01(timer / .5f)));
			yield return new WaitForEndOfFrame();
			timer -= Time.deltaTime;
		}

		if (particleEmit)
		{
			particleEmit.GetComponent<ParticleSystem>().Stop();
		}
	}
}
