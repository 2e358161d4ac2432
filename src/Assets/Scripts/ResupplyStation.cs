/*
 * Client-side entry points for a resupply station, active only in battlefield mode. Each request
 * checks that the local player's home ship exists and lies within 100 units of an anchor. On the
 * first failed check it posts a red chat message and returns; otherwise it sends the matching
 * command through the player's cmds object. The static ClientTry methods take the anchor as a
 * parameter, so they can be called with a transform other than this station's.
 */
using UnityEngine;
using TMPro;

public class ResupplyStation : MonoBehaviour
{
    CellData cd;
    private void Start()    
    {
        cd = transform.root.GetComponent<CellData>();
        // Deactivates itself when no GMDataScript exists or the mode is not battlefield, which
        // hides the station in other modes.
        if (!GMData.GMDataScript || GMData.GMDataScript.GameMode != GameModesData.GameModes.battlefield) 
        {
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Sends a destruction request for the home ship after three checks: captaincy, ship presence
    /// and range.
    /// </summary>
    public void TryExtractingShip() 
    {
        // Only extraction is limited to the captain, and this check runs before the ship checks.
        if (!playercontrol.localPC.hpModule.isCaptain)
        {
            ChatManager.chatManager.AddMessage("Failed: Only the captain can extract the ship.", null, Color.red, FontStyles.Normal, false, false, null);
            return;
        }

        shipManager ship = playercontrol.localPC.homeShip;
        if (!ship) 
        {
            ChatManager.chatManager.AddMessage("Failed: No ship to extract.", null, Color.red, FontStyles.Normal, false, false, null);
            return;
        }

        if (!WithinRange(ship.transform, transform))
        {
            ChatManager.chatManager.AddMessage("Failed: Homeship is not nearby.", null, Color.red, FontStyles.Normal, false, false, null);
            return;
        }

        // Nothing is removed locally; the request goes through cmds.
        playercontrol.localPC.cmds.CmdRequestShipDestruction(ship.gameObject);
    }

    public void TryRepairShipDamage()
    {
        ClientTryRequestingRepairs(transform);
    }
    
    public static void ClientTryRequestingRepairs(Transform anchor)
    {
        shipManager ship = playercontrol.localPC.homeShip;
        if (!ship)
        {
            ChatManager.chatManager.AddMessage("Failed: No ship to repair.", null, Color.red, FontStyles.Normal, false, false, null);
            return;
        }

        if (!WithinRange(ship.transform, anchor))
        {
            ChatManager.chatManager.AddMessage("Failed: Homeship is not nearby.", null, Color.red, FontStyles.Normal, false, false, null);
            return;
        }

        playercontrol.localPC.cmds.CmdRequestShipRepairs(ship.gameObject);
    }
    
    public static void ClientTryRequestingRebuild(Transform anchor)
    {
        shipManager ship = playercontrol.localPC.homeShip;
        if (!ship)
        {
            ChatManager.chatManager.AddMessage("Failed: No ship to rebuild.", null, Color.red, FontStyles.Normal, false, false, null);
            return;
        }

        // Only the rebuild path checks affordability, using GetRebuildCost(1), and it does so
        // before the range check; its command takes no ship argument.
        if (!QuestManager.qm.CanAffordShip(ship.sProps.GetRebuildCost(1)))
        {
            ChatManager.chatManager.AddMessage("Failed: Insufficient resources for repairs.", null, Color.red, FontStyles.Normal, false, false, null);
            return;
        }
        
        if (!WithinRange(ship.transform, anchor))
        {
            ChatManager.chatManager.AddMessage("Failed: Homeship is not nearby.", null, Color.red, FontStyles.Normal, false, false, null);
            return;
        }

        playercontrol.localPC.cmds.CmdRequestShipRebuild();
    }

    public void TryRefillTools()
    {
        ClientTryRequestingRefillTools(transform);
    }

    public static void ClientTryRequestingRefillTools(Transform anchor)
    {
        shipManager ship = playercontrol.localPC.homeShip;
        if (!ship)
        {
            ChatManager.chatManager.AddMessage("Failed: No ship to resupply.", null, Color.red, FontStyles.Normal, false, false, null);
            return;
        }        

        if (!WithinRange(ship.transform, anchor))
        {
            ChatManager.chatManager.AddMessage("Failed: Homeship is not nearby.", null, Color.red, FontStyles.Normal, false, false, null);
            return;
        }

        playercontrol.localPC.cmds.CmdRequestToolRefill(ship.gameObject);
    }

    public void TryRefillScrap()
    {
        ClientTryRequestingRefillScrap(transform);
    }

    public static void ClientTryRequestingRefillScrap(Transform anchor)
    {        
        shipManager ship = playercontrol.localPC.homeShip;
        if (!ship) 
        {
            ChatManager.chatManager.AddMessage("Failed: No ship to resupply.", null, Color.red, FontStyles.Normal, false, false, null);
            return;
        }

        if (!WithinRange(ship.transform, anchor)) 
        {
            ChatManager.chatManager.AddMessage("Failed: Homeship is not nearby.", null, Color.red, FontStyles.Normal, false, false, null);
            return;
        }
        
        playercontrol.localPC.cmds.CmdRequestScrapRefill(ship.gameObject);
    }

    /// <summary>
    /// The distance test on world positions is strict, so a ship exactly 100 units away counts as
    /// out of range.
    /// </summary>
    static bool WithinRange(Transform t, Transform anchor) 
    {
        return Vector3.Distance(t.position, anchor.position) < 100f;
    }
}
