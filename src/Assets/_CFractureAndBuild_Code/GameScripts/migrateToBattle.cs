/*
 * Leaves the garage for a named scene. migrate sends demo builds heading to the multiplayer lobby
 * to the store page, stops if the garage reports violations, and deactivates every existing part.
 * It then either starts a verification coroutine given this component and the scene, or unlocks
 * the cursor and calls EnterBattle. EnterBattle records the last ship name, autosaves the garage,
 * spawns the bottle carrying the garage as a ship file and loads the scene. A failed verification
 * shows a warning for five seconds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class migrateToBattle : MonoBehaviour
{
    public GameObject shipNode;
    public GameObject ground;
    public GameObject cam;
    public GameObject bottle;
    public GameObject vFailedWarning;

    bool fading;


    [SerializeField]
    bool RequireVerification;

    public bool instantSiege;
    public void migrate(string scene)
    {
        bool lobbyBool = scene == "multiplayerLobby";
        if (DemoManager.DMM && lobbyBool)
        {
            DemoManager.DMM.OpenStorePage();
            return;
        }
        // The second argument is true for every scene except the multiplayer lobby.
        if (garage.garageObj.CheckForViolations(true, !lobbyBool))
            return;
        foreach (cubeProps child in garage.garageObj.partsThatExist)
        {
            // Parts are deactivated, not destroyed.
            child.gameObject.SetActive(false);
        }
        if (RequireVerification)
        {
            StartCoroutine(AirshipGenerator.HangarVerification(garage.garageObj, this, scene));
        }
        else
        {
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            EnterBattle(scene);
        }
    }

    public void VerificationFailed()
    {
        vFailedWarning.SetActive(true);
        // fading stops a second coroutine from starting, so a repeat failure within five seconds
        // does not extend the warning.
        if(!fading)
            StartCoroutine(warningFade(vFailedWarning));
    }

    public void EnterBattle(string scene)
    {
        // 1. Save the autosave location + Initialize the Ship File
        garage g = garage.garageObj;

        // Stored before saveName is overwritten with "autosave", so lastShip keeps the name the
        // ship had.
        PlayerPrefs.SetString("lastShip", g.saveName);

        g.saveName = "autosave";
        g.HardSave(2048);
        if (ChatManager.chatManager)
            ChatManager.chatManager.AddMessage("Autosave ship updated!", null, Color.gray, TMPro.FontStyles.Italic);

        // Repeats the check in migrate for callers that reach EnterBattle directly. The autosave
        // above has already happened by this point.
        if (DemoManager.DMM && scene == "multiplayerLobby") //No going multiplayer, go to store!
        {
            DemoManager.DMM.OpenStorePage();
            return;
        }
        GameObject bottleT = Instantiate(bottle);
        bottleT.GetComponent<localPlayer>().shipFile = AirshipGenerator.GarageToFile();

        if (instantSiege)
        {
            // Set on the static localPlayer.localBottle, not on bottleT.
            localPlayer.localBottle.instantSiege = true;
        }
        SceneManager.LoadScene(scene);
    }

    IEnumerator warningFade(GameObject w)
    {
        fading = true;
        yield return new WaitForSeconds(5);
        w.SetActive(false);
        fading = false;
    }
}
