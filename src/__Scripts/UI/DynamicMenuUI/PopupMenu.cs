/*
 * Backs a lobby context popup that acts on one slot or player: changing or adding an AI ship,
 * loading a player's ship into the builder, and kicking or inviting a crew member. Most actions
 * are throttled by DMTeamManager.DMTM.JoinTimer, which each action sets when it goes through, and
 * a refused action reports in chat. The popup hides itself when the pointer leaves it or after
 * GetShip.
 */
using UnityEngine;
using UnityEngine.EventSystems;


public class PopupMenu : MonoBehaviour, IPointerExitHandler
{
    /// <summary>
    /// Packs two numbers as tens and units: ChangeAIShip splits id 23 into 2 and 3, while AddAI
    /// passes id whole.
    /// </summary>
    public int id;
    public lobbyPlayerManager target;

    [SerializeField] private sideMenuManager smm;

    public void ChangeAIShip(int ship)
    {
        // With a local lobby player the change is sent as a throttled network request; without one
        // it is applied directly on DMTeamManager, with no cooldown.
        if (lobbyPlayerManager.localLobbyPM != null)
        {
            if (DMTeamManager.DMTM.JoinTimer < 0)
            {
                DMTeamManager.DMTM.JoinTimer = 1;
                lobbyPlayerManager.localLobbyPM.CmdRequestAIShip(id / 10, id % 10, ship);
            }
            else
            {
                ChatManager.chatManager.AddMessage("You cannot request AI so rapidly", null, Color.red, TMPro.FontStyles.Italic);
            }
        }
        else {
            DMTeamManager.DMTM.ChangeAIShip(id / 10, id % 10, ship);
        }
    }

    public void GetShip()
    {
        // A ship counts as present only when its objID is non-empty.
        if (target != null && target.playerShip != null && target.playerShip.objID != null && target.playerShip.objID.Length > 0)
        {
            DMTeamManager.DMTM.brManager.BuildShip(target.playerShip);
            smm.CycleIndex(3);

        }
        else
        {
            ChatManager.chatManager.AddMessage("Player has no ship", null, Color.red, TMPro.FontStyles.Italic);

        }
        gameObject.SetActive(false);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        gameObject.SetActive(false);
    }

    public void AddAI()
    {
        if (DMTeamManager.DMTM.JoinTimer < 0)
        {
            DMTeamManager.DMTM.JoinTimer = 1;
            DMTeamManager.DMTM.AddAI(id);
        }
        else
        {
            ChatManager.chatManager.AddMessage("You cannot request AI so rapidly", null, Color.red, TMPro.FontStyles.Italic);

        }
    }

    public void KickCrewMate()
    {
        if (target != null)
        {
            if (DMTeamManager.DMTM.JoinTimer < 0)
            {
                // Kicks use a half-second cooldown, shorter than the other actions.
                DMTeamManager.DMTM.JoinTimer = 0.5f;
                lobbyPlayerManager.localLobbyPM.CmdKickCrew(target.gameObject);
            }
            else
            {
                ChatManager.chatManager.AddMessage("You cannot kick so rapidly", null, Color.red, TMPro.FontStyles.Italic);

            }
        }
    }

    public void InviteCrew()
    {
        if (target != null)
        {
            if (DMTeamManager.DMTM.JoinTimer < 0)
            {
                DMTeamManager.DMTM.JoinTimer = 1;
                ChatManager.chatManager.AddMessage("Invite Sent to " + target.alias, null, Color.white, TMPro.FontStyles.Italic);
                lobbyPlayerManager.localLobbyPM.CmdSendCrewInvite(target.gameObject);
            }
            else
            {
                ChatManager.chatManager.AddMessage("You cannot invite so rapidly", null, Color.red, TMPro.FontStyles.Italic);

            }
        }
    }
}
