using UnityEngine;


using System.Text;

using System;


using Steamworks;



// The SteamManager provides a base implementation of Steamworks.NET on which you can build upon.

// It handles the basics of starting up and shutting down the SteamAPI for use.

[DisallowMultipleComponent]
public class SteamManager : MonoBehaviour
{
    [SerializeField]
    private bool editorOverride = false;

    public string steamName;

    /// <summary>
    /// Reading this creates a new SteamManager when none is registered. Its Awake then registers
    /// it.
    /// </summary>
    public static SteamManager Instance
    {
        get
        {
            if (s_instance == null)
            {
                return new GameObject("SteamManager").AddComponent<SteamManager>();
            }
            else
            {
                return s_instance;
            }
        }
    }

    private static SteamManager s_instance; // Singleton

    private static bool s_EverInialized;

    /// <summary>
    /// Unlike Initialized, this never creates an instance.
    /// </summary>
    public static bool SafeInitialized
    {
        get
        {
            return s_EverInialized;
        }
    }

    /// <summary>
    /// Calling this can create a SteamManager as a side effect. Use SafeInitialized to avoid that.
    /// </summary>
    public static bool Initialized
    {
        get
        {
            return Instance.m_bInitialized;
        }
    }

    /// <summary>
    /// May be null. It does not create an instance.
    /// </summary>
    public static SteamManager SafeInstance
    {
        get
        {
            return s_instance;
        }
    }

    private bool m_bInitialized = false;

    private static void SteamAPIDebugTextHook(int nSeverity, System.Text.StringBuilder pchDebugText)
    {

        UnityEngine.Debug.LogWarning(pchDebugText);

    }

    void Awake()
    {

        // Only one instance of SteamManager at a time!

        if (s_instance != null)
        {

            Destroy(this.gameObject);

            return;

        }

        s_instance = this;



        // s_EverInialized is set only after a successful Init. A later manager created after this
        // one is destroyed therefore throws here instead of initializing twice.
        if (s_EverInialized)
        {
            // Note that we will probably not see this message if it is thrown out from the Awake function.
            // There are so many things that use SteamManager that it isn't guaranteed that           
            // SteamManager.Awake runs before every other Script. Perhaps set a function execution order.

            throw new System.Exception("Tried to Initialize the SteamAPI twice in one session!");
        }
        // In the editor without the override, Steam stays uninitialized and the object is not kept
        // across scenes.
        if (Application.isEditor & !editorOverride)
        {
            return;
        }

        // We want our SteamManager Instance to persist across scenes.

        DontDestroyOnLoad(this.gameObject);



        // Both checks only log. Startup continues even when they fail.
        if (!Packsize.Test())

        {

            Debug.LogError("[Steamworks.NET] Packsize Test returned false, the wrong version of Steamworks.NET is being run in this platform.", this);

        }



        if (!DllCheck.Test())

        {

            Debug.LogError("[Steamworks.NET] DllCheck Test returned false, One or more of the Steamworks binaries seems to be the wrong version.", this);

        }



        try
        {

            // If Steam is not running or the game wasn't started through Steam, SteamAPI_RestartAppIfNecessary starts the

            // Steam client and also launches this game again if the User owns it. This can act as a rudimentary form of DRM.

            if (SteamAPI.RestartAppIfNecessary(AppId_t.Invalid))

            {

                Application.Quit();

                return;

            }

        }

        catch (System.DllNotFoundException e) // We catch this exception here, as it will be the first occurrence of it.

        {

            Debug.LogError("[Steamworks.NET] Could not load [lib]steam_api.dll/so/dylib. It's likely not in the correct location. Refer to the README for more details.\n" + e, this);



            Application.Quit();

            return;

        }



        // Initializes the Steamworks API.

        // If this returns false then this indicates one of the following conditions:

        // [*] The Steam client isn't running. A running Steam client is required to provide implementations of the various Steamworks interfaces.

        // [*] The Steam client couldn't determine the App ID of game. If you're running your application from the executable or debugger directly then you must have a [code-inline]steam_appid.txt[/code-inline] in your game directory next to the executable, with your app ID in it and nothing else. Steam will look for this file in the current working directory. If you are running your executable from a different directory you may need to relocate the [code-inline]steam_appid.txt[/code-inline] file.
        // [*] Your application is not running under the same OS user context as the Steam client, such as a different user or administration access level.
        // [*] Ensure that you own a license for the App ID on the currently active Steam account. Your game must show up in your Steam library.
        // [*] Your App ID is not completely set up, i.e. in Release State: Unavailable, or it's missing default packages.
        // Valve's documentation for this is located here:
        // https://partner.steamgames.com/doc/sdk/api#initialization_and_shutdown
        m_bInitialized = SteamAPI.Init();

        // On failure, the manager stays registered with m_bInitialized false. Update and OnDestroy
        // then skip Steam calls.
        if (!m_bInitialized)
        {
            Debug.LogError("[Steamworks.NET] SteamAPI_Init() failed. Refer to Valve's documentation or the comment above this line for more information.", this);

            return;
        }

        steamName = SteamFriends.GetPersonaName();

        SteamUserStats.RequestCurrentStats();

        s_EverInialized = true;

        if (Application.isEditor)
        {
            Debug.Log("started steam");
        }
    }

    // OnEnable is called just after the object is enabled. This happens when a MonoBehaviour instance is created, when a scene is opened, when scripts are reloaded, etc.

    void OnEnable()
    {

        // Re-registers after an enable when the static was cleared.
        if (s_instance == null)

        {

            s_instance = this;

        }



        if (!m_bInitialized)

        {

            return;

        }



        // The hook is installed only once per instance.
        if (m_SteamAPIWarningMessageHook == null)

        {

            // Set up our callback to recieve warning messages from Steam.

            // You must launch with "-debug_steamapi" in the launch args to receive warnings.

            m_SteamAPIWarningMessageHook = new SteamAPIWarningMessageHook_t(SteamAPIDebugTextHook);

            SteamClient.SetWarningMessageHook(m_SteamAPIWarningMessageHook);

        }

    }



    void Start()
    {
        if (!Initialized) { return; }

        if (QuestManager.qm)
        {
            ulong id = (ulong)SteamUser.GetSteamID();
            if (id == 76561198006484825 || id == 76561198025177116 || id == 76561198035839711)
            {
                QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.beBestGirl, 1);
            }
        }
    }

    // OnApplicationQuit gets called too early to shutdown the SteamAPI.

    // Because the SteamManager should be persistent and never disabled or destroyed we can shutdown the SteamAPI here.

    // Thus it is not recommended to perform any Steamworks work in other OnDestroy functions as the order of execution can not be guarenteed upon Shutdown. Prefer OnDisable().

    void OnDestroy()

    {

        // Only the registered instance shuts Steam down. Destroyed duplicates return here.
        if (s_instance != this)

        {

            return;

        }



        s_instance = null;



        if (!m_bInitialized)

        {

            return;

        }



        SteamAPI.Shutdown();

    }

    /// <summary>
    /// RunCallbacks dispatches Callback&lt;T&gt; handlers, such as those in SteamAchievements.
    /// Without it they never fire.
    /// </summary>
    void Update()

    {

        if (!m_bInitialized)

        {

            return;

        }



        // Run Steam client callbacks

        SteamAPI.RunCallbacks();

    }

    SteamAPIWarningMessageHook_t m_SteamAPIWarningMessageHook;

}
