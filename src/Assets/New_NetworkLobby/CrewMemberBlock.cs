using UnityEngine;
using UnityEngine.UI;

// A row of the crew panel in the lobby: one member of the local player's crew.
public class CrewMemberBlock : MonoBehaviour
{
    public Text nameText;
    public Text roleText;
    public Button kickButtonButton;

    public void Configure(lobbyPlayerManager lpm)
    {
        nameText.text = lpm.alias;
        roleText.text = lpm.IsCaptain() ? "Captain" : "Crew";
        lobbyPlayerManager local = lobbyPlayerManager.localLobbyPM;
        // only the captain may kick, only crew can be kicked, and not once the match has launched
        bool canKick = local && local != lpm && local.IsCaptain() && lpm.IsCrew()
            && local.playerTeamNum == lpm.playerTeamNum && local.playerCaptainNum == lpm.playerCaptainNum && !lpm.launched;
        kickButtonButton.gameObject.SetActive(canKick);
    }
}
