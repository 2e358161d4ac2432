/*
 * Runs the research panel that all ResearchItems share. It shows the selected item's name,
 * description, unlocked cube names and per-resource costs, draws the hold-to-research progress bar
 * and button label, zooms the panel with the mouse wheel and cycles through pages of items. Items
 * call Configure, UpdateReseachProgress and UpdateResearchButtonText and read
 * updateResearchStatuses, which OnEnable sets so the items refresh whenever the panel opens.
 */
using UnityEngine;
using UnityEngine.UI;

public class ResearchManager : MonoBehaviour
{
    [SerializeField] Text researchNameText;
    [SerializeField] Text researchDescriptionText;
    [SerializeField] Text researchUnlocksText;
    [SerializeField] ResearchCost[] costDisplays;
    [SerializeField] ResearchCost shortcutProgress;

    [SerializeField] GameObject researchTutorialPopup;
    [SerializeField] RectTransform researchPanel;
    float zoom;
    public bool updateResearchStatuses;

    readonly string nameBreak = ", ";

    float zoomSpeed = 0.25f;
    Vector3 minScale = new Vector3(0.5f, 0.5f, 0.5f);
    Vector3 maxScale = Vector3.one;

    [SerializeField] RectTransform researchProgressBar;
    Vector3 minProgressScale = new Vector3(0f, 1f, 1f);
    Vector3 maxProgressScale = new Vector3(1f, 1f, 1f);

    [SerializeField] Text researchButtonText;
    readonly string[] researchButtonStrings = {  
        "Research Locked",
        "Research Complete",
        "Ready to Research",
        "Insufficient Resources",
        "Researching..."
    };

    int activePage;
    [SerializeField] GameObject[] pages;

    void Start()
    {
        // tutorialsShown is a bit mask; the popup appears while the bit with value 4 is unset.
        if ((PlayerPrefs.GetInt("tutorialsShown") & 4) == 0) 
        {
            researchTutorialPopup.SetActive(true);
        }

        ShowActivePage();
    }

    void Update()
    {
        if (UniversalInput.currentInput.GetAxis(UniversalControl.mouseWheel) != 0) 
        {
            // Each wheel unit moves zoom by 0.25 * 0.3 = 0.075, clamped to 0..1, and zoom maps
            // linearly to a scale from 0.5 to 1. One unit up from zoom 0 gives scale 0.5375.
            zoom = Mathf.Clamp01(zoomSpeed * UniversalInput.currentInput.GetAxis(UniversalControl.mouseWheel) * 0.3f + zoom);
            researchPanel.localScale = Vector3.Lerp(minScale, maxScale, zoom);
        }
    }

    void OnEnable() 
    {
        updateResearchStatuses = true;
    }

    public void UpdateReseachProgress(float p) 
    {
        // A p of 0 collapses the bar's width and 1 shows it full; the height does not change.
        researchProgressBar.transform.localScale = Vector3.Lerp(minProgressScale, maxProgressScale, p);
    }

    public void UpdateResearchButtonText(int t) 
    {
        // t must be 0 to 4; ResearchItem passes its researchStatus.
        researchButtonText.text = researchButtonStrings[t];
    }

    /// <summary>
    /// Pages wrap in both directions, so Next on the last page returns to the first.
    /// </summary>
    public void NextPage() 
    {
        activePage++;
        if (activePage >= pages.Length) 
        {
            activePage = 0;
        }
        ShowActivePage();
    }

    public void PreviousPage()
    {
        activePage--;
        if (activePage < 0) 
        {
            activePage = pages.Length - 1;
        }
        ShowActivePage();
    }

    void ShowActivePage() 
    {
        for (int i = 0; i < pages.Length; i++) 
        {
            if (i == activePage)
            {
                // SetActive is called only when the state actually changes.
                if (!pages[i].activeSelf)
                    pages[i].SetActive(true);
            }
            else
            {
                if (pages[i].activeSelf)
                    pages[i].SetActive(false);
            }
        }
    }

