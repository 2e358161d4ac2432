/*
 * A sandbox tools panel that deactivates itself unless the current game mode is showInMode. Its
 * buttons toggle the free camera, switch the ship spawn mode, fill the home ship's cargo, advance
 * matchTime, open the ship swap menu and add an AI gunner.
 */
using UnityEngine;
using UnityEngine.UI;

public class SandboxMenu : MonoBehaviour
{
    [SerializeField]
    private GameModesData.GameModes showInMode;

    [SerializeField]
    private Text spawnModeText;

    private void Start()
    {
        if (GMData.GMDataScript.GameMode != showInMode)
        {
            this.gameObject.SetActive(false);
        }
    }

    public void ToggleFreeCam()
    {
        playercontrol.localPC.ToggleFreeCam();
    }

    public void ChangeShipSpawnMode()
    {
        // The assignment flips spawnOnCamera and the if tests the new value, so a flag that was
        // false becomes true and the label reads Camera.
        if(GMData.GMDataScript.spawnOnCamera = !GMData.GMDataScript.spawnOnCamera)
        {
            spawnModeText.text = "Spawn Mode: Camera";
        }
        else
        {
            spawnModeText.text = "Spawn Mode: Preset";
        }
    }

    public void FillCargoHold()
    {
        playercontrol.localPC.originalHomeShip.GetComponent<shipManager>().FillCargoHoldWithJunk();
    }

    public void PassTime()
    {
        // Adds 600 to matchTime. Timer reads this value, so running timers move forward by the
        // same amount.
        GMData.GMDataScript.matchTime += 600f;
    }

    public void SwapShip()
    {
        UI_HUDManager.HUDCanvas.ShowPopupWindow(QuestManager.qm.shipSwapMenu);

        // The shared swap menu is given the sandboxSwap role after it is shown, and OnDestroy sets
        // it back to swapping.
        QuestManager.qm.shipSwapMenu.GetComponent<TileSelector>().menuRole = TileSelector.MenuRole.sandboxSwap;
    }

    public void AddAI()
    {
        playercontrol.localPC.originalHomeShip.GetComponent<shipManager>().AddAIGunner();
    }

    public void OnDestroy()
    {
        // QuestManager may already be gone during teardown, in which case the role reset is
        // skipped.
        if (QuestManager.qm)
        {
            QuestManager.qm.shipSwapMenu.GetComponent<TileSelector>().menuRole = TileSelector.MenuRole.swapping;
        }
    }


}
