/*
 * Logs a message at Start when SteamManager reports that Steam is not initialized.
 */
using UnityEngine;

public class SteamScript : MonoBehaviour
{
    void Start()
    {
        if(SteamManager.Initialized == false)
        {
            Debug.Log("could not connect to steam");
        }
    }
}
