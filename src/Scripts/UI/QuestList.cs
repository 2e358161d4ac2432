/*
 * Drives the quest menu: it sorts each quest's header into the unclaimed, in-progress or completed
 * group, lists the selected quest's stages as progress entries with a claim button, and keeps a
 * one-line tracking message for the pinned quest. SortQuestList runs on enable and after a claim,
 * and it ends by re-inspecting the selected quest so the panel matches the new grouping. The
 * pinned quest is stored on the QuestManager, while this class keeps the challenge it is currently
 * reporting. Challenge-advance events, pinning and claiming all lead to UpdatePinnedNotification,
 * which passes the text to QuestStageUpdate subscribers.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class QuestList : MonoBehaviour
{
    [SerializeField] private QuestManager qm;
    [SerializeField] private Transform completeQuestsHeader;
    [SerializeField] private Transform uncompleteQuestsHeader;
    [SerializeField] private Transform unclaimedQuestsHeader;
    [SerializeField] private GameObject claimRewardButton;
    [SerializeField] private Text claimRewardText;

    /// <summary>
    /// Null until a quest is inspected; ClaimQuestReward and PinVisibleQuest act on it, and
    /// SortQuestList re-inspects it.
    /// </summary>
    private QuestManager.Quest visibleQuest;

    /// <summary>
    /// Template for objective entries: clones are created under the template's own parent and then
    /// switched on.
    /// </summary>
    public ChallengeEntry questObjectiveProto;

    public delegate void QuestStageUpdateEvent(string s);

    /// <summary>
    /// Receives the tracking text for the pinned quest; an empty string means there is nothing to
    /// show.
    /// </summary>
    public QuestStageUpdateEvent QuestStageUpdate;

    private string rewardUnclaimed = "Quest Complete!\nClaim Reward";
    private string rewardClaimed = "Quest Complete!\nReward Claimed";
    [SerializeField] private Text trackButtonText;
    [SerializeField] private GameObject trackQuestButton;
    /// <summary>
    /// Entries spawned by the last InspectQuest call; each call destroys them before it builds new
    /// ones.
    /// </summary>
    List<ChallengeEntry> questObjectiveEntries = new List<ChallengeEntry>();
    public Text descriptionText;

    /// <summary>
    /// Challenge that the tracking message currently reports; none means no message.
    /// </summary>
    QuestManager.Challenge pinnedChallenge = QuestManager.Challenge.none;

    private void Awake()
    {
        // Subscribed here and removed in OnDestroy, so pinned progress keeps updating for as long
        // as this object exists, even while it is disabled.
        qm.ChallengeAdvanceEvent += MaybePinnedChallengeAdvanced;
    }

    private void OnEnable()
    {
        // Regrouping on every enable picks up progress made while the menu was closed.
        SortQuestList();
    }

    private void SortQuestList()
    {
        // First pass: a quest is listed only if every challenge required by its first stage is
        // complete, so each quest needs at least one stage.
        foreach (QuestManager.Quest quest in qm.allQuests)
        {
            bool makeVisible = true;
            foreach (QuestManager.Challenge requirement in quest.questStages[0].requiresChallenges)
            {
                if (!qm.IsChallengeComplete(requirement))
                {
                    makeVisible = false;
                    break;
                }
            }
            if (makeVisible) quest.menuHeader.gameObject.SetActive(true);
            else
            {
                quest.menuHeader.gameObject.SetActive(false);
                continue;
            }

            // A finished quest whose completion challenge is not yet set still has its reward
            // unclaimed.
            if (qm.IsQuestComplete(quest) && !qm.IsChallengeComplete(quest.completionChallenge)) 
            {
                quest.menuHeader.SetAsLastSibling();
                quest.menuHeader.SetParent(unclaimedQuestsHeader, false);
            }
        }
        // These passes append with SetAsLastSibling, so headers within each group follow the order
        // of allQuests.
        foreach (QuestManager.Quest quest in qm.allQuests)
        {
            if (!qm.IsQuestComplete(quest))
            {
                quest.menuHeader.SetParent(uncompleteQuestsHeader, false);
                quest.menuHeader.SetAsLastSibling();
            }
        }
        foreach (QuestManager.Quest quest in qm.allQuests)
        {
            if (qm.IsQuestComplete(quest) && qm.IsChallengeComplete(quest.completionChallenge))
            {
                quest.menuHeader.SetParent(completeQuestsHeader, false);
                quest.menuHeader.SetAsLastSibling();
            }
        }

        if (visibleQuest != null) InspectQuest(visibleQuest);
    }

    public void ClaimQuestReward()
    {
        QuestManager.Quest q = visibleQuest;
        if (qm.IsChallengeComplete(q.completionChallenge)) 
        {
            return; //Although if we got this far, this should never happen.
        }

        // Unpins before claiming so the tracking message stops reporting a finished quest.
        if (qm.pinnedQuest == q) PinQuest(null);

        qm.ForceAdvanceChallenge(q.completionChallenge, 1, true); //invocation: targeted challenge always increments by 1
        claimRewardText.text = rewardClaimed;
        qm.GiveQuestReward(q);
        // Runs after the completion challenge is set, so the header moves to the completed group
        // and the re-inspect shows the claimed label.
        SortQuestList();

        if (garage.garageObj)//For protecting against editor-runtime weirdness
        {
            garage.garageObj.cd.drawButtons(); //If these rewards unlocked new parts
        }
    }

    public void InspectQuest(int g)
    {
        // g indexes allQuests, so it must be a valid position in that list.
        InspectQuest(qm.allQuests[g]);
    }

    public void InspectQuest(QuestManager.Quest g)
    {
        visibleQuest = g;
        // Clears the hover handler before destroying each entry; the null check skips entries that
        // are already destroyed.
        foreach (ChallengeEntry ce in questObjectiveEntries) 
        {
            if (ce)
            {
                ce.WhenMousedOverEvent = null;
                Destroy(ce.gameObject);
            } 
        }
        questObjectiveEntries.Clear();

        // makeVisible marks the first stage whose required challenges are not all complete; that
        // stage and every later one get no entry. For a three-stage quest whose second stage needs
        // an unfinished challenge, only the first stage is listed.
        bool makeVisible = false;
        bool makeButtonVisible = true;
        foreach (QuestManager.QuestStage qs in visibleQuest.questStages)
        {
            foreach (QuestManager.Challenge requirement in qs.requiresChallenges)
            {
                if (!qm.IsChallengeComplete(requirement))
                {
                    makeVisible = true;
                    break;
                }
            }
            // When stages are hidden, the claim button also needs the whole quest to be complete.
            if (makeVisible) { makeButtonVisible &= qm.IsQuestComplete(visibleQuest); break; }

            ChallengeEntry ce = Instantiate(questObjectiveProto.gameObject, questObjectiveProto.transform.parent).GetComponent<ChallengeEntry>();


            QuestManager.Challenge c = qs.questChallenge;
            // The button shows only if the challenge of every listed stage is complete.
            makeButtonVisible &= qm.IsChallengeComplete(c);


            ce.gameObject.SetActive(true);
            questObjectiveEntries.Add(ce);

            int p = qm.GetChallengeProgress(c);

            // challengeDatum is indexed by the Challenge value cast to int.
            ce.SetProgress(p, qm.challengeDatum[(int)c].goal);
            ce.challengeName.text = qm.challengeDatum[(int)c].shortName;
            ce.challengeIndex = (int)c;
            ce.WhenMousedOverEvent += InspectQuestObjective;
        }

        if (makeButtonVisible)
        {
            claimRewardButton.SetActive(true);
            if (qm.IsChallengeComplete(visibleQuest.completionChallenge))
            {
                claimRewardText.text = rewardClaimed;
            }
            else
            {
                claimRewardText.text = rewardUnclaimed;
            }
        }
        else claimRewardButton.SetActive(false);

        // -1 shows the quest's own description rather than an objective's.
        InspectQuestObjective(-1);

        trackQuestButton.SetActive(true);
        if (qm.pinnedQuest == visibleQuest) trackButtonText.text = "Untrack Quest";
        else trackButtonText.text = "Track Quest";
    }

    public void InspectQuestObjective(int c)
    {
        // Negative values select the quest description; any other value indexes challengeDatum.
        if (c < 0) descriptionText.text = visibleQuest.questDescription;
        else descriptionText.text = qm.challengeDatum[c].description;
    }

    public void PinVisibleQuest() // Intended for use with a button. No arguments
    {
        PinQuest(visibleQuest);
    }

    public void PinQuest(QuestManager.Quest quest)
    {
        //If we click the same quest we already pinned. Unpin it and return
        if(qm.pinnedQuest == quest)
        {
            qm.pinnedQuest = null;
            // Stores -1 as the saved pinned index.
            PlayerPrefs.SetInt("pinnedQuest", -1);
            UpdatePinnedNotification();
            if (qm.pinnedQuest == quest) trackButtonText.text = "Untrack Quest";
            else trackButtonText.text = "Track Quest";
            return;
        }

        if(quest == null)
        {
            qm.pinnedQuest = null;
            trackButtonText.text = "Track Quest";
            UpdatePinnedNotification();
            return;
        }
        // Saves the quest's position in allQuests under pinnedQuest; a quest that is not in the
        // list saves nothing.
        int c = 0;
        foreach(QuestManager.Quest q in qm.allQuests)
        {
            if(q == quest)
            {
                PlayerPrefs.SetInt("pinnedQuest", c);
                break;
            }
            c++;
        }
        qm.pinnedQuest = quest;
        
        // Tracks the first stage challenge that is not yet complete, or the completion challenge
        // when every stage is done. With stage 1 done and stage 2 open, stage 2 is tracked.
        bool questOpen = true;
        foreach(QuestManager.QuestStage qs in quest.questStages)
        {
            if (!qm.IsChallengeComplete(qs.questChallenge))
            {
                pinnedChallenge = qs.questChallenge;
                questOpen = false;
                break;
            }
        }
        if (questOpen)
        {
            pinnedChallenge = quest.completionChallenge;
        }

        UpdatePinnedNotification();

        if (qm.pinnedQuest == quest) trackButtonText.text = "Untrack Quest";
        else trackButtonText.text = "Track Quest";
    }

    public void MaybePinnedChallengeAdvanced(QuestManager.Challenge c)
    {
        if (qm.pinnedQuest != null)
        {
            // Refreshes when the tracked challenge or the completion challenge advanced. Otherwise
            // tracking switches to c if c is an unfinished stage challenge of the pinned quest, so
            // progress on another stage takes over the message.
            if (c == pinnedChallenge || qm.pinnedQuest.completionChallenge == c)
            {
                UpdatePinnedNotification();
            }
            else
            {
                foreach (QuestManager.QuestStage qs in qm.pinnedQuest.questStages)
                {
                    if (!qm.IsChallengeComplete(qs.questChallenge) && qs.questChallenge == c)
                    {
                        pinnedChallenge = qs.questChallenge;
                        UpdatePinnedNotification();
                        break;
                    }
                }
            }

        }
    }

    public void UpdatePinnedNotification()
    {
        if (qm.pinnedQuest == null || pinnedChallenge == QuestManager.Challenge.none) 
        {
            QuestStageUpdate?.Invoke("");
            return;
        }

       

        bool questOpen = true;
        // If the tracked challenge has finished, tracking moves to the first unfinished stage;
        // questOpen stays true only when no stage is left.
        if (qm.IsChallengeComplete(pinnedChallenge))
        {
            foreach (QuestManager.QuestStage qs in qm.pinnedQuest.questStages)
            {
                if (!qm.IsChallengeComplete(qs.questChallenge))
                {
                    pinnedChallenge = qs.questChallenge;
                    questOpen = false;
                    break;
                }
            }
        }
        else
        {
            foreach (QuestManager.QuestStage qs in qm.pinnedQuest.questStages)
            {
                if (!qm.IsChallengeComplete(qs.questChallenge))
                {
                    questOpen = false;
                    break;
                }
            }

        }

        QuestManager.ChallengeData cd = qm.challengeDatum[(int)pinnedChallenge];
        string message;

        // With every stage done, the message depends on whether the reward has been claimed.
        if (questOpen)
        {
            cd = qm.challengeDatum[(int)qm.pinnedQuest.completionChallenge];
            if (qm.IsChallengeComplete(qm.pinnedQuest.completionChallenge)) message = $"{qm.pinnedQuest.questName} complete!";
            else message = $"{qm.pinnedQuest.questName} complete. Claim your reward!";
        }
        else if (pinnedChallenge != QuestManager.Challenge.none)
        {
            // Shows the name with progress over goal; progress 2 toward a goal of 5 gives (2/5).
            message = $"{cd.name} ({qm.GetChallengeProgress(pinnedChallenge)}/{cd.goal})";
        }
        else message = "";

        QuestStageUpdate?.Invoke(message);
    }

    private void OnDestroy()
    {
        // Unity's bool check skips the unsubscribe when qm has already been destroyed.
        if(qm) qm.ChallengeAdvanceEvent -= MaybePinnedChallengeAdvanced;
    }
}
