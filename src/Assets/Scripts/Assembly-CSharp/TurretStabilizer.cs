/*
 * Couples a ship part to the nearest free turret and toggles that turret's stabilization. At ship
 * finalize it claims a turret, adds its pressure draw and turns stabilization on. Activate and
 * ForceActivate flip the state. Disabling the part turns stabilization off but keeps active, so
 * rebuilding restores the previous state.
 */
using UnityEngine;

public class TurretStabilizer : Activatable
{
	public override void Awake()
	{
		base.Awake();
		this.sp = base.GetComponent<shipPart>();
		this.sp.initialize += this.initProps;
		this.sp.SubscribeDisableRebuild(this.disableSpecial, this.ReinstatePart);
		this.sp.syncState += this.SyncState;
	}

	public void SyncState(shipPart.BuildableSyncMessage syncMessage)
	{
		if (!this.active && this.t)
		{
			syncMessage.AddEntry(this.sp.partNum, 7, 0);
		}
	}

	public void initProps()
	{
		this.sm = this.gameObject.transform.root.GetComponent<shipManager>();
		this.sm.SubscribeFinalize(this.AttachToTurret);
	}

	public override bool Activate(playercontrol activator)
	{
		if (this.t)
		{
			this.t.stabilized = !this.t.stabilized;
			this.active = this.t.stabilized;
			if (!this.t.sm.isServer)
			{
				activator.cmds.CmdActivateGyro(this.sp.sm.gameObject, this.sp.partNum);
			}
			return true;
		}
		return false;
	}

	public override void ForceActivate(commands activator)
	{
		if (this.t)
		{
			this.t.stabilized = !this.t.stabilized;
			this.active = this.t.stabilized;
		}
	}

	public void Update()
	{
		// timer moves toward 1 while active and toward 0 while not, at one unit per second. It can
		// overshoot by one frame, which Vector3.Lerp absorbs by clamping.
		if ((this.timer > 0f && !this.active) || (this.timer < 1f && this.active))
		{
			this.timer += Time.deltaTime * (this.active ? 1f : -1f);
		}
		this.handle.localEulerAngles = Vector3.Lerp(this.handleDown, this.handleUp, this.timer);
	}

	public override string GetNote()
	{
		if (this.t)
		{
			if (this.active)
			{
				return "Disable Stablization";
			}
			return "Enable Stablization";
		}
		else
		{
			return "Unlinked";
		}
	}

	public void disableSpecial()
	{
		if (this.t)
		{
			this.sm.UnsubscribeDraw(this.GetPressureDraw);
			this.t.stabilized = false;
		}
	}

	private void ReinstatePart()
	{
		if (this.t)
		{
			this.sm.SubscribeDraw(this.GetPressureDraw);
			this.t.stabilized = this.active;
		}
	}

	public void AttachToTurret()
	{
		turret closest = null;
		float closestDistance = float.MaxValue;
		float distance;
		// Only turrets that are not yet stabilized and that allow AI are candidates, so a turret
		// already claimed by another stabilizer is skipped. Squared local distance keeps the same
		// order as distance. If none is found, t stays null and the part reads Unlinked.
		foreach (turret candidate in this.sm.sProps.turrets)
		{
			if (!candidate.stabilized && candidate.allowAI)
			{
				distance = (base.transform.localPosition - candidate.transform.localPosition).sqrMagnitude;
				if (distance < closestDistance)
				{
					closest = candidate;
					closestDistance = distance;
				}
			}
		}
		if (closest)
		{
			this.t = closest;
			this.sm.SubscribeDraw(this.GetPressureDraw);
			this.t.stabilized = true;
			this.active = true;
		}
	}

	private void GetPressureDraw(ref int draw)
	{
		// Draws the part's pressure only while stabilization is on and the turret itself is
		// active.
		draw += ((this.active && this.t.GetActive()) ? this.sp.props.pressureDraw : 0);
	}

	private bool active;

	private turret t;

	[SerializeField]
	private Transform handle;

	[SerializeField]
	private Vector3 handleDown;

	[SerializeField]
	private Vector3 handleUp;

	private float timer;
}
