/*
 * Toggles a door's open state for allied players and sends each change through the activator's
 * commands. It reports an open door in ship sync and eases an animator parameter toward the
 * current state.
 */
using UnityEngine;

public class Door : Activatable
{
	private bool _isActive;

	public Animator a;

	private int activeHash;

	public bool isActive
	{
		get
		{
			return _isActive;
		}
		set
		{
			_isActive = value;
		}
	}

	public override void Awake()
	{
		base.Awake();
		activeHash = Animator.StringToHash("active");
	}

	private void Start()
	{
		GetComponent<shipPart>().syncState += SyncState;
	}

	private void SyncState(shipPart.BuildableSyncMessage syncMessage)
	{
		// Only an open door adds entry 11. A closed door adds nothing.
		if (isActive)
		{
			syncMessage.AddEntry(sp.partNum, 11, 0u);
		}
	}

	private void Update()
	{
		// CompareTo gives +1 when open and -1 when closed, so the parameter moves 1/1.5 per second
		// and a full swing from -1 to 1 takes three seconds.
		a.SetFloat(activeHash, Mathf.Clamp(a.GetFloat(activeHash) + (float)isActive.CompareTo(!isActive) * Time.deltaTime / 1.5f, -1f, 1f));
	}

	public override string GetNote()
	{
		if (sm.team == playercontrol.localPC.hpModule.team | sm.spawnedOnTeam == playercontrol.localPC.hpModule.team)
		{
			if (isActive)
			{
				return "Close";
			}
			return "Open";
		}
		return "Locked";
	}

	public override bool Activate(playercontrol activator)
	{
		if (GMData.GMDataScript.AreTeamsAllied(sm.team, activator.hpModule.team) | GMData.GMDataScript.AreTeamsAllied(sm.spawnedOnTeam, activator.hpModule.team))
		{
			if (!isActive)
			{
				// The command is sent and the local state is flipped at once, without waiting for
				// a reply.
				activator.cmds.CmdSendDoorState(sm.gameObject, sp.partNum, s: true);
				isActive = true;
			}
			else if (isActive)
			{
				activator.cmds.CmdSendDoorState(sm.gameObject, sp.partNum, s: false);
				isActive = false;
			}
			return true;
		}
		return false;
	}
}
