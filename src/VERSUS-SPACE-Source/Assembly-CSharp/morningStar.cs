/*
 * Runs a tool whose primary attack deals melee damage through am.damageEvent and whose secondary
 * attack repairs through am.repairEvent; both recoil and play effects only on success. Repair
 * callbacks then advance quest challenges by the amount repaired.
 */
using UnityEngine;

public class morningStar : toolBase
{
	[SerializeField]
	private QuestManager.Challenge playerRepairQuest;

	[SerializeField]
	private QuestManager.Challenge partRepairQuest;

	[SerializeField]
	private QuestManager.Challenge engineRepairQuest;

	[SerializeField]
	private QuestManager.Challenge weaponRepairQuest;

	public override void PrimaryAtk()
	{
		if (CanStartAttack())
		{
			CrosshairManager.crosshair.AddBloom(1f, 0.916f);
			pc.reloadTime = 0.25f;
			am.hitMode = 0;
			a.SetTrigger(PrimaryAnimHash);
			// Unlike tools that look up commands with GetComponent, this one sends the attack
			// through pc.cmds directly.
			pc.cmds.PrimaryAttack();
		}
	}

	public override void PrimaryHit()
	{
		if (am.damageEvent(this, 0) > -1)
		{
			am.MeleeRecoil();
			playerHitPs.Play();
			primaryHitAudioSource.Play();
			pc.cmds.CmdMeleeHitEffect();
		}
	}

	public override void SecondaryAtk()
	{
		if (CanStartAttack())
		{
			CrosshairManager.crosshair.AddBloom(1f, 1f);
			pc.reloadTime = 0.25f;
			am.hitMode = 1;
			a.SetTrigger(SecondaryAnimHash);
			pc.cmds.SecondaryAttack();
		}
	}

	public override void SecondaryHit()
	{
		if (am.repairEvent())
		{
			am.MeleeRecoil();
			playerHitPs.Play();
			secondaryHitAudioSource.Play();
			// Repairs use the secondary networked hit effect rather than the melee one.
			pc.cmds.CmdSecMeleeHitEffect();
		}
	}

	public override void RegisterPlayerRepair(int i)
	{
		// Advances by the amount passed in and does not call the base implementation.
		QuestManager.qm.AdvanceChallenge(playerRepairQuest, i);
	}

	public override void RegisterPartRepair(shipPart sp, int damage)
	{
		base.RegisterPartRepair(sp, damage);
		// Every part repair counts toward the general quest; engines take precedence, and fixed
		// cannons or turrets count as weapons, so a part adds to at most one of those two.
		QuestManager.qm.AdvanceChallenge(partRepairQuest, damage);
		if (sp.GetComponent<engine>())
		{
			QuestManager.qm.AdvanceChallenge(engineRepairQuest, damage);
		}
		else if (sp.GetComponent<fixedCannon>() || sp.GetComponent<turret>())
		{
			QuestManager.qm.AdvanceChallenge(weaponRepairQuest, damage);
		}
	}
}
