// The scene builders the engine stand-in runs for SceneManager.LoadScene: they put the game's own
// components on objects, as the scene files would, with only the references those components read.
// One file per scene: HangarScene.cs ("build"), LobbyScene.cs ("multiplayerLobby"), WorldScene.cs ("deathmatch"),
// BattleScene.cs ("battle", the single-player sandbox).
using UnityEngine;
using UnityEngine.EventSystems;

static partial class Scenes
{
    public static void Register()
    {
        // Build order as the game reads SceneManager's buildIndex (ChatManager, DMManager, hostReset).
        EngineHost.RegisterScene("build", Hangar);
        EngineHost.RegisterScene("deathmatch", World);
        EngineHost.RegisterScene("multiplayerLobby", Lobby);
        EngineHost.RegisterScene("battle", Battle);
    }

    static GameObject Make(string name, Transform parent = null, params System.Type[] components)
    {
        var go = new GameObject(name, components);
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }

    static void Camera(string tag = "MainCamera")
    {
        var cam = Make("Main Camera", null, typeof(Camera));
        cam.tag = tag;
        Make("EventSystem", null, typeof(EventSystem));
    }
}
