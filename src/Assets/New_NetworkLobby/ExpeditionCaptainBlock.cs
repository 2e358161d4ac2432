using UnityEngine;
using UnityEngine.UI;

// A ship slot of a team in the expedition lobby: its captain, crew size and the buttons to captain or join it.
public class ExpeditionCaptainBlock : MonoBehaviour
{
    public Text captainNameText;
    public Text crewText;
    public Button captainButton;
    public Button joinButton;

    int team;
    int captain;

    public void Initialize(int t, int c)
    {
        team = t;
        captain = c;
        gameObject.SetActive(true); // made from the hidden template block
        captainButton.onClick.AddListener(() => DMTeamManager.DMTM.ButtonRegisterPlayerAsCaptain(team));
        joinButton.onClick.AddListener(() => DMTeamManager.DMTM.registerPlayerAsCrew(team * 100 + captain * 10));
    }

    public void Configure(DMTeamManager.TeamData td)
    {
        lobbyPlayerManager cap = td.GetCaptain(team, captain);
        bool isPrivate = td.IsCrewPrivate(team, captain);
        if (cap)
        {
            captainNameText.text = cap.alias;
            crewText.text = td.GetCrew(team, captain).Count + " aboard" + (isPrivate ? " (private)" : string.Empty);
        }
        else
        {
            captainNameText.text = "Open";
            crewText.text = string.Empty;
        }
        captainButton.gameObject.SetActive(!cap);
        joinButton.gameObject.SetActive(cap);
        joinButton.interactable = !isPrivate && cap != lobbyPlayerManager.localLobbyPM;
    }
}
