/*
 * Marks one ring of a race course and reports when a ship under this machine's authority flies
 * through it. RaceManager arms a ring through ResetCheckpoint with its index in the route. An
 * index of -1 leaves the ring dormant, unlit and ignoring arrivals.
 */
using System.Collections.Generic;
using UnityEngine;

public class RaceCheckpoint : MonoBehaviour
{
	private void Awake()
	{
		this.ringLights.SetActive(false);
	}

	private void Start()
	{
		Vector2Int cellOfPosition = CellManager.cellManager.GetCellOfPosition(this.visibleElements.position);
		CellData cellData = CellManager.cellManager.GetCellData(cellOfPosition);
		this.visibleElements.parent = cellData.transform;
	}

	public void ShipArrivedAtCheckpoint(shipManager sm)
	{
		if (this.indexInRace == -1)
		{
			return;
		}
		if (!sm.HasAuthority() || sm.isAI)
		{
			return;
		}
		// HashSet.Add returns false for a ship already recorded, so each ship counts once until
		// ResetCheckpoint clears the set.
		if (this.shipsThroughCheckpoint.Add(sm))
		{
			// The index is copied first because PrepareNextCheckpoint re-arms every ring, which
			// changes this ring's indexInRace.
			int checkpointIndex = this.indexInRace;
			GMData.GMDataScript.raceManager.PrepareNextCheckpoint(this.indexInRace);
			playercontrol.localPC.cmds.CmdShipEnteredRaceCheckpoint(sm.gameObject, checkpointIndex);
			QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.completeCheckpoints, 1);
		}
	}

	public void ResetCheckpoint(int index)
	{
		this.shipsThroughCheckpoint.Clear();
		this.indexInRace = index;
		this.ringLights.SetActive(index != -1);
	}

	public void PlayEffects()
	{
		this.checkpointClearEffect.Play();
		this.checkpointClearSound.Play();
	}

	public Transform visibleElements;

	[SerializeField]
	private GameObject ringLights;

	[SerializeField]
	private ParticleSystem checkpointClearEffect;

	[SerializeField]
	private AudioSource checkpointClearSound;

	private HashSet<shipManager> shipsThroughCheckpoint = new HashSet<shipManager>();

	public int indexInRace = -1;
}