    /// <summary>
    /// Advances by 1 each challenge with an index from 91 to 124, except the six excluded ones,
    /// then redraws the garage's build buttons.
    /// </summary>
    public void UnlockAllOldParts()
    {
        // unlockss everything that was available in legacy mode - no need to unlock other new stuff
        for (int i = 91; i < 125; i++)
        {
            if (i != 100 && i != 102
                && i != 106
                && i != 105 && i != 98 && i != 97
                )
            {
                QuestManager.qm.AdvanceChallenge((QuestManager.Challenge)i, 1);
            }
            
        }
        garage.garageObj.cd.drawButtons();
    }

    public void Configure(ResearchItem ri)
    {
        researchNameText.text = ri.researchName;
        // After each text change, the name, description and unlocks texts are resized to half
        // their preferred height.
        researchNameText.rectTransform.sizeDelta = new Vector2(researchNameText.rectTransform.sizeDelta.x, researchNameText.preferredHeight / 2f);
        researchDescriptionText.text = ri.reseatchDescription;
        researchDescriptionText.rectTransform.sizeDelta = new Vector2(researchDescriptionText.rectTransform.sizeDelta.x, researchDescriptionText.preferredHeight / 2f);
        
        researchUnlocksText.text = string.Empty;

        if (ri.challengeShortcut != QuestManager.Challenge.none)
        {
            shortcutProgress.SetProgress(QuestManager.qm.GetChallengeProgress(ri.challengeShortcut), QuestManager.qm.challengeDatum[(int)ri.challengeShortcut].goal);
        } 
        else 
        {
            // Items without a shortcut show 0/0, which ResearchCost draws as a full bar.
            shortcutProgress.SetProgress(0, 0);
        }

        if (ri.challengeCompletes != QuestManager.Challenge.none) 
        {
            // find bf cube with challenge
            cubeProps unlock;
            bool start = true;
            // Collects every non-alternate prefab unlocked by the item's challenge and joins their
            // names with a comma after the first.
            foreach (GameObject prefab in buildPrefabs.bpf.prefabs) 
            {
                unlock = prefab.GetComponent<cubeProps>();
                if (unlock.unlocksWithChallenge == ri.challengeCompletes && !unlock.isAlternate)
                {
                    if (start) 
                    {
                        researchUnlocksText.text += unlock.cubeName;
                    } 
                    else 
                    {
                        researchUnlocksText.text += nameBreak + unlock.cubeName;
                    }
                    
                    start = false;
                }
            }
        }

        researchUnlocksText.rectTransform.sizeDelta = new Vector2(researchUnlocksText.rectTransform.sizeDelta.x, researchUnlocksText.preferredHeight / 2f);

        // Uses the same 1-to-0.5 shortcut scaling as ResearchItem.GetResearchCost.
        float hintMultiplier = 1f;
        if (ri.challengeShortcut != QuestManager.Challenge.none)
        {            
            hintMultiplier = (float)QuestManager.qm.GetChallengeProgress(ri.challengeShortcut) / QuestManager.qm.challengeDatum[(int)ri.challengeShortcut].goal;            
            hintMultiplier = Mathf.Lerp(1f, 0.5f, Mathf.Clamp01(hintMultiplier));
        }
        for (int i = 0; i < costDisplays.Length; i++) 
        {
            if (i < ri.researchCost.Length) 
            {
                costDisplays[i].gameObject.SetActive(true);
                int resourceCost = (int)ri.researchCost[i].resource;                
                costDisplays[i].resourceText.text = CargoParcel.GetResourceName(resourceCost);
                int cargoCount;
                // UnboxParcel gives a multiple for the cost and, through cargoCount, the stockpile
                // slot to compare against. Truncation happens before the multiple applies, so cost
                // 10 at multiplier 0.75 with multiple 3 shows 7 * 3 = 21.
                int multiple = buildPrefabs.bpf.UnboxParcel(resourceCost, out cargoCount);
                int cost = ri.researchCost[i].cost;                
                cost = (int)(cost * hintMultiplier);
                cost *= multiple;
                costDisplays[i].SetProgress(QuestManager.qm.resourceStockpile.resources[CargoItemExtensions.CargoToIndex(cargoCount)], cost);
            } 
            else 
            {
                // Displays beyond the item's number of costs are hidden.
                costDisplays[i].gameObject.SetActive(false);
            }
        }
    }
}
