/*
 * Runs the in-game HUD as a single canvas that switches between exclusive UI states through the
 * huds property, which shows the matching menu, sets cursor lock and chat visibility, and closes
 * any open popup or crew orders menu. It also keeps compass and map markers in a fixed 64-slot
 * table, repositioning every live marker and the compass strip each LateUpdate. Crew orders are
 * chosen first (SetCrewOrders, SetTargettingAggression) and only sent when the orders menu is
 * hidden with applyOrders true, subject to a cooldown. Quest-complete popups are queued and played
 * one at a time through the animator, and flashbang and blackout overlays fade on timers advanced
 * in LateUpdate.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Events;

public class UI_HUDManager : MonoBehaviour
{
    /// <summary>
    /// Each value's integer is also the index into allMenus of the menu object it shows. lastEntry
    /// has no menu of its own.
    /// </summary>
    public enum HudState
    {
        none,   //hud off
        menus,  //main menu
        hud,    //normal hud
        respawn,//respawn menu
        chat,   //chat
        settings,//settings menu
        contracts,   //contract menu
        map,    //map
        scoreboard, //scoreboard
        objectives, //objective popups
        otherMenu,  //misc menu
        cargoDump,
        lastEntry
    }

    // markerStyle indices of AddCompassMarker (other callers pass the numbers: 0-3, 5, 6, 9-13, 15-18, 23, 26)
    public static class CompassMarkerIDs
    {
        public const int skullBounty = 4;
        public const int synthesizer = 7;
        public const int SiegeTarget = 14;
    }

    /// <summary>
    /// One tracked point shown on the compass strip, on the map and as an objective entry. It
    /// follows either a live Transform or a cell coordinate plus an offset. The parameterless
    /// constructor makes a placeholder that PositionMarker ignores.
    /// </summary>
    public class CompassMarker
    {
        public CompassMarker(Transform t, float hideDistance = Mathf.Infinity, bool flatten = false)
        {
            this.target = t;
            this.hideDistance = hideDistance;
            this.flatten = flatten;
        }
        public CompassMarker(Vector2Int l, Vector3 sl)
        {
            // Only the cell constructor sets these, so Transform-based markers keep location (0,0)
            // and a zero offset.
            location = l;
            sublocation = sl;
        }
        public CompassMarker()
        {
            noMarkers = true;
        }
        Vector2Int location;
        Vector3 sublocation;
        Transform target;

        public Text t;
        public Transform marker;
        public Transform mapMarker;
        /// <summary>
        /// When true, the map marker is positioned by its owner rather than by PositionMarker, and
        /// RemoveMarker does not destroy it.
        /// </summary>
        public bool customMapMarker;
        public GameObject objectivePanel;
        /// <summary>
        /// Hysteresis flag: the marker is toggled only when the distance crosses hideDistance, not
        /// on every frame it stays beyond it.
        /// </summary>
        bool targetTooFar;
        /// <summary>
        /// Multiplying by (1,0,1) drops the vertical component, so compass angles are measured in
        /// the horizontal plane.
        /// </summary>
        Vector3 flattener = new Vector3(1, 0, 1);
        bool flatten;
        bool noMarkers;
        bool hidden;
        float hideDistance = Mathf.Infinity;
        /// <summary>
        /// Slot in the manager's compassMarkers table, set by AddCompassMarker. It stays -1 if the
        /// marker was never added.
        /// </summary>
        public int savedToIndex = -1;

        public Vector3 GetMarkerLocation()
        {
            // Used for the initial map marker placement. For Transform markers this yields the
            // world position of cell (0,0), which PositionMarker then replaces unless
            // customMapMarker is set.
            return CellManager.cellManager.WorldPositionOfCell(location) + sublocation;
        }

        public void PositionMarker()
        {
            if(noMarkers == true)
            {
                return;
            }
            Vector3 dir;
            float mag;
            Vector3 facing;
            // With no local player, distances and angles are measured from the world origin and
            // facing is zero.
            if (target)
            {
                Vector3 targetPos = target.position;
                Vector3 myPos = Vector3.zero;
                if (playercontrol.localPC)
                {
                    myPos = playercontrol.localPC.transform.position;
                }
                if (flatten)
                {
                    // Flatten makes the shown distance horizontal only: with the player at y=10
                    // and the target at (30,50,40), the distance is 50 instead of about 64.
                    targetPos.y = myPos.y;
                }
                dir = targetPos - myPos;
                mag = dir.magnitude;
                if (t)
                {
                    t.text = mag.ToString("0");
                }
                // The direction is flattened after the distance text is set, so a non-flattened
                // Transform marker shows full 3D distance but still bears on the compass
                // horizontally.
                dir = Vector3.Scale(dir, flattener);
                if (mapMarker && customMapMarker == false)
                {
                    mapMarker.position = targetPos;
                }
            }
            else
            {
                Vector3 myPos = Vector3.zero;
                if (playercontrol.localPC)
                {
                    myPos = playercontrol.localPC.transform.position;
                }
                // Cell markers are flattened before the magnitude is taken, so their distance is
                // always horizontal.
                dir = Vector3.Scale(CellManager.cellManager.WorldPositionOfCell(location) + sublocation - myPos, flattener);
                mag = dir.magnitude;
                if (t)
                {
                    t.text = mag.ToString("0");
                }
            }

            if (targetTooFar == true)
            {
                if (mag < hideDistance)
                {
                    targetTooFar = false;
                    TryToggleMarker();
                }
            }
            else
            {
                if (mag > hideDistance)
                {
                    targetTooFar = true;
                    TryToggleMarker();
                }
            }

            facing = Vector3.zero;
            if (playercontrol.localPC)
            {
                facing = playercontrol.localPC.transform.forward;
            }
            if (marker)
            {
                // SignedAngle returns -180..180 degrees, which maps onto 0..1 and then onto
                // -345..345 units: a target straight ahead sits at 0, 90 degrees right at 172.5,
                // and directly behind at either edge.
                marker.localPosition = Vector3.right * Mathf.Lerp(-345, 345, (Vector3.SignedAngle(Vector3.Scale(flattener, facing).normalized, dir.normalized, Vector3.up) / 180f) + 0.5f);

            }
        }

        void TryToggleMarker()
        {
            // A marker is visible only when it is both within range and not hidden by the player.
            marker.gameObject.SetActive(targetTooFar == false && hidden == false);  
        }

        public bool GetHidden()
        {
            return hidden;
        }

        public void ToggleHidden()
        {
            // Hiding applies to the compass marker and the map marker, but not to the objective
            // panel.
            hidden = !hidden;
            if (marker)
            {
                TryToggleMarker();
            }
            if (mapMarker)
            {
                mapMarker.gameObject.SetActive(hidden == false);
            }
        }
    }

    /// <summary>
    /// Indexed by HudState; the setter enables exactly the entry whose index equals the new state
    /// and disables the rest.
    /// </summary>
    public GameObject[] allMenus = new GameObject[12];
    /// <summary>
    /// Singleton reference, claimed in Awake and cleared in OnDestroy only by the instance that
    /// owns it.
    /// </summary>
    public static UI_HUDManager HUDCanvas;
    /// <summary>
    /// Scales for the reconnect progress bar: only x changes, from 0 to 1, while y and z stay 1.
    /// </summary>
    Vector3 noProgress = new Vector3(0, 1, 1);
    Vector3 fullProgress = new Vector3(1, 1, 1);
    public GameObject hitpointsUI;
    public GameObject scrapUI;
    public GameObject waterOverlay;
    public Animator a;
    int youDiedHash;
    public GameObject HUDContainer;
    public GameObject MenuContainer;
    public GameObject RespawnHUD;
    public GameObject settingsMenu;

    public HUDContractSelector contractContainer;
    public UICargoDump cargoDumpUI;
    [SerializeField]
    GameObject reconnectOverlay;
    [SerializeField]
    RectTransform reconnectProgressBar;
    [SerializeField]
    Text reconnectProgressHeader;

    public GameObject ScopeOverlay;
    [SerializeField]
    Sprite[] toolIcons;
    [SerializeField]
    Image[] slotImages;
    [SerializeField]
    RawImage[] toolImages;
    [SerializeField]
    Color equipedColor;
    [SerializeField]
    Color emptyColor;
    [SerializeField]
    Text[] slotAmmos;

    /// <summary>
    /// Quest-complete popups waiting to play, shown front first by LateUpdate.
    /// </summary>
    List<QuestPopup> popupQueue = new List<QuestPopup>();
    int questPopupHash;
    /// <summary>
    /// Animator state tag that marks the quest popup animation as still playing on layer 1.
    /// </summary>
    string activeTag = "active";
    [SerializeField]
    Text questNameText;
    [SerializeField]
    Text questRewardText;
    [SerializeField]
    Text questStageText;
    [SerializeField]
    GameObject activeQuestStageBox;
    [SerializeField]
    Text rewardSubtextText;
    [SerializeField]
    GameObject crewOrdersMenu;
    /// <summary>
    /// Starts above the 6 second cooldown so the first order of a session is accepted at once.
    /// </summary>
    float ordersTimer = 7;
    readonly float ordersCooldown = 6;
    /// <summary>
    /// Set on every real state change and never cleared here, so other code can read and reset it.
    /// </summary>
    public bool hudChanged;
    /// <summary>
    /// The state before the most recent change, used by OpenLastMenu. otherMenu and cargoDump
    /// overwrite it with menus so going back lands on the main menu.
    /// </summary>
    public HudState lastSetHUD;
    private HudState _huds;
    /// <summary>
    /// Pending crew order picked in the orders menu. -1 means none; it is sent only by
    /// HideOrdersMenu(true).
    /// </summary>
    public int lastIssuedOrder = -1;
    [SerializeField]
    Transform compassMarks;
    [SerializeField]
    Transform compassMarksWrapped;
    [SerializeField]
    Transform markerAnchor;
    [SerializeField]
    GameObject[] compassMarkerPrefabs;
    [SerializeField]
    GameObject[] mapMarkerPrefabs;
    [SerializeField]
    GameObject[] objectivePrefabs;
    /// <summary>
    /// Fixed capacity: AddCompassMarker fails with -1 once all 64 slots are filled.
    /// </summary>
    CompassMarker[] compassMarkers = new CompassMarker[64];
    /// <summary>
    /// Remembers which non-menu state (none, hud or respawn) was last entered.
    /// </summary>
    public HudState menusOffHUD = HudState.hud;

    [SerializeField]
    AnimationCurve blackoutCurve;
    public Image blackoutImage;
    Color boColor = Color.black;
    public float blackoutTimer;
    /// <summary>
    /// Field rather than a local, reset to 0 at the start of each marker pass in LateUpdate.
    /// </summary>
    int compassIndex;

    /// <summary>
    /// The last order actually sent, used to refuse sending the same order twice.
    /// </summary>
    public int lastOrderApplied = -1;

    [SerializeField]
    Text victoryText;
    [SerializeField]
    Text firepowerStatusText;

    [SerializeField]
    Text targettingToolTipText;
    public int lastTargettingApplied = -1;

    [SerializeField]
    Color blueTeam;
    [SerializeField]
    Color redTeam;

    [SerializeField]
    RawImage[] shipBlips;
    [SerializeField]
    Rect[] blipPositions;

    public Camera mapCamera;

    /// <summary>
    /// At most one popup window is tracked; opening another closes it first.
    /// </summary>
    GameObject openWindow;
    public GameObject selectSpawnButton;

    public GameObject[] resourceInfoWindows;

    /// <summary>
    /// Pending targeting aggression, -1 when none; sent together with the crew order.
    /// </summary>
    public int lastSetAggression = -1;

    [SerializeField]
    GameObject privacyToggle;
    [SerializeField]
    Text privacyToggleText;

    public bool menusOn = false;

    //popup windows
    [SerializeField]
    GameObject hpBarPrefab;
    [SerializeField]
    GameObject scrapBarPrefab;

    [SerializeField]
    GameObject huntPopup;
    [SerializeField]
    GameObject capturePopup;
    [SerializeField]
    GameObject deliveryPopup;
    [SerializeField]
    GameObject harvestPopup;
    [SerializeField]
    GameObject rescuePopup;
    [SerializeField]
    GameObject smugglingPopup;

    Color flashOn = Color.white;
    Color flashOff = new Color(1, 1, 1, 0);
    float flashbangTimer;
    [SerializeField]
    Image flashbangOverlay;


    public void SetMenu(int s)
    {
        huds = (HudState)s;
    }

    public bool PopupOpen()
    {
        // Implicit Unity object conversion: true only while a popup reference is held and not
        // destroyed.
        return openWindow;
    }

    public HudState huds
    {
        get
        {
            return _huds;
        }
        set
        {
            // Side effects that should happen only on a real transition: remembering the old
            // state, cancelling the orders menu without sending orders, and closing any popup.
            if(value != _huds)
            {
                lastSetHUD = _huds;
                hudChanged = true;
                HideOrdersMenu(false);
                HidePopupWindow();
                // Leaving the main menu also closes the quest menu if it was left open there.
                if(lastSetHUD == HudState.menus && QuestManager.qm && QuestManager.qm.questMenu.gameObject.activeSelf)
                {
                    QuestManager.qm.questMenu.gameObject.SetActive(false);
                }
            }
            // Everything from here runs even when the value is unchanged, so assigning the current
            // state reapplies menus and cursor, as OnApplicationFocus does.
            _huds = value; //hud state change
            int s = 0;
            foreach (GameObject g in allMenus)
            {
                g.SetActive((int)value == s);
                s++;
            }
            switch (_huds)
            {
                case HudState.none:
                    menusOffHUD = HudState.none;
                    menusOn = false;
                    // The cursor is only locked while the window has focus.
                    if (Application.isFocused == true)
                    {
                        Cursor.lockState = CursorLockMode.Locked;
                        Cursor.visible = false;
                    }
                    // The reconnect overlay needs a usable cursor, so it overrides the lock set
                    // just above.
                    if (reconnectOverlay.activeSelf == true)
                    {
                        Cursor.lockState = CursorLockMode.None;
                        Cursor.visible = true;
                    }
                    UnhideChat();
                    mapCamera.enabled = false;
                    SetChatFade(false);

                    break;
                case HudState.hud:
                    menusOffHUD = HudState.hud;
                    menusOn = false;
                    Cursor.lockState = CursorLockMode.Locked;
                    Cursor.visible = false;
                    CloseChat();
                    UnhideChat();
                    mapCamera.enabled = false;
                    // Chat fades out only in the plain HUD state; every other state keeps chat
                    // fully shown or fully hidden.
                    SetChatFade(true);
                    break;
                case HudState.menus:
                    menusOn = true;
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                    CloseAndHideChat();
                    if (playercontrol.localPC && DMTeamManager.DMTM)
                    {
                        // Only the captain sees the privacy button, labeled with the action it
                        // will take next.
                        if (playercontrol.localPC.hpModule.isCaptain)
                        {
                            privacyToggle.SetActive(true);
                            if (DMTeamManager.DMTM.GetPrivateCrew())
                            {
                                privacyToggleText.text = "Set Crew Public";
                            }
                            else
                            {
                                privacyToggleText.text = "Set Crew Private";
                            }
                        }
                        else
                        {
                            privacyToggle.SetActive(false);
                        }
                    }
                    mapCamera.enabled = false;
                    SetChatFade(false);
                    break;
                case HudState.respawn:
                    menusOffHUD = HudState.respawn;
                    menusOn = false;
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                    CloseChat();
                    UnhideChat();
                    mapCamera.enabled = false;
                    SetChatFade(false);
                    break;
                case HudState.chat:
                    menusOn = false;
                    Cursor.lockState = CursorLockMode.Locked;
                    Cursor.visible = false;
                    mapCamera.enabled = false;
                    UnhideChat();
                    SetChatFade(false);
                    break;
                case HudState.settings:
                    menusOn = true;
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                    CloseAndHideChat();
                    mapCamera.enabled = false;
                    SetChatFade(false);
                    break;
                // Both map and objective popups render through the map camera. Scoreboard below
                // leaves the map camera as it was.
                case HudState.map:
                case HudState.objectives:
                    mapCamera.enabled = true;
                    menusOn = true;
                    CloseAndHideChat();
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                    SetChatFade(false);
                    break;
                case HudState.scoreboard:
                    menusOn = true;
                    CloseAndHideChat();
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                    SetChatFade(false);
                    break;
                case HudState.contracts:
                    menusOn = true;
                    mapCamera.enabled = true;
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                    UnhideChat();
                    SetChatFade(false);
                    break;
                case HudState.otherMenu:
                    menusOn = true;
                    // Overrides the value recorded above so OpenLastMenu returns to the main menu
                    // instead of the screen this was opened from.
                    lastSetHUD = HudState.menus;
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                    CloseAndHideChat();
                    SetChatFade(false);
                    break;
                case HudState.cargoDump:
                    menusOn = true;
                    lastSetHUD = HudState.menus;
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                    CloseAndHideChat();
                    SetChatFade(false);
                    break;
                default:
                    break;
            }

        }
    }

    public void TogglePrivacy()
    {
        if (!DMTeamManager.DMTM)
        {
            return;
        }
        // The label is set to the opposite of the current state before the toggle, so afterwards
        // it names the next action: while private it reads "Set Crew Private" and the crew becomes
        // public.
        if (!DMTeamManager.DMTM.GetPrivateCrew())
        {
            privacyToggleText.text = "Set Crew Public";
        }
        else
        {
            privacyToggleText.text = "Set Crew Private";
        }
        DMTeamManager.DMTM.TogglePrivateCrew();
    }

    public void OpenSettingsMenu()
    {
        huds = HudState.settings;
    }

    public void OpenMenus()
    {
        huds = HudState.menus;
    }

    public void OpenLastMenu()
    {
        // Goes back to the state recorded on the last change; calling it twice swaps between the
        // two most recent states.
        huds = lastSetHUD;
    }

    public void OpenDeathmatch()
    {
        // Every contract-style screen first switches to the contracts state, which shows the
        // container and a free cursor, then tells the container which mode to fill.
        huds = HudState.contracts;
        contractContainer.OpenForDeathmatch();
    }

    public void OpenContractSelector(ContractProvider cp)
    {
        huds = HudState.contracts;
        contractContainer.OpenForProvider(cp);
    }

    public void OpenRedeploySelector(ContractProvider cp)
    {
        huds = HudState.contracts;
        contractContainer.OpenForRedeploy(cp);
    }

    public void OpenSpawnSelector()
    {
        huds = HudState.contracts;
        contractContainer.OpenForSpawnSelect();
    }

    public void OpenResupplySelector(ContractProvider cp)
    {
        huds = HudState.contracts;
        contractContainer.OpenForResupply(cp);
    }

    public void OpenFactionFactoryMenu(ContractProvider cp)
    {
        huds = HudState.contracts;
        contractContainer.OpenFactionFactoryMenu(cp);
    }

    public void OpenFactionBunkerMenu(ContractProvider cp)
    {
        huds = HudState.contracts;
        contractContainer.OpenFactionBunkerMenu(cp);
    }

    public void OpenListeningPostMenu(ContractProvider cp)
    {
        huds = HudState.contracts;
        contractContainer.OpenListeningPostMenu(cp);
    }

    /// <summary>
    /// The chat helpers do nothing when no chat manager exists, so the HUD can change state before
    /// chat is loaded.
    /// </summary>
    void CloseChat()
    {
        if (ChatManager.chatManager) {
            ChatManager.chatManager.CloseChat();
        }
    }

    void UnhideChat()
    {
        if (ChatManager.chatManager)
        {
            ChatManager.chatManager.SetHideChat(false);
        }
    }

    void CloseAndHideChat()
    {
        if (ChatManager.chatManager)
        {
            ChatManager.chatManager.CloseChat();
            ChatManager.chatManager.SetHideChat(true);
        }
    }

    void SetChatFade(bool f)
    {
        if (ChatManager.chatManager)
        {
            ChatManager.chatManager.fade = f;
            // With fading off, the chat container's visibility follows the chat manager's hidden
            // flag directly; with fading on, the chat manager controls it.
            if (f == false)
            {
                if (ChatManager.chatManager.IsChatHidden() == true)
                {
                    ChatManager.chatManager.chatContainer.SetActive(false);
                }
                else
                {
                    ChatManager.chatManager.chatContainer.SetActive(true);
                }
            }
        }
    }

    public bool OrdersMenuOpen()
    {
        return crewOrdersMenu.activeSelf;
    }

    /// <summary>
    /// Shows the orders menu with a free cursor and reports whether the ship's firepower is within
    /// its legal limit.
    /// </summary>
    public void ShowOrdersMenu(shipManager sm)
    {
        crewOrdersMenu.SetActive(true);
        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;
        targettingToolTipText.text = "Select a targeting option";
        if (sm.IsFirepowerLegal())
        {
            firepowerStatusText.text = "Firepower Legal\nAll weapons functional.";
        }
        else
        {
            firepowerStatusText.text = "Firepower Exceeds Mass\nSome weapons are disabled.";
        }
    }

    /// <summary>
    /// The only place orders are sent; with applyOrders false, any pending choice is simply
    /// discarded.
    /// </summary>
    public void HideOrdersMenu(bool applyOrders = false)
    {
        if (crewOrdersMenu.activeSelf)
        {
            crewOrdersMenu.SetActive(false);
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
            if (applyOrders)
            {
                if (lastIssuedOrder > -1)
                {
                    // A crew order is sent only if it differs from the one last applied, except
                    // reload, which may be re-sent any time.
                    if (lastIssuedOrder != lastOrderApplied || lastIssuedOrder == (int)shipManager.CrewOrders.reload) //standown bypass
                    {
                        // Cooldown example: an order sent at 0 s and another tried at 2.5 s gives
                        // "3.5 seconds". Reload skips the check but still restarts the timer
                        // below.
                        if (ordersTimer < ordersCooldown && lastIssuedOrder != (int)shipManager.CrewOrders.reload)
                        {
                            ChatManager.chatManager.AddMessage("You cannot issue another order for " + (ordersCooldown - ordersTimer).ToString("0.0") + " seconds.", null, Color.red);
                            // Returning here skips the aggression step and leaves both pending
                            // choices set, although the menu is already hidden.
                            return;
                        }
                        ordersTimer = 0;
                        lastOrderApplied = lastIssuedOrder;
                        playercontrol.localPC.hpModule.SetOrders(lastIssuedOrder);

                    }
                    else
                    {
                        ChatManager.chatManager.AddMessage("Order already set.", null, Color.red);
                    }
                }
                // Aggression has no cooldown; it only refuses a repeat of the value last applied.
                if (lastSetAggression > -1)
                {
                    if (lastSetAggression != lastTargettingApplied)
                    {
                        playercontrol.localPC.hpModule.SetTargettingAggression(lastSetAggression);
                        lastTargettingApplied = lastSetAggression;
                    }
                    else
                    {
                        ChatManager.chatManager.AddMessage("Order already set.", null, Color.red);
                    }
                }
            }
            // Pending choices are cleared whenever the open menu is closed, whether or not
            // anything was sent.
            lastIssuedOrder = -1;
            lastSetAggression = -1;
        }
    }

    public void IssueOrders()
    {
        

        HideOrdersMenu(true);
    }

    public UI_playerHP CreateHPBar()
    {
        // The prefab lives in the scene as a template, and each clone is placed beside it under
        // the same parent.
        GameObject b = Instantiate(hpBarPrefab, hpBarPrefab.transform.parent);
        UI_playerHP h = b.GetComponent<UI_playerHP>();
        return h;
    }

    public UI_playerHP CreateScrapBar()
    {
        GameObject b = Instantiate(scrapBarPrefab, scrapBarPrefab.transform.parent);
        UI_playerHP h = b.GetComponent<UI_playerHP>();
        return h;
    }

    public void ShowPopupWindow(GameObject p)
    {
        // Closing the previous window first keeps at most one popup open at a time. Passing null
        // just closes the current one.
        if (openWindow)
        {
            openWindow.SetActive(false);
        }
        openWindow = p;
        if (p)
        {
            p.SetActive(true);
        }
    }

    /// <summary>
    /// The explain popups switch to the objectives state first; a later state change closes the
    /// popup again through HidePopupWindow.
    /// </summary>
    public void ExplainHunt()
    {
        huds = HudState.objectives;
        ShowPopupWindow(huntPopup);
    }

    public void ExplainCapture()
    {
        huds = HudState.objectives;
        ShowPopupWindow(capturePopup);
    }

    public void ExplainDelivery()
    {
        huds = HudState.objectives;
        ShowPopupWindow(deliveryPopup);
    }

    public void ExplainHarvest()
    {
        huds = HudState.objectives;
        ShowPopupWindow(harvestPopup);
    }

    public void ExplainRescue()
    {
        huds = HudState.objectives;
        ShowPopupWindow(rescuePopup);
    }

    public void ExplainSmuggling()
    {
        huds = HudState.objectives;
        ShowPopupWindow(smugglingPopup);
    }

    public void HidePopupWindow()
    {
        if (openWindow)
        {
            if (openWindow.activeSelf)
            {
                openWindow.SetActive(false);
            }
            openWindow = null;
        }
    } 

    /// <summary>
    /// Claims the first empty slot and returns its index, or -1 when all 64 are taken, in which
    /// case nothing is created. markerStyle indexes all three prefab arrays, and a null prefab for
    /// a style skips that part.
    /// </summary>
    public int AddCompassMarker(int markerStyle, CompassMarker marker, string specialText = "", bool compassMarker = true, bool objectiveEntry = true, bool mapMarker = true)
    {
        for (int i = 0; i < compassMarkers.Length; i++)
        {
            if(compassMarkers[i] == null)
            {
                compassMarkers[i] = marker;
                marker.savedToIndex = i;
                if (compassMarkerPrefabs[markerStyle] && compassMarker)
                {
                    marker.marker = Instantiate(compassMarkerPrefabs[markerStyle], markerAnchor).transform;
                    marker.marker.gameObject.SetActive(true);
                    marker.t = marker.marker.GetComponentInChildren<Text>();
                }
                if (objectivePrefabs[markerStyle] && objectiveEntry)
                {
                    // Objective panels are cloned next to their template prefab in the same list.
                    // The ObjectiveButton, if present, gets the marker so it can refer back to it.
                    marker.objectivePanel = GameObject.Instantiate(objectivePrefabs[markerStyle], objectivePrefabs[markerStyle].transform.parent);
                    marker.objectivePanel.SetActive(true);
                    if (marker.objectivePanel.TryGetComponent<ObjectiveButton>(out var b))
                    {
                        b.Init(marker);
                    }
                    if (specialText.Length > 0)
                    {
                        marker.objectivePanel.GetComponentInChildren<Text>().text = specialText;
                    }
                }
                if (mapMarkerPrefabs[markerStyle] && mapMarker)
                {
                    // The map marker is created at the root of the scene, not under the HUD.
                    marker.mapMarker = Transform.Instantiate(mapMarkerPrefabs[markerStyle].transform);
                    marker.mapMarker.transform.position = marker.GetMarkerLocation();
                }
                // Placing the marker at once avoids it showing at its prefab position for the
                // first frame.
                compassMarkers[i].PositionMarker();
                return i;
            }
        }
        return -1;
    }

    public void AddMarkerButton(int markerSlot, GameObject p)
    {
        // Each call adds another listener, so calling twice on one slot opens the popup twice.
        compassMarkers[markerSlot].objectivePanel.GetComponent<ObjectiveButton>().primaryButton.onClick.AddListener(delegate { ShowPopupWindow(p); });
    }

    public Image GetMarkerSprite(int markerSlot)
    {
        return compassMarkers[markerSlot].marker.GetComponentInChildren<Image>();
    }
    public Note GetMapMarkerNote(int markerSlot)
    {
        return compassMarkers[markerSlot].mapMarker.GetComponentInChildren<Note>();
    }

    public void RemoveMarker(int i)
    {
        // Negative indices are ignored, so a -1 from a failed AddCompassMarker can be passed back
        // safely.
        if (i < 0)
        {
            return;
        }
        if (compassMarkers[i] != null)
        {
            if (compassMarkers[i].marker)
            {
                Destroy(compassMarkers[i].marker.gameObject);
            }
            if (compassMarkers[i].objectivePanel)
            {
                Destroy(compassMarkers[i].objectivePanel);
            }
            // A custom map marker belongs to its caller and is left alive; only the slot reference
            // is dropped.
            if (compassMarkers[i].mapMarker && !compassMarkers[i].customMapMarker)
            {
                Destroy(compassMarkers[i].mapMarker.gameObject);
            }
            // Clearing the slot lets AddCompassMarker reuse this index.
            compassMarkers[i] = null;
        }
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        if(hasFocus && playercontrol.localPC)
        {
            // Reassigning the same state reruns the cursor and menu setup, relocking the cursor
            // after the window regains focus.
            huds = huds;
        }
    }

    private void Awake()
    {
        if(HUDCanvas == null)
        {
            HUDCanvas = this;
        }
        else
        {
            // A second HUD destroys its own object but keeps the first instance as the singleton.
            Destroy(this.gameObject);
        }
        youDiedHash = Animator.StringToHash("youDied");
        questPopupHash = Animator.StringToHash("questComplete");
        // Stepping through menus, then hud, then none runs each branch's setup once and leaves the
        // state none with lastSetHUD hud.
        huds = HudState.menus;
        huds = HudState.hud;
        huds = HudState.none;
    }
    void Start()
    {

        // SetActiveSlot(-1, n) only paints slot n empty; together with FillToolSlot(n, -1) this
        // clears all three tool slots.
        SetActiveSlot(-1, 0);
        SetActiveSlot(-1, 1);
        SetActiveSlot(-1, 2);
        FillToolSlot(0, -1);
        FillToolSlot(1, -1);
        FillToolSlot(2, -1);
        if (QuestManager.qm)
        {
            // Removed again in OnDestroy so the quest menu does not call back into a destroyed
            // HUD.
            QuestManager.qm.questMenu.QuestStageUpdate += QuestStageComplete;
            QuestManager.qm.questMenu.UpdatePinnedNotification();
        }
    }

    public void ShowQuestMenu()
    {
        HidePopupWindow();
        huds = HudState.otherMenu;
        // Set after the state change, because the change itself calls HidePopupWindow and would
        // close this menu if it were already tracked.
        openWindow = QuestManager.qm.questMenu.gameObject;
        openWindow.SetActive(true);
    }

    public void ShowGuidesMenu()
    {
        HidePopupWindow();
        huds = HudState.otherMenu;
        openWindow = QuestManager.qm.tutorialMenu;
        openWindow.SetActive(true);
    }

    public void ShowResearchMenu()
    {
        HidePopupWindow();
        huds = HudState.otherMenu;
        openWindow = QuestManager.qm.researchMenu;
        openWindow.SetActive(true);
    }

    public void ShowChallengeMenu()
    {
        HidePopupWindow();
        huds = HudState.otherMenu;
        openWindow = QuestManager.qm.challengeMenu;
        openWindow.SetActive(true);
    }

    public void ShowStockpileMenu()
    {
        HidePopupWindow();
        huds = HudState.otherMenu;
        openWindow = QuestManager.qm.stockpileMenu;
        openWindow.SetActive(true);
    }

    void QuestStageComplete(string s)
    {
        if (activeQuestStageBox == null)
        {
            return;
        }
        // An empty stage text hides the box rather than showing a blank one.
        if (s != "")
        {
            activeQuestStageBox.SetActive(true);
            questStageText.text = s;
        }
        else
        {
            activeQuestStageBox.SetActive(false);
        }
    }

    public void QuestCompletePopup(string questName, string reward, string subtext)
    {
        if (!playercontrol.localPC)
        {
            return;
        }
        // Popups are dropped once more than 10 are waiting, so the queue holds at most 11.
        if(popupQueue.Count > 10)
        {
            return;
        }
        QuestPopup p = new QuestPopup();
        p.questName = questName;
        p.reward = reward;
        p.subtext = subtext;
        popupQueue.Add(p);
    }

    public void SetCrewOrders(int order)
    {
        // Only records the choice and explains it in the tooltip; nothing is sent until
        // HideOrdersMenu(true).
        lastIssuedOrder = order;
        switch ((shipManager.CrewOrders)order)
        {
            case shipManager.CrewOrders.reload:
                targettingToolTipText.text = "Autoturrets and AI gunners reload their weapons";
                break;
            case shipManager.CrewOrders.standDown:
                targettingToolTipText.text = "Autoturrets and AI gunners hold fire";
                break;
            case shipManager.CrewOrders.targetBalloons:
                targettingToolTipText.text = "Autoturrets and AI gunners target balloons";
                break;
            case shipManager.CrewOrders.targetCrew:
                targettingToolTipText.text = "Autoturrets and AI gunners target crew members";
                break;
            case shipManager.CrewOrders.targetProps:
                targettingToolTipText.text = "Autoturrets and AI gunners target propellers";
                break;
            case shipManager.CrewOrders.targetWeapons:
                targettingToolTipText.text = "Autoturrets and AI gunners target weapons";
                break;
            case shipManager.CrewOrders.targetEngines:
                targettingToolTipText.text = "Autoturrets and AI gunners target engines";
                break;
            case shipManager.CrewOrders.targetDeployables:
                targettingToolTipText.text = "Autoturrets and AI gunners target deployed parts";
                break;
            default:
                break;
        }
    }

    public void SetTargettingAggression(int order)
    {
        lastSetAggression = order;
        // Only defensive and aggressive have tooltip text; any other value keeps the previous text
        // but is still recorded.
        if ((shipManager.TargetingAggression)order == shipManager.TargetingAggression.defensive)
        {
            targettingToolTipText.text = "Only target unallied ships with a bounty";
        }
        else if ((shipManager.TargetingAggression)order == shipManager.TargetingAggression.aggressive)
        {
            targettingToolTipText.text = "Only target unallied ships";
        }
    }

    public void ShowReconnectOverlay(bool show)
    {
        // Once the client is fully loaded, the spawn select button is no longer offered on the
        // overlay.
        if(lobbyPlayerManager.localLobbyPM && commands.cmds && commands.cmds.completelyLoadedIn == true)
        {
            selectSpawnButton.SetActive(false);
        }
        
        // The cursor is unlocked whether the overlay is shown or hidden.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        reconnectOverlay.SetActive(show);
    }

    public void UpdateSyncProgress(float progress, string header)
    {
        // Vector3.Lerp clamps progress to 0..1, so 0.25 gives an x scale of 0.25 and 1.5 gives a
        // full bar.
        reconnectProgressBar.localScale = Vector3.Lerp(noProgress, fullProgress, progress);
        // An empty header keeps the text already shown.
        if(header.Length > 0)
        {
            reconnectProgressHeader.text = header;
        }
    }

    public void ClearAmmos()
    {
        slotAmmos[0].text = string.Empty;
        slotAmmos[1].text = string.Empty;
        slotAmmos[2].text = string.Empty;
    }

    public void SetSlotAmmo(int slot, string s)
    {
        slotAmmos[slot].text = s;
    }

    public void SetSlotsOff()
    {
        // Fixed at three, matching the tool slots used elsewhere.
        for(int i = 0; i < 3; i++)
        {
            slotImages[i].color = emptyColor;
        }
    }

    public void SetActiveSlot(int slot, int hideSlot)
    {
        // Either argument may be -1 to skip it, so a single call can move the highlight from one
        // slot to another.
        if (hideSlot > -1)
        {
            slotImages[hideSlot].color = emptyColor;
        }
        if(slot > -1)
        {
            slotImages[slot].color = equipedColor;
        }
    }

    public void Flashbang(float duration)
    {
        // Keeps the longer of the new flash and what remains, so a short flash never cuts a longer
        // one short. The extra second is the fade-out time.
        flashbangTimer = Mathf.Max(duration + 1, flashbangTimer);
        flashbangOverlay.color = flashOn;
    }

    public void StartBlackout(float t = 1.5f)
    {
        // The timer runs down at twice real time in LateUpdate, so the default 1.5 lasts 0.75 s,
        // with alpha read from the curve at the remaining time.
        blackoutTimer = t;
        boColor.a = blackoutCurve.Evaluate(blackoutTimer);
        blackoutImage.color = boColor;
    }

    private void LateUpdate()
    {
        if(blackoutTimer > 0)
        {
            blackoutTimer -= Time.deltaTime * 2;
            boColor.a = blackoutCurve.Evaluate(blackoutTimer);
            blackoutImage.color = boColor;
        }

        if(flashbangTimer > 0)
        {
            flashbangTimer -= Time.deltaTime;
            // Color.Lerp clamps its factor, so the overlay stays fully white until the last second
            // and then fades: duration 2 gives 2 s of white and a 1 s fade.
            flashbangOverlay.color = Color.Lerp(flashOff, flashOn, flashbangTimer);
        }

        compassIndex = 0;
        // Every live marker is repositioned each frame, after gameplay updates have moved the
        // player and targets.
        while (compassIndex < compassMarkers.Length)
        {
            if (compassMarkers[compassIndex] != null)
            {
                compassMarkers[compassIndex].PositionMarker();
            }
            compassIndex++;
        }
        if (playercontrol.localPC)
        {
            Vector3 dir = playercontrol.localPC.cam.transform.forward;
            dir.y = 0;
            dir.Normalize();
            // Heading uses the camera, while marker bearings use the player's body forward. Facing
            // east gives SignedAngle 90 and so an angle of -90.
            float angle = -Vector3.SignedAngle(Vector3.forward, dir, Vector3.up);
            // The strip moves 345 units per 90 degrees, so facing east shifts it to -345.
            compassMarks.localPosition = Vector3.right * (angle / 90) * 345;
            // A second copy one full turn (1380 units) to the left fills the gap when the first
            // strip scrolls past its end.
            angle -= 360;
            compassMarksWrapped.localPosition = Vector3.right * (angle / 90) * 345;
        }
        // Counts up only until the cooldown is reached, so it stays near 6 rather than growing
        // without bound.
        if (ordersTimer < ordersCooldown)
        {
            ordersTimer += Time.deltaTime;
        }

        // Popups wait while the HUD container is hidden and play one at a time: the next starts
        // only when layer 1 of the animator is no longer in a state tagged active.
        if(popupQueue.Count > 0 && HUDContainer.activeSelf)
        {
            if (!a.GetCurrentAnimatorStateInfo(1).IsTag(activeTag))
            {
                questNameText.text = popupQueue[0].questName;
                questRewardText.text = popupQueue[0].reward;
                rewardSubtextText.text = popupQueue[0].subtext;
                popupQueue.RemoveAt(0);
                a.SetTrigger(questPopupHash);
            }
        }
    }

    public void FillToolSlot(int slot, int tool)
    {
        // A negative tool hides the icon and also paints the slot as empty.
        if (tool >= 0)
        {
            toolImages[slot].enabled = true;
            toolImages[slot].texture = toolIcons[tool].texture;
        }
        else
        {
            toolImages[slot].enabled = false;
            slotImages[slot].color = emptyColor;
        }
    }

    public void QuickSelectRespawnChamber()
    {
        playercontrol.localPC.hpModule.QuickSelectChamber();
    }

    public void SuicideButton()
    {
        playercontrol.localPC.hpModule.Suicide();
    }

    public void ReturnToHangarButton()
    {
        if (DMManager.mainMenu)
        {
            DMManager.mainMenu.toHangar();
        }
    }

    public void DeathMessage()
    {
        a.SetTrigger(youDiedHash);
    }

    private void OnDestroy()
    {
        UnhideChat();
        // Only the registered singleton clears the static reference, so destroying a duplicate
        // leaves the live HUD in place.
        if (HUDCanvas == this)
        {
            HUDCanvas = null;
        }
        if (QuestManager.qm)
        {
            QuestManager.qm.questMenu.QuestStageUpdate -= QuestStageComplete;
        }
    }

    /// <summary>
    /// One queued quest-complete message, copied into the popup text fields when it plays.
    /// </summary>
    public class QuestPopup
    {
        public string questName;
        public string reward;
        public string subtext;
    }
}
