/*
 * Runs one looping race at a time, and a non-null activeRace marks it as running. AnnounceRace
 * picks a route, shows markers and a countdown, and prices the reward, and Update calls
 * StartAnnouncedRace when the countdown runs out. Each pass goes through PrepareNextCheckpoint,
 * which leaves only the following ring armed. ShipCompletedCheckpoint tracks each ship's progress
 * and calls EndRace once a ship reaches progressToWin. EndRace clears HUD markers, pays racers on
 * the server, and disarms the route.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class RaceManager : MonoBehaviour
{
	public bool IsRaceActive()
	{
		return this.activeRace != null;
	}

	private void Start()
	{
		GMData.GMDataScript.raceManager = this;
	}

	private void Update()
	{
		if (this.raceAnnounced)
		{
			float matchTime = GMData.GMDataScript.matchTime;
			float timeLeft;
			// Match time wraps back at resetMatchTimeAt. In the later half the start time is
			// compared directly, and in the earlier half it is first reduced modulo the reset
			// time. Example: reset 3600, match time 100 and start 3750 give 3750 % 3600 - 100 = 50
			// seconds.
			if (matchTime > GMData.GMDataScript.resetMatchTimeAt / 2f)
			{
				timeLeft = this.raceStartsAtTime - matchTime;
				// A wait longer than 300 seconds is treated as zero, so the race starts on this
				// frame.
				if (timeLeft > 300f)
				{
					timeLeft = 0f;
				}
				if (timeLeft <= 0f)
				{
					this.raceAnnounced = false;
					this.StartAnnouncedRace();
				}
			}
			else
			{
				timeLeft = this.raceStartsAtTime % GMData.GMDataScript.resetMatchTimeAt - matchTime;
				if (timeLeft > 300f)
				{
					timeLeft = 0f;
				}
				if (timeLeft <= 0f)
				{
					this.raceAnnounced = false;
					this.StartAnnouncedRace();
				}
			}
			this.raceTimerText.text = "Starts In:\n" + ContractAbandoner.FormatTime(timeLeft);
		}
	}

	/// <summary>
	/// Does nothing while a route is already active. A routeID of -1 picks a random route, and the
	/// server passes the chosen route and startTime on through RpcSyncRaceRoute.
	/// </summary>
	public void AnnounceRace(float startTime, int routeID = -1)
	{
		if (this.activeRace != null)
		{
			return;
		}
		if (routeID == -1)
		{
			this.activeRaceID = UnityEngine.Random.Range(0, this.allRaces.Length);
		}
		else
		{
			this.activeRaceID = routeID;
		}
		this.activeRace = this.allRaces[this.activeRaceID];
		Button button = null;
		// HUD markers and popups are made only where there is a local player. The hide button is
		// kept so each start marker can be toggled by it.
		if (playercontrol.localPC)
		{
			UI_HUDManager.CompassMarker compassMarker = new UI_HUDManager.CompassMarker();
			this.overallRaceCheckpointMarkerIndex = UI_HUDManager.HUDCanvas.AddCompassMarker(23, compassMarker, "", false, true, false);
			button = compassMarker.objectivePanel.GetComponent<ObjectiveButton>().hideButton;
			UI_HUDManager.HUDCanvas.QuestCompletePopup("Transmutation Loop Activating", "Complete the Circuit to Charge the Loop", "");
		}
		this.playerNotifiedOfParticipation = false;
		this.raceAnnounced = true;
		this.raceStartsAtTime = startTime;
		float routeLength = 0f;
		// Seeding the previous ring with the last one makes the first segment run from the last
		// ring back to the first, so the length covers the closed loop. For rings A, B and C it
		// sums |A-C| + |B-A| + |C-B|.
		RaceCheckpoint raceCheckpoint = this.activeRace.checkpoints.Last<RaceCheckpoint>();
		RaceCheckpoint[] checkpoints = this.activeRace.checkpoints;
		for (int i = 0; i < checkpoints.Length; i++)
		{
			RaceCheckpoint checkpoint = checkpoints[i];
			// Each dormant ring gets a start marker. The marker stays in
			// startingPositionsMarkerIndices until the first pass or the end of the race removes
			// it.
			if (checkpoint.indexInRace == -1)
			{
				UI_HUDManager.CompassMarker checkpointMarker = new UI_HUDManager.CompassMarker(checkpoint.transform, 300f, false);
				int markerIndex = UI_HUDManager.HUDCanvas.AddCompassMarker(23, checkpointMarker, "", true, false, true);
				if (button)
				{
					button.onClick.AddListener(new UnityAction(checkpointMarker.ToggleHidden));
				}
				this.startingPositionsMarkerIndices.Add(markerIndex);
			}
			routeLength += (checkpoint.transform.position - raceCheckpoint.transform.position).magnitude;
			raceCheckpoint = checkpoint;
		}
		this.raceTimer.transform.position = raceCheckpoint.transform.position;
		this.raceTimer.SetActive(true);
		// Winning takes one more pass than there are rings. With 5 rings, a ship passes its first
		// ring, then the other 4, then its first ring again, 6 passes in all.
		this.progressToWin = this.activeRace.checkpoints.Length + 1;
		this.progressByRacers.Clear();
		this.reward = new int[CargoParcel.allCargoDatas.acquireableCargoCount];
		// Three random draws come from possibleRewards, and a cargo drawn twice gets both amounts.
		// Each draw adds rewardSizeMult × routeLength / goldValue units, truncated, e.g. 1 × 3000
		// / 50 = 60. The slot comes from CargoToIndex, while the gold value is looked up by the
		// enum's integer value.
		for (int j = 0; j < 3; j++)
		{
			CargoParcel.CargoItem cargoItem = this.possibleRewards[UnityEngine.Random.Range(0, this.possibleRewards.Length)];
			int rewardIndex = cargoItem.CargoToIndex();
			this.reward[rewardIndex] += (int)(this.rewardSizeMult * routeLength / (float)CargoParcel.allCargoDatas.cargoDatas[(int)cargoItem].goldValue);
		}
		if (commands.cmds.isServer)
		{
			commands.cmds.RpcSyncRaceRoute(this.activeRaceID, startTime);
		}
	}

	public void StartAnnouncedRace()
	{
		// Arms each dormant ring with its position in the route, which lights them all, so a racer
		// may enter the circuit at any ring.
		int checkpointIndex = 0;
		RaceCheckpoint[] checkpoints = this.activeRace.checkpoints;
		for (int i = 0; i < checkpoints.Length; i++)
		{
			RaceCheckpoint raceCheckpoint = checkpoints[i];
			if (raceCheckpoint.indexInRace == -1)
			{
				raceCheckpoint.ResetCheckpoint(checkpointIndex);
			}
			checkpointIndex++;
		}
		this.raceTimer.SetActive(false);
	}

	public void EndRace(int winner)
	{
		if (playercontrol.localPC)
		{
			foreach (int markerIndex in this.startingPositionsMarkerIndices)
			{
				UI_HUDManager.HUDCanvas.RemoveMarker(markerIndex);
			}
			this.startingPositionsMarkerIndices.Clear();
			if (this.nextCheckpointHUDMarkerIndex != -1)
			{
				UI_HUDManager.HUDCanvas.RemoveMarker(this.nextCheckpointHUDMarkerIndex);
				this.nextCheckpointHUDMarkerIndex = -1;
			}
			if (this.overallRaceCheckpointMarkerIndex != -1)
			{
				UI_HUDManager.HUDCanvas.RemoveMarker(this.overallRaceCheckpointMarkerIndex);
				this.overallRaceCheckpointMarkerIndex = -1;
			}
			if (playercontrol.localPC.hpModule.isCaptain && GMData.GMDataScript.GetOriginalTeam() == winner)
			{
				QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.winRace, 1);
			}
		}
		if (commands.cmds.isServer)
		{
			commands.cmds.RpcEndRace(winner);
			int[] payout = new int[CargoParcel.allCargoDatas.acquireableCargoCount];
			// Each racer's payout is its share of the reward, truncated per cargo: 3 of 6 passes
			// on a 60-unit reward gives 30. Every slot is overwritten for each racer, and racers
			// on one team each pay out to that team.
			foreach (KeyValuePair<shipManager, RaceManager.RaceProgress> keyValuePair in this.progressByRacers)
			{
				shipManager racer = keyValuePair.Key;
				if (racer)
				{
					float checkpointsComplete = keyValuePair.Value.checkpointsComplete;
					for (int i = 0; i < this.reward.Length; i++)
					{
						payout[i] = (int)(checkpointsComplete / (float)this.progressToWin * (float)this.reward[i]);
					}
					GMData.GMDataScript.GiveResourceRewardToTeam(racer.spawnedOnTeam, payout, 12);
				}
			}
			// The winning team's clan gains 400 bonus influence only when
			// CompletePotentialBonusActivity(2) returns true and the team has a clan ID.
			if (GMData.GMDataScript.CompletePotentialBonusActivity(2))
			{
				GMData.GameTeamData gameTeamData = GMData.GMDataScript.teamData[winner];
				if (gameTeamData.clanID > 0UL)
				{
					gameTeamData.clanData.AddBonusInfluence(400);
				}
			}
		}
		if (this.activeRace != null)
		{
			RaceCheckpoint[] checkpoints = this.activeRace.checkpoints;
			for (int i = 0; i < checkpoints.Length; i++)
			{
				checkpoints[i].ResetCheckpoint(-1);
			}
			this.activeRace = null;
		}
	}

	/// <summary>
	/// Called with the index of the ring just passed. It disarms all rings and arms only the next,
	/// wrapping at the end: with 5 rings, index 4 arms ring 0. The local HUD swaps the start
	/// markers for one marker on that next ring.
	/// </summary>
	public void PrepareNextCheckpoint(int checkPointID)
	{
		if (this.activeRace == null)
		{
			return;
		}
		if (playercontrol.localPC)
		{
			foreach (int markerIndex in this.startingPositionsMarkerIndices)
			{
				UI_HUDManager.HUDCanvas.RemoveMarker(markerIndex);
			}
			this.startingPositionsMarkerIndices.Clear();
			if (this.nextCheckpointHUDMarkerIndex != -1)
			{
				UI_HUDManager.HUDCanvas.RemoveMarker(this.nextCheckpointHUDMarkerIndex);
				this.nextCheckpointHUDMarkerIndex = -1;
			}
			if (!this.playerNotifiedOfParticipation)
			{
				this.playerNotifiedOfParticipation = true;
				UI_HUDManager.HUDCanvas.QuestCompletePopup("Ring Passed", "Complete the Circuit to Charge the Loop", "");
			}
		}
		this.activeRace.checkpoints[checkPointID].PlayEffects();
		RaceCheckpoint[] checkpoints = this.activeRace.checkpoints;
		for (int i = 0; i < checkpoints.Length; i++)
		{
			checkpoints[i].ResetCheckpoint(-1);
		}
		int nextIndex = (checkPointID + 1) % this.activeRace.checkpoints.Length;
		RaceCheckpoint raceCheckpoint = this.activeRace.checkpoints[nextIndex];
		raceCheckpoint.ResetCheckpoint(nextIndex);
		if (playercontrol.localPC)
		{
			this.nextCheckpointHUDMarkerIndex = UI_HUDManager.HUDCanvas.AddCompassMarker(23, new UI_HUDManager.CompassMarker(raceCheckpoint.transform, float.MaxValue, false), "", true, false, true);
		}
	}

	/// <summary>
	/// A ship's first pass is accepted at any ring and counts as 1. After that, only the ring
	/// stored in nextCheckpoint advances the count, and other indices are ignored. Reaching
	/// progressToWin ends the race for the ship's team.
	/// </summary>
	public void ShipCompletedCheckpoint(shipManager sm, int checkPointID)
	{
		if (this.activeRace == null)
		{
			return;
		}
		RaceManager.RaceProgress raceProgress;
		if (this.progressByRacers.TryGetValue(sm, out raceProgress))
		{
			if (raceProgress.nextCheckpoint != -1 && raceProgress.nextCheckpoint != checkPointID)
			{
				return;
			}
			raceProgress.nextCheckpoint = (checkPointID + 1) % this.activeRace.checkpoints.Length;
			raceProgress.checkpointsComplete++;
			if (raceProgress.checkpointsComplete == this.progressToWin)
			{
				this.EndRace(sm.spawnedOnTeam);
				return;
			}
		}
		else
		{
			raceProgress = new RaceManager.RaceProgress
			{
				checkpointsComplete = 1,
				nextCheckpoint = (checkPointID + 1) % this.activeRace.checkpoints.Length
			};
			this.progressByRacers.Add(sm, raceProgress);
		}
	}

	public void SyncRace(int raceID)
	{
	}

	private int nextCheckpointHUDMarkerIndex = -1;

	private int overallRaceCheckpointMarkerIndex = -1;

	private List<int> startingPositionsMarkerIndices = new List<int>();

	[SerializeField]
	private float rewardSizeMult = 1f;

	[SerializeField]
	private int[] reward = new int[CargoParcel.allCargoDatas.acquireableCargoCount];

	private CargoParcel.CargoItem[] possibleRewards = new CargoParcel.CargoItem[]
	{
		CargoParcel.CargoItem.aetherium,
		CargoParcel.CargoItem.cyprium,
		CargoParcel.CargoItem.magnesite,
		CargoParcel.CargoItem.nitranite,
		CargoParcel.CargoItem.oil,
		CargoParcel.CargoItem.wood,
		CargoParcel.CargoItem.synthest
	};

	[NonSerialized]
	public List<RaceCheckpoint> activeRaceCheckpoints;

	private RaceManager.Race activeRace;

	private Dictionary<shipManager, RaceManager.RaceProgress> progressByRacers = new Dictionary<shipManager, RaceManager.RaceProgress>();

	private int progressToWin;

	public float raceStartsAtTime;

	public bool raceAnnounced;

	public int activeRaceID;

	private bool playerNotifiedOfParticipation;

	[SerializeField]
	private Race[] allRaces;

	[SerializeField]
	private GameObject raceTimer;

	[SerializeField]
	private TextMeshPro raceTimerText;

	[Serializable]
	private class Race
	{
		public RaceCheckpoint[] checkpoints;
	}

	private class RaceProgress
	{
		public int checkpointsComplete;

		public int nextCheckpoint = -1;
	}
}
