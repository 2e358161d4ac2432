/*
 * A scoreboard row for either an in-match player (player) or a lobby player (lpm), with a context
 * popup of actions on that person. Configure is called from outside to switch between the captain
 * and crew views and to show the ally markers. A click hides every popup button, then turns on the
 * ones that fit the target and the local player, and counts them. The popup opens only if at least
 * one button is on. The button handlers read the same player or lpm reference and act through the
 * local player's cmds, the chat manager or the local lobby blacklist.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using System;
using System.Collections.Generic;

public class ScoreboardPlayer : MonoBehaviour, IPointerDownHandler, IPointerExitHandler
{
    public playerHP player;
    public lobbyPlayerManager lpm;
    public RectTransform rt;
    Vector2 size = new Vector2(269.5f, 15);
    public List<GMData.ScoreboardEntry> entries = new List<GMData.ScoreboardEntry>();

    [SerializeField]
    GameObject allyIndicator;

    [SerializeField]
    GameObject reverseAllyIndicator;

    /// <summary>
    /// The popup's local offset from this row, read before the popup is first moved to the root. It
    /// is reapplied each time the popup opens.
    /// </summary>
    Vector3 popupLocation;
    [SerializeField]
    GameObject crewStopper;

    public Image bg;
    public Image clanBadge;
    public Text playerName;
    public Text shipDamage;
    public Text shipRepair;
    public Text kills;

    [SerializeField]
    ScPPopup popup;

    private void Awake()
    {
        popupLocation = popup.transform.localPosition;
    }

    /// <summary>
    /// SetActive is called only when an indicator's state differs from what is wanted. AddAlly
    /// later reads allyIndicator's state to decide which value to send.
    /// </summary>
    public void Configure(bool isCaptain, bool ally, bool reverseAlly)
    {
        if (isCaptain)
        {
            CaptainConfiguration();
        }
        else
        {
            CrewConfiguration();

        }

        if (ally)
        {
            if(allyIndicator.activeSelf == false)
                allyIndicator.SetActive(true);
        }
        else if (allyIndicator.activeSelf)
        {
            allyIndicator.SetActive(false);
        }

        if (reverseAlly)
        {
            if(reverseAllyIndicator.activeSelf == false)
                reverseAllyIndicator.SetActive(true);
        }
        else if (reverseAllyIndicator.activeSelf)
        {
            reverseAllyIndicator.SetActive(false);
        }
    }

    /// <summary>
    /// Captains get crewStopper hidden and crew get it shown. Configure picks between the two.
    /// </summary>
    void CaptainConfiguration()
    {
        crewStopper.SetActive(false);
    }

    void CrewConfiguration()
    {
        crewStopper.SetActive(true);
    }

    /// <summary>
    /// Leaving the row closes the popup only if the mouse is also outside it. The screen position
    /// is turned into the popup's local space before the rect test. So moving from the row onto the
    /// popup keeps it open, and the popup's own exit handler closes it later.
    /// </summary>
    public void OnPointerExit(PointerEventData eventData)
    {
        if (popup.gameObject.activeSelf)
        {
            if(!popup.rt.rect.Contains(popup.rt.InverseTransformPoint(UniversalInput.currentInput.GetVector2(UniversalControl.mousePosition))))
                popup.gameObject.SetActive(false);
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // Skipping Play while the clip is playing stops rapid clicks from restarting the sound.
        if (!UIAudiomanager.UIAM.click.isPlaying)
        {
            UIAudiomanager.UIAM.click.Play();
        }

        // Every button is reset first so none is left over from the last row that opened this
        // shared popup.
        popup.removeAllyButton.SetActive(false);
        popup.addAllyButton.SetActive(false);
        popup.kickButton.SetActive(false);
        popup.inviteButton.SetActive(false);
        popup.profileButton.SetActive(false);
        popup.ban.SetActive(false);
        popup.unban.SetActive(false);
        popup.mute.SetActive(false);
        popup.unmute.SetActive(false);
        popup.faction.SetActive(false);

        int localTeam = playercontrol.localPC.hpModule.team;
        int localCrew = playercontrol.localPC.hpModule.crew;
        // Counts the buttons turned on. Mute/unmute and ban/unban each count once, since exactly
        // one of each pair is shown.
        int indicator = 0;
        if (player)
        {
            // A team of -1 means no team. Ally and kick options are never offered on the local
            // player's own row.
            if (player.team > -1 && localTeam > -1 && !player.isLocalPlayer)
            {
                var targetTeamData = GMData.GMDataScript.teamData[player.team];
                var playerTeamData = GMData.GMDataScript.teamData[localTeam];

                if (playercontrol.localPC.hpModule.isCaptain)
                {
                    if (player.team != localTeam)
                    {
                        // The ally buttons appear only if one of the two teams has clanID 0. For
                        // example, clanIDs 5 and 0 show a button, while 5 and 5, or 5 and 7, show
                        // none.
                        if (GMData.GMDataScript.allowAllies && (targetTeamData.clanID == 0 || playerTeamData.clanID == 0))
                        {
                            if (GMData.GMDataScript.IsTeamAlly(localTeam, player.team))
                            {
                                popup.removeAllyButton.SetActive(true);
                            }
                            else
                            {
                                popup.addAllyButton.SetActive(true);
                            }
                            indicator++;
                        }
                    }
                    else
                    {
                        // Kick is offered for someone in the captain's own crew, or for anyone on
                        // the team whose cmds allow kicking.
                        if (player.team == localTeam && (localCrew == player.crew || player.pc.cmds.canBeKicked))
                        {
                            popup.kickButton.SetActive(true);
                            indicator++;
                        }
                    }
                }
            }

            // The faction button depends only on the target team having a clanID above 0. It shows
            // for non-captains and for the local player too.
            if (player.team > -1 && GMData.GMDataScript.teamData[player.team].clanID > 0)
            {
                popup.faction.SetActive(true);
                indicator++;
            }
            // Profile, mute and ban all need a valid Steam ID. A non-captain clicking a clan
            // member with an ID gets faction, profile, mute and ban, so indicator ends at 4.
            if((Steamworks.CSteamID)player.steamId != Steamworks.CSteamID.Nil)
            {
                popup.profileButton.SetActive(true);
                indicator++;
                if (ChatManager.chatManager.mutedIDs.Contains(player.steamId))
                {
                    popup.unmute.SetActive(true);
                }
                else
                {
                    popup.mute.SetActive(true);
                }
                indicator++;
                if (lobbyPlayerManager.localLobbyPM.blackList.Contains(player.steamId))
                {
                    popup.unban.SetActive(true);
                }
                else
                {
                    popup.ban.SetActive(true);
                }
                indicator++;
            }
        }
        else if (lpm)
        {
            if (playercontrol.localPC.hpModule.isCaptain)
            {
                popup.inviteButton.SetActive(true);
                indicator++;
            }
            if ((Steamworks.CSteamID)lpm.steamID != Steamworks.CSteamID.Nil)
            {
                popup.profileButton.SetActive(true);
                indicator++;
                if (ChatManager.chatManager.mutedIDs.Contains(lpm.steamID))
                {
                    popup.unmute.SetActive(true);
                }
                else
                {
                    popup.mute.SetActive(true);
                }
                indicator++;
                if (lobbyPlayerManager.localLobbyPM.blackList.Contains(lpm.steamID))
                {
                    popup.unban.SetActive(true);
                }
                else
                {
                    popup.ban.SetActive(true);
                }
                indicator++;
            }
        }

        if(indicator > 0)
        {
            popup.gameObject.SetActive(true);
            // The popup is parented to this row so popupLocation is applied in the row's space. It
            // is then moved to the root, keeping its world position, so it sits above the other
            // rows.
            popup.transform.SetParent(transform);
            popup.transform.localPosition = popupLocation;
            popup.transform.SetParent(transform.root);
        }
    }
    /// <summary>
    /// The popup lives under the root, so it is hidden here or it would stay on screen after the
    /// row goes away.
    /// </summary>
    public void OnDisable()
    {
        popup.gameObject.SetActive(false);
    }

    /// <summary>
    /// After being moved to the root the popup is no longer a child of this row. So it must be
    /// destroyed here.
    /// </summary>
    private void OnDestroy()
    {
        if(popup && popup.gameObject)
            Destroy(popup.gameObject);
    }

    #region Popup Functionality
    /// <summary>
    /// Two teams with different nonzero clanIDs are refused first, then the game mode is checked.
    /// The value sent is the opposite of the current ally marker, so a row already marked sends
    /// false.
    /// </summary>
    public void AddAlly()
    {
        var targetTeamData = GMData.GMDataScript.teamData[player.team];
        var localTeamData = GMData.GMDataScript.teamData[playercontrol.localPC.hpModule.team];
        if(targetTeamData.clanID != 0 && localTeamData.clanID != 0 && targetTeamData.clanID != localTeamData.clanID)
        {
            ChatManager.chatManager.AddMessage("Other factions cannot be allied.", null, Color.grey);
            return;
        }
        if (!GMData.GameModeCanSetAllies(lobbyPlayerManager.localLobbyPM.GetGameMode()))
        {
            ChatManager.chatManager.AddMessage("Allies cannot be changed in this game mode.", null, Color.grey);
            return;
        }

        playercontrol.localPC.cmds.CmdAddAlly(player.gameObject, !allyIndicator.activeSelf);
    }

    /// <summary>
    /// This passes the same game-mode check as AddAlly, then always sends false.
    /// </summary>
    public void RemoveAlly()
    {
        if (!GMData.GameModeCanSetAllies(lobbyPlayerManager.localLobbyPM.GetGameMode()))
        {
            ChatManager.chatManager.AddMessage("Allies cannot be changed in this game mode.", null, Color.grey);
            return;
        }

        playercontrol.localPC.cmds.CmdAddAlly(player.gameObject, false);
    }

    public void KickCrewMate()
    {
        playercontrol.localPC.cmds.CmdKickCrewMember(player.gameObject);
    }

    /// <summary>
    /// Only lobby rows turn on the invite button, so lpm is the target here.
    /// </summary>
    public void InvitePlayer()
    {
        playercontrol.localPC.cmds.CmdSendCrewInvite(lpm.gameObject);
    }

    /// <summary>
    /// Builds a dossier popup for the target's clan. Yes opens the Steam overlay with clanID used
    /// as a Steam ID, and No just hides the popup.
    /// </summary>
    public void FactionInfo()
    {
        if (player && player.team > -1)
        {
            var td = GMData.GMDataScript.teamData[player.team];
            AreYouSurePopup p = AreYouSurePopup.Create(td.clanData.GetFactionDossier(), "Profile", "Close", null, null, transform.root);
            p.SetNoEffect(new UnityAction(delegate {
                p.gameObject.SetActive(false);
            }));
            p.SetYesEffect(new UnityAction(delegate {
                Steamworks.SteamFriends.ActivateGameOverlayToUser("steamid", (Steamworks.CSteamID)td.clanID);
            }));

            p.titleText.text = "Dossier";

            UI_HUDManager.HUDCanvas.ShowPopupWindow(p.gameObject);
        }
    }

    /// <summary>
    /// lpm wins over player when both are set, and id stays 0 if neither is. After a successful
    /// ban, a target who would pass the kick test in OnPointerDown is also kicked from the crew.
    /// </summary>
    public void Ban()
    {
        string name = string.Empty;
        ulong id = 0;
        if (lpm)
        {
            name = lpm.alias;
            id = lpm.steamID;
        }
        else if (player)
        {
            name = player.alias;
            id = player.steamId;
        }

        if(lobbyPlayerManager.localLobbyPM.AddCrewBan(id, name))
        {
            var localTeam = playercontrol.localPC.hpModule.team;
            var localCrew = playercontrol.localPC.hpModule.crew;

            if (player && player.team == localTeam && (localCrew == player.crew || player.pc.cmds.canBeKicked))
            {
                KickCrewMate();
            }
        }
    }

    /// <summary>
    /// The chat message appears only when RemoveCrewBan reports that an entry was removed.
    /// </summary>
    public void Unban()
    {
        string name = string.Empty;
        ulong id = 0;
        if (lpm)
        {
            name = lpm.alias;
            id = lpm.steamID;
        }
        else if (player)
        {
            name = player.alias;
            id = player.steamId;
        }

        if (lobbyPlayerManager.localLobbyPM.RemoveCrewBan(id))
        {
            ChatManager.chatManager.AddMessage("Unbanned player: " + name, null, Color.white);
        }
    }

    /// <summary>
    /// Takes the name and ID the same way as Ban, with lpm first.
    /// </summary>
    public void Mute()
    {
        string name = string.Empty;
        ulong id = 0;
        if (lpm)
        {
            name = lpm.alias;
            id = lpm.steamID;
        }
        else if (player)
        {
            name = player.alias;
            id = player.steamId;
        }

        ChatManager.chatManager.AddMutedUser(id, name);
    }

    /// <summary>
    /// The notice is posted only when RemoveMutedUser reports success.
    /// </summary>
    public void Unmute()
    {
        string name = string.Empty;
        ulong id = 0;
        if (lpm)
        {
            name = lpm.alias;
            id = lpm.steamID;
        }
        else if (player)
        {
            name = player.alias;
            id = player.steamId;
        }
        
        if(ChatManager.chatManager.RemoveMutedUser(id))
            ChatManager.chatManager.AddMessage("Unmuted player: " + name, null, Color.white);
    }

    /// <summary>
    /// The lobby player's profile is opened first when both references are set.
    /// </summary>
    public void OpenProfile()
    {
        if (lpm)
        {
            Steamworks.SteamFriends.ActivateGameOverlayToUser("steamid", (Steamworks.CSteamID)lpm.steamID);
        }
        else if (player)
        {
            Steamworks.SteamFriends.ActivateGameOverlayToUser("steamid", (Steamworks.CSteamID)player.steamId);
        }
    }
    #endregion
}
