/*
 * Shows a one-time popup for a tutorial type and remembers each type seen as a bit in the
 * "tutorialsShown" player preference. Start hides the popup when its bit is set, and ClosePopup or
 * FinishTutorial sets it. Other handlers open the garage menus after a frame, open an external
 * link or unlock old research parts.
 */
using System.Collections;
using UnityEngine;

public class TutorialPopup : MonoBehaviour {
    [SerializeField]
    private TutorialType tutorialType;

    /// <summary>
    /// Values are powers of two so each type owns one bit; a stored 5 means welcome and research
    /// were shown.
    /// </summary>
    enum TutorialType {
        welcome = 1,
        serverBrowser = 2,
        research = 4,
        expedition = 8,
    }
    public void Start() {
        // With 5 stored, expedition gives 5 & 8 = 0, so its popup still shows.
        if ((PlayerPrefs.GetInt("tutorialsShown") & (int)tutorialType) > 0) {
            gameObject.SetActive(false);
        }
    }
    IEnumerator DelayOpenMenus() {
        // The garage menus are opened only after the current frame finishes.
        yield return new WaitForEndOfFrame();
        
        garage.garageObj.fc.forcedOpen = true;
        garage.garageObj.fc.togMenus(true);
        
    }
    public void OpenDiscord() { 
        Application.OpenURL("https://discord.example/invite");
    }
    public void CompleteResearch() {
        QuestManager.qm.researchManager.UnlockAllOldParts();
    }
    public void OnDisable() {
    }

    public void ClosePopup() {
        gameObject.SetActive(false);

        FinishTutorial();
    }
    public void FinishTutorial() {
        // OR adds this type's bit and keeps the others.
        PlayerPrefs.SetInt("tutorialsShown",PlayerPrefs.GetInt("tutorialsShown") | (int)tutorialType);
    }
}
