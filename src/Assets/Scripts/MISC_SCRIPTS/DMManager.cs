/*
 * Runs the persistent main-menu and lobby controller: it starts single-player, hosted, dedicated
 * or client sessions through the lobby's NetworkManager, then polls until the connection is up
 * before switching the menu into lobby mode. Every start path launches whenConnectedDone, which
 * runs connectingStatus's animated label and hands off to beginHost, beginSingle or beginClient.
 * launchDM moves the lobby into the deathmatch scene. ToHangar and unloadLobbyScene tear down the
 * shared singletons (NetworkManager, DMTeamManager.DMTM, hostReset, mainMenu) before loading a
 * menu scene. The class also counts down to the next weekly community playtest from a small UTC
 * schedule.
 */
using UnityEngine;
using UnityEngine.UI;

using UnityEngine.SceneManagement;

using UnityEngine.Networking;
using UnityEngine.Networking.Types;
using UnityEngine.Networking.Match;
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Steamworks;
using TMPro;

public class DMManager : MonoBehaviour
{
    public ServerBrowser serverBrowser;
    public ServerBrowserUI serverBrowserUI;

    public string IPTarget;
    public static NetworkClient thisClient;
    public GameObject allUIObjects;
    public GameObject multiplayerButtons;
    public GameObject disconnectButton;
    public GameObject attemptingConnectionButton;
    public GameObject ipField;

    public Dropdown gameModeSelector;
    public Dropdown mapSelector;

    public GameObject toHangarButton;

    public InputField shipsPerTeamSlider;

    /// <summary>
    /// Singleton slot set in Awake. Later copies of this object destroy themselves while it still
    /// refers to a live instance.
    /// </summary>
    public static DMManager mainMenu;

    // control hints shown while walking, gunning or piloting (turret, controlStation)
    public GameObject defaultControlsMan;
    public GameObject defaultControlsGunner;
    public GameObject defaultControlsPilot;

    [SerializeField]
    private DMTeamManager dmtm;

    [SerializeField]
    private GameObject communityPlayPopup;

    private DateTime currentTime;
    /// <summary>
    /// Weekly UTC slots as (day-of-week offset, hour, minute, second), using the DayOfWeek
    /// numbering where Sunday is 0. They are compared with a TimeSpan built the same way in Start.
    /// </summary>
    private System.TimeSpan[] playtestTimes = { new System.TimeSpan(1, 23, 00, 0), new System.TimeSpan(5, 18, 00, 0), new System.TimeSpan(6, 19, 0, 0) };
    private long secondsUntilNextTest;
    /// <summary>
    /// Seconds until the nearest slot. Set once in Start and counted down each frame in Update. It
    /// can start negative when a slot began under an hour ago.
    /// </summary>
    private float timeUntilNextTest;

    [SerializeField]
    private Text communityPlayTimer;

    [SerializeField]
    private GameObject JoinInProgressWarningPopup;

    public RectTransform mismatchedVersionPopup;

    /// <summary>
    /// Activates the object first, so Awake still runs the singleton check even if the scene saved
    /// it inactive.
    /// </summary>
    private void Awake() {
        base.gameObject.SetActive(true);
        // Unity's null comparison treats a destroyed object as null. So after ToHangar or
        // unloadLobbyScene destroys the old menu, a fresh copy in the reloaded scene takes over
        // instead of deleting itself.
        if (mainMenu != null) {
            Destroy(gameObject);
            return;
        }
        mainMenu = this;
        DMTeamManager.DMTM = dmtm;
    }

    bool launched = false;
    public bool startedSteamServer;

