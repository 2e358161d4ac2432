/*
 * Heals damaged parts near this hammer by walking the ship's neighbor graph, spending scrap and
 * drawing pressure while repairs are recent. Update counts down the cooldown, scaled by ship
 * efficiency. When the group is active (always on AI ships) and this client has authority, Update
 * asks the ship manager to run repairs for the group. RepairWave performs one wave and reports
 * whether anything was healed.
 */
using System.Collections.Generic;
using UnityEngine;


public class AutoRepair : MonoBehaviour
{
	private shipManager sm;

	[SerializeField]
	private int pressureCost = 400;

	[SerializeField]
	private int repairRange = 3;

	[SerializeField]
	private int maxRepairPerWave = 100;

	[SerializeField]
	public shipPart sp;

	[SerializeField]
	private scrapBox sb;

	[SerializeField]
	private float repairCost = 1f;

	[SerializeField]
	private Animation a;

	private readonly float pressureCostTime = 10f;

	private float pressureCostTimer;

	public readonly float cooldown = 2f;

	public float cooldownTimer;

	private float cooldownFraction = 1.5f;

	private float activationCostTimer;

	private bool didRepairs;

	private int repairsDone;

	private void Awake()
	{
		sm = base.transform.root.GetComponent<shipManager>();
		sm.sProps.autoRepairs.Add(this);
		sm.sProps.autoRepairCount++;
		sm.SubscribeDraw(GetPressureDraw);
	}

	private void Update()
	{
		if (cooldownTimer > 0f)
		{
			cooldownTimer -= Time.deltaTime * sm.efficiency;
		}
		if (pressureCostTimer > 0f)
		{
			pressureCostTimer -= Time.deltaTime;
		}
		bool groupActive = ((!sm.isAI) ? sm.GetWeaponGroup(sp.groupNum) : true);
		if (groupActive)
		{
			// Keeps a quarter-cost pressure draw running for 1.25 seconds after the group was last
			// active.
			activationCostTimer = 1.25f;
		}
		else if (activationCostTimer > 0f)
		{
			activationCostTimer -= Time.deltaTime;
		}
		if (cooldownTimer <= 0f && sm.HasAuthority() && groupActive)
		{
			sm.ActivateAutoRepairs(sp.groupNum);
		}
	}

	private void GetPressureDraw(ref int draw)
	{
		if (pressureCostTimer > 0f)
		{
			draw += pressureCost;
		}
		else if (activationCostTimer > 0f)
		{
			draw += pressureCost / 4;
		}
	}

	public bool RepairWave(float t)
	{
		repairsDone = 0;
		didRepairs = false;
		if (sb.scrapCount >= repairCost)
		{
			CheckConnectedParts(sp, 0, t, 0);
			// Scrap is spent, and the animation and sound played, only when the walk actually
			// healed a part.
			if (repairsDone > 0)
			{
				sb.scrapCount -= repairCost;
				a.Play();
				if (!sm.autoRepairSound.isPlaying)
				{
					sm.autoRepairSound.Play();
				}
				return true;
			}
		}
		return false;
	}

	private void CheckConnectedParts(shipPart s, int depth, float lastRepairTime, int trueDepth)
	{
		if (didRepairs)
		{
			return;
		}
		// Depth grows by each crossed part's autohammerSize, so larger parts shorten the reach,
		// while trueDepth caps the recursion at 16 hops.
		if (depth <= repairRange && depth <= 100 && trueDepth <= 16)
		{
			List<int> neighbors = new List<int>(s.props.neighbors);
			for (int i = 0; i < neighbors.Count; i++)
			{
				int neighbor = neighbors[i];
				if (neighbor == s.partNum)
				{
					continue;
				}
				shipPart shipPart = sm.sProps.parts[neighbor];
				if (!shipPart || !shipPart.alive || !shipPart.autoRepairable || !(Mathf.Abs(lastRepairTime - shipPart.lastRepairTime) >= cooldownFraction))
				{
					continue;
				}
				if (shipPart.hp < shipPart.props.maxHp)
				{
					// At most one part is healed per wave: maxHp 500 and hp 350 give 150, clamped
					// to 100. The negative damage heals the part, and didRepairs stops every
					// pending recursion.
					int repairAmount = Mathf.Clamp(shipPart.props.maxHp - shipPart.hp, 0, maxRepairPerWave);
					repairsDone += repairAmount;
					pressureCostTimer = pressureCostTime;
					didRepairs = true;
					damageManager.DamagePart(shipPart, -repairAmount);
					shipPart.lastRepairTime = lastRepairTime;
					break;
				}
				CheckConnectedParts(sm.sProps.parts[neighbor], depth + shipPart.autohammerSize, lastRepairTime, trueDepth + 1);
			}
		}
	}
}
