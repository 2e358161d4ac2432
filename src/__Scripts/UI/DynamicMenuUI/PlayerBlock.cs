/*
 * Represents one player's slot in the lobby roster: it holds the roster entry it shows and sets
 * its width by mode. JoinCrew sends a crew request for that player's crew after checking, in
 * order, that a client is active, the shared join cooldown has run out, the crew is not the local
 * player's own and the crew is not private. Each failed check reports its reason in chat.
 */
using UnityEngine;

using UnityEngine.UI;
using UnityEngine.Networking;


public class PlayerBlock : MonoBehaviour
{
    public lobbyPlayerManager lb;
    public CaptainButton cb;
    public int team;
    public int captain;
    public Text nameTag;
    public Image nameTagBackground;
    public Image isYouFlag;
    public RectTransform rt;

    public int md = 0;



    public lobbyPlayerManager GetLB()
    {
        return lb;
    }

    /// <summary>
    /// Mode 0 sets width 168 and mode 1 sets 158, keeping the height; any other value is stored in
    /// md but leaves the size alone.
    /// </summary>
    public void SetMode(int m)
    {
        md = m;
        switch (m)
        {
            case 0: rt.sizeDelta = new Vector2(168, rt.sizeDelta.y); break;
            case 1: rt.sizeDelta = new Vector2(158, rt.sizeDelta.y); break;

            default: break;
        }
    }

    public void JoinCrew()
    {
        // A null entry or a negative playerCaptainNum ends the call with no message.
        if (lb != null && lb.playerCaptainNum >= 0)
        {
            if (NetworkClient.active)
            {
                if (DMTeamManager.DMTM.JoinTimer < 0)
                {
                    if (lb != lobbyPlayerManager.localLobbyPM)
                    {
                        if (!DMTeamManager.DMTM.teamData.IsCrewPrivate(lb.playerTeamNum, lb.playerCaptainNum))
                        {
                            // Arms the shared cooldown for one second; the popup's invite, kick
                            // and AI actions check the same JoinTimer.
                            DMTeamManager.DMTM.JoinTimer = 1f;
                            lobbyPlayerManager.localLobbyPlayer.GetComponent<lobbyPlayerManager>().CmdSendCrewRequest(lb.playerTeamNum, lb.playerCaptainNum);
                        }
                        else ChatManager.chatManager.AddMessage("This crew is private", null, Color.red, TMPro.FontStyles.Italic);
                    }
                    else
                    {
                        ChatManager.chatManager.AddMessage("You cannot join your own crew", null, Color.red, TMPro.FontStyles.Italic);
                    }
                }
                else
                {
                    ChatManager.chatManager.AddMessage("You cannot change positions so rapidly", null, Color.red, TMPro.FontStyles.Italic);
                }
            }
            else
            {
                print("a server cannot join games");
            }
        }
    }
}