    private void Start() {
        serverBrowser = ServerBrowser.sb;

        communityPlayPopup.gameObject.SetActive(true);
        currentTime = DateTime.UtcNow;
        int dayOfWeek = ((int)currentTime.DayOfWeek);
        // Encodes "now" as a week offset in the same format as playtestTimes, so subtracting gives
        // the distance within the week.
        TimeSpan currentTimeSpan = new TimeSpan(dayOfWeek, currentTime.Hour, currentTime.Minute, currentTime.Second);
        timeUntilNextTest = Mathf.Infinity;
        for (int i = 0; i < 3; i++)
        {
            // A slot up to an hour in the past stays negative, which Update shows as "Live Now!".
            // An older one wraps to next week. Example at Monday 22:00: slot (1,23:00) gives +3600
            // s, (5,18:00) gives 3 d 20 h, and (6,19:00) gives 4 d 21 h, so the timer starts at
            // 3600.
            TimeSpan nextTest = playtestTimes[i] - currentTimeSpan;
            if (nextTest.TotalSeconds < -3600)
            {
                nextTest += new TimeSpan(7, 0, 0, 0);
            }
            if (nextTest.TotalSeconds < timeUntilNextTest)
            {
                timeUntilNextTest = ((float)nextTest.TotalSeconds);
            }
        }

        // Restores the address saved by connect2IP so the field and IPTarget agree on launch.
        ipField.GetComponent<InputField>().text = PlayerPrefs.GetString("lastIP", "");
        IPTarget = PlayerPrefs.GetString("lastIP", "");


        // Keeps the menu alive across the lobby and battle scene loads. ToHangar and
        // unloadLobbyScene destroy it explicitly.
        DontDestroyOnLoad(base.gameObject);

        // When a host restart is flagged, it re-registers with the server list using the saved
        // public/private choice. A missing key counts as public.
        if (hostReset.reHost)
        {
            serverBrowser.TogglePublicHost(PlayerPrefs.GetInt("public host", 1) == 1);
            serverBrowser.RegisterServerToList();
        }

        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;
    }

    bool goToHangar;
    private void Update()
    {
        timeUntilNextTest -= Time.deltaTime;
        // Integer breakdown, for example 3725 s: 3725/3600 = 1, (3725/60)%60 = 2 and 3725%60 = 5,
        // so the label shows "1:02:05".
        secondsUntilNextTest = (long)timeUntilNextTest;
        if (secondsUntilNextTest > 0)
        {
            communityPlayTimer.text = (secondsUntilNextTest / 3600).ToString("0") + ":" +
                                             ((secondsUntilNextTest / 60) % 60).ToString("00") + ":" +
                                              (secondsUntilNextTest % 60).ToString("00");
        }
        else
        {
            communityPlayTimer.text = "Live Now!";
        }

        if (goToHangar)
        {
            goToHangar = false;
            ToHangar();
        }
    }

    public void ShowQuestMenu()
    {
        QuestManager.qm.questMenu.gameObject.SetActive(true);
    }

    public void submitIP(string IP)
    {
        IPTarget = IP;
    }

    /// <summary>
    /// Drops any running client, remembers the address, and starts a client on port 7777. The
    /// polling coroutine is started before StartClient so it watches the connection from the first
    /// frame.
    /// </summary>
    public void connect2IP(bool publicLob = false)
    {
        if (JoinInProgressWarningPopup.activeSelf)
        {
            JoinInProgressWarningPopup.SetActive(false);
        }

        if (NetworkClient.active)
        {
            UnityEngine.Debug.Log("active on connect");
            NetworkClient.ShutdownAll();
        }

        if (!NetworkClient.active)
        {
            PlayerPrefs.SetString("lastIP", IPTarget);

            NetworkManager.singleton.networkAddress = IPTarget;
            NetworkManager.singleton.networkPort = 7777;
            StartCoroutine(whenConnectedDone("client"));
            // An empty lobbyScene goes with the client path. host() sets it to "multiplayerLobby"
            // instead.
            NetworkManager.singleton.GetComponent<NetworkLobbyManager>().lobbyScene = "";
            thisClient = NetworkManager.singleton.StartClient();

            // Message ids 103, 104 and 108 route lobby-state requests, replies and lobby size to
            // DMTeamManager. They must be registered on the client object that StartClient
            // returns.
            thisClient.RegisterHandler(103, DMTeamManager.OnRequestLobbyState);
            thisClient.RegisterHandler(104, DMTeamManager.OnReceiveLobbyState);
            thisClient.RegisterHandler(108, DMTeamManager.OnReceiveLobbySize);
        }
    }

    /// <summary>
    /// Network message carrying a numeric rejection code, written as a packed unsigned int.
    /// Negative values would not survive the cast round trip.
    /// </summary>
    public class RejectPlayer : MessageBase
    {

        public int Reason = 0;

        public override void Serialize(NetworkWriter writer)
        {
            writer.WritePackedUInt32((uint)Reason);
        }

        public override void Deserialize(NetworkReader reader)
        {
            Reason = (int)reader.ReadPackedUInt32();
        }
    }

