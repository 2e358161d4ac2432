/*
 * Lets a ship part give the turret on the same object an auto-aiming brain and switch it on and
 * off. At ship finalize it spawns a turretAI under the turret and, on the server, requests a
 * mount. Toggling later mounts or dismounts the brain. While active it adds pressureDraw to the
 * ship's demand. Disabling the part turns the brain, the guns and the draw off until the part is
 * rebuilt.
 */
using System;
using UnityEngine;

public class TurretController : Activatable
{
	public override void Awake()
	{
		base.Awake();
		this.sp.initialize += this.initProps;
		this.sp.SubscribeDisableRebuild(this.disableSpecial, this.ReinstatePart);
		this.sp.syncState += this.SyncState;
	}

	public void SyncState(shipPart.BuildableSyncMessage syncMessage)
	{
		if (!this.active && this.t)
		{
			syncMessage.AddEntry(this.sp.partNum, 5, 0);
		}
	}

	public void initProps()
	{
		this.sm = this.sp.sm;
		this.sm.SubscribeDraw(this.GetPressureDraw);
		this.sm.SubscribeFinalize(this.AttachToTurret);
	}

	public override bool Activate(playercontrol activator)
	{
		if (this.t)
		{
			// Only non-server activators flip active here, and on the server the toggle happens in
			// ForceActivate. The method returns true whenever a turret is linked.
			if (!activator.isServer)
			{
				this.active = !this.active;
			}
			if (activator.isLocalPlayer)
			{
				activator.cmds.CmdActivateFromClient(this.sp.sm.gameObject, this.sp.partNum);
			}
			return true;
		}
		return false;
	}

	public override void ForceActivate(commands activator)
	{
		if (!this.t || !this.t.sm.isServer)
		{
			return;
		}
		// brain.enabled is false while the part is disabled, so a disabled part ignores toggles.
		if (!this.brain.enabled)
		{
			return;
		}
		this.active = !this.active;
		if (!this.active)
		{
			this.t.g1On = false;
			this.t.g2On = false;
			commands.cmds.TurretDismount(this.sp.sm.gameObject, this.sp.partNum, null);
			return;
		}
		commands.cmds.TurretMountRequest(this.sp.sm.gameObject, this.sp.partNum);
	}

	public override string GetNote()
	{
		if (this.t)
		{
			if (this.active)
			{
				return "Disable Auto Targetting";
			}
			return "Enable Auto Targetting";
		}
		else
		{
			return "Unlinked";
		}
	}

	public void disableSpecial()
	{
		if (this.sm)
		{
			this.sm.UnsubscribeDraw(this.GetPressureDraw);
		}
		if (this.t && this.t.sm.isServer)
		{
			this.brain.enabled = false;
			// brain.enabled was just set false, so both gun flags become false.
			this.t.g1On = this.brain.enabled;
			this.t.g2On = this.brain.enabled;
		}
		if (this.t)
		{
			this.t.isAI = false;
		}
		this.active = false;
	}

	private void ReinstatePart()
	{
		this.sm.SubscribeDraw(this.GetPressureDraw);
		if (this.t && this.t.sm.isServer)
		{
			this.brain.enabled = true;
		}
		if (this.t)
		{
			this.t.isAI = true;
		}
		this.active = true;
	}

	public void AttachToTurret()
	{
		this.t = base.GetComponent<turret>();
		this.active = true;
		// The module is instantiated as a child of the turret and zeroed locally, so the brain
		// sits at the turret's origin. With onlyTargetCrew, the subtarget update interval also
		// drops to 1 second.
		GameObject brainObject = UnityEngine.Object.Instantiate<GameObject>(this.sm.turretAIModule, this.t.transform);
		this.brain = brainObject.GetComponent<turretAI>();
		brainObject.transform.localPosition = Vector3.zero;
		brainObject.transform.localRotation = Quaternion.identity;
		turretAI ai = brainObject.GetComponent<turretAI>();
		ai.timeForNewTarget = 2.5f;
		ai.onlyTargetCrew = this.onlyTargetCrew;
		ai.loyal = this.loyal;
		if (this.onlyTargetCrew)
		{
			ai.timeBetweenSubtargetUpdates = 1f;
		}
		ai.minimumAllowedMisalign = this.minimumAllowedMisalign;
		ai.rangeScalingAllowedMisalign = this.rangeScalingAllowedMisalign;
		this.t.isAI = true;
		this.t.DetermineIfActive();
		if (this.t.sm.isServer)
		{
			commands.cmds.TurretMountRequest(this.t.sm.gameObject, this.t.sp.partNum);
		}
	}

	private void GetPressureDraw(ref int draw)
	{
		// Adds pressureDraw only while active: with a draw of 4 it adds 4 when on and 0 when off.
		draw += this.pressureDraw * (this.active ? 1 : 0);
	}

	private bool active;

	private turret t;

	private turretAI brain;

	[SerializeField]
	private int pressureDraw;

	[SerializeField]
	private bool onlyTargetCrew;

	[SerializeField]
	private bool loyal;

	[SerializeField]
	private float minimumAllowedMisalign = 3f;

	[SerializeField]
	private float rangeScalingAllowedMisalign = 40f;
}
