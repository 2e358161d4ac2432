using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using TMPro;
using Steamworks;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.IO;
using System;
using UnityEngine.Networking;
using UnityEngine.Profiling;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem;
using System.Linq;

public class ChatManager : MonoBehaviour
{
	/// <summary>
	/// Singleton instance. Awake destroys the whole root object of any second instance, so static
	/// helpers such as RecieveMessage and ParseCommand reach the UI through this field.
	/// </summary>
	public static ChatManager chatManager;

	/// <summary>
	/// Set to Application.isEditor in Awake and flipped by the /debug command.
	/// </summary>
	public static bool debug = false;

	public Canvas canvas;

	public TMP_InputField ipf;

	/// <summary>
	/// Backing value of the message property, which wraps it into 0..maxMessages-1.
	/// </summary>
	private int _messages = 0;

	/// <summary>
	/// Equals chatMessages.Length once Start has run; it is zero before that.
	/// </summary>
	private int maxMessages;

	/// <summary>
	/// When true, Update counts activeTimer down and hides the chat container once it drops below
	/// zero. ChatSceneChanged turns it on only for the deathmatch scene.
	/// </summary>
	public bool fade = false;

	/// <summary>
	/// Server-side switch set by the /mute 0|1 server command. While true, RecieveMessage relays
	/// only senders whose permissionLevel is above zero.
	/// </summary>
	public bool mute = false;

	/// <summary>
	/// Hide flag set by outside code through SetHideChat; IsChatHidden treats the chat as hidden
	/// when this or playerHide is set.
	/// </summary>
	private bool hide = false;

	/// <summary>
	/// The player's own hide flag, flipped by the /hide command through ToggleHideChat.
	/// </summary>
	private bool playerHide = false;

	/// <summary>
	/// Current channel: 0 match, 1 global, 2 ally, 3 nearby, matching the labels SetMode writes.
	/// </summary>
	[SerializeField]
	private int mode;

	/// <summary>
	/// Per-slot sender info parallel to chatMessages, filled by AddMessage and LobbyChatRecieved
	/// and searched by the local /mute command.
	/// </summary>
	private ChatMessageDetails[] messageDetails;

	public RectTransform[] chatRects;

	public TextMeshProUGUI[] chatMessages;

	public RectTransform messagesAnchor;

	[SerializeField]
	public GameObject chatContainer;

	/// <summary>
	/// True while the input field is open for typing; Update will not reopen the chat while it is
	/// set.
	/// </summary>
	public bool chatting = false;

	/// <summary>
	/// Set only on the instance that becomes the singleton, so OnDestroy on a rejected duplicate
	/// leaves the Steam lobbies alone.
	/// </summary>
	private bool initialized = false;

	/// <summary>
	/// While true, KidnapChat queues requests in stoppedStealers instead of moving the chat;
	/// UnlockStealing clears it on the first Update after a scene change.
	/// </summary>
	public bool stopTheSteal = false;

	private Transform chatKidnapContainer;

	/// <summary>
	/// Stack of panels that have borrowed the chat, newest last; ReturnChat(Transform) falls back
	/// to the last entry.
	/// </summary>
	private List<Transform> kidnapperList = new List<Transform>();

	private List<Transform> stoppedStealers = new List<Transform>();

	/// <summary>
	/// Set by TakeBackChatWhenConvenient so that the next Update returns the chat from every queued
	/// entry in chatReturnees.
	/// </summary>
	private bool wantsChatBack = false;

	private List<Transform> chatReturnees = new List<Transform>();

	/// <summary>
	/// Original parent of chatContainer, captured in Awake before any panel can borrow it.
	/// </summary>
	private Transform chatParent;

	private Callback<LobbyGameCreated_t> m_LobbyGameCreated;

	private Callback<LobbyEnter_t> m_LobbyEntered;

	private Callback<LobbyCreated_t> m_LobbyCreated;

	private Callback<LobbyChatMsg_t> m_LobbyChatRecieved;

	private Callback<GameServerChangeRequested_t> m_ExternalJoin;

	private Callback<GameLobbyJoinRequested_t> m_ExternalFriendJoin;

	private Callback<LobbyDataUpdate_t> m_LobbyDataUpdate;

	/// <summary>
	/// Last Steam join request from the friends list, kept so JoinFriendsLobby can match the lobby
	/// data update against it.
	/// </summary>
	public GameLobbyJoinRequested_t joinRequestData;

	private Callback<GameLobbyJoinRequested_t> m_GameLobbyJoinRequested;

	private SteamAPICall_t lobbyCreationQuery;

	public VerticalLayoutGroup lg;

	[SerializeField]
	private TextMeshProUGUI chatTypeText;

	private bool allowMatchChat;

	private bool allowTeamChat;

	private int currentScene;

	private bool updateAfterSceneChange;

	private bool justSubmitted;

	private float activeTimer;

	private SteamAPICall_t statCall;

	/// <summary>
	/// Count of lines written since the last OnGUI; each one needs one RedrawChat pass and shifts
	/// the slot AddMessage picks.
	/// </summary>
	private int doRedrawChat;

	/// <summary>
	/// Steam lobby used for global chat; set in LobbyEntered while joinGlobalChatLobby is true and
	/// reset by LeaveChatLobby.
	/// </summary>
	private CSteamID chatLobbyID;

	/// <summary>
	/// Set in Start so the first LobbyEntered callback treats its lobby as the game lobby;
	/// LobbyEntered clears it.
	/// </summary>
	public bool setLobbyGameServer;

	private SteamAPICall_t lobbyJoinQuery;

	/// <summary>
	/// Set by ConnectToGlobalChatLobby so that the next LobbyEntered is taken as the chat lobby.
	/// </summary>
	private bool joinGlobalChatLobby;

	private SteamAPICall_t lobbyListRequestQuery;

	/// <summary>
	/// Fast lookup of muted Steam IDs; mutedUsers holds the same IDs with aliases for saving and
	/// for alias search.
	/// </summary>
	public HashSet<ulong> mutedIDs = new HashSet<ulong>();

	private PlayerList mutedUsers = new PlayerList();

	[SerializeField]
	private Color teamChatColorBlue = new Color(1f, 1f, 1f);

	[SerializeField]
	private Color teamChatColorRed = new Color(1f, 1f, 1f);

	/// <summary>
	/// Seconds the chat stays visible after activity; AddMessage caps the timer at three times this
	/// value.
	/// </summary>
	private float activeTime = 6f;

	/// <summary>
	/// Receive buffer for Steam lobby chat entries; its 4096 bytes match the length passed to
	/// GetLobbyChatEntry.
	/// </summary>
	private byte[] chatData = new byte[4096];

	/// <summary>
	/// Steam lobby that friends join through; stays Nil until LobbyEntered stores it, and
	/// LeaveGameLobby only acts when it is not Nil.
	/// </summary>
	public CSteamID gameLobbyID = CSteamID.Nil;

	private CallResult<LobbyMatchList_t> m_CallResultLobbyMatchList = new CallResult<LobbyMatchList_t>(null);

	private CallResult<GlobalStatsReceived_t> m_CallResultGlobalStatsReceived = new CallResult<GlobalStatsReceived_t>(null);

	/// <summary>
	/// Ring index of the slot the next line goes into. The setter wraps only the two values that
	/// single steps reach: maxMessages becomes 0 and -1 becomes maxMessages-1, so with 10 slots,
	/// decrementing 0 gives 9.
	/// </summary>
	public int message
	{
		get
		{
			return _messages;
		}
		set
		{
			if (value == maxMessages)
			{
				_messages = 0;
			}
			else if (value == -1)
			{
				_messages = maxMessages - 1;
			}
			else
			{
				_messages = value;
			}
		}
	}

	/// <summary>
	/// Keeps only one instance, and none while DemoManager.DMM exists, then registers the Steam
	/// callbacks for chat, lobby entry and creation, server change and friends-list joins.
	/// </summary>
	private void Awake()
	{
		if (chatManager == null && DemoManager.DMM == null)
		{
			chatManager = this;
		}
		else
		{
			// Destroys the root object, not just this component, so a duplicate chat canvas from a
			// newly loaded scene goes away entirely.
			UnityEngine.Object.Destroy(base.transform.root.gameObject);
			return;
		}
		debug = Application.isEditor;
		initialized = true;
		// Each callback handle is stored in a field so it stays referenced for the lifetime of the
		// manager.
		m_LobbyChatRecieved = Callback<LobbyChatMsg_t>.Create(LobbyChatRecieved);
		if (m_LobbyChatRecieved == null)
		{
			Debug.Log("Null Delegate");
		}
		m_LobbyEntered = Callback<LobbyEnter_t>.Create(LobbyEntered);
		if (m_LobbyEntered == null)
		{
			Debug.Log("Null Delegate");
		}
		m_LobbyCreated = Callback<LobbyCreated_t>.Create(LobbyCreated);
		if (m_LobbyCreated == null)
		{
			Debug.Log("Null Delegate");
		}
		m_ExternalJoin = Callback<GameServerChangeRequested_t>.Create(ExternalJoin);
		if (m_ExternalJoin == null)
		{
			Debug.Log("Null Delegate");
		}
		m_GameLobbyJoinRequested = Callback<GameLobbyJoinRequested_t>.Create(OnFriendsListJoin);
		if (m_GameLobbyJoinRequested == null)
		{
			Debug.Log("Null Delegate");
		}
		m_LobbyGameCreated = Callback<LobbyGameCreated_t>.Create(OnGameServerLobbyCreated);
		if (m_LobbyGameCreated == null)
		{
			Debug.Log("Null Delegate");
		}
		// Captured here, before any KidnapChat call, so ReturnChat knows where the container
		// started.
		chatParent = chatContainer.transform.parent;
	}

	/// <summary>
	/// Reparents the chat container into newParent, resets its local position, resizes it to fill
	/// newParent's rect and pushes newParent on kidnapperList. A panel that borrows twice is listed
	/// twice; ReturnChat(Transform) removes every copy.
	/// </summary>
	public void KidnapChat(Transform newParent)
	{
		// While borrowing is locked the request is only remembered; UnlockStealing later applies
		// the most recent one that still exists.
		if (stopTheSteal)
		{
			stoppedStealers.Add(newParent);
			return;
		}
		chatKidnapContainer = newParent;
		chatContainer.transform.SetParent(newParent, worldPositionStays: false);
		chatContainer.transform.localPosition = Vector3.zero;
		chatContainer.GetComponent<RectTransform>().sizeDelta = newParent.GetComponent<RectTransform>().rect.size;
		kidnapperList.Add(newParent);
	}