    /// <summary>
    /// Handler for a server rejection. Only code 0 (version mismatch) is logged specially, and the
    /// client is stopped whatever the code.
    /// </summary>
    public static void OnRejectReason(NetworkMessage netMsg)
    {
        RejectPlayer planeData1 = netMsg.ReadMessage<RejectPlayer>();


        print("rejected");

        switch (planeData1.Reason)
        {
            case 0:
                print("disconnected due to mismatched version");
                break;
        }


        NetworkManager.singleton.StopClient();
    }

    void beginClient()
    {
        UnityEngine.Debug.Log("started client");
        sideMenuManager.smm.CycleIndex(2);
        toggleMultiplayerOptions();
    }

    /// <summary>
    /// Starts a host only when no network session is running. beginSingle later limits it to one
    /// connection.
    /// </summary>
    public void localSingle()
    {
        if (!NetworkManager.singleton.isNetworkActive)
        {
            StartCoroutine("whenConnectedDone", "single");
            thisClient = NetworkManager.singleton.StartHost();
        }
    }

    void beginSingle()
    {
        // Applied after the host is connected, so the one-connection limit affects joins from then
        // on.
        NetworkManager.singleton.maxConnections = 1;
        Cursor.lockState = CursorLockMode.Locked; 
        Cursor.visible = false;
        toggleMultiplayerOptions();
    }

    /// <summary>
    /// Runs once per menu instance. It locks in every non-null lobby player and saves their
    /// positions before the RPC and scene change, so clients get the final lineup.
    /// </summary>
    public void launchDM()
    {
        if (launched)
        {
            UnityEngine.Debug.Log("already launched");
            return;
        }

        foreach (lobbyPlayerManager player in DMTeamManager.DMTM.lobbyPlayerManagers)
        {
            if (player)
            {
                player.LockIn();
            }
        }

        DMTeamManager.DMTM.SavePlayerPositions();

        DMTeamManager.DMTM.launched = true;
        launched = true;
        DMTeamManager.DMTM.RpcLoadIntoBattle();
        // Both branches change to the same scene. Public hosts also mark the Steam listing as
        // loading, when a Steam server was started, and set the browser's ig flag.
        if (serverBrowser.hostPublic)
        {
            if (startedSteamServer)
            {
                serverBrowser.UpdateMetadata("Loading");
            }
            serverBrowser.ig = true;
            NetworkManager.singleton.GetComponent<NetworkLobbyManager>().ServerChangeScene("deathmatch");
            gameObject.SetActive(false);
        }
        else
        {
            NetworkManager.singleton.GetComponent<NetworkLobbyManager>().ServerChangeScene("deathmatch");
            gameObject.SetActive(false);
        }
    }

    public void refreshLobby()
    {
        gameObject.SetActive(true);
        StartCoroutine(waitToResetLobby());
    }

    IEnumerator waitToResetLobby()
    {
        // In build-index-1 scenes the process shuts down any Steam game server, waits five
        // seconds, and relaunches its own executable before quitting. The path comes from swapping
        // "_Data" in the data path for ".exe" on Windows or ".x86_64" elsewhere. The non-Windows
        // relaunch runs headless with batch-mode arguments.
        if (SceneManager.GetActiveScene().buildIndex == 1)
        {
            if (startedSteamServer)
            {
                Steamworks.SteamGameServer.LogOff();
                Steamworks.GameServer.Shutdown();
            }


            UnityEngine.Debug.Log("resetting lobby");
            yield return new WaitForSeconds(5);


            if (Application.platform == RuntimePlatform.WindowsPlayer)
            {
                Process.Start(Application.dataPath.Replace("_Data", ".exe"));
            }
            else
            {
                Process.Start(new ProcessStartInfo(Application.dataPath.Replace("_Data", ".x86_64"), "-batchmode -nographics"));
            }

            UnityEngine.Debug.unityLogger.logEnabled = false;
            Application.Quit();
        }
        // Other scenes just wait five seconds and go back to the hangar.
        yield return new WaitForSeconds(5);
        toHangar();
    }

    void OnDestroy()
    {
        
    }

