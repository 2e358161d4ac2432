/*
 * Keeps one lasting set of shared UI sound sources reachable through UIAM. The first instance to
 * wake claims the field and survives scene loads, and later copies destroy themselves.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;

public class UIAudiomanager : MonoBehaviour
{
    public static UIAudiomanager UIAM;

    public AudioSource mouseover;
    public AudioSource click;

    public AudioSource ding;

    public AudioSource takeScrap;
    public AudioSource stowScrap;
    public AudioSource stowParcel;
    public AudioSource takeParcel;

    private void Awake()
    {
        if (UIAM == null)
        {
            UIAM = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }
}
