using UnityEngine;

// The button that floats over a respawn pod; it is shown to the player respawning in it.
public class FloatingButton : MonoBehaviour
{
    public void SetIsLocalPlayer(bool isLocalPlayer)
    {
        gameObject.SetActive(isLocalPlayer);
    }
}
