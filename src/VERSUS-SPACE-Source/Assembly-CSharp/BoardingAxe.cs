/*
 * Runs a melee tool's two attacks by setting animator triggers, resolves each hit through
 * am.damageEvent, and picks sound and particle effects from the hit type it returns. Kills and
 * damage to enemy ship parts then advance quest challenges, each gated by its own serialized flag.
 * With followUpAttacks on, repeated primary input can re-trigger the swing mid-animation, and
 * commands.PrimaryAttack or SecondaryAttack is not sent from this class.
 */
using UnityEngine;

public class BoardingAxe : toolBase
{
	[SerializeField]
	private bool missPenalty;

	[SerializeField]
	private Animator fadeAnim;

	[SerializeField]
	private bool followUpAttacks;

	[SerializeField]
	private bool fadeSecondary;

	[SerializeField]
	private float bloomMag = 1f;

	[SerializeField]
	private bool doDuelChallenge;

	[SerializeField]
	private QuestManager.Challenge duelChallenge;

	[SerializeField]
	private bool doPartDamageChallenge;

	[SerializeField]
	private QuestManager.Challenge partDamageChallenge;

	[SerializeField]
	private bool doChambersChallenge;

	[SerializeField]
	private QuestManager.Challenge chambersChallenge;

	[SerializeField]
	private bool doCabinetChallenge;

	[SerializeField]
	private QuestManager.Challenge cabinetChallenge;

	[SerializeField]
	private bool doEngineChallenge;

	[SerializeField]
	private QuestManager.Challenge engineChallenge;

	[SerializeField]
	private bool doBoardingChallenge;

	[SerializeField]
	private QuestManager.Challenge boardingChallenge;

	[SerializeField]
	private bool doCounterBoardingChallenge;

	[SerializeField]
	private QuestManager.Challenge counterBoardingChallenge;

	public override void Awake()
	{
		base.Awake();
	}

	public override void PrimaryAtk()
	{
		if (CanStartAttack())
		{
			a.SetTrigger(PrimaryAnimHash);
			am.hitMode = 0;
			if (fadeAnim)
			{
				fadeAnim.SetTrigger("startFade");
			}
			// Only the first swing of a sequence reaches this check; combo re-triggers in the
			// branch below never send a command.
			if (!followUpAttacks)
			{
				pc.GetComponent<commands>().PrimaryAttack();
			}
		}
		else if (followUpAttacks && !a.IsInTransition(0) && a.GetCurrentAnimatorStateInfo(0).normalizedTime > pc.comboLockOut)
		{
			// Combo re-trigger: it fires only when animator layer 0 is not mid-transition and its
			// state has played past pc.comboLockOut in normalized time. For example, a lockout of
			// 0.6 means 60% of the swing must have played. The fade trigger is not restarted here.
			a.SetTrigger(PrimaryAnimHash);
			am.hitMode = 0;
		}
	}

	public override void PrimaryHit()
	{
		base.PrimaryHit();
		// A result of -1 or lower means nothing was struck, so no sound or effect plays. A result
		// of 0 plays the part-hit particles, 1 plays the player-hit particles and splat, and any
		// other value gets only the sound and the networked hit effect.
		int hitType = am.damageEvent(this, 0);
		if (hitType <= -1)
		{
			return;
		}
		primaryHitAudioSource.Play();
		pc.cmds.CmdMeleeHitEffect();
		// Recoil applies to every registered primary hit when missPenalty is set, whatever the hit
		// type.
		if (missPenalty)
		{
			am.MeleeRecoil();
		}
		if (hitType == 0)
		{
			if (partHitPs)
			{
				partHitPs.Play();
			}
		}
		else if (hitType == 1)
		{
			if (fadeAnim)
			{
				fadeAnim.SetTrigger("addSplat");
			}
			if (playerHitPs)
			{
				playerHitPs.Play();
			}
		}
	}

