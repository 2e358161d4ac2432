/*
 * Handles a carried charge: the primary attack animates a drop, and when am.DropCharge succeeds
 * the tool is quick-dropped from the inventory. The secondary attack is a plain melee hit that
 * plays a sound and effect only when am.damageEvent reports a hit.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class BoardingCharge : toolBase
{
	public GameObject armedCharge;

	public int dropID;

	public override void PrimaryAtk()
	{
		if (CanStartAttack())
		{
			CrosshairManager.crosshair.AddBloom(1f, 1.15f);
			pc.reloadTime = 0.25f;
			am.hitMode = 0;
			a.SetTrigger(PrimaryAnimHash);
			pc.GetComponent<commands>().PrimaryAttack();
		}
	}

	public override void PrimaryHit()
	{
		if (am.DropCharge())
		{
			// The charge leaves the active slot only when DropCharge reports success; otherwise
			// the tool stays held.
			pc.inventory.QuickDropActiveTool(true);
		}
	}

	public override void SecondaryHit()
	{
		if (am.damageEvent(this, 1) > -1)
		{
			primaryHitAudioSource.Play();
			pc.cmds.CmdMeleeHitEffect();
		}
	}

	public override void SecondaryAtk()
	{
		if (CanStartAttack())
		{
			pc.reloadTime = 0.25f;
			am.hitMode = 1;
			a.SetTrigger(SecondaryAnimHash);
			pc.GetComponent<commands>().SecondaryAttack();
		}
	}
}