	/// <summary>
	/// Returns the chat home only when suspectedOwner currently holds it; kidnapperList is not
	/// touched.
	/// </summary>
	public void ReturnChatIfOwned(Transform suspectedOwner)
	{
		if (chatKidnapContainer == suspectedOwner)
		{
			ReturnChat();
		}
	}

	/// <summary>
	/// Removes chat from the borrower stack. If it held the container, the container passes to the
	/// newest remaining borrower, or back to chatParent when the stack is empty or that entry is
	/// destroyed. Example: stack A, B, C with C owning; returning C hands the chat to B, while
	/// returning A only drops A from the list.
	/// </summary>
	public void ReturnChat(Transform chat)
	{
		// The trailing && chat uses Unity's object truth test, so a destroyed transform never
		// counts as owner.
		bool ownedByChat = chatKidnapContainer == chat && chat;
		kidnapperList.RemoveAll((Transform t) => t == chat);
		if (ownedByChat)
		{
			if (kidnapperList.Count > 0)
			{
				Transform lastKidnapper = kidnapperList[kidnapperList.Count - 1];
				// Only the last entry is checked; if it was destroyed the chat goes home instead
				// of searching further down the stack.
				if (lastKidnapper)
				{
					chatKidnapContainer = lastKidnapper;
					chatContainer.transform.SetParent(lastKidnapper, worldPositionStays: false);
					chatContainer.transform.localPosition = Vector3.zero;
					chatContainer.GetComponent<RectTransform>().sizeDelta = lastKidnapper.GetComponent<RectTransform>().rect.size;
					return;
				}
			}
			ReturnChat();
		}
	}

	/// <summary>
	/// Defers the return to the next Update, which processes queued panels newest first.
	/// </summary>
	public void TakeBackChatWhenConvenient(Transform chat)
	{
		wantsChatBack = true;
		chatReturnees.Add(chat);
	}

	/// <summary>
	/// Moves the container back under chatParent, sizing it from chatParent's sizeDelta rather than
	/// its rect size, and clears the current owner; kidnapperList is left as it is.
	/// </summary>
	public void ReturnChat()
	{
		if (chatContainer && chatParent)
		{
			chatContainer.transform.SetParent(chatParent, worldPositionStays: false);
			chatContainer.transform.localPosition = Vector3.zero;
			chatContainer.GetComponent<RectTransform>().sizeDelta = chatParent.GetComponent<RectTransform>().sizeDelta;
			chatKidnapContainer = null;
		}
	}

	/// <summary>
	/// Steam overlay join: asks Steam for the lobby's metadata and waits for the LobbyDataUpdate
	/// callback before choosing how to join. Each request replaces the callback object in
	/// m_LobbyDataUpdate.
	/// </summary>
	public void OnFriendsListJoin(GameLobbyJoinRequested_t req)
	{
		if (SteamMatchmaking.RequestLobbyData(req.m_steamIDLobby))
		{
			joinRequestData = req;
			m_LobbyDataUpdate = Callback<LobbyDataUpdate_t>.Create(JoinFriendsLobby);
		}
		else
		{
			Debug.Log("No lobby data available");
		}
	}

	/// <summary>
	/// Chooses the join route from the lobby's gm key. A "battle" lobby is joined through its game
	/// server IP, directly from build index 2, or from index 0 via hangar autosave, scene switch
	/// and JoinWhenLobbySceneLoaded. Other values are acted on only in index 0 while not connected:
	/// "build" sends an 8-byte zeroed reliable P2P packet to the friend and reports whether the
	/// send succeeded.
	/// </summary>
	public void JoinFriendsLobby(LobbyDataUpdate_t lobbyData)
	{
		GameLobbyJoinRequested_t request = joinRequestData;
		// LobbyDataUpdate can arrive for other lobbies; those are ignored and the callback stays
		// registered until the requested lobby's data comes in.
		if ((CSteamID)lobbyData.m_ulSteamIDLobby != request.m_steamIDLobby)
		{
			return;
		}
		string gameMode = SteamMatchmaking.GetLobbyData((CSteamID)lobbyData.m_ulSteamIDLobby, "gm");
		if (!(gameMode == "battle"))
		{
			if (currentScene == 0 && !garage.garageObj.GetComponent<garage>().fc.mbm.connected)
			{
				if (gameMode == "build")
				{
					chatManager.AddMessage("Connecting to: " + SteamFriends.GetFriendPersonaName(request.m_steamIDFriend));
					chatManager.AddMessage("Send attempt: " + SteamNetworking.SendP2PPacket(request.m_steamIDFriend, new byte[8], 8u, EP2PSend.k_EP2PSendReliable, 0).ToString());
				}
				else
				{
					AddMessage("Friend is not in hangar " + SteamFriends.GetFriendPersonaName(request.m_steamIDLobby));
				}
			}
		}
		else if (SteamMatchmaking.GetLobbyGameServer(request.m_steamIDLobby, out var punGameServerIP, out var _, out var _))
		{
			// An IP of 0 is what ClearLobbyGameServer writes, so it marks a lobby without a
			// running game.
			if (punGameServerIP == 0)
			{
				AddMessage("Player is not in a joinable lobby.");
			}
			else
			{
				string joinIPAddress = ServerBrowser.ipToString(punGameServerIP);
				if (currentScene == 2)
				{
					// Connects only when the main menu exists and the NetworkManager is not
					// already running a session.
					if (DMManager.mainMenu && (NetworkManager.singleton && !NetworkManager.singleton.isNetworkActive))
					{
						AddMessage("Joining game...");
						DMManager.mainMenu.submitIP(joinIPAddress);
						DMManager.mainMenu.connect2IP(false);
					}
					else
					{
						AddMessage("Cannot join while in-game.");
					}
				}
				else if (currentScene == 0)
				{
					// Saves the hangar under "autosave" before dismantling it, so the current ship
					// is stored before the scene changes.
					garage hangar = garage.garageObj.GetComponent<garage>();
					hangar.saveName = "autosave";
					hangar.HardSave(2048);
					hangar.battleMTB.EnterBattle("multiplayerLobby");
					hangar.dismantle(true, false);
					StartCoroutine(JoinWhenLobbySceneLoaded(joinIPAddress));
				}
				else
				{
					AddMessage("Cannot join while in-game.");
				}
			}
		}
		// Reached only for the matching lobby, so one friend request unregisters after one
		// decision.
		m_LobbyDataUpdate.Unregister();
	}

	/// <summary>
	/// Checks at every end of frame until currentScene reaches build index 2, then waits two more
	/// end-of-frame steps and checks the main menu and network state once; if that check fails it
	/// ends without retrying.
	/// </summary>
	private IEnumerator JoinWhenLobbySceneLoaded(string ip)
	{
		while (true)
		{
			if (currentScene == 2)
			{
				yield return new WaitForEndOfFrame();
				yield return new WaitForEndOfFrame();
				if (DMManager.mainMenu && (NetworkManager.singleton && !NetworkManager.singleton.isNetworkActive))
				{
					AddMessage("Joining game...");
					DMManager.mainMenu.submitIP(ip);
					DMManager.mainMenu.connect2IP(false);
				}
				break;
			}
			yield return new WaitForEndOfFrame();
		}
	}

	/// <summary>
	/// Handles Steam's server-change request: keeps the part of m_rgchServer before the first
	/// colon, so "host:port" becomes "host", and joins by the same routes as JoinFriendsLobby.
	/// </summary>
	public void ExternalJoin(GameServerChangeRequested_t req)
	{
		string address = req.m_rgchServer.Split(':')[0];
		if (currentScene == 2)
		{
			AddMessage("Joining game at: " + address);
			if (DMManager.mainMenu && (NetworkManager.singleton && !NetworkManager.singleton.isNetworkActive))
			{
				DMManager.mainMenu.submitIP(address);
				DMManager.mainMenu.connect2IP(false);
			}
		}
		else if (currentScene == 0)
		{
			AddMessage("Joining game at: " + address);
			garage hangar = garage.garageObj.GetComponent<garage>();
			hangar.saveName = "autosave";
			hangar.HardSave(2048);
			hangar.battleMTB.EnterBattle("multiplayerLobby");
			hangar.dismantle(true, false);
			StartCoroutine(JoinWhenLobbySceneLoaded(address));
		}
		else
		{
			AddMessage("Cannot join while in-game.");
		}
	}

