/*
 * Map UI entry for one spawn region that turns a click into a redeploy or initial-spawn command
 * carrying regionIndex. The three allow flags are matched against the local lobby player's ship
 * type. A redeploy also checks game mode, captaincy, cost and distance to the home ship before
 * sending. Each failed check posts a red chat message and sends nothing.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;


public class RedeploySelector : MonoBehaviour
{
    public ExpeditionMapData.SpawnRegion spawnRegion;
    public int regionIndex;
    public Transform worldAnchor;
    public bool allowAir;
    public bool allowLand;
    public bool allowWater;
    public Text regionNameText;
    public Text regionThreatText;
    public Text regionAccommodationsText;
    public Text regionDescriptionText;
    public Button button;

    public HUDContractSelector contractSelector;

    public void RequestRedeployHere()
    {
        if (GMData.GMDataScript.GameMode != GameModesData.GameModes.expedition)
        {
            return;
        }

        if (!GMData.GameModeCanRedeploy(lobbyPlayerManager.localLobbyPM.GetGameMode()))
        {
            ChatManager.chatManager.AddMessage("Failed: You cannot redeploy in this game mode.", null, Color.red);
            return;
        }

        if (!playercontrol.localPC.hpModule.isCaptain)
        {
            ChatManager.chatManager.AddMessage("Failed: Only the captain can redeploy.", null, Color.red);
            return;
        }

        lobbyPlayerManager localLPM = lobbyPlayerManager.localLobbyPM;

        bool isAirShip = localLPM.airship;
        bool isWaterCraft = localLPM.waterCraft;
        bool isLandCraft = localLPM.landship;

        // Passes if any ship type the player has is allowed here; e.g. a landship in a region with
        // only allowAir set fails.
        if (!((isAirShip && allowAir) || (isLandCraft && allowLand) || (isWaterCraft && allowWater)))
        {
            ChatManager.chatManager.AddMessage("Failed: Ship type cannot deploy in this region.", null, Color.red);

            return;
        }

        //check if it needs a homeship nearby

        shipManager homeShip = playercontrol.localPC.homeShip;

        // With no home ship, neither cost nor distance is checked.
        if (homeShip)
        {
            //make sure the player has the resources to rebuild
            if (!QuestManager.qm.CanAffordShip(lobbyPlayerManager.localLobbyPM.playerShip))
            {
                ChatManager.chatManager.AddMessage("Failed: Insufficient resources to afford ship.", null, Color.red);

                return;
            }

            bool nearby = Contracts.ShipNearby(homeShip.transform, worldAnchor);

            // A destroyed home ship waives the distance rule, but not the cost check above.
            if (!homeShip.sProps.destroyed && !nearby)
            {
                ChatManager.chatManager.AddMessage("Failed: Homeship is not nearby.", null, Color.red);

                return;
            }
        }

        // The HUD is switched back before the command goes out to the server.
        UI_HUDManager.HUDCanvas.huds = UI_HUDManager.HudState.hud;

        playercontrol.localPC.cmds.CmdRequestRedeploy(regionIndex);
    }

    public void RequestSpawnHere()
    {
        lobbyPlayerManager localLPM = lobbyPlayerManager.localLobbyPM;

        bool isAirShip = localLPM.airship;
        bool isWaterCraft = localLPM.waterCraft;
        bool isLandCraft = localLPM.landship;

        if (!((isAirShip && allowAir) || (isLandCraft && allowLand) || (isWaterCraft && allowWater)))
        {
            ChatManager.chatManager.AddMessage("Failed: Ship type cannot deploy in this region.", null, Color.red);

            return;
        }

        // Cleared before reopening the last menu, which ends the initial-spawn selection state on
        // the contract selector.
        contractSelector.openedToSelectInitialSpawn = false;

        UI_HUDManager.HUDCanvas.OpenLastMenu();

        playercontrol.localPC.cmds.CmdRequestInitialSpawn(regionIndex);
    }

    /// <summary>
    /// Sends the same initial-spawn command as RequestSpawnHere, but skips the ship-type check and
    /// leaves contractSelector untouched.
    /// </summary>
    public void RequestShiplessSpawnHere()
    {
        //we are always allowed to deploy shipless, homeship is our only ship

        UI_HUDManager.HUDCanvas.OpenLastMenu();

        playercontrol.localPC.cmds.CmdRequestInitialSpawn(regionIndex);
    }
}
