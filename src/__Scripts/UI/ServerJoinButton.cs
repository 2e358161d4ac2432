/*
 * Represents one listed server. joinServer connects through DMManager.mainMenu only when the
 * server's version string equals DMTeamManager.DMTM.version; otherwise it reports both versions in
 * chat. FixedUpdate runs the click cooldown and, for in-game servers, counts matchTime down and
 * shows it as minutes and seconds.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using Steamworks;

public class ServerJoinButton : MonoBehaviour
{
    public string ip;
    public string version;
    public bool inGame;
    public float matchTime;
    public CSteamID lobbyID;
    public Text serverName;
    public Text matchTimeDisplay;
    public Text playerCountDisplay;
    [SerializeField] private GameObject JoinInProgressWarningPopup;
    [SerializeField] private Button JoinInProgressButton;
    float coolDown = -1f;

    public void joinServer()
    {
        // Ignored while Enter is held or during the one-second cooldown that Join sets.
        if (!Keyboard.current.enterKey.isPressed && coolDown <= 0f)
        {
            if (version == DMTeamManager.DMTM.version) {
                Join();
            } else {
                ChatManager.chatManager.AddMessage(
                    "Version incompatible. Your version: " +
                    DMTeamManager.DMTM.version +
                    " Server Version: " +
                    version,
                    null,
                    Color.red,
                    TMPro.FontStyles.Italic);
            }
        }
    }

    private void Join()
    {
        coolDown = 1f;

        DMManager.mainMenu.IPTarget = ip;
        DMManager.mainMenu.connect2IP(false);
    }

    private void FixedUpdate()
    {
        if (coolDown > 0) coolDown -= Time.fixedDeltaTime;

        if(inGame){
            matchTime -= Time.fixedDeltaTime;
            // Clamped to 0 through 100000 seconds; 125 seconds shows as 2:05.
            int t = Mathf.Clamp((int)matchTime, 0, 100000);
            matchTimeDisplay.text = (t/60).ToString("D") + ":" + (t%60).ToString("D2");
        }
    }
}