	/// <summary>
	/// Builds the message slots, picks the starting channel and side, starts the Steam lobby chain,
	/// subscribes to scene changes and loads the saved mute list.
	/// </summary>
	private void Start()
	{
		messageDetails = new ChatMessageDetails[chatMessages.Length];
		for (int i = 0; i < chatMessages.Length; i++)
		{
			// chatMessages is refilled from chatRects, so chatRects needs at least as many entries
			// as chatMessages.
			chatMessages[i] = chatRects[i].GetComponent<TextMeshProUGUI>();
			messageDetails[i] = new ChatMessageDetails();
		}
		// No scene has set the allow flags yet, so SetMode falls through from match chat to global
		// chat here.
		SetMode(mode);
		if (SceneManager.GetActiveScene().name == "build")
		{
			SetSide(1);
		}
		setLobbyGameServer = true;
		if (SteamManager.SafeInstance && SteamManager.Initialized)
		{
			// Creates a friends-only lobby for 50 members; its LobbyEntered callback continues the
			// chain into the global chat lobby.
			lobbyCreationQuery = SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, 50);
		}
		SceneManager.activeSceneChanged += ChatSceneChanged;
		// Set once the slots exist; the message property's wrapping depends on it.
		maxMessages = chatMessages.Length;
		AddMessage("Chat Initialized", null, Color.gray, FontStyles.Italic);
		// Keeps the whole canvas across scene loads; ChatSceneChanged then reconfigures it for
		// each scene.
		UnityEngine.Object.DontDestroyOnLoad(base.transform.root.gameObject);
		if (SteamManager.SafeInstance && SteamManager.Initialized && Application.isEditor)
		{
			GetStats();
		}
		// The alias list and the ID set are both seeded from the saved "mutelist", so mutes carry
		// over between runs.
		List<PlayerList.UserRecord> users = ListSerializer.GetLists("mutelist").users;
		foreach (PlayerList.UserRecord userRecord in users)
		{
			mutedUsers.users.Add(userRecord);
			mutedIDs.Add(userRecord.steamID);
		}
	}

	/// <summary>
	/// Clears chatting so a disabled chat does not keep blocking the open-chat key.
	/// </summary>
	private void OnDisable()
	{
		if (this == chatManager)
		{
			chatting = false;
		}
	}

	/// <summary>
	/// Leaves both lobbies only for the singleton and only while Steam is running.
	/// </summary>
	private void OnDestroy()
	{
		if (initialized && SteamManager.SafeInstance && SteamManager.Initialized)
		{
			LeaveChatLobby();
			LeaveGameLobby();
		}
	}

	/// <summary>
	/// Places the chat at the bottom-left (s == 0) or bottom-right of the root canvas, 12 units
	/// from the side and 13 from the bottom, and aligns text and layout to that side. Example: root
	/// width 1920 and chat width 400 put the right-hand chat at x = 1920 - 12 - 400 = 1508.
	/// </summary>
	public void SetSide(int s)
	{
		RectTransform rectTransform = this.GetComponent<RectTransform>();
		if (s == 0)
		{
			rectTransform.anchoredPosition = new Vector2(12f, 13f);
			TextMeshProUGUI[] messages = chatMessages;
			foreach (TextMeshProUGUI chatMessage in messages)
			{
				chatMessage.alignment = TextAlignmentOptions.BottomLeft;
			}
			lg.childAlignment = TextAnchor.LowerLeft;
		}
		else
		{
			rectTransform.anchoredPosition = new Vector2(rectTransform.root.GetComponent<RectTransform>().sizeDelta.x - 12f - rectTransform.sizeDelta.x, 13f);
			TextMeshProUGUI[] messages = chatMessages;
			foreach (TextMeshProUGUI chatMessage in messages)
			{
				chatMessage.alignment = TextAlignmentOptions.BottomRight;
			}
			lg.childAlignment = TextAnchor.LowerRight;
		}
	}

	/// <summary>
	/// Sets the channel and its input label, redirecting channels the scene disallows: match falls
	/// back to global, ally and nearby fall back to match and so possibly to global. In battle,
	/// where both flags are false, SetMode(2) goes to 0 and then to 1. The field is written before
	/// the redirect and overwritten by the recursive call.
	/// </summary>
	public void SetMode(int m)
	{
		mode = m;
		switch (m)
		{
		case 0:
			if (!allowMatchChat)
			{
				SetMode(1);
				return;
			}
			chatTypeText.text = "[Match]:";
			break;
		case 1:
			chatTypeText.text = "[Global]:";
			break;
		case 2:
			if (!allowTeamChat)
			{
				SetMode(0);
				return;
			}
			chatTypeText.text = "[Ally]:";
			break;
		case 3:
			if (!allowTeamChat)
			{
				SetMode(0);
				return;
			}
			chatTypeText.text = "[Nearby]:";
			break;
		}
	}

	/// <summary>
	/// Runs on every active-scene change: sets which channels are allowed, the chat's side and
	/// fading, records the new build index and closes the input. In build, the game lobby's gm key
	/// is set to "build", the value JoinFriendsLobby reads.
	/// </summary>
	public void ChatSceneChanged(Scene s1, Scene s2)
	{
		switch (s2.name)
		{
		case "deathmatch":
			allowMatchChat = true;
			allowTeamChat = true;
			SetSide(0);
			break;
		case "battle":
			allowMatchChat = false;
			allowTeamChat = false;
			SetSide(0);
			break;
		case "build":
			allowMatchChat = false;
			if (SteamManager.Initialized)
			{
				SteamMatchmaking.SetLobbyData(chatManager.gameLobbyID, "gm", "build");
			}
			allowTeamChat = false;
			SetSide(1);
			break;
		case "multiplayerLobby":
			allowMatchChat = true;
			allowTeamChat = false;
			SetSide(0);
			break;
		}
		currentScene = s2.buildIndex;
		// Only the deathmatch scene ends up with fading on; every other scene keeps the chat
		// visible.
		if (!(s2.name == "deathmatch" || s2.name == "multiplayerLobby") && chatManager != null)
		{
			fade = false;
		}
		else if (s2.name == "deathmatch")
		{
			fade = true;
		}
		else
		{
			fade = false;
		}
		CloseChat();
		// UnlockStealing runs on the next Update rather than inside this callback.
		updateAfterSceneChange = true;
	}

	/// <summary>
	/// Re-enables borrowing and hands the chat to the most recently queued borrower that still
	/// exists; every other queued request is dropped.
	/// </summary>
	private void UnlockStealing()
	{
		stopTheSteal = false;
		stoppedStealers.Reverse();
		foreach (Transform stoppedStealer in stoppedStealers)
		{
			if (stoppedStealer)
			{
				KidnapChat(stoppedStealer);
				break;
			}
		}
		stoppedStealers.Clear();
	}

	/// <summary>
	/// Each frame applies deferred unlocks and returns, runs the fade timer, then handles the
	/// channel-swap and open-chat keys.
	/// </summary>
	private void Update()
	{
		if (updateAfterSceneChange)
		{
			updateAfterSceneChange = false;
			UnlockStealing();
		}
		if (wantsChatBack)
		{
			wantsChatBack = false;
			chatReturnees.Reverse();
			foreach (Transform chatReturnee in chatReturnees)
			{
				if (chatReturnee)
				{
					ReturnChat(chatReturnee);
				}
			}
			chatReturnees.Clear();
		}
		// The timer runs unless the player is typing (field focused and chatting); below zero the
		// chat closes and its container is deactivated.
		if ((!ipf.isFocused || !chatting) && fade && chatContainer.activeSelf)
		{
			if (activeTimer < 0f)
			{
				CloseChat();
				chatContainer.SetActive(value: false);
			}
			else
			{
				activeTimer -= Time.deltaTime;
			}
		}
		// In global mode with the menu toggled in build index 0, all key handling is skipped for
		// the frame.
		if (mode == 1 && focus.menuTog && currentScene == 0)
		{
			return;
		}
		// Cycles channels 0, 1, 2, 3, 0; SetMode's fallbacks skip channels the scene disallows.
		if (ipf.isFocused && UniversalInput.currentInput.GetButtonDown(UniversalControl.swapChatChannel))
		{
			SetMode((mode + 1) % 4);
		}
		bool openTeamChat = false;
		// The separate team-chat key is read only in build index 3, and it forces the ally channel
		// before opening.
		if (currentScene == 3)
		{
			openTeamChat = UniversalInput.currentInput.GetButtonDown(UniversalControl.openTeamChat);
		}
		// justSubmitted stops the key press that just sent a line from reopening the field; it is
		// cleared at the end of this Update.
		if ((UniversalInput.currentInput.GetButtonDown(UniversalControl.openChat) || openTeamChat) && !justSubmitted && !chatting)
		{
			if (openTeamChat)
			{
				SetMode(2);
			}
			// Switches the HUD to its chat state only while the chat is not borrowed; hudChanged
			// is reset so SendChatMessage can later restore lastSetHUD.
			if (UI_HUDManager.HUDCanvas != null && !chatKidnapContainer)
			{
				UI_HUDManager.HUDCanvas.huds = UI_HUDManager.HudState.chat;
				UI_HUDManager.HUDCanvas.hudChanged = false;
			}
			if (!chatContainer.activeSelf)
			{
				chatContainer.SetActive(value: true);
			}
			ipf.Select();
			chatting = true;
		}
		if (justSubmitted)
		{
			justSubmitted = false;
		}
	}

	/// <summary>
	/// Ends typing and drops UI focus. EventSystem logs an error if a selection is set while
	/// another is in progress, hence the alreadySelecting check.
	/// </summary>
	public void CloseChat()
	{
		chatting = false;
		if (!EventSystem.current.alreadySelecting)
		{
			EventSystem.current.SetSelectedGameObject(null);
		}
	}

	/// <summary>
	/// Server-side entry for chat text. Slash commands run through ParseCommand only for the server
	/// itself (null sender), senders with permissionLevel above zero, or the local player; other
	/// senders' commands are dropped. Plain text on team -2 goes to nearby players; anything else
	/// is relayed through the sender's RpcSendChatMessage unless mute blocks it.
	/// </summary>
	public static void RecieveMessage(string m, GameObject sender, int team = -1, commands from = null)
	{
		lobbyPlayerManager senderPM = null;
		if (sender != null)
		{
			senderPM = sender.GetComponent<lobbyPlayerManager>();
		}
		if (senderPM == null || senderPM.permissionLevel > 0 || senderPM.isLocalPlayer)
		{
			if (m.StartsWith("/"))
			{
				m = m.Substring(1);
				// Splits into at most three parts, so the last argument keeps its spaces: "kick
				// some name here" gives "kick", "some", "name here". Missing arguments become a
				// single space.
				string[] args = m.Split(new char[1] { ' ' }, 3);
				if (args.Length > 2)
				{
					ParseCommand(args[0], args[1], args[2], sender, from);
				}
				else if (args.Length > 1)
				{
					ParseCommand(args[0], args[1], " ", sender, from);
				}
				else if (args.Length != 0)
				{
					ParseCommand(args[0], " ", " ", sender, from);
				}
				// The cheating report is logged after ParseCommand, using the sender's alias and
				// Steam ID.
				if (args.Length >= 2 && args[0] == "cheating")
				{
					Debug.Log((senderPM.alias + " " + senderPM.steamID.ToString() + " is cheating " + args[1]));
				}
				return;
			}
		}
		else if (m.StartsWith("/"))
		{
			m = m.Substring(1);
			string[] args = m.Split(new char[1] { ' ' }, 3);
			if (args.Length >= 2 && args[0] == "cheating")
			{
				Debug.Log((senderPM.alias + " " + senderPM.steamID.ToString() + " is cheating " + args[1]));
			}
			return;
		}
		// Nearby chat (team -2) is sent separately to each player within 1500 world units of the
		// position read through from.
		if (from && team == -2 && GMData.GMDataScript)
		{
			Vector3 origin = from.pc.transform.position;
			foreach (playerHP player in GMData.GMDataScript.allPlayers)
			{
				if ((player.transform.position - origin).magnitude < 1500f)
				{
					player.pc.cmds.onlyThisUser.RpcSendChatMessage(m, sender, team);
				}
			}
			return;
		}
		// Privileged senders bypass the server mute; a line with no lobby player behind it is not
		// relayed from here.
		if ((!chatManager.mute || (senderPM != null && senderPM.permissionLevel > 0)) && senderPM)
		{
			senderPM.RpcSendChatMessage(m, sender, team);
		}
	}

	/// <summary>
	/// Client-side display of relayed chat. Team values below zero (global -1, nearby -2) always
	/// show; team lines show only after the match has started and when the local team is allied
	/// with AlterTeam(team). Team lines are coloured by the local player's team: 0 gives blue, any
	/// other red.
	/// </summary>
	public void ClientReceiveChat(string m, GameObject sender, int team)
	{
		int localTeam = 0;
		if ((bool)playercontrol.localPC)
		{
			localTeam = playercontrol.localPC.hpModule.team;
		}
		if (team < 0 || (GMData.GMDataScript && GMData.GMDataScript.matchStarted && GMData.GMDataScript.AreTeamsAllied(localTeam, GMData.GMDataScript.AlterTeam(team))))
		{
			Color color = Color.white;
			if (team > -1)
			{
				color = ((playercontrol.localPC.hpModule.team != 0) ? teamChatColorRed : teamChatColorBlue);
			}
			string preface;
			if (team == -2)
			{
				preface = "[Nearby]";
			}
			else
			{
				preface = string.Empty;
			}
			// The body goes through EscapeRichText so its '<' characters print literally;
			// AddMessage escapes the alias itself.
			chatManager.AddMessage(EscapeRichText(m), sender, color, FontStyles.Normal, isButton: false, globalChat: false, preface);
		}
	}

	/// <summary>
	/// Server commands, chosen by active scene name and then by the lowercased command word; a1 and
	/// a2 are the next two words, or " " when absent. Commands that target a player take the first
	/// one whose name starts with a1, ignoring case. Scenes other than multiplayerLobby and
	/// deathmatch ignore every command.
	/// </summary>
	private static void ParseCommand(string c, string a1, string a2, GameObject sender, commands cmds = null)
	{
		c = c.ToLower();
		lobbyPlayerManager senderPM = null;
		if (sender != null)
		{
			senderPM = sender.GetComponent<lobbyPlayerManager>();
		}
		switch (SceneManager.GetActiveScene().name ?? "")
		{
		case "multiplayerLobby":
			switch (c)
			{
			case "setbonusmass":
				DMTeamManager.DMTM.serverInfo.bonusTeamMass = int.Parse(a1);
				break;
			case "gm":
				// Sender Steam ID 0 or the one fixed ID set the mode directly; other senders go
				// through DropDownSelectGameMode. With no lobby player behind the command the mode
				// is set directly.
				if (senderPM)
				{
					if (senderPM.steamID == 0L || senderPM.steamID == 76561198025177116L)
					{
						DMTeamManager.DMTM.ServerSetGameMode(int.Parse(a1));
					}
					else
					{
						DMTeamManager.DMTM.DropDownSelectGameMode(int.Parse(a1));
					}
				}
				else
				{
					DMTeamManager.DMTM.ServerSetGameMode(int.Parse(a1));
				}
				break;
			case "map":
				DMTeamManager.DMTM.ServerSetMap(int.Parse(a1));
				break;
			// Only the exact strings "0", "1" and "2" change strictness; the confirmation goes
			// back through the sender's RpcSendChatMessage.
			case "setstrict":
				if (a1 == "2")
				{
					DMTeamManager.DMTM.strictness = 2;
					senderPM.RpcSendChatMessage("Lobby strictness set to 2", null, -1);
				}
				else if (a1 == "1")
				{
					DMTeamManager.DMTM.strictness = 1;
					senderPM.RpcSendChatMessage("Lobby strictness set to 1", null, -1);
				}
				else if (a1 == "0")
				{
					DMTeamManager.DMTM.strictness = 0;
					senderPM.RpcSendChatMessage("Lobby strictness set to 0", null, -1);
				}
				break;
			// a1 is a name prefix and a2 the team number; only the first matching lobby slot
			// becomes captain.
			case "captain":
			{
				int captainTeam = int.Parse(a2);
				foreach (NetworkLobbyPlayer lobbySlot in ((NetworkLobbyManager)(object)NetworkManager.singleton).lobbySlots)
				{
					if (lobbySlot != null && lobbySlot.GetComponent<lobbyPlayerManager>().alias.ToLower().StartsWith(a1.ToLower()))
					{
						lobbyPlayerManager captain = lobbySlot.GetComponent<lobbyPlayerManager>();
						DMTeamManager.DMTM.SmartRegisterCaptain(captainTeam, captain, captain.playerShip);
						break;
					}
				}
				break;
			}
			case "start":
				DMManager.mainMenu.launchDM();
				break;
			case "abandon":
			{
				foreach (NetworkConnection connection in NetworkServer.connections)
				{
					if (connection != null && connection.playerControllers[0].gameObject.GetComponent<lobbyPlayerManager>().alias.ToLower().StartsWith(a1.ToLower()))
					{
						GameObject playerObject = connection.playerControllers[0].gameObject;
						DMTeamManager.DMTM.abandonPost(playerObject);
						break;
					}
				}
				break;
			}
			case "mute":
				if (a1 == "0")
				{
					chatManager.mute = false;
				}
				else if (a1 == "1")
				{
					chatManager.mute = true;
				}
				break;
			case "kick":
			{
				foreach (NetworkConnection connection in NetworkServer.connections)
				{
					if (connection != null && connection.playerControllers[0].gameObject.GetComponent<lobbyPlayerManager>().alias.ToLower().StartsWith(a1.ToLower()))
					{
						connection.Disconnect();
						break;
					}
				}
				break;
			}
			// Needs permissionLevel 2 or more unless the command came from the server itself; the
			// target is raised to at least level 1.
			case "mod":
				if (senderPM != null && senderPM.permissionLevel < 2)
				{
					break;
				}
				foreach (lobbyPlayerManager player in DMTeamManager.DMTM.lobbyPlayerManagers)
				{
					if (player.alias.ToLower().StartsWith(a1.ToLower()))
					{
						// serverInfo arrays are replaced, not edited: copy into a list, append,
						// convert back, then UpdateServerInfo publishes it. Bans and banned parts
						// follow the same pattern.
						List<ulong> moderators = new List<ulong>(DMTeamManager.DMTM.serverInfo.steamModerators);
						moderators.Add(player.steamID);
						DMTeamManager.DMTM.serverInfo.steamModerators = moderators.ToArray();
						DMTeamManager.DMTM.UpdateServerInfo();
						player.permissionLevel = Mathf.Max(1, player.permissionLevel);
						break;
					}
				}
				break;
			case "ban":
			{
				foreach (lobbyPlayerManager player in DMTeamManager.DMTM.lobbyPlayerManagers)
				{
					if (player.alias.ToLower().StartsWith(a1.ToLower()))
					{
						List<ulong> bans = new List<ulong>(DMTeamManager.DMTM.serverInfo.steamBans);
						bans.Add(player.steamID);
						DMTeamManager.DMTM.serverInfo.steamBans = bans.ToArray();
						player.connectionToClient.Disconnect();
						DMTeamManager.DMTM.UpdateServerInfo();
						break;
					}
				}
				break;
			}
			case "update":
				DMTeamManager.DMTM.UpdateServerInfo();
				break;
			}
			break;
		case "deathmatch":
			switch (c)
			{
			case "end":
				DMTeamManager.DMTM.endDeathmatch(-1);
				break;
			// For each connection the in-match playerHP alias is tried before the
			// lobbyPlayerManager alias; the first connection matching either is banned and the
			// loop stops.
			case "ban":
			{
				string lowInputS = a1.ToLower();
				foreach (NetworkConnection connection in NetworkServer.connections)
				{
					if (connection == null)
					{
						continue;
					}
					playerHP player = connection.playerControllers[0].gameObject.GetComponent<playerHP>();
					lobbyPlayerManager lobbyPlayer = connection.playerControllers[0].gameObject.GetComponent<lobbyPlayerManager>();
					if (player && player.alias.ToLower().StartsWith(lowInputS))
					{
						List<ulong> bans = new List<ulong>(DMTeamManager.DMTM.serverInfo.steamBans);
						bans.Add(player.pc.cmds.lpm.steamID);
						DMTeamManager.DMTM.serverInfo.steamBans = bans.ToArray();
						player.connectionToClient.Disconnect();
						DMTeamManager.DMTM.UpdateServerInfo();
						break;
					}
					if (lobbyPlayer && lobbyPlayer.alias.ToLower().StartsWith(lowInputS))
					{
						List<ulong> bans = new List<ulong>(DMTeamManager.DMTM.serverInfo.steamBans);
						bans.Add(lobbyPlayer.steamID);
						DMTeamManager.DMTM.serverInfo.steamBans = bans.ToArray();
						lobbyPlayer.connectionToClient.Disconnect();
						DMTeamManager.DMTM.UpdateServerInfo();
						break;
					}
				}
				break;
			}
			// Bans by exact Steam ID; a non-numeric argument does nothing. A playerHP match
			// compares steamId and bans its lobby player's ID; a lobby match compares steamID
			// directly.
			case "banid":
			{
				if (!ulong.TryParse(a1, out var bannedID))
				{
					break;
				}
				foreach (NetworkConnection connection in NetworkServer.connections)
				{
					if (connection == null)
					{
						continue;
					}
					playerHP player = connection.playerControllers[0].gameObject.GetComponent<playerHP>();
					lobbyPlayerManager lobbyPlayer = connection.playerControllers[0].gameObject.GetComponent<lobbyPlayerManager>();
					if (player && player.steamId == bannedID)
					{
						List<ulong> bans = new List<ulong>(DMTeamManager.DMTM.serverInfo.steamBans);
						bans.Add(player.pc.cmds.lpm.steamID);
						DMTeamManager.DMTM.serverInfo.steamBans = bans.ToArray();
						player.connectionToClient.Disconnect();
						DMTeamManager.DMTM.UpdateServerInfo();
						break;
					}
					if (lobbyPlayer && lobbyPlayer.steamID == bannedID)
					{
						List<ulong> bans = new List<ulong>(DMTeamManager.DMTM.serverInfo.steamBans);
						bans.Add(lobbyPlayer.steamID);
						DMTeamManager.DMTM.serverInfo.steamBans = bans.ToArray();
						lobbyPlayer.connectionToClient.Disconnect();
						DMTeamManager.DMTM.UpdateServerInfo();
						break;
					}
				}
				break;
			}
			case "saveinf":
				GMData.GMDataScript.SaveMapStatus();
				break;
			case "tod":
				GMData.GMDataScript.SetTimeOfDay(float.Parse(a1));
				commands.cmds.RpcSetTimeOfDay(float.Parse(a1));
				break;
			case "kick":
			{
				bool kicked = false;
				foreach (playerHP player in GMData.GMDataScript.allPlayers)
				{
					if (player != null && player.alias.ToLower().StartsWith(a1.ToLower()))
					{
						player.connectionToClient.Disconnect();
						kicked = true;
						break;
					}
				}
				if (kicked)
				{
					break;
				}
				foreach (lobbyPlayerManager lobbyPlayer in DMTeamManager.DMTM.lobbyPlayerManagers)
				{
					if (lobbyPlayer != null && lobbyPlayer.alias.ToLower().StartsWith(a1.ToLower()))
					{
						lobbyPlayer.connectionToClient.Disconnect();
						break;
					}
				}
				break;
			}
			case "extractall":
			{
				shipManager[] airships = new List<shipManager>(GMData.GMDataScript.allAirships).ToArray();
				foreach (shipManager ship in airships)
				{
					if (ship && !ship.isAI && ship.pilot && !ship.serverDistributed && ship.team == ship.pilot.GetComponent<playerHP>().team)
					{
						ship.pilot.GetComponent<commands>().ExtractWithShip(ship, true, true);
					}
				}
				break;
			}
			// a1 and a2 are cell coordinates, unparsable values becoming 0. Teleport multiplies by
			// 1024, so cell (3, 3) means world (3072, ceilingStart, 3072).
			case "tp":
			{
				int x = 0;
				int y = 0;
				int.TryParse(a1, out x);
				int.TryParse(a2, out y);
				Teleport(x, y, senderPM);
				break;
			}
			// Starts an endless TeleportAround on the singleton, which stops only when the
			// sender's lobby player is gone.
			case "autotp":
				chatManager.StartCoroutine(chatManager.TeleportAround(senderPM));
				break;
			// a1 picks the difficulty group and a2 the ship in it. The ship spawns at the corner
			// of the sender's current cell, 100 units up, as an AI on the last team in teamData.
			// Example: a sender in cell (2, 5) gets a ship at (2048, 100, 5120).
			case "spawn":
			{
				if (!int.TryParse(a1, out var difficulty) || !int.TryParse(a2, out var spawnIndex))
				{
					break;
				}
				CellData.ShipSpawn shipSpawn = CellManager.cellManager.airshipSpawnsByDifficulty[difficulty].shipSpawns[spawnIndex];
				SaveData3 save = AirshipGenerator.TextToSave(shipSpawn.airship.bytes);
				Vector2Int cellOfPosition = CellManager.cellManager.GetCellOfPosition(sender.transform.position);
				GameObject spawnedShip = AirshipGenerator.AsyncFileToShip(save, new Vector3(cellOfPosition.x * 1024, 100f, cellOfPosition.y * 1024), Quaternion.identity, commands.cmds, 7, GMData.GMDataScript.teamData.Length - 1, ai: true);
				if (shipSpawn.bounty > 0)
				{
					spawnedShip.GetComponent<shipManager>().GiveBounty(shipSpawn.bounty);
				}
				break;
			}
			case "rebuild":
			{
				// The sender's playercontrol is found through its connection; the original home
				// ship is rebuilt only if one is set.
				playercontrol senderPC = senderPM.connectionToClient.playerControllers[0].gameObject.GetComponent<playercontrol>();
				if (senderPC && senderPC.originalHomeShip)
				{
					senderPC.originalHomeShip.ServerStartRebuild();
				}
				break;
			}
			case "spawncargo":
			{
				if (!int.TryParse(a1, out var cargoIndex))
				{
					break;
				}
				CellData.ShipSpawn cargoSpawn = CellManager.cellManager.cargoShipSpawns.shipSpawns[cargoIndex];
				SaveData3 cargoSave = AirshipGenerator.TextToSave(cargoSpawn.airship.bytes);
				Vector2Int cargoCell = CellManager.cellManager.GetCellOfPosition(sender.transform.position);
				GameObject cargoShip = AirshipGenerator.AsyncFileToShip(cargoSave, new Vector3(cargoCell.x * 1024, 100f, cargoCell.y * 1024), Quaternion.identity, commands.cmds, 7, GMData.GMDataScript.teamData.Length - 1, ai: true);
				if (cargoSpawn.bounty > 0)
				{
					cargoShip.GetComponent<shipManager>().GiveBounty(cargoSpawn.bounty);
				}
				break;
			}
			case "darudecargostorm":
				// Runs CargoStorm on the singleton with a1 as the cargo type.
				chatManager.StartCoroutine(chatManager.CargoStorm(int.Parse(a1)));
				break;
			case "banpart":
			{
				List<int> bannedParts = new List<int>(DMTeamManager.DMTM.serverInfo.bannedParts);
				bannedParts.Add(int.Parse(a1));
				DMTeamManager.DMTM.serverInfo.bannedParts = bannedParts.ToArray();
				DMTeamManager.DMTM.UpdateServerInfo();
				break;
			}
			case "log":
				Debug.unityLogger.logEnabled = true;
				break;
			// Takes the first airship with special == 2 and the first of its parts carrying a
			// SharkManager, then calls EasyMode on it.
			case "easymode":
			{
				shipManager specialShip = null;
				shipManager[] allAirships = GMData.GMDataScript.allAirships.ToArray();
				foreach (shipManager ship in allAirships)
				{
					if (ship.special == 2)
					{
						specialShip = ship;
						break;
					}
				}
				SharkManager sharkManager = null;
				shipPart[] parts = specialShip.sProps.parts;
				foreach (shipPart part in parts)
				{
					if ((bool)(sharkManager = part.GetComponent<SharkManager>()))
					{
						break;
					}
				}
				sharkManager.EasyMode();
				break;
			}
			case "weather":
				GMData.GMDataScript.ForceWeather(int.Parse(a1));
				break;
			case "race":
				GMData.GMDataScript.raceManager.AnnounceRace(GMData.GMDataScript.matchTime + 10f, int.Parse(a1));
				break;
			// Over the redeploy locations of region a1 (0 if unparsable) counts those occupied,
			// with nearby airships, with nearby players or on the installation cell, and replies
			// only to the requesting user as
			// "occupied/airships/blocked/players/installation:total".
			case "isblocked":
			{
				int regionIndex = 0;
				int.TryParse(a1, out regionIndex);
				ExpeditionMapData.SpawnRegion region = GMData.GMDataScript.regionalSpawnLocations[regionIndex];
				int occupied = 0;
				int nearAirships = 0;
				int blocked = 0;
				int nearPlayers = 0;
				int atInstallation = 0;
				int total = 0;
				foreach (ExpeditionMapData.ShipSpawnLocation location in region.redployLocations)
				{
					CellData cell = CellManager.cellManager.GetCellData(location.cell);
					total++;
					if (location.user)
					{
						occupied++;
					}
					if (cell.GetNearbyAirships() > 0)
					{
						nearAirships++;
					}
					if (cell.nearbyPlayers.Count > 0)
					{
						nearPlayers++;
					}
					if ((bool)(UnityEngine.Object)GMData.GMDataScript.installationCell && GMData.GMDataScript.installationCell.location == location.cell)
					{
						atInstallation++;
					}
				}
				cmds.onlyThisUser.RpcSendChatMessage(occupied + "/" + nearAirships + "/" + blocked + "/" + nearPlayers + "/" + atInstallation + ":" + total, null, -1);
				break;
			}
			}
			break;
		default:
			return;
		}
	}

	/// <summary>
	/// Alternates the player between cells (3, 3) and (7, 3) every three seconds, checking before
	/// each jump that the lobby player still exists.
	/// </summary>
	public IEnumerator TeleportAround(lobbyPlayerManager lb)
	{
		while (true)
		{
			if (!lb)
			{
				yield break;
			}
			Teleport(3, 3, lb);
			yield return new WaitForSeconds(3f);
			if (!lb)
			{
				yield break;
			}
			Teleport(7, 3, lb);
			yield return new WaitForSeconds(3f);
		}
	}

	/// <summary>
	/// Sends a teleport RPC to the owning client of lb, targeting the given cell's corner at
	/// ceiling height (cell × 1024).
	/// </summary>
	private static void Teleport(int x, int y, lobbyPlayerManager lb)
	{
		lb.connectionToClient.playerControllers[0].gameObject.GetComponent<commands>().onlyThisUser.RpcTeleport(new Vector3(x * 1024, GMData.GMDataScript.ceilingStart, y * 1024));
	}

	/// <summary>
	/// Submit handler for the input field. Text is sent only if Enter was pressed this frame;
	/// leaving the field any other way discards it. In both cases the field is cleared, the HUD is
	/// restored unless something changed it meanwhile, and UI focus is dropped.
	/// </summary>
	public void SendChatMessage(string m)
	{
		chatting = false;
		if (Keyboard.current.enterKey.wasPressedThisFrame)
		{
			if (m.Length > 0)
			{
				HandleChatString(m);
			}
			// A send restarts the fade timer at its full length.
			activeTimer = activeTime;
			justSubmitted = true;
		}
		ipf.text = "";
		if (UI_HUDManager.HUDCanvas != null && !UI_HUDManager.HUDCanvas.hudChanged)
		{
			UI_HUDManager.HUDCanvas.huds = UI_HUDManager.HUDCanvas.lastSetHUD;
		}
		// Update activates the container for typing even while chat is hidden, so it is
		// deactivated again here.
		if (IsChatHidden())
		{
			chatManager.chatContainer.SetActive(value: false);
		}
		if (!EventSystem.current.alreadySelecting)
		{
			EventSystem.current.SetSelectedGameObject(null);
		}
	}

	/// <summary>
	/// Routes a typed line. A slash command is tried locally first; if ParseLocalCommand does not
	/// handle it, the full text, slash included, goes to the server, where RecieveMessage passes it
	/// to ParseCommand. Match and ally lines are echoed locally at once; global lines go to the
	/// Steam chat lobby as UTF-8 "name: text".
	/// </summary>
	private void HandleChatString(string m)
	{
		bool isCommand = m[0] == '/';
		if (isCommand)
		{
			if (ParseLocalCommand(m.Substring(1)))
			{
				return;
			}
		}
		else if (mode == 0)
		{
			AddMessage(m, lobbyPlayerManager.localLobbyPlayer);
		}
		else if (mode == 2 && playercontrol.localPC)
		{
			if (playercontrol.localPC.hpModule.team == 0)
			{
				AddMessage(m, lobbyPlayerManager.localLobbyPlayer, teamChatColorBlue);
			}
			else
			{
				AddMessage(m, lobbyPlayerManager.localLobbyPlayer, teamChatColorRed);
			}
		}
		if (mode == 1 && !isCommand)
		{
			if (SteamManager.Initialized)
			{
				byte[] data = Encoding.UTF8.GetBytes(SteamManager.Instance.steamName + ": " + m);
				SteamMatchmaking.SendLobbyChatMsg(chatLobbyID, data, data.Length);
			}
		}
		else
		{
			// As a client, build index 2 sends through the lobby player's command; elsewhere the
			// player's command carries the original team for ally chat, -2 for nearby and -1
			// otherwise. A server without a client feeds RecieveMessage directly with no sender.
			if (NetworkClient.active)
			{
				Scene activeScene = SceneManager.GetActiveScene();
				if (activeScene.buildIndex == 2)
				{
					lobbyPlayerManager.localLobbyPM.CmdSendChatMessage(m, lobbyPlayerManager.localLobbyPlayer);
				}
				else if (mode == 2)
				{
					playercontrol.localPC.cmds.CmdSendChatMessage(m, lobbyPlayerManager.localLobbyPlayer, GMData.GMDataScript.GetOriginalTeam());
				}
				else
				{
					int team = ((mode == 3) ? (-2) : (-1));
					playercontrol.localPC.cmds.CmdSendChatMessage(m, lobbyPlayerManager.localLobbyPlayer, team);
				}
				return;
			}
			if (NetworkServer.active)
			{
				RecieveMessage(m, null);
			}
		}
	}

	/// <summary>
	/// Adds a record only for a new ID, announces it and saves the whole list so the mute persists;
	/// a repeat only prints a notice.
	/// </summary>
	public void AddMutedUser(ulong steamID, string alias)
	{
		if (!mutedIDs.Contains(steamID))
		{
			AddMessage("Chat muted player: " + alias, null, Color.white, FontStyles.Italic);
			mutedUsers.users.Add(new PlayerList.UserRecord
			{
				steamID = steamID,
				recordedUnderAlias = alias
			});
			mutedIDs.Add(steamID);
			ListSerializer.SaveList(mutedUsers, "mutelist", "MutedUsers");
		}
		else
		{
			AddMessage(alias + " is already muted.", null, Color.white, FontStyles.Italic);
		}
	}

	/// <summary>
	/// Drops every record with this ID and the ID itself, saves, and reports whether any record
	/// existed.
	/// </summary>
	public bool RemoveMutedUser(ulong steamID)
	{
		int removed = mutedUsers.users.RemoveAll((PlayerList.UserRecord ur) => ur.steamID == steamID);
		mutedIDs.Remove(steamID);
		ListSerializer.SaveList(mutedUsers, "mutelist", "MutedUsers");
		return removed > 0;
	}

	/// <summary>
	/// Client-side commands. Returns true when the line was handled here; false sends it on to the
	/// server. Mute commands work in any scene; the rest depend on scene name, then the sand game
	/// mode, then debug and roll. Cases ending in break run their action and still fall through to
	/// false, so HandleChatString forwards them as well.
	/// </summary>
	public bool ParseLocalCommand(string c)
	{
		string[] args = c.Split(new char[1] { ' ' }, 3);
		args[0] = args[0].ToLower();
		c = args[0];
		switch (c)
		{
		case "pixelperfect":
		{
			Canvas rootCanvas = base.transform.root.GetComponent<Canvas>();
			rootCanvas.pixelPerfect = !rootCanvas.pixelPerfect;
			return true;
		}
		// Searches the details of lines still in the ring for an alias containing the argument and
		// takes the first in slot order, so only senders of recent lines can be muted by name.
		case "mute":
		{
			ChatMessageDetails[] details = messageDetails;
			foreach (ChatMessageDetails chatMessageDetails in details)
			{
				if (args.Length > 1 && chatMessageDetails.sentUnderAlias.ToLower().Contains(args[1].ToLower()))
				{
					AddMutedUser(chatMessageDetails.senderSteamID, chatMessageDetails.sentUnderAlias);
					return true;
				}
			}
			AddMessage("Could not find player by that name.", null, Color.white, FontStyles.Italic);
			return true;
		}
		// Without a name the command is not handled here. The first record whose alias contains
		// the argument is removed from mutedIDs, then RemoveMutedUser drops the record and saves.
		case "unmute":
		{
			if (args.Length < 2)
			{
				return false;
			}
			bool found = false;
			string unmutedAlias = string.Empty;
			ulong unmutedID = 0uL;
			foreach (PlayerList.UserRecord user in mutedUsers.users)
			{
				if (user.recordedUnderAlias.ToLower().Contains(args[1].ToLower()))
				{
					found = true;
					unmutedAlias = user.recordedUnderAlias;
					unmutedID = user.steamID;
					mutedIDs.Remove(user.steamID);
					break;
				}
			}
			if (found)
			{
				RemoveMutedUser(unmutedID);
				AddMessage("Unmuted player: " + unmutedAlias, null, Color.white, FontStyles.Italic);
				return true;
			}
			AddMessage("Could not find player by that name.", null, Color.white, FontStyles.Italic);
			return true;
		}
		}
		switch (SceneManager.GetActiveScene().name ?? "")
		{
		case "multiplayerLobby":
			switch (c)
			{
			case "getship":
			{
				GameObject[] players = GameObject.FindGameObjectsWithTag("Player");
				for (int j = 0; j < players.Length; j++)
				{
					GameObject playerObject = players[j];
					if (args.Length > 1 && playerObject.GetComponent<lobbyPlayerManager>().alias.ToLower().StartsWith(args[1].ToLower()))
					{
						DMTeamManager.DMTM.brManager.BuildShip(playerObject.GetComponent<lobbyPlayerManager>().playerShip);
						return true;
					}
				}
				return true;
			}
			case "hide":
				ToggleHideChat();
				return true;
			case "gm":
				if (NetworkServer.active)
				{
					if (lobbyPlayerManager.localLobbyPM)
					{
						// Same Steam ID rule as the server-side gm command.
						if (lobbyPlayerManager.localLobbyPM.steamID == 0L || lobbyPlayerManager.localLobbyPM.steamID == 76561198025177116L)
						{
							DMTeamManager.DMTM.ServerSetGameMode(int.Parse(args[1]));
						}
						else
						{
							DMTeamManager.DMTM.DropDownSelectGameMode(int.Parse(args[1]));
						}
					}
					else
					{
						DMTeamManager.DMTM.ServerSetGameMode(int.Parse(args[1]));
					}
				}
				return true;
			case "siege":
				DMTeamManager.DMTM.ClientRequestSiege();
				return true;
			}
			break;
		case "build":
			switch (c)
			{
			case "sandbox":
				garage.garageObj.sandboxMTB.EnterBattle("battle");
				return true;
			case "sandboxmap":
				PlayerPrefs.SetInt("sandboxMap", int.Parse(args[1]));
				return true;
			case "hide":
				ToggleHideChat();
				return true;
			case "savedestination":
				chatManager.AddMessage(Application.persistentDataPath + "/");
				return true;
			case "screenshot":
				garage.garageObj.HardSave(2048);
				return true;
			case "verify":
			{
				// Deactivates every existing hangar part before HangarVerification runs on the
				// garage.
				cubeProps[] existingParts = garage.garageObj.partsThatExist.ToArray();
				foreach (cubeProps part in existingParts)
				{
					part.gameObject.SetActive(false);
				}
				StartCoroutine(AirshipGenerator.HangarVerification(garage.garageObj, null, string.Empty));
				return true;
			}
			case "getstatint":
			{
				long pData = 0L;
				SteamUserStats.GetGlobalStat(args[1], out pData);
				print(pData);
				return true;
			}
			case "getstatfloat":
			{
				long pData = 0L;
				SteamUserStats.GetGlobalStat(args[1], out pData);
				print(pData);
				return true;
			}
			case "getstats":
				SteamUserStats.RequestCurrentStats();
				return true;
			case "getstathistory":
				SteamUserStats.RequestGlobalStats(int.Parse(args[1]));
				return true;
			case "hideui":
				garage.garageObj.menus.SetMenuMode((int)menu.MenuMode.none);
				break;
			case "updatechallenges":
				QuestManager.qm.OutputChallengeData();
				break;
			case "showautohammered":
				garage.garageObj.fc.PaintAutohammeredParts();
				break;
			case "test":
				print(("(" + 1f.ToString("###.") + "%)!"));
				break;
			case "saveai":
			{
				// Writes the current hangar ship with BinaryFormatter into the Ship Files folder
				// under Application.dataPath, using args[1] as the file name.
				SaveData3 saveData = AirshipGenerator.GarageToRawSave();
				BinaryFormatter formatter = new BinaryFormatter();
				FileStream fileStream = File.Create(Application.dataPath + "/prefabs/battle/ships/Ship Files/" + args[1] + ".bytes");
				formatter.Serialize(fileStream, saveData);
				fileStream.Close();
				break;
			}
			}
			break;
		case "battle":
			switch (c)
			{
			case "race":
				GMData.GMDataScript.raceManager.AnnounceRace(GMData.GMDataScript.matchTime + 10f, int.Parse(args[1]));
				return true;
			case "equip":
				playercontrol.localPC.inventory.pickUpTool(int.Parse(args[1]));
				return true;
			case "vsync":
				QualitySettings.vSyncCount = int.Parse(args[1]);
				return true;
			case "checkcells":
			{
				CellData[] cellsOnMap = CellManager.cellManager.cellsOnMap;
				foreach (CellData cellData in cellsOnMap)
				{
					if (!Contracts.IsThereADestinationWithinRange(cellData.location, 4, 5))
					{
						Debug.Log(((UnityEngine.Object)cellData).name);
					}
				}
				break;
			}
			case "tod":
				GMData.GMDataScript.SetTimeOfDay(float.Parse(args[1]));
				return true;
			case "hide":
				ToggleHideChat();
				return true;
			case "contract":
			{
				Contracts.RescueContractData rescueContractData = new Contracts.RescueContractData();
				Contracts.QuickContract quickContract = new Contracts.QuickContract
				{
					difficulty = int.Parse(args[1]),
					givenByX = 2,
					givenByY = 7,
					seed = UnityEngine.Random.Range(int.MinValue, int.MaxValue),
					contractType = 5,
					providerIndex = -1
				};
				rescueContractData.RollContract(quickContract);
				Contracts.Contract contract = rescueContractData.BuildContract(GMData.GMDataScript.teamData[playercontrol.localPC.hpModule.team]);
				contract.baseContract = quickContract;
				playercontrol.localPC.inventory.AssignContract(contract);
				return true;
			}
			case "cargo":
				playercontrol.localPC.originalHomeShip.GetComponent<shipManager>().FillCargoHoldWithJunk();
				return true;
			case "darudecargostorm":
				StartCoroutine(CargoStorm(int.Parse(args[1])));
				return true;
			case "rerollmap":
				StartCoroutine(RollAllCells());
				return true;
			case "spawn":
				GMData.GMDataScript.SpawnLocalShipByName(args[1]);
				return true;
			case "shipshader":
				GMData.GMDataScript.airshipMaterial.maximumLOD = int.Parse(args[1]);
				return true;
			case "benchmark":
				GMData.GMDataScript.Benchmark();
				return true;
			case "endlessspawn":
				GMData.GMDataScript.EndlessSpawn();
				return true;
			case "damageall":
				GMData.GMDataScript.DamageAll();
				return true;
			case "weakenall":
				GMData.GMDataScript.WeakenAll();
				return true;
			case "destroysome":
				GMData.GMDataScript.DestroySome();
				return true;
			case "rebuild":
				GMData.GMDataScript.Rebuild();
				return true;
			case "destroyall":
				GMData.GMDataScript.DestroyAll();
				return true;
			case "damageengines":
			{
				shipManager[] airships = GMData.GMDataScript.allAirships.ToArray();
				foreach (shipManager ship in airships)
				{
					commands.cmds.DamageShipEngines(ship.gameObject, 200);
				}
				return true;
			}
			case "disablecollisions":
				GMData.GMDataScript.DisableCollisions();
				return true;
			case "storm":
			{
				string quality = args[1].ToLower();
				if (quality == "ff")
				{
					Camera.main.renderingPath = RenderingPath.Forward;
				}
				else if (quality == "lq" && Application.isEditor)
				{
					GMData.GMDataScript.CloudMaterial.shader.maximumLOD = int.Parse(args[2]);
				}
				return true;
			}
			case "gibcargo":
			{
				int parcel = CargoParcel.SpawnParcel((CargoParcel.CargoItem)int.Parse(args[1]), playercontrol.localPC.transform.position);
				CargoParcel.GetParcel(parcel).hiddenBecausePickedUp = true;
				playercontrol.localPC.cmds.RpcRequestParcelPickup(parcel);
				return true;
			}
			case "weather":
				GMData.GMDataScript.ForceWeather(int.Parse(args[1]));
				break;
			case "unload":
				Resources.UnloadUnusedAssets();
				break;
			case "hideui":
				UI_HUDManager.HUDCanvas.huds = UI_HUDManager.HudState.none;
				break;
			case "showui":
				UI_HUDManager.HUDCanvas.huds = UI_HUDManager.HudState.hud;
				break;
			case "notify":
				NotificationCenter.Notify(args[1]);
				break;
			case "notifypinned":
				NotificationCenter.NotifyPinned(args[1]);
				break;
			case "collect":
				GC.Collect();
				Debug.Log("collected");
				break;
			}
			break;
		case "deathmatch":
			switch (c)
			{
			case "showui":
				UI_HUDManager.HUDCanvas.huds = UI_HUDManager.HudState.hud;
				break;
			case "hideui":
				UI_HUDManager.HUDCanvas.huds = UI_HUDManager.HudState.none;
				break;
			case "hide":
				ToggleHideChat();
				return true;
			case "bounce":
				playercontrol.localPC.cmds.CmdBounceTest();
				return true;
			case "invite":
			{
				GameObject[] players = GameObject.FindGameObjectsWithTag("Player");
				for (int j = 0; j < players.Length; j++)
				{
					GameObject playerObject = players[j];
					if (args.Length > 1 && playerObject.GetComponent<lobbyPlayerManager>() && playerObject.GetComponent<lobbyPlayerManager>().alias.ToLower().StartsWith(args[1].ToLower()))
					{
						playercontrol.localPC.cmds.CmdSendCrewInvite(playerObject);
						return true;
					}
				}
				return true;
			}
			case "private":
				DMTeamManager.DMTM.TogglePrivateCrew();
				return true;
			case "kick":
				if (playercontrol.localPC.hpModule.isCaptain || playercontrol.localPC.hpModule.isMod)
				{
					GMData.GameTeamData[] teams = GMData.GMDataScript.teamData;
					for (int i = 0; i < teams.Length; i++)
					{
						foreach (playerHP livingPlayer in teams[i].livingPlayers)
						{
							if (livingPlayer && !(livingPlayer.gameObject == playercontrol.localPC.gameObject) && args.Length > 1 && (bool)livingPlayer.GetComponent<playerHP>() && livingPlayer.GetComponent<playerHP>().alias.ToLower().StartsWith(args[1].ToLower()))
							{
								playercontrol.localPC.cmds.CmdKickCrewMember(livingPlayer.gameObject);
								return true;
							}
						}
					}
					AddMessage("Could not find player by that name.", null, Color.white, FontStyles.Italic);
				}
				else
				{
					AddMessage("Only the captain can kick crew members.", null, Color.white, FontStyles.Italic);
				}
				return true;
			case "time":
				AddMessage(GMData.GMDataScript.matchTime.ToString());
				return true;
			case "disconnect":
				NetworkManager.singleton.StopClient();
				return true;
			case "nohost":
				AddMessage("Rehosting disabled.", null, Color.white, FontStyles.Italic);
				NetworkManager.singleton.GetComponent<lobbyOverrides>().dontRehost = true;
				return true;
			}
			break;
		}
		// These work in any scene while the sand game mode is running.
		if (GMData.GMDataScript && GMData.GMDataScript.GameMode == GameModesData.GameModes.sand)
		{
			switch (c)
			{
			// Moves the home ship to a target cell given relative to the current one. Example:
			// current cell (4, 4), target (6, 3) gives offset (2, -1) and position (2048,
			// ceilingStart, -1024).
			case "tp":
			{
				int x = 0;
				int y = 0;
				if (int.TryParse(args[1], out x) && int.TryParse(args[2], out y))
				{
					Vector2Int cellOffset = new Vector2Int(x, y);
					cellOffset -= CellManager.cellManager.currentCell;
					playercontrol.localPC.homeShip.transform.position = new Vector3(cellOffset.x * 1024, GMData.GMDataScript.ceilingStart, cellOffset.y * 1024);
				}
				return true;
			}
			case "cell":
			{
				string cellText = "Current Cell: ";
				Vector2Int currentCell = CellManager.cellManager.currentCell;
				AddMessage(cellText + currentCell.ToString());
				return true;
			}
			}
		}
		if (c == "debug")
		{
			debug = !debug;
			return true;
		}
		// Prints ten numbers from 0 to 19 drawn from System.Random seeded with args[1], so a given
		// seed reproduces the same sequence.
		if (c == "roll")
		{
			int seed = 0;
			if (int.TryParse(args[1], out seed))
			{
				System.Random random = new System.Random(seed);
				string rolls = "";
				for (int j = 0; j < 10; j++)
				{
					rolls = rolls + random.Next(20) + " ";
				}
				chatManager.AddMessage(rolls);
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Requests seven days of global stats history; OnGotStats runs when Steam answers. Start calls
	/// this only in the editor.
	/// </summary>
	private void GetStats()
	{
		Debug.Log(SteamUserStats.RequestCurrentStats());
		statCall = SteamUserStats.RequestGlobalStats(7);
		m_CallResultGlobalStatsReceived.Set(statCall, OnGotStats);
	}

	/// <summary>
	/// Logs the result, then reads the daily history of DMPlay and ExpPlay into one reused
	/// seven-entry buffer and logs each value.
	/// </summary>
	private void OnGotStats(GlobalStatsReceived_t param, bool bIOFailure)
	{
		Debug.Log(bIOFailure);
		Debug.Log(param.m_eResult);
		long[] pData = new long[7];
		Debug.Log(SteamUserStats.GetGlobalStatHistory("DMPlay", pData, 100u));
		long[] history = pData;
		foreach (long value in history)
		{
			Debug.Log(value);
		}
		Debug.Log(SteamUserStats.GetGlobalStatHistory("ExpPlay", pData, 100u));
		history = pData;
		foreach (long value in history)
		{
			Debug.Log(value);
		}
	}

	/// <summary>
	/// Rerolls one map cell per second with a random seed, cycling through cellsOnMap by modulo; it
	/// runs until this object stops its coroutines.
	/// </summary>
	private IEnumerator RollAllCells()
	{
		int i = 0;
		while (true)
		{
			CellManager.cellManager.cellsOnMap[i % CellManager.cellManager.cellsOnMap.Length].RollResources(UnityEngine.Random.Range(int.MinValue, int.MaxValue));
			i++;
			yield return new WaitForSeconds(1f);
		}
	}

	/// <summary>
	/// Spawns 30 parcels of cargo type c at the local player, one per physics step, announcing each
	/// through RpcRequestParcel.
	/// </summary>
	private IEnumerator CargoStorm(int c)
	{
		for (int i = 0; i < 30; i++)
		{
			commands.cmds.RpcRequestParcel(CargoParcel.SpawnParcel((CargoParcel.CargoItem)c, playercontrol.localPC.transform.position), playercontrol.localPC.transform.position, c);
			yield return new WaitForFixedUpdate();
		}
	}

	public void StartProfiling()
	{
		StartCoroutine(QuickProfiling());
	}

	/// <summary>
	/// Records five seconds of profiler data to the binary log "profilerLog".
	/// </summary>
	private IEnumerator QuickProfiling()
	{
		Debug.Log("Starting profiling");
		Profiler.logFile = "profilerLog";
		Profiler.enableBinaryLog = true;
		Profiler.enabled = true;
		yield return new WaitForSeconds(5f);
		Profiler.enabled = false;
		Profiler.enableBinaryLog = false;
		Debug.Log("Finished profiling");
	}

	/// <summary>
	/// Flips the player's own hide flag; the container is shown only if the outside hide flag is
	/// also off.
	/// </summary>
	private void ToggleHideChat()
	{
		playerHide = !playerHide;
		chatContainer.SetActive(!IsChatHidden());
	}

	/// <summary>
	/// Sets the outside hide flag. Hiding deactivates the chat at once; unhiding does not
	/// reactivate it but resets the fade timer so the next shown line gets full time.
	/// </summary>
	public void SetHideChat(bool hide)
	{
		this.hide = hide;
		if (IsChatHidden())
		{
			chatContainer.SetActive(value: false);
		}
		else
		{
			activeTimer = activeTime;
		}
	}

	public bool IsChatHidden()
	{
		return hide || playerHide;
	}

	/// <summary>
	/// OnGUI can run several times per frame; the counter makes each pending line trigger exactly
	/// one RedrawChat.
	/// </summary>
	private void OnGUI()
	{
		while (doRedrawChat > 0)
		{
			RedrawChat();
			doRedrawChat--;
		}
	}

	/// <summary>
	/// Reorders slot objects so the slot at message becomes the last child, which the vertical
	/// layout places lowest, and the slot before it becomes the first, then steps message back one.
	/// Example with 10 slots and message 0: order 9, 8, ..., 1, 0, then message becomes 9 and the
	/// next line overwrites slot 9, the oldest, at the top.
	/// </summary>
	private void RedrawChat()
	{
		for (int i = 0; i < maxMessages; i++)
		{
			int index = (i + message) % maxMessages;
			chatRects[index].SetAsFirstSibling();
		}
		message--;
	}

	/// <summary>
	/// Adds a line with no sender, so there is no sound, no alias prefix and no mute check.
	/// </summary>
	public void AddGlobalMessage(string m)
	{
		AddMessage(m, null, null, FontStyles.Normal, isButton: false, globalChat: true);
	}

	/// <summary>
	/// Writes a line into the next ring slot and schedules a redraw. With a sender, muted IDs are
	/// dropped, the slot's details record alias and ID for /mute, the escaped alias is prefixed and
	/// a sound plays. Colour defaults to white. Visible time grows with length: a 70-character line
	/// adds max(3 + 10, 6) = 13 seconds, with the total capped at 18.
	/// </summary>
	public void AddMessage(string m, GameObject sender = null, Color? c = null, FontStyles f = FontStyles.Normal, bool isButton = false, bool globalChat = false, string preface = null)
	{
		// Steps back one slot per line still waiting for a redraw, so lines added in one frame
		// fill consecutive slots: message 4 with one pending gives slot 3. Adding Length keeps the
		// modulo non-negative.
		int index = (message - doRedrawChat % chatMessages.Length + chatMessages.Length) % chatMessages.Length;
		string sentUnderAlias = string.Empty;
		if (sender != null)
		{
			lobbyPlayerManager senderPM = sender.GetComponent<lobbyPlayerManager>();
			if (mutedIDs.Contains(senderPM.steamID))
			{
				return;
			}
			ChatMessageDetails chatMessageDetails = messageDetails[index];
			chatMessageDetails.message = m;
			chatMessageDetails.sentUnderAlias = senderPM.alias;
			chatMessageDetails.senderSteamID = senderPM.steamID;
			sentUnderAlias = EscapeRichText(senderPM.alias) + ": ";
			UIAudiomanager.UIAM.mouseover.Play();
		}
		// Removes a Button left on the slot by an earlier line when this line is not a button;
		// nothing in this method adds one.
		if (!isButton && (UnityEngine.Object)chatMessages[index].GetComponent<Button>() != null)
		{
			UnityEngine.Object.Destroy(chatMessages[index].GetComponent<Button>());
		}
		if (!chatContainer.activeSelf && !IsChatHidden())
		{
			chatContainer.SetActive(value: true);
		}
		activeTimer += Mathf.Max(3f + (float)m.Length / 7f, activeTime);
		activeTimer = Mathf.Clamp(activeTimer, 0f, activeTime * 3f);
		chatMessages[index].text = preface + sentUnderAlias + m;
		TextMeshProUGUI messageText = chatMessages[index];
		Color? color = c;
		messageText.color = ((!color.HasValue) ? Color.white : color.GetValueOrDefault());
		chatMessages[index].fontStyle = f;
		doRedrawChat++;
	}

	/// <summary>
	/// Steam lobby chat callback: reads the entry into chatData, skips muted senders, escapes the
	/// text and prefixes [Global], plus [Dev] for the one fixed sender ID. The sender is recorded
	/// in the slot AddMessage is about to use, because AddGlobalMessage passes no sender and would
	/// not fill the details.
	/// </summary>
	public void LobbyChatRecieved(LobbyChatMsg_t msg)
	{
		int length = SteamMatchmaking.GetLobbyChatEntry((CSteamID)msg.m_ulSteamIDLobby, (int)msg.m_iChatID, out var steamIDUser, chatData, 4096, out var _);
		if (!mutedIDs.Contains(steamIDUser.m_SteamID))
		{
			// Clamping keeps GetString within the buffer whatever length Steam reports.
			length = Mathf.Clamp(length, 0, chatData.Length);
			string text = "[Global]" + EscapeRichText(Encoding.UTF8.GetString(chatData, 0, length));
			if (76561198025177116L == (long)msg.m_ulSteamIDUser)
			{
				text = "[Dev]" + text;
			}
			// Same slot formula as AddMessage, computed before AddGlobalMessage runs so both refer
			// to one slot.
			int index = (message - doRedrawChat % chatMessages.Length + chatMessages.Length) % chatMessages.Length;
			ChatMessageDetails chatMessageDetails = messageDetails[index];
			chatMessageDetails.message = text;
			chatMessageDetails.sentUnderAlias = SteamFriends.GetFriendPersonaName(steamIDUser);
			chatMessageDetails.senderSteamID = steamIDUser.m_SteamID;
			AddGlobalMessage(text);
		}
	}

	/// <summary>
	/// Wraps every '&lt;' in noparse tags so TextMeshPro prints it instead of opening a tag:
	/// "&lt;b&gt;hi" becomes "&lt;noparse&gt;&lt;&lt;/noparse&gt;b&gt;hi". Null and empty strings
	/// are returned unchanged.
	/// </summary>
	private static string EscapeRichText(string s)
	{
		if (string.IsNullOrEmpty(s))
		{
			return s;
		}
		return s.Replace("<", "<noparse><</noparse>");
	}

	public void OnGameServerLobbyCreated(LobbyGameCreated_t result)
	{
	}

	/// <summary>
	/// The ID is cleared before LeaveLobby, so later code sees no chat lobby.
	/// </summary>
	public void LeaveChatLobby()
	{
		if (SteamManager.Initialized)
		{
			CSteamID lobbyToLeave = chatLobbyID;
			chatLobbyID = CSteamID.Nil;
			AddMessage("Leaving chat lobby...", null, Color.gray, FontStyles.Italic);
			SteamMatchmaking.LeaveLobby(lobbyToLeave);
		}
	}

	/// <summary>
	/// Does nothing without a game lobby; otherwise clears the ID first and then leaves.
	/// </summary>
	public void LeaveGameLobby()
	{
		if (gameLobbyID != CSteamID.Nil)
		{
			CSteamID lobbyToLeave = gameLobbyID;
			gameLobbyID = CSteamID.Nil;
			AddMessage("Leaving game lobby...", null, Color.gray, FontStyles.Italic);
			SteamMatchmaking.LeaveLobby(lobbyToLeave);
		}
	}

	/// <summary>
	/// Sets the game lobby's server to IP 0, port 0, which JoinFriendsLobby treats as not joinable.
	/// </summary>
	public void ClearLobbyGameServer()
	{
		SteamMatchmaking.SetLobbyGameServer(chatManager.gameLobbyID, 0u, 0, CSteamID.Nil);
	}

	/// <summary>
	/// Only reports success; the lobby itself is taken up in LobbyEntered.
	/// </summary>
	public void LobbyCreated(LobbyCreated_t result)
	{
		if (result.m_eResult == EResult.k_EResultOK)
		{
			chatManager.AddMessage("Lobby created!", null, Color.gray, FontStyles.Italic);
		}
	}

	/// <summary>
	/// Handles both lobby entries in turn. The first, from Start's lobby, arrives with
	/// setLobbyGameServer set: it becomes the game lobby, gets gm = "build", is made joinable and
	/// starts the global chat search. The next entry, with joinGlobalChatLobby set, becomes the
	/// chat lobby and switches to match chat in build index 2.
	/// </summary>
	public void LobbyEntered(LobbyEnter_t lob)
	{
		if (joinGlobalChatLobby)
		{
			joinGlobalChatLobby = false;
			chatLobbyID = (CSteamID)lob.m_ulSteamIDLobby;
			AddMessage("Lobby of " + SteamMatchmaking.GetNumLobbyMembers(chatLobbyID) + " entered!", null, Color.gray, FontStyles.Italic);
			if (currentScene == 2)
			{
				SetMode(0);
			}
		}
		if (setLobbyGameServer)
		{
			gameLobbyID = (CSteamID)lob.m_ulSteamIDLobby;
			SteamMatchmaking.SetLobbyData(gameLobbyID, "gm", "build");
			setLobbyGameServer = false;
			SteamMatchmaking.SetLobbyJoinable(gameLobbyID, bLobbyJoinable: true);
			ConnectToGlobalChatLobby();
		}
	}

	/// <summary>
	/// Joins the first listed lobby with fewer than 240 members that is not the game lobby; if none
	/// qualifies or the list is empty, creates an invisible lobby for 249 members, whose entry
	/// LobbyEntered then takes as the chat lobby.
	/// </summary>
	public void GotAllLobbies(LobbyMatchList_t matchList, bool failure)
	{
		AddMessage("Found " + matchList.m_nLobbiesMatching + " chat lobbies", null, Color.gray, FontStyles.Italic);
		if (matchList.m_nLobbiesMatching > 0)
		{
			for (int i = 0; i < matchList.m_nLobbiesMatching; i++)
			{
				CSteamID lobbyByIndex = SteamMatchmaking.GetLobbyByIndex(i);
				if (SteamMatchmaking.GetNumLobbyMembers(lobbyByIndex) < 240 && lobbyByIndex != gameLobbyID)
				{
					AddMessage("Joining chat lobby...", null, Color.gray, FontStyles.Italic);
					lobbyJoinQuery = SteamMatchmaking.JoinLobby(lobbyByIndex);
					return;
				}
			}
			AddMessage("Creating chat lobby...", null, Color.gray, FontStyles.Italic);
			lobbyCreationQuery = SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeInvisible, 249);
		}
		else
		{
			AddMessage("Creating chat lobby...", null, Color.gray, FontStyles.Italic);
			lobbyCreationQuery = SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeInvisible, 249);
		}
	}

	public void ConnectToGlobalChatLobby()
	{
		// PlayerPrefs.GetInt returns 0 for a missing key, so global chat is joined unless the
		// setting was stored as -1.
		if (SteamManager.Initialized && PlayerPrefs.GetInt("showGlobalChat") != -1)
		{
			joinGlobalChatLobby = true;
			SetMode(1);
			lobbyListRequestQuery = SteamMatchmaking.RequestLobbyList();
			m_CallResultLobbyMatchList.Set(lobbyListRequestQuery, GotAllLobbies);
		}
	}

	/// <summary>
	/// One entry per message slot, reused as the ring wraps. Sender fields are overwritten only by
	/// lines that carry a sender, so a system line can leave an older sender's details in its slot.
	/// </summary>
	private class ChatMessageDetails
	{
		public string message;

		public string sentUnderAlias = string.Empty;

		public ulong senderSteamID;
	}
}
