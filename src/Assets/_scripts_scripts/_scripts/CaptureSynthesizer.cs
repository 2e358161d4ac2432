/*
 * Runs a timed capture objective. ActivateSynthesizer starts it, and then Update advances the
 * unlock clock by the match time delta. On the server, Update also rechecks once a second which
 * human ship controls the point, spawns one defender past two thirds of the time, and unlocks when
 * time runs out. Control changes go out by RPC and are applied locally through SetControllingShip,
 * which drives the local player's popups and marker color. UnlockSynthesizer gives the prepared
 * reward to the controlling team and resets, and SendSyncMessage replays the clock and controller.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class CaptureSynthesizer : MonoBehaviour
{
    /// <summary>
    /// Set as a radius but squared in Awake so it can be compared with sqrMagnitude; 100 becomes
    /// 10000.
    /// </summary>
    [SerializeField]
    private float captureRange = 100f;
    private float controlClock;
    [SerializeField]
    private float timeToUnlock = 900f;
    private float unlockClock;

    private shipManager closestShip;
    //this is the ship that will be awarded the reward when the synthesizer is unlocked

    [SerializeField]
    private Transform fanTransform;
    [SerializeField]
    private float fanSpinSpeed;

    /// <summary>
    /// Amount per acquireable cargo index. ActivateSynthesizer fills it, and it is replaced with a
    /// fresh zeroed array after each unlock.
    /// </summary>
    private int[] reward = new int[CargoParcel.allCargoDatas.acquireableCargoCount];

    private bool spawnedDefender;

    [SerializeField]
    private Animator a;
    [SerializeField]
    private CellData cd;

    public bool active;

    [SerializeField]
    private Transform mapMarkerTransform;
    [SerializeField]
    private TextMeshPro mapTimerText;

    [SerializeField]
    private Transform sythesizerContentsTransform;


    [SerializeField]
    private Color controlledColor;
    [SerializeField]
    private Color uncontrolledColor;
    [SerializeField]
    private Transform capturePoint;
    private Image mapMarkerSprite;
    private int markerIndex = -1;

    private void Awake()
    {
        captureRange *= captureRange;
        // Unparents the map marker with a fixed rotation, moves the contents object to this
        // object's old parent, then unparents this object, so none of them follow that parent's
        // later moves.
        mapMarkerTransform.parent = null;
        mapMarkerTransform.rotation = Quaternion.Euler(0f, 180f, 180f);
        sythesizerContentsTransform.parent = transform.parent;
        transform.parent = null;
    }

    private void Update()
    {
        fanTransform.Rotate(0f, 0f, fanSpinSpeed * Time.deltaTime);
        if (active)
        {
            // Animator time runs from 0 to 1 over the unlock period; UnlockSynthesizer sets it to
            // 2.
            a.SetFloat("time", unlockClock / timeToUnlock);
            // controlClock uses frame time for the once-a-second control check, while unlockClock
            // follows the match clock.
            controlClock += Time.deltaTime;
            unlockClock += GMData.GMDataScript.matchTimeDelta;
            mapTimerText.text = ContractAbandoner.FormatTime(Mathf.Max(timeToUnlock - unlockClock, 0f));
            if (commands.cmds.isServer)
            {
                if (controlClock > 1f)
                {
                    controlClock = 0f;
                    DetermineControl();
                }
                // Spawns once per activation, after the clock passes 66% and only if a ship is in
                // the cell; with the default 900 s that is after 594 s.
                if (!spawnedDefender && unlockClock > timeToUnlock * 0.66f && cd.shipsInCell.Count > 0)
                {
                    spawnedDefender = true;
                    cd.SpawnAttackerShip(2, GMData.GMDataScript.teamData.Length - 1, true);
                }
                if (unlockClock > timeToUnlock)
                {
                    UnlockSynthesizer();
                }
            }
        }
    }

    /// <summary>
    /// Picks the nearest non-AI, undestroyed ship inside captureRange (squared distance). If none
    /// qualifies, the current controller keeps control while within 400 units (160000 squared).
    /// </summary>
    private void DetermineControl()
    {
        shipManager best = null;
        float closestDist = float.MaxValue;
        float d;
        foreach (shipManager sm in cd.shipsInCell)
        {
            d = (sm.positionSync.netPosition - capturePoint.position).sqrMagnitude;
            if (!sm.isAI & !sm.sProps.destroyed && d < captureRange && d < closestDist)
            {
                closestDist = d;
                best = sm;
            }
        }
        if (!best && closestShip && !closestShip.sProps.destroyed)
        {
            if((closestShip.positionSync.netPosition - capturePoint.position).sqrMagnitude < 160000f)
            {
                best = closestShip;
            }
        }
        // Only a change is sent by RPC and applied locally; closestShip is then set to the new
        // pick.
        if (best != closestShip)
        {
            commands.cmds.RpcSetSynthesizerController(best?.gameObject);
            SetControllingShip(best?.gameObject);
        }
        closestShip = best;
    }

    public void SetControllingShip(GameObject ship)
    {
        // Whether the local team had control is worked out from the old controller before
        // closestShip is overwritten.
        bool lostControl = false;
        if (mapMarkerSprite)
        {
            // The marker goes back to the uncontrolled color and turns to the controlled color
            // only if the local team now holds the point.
            mapMarkerSprite.color = uncontrolledColor;
        }
        if (closestShip & playercontrol.localPC && closestShip.team == playercontrol.localPC.hpModule.team)
        {
            lostControl = true;
        }
        closestShip = ship?.GetComponent<shipManager>();
        if (playercontrol.localPC)
        {
            if (closestShip)
            {
                if (closestShip.team == playercontrol.localPC.hpModule.team)
                {
                    QuestManager.qm.ChallengePopup("Your crew controls the synthesizer.");
                    QuestManager.qm.AdvanceQuestObjective(16, 0, 1);
                    if (mapMarkerSprite)
                    {
                        mapMarkerSprite.color = controlledColor;
                    }
                }
                else if (lostControl)
                {
                    QuestManager.qm.ChallengePopup("Your crew lost control of the synthesizer.");
                }
            }
            else if (lostControl)
            {
                QuestManager.qm.ChallengePopup("Your crew lost control of the synthesizer.");
            }
        }
    }

    public void ActivateSynthesizer(float t)
    {
        controlClock = 1f;
        unlockClock = t;
        bool wasActive = active;
        active = true;
        a.SetFloat("time", 0f);
        // Fills two reward entries: 100 of the packaging index of cargo data 41, and a random
        // reward cargo sized to about 100000 gold. For example, a goldValue of 250 gives 400
        // units. If both map to the same index, the second value replaces the first.
        reward[CargoParcel.allCargoDatas.cargoDatas[41].packagingIndex] = 100;
        CargoParcel.CargoItem rewardCargo = (CargoParcel.CargoItem)buildPrefabs.bpf.GetRandomReward();
        reward[rewardCargo.CargoToIndex()] = 100000 / CargoParcel.allCargoDatas.cargoDatas[(int)rewardCargo].goldValue;
        // The notification and HUD marker are added only for a local player, and only when going
        // from inactive to active.
        if (playercontrol.localPC & !wasActive)
        {
            NotificationCenter.Notify("Synthesizer active. The nearest functioning ship will claim its contents.");
            UI_HUDManager.CompassMarker m = new UI_HUDManager.CompassMarker(capturePoint, 400f, false);
            markerIndex = UI_HUDManager.HUDCanvas.AddCompassMarker(UI_HUDManager.CompassMarkerIDs.synthesizer, m, "", true, true, true);
            mapMarkerSprite = UI_HUDManager.HUDCanvas.GetMarkerSprite(markerIndex);
            m.mapMarker = mapMarkerTransform;
            m.customMapMarker = true;
        }
        mapMarkerTransform.gameObject.SetActive(true);
        GMData.GMDataScript.activeSynthesizer = this;
        mapMarkerTransform.position = new Vector3(transform.position.x, 99.32f, transform.position.z);
        spawnedDefender = false;
        if (commands.cmds.isServer)
        {
            // Only the server rebroadcasts; clients run this from that RPC and do not send it
            // again.
            commands.cmds.RpcSetActiveSynthesizer(cd.location.x, cd.location.y, t);
        }
    }

    public void SendSyncMessage(commands cmds)
    {
        cmds.RpcSetActiveSynthesizer(cd.location.x, cd.location.y, unlockClock);
        cmds.RpcSetSynthesizerController(closestShip?.gameObject);
    }

    public void UnlockSynthesizer()
    {
        active = false;
        if (playercontrol.localPC)
        {
            // Allied teams also count as claiming the contents for the local player's notification
            // and quest progress.
            if (closestShip && GMData.GMDataScript.AreTeamsAllied(closestShip.team, playercontrol.localPC.hpModule.team))
            {
                NotificationCenter.Notify("Synthesizer unlocked. Your crew claimed the contents.");
                QuestManager.qm.AdvanceQuestObjective(16, 1, 1);
                QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.captureSynth3);
                QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.captureSynth6);
                QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyCaptureSynth);
            }
            if (markerIndex > -1)
            {
                UI_HUDManager.HUDCanvas.RemoveMarker(markerIndex);
                mapMarkerSprite = null;
            }
            a.SetFloat("time", 2f);
        }
        // The reward goes to the controlling team only on the server, and nobody gets it if no
        // ship controls the point at unlock.
        if (commands.cmds.isServer & closestShip)
        {
            GMData.GMDataScript.GiveResourceRewardToTeam(closestShip.team, reward, 10);
            if (GMData.GMDataScript.CompletePotentialBonusActivity(3))
            {
                GMData.GameTeamData gameTeamData = GMData.GMDataScript.teamData[closestShip.team];
                if (gameTeamData.clanID > 0)
                {
                    gameTeamData.clanData.AddBonusInfluence(200);
                }
            }
        }
        // Reset after the server has used the reward, so the next activation starts from zeros.
        reward = new int[CargoParcel.allCargoDatas.acquireableCargoCount];
        closestShip = null;
        mapMarkerTransform.gameObject.SetActive(false);
        GMData.GMDataScript.activeSynthesizer = null;
        if (commands.cmds.isServer)
        {
            commands.cmds.RpcDeactivateSynthesizer(cd.location.x, cd.location.y);
        }
    }
}
