/*
 * Drives which menu screen is showing by treating menuMode as a small state machine. Assigning a
 * new mode hides every panel that does not belong to it, shows the panel for the new mode,
 * switches the cursor between locked and free, and records the previous mode for OpenLastMenu. The
 * mode is also copied into QuestManager.qm.leftFromMenu, which Start reads back to restore the
 * same screen when the scene loads again. Start also sets up shader globals, the player alias, the
 * sandbox map and saved key rebinds, and EnterServerBrowser autosaves the ship before loading the
 * lobby scene.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using Steamworks;

public class menu : MonoBehaviour
{
    /// <summary>
    /// Cast from int by SetMenuMode, so the order of these values must match any int the UI passes
    /// in, e.g. 0 is building and 12 is none.
    /// </summary>
    public enum MenuMode { building, partsMenu, verifying, splashMenu, settings, research, challenges, cosmetics, quests, stockpile, tutorials, shipStats, none }

    [SerializeField]
    MenuMode _menuMode = MenuMode.settings;

    /// <summary>
    /// Mode that was active before the most recent change, so OpenLastMenu goes back exactly one
    /// step.
    /// </summary>
    MenuMode lastMenuMode;

    public MenuMode menuMode
    {
        get { return _menuMode; }
        set
        {
            // Assigning the mode that is already current does nothing, so panels are neither reset
            // nor shown again.
            if (value != menuMode)
            {
                lastMenuMode = _menuMode;

                // Stored on the QuestManager so the mode survives a scene reload and Start can
                // restore it.
                QuestManager.qm.leftFromMenu = value;

                _menuMode = value;
                if (splashMenus.activeSelf && value != MenuMode.splashMenu)
                    splashMenus.SetActive(false);

                if (partMenus.activeSelf && value != MenuMode.building && value != MenuMode.partsMenu)
                    partMenus.SetActive(false);

                if (buildHUD.activeSelf && value != MenuMode.building)
                    buildHUD.SetActive(false);

                if (optionsMenu.activeSelf && value != MenuMode.settings)
                    optionsMenu.SetActive(false);
                if (QuestManager.qm.researchMenu.activeSelf && value != MenuMode.research)
                    QuestManager.qm.researchMenu.SetActive(false);
                if (QuestManager.qm.challengeMenu.activeSelf && value != MenuMode.challenges)
                    QuestManager.qm.challengeMenu.SetActive(false);
                if (QuestManager.qm.cosmeticMenu.activeSelf && value != MenuMode.cosmetics)
                    QuestManager.qm.cosmeticMenu.SetActive(false);
                if (QuestManager.qm.questMenu.gameObject.activeSelf && value != MenuMode.quests)
                    QuestManager.qm.questMenu.gameObject.SetActive(false);
                // Hidden on every mode change, whatever the target mode is.
                if (garage.garageObj.saveTileSelector.gameObject.activeSelf)
                    garage.garageObj.saveTileSelector.gameObject.SetActive(false);

                if (QuestManager.qm.stockpileMenu.activeSelf && value != MenuMode.stockpile)
                    QuestManager.qm.stockpileMenu.SetActive(false);

                if (QuestManager.qm.cargoHaulMenu.activeSelf && menuMode != MenuMode.partsMenu)
                    QuestManager.qm.cargoHaulMenu.SetActive(false);

                if (shipStatsMenu.activeSelf && value != MenuMode.shipStats)
                    shipStatsMenu.SetActive(false);

                // Leaving none brings back the wand objects that the none case hides.
                if(lastMenuMode == MenuMode.none)
                {
                    garage.garageObj.fc.wand.gameObject.SetActive(true);
                    garage.garageObj.fc.wand.a.gameObject.SetActive(true);
                }
                

                // Stays false for building and none, the two modes in which the player acts in the
                // world, and true for every menu screen.
                focus.menuTog = value != MenuMode.none && value != MenuMode.building;

                switch (value)
                {
                    default:
                        break;
                    // Building keeps the parts panels and HUD active but slides both side menus
                    // shut and locks the cursor for play.
                    case MenuMode.building:
                        if (!partMenus.activeSelf)
                            partMenus.SetActive(true);
                        if (!buildHUD.activeSelf)
                            buildHUD.SetActive(true);

                        HideCursor();

                        partsMenu.GetComponent<partMenuManager>().toggleMenu(false);
                        clericalButtons.GetComponent<optionsMenuManager>().toggleMenu(false);
                        depot.CloseFoldoutMenu();
                        garage.garageObj.updateChalkBoards = true;
                        break;
                    case MenuMode.partsMenu:
                        if (!partMenus.activeSelf)
                            partMenus.SetActive(true);

                        ShowCursor();
                        
                        partsMenu.GetComponent<partMenuManager>().toggleMenu(true);
                        clericalButtons.GetComponent<optionsMenuManager>().toggleMenu(true);

                        // The search bar only takes focus when the cargo haul menu is not open
                        // over the parts menu.
                        if(!QuestManager.qm.cargoHaulMenu.activeSelf) depot.FocusSearchBar();

                        break;
                    case MenuMode.verifying:
                        HideCursor();
                        break;

                    case MenuMode.splashMenu:
                        splashMenus.SetActive(true);
                        // The popup is re-evaluated each time the splash screen opens, so it
                        // matches the current claimable quests.
                        claimableQuestPopup.SetActive(QuestManager.qm.AnyClaimableQuests());
                        ShowCursor();
                        break;

                    case MenuMode.settings:
                        optionsMenu.SetActive(true);
                        ShowCursor();
                        break;
                    case MenuMode.research:
                        QuestManager.qm.researchMenu.SetActive(true);
                        ShowCursor();
                        break;
                    case MenuMode.challenges:
                        QuestManager.qm.challengeMenu.SetActive(true);
                        ShowCursor();
                        break;
                    case MenuMode.cosmetics:
                        QuestManager.qm.cosmeticMenu.SetActive(true);
                        ShowCursor();
                        break;
                    case MenuMode.quests:
                        QuestManager.qm.questMenu.gameObject.SetActive(true);
                        ShowCursor();
                        break;
                    case MenuMode.stockpile:
                        QuestManager.qm.stockpileMenu.SetActive(true);
                        ShowCursor();
                        break;
                    // Tutorials and ship stats leave the cursor in whatever state the previous
                    // mode set.
                    case MenuMode.tutorials:
                        QuestManager.qm.tutorialMenu.SetActive(true);
                        break;
                    case MenuMode.shipStats:
                        shipStatsMenu.SetActive(true);
                        break;
                    case MenuMode.none:
                        garage.garageObj.fc.wand.gameObject.SetActive(false);
                        garage.garageObj.fc.wand.a.gameObject.SetActive(false);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Int entry point so UI events that pass a number can set the mode, e.g. 1 selects partsMenu.
    /// </summary>
    public void SetMenuMode(int mm)
    {
        menuMode = (MenuMode)mm;
        
    }

    [SerializeField]
    GameObject splashMenus;
    [SerializeField]
    GameObject partMenus;
    [SerializeField]
    GameObject optionsMenu;

    [SerializeField]
    GameObject buildHUD;

    [SerializeField]
    GameObject shipStatsMenu;

    [SerializeField]
    focus foc;
    [SerializeField]
    public GameObject frame, ground, mainScript, undoSlider, partsMenu, optMenu, optButton, clericalButtons, tileSelector;
    [SerializeField]
    UnityEngine.UI.Dropdown sandboxMapDropDown;
    Canvas canv;
    public GameObject player;
    public GameObject cam;

    [SerializeField]
    GameObject welcomeMessage, claimableQuestPopup;

    public SettingsMenu settingsMenu;

    [SerializeField]
    cubeDepot depot;

    [SerializeField]
    GameObject[] KeyBinders;

    [SerializeField]
    GameObject bottle;

    [SerializeField]
    GameObject[] sandboxMaps;
    void Start()
    {
        // Starts the scene with no wetness and frost at 1 for every shader that reads these
        // globals.
        Shader.SetGlobalFloat("_Wetness", 0);
        Shader.SetGlobalFloat("_Frost", 1);

        // Enabling and then disabling the quest menu lets its components run their enable-time
        // setup once before it is hidden.
        QuestManager.qm.questMenu.gameObject.SetActive(true);
        QuestManager.qm.questMenu.gameObject.SetActive(false);
        // If the restored mode equals the serialized starting mode the setter does nothing, which
        // is why optionsMenu is set explicitly further down.
        menuMode = QuestManager.qm.leftFromMenu;

        welcomeMessage.gameObject.SetActive(true);

        if (SteamManager.Initialized)
        {
            string steamName = SteamFriends.GetPersonaName();
            // One specific persona name is replaced with a fixed alias before it is saved as
            // playerAlias.
            if (steamName == "Placeholder Studio")
                steamName = "Sample Captain";
            PlayerPrefs.SetString("playerAlias", steamName);
        }
        else
        {
            Debug.Log("non steam start");
        }

        // Assigning a different value raises the dropdown's onValueChanged event, and a matching
        // value would not, so in that case SetSandboxMap applies the saved map directly. An unset
        // key reads as 0.
        if (sandboxMapDropDown.value != PlayerPrefs.GetInt("sandboxMap"))
            sandboxMapDropDown.value = PlayerPrefs.GetInt("sandboxMap");
        else
            SetSandboxMap(PlayerPrefs.GetInt("sandboxMap"));

        // The options menu is switched on while each enabled key binder applies its saved rebind,
        // then set back to match the current mode.
        optionsMenu.SetActive(true);

        foreach(GameObject g in KeyBinders)
        {
            if(g.activeSelf)
                g.SendMessage("CheckToApplySavedRebind");
        }
        optionsMenu.SetActive(menuMode == MenuMode.settings);


        claimableQuestPopup.SetActive(QuestManager.qm.AnyClaimableQuests());
    }

    /// <summary>
    /// Only one step of history is kept: calling this twice flips between the same two modes,
    /// because the setter overwrites lastMenuMode on each change.
    /// </summary>
    public void OpenLastMenu()
    {
        menuMode = lastMenuMode;
    }

    void HideCursor()
    {
        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.Locked;
    }

    void ShowCursor()
    {
        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;
    }

    /// <summary>
    /// When a DemoManager exists, the store page opens instead and no save or scene change happens.
    /// </summary>
    public void EnterServerBrowser(bool autoExpedition)
    {
        if (DemoManager.DMM)
        {
            DemoManager.DMM.OpenStorePage();
            return;
        }

        garage gObj = garage.garageObj;

        // The ship's current save name is remembered under lastShip before the ship is renamed to
        // autosave and saved.
        PlayerPrefs.SetString("lastShip", gObj.saveName);

        gObj.saveName = "autosave";
        gObj.HardSave(2048);


        if (ChatManager.chatManager)
        {
            ChatManager.chatManager.AddMessage("Autosave ship updated!", null, Color.gray, FontStyles.Italic); 
        }

        Instantiate(bottle);

        // The flag is set on localPlayer.localBottle before the lobby scene loads.
        if (autoExpedition)
        {
            localPlayer.localBottle.instantSiege = true;
        }

        SceneManager.LoadScene("multiplayerLobby");
    }

    /// <summary>
    /// Turns on only the map whose index equals m and turns off the rest; an index outside the
    /// array turns all of them off, but it is still saved.
    /// </summary>
    public void SetSandboxMap(int m)
    {
        PlayerPrefs.SetInt("sandboxMap", m);

        for(int i = 0; i < sandboxMaps.Length; i++)
        {
            sandboxMaps[i].SetActive(m == i);
        }
    }

    public void setAlias(string newAlias)
    {
        PlayerPrefs.SetString("playerAlias", newAlias);
    }

    /// <summary>
    /// Each toggle hides the tile selector first and then flips the target menu to the opposite of
    /// its current active state.
    /// </summary>
    public void ToggleChallengeMenu()
    {
        tileSelector.gameObject.SetActive(false);
        QuestManager.qm.ToggleChallengeMenu(!QuestManager.qm.challengeMenu.activeSelf);
    }

    public void ToggleCosmeticMenu()
    {
        tileSelector.gameObject.SetActive(false);
        QuestManager.qm.ToggleCosmeticMenu(!QuestManager.qm.cosmeticMenu.activeSelf);
    }

    public void ToggleResearchMenu()
    {
        tileSelector.gameObject.SetActive(false);
        QuestManager.qm.ToggleResearchMenu(!QuestManager.qm.researchMenu.activeSelf);
    }

    /// <summary>
    /// Clears the EventSystem selection so no UI element keeps keyboard or gamepad focus.
    /// </summary>
    public void toggleMenus(bool state)
    {
        EventSystem.current.SetSelectedGameObject(null);
    }


    [SerializeField]
    public GameObject demoMenu;


    /// <summary>
    /// Menus are toggled on through focus before the demo panel appears, and CloseDemoIntro undoes
    /// this in reverse order.
    /// </summary>
    public void OpenDemoIntro()
    {
        mainScript.GetComponent<focus>().togMenus(true);
        demoMenu.SetActive(true);
    }

    public void CloseDemoIntro()
    {
        demoMenu.SetActive(false);
        mainScript.GetComponent<focus>().togMenus(false);
    }
}