	public override void SecondaryHit()
	{
		base.SecondaryHit();
		// Secondary hits use mode 1 and never recoil; the splat also needs fadeSecondary, matching
		// the fade start in SecondaryAtk.
		int hitType = am.damageEvent(this, 1);
		if (hitType <= -1)
		{
			return;
		}
		secondaryHitAudioSource.Play();
		pc.cmds.CmdMeleeHitEffect();
		if (hitType == 0)
		{
			if (secondaryPartHitPs)
			{
				secondaryPartHitPs.Play();
			}
		}
		else if (hitType == 1)
		{
			if (fadeAnim && fadeSecondary)
			{
				fadeAnim.SetTrigger("addSplat");
			}
			if (secondaryPlayerHitPs)
			{
				secondaryPlayerHitPs.Play();
			}
		}
	}

	public override void SecondaryAtk()
	{
		if (CanStartAttack())
		{
			CrosshairManager.crosshair.AddBloom(1f, bloomMag);
			// Sets a short 0.25 reload delay on the player before the animation trigger.
			pc.reloadTime = 0.25f;
			am.hitMode = 1;
			a.SetTrigger(SecondaryAnimHash);
			if (!followUpAttacks)
			{
				pc.GetComponent<commands>().SecondaryAttack();
			}
			if (fadeAnim && fadeSecondary)
			{
				fadeAnim.SetTrigger("startFade");
			}
		}
	}

	public override void RegisterKill(playerHP php, bool crit)
	{
		// A negative toolID skips all kill tracking, including the base handling.
		if (toolID < 0)
		{
			return;
		}
		base.RegisterKill(php, crit);
		// Challenges count only kills of players on another team.
		if (php.team != pc.hpModule.team)
		{
			// A duel counts when the victim was holding a tool with the same toolID as this one.
			if (doDuelChallenge && php.pc.tpam.activeToolID == toolID)
			{
				QuestManager.qm.AdvanceChallenge(duelChallenge, 1);
			}
			// Boarding counts when the killer stands on a platform whose root shipManager belongs
			// to another team; platforms with no shipManager count for neither challenge.
			if (doBoardingChallenge && pc.activePlatform)
			{
				shipManager boardedShip = pc.activePlatform.root.GetComponent<shipManager>();
				if (boardedShip && boardedShip.team != pc.hpModule.team)
				{
					QuestManager.qm.AdvanceChallenge(boardingChallenge, 1);
				}
			}
			// This return ends the method, so the counter-boarding check below runs only when its
			// flag is set and a platform exists.
			if (!doCounterBoardingChallenge || !pc.activePlatform)
			{
				return;
			}
			shipManager platformShip = pc.activePlatform.root.GetComponent<shipManager>();
			if (platformShip && platformShip.team == pc.hpModule.team)
			{
				QuestManager.qm.AdvanceChallenge(counterBoardingChallenge, 1);
			}
		}
	}

	public override void RegisterPartDamage(shipPart sp, int damage, bool destroyed)
	{
		// Damage to parts of the wielder's own team's ship is ignored entirely, base handling
		// included; parts with no sm pass through.
		if (sp.sm && sp.sm.team == pc.hpModule.team)
		{
			return;
		}
		base.RegisterPartDamage(sp, damage, destroyed);
		if (doPartDamageChallenge)
		{
			// This challenge advances by the raw damage amount, e.g. a 25-point hit adds 25.
			QuestManager.qm.AdvanceChallenge(partDamageChallenge, damage);
		}
		// The component checks below run only on the hit that destroys the part, and each is
		// independent, so a part with several of these components advances each matching
		// challenge.
		if (!destroyed)
		{
			return;
		}
		if (doEngineChallenge && sp.GetComponent<engine>())
		{
			QuestManager.qm.AdvanceChallenge(engineChallenge, 1);
		}
		if (doCabinetChallenge && sp.GetComponent<toolCabinent>())
		{
			QuestManager.qm.AdvanceChallenge(cabinetChallenge, 1);
		}
		if (doChambersChallenge && sp.GetComponent<reconPod>())
		{
			QuestManager.qm.AdvanceChallenge(chambersChallenge, 1);
		}
	}
}
