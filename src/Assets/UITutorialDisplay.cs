/*
 * Shows tutorial pages loaded from Resources and reports menu use to Steam stats. Enabling resets
 * a timer that Update advances each frame, and disabling writes the elapsed time. LoadTutorial
 * first destroys the previous page's objects and unloads its textures, then has the loaded
 * tutorial asset fill the two lists with new ones before unloading the asset.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Steamworks;

public class TutorialDisplay : MonoBehaviour {
    [SerializeField]
    private Transform textParent;
    [SerializeField]
    private GameObject textPrefab;
    [SerializeField]
    private ScrollRect scrollBar;

    private float timeOpen = 0;

    List<GameObject> generatedTexts = new List<GameObject>();
    List<Texture> generatedTextures = new List<Texture>();

    private void OnEnable() {
        timeOpen = 0;
        if (SteamManager.SafeInitialized) {
            // Stats are written only when the Steam manager reports it initialized.
            SteamUserStats.SetStat("tutorialMenusOpenned",1);
        }
    }
    private void OnDisable() {
        if (SteamManager.SafeInitialized) {
            SteamUserStats.SetStat("tutorialMenusTimeOpen",timeOpen);
        }
    }
    private void Update() {
        timeOpen += Time.deltaTime;
    }
    public void ClearLastLoadedTutorial() {
        foreach(GameObject go in generatedTexts) {
            Destroy(go);
        }
        // Textures were loaded by a tutorial asset, so they are unloaded here rather than
        // destroyed.
        foreach (Texture tex in generatedTextures)
            Resources.UnloadAsset(tex);
    }
    public void LoadTutorial(string resourceAddress) {
        ClearLastLoadedTutorial();
        QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.openedGuides, 1); //Open a guide :)
        // A value of 1 puts the scroll view at the top of the new page.
        scrollBar.verticalNormalizedPosition = 1;

        TutorialBase tut = Resources.Load<TutorialBase>(resourceAddress);
        // The asset fills generatedTexts and generatedTextures, which the next load uses to clean
        // up.
        tut.GetText(textPrefab,textParent,generatedTextures,generatedTexts);
        Resources.UnloadAsset(tut);
    }
}
