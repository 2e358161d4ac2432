/*
 * Connects the server browser screen to ServerBrowser.sb. On Start it restores the saved host
 * settings into the controls and requests the Steam lobby list; RedrawButtons rebuilds the join
 * buttons from serverBrowser.steamServers. Host settings are kept as JSON in ServerSettings.txt
 * under the persistent data path, and the public-host choice is kept in PlayerPrefs.
 */
using UnityEngine;
using UnityEngine.UI;
using Steamworks;

public class ServerBrowserUI : MonoBehaviour
{
    public GameObject joinButtonProto;
    private ServerBrowser serverBrowser;
    public RectTransform contentContainer;
    GameObject[] joinButtons = {};

    [SerializeField] private Text fillerText;
    [SerializeField] private InputField serverNameField;
    [SerializeField] private Dropdown gameModeSelector;
    [SerializeField] private Toggle publicHostToggle;

    ServerInfo myServerInfo;
    // Start is called before the first frame update
    void Start()
    {
        serverBrowser = ServerBrowser.sb;
        // Settings load only from an existing file; without it the controls keep their current
        // values.
        if (System.IO.File.Exists(Application.persistentDataPath + "/ServerSettings.txt"))
        {
            string saveString = System.IO.File.ReadAllText(Application.persistentDataPath + "/ServerSettings.txt");
            myServerInfo = JsonUtility.FromJson<ServerInfo>(saveString);
            if (serverNameField != null) serverNameField.text = myServerInfo.name;
            
            // Swaps out the listeners while setting the value so restoring it does not run the
            // dropdown's handlers, then puts them back; the toggle below is handled the same way.
            Dropdown.DropdownEvent e = gameModeSelector.onValueChanged;
            gameModeSelector.onValueChanged = new Dropdown.DropdownEvent();
            gameModeSelector.value = myServerInfo.gameMode; 
            gameModeSelector.onValueChanged = e;
        }

        if (PlayerPrefs.HasKey("public host"))
        {
            Toggle.ToggleEvent e2 = publicHostToggle.onValueChanged;
            publicHostToggle.onValueChanged = new Toggle.ToggleEvent();
            publicHostToggle.isOn = PlayerPrefs.GetInt("public host") == 1;
            publicHostToggle.onValueChanged = e2;
        }
       

        serverBrowser.GetSteamLobbyList();
    }

    public void UpdateServerGameMode(int g)
    {
        myServerInfo.gameMode = g;
        // Changing the game mode resets the map choice to index 0.
        myServerInfo.map = 0;
        UpdateServerInfo();
    }

    public void UpdateServerInfo()
    {
        // Only rewrites an existing file; File.Create truncates it before WriteAllText writes the
        // JSON.
        if (System.IO.File.Exists(Application.persistentDataPath + "/ServerSettings.txt"))
        {
            string json = JsonUtility.ToJson(myServerInfo, true);
            System.IO.File.Create(Application.persistentDataPath + "/ServerSettings.txt").Close();
            System.IO.File.WriteAllText(Application.persistentDataPath + "/ServerSettings.txt", json);
        }
    }

    public void LaunchServer()
    {
        serverBrowser.RegisterServerToList();
    }

    public void GetSteamLobbyList()
    {
        serverBrowser.GetSteamLobbyList();
    }

    public void SetServerName(string n)
    {
        serverBrowser.SetServerName(n);
    }

    public void TogglePublicHost(bool state)
    {
        serverBrowser.hostPublic = state;

        // Stored as 1 or 0 and read back in Start.
        PlayerPrefs.SetInt("public host", state == true ? 1 : 0);
    }


    public void RedrawButtons()
    {
        //Kill all existing
        for (int i = 0; i < joinButtons.Length; i++) Destroy(joinButtons[i]);

        // Sized for every listing, so when entries are skipped the trailing slots are left
        // unfilled.
        joinButtons = new GameObject[serverBrowser.steamServers.Count];
        float titleSpacing = joinButtonProto.transform.GetComponent<RectTransform>().sizeDelta.y;
        
        //Draw em up
        int j = 0;
        int count = 0;
        for (int i = 0; i < serverBrowser.steamServers.Count; i++)
        {
            count++;
            // j counts skipped entries so i-j packs buttons at the front of the array, and count
            // ends as the number drawn. For entries valid, blank, valid, buttons go to slots 0 and
            // 1 and count is 2.
            if(serverBrowser.steamServers[i].version == string.Empty) //blank version considered to be corrupt or unfinished. Skip
            {
                j++;
                count--;
                continue;
            }
            joinButtons[i-j] = Instantiate(joinButtonProto);
            joinButtons[i-j].GetComponent<RectTransform>().SetParent(contentContainer, false);
            joinButtons[i-j].GetComponent<RectTransform>().localScale = Vector3.one;
            // Splits at the first '/' only, and the part before it is shown as the name.
            string[] parsedName = serverBrowser.steamServers[i].server.GetServerName().Split(new char[] { '/' }, 2);
            ServerJoinButton serverJoinButton = joinButtons[i-j].GetComponent<ServerJoinButton>();
            serverJoinButton.serverName.text = parsedName[0];

            // A name containing (In Game) marks a running match, whose timer the button counts
            // down; otherwise the time field reads In Lobby.
            if (parsedName[0].Contains("(In Game)")) serverJoinButton.inGame = true;
            else serverJoinButton.matchTimeDisplay.text = "In Lobby";

            serverJoinButton.lobbyID = serverBrowser.steamServers[i].server.m_steamID;
            serverJoinButton.playerCountDisplay.text = serverBrowser.steamServers[i].playerCount.ToString();
            serverJoinButton.ip = serverBrowser.steamServers[i].ip;
            serverJoinButton.version = serverBrowser.steamServers[i].version;
            // The filler text is hidden once at least one button is drawn.
            fillerText.gameObject.SetActive(false);

            serverJoinButton.matchTime = serverBrowser.steamServers[i].checkInTime;
        }
        // Content height is count times the prototype's height, so skipped entries take no space.
        contentContainer.sizeDelta = new Vector2(contentContainer.sizeDelta.x, (count) * titleSpacing);
        LayoutRebuilder.ForceRebuildLayoutImmediate(contentContainer);


    }
}
