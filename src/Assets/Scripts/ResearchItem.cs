/*
 * Drives one node of a research tree. Each item takes a status from QuestManager (locked,
 * complete, affordable or unaffordable), colours its ring and icon to match, and on click fills
 * the shared ResearchManager panel. Research starts only in the affordable state and completes
 * after the left button is held for timeToResearch seconds; releasing early cancels it. Completion
 * spends the adjusted cost, marks the challenge done, saves, and asks every item to refresh
 * through the manager's updateResearchStatuses flag.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class ResearchItem : MonoBehaviour, IPointerDownHandler
{
    [SerializeField] ResearchManager rm;

    [SerializeField] public QuestManager.Challenge challengeCompletes;
    [SerializeField] QuestManager.Challenge[] challengesRequiredToAttempt;
    readonly float timeToResearch = 2f;
    [SerializeField] public QuestManager.Challenge challengeShortcut;
    [SerializeField] public cubeProps.ResourceCost[] researchCost;

    [SerializeField] Image researchStatusRing;
    [SerializeField] Color researchCompleteColor;
    [SerializeField] Color researchReadyColor;
    [SerializeField] Color researchLockedColor;
    [SerializeField] Image researchIcon;
    [SerializeField] Color researchIconUnlocked;
    [SerializeField] Color researchIconLocked;

    public string researchName;
    [TextArea]
    public string reseatchDescription;
    public int researchStatus;
    float researchProgress;
    bool researching;

    /// <summary>
    /// Scales each base cost by progress on challengeShortcut, from 1 at no progress down to 0.5 at
    /// the goal, truncating to int. For example, cost 40 with 3 of 6 done gives ratio 0.5,
    /// multiplier 0.75 and cost 30. Returns a new array and leaves researchCost unchanged.
    /// </summary>
    public cubeProps.ResourceCost[] GetResearchCost()
    {
        cubeProps.ResourceCost[] adjustedResearchCost = new cubeProps.ResourceCost[researchCost.Length];
        float hintMultiplier = 1f;
        if (challengeShortcut != QuestManager.Challenge.none)
        {
            hintMultiplier = (float)QuestManager.qm.GetChallengeProgress(challengeShortcut) / QuestManager.qm.challengeDatum[(int)challengeShortcut].goal;
            hintMultiplier = Mathf.Lerp(1f, 0.5f, Mathf.Clamp01(hintMultiplier));
        }
        
        for (int i = 0; i < adjustedResearchCost.Length; i++) 
        {
            adjustedResearchCost[i] = new cubeProps.ResourceCost
            {
                resource = researchCost[i].resource,
                cost = (int)(researchCost[i].cost * hintMultiplier)
            };
        }

        return adjustedResearchCost; 
    }

    void Start()
    {
        UpdateVisualStatus();
    }

    /// <summary>
    /// An empty requirement list unlocks the item; otherwise completing any one listed challenge is
    /// enough.
    /// </summary>
    bool CanAttempt() 
    {
        if (challengesRequiredToAttempt.Length == 0) 
        {
            return true;
        }

        foreach (QuestManager.Challenge c in challengesRequiredToAttempt) 
        {
            if (QuestManager.qm.IsChallengeComplete(c)) 
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// researchStatus also serves as the index into ResearchManager's button strings: 0 locked, 1
    /// complete, 2 ready, 3 insufficient resources.
    /// </summary>
    public void UpdateVisualStatus() 
    {
        if (!CanAttempt()) 
        {
            researchStatus = 0;
            researchStatusRing.color = researchLockedColor;
            researchIcon.color = researchIconLocked;
        } 
        else if (QuestManager.qm.IsChallengeComplete(challengeCompletes)) 
        {
            researchStatus = 1;
            researchStatusRing.color = researchCompleteColor;
            researchIcon.color = researchIconUnlocked;
        } 
        else 
        {
            bool canAfford = QuestManager.qm.CanAffordParcelCost(GetResearchCost());
            if (!canAfford)
            {
                researchStatus = 3;
                researchStatusRing.color = researchReadyColor;
                researchIcon.color = researchIconUnlocked;
            }
            else
            {
                researchStatus = 2;
                researchStatusRing.color = researchReadyColor;
                researchIcon.color = researchIconUnlocked;
            }            
        }
    }

    void StartReseaching() 
    {
        researching = true;
    }

    void CancelResearch() 
    {
        researching = false;
        researchProgress = 0f;
        rm.UpdateReseachProgress(0f);
        rm.UpdateResearchButtonText(researchStatus);
    }

    /// <summary>
    /// Affordability is checked again at completion; if the check fails, the item only resets its
    /// progress.
    /// </summary>
    void CompleteResearch() 
    {        
        CancelResearch();
        rm.UpdateReseachProgress(0f);
        rm.updateResearchStatuses = true;
        cubeProps.ResourceCost[] locCost = GetResearchCost();
        if (QuestManager.qm.CanAffordParcelCost(locCost)) 
        {
            // complete research            
            QuestManager quests = QuestManager.qm;
            QuestManager.qm.ExpenseResearch(locCost);
            QuestManager.qm.CompleteResearch(challengeCompletes);
            QuestManager.qm.SaveProgress();
            rm.Configure(this);
            if (garage.garageObj)
            {
                garage.garageObj.cd.drawButtons();
                garage.garageObj.UpdateStockpileText();
            }
            // Pushes the shortcut challenge by exactly the amount left to its goal, so it
            // completes along with the research.
            if (!QuestManager.qm.IsChallengeComplete(challengeShortcut))
            {
                quests.ForceAdvanceChallenge(challengeShortcut, quests.challengeDatum[(int)challengeShortcut].goal - quests.GetChallengeProgress(challengeShortcut), false);
            }
        }
    }

    /// <summary>
    /// Progress builds only while researching. Releasing the left button cancels the research and
    /// resets progress, and passing timeToResearch completes it.
    /// </summary>
    void Update()
    {
        if (researching) 
        {
            researchProgress += Time.deltaTime;
            rm.UpdateReseachProgress(Mathf.Clamp01(researchProgress / timeToResearch));
            if (!UniversalInput.currentInput.GetButton(UniversalControl.leftClick)) 
            {
                CancelResearch();
                return;
            } else if (researchProgress > timeToResearch) 
            {
                CompleteResearch();
                return;
            }
        }
        // Every item re-evaluates its status each frame while the manager's flag is set; the flag
        // is not cleared here.
        if (rm.updateResearchStatuses) 
        {
            UpdateVisualStatus();
        }
    }

    /// <summary>
    /// Resets a hold in progress when the item is disabled, so progress does not carry over.
    /// </summary>
    private void OnDisable()
    {
        if (researching) 
        {
            CancelResearch();
        }
    }

    /// <summary>
    /// A click always selects the item in the panel; holding starts only when status is 2
    /// (affordable).
    /// </summary>
    public void OnPointerDown(PointerEventData eventData)
    {
        rm.Configure(this);
        rm.UpdateResearchButtonText(researchStatus);
        if (researchStatus == 2)
        {
            StartReseaching();
        }        
    }
}
