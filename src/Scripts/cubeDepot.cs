using System.Collections.Generic;
using TMPro;
using UnityEngine;

// The hangar's part palette: a button for each part the player has unlocked and may place on this build
// (fort-only parts once it is a fort), filtered by the search bar; a button picks the part to place.
public class cubeDepot : MonoBehaviour
{
    [SerializeField]
    GameObject buttonPrefab;
    [SerializeField]
    Transform buttonParent;
    [SerializeField]
    TMP_InputField searchBar;
    [SerializeField]
    GameObject foldoutMenu;

    List<GameObject> buttons = new List<GameObject>();

    void Start()
    {
        if (searchBar)
        {
            searchBar.onValueChanged.AddListener(delegate { drawButtons(); });
        }
        drawButtons();
    }

    public void drawButtons()
    {
        foreach (GameObject b in buttons)
        {
            Destroy(b);
        }
        buttons.Clear();

        garage g = garage.garageObj;
        if (!g || !g.fc || g.fc.obj == null)
        {
            return;
        }
        string search = searchBar ? searchBar.text.Trim().ToLower() : string.Empty;
        foreach (GameObject prefab in g.fc.obj)
        {
            cubeProps cp = prefab ? prefab.GetComponent<cubeProps>() : null;
            if (!cp || !Available(cp, g.fortOnlyParts > 0) || (search.Length > 0 && !cp.cubeName.ToLower().Contains(search)))
            {
                continue;
            }
            GameObject button = Instantiate(buttonPrefab, buttonParent);
            button.name = cp.cubeName;
            button.SetActive(true);
            UICustomButton ui = button.GetComponent<UICustomButton>();
            ui.text1.text = cp.cubeName;
            if (ui.image)
            {
                ui.image.sprite = cp.invImg;
            }
            int id = cp.objID;
            ui.button.onClick.AddListener(delegate { SelectPart(id); });
            buttons.Add(button);
        }
    }

    static bool Available(cubeProps cp, bool isFort)
    {
        if (cp.hideFromSelection || cp.isAlternate || cp.hideBecauseGrouped)
        {
            return false;
        }
        if (isFort ? !cp.allowedOnForts : (cp.fortsOnly && !cp.showIfNotFort))
        {
            return false;
        }
        if (QuestManager.qm)
        {
            if (!QuestManager.qm.IsChallengeComplete(cp.unlocksWithChallenge))
            {
                return false;
            }
            foreach (QuestManager.Challenge c in cp.extraUnlockChallenges)
            {
                if (!QuestManager.qm.IsChallengeComplete(c))
                {
                    return false;
                }
            }
        }
        return true;
    }

    void SelectPart(int id)
    {
        focus fc = garage.garageObj.fc;
        fc.pInd = id;
        fc.updateCustomCubeDisplays();
    }

    public void CloseFoldoutMenu()
    {
        if (foldoutMenu && foldoutMenu.activeSelf)
        {
            foldoutMenu.SetActive(false);
        }
    }

    public void FocusSearchBar()
    {
        if (searchBar)
        {
            searchBar.Select();
        }
    }
}
