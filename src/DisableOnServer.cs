/*
 * On start, turns off this object's Camera when a server is running, and its AudioListener, if it
 * has one, when a client is active.
 */
using UnityEngine;
using UnityEngine.Networking;

public class DisableOnServer : MonoBehaviour
{
    private void Start()
    {
        if (NetworkServer.active)
        {
            base.GetComponent<Camera>().enabled = false;
        }
        if (NetworkClient.active && base.GetComponent<AudioListener>())
        {
            base.GetComponent<AudioListener>().enabled = false;
        }
    }

}
