// Scene "multiplayerLobby": crews, captains and ships before launch.
using UnityEngine;

static partial class Scenes
{
    static void Lobby()
    {
        Camera();
    }
}
