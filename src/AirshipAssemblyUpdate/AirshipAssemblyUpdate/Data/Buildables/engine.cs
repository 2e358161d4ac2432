/*
 * Ties an engine part's pressure output and exhaust smoke to the ship's pressure budget. Awake
 * hooks the part's initialize, disable/rebuild and damage events, and initProps then adds the
 * part's full pressure to ship.pressureMax and registers the engine. Each physics step,
 * FixedUpdate removes pressure while the exhaust point is below sea level and restores it once
 * clear. When the exhaust is clear, it scales smoke emission to pressure demand. Disabling
 * deregisters the engine and detaches its particle system, and rebuilding reattaches it at the
 * pose recorded in Awake.
 */
using UnityEngine;
using UnityEngine.Networking;
public class engine : MonoBehaviour
{
	public shipPart partData;
	shipManager ship;
	[SerializeField] Transform exhaustPoint;
	public bool submerged;
	public ParticleSystem ps;
	ParticleSystem.EmissionModule emitModule;
	const float baseEmit = 1.5f;
	const float emitScaling = 13.5f;
	private const float minEmit = 0;
	const float maxEmit = 2.0f;
	public bool canSmoke;
	[SerializeField] bool submersible;
    [SerializeField] GameObject smokeScreenPrefab;
	private void Awake()
    {
		partData.initialize += initProps;
		partData.SubscribeDisableRebuild(disableSpecial, ReinstateSelf);
		partData.SubscribeDamageEvent(damageEngine);
		// The particle system's original parent and local pose are recorded before anything
		// detaches it, because ReinstateSelf restores exactly these values.
		if(ps)
        {
			psStartParent = ps.transform.parent;
			psStartPosition = ps.transform.localPosition;
			psStartRotation = ps.transform.localRotation;
		}
        // A disabled component gets no FixedUpdate calls from Unity, so a submersible engine never
        // loses pressure underwater.
        if (submersible)
        {
            enabled = false;
        }
    }

    public void initProps()
    {
		ship = partData.sm;
		if (ps)
		{
			emitModule = ps.emission;
        }
        ship.pressureMax += partData.props.pressure;
		ship.sProps.AddEngineOnShip(this);
        // Where no network client is active, the smoke effect is destroyed, and the later if (ps)
        // checks then treat it as absent.
        if(!NetworkClient.active && ps)
        {
            Destroy(ps.gameObject);
        }
	}

    private void OnDestroy()
    {
        if (ps)
        {
            Destroy(ps.gameObject);
        }
    }

    public bool noisy = true;
	void disableSpecial()
	{
		if (smokeScreenPrefab && ship.qualityLevel <3 && ship.isClient)
		{
            Destroy(Instantiate(smokeScreenPrefab, transform.TransformPoint(partData.props.COMOff), Quaternion.identity), 35);
            if (ship.qualityLevel < 2)
			{
				ship.PlayEngineDestroyedSound(transform.position);
			}
			
		}
		ship.sProps.RemoveEngineOnShip(this);
		if(ps)
        {
			// Detaching takes the effect out of the disabled part's hierarchy, and Stop ends
			// emission while particles already emitted run out.
			ps.transform.parent = null;
            ps.gameObject.SetActive(true);
			ps.Stop();
		}
		ship.CheckIfDisabled();
	}

	Transform psStartParent;
	Vector3 psStartPosition;
	Quaternion psStartRotation;
	void ReinstateSelf()
	{
		ship.sProps.AddEngineOnShip(this);
		ship.CheckIfDisabled();
		if (ps)
		{
			ps.transform.parent = psStartParent;
			ps.transform.localPosition = psStartPosition;
			ps.transform.localRotation = psStartRotation;
			ps.Play();
		}
	}
	bool ExhaustUnderWater()
	{
		// Lower quality levels compare against the local sea height at the exhaust position, and
		// higher ones against the flat base level.
		if (ship.qualityLevel < 2)
		{
			return exhaustPoint.position.y < GMData.GMDataScript.GetSeaLevel(exhaustPoint.position);
		}

		return exhaustPoint.position.y < GMData.GMDataScript.GetBaseSeaLevel();
    }

    private void CheckForClearExhaust()
    {
		if (submerged)
        {
			if (!ExhaustUnderWater())
            {
				submerged = false;
				ship.pressureMax += (int)(partData.props.pressure * partData.effectiveness);
			}
        }
        else
        {
            if (ps)
            {
                if (ship.pressureMax > 0)
                {
                    // The rate is 8 × clamp(pressureReq / pressureMax, 0, 1.5) + 1.5. A demand of
                    // 500 against 1000 gives 8 × 0.5 + 1.5 = 5.5, and the rate tops out at 13.5
                    // once demand reaches 1.5× capacity.
                    float emit = 2 * 4* Mathf.Clamp(ship.pressureReq / ship.pressureMax, 0, baseEmit) + baseEmit;

                    emitModule.rateOverTimeMultiplier = emit;
                }
                else
                {
                    emitModule.rateOverTimeMultiplier = 0;

                }
			}
			if (ExhaustUnderWater())
            {
				// This removes the same truncated amount that the clear-exhaust branch adds back,
				// so a dive and resurfacing cancel out while effectiveness is unchanged.
				ship.pressureMax -= (int)(partData.props.pressure * partData.effectiveness);
				if (ps)
				{
					emitModule.rateOverTimeMultiplier = 0;
				}
				submerged = true;
			}
		}
	}
	private void FixedUpdate()
    {
		CheckForClearExhaust();
	}
    public void DropSmokeScreen()
    {
        if (smokeScreenPrefab && ship.qualityLevel < 3 && ship.isClient)
        {
            Destroy(Instantiate(smokeScreenPrefab, transform.TransformPoint(partData.props.COMOff), Quaternion.identity), 35f);
        }
    }

    public void damageEngine(int damage)
    {
        // Each share is twice the HP ratio clamped to 0..1, so the engine gives full pressure from
        // half HP upward. With pressure 100, maxHp 200 and hp + damage of 100, the ratio is 1.0,
        // so 100 is removed before the share from hpPercent is added back. The step is skipped
        // while submerged, because that pressure is already withdrawn.
        if (!submerged)
        {
            float oldHpPer = Mathf.Clamp01(2 * partData.hpPercent());
            float newHpPer = Mathf.Clamp01(2f * (partData.hp + damage) / partData.props.maxHp);
            ship.pressureMax -= (int)(partData.props.pressure * newHpPer);
            ship.pressureMax += (int)(partData.props.pressure * oldHpPer);
        }
    }
}
