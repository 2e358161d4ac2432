/*
 * Lift part that adds its lift, buoyancy and drag to the ship when initialized. As damage lowers
 * its effectiveness, it keeps the ship's total lift and center of lift current. Disabling and
 * reinstating only toggle its list membership and the balloon count.
 */
using UnityEngine;

public class balloon : MonoBehaviour
{
	public static readonly float balloonDragMultiplier = 364000f;

	public shipPart partData;

	private shipManager sm;

	[SerializeField]
	private float dragCoefficient;

	public float buoyancy;

	public bool submersible;

	public int lift;

	[SerializeField]
	public Vector3 centerOfLift;

	public float GetDragCoefficient()
	{
		return dragCoefficient / balloonDragMultiplier;
	}

	private void Awake()
	{
		partData.initialize += initProps;
		partData.SubscribeDisableRebuild(disableSpecial, ReinstateSelf);
		if (lift > 0)
		{
			partData.SubscribeDamageEvent(RecalcLift);
		}
		if (submersible)
		{
			partData.SubscribeDamageEvent(RecalcSubmersibleBuoyancy);
		}
	}

	public void initProps()
	{
		sm = partData.sm;
		sm.sProps.liftParts.Add(this);
		sm.totalLift += lift;
		sm.BalCt++;
		sm.sProps.startBuoyancy += buoyancy;
		if (lift > 0)
		{
			// Running weighted average: each balloon moves the center of lift toward its own lift
			// point by its share of the new total.
			sm.CoL += (base.transform.localPosition + base.transform.localRotation * centerOfLift - sm.CoL) * lift / sm.totalLift;
		}
		if (submersible)
		{
			sm.submersibleBuoyancy += buoyancy / 10f;
		}
		sm.rb.drag += lift * GetDragCoefficient();
	}

	public void disableSpecial()
	{
		sm.sProps.liftParts.Remove(this);
		sm.BalCt--;
	}

	public void ReinstateSelf()
	{
		sm.sProps.liftParts.Add(this);
		sm.BalCt++;
	}

	public void RecalcLift(int damage)
	{
		float effectiveness = partData.effectiveness;
		// Effectiveness before this hit is rebuilt from the restored hp: maxHp 100 and hp 30 after
		// 20 damage give clamp01(2*50/100) = 1.
		float previousEffectiveness = Mathf.Clamp01(2f * (partData.hp + damage) / partData.props.maxHp);
		// The old contribution is removed from the weighted center before the current one is added
		// back. The center resets to zero whenever total lift is zero or below.
		sm.totalLift -= (int)(lift * previousEffectiveness);
		if (sm.totalLift > 0)
		{
			sm.CoL -= (base.transform.localPosition + base.transform.localRotation * centerOfLift - sm.CoL) * lift * previousEffectiveness / sm.totalLift;
		}
		else
		{
			sm.CoL = Vector3.zero;
		}
		sm.totalLift += (int)(lift * effectiveness);
		if (sm.totalLift > 0)
		{
			sm.CoL += (base.transform.localPosition + base.transform.localRotation * centerOfLift - sm.CoL) * lift * effectiveness / sm.totalLift;
		}
		else
		{
			sm.CoL = Vector3.zero;
		}
		sm.CheckIfDisabled();
	}

	public void RecalcSubmersibleBuoyancy(int damage)
	{
		float effectiveness = partData.effectiveness;
		float previousEffectiveness = Mathf.Clamp01(2f * (partData.hp + damage) / partData.props.maxHp);
		sm.submersibleBuoyancy -= buoyancy / 10f * (previousEffectiveness - effectiveness);
	}
}
