/*
 * Holds the ship at a captured height with a proportional-integral controller that writes a
 * clamped lift command to the ship manager on each physics step, while the part's group is active
 * and this client has authority. The part adds a fixed pressure draw while its group is on. When
 * the part is disabled, it drops that draw and releases the altitude hold.
 */
using UnityEngine;


public class AltitudeMaintainer : MonoBehaviour
{
	private float maintainAt = 100f;

	private shipManager sm;

	[SerializeField]
	private shipPart sp;

	[SerializeField]
	private int pressureDraw = 50;

	private bool maintain;

	[SerializeField]
	private float pGain;

	[SerializeField]
	private float iGain;

	private float eTotal;

	private float e;

	private void Start()
	{
		sm = sp.sm;
		sm.SubscribeDraw(GetPressureDraw);
		sp.SubscribeDisableRebuild(DisableSelf, ReinstateSelf);
	}

	private void DisableSelf()
	{
		if (maintain)
		{
			sm.maintainAltitude = false;
		}
		sm.UnsubscribeDraw(GetPressureDraw);
	}

	private void ReinstateSelf()
	{
		sm.SubscribeDraw(GetPressureDraw);
	}

	private void GetPressureDraw(ref int draw)
	{
		if (sm.GetWeaponGroup(sp.groupNum))
		{
			draw += pressureDraw;
		}
	}

	private void FixedUpdate()
	{
		bool hasAuthority = sm.HasAuthority();
		maintain = sm.GetWeaponGroup(sp.groupNum) && hasAuthority;
		// The target height is recaptured when holding starts or while the player gives lift
		// input, and the integral is reset only if the error is above 3 units.
		if ((maintain && !sm.maintainAltitude) || sm.playerInputULift != 0f)
		{
			maintainAt = sm.transform.position.y;
			if (Mathf.Abs(e) > 3f)
			{
				eTotal = 0f;
			}
		}
		sm.maintainAltitude = maintain;
		if (hasAuthority && maintain)
		{
			float y = sm.transform.position.y;
			e = maintainAt - y;
			float dragPerBallastThrust = sm.rb.drag / sm.sProps.ballastThrust;
			eTotal += e * dragPerBallastThrust * iGain;
			eTotal = Mathf.Clamp(eTotal, -1f / iGain / dragPerBallastThrust, 1f / iGain / dragPerBallastThrust);
			sm.altitudeMaintainLift = Mathf.Clamp(e * pGain * dragPerBallastThrust + eTotal, -1f, 1f);
		}
	}

	private void Reset()
	{
		sp = GetComponent<shipPart>();
		iGain = 0.1f;
		pGain = 500f;
	}
}