    /// <summary>
    /// Saves the public-host choice as 1 or 0 for the re-host path in Start. Build index 0 starts a
    /// dedicated server with no local player; other scenes start a host.
    /// </summary>
    public void host()
    {
        if (serverBrowser.hostPublic)
        {
            PlayerPrefs.SetInt("public host", 1);
        }
        else
        {
            PlayerPrefs.SetInt("public host", 0);
        }

        if (!NetworkServer.active)
        {
            StartCoroutine("whenConnectedDone", "host");
            NetworkManager.singleton.GetComponent<NetworkLobbyManager>().lobbyScene = "multiplayerLobby";
            NetworkManager.singleton.networkPort = 7777;
            if (SceneManager.GetActiveScene().buildIndex == 0)
            {
                NetworkManager.singleton.StartServer();
            }
            else
            {
                NetworkManager.singleton.StartHost();
            }
        }
    }
    void beginHost()
    {
        // Up to 64 connections for hosted or dedicated lobbies, against 1 in single player.
        NetworkManager.singleton.maxConnections = 64;
        sideMenuManager.smm.CycleIndex(2);
        toggleMultiplayerOptions();
    }

    /// <summary>
    /// Returns the first IPv4 address of this machine, or an empty string if it has none.
    /// </summary>
    string GetLocalIP()
    {
        string IP = "";
        foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
        {
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                IP = ip.ToString();
                break;
            }
        }
        print(IP);
        return IP;
    }

    /// <summary>
    /// Checks the target condition once per fixed step, up to 200 times. At Unity's default 0.02 s
    /// step that is about four seconds. Hiding attemptingConnectionButton also ends
    /// connectingStatus's loop.
    /// </summary>
    IEnumerator whenConnectedDone(string gameType)
    {
        StartCoroutine("connectingStatus");

        UnityEngine.Debug.Log("started connecting " + gameType);
        int timeout = 0;
        while (timeout < 200)
        {
            switch (gameType)
            {
                case "host":
                    if (NetworkServer.active)
                    {
                        beginHost();
                        attemptingConnectionButton.SetActive(false);
                        yield break;
                    }
                    break;
                case "single":
                    if (NetworkManager.singleton.IsClientConnected())
                    {
                        beginSingle();
                        attemptingConnectionButton.SetActive(false);
                        yield break;
                    }
                    break;
                case "client":
                    if (NetworkManager.singleton.IsClientConnected())
                    {
                        beginClient();
                        attemptingConnectionButton.SetActive(false);
                        yield break;
                    }
                    break;
                default:
                    break;
            }
            yield return new WaitForFixedUpdate();
            timeout++;
        }

        // On timeout it returns the side menu to the main page. Only a failed client join posts a
        // chat error, stops the client and drops IPTarget from the server browser.
        attemptingConnectionButton.SetActive(false);
        sideMenuManager.smm.CycleIndex(0);//revert back to main menu index
        if(gameType == "client")
        {
            ChatManager.chatManager.AddMessage("Could not connect to server: may be offline or on an unconfigured network", null, Color.red, FontStyles.Italic, false, false, null);
            NetworkManager.singleton.StopClient();
            serverBrowser.RemoveServer(IPTarget);
        }
    }

    /// <summary>
    /// Cycles the label through zero to three dots every half second. The do-while gives at least
    /// one update even if the button is hidden straight away. The text is read from the button's
    /// third child.
    /// </summary>
    IEnumerator connectingStatus()
    {
        attemptingConnectionButton.SetActive(true);
        string tickTock = "Connecting";
        attemptingConnectionButton.transform.GetChild(2).GetComponent<Text>().text = tickTock;
        do
        {
            UnityEngine.Debug.Log(tickTock);
            switch (tickTock)
            {
                case "Connecting":
                    tickTock = "Connecting.";
                    break;
                case "Connecting.":
                    tickTock = "Connecting..";
                    break;
                case "Connecting..":
                    tickTock = "Connecting...";
                    break;
                case "Connecting...":
                    tickTock = "Connecting";
                    break;
                default:
                    break;
            }
            attemptingConnectionButton.transform.GetChild(2).GetComponent<Text>().text = tickTock;
            yield return new WaitForSeconds(0.5f);
        } while (attemptingConnectionButton.activeSelf);

    }

    /// <summary>
    /// Flips the multiplayer buttons and sets the disconnect button to their previous state, so
    /// exactly one of the two stays visible. Only a server unlocks both selectors. A client greys
    /// out the mode selector and removes its hover scaling.
    /// </summary>
    void toggleMultiplayerOptions()
    {
        disconnectButton.SetActive(multiplayerButtons.activeSelf);

        if (NetworkServer.active)
        {
            gameModeSelector.interactable = true;
            mapSelector.interactable = true;
        }
        else
        {
            gameModeSelector.targetGraphic.color = Color.white * 0.4f + Color.black;
            Destroy(gameModeSelector.GetComponent<ScaleOnMouseover>());
        }

        multiplayerButtons.SetActive(!multiplayerButtons.activeSelf);
    }

    /// <summary>
    /// A remote client that owns a lobby player asks the server to remove it through a command.
    /// Hosts, or clients without a lobby player, tear down locally.
    /// </summary>
    public void DisconnectInLobby()
    {
        if (!NetworkServer.active && lobbyPlayerManager.localLobbyPlayer && NetworkClient.active)
        {
            lobbyPlayerManager.localLobbyPM.CmdDisconnectInLobby();
        }
        else
        {
            disconnect();
        }
    }

    public void disconnect()
    {
        unloadLobbyScene();
    }

    /// <summary>
    /// Stops networking first, then destroys each persistent object and clears its static
    /// reference, so the freshly loaded scene 0 builds new ones. It skips any reference that is
    /// already null.
    /// </summary>
    void ToHangar()
    {
        ChatManager.chatManager.stopTheSteal = true;
        ChatManager.chatManager.ReturnChat();

        NetworkManager.singleton.StopHost();

        hostReset.reHost = false;
        Cursor.lockState = CursorLockMode.Locked; 
        Cursor.visible = false;

        if (hostReset.HRGameObject != null)
        {
            Destroy(hostReset.HRGameObject.gameObject);
            hostReset.HRGameObject = null;
        }

        if (NetworkManager.singleton != null)
        {
            Destroy(NetworkManager.singleton.gameObject);
            NetworkManager.singleton = null;
        }

        if (localPlayer.localBottle != null)
        {
            Destroy(localPlayer.localBottle.gameObject);
            localPlayer.localBottle = null;
        }

        if (DMTeamManager.DMTM != null)
        {
            Destroy(DMTeamManager.DMTM.gameObject);
            DMTeamManager.DMTM = null;
        }

        if (mainMenu != null)
        {
            Destroy(mainMenu.gameObject);
            mainMenu = null;
        }

        SceneManager.LoadScene(0);
    }

    public void toHangar()
    {
        ToHangar();
    }

    /// <summary>
    /// Tears down the session and reloads the multiplayer lobby scene. Errors from the Steam server
    /// shutdown are caught and ignored, so cleanup continues.
    /// </summary>
    public void unloadLobbyScene()
    {
        ChatManager.chatManager.stopTheSteal = true;
        ChatManager.chatManager.ReturnChat();

        print("unloading scene");
        NetworkManager.singleton.StopHost();

        try
        {
            if (startedSteamServer)
            {
                GameServer.Shutdown();
            }
        }
        catch
        {

        }
        NetworkManager.Shutdown();
        NetworkManager.Shutdown();
        if (DMTeamManager.DMTM)
        {
            Destroy(DMTeamManager.DMTM.gameObject);
        }

        GameObject manager = GameObject.FindGameObjectWithTag("network");

        if (manager)
        {
            // Clears the lobby manager's persistence flag before destroying it, so the scene load
            // does not keep it alive.
            manager.GetComponent<NetworkLobbyManager>().dontDestroyOnLoad = false;
            Destroy(manager);
        }

        Destroy(base.gameObject);



        if (hostReset.HRGameObject != null)
        {
            Destroy(hostReset.HRGameObject.gameObject);
            hostReset.HRGameObject = null;
        }

        SceneManager.LoadScene("multiplayerLobby");
    }

    /// <summary>
    /// Swaps the lobby controls for the single return-to-hangar button during a battle.
    /// </summary>
    public void configureForBattle()
    {
        disconnectButton.SetActive(false);
        multiplayerButtons.SetActive(false);
        toHangarButton.SetActive(true);
    }

    /// <summary>
    /// Opens the community invite link in the system browser.
    /// </summary>
    public void JoinDiscord()
    {
        Application.OpenURL("https://discord.gg/exampleinvite");
    }
}
