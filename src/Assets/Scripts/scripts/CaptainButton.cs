/*
 * Opens context menus when a lobby player block is right-clicked. id chooses the slot menu (0 or
 * 1) or the AI options (3). Separately, the block's lobby player decides whether a kick, invite or
 * get-ship menu appears. Each menu is placed just right of and below the cursor and given the slot
 * or player it acts on.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.EventSystems;
using TMPro;

public class CaptainButton : MonoBehaviour, IPointerDownHandler
{
    public int id; //0 == get captain invite, 1 == get ship

    public GameObject mouseOverOptions;
    public PopupMenu crewInfoMouseover;

    [SerializeField] PlayerBlock pb;

    public void OnPointerDown(PointerEventData eventData)
    {
        // Only right clicks react, and the hover sound is not restarted while it is already
        // playing.
        if (eventData.button == PointerEventData.InputButton.Right)
        {
            if (!UIAudiomanager.UIAM.mouseover.isPlaying)
            {
                UIAudiomanager.UIAM.mouseover.Play();
            }
            if (id == 1 || id == 0)
            {
                mouseOverOptions.SetActive(true);
                mouseOverOptions.transform.position = UniversalInput.currentInput.GetVector2(UniversalControl.mousePosition) + new Vector2(1, -1);
                mouseOverOptions.GetComponent<PopupMenu>().id = id;
            }
            else
            {
                if (id == 3)
                {
                    // The AI menu needs team and captain indices of 0 or more and a captain tagged
                    // ai.
                    if (pb.team > -1 && pb.captain > -1)
                    {
                        if (DMTeamManager.DMTM.teamData.GetCaptain(pb.team, pb.captain).tag == "ai")
                        {
                            DMTeamManager.DMTM.AIOptions.SetActive(true);
                            // Screen y counts from the bottom: a cursor in the lower half gets the
                            // menu just below it, and one in the upper half gets it 130 units
                            // lower.
                            if (UniversalInput.currentInput.GetVector2(UniversalControl.mousePosition).y < Screen.height / 2)
                            {
                                DMTeamManager.DMTM.AIOptions.transform.position = UniversalInput.currentInput.GetVector2(UniversalControl.mousePosition) + new Vector2(1, -1);
                            }
                            else
                            {
                                DMTeamManager.DMTM.AIOptions.transform.position = UniversalInput.currentInput.GetVector2(UniversalControl.mousePosition) + new Vector2(1, -130);
                            }
                            // Packs the slot into one number, so team 2, captain 3 gives 23; this
                            // can be unpacked only while captain is below 10.
                            DMTeamManager.DMTM.AIOptions.GetComponent<PopupMenu>().id = pb.captain + (pb.team * 10);
                        }
                    }
                }
            }

            // This runs after the id branches, so one click can open one of those menus and one of
            // the menus below.
            if (pb != null)
            {
                if (pb.lb != null)
                {
                    // The kick menu needs the block to sit in the local player's own slot, the
                    // local player to be captain and pb.md to be 1.
                    if (pb.team == lobbyPlayerManager.localLobbyPM.playerTeamNum && pb.captain == lobbyPlayerManager.localLobbyPM.playerCaptainNum && lobbyPlayerManager.localLobbyPM.IsCaptain() && pb.md == 1)
                    {
                            //The local captain speaks
                        DMTeamManager.DMTM.kickPlayerOptions.SetActive(true);
                        DMTeamManager.DMTM.kickPlayerOptions.transform.position = UniversalInput.currentInput.GetVector2(UniversalControl.mousePosition) + new Vector2(1, -1);
                        DMTeamManager.DMTM.kickPlayerOptions.GetComponent<PopupMenu>().target = pb.lb;
                    }
                    else if ((pb.team != lobbyPlayerManager.localLobbyPM.playerTeamNum ||
                        pb.captain != lobbyPlayerManager.localLobbyPM.playerCaptainNum) && pb.lb != lobbyPlayerManager.localLobbyPM)
                    {
                            //any non-local player
                        DMTeamManager.DMTM.invitePlayerOptions.SetActive(true);
                        // The invite menu is for a block in another team or captain slot that is
                        // not the local player.
                        DMTeamManager.DMTM.invitePlayerOptions.transform.position = UniversalInput.currentInput.GetVector2(UniversalControl.mousePosition) + new Vector2(1, -1);
                        DMTeamManager.DMTM.invitePlayerOptions.GetComponent<PopupMenu>().target = pb.lb;
                    }
                    else if (pb.lb)
                    {
                        // Otherwise, the block is either the local player or shares the local slot
                        // without meeting the kick conditions, and it gets the get-ship option.
                        DMTeamManager.DMTM.getShipOption.SetActive(true);
                        DMTeamManager.DMTM.getShipOption.transform.position = UniversalInput.currentInput.GetVector2(UniversalControl.mousePosition) + new Vector2(1, -1);
                        DMTeamManager.DMTM.getShipOption.GetComponent<PopupMenu>().target = pb.GetLB();
                    }

                }
            }
            
        } 
    }
}
