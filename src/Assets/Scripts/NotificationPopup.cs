/*
 * Shows one notification created by NotificationCenter and hands its own removal back to it. The
 * Animator's pinned flag controls the display animation, and DoneDisplaying, which an animation
 * event calls, asks the center to destroy the popup. Without an Animator, Unpin removes the popup
 * at once.
 */
using UnityEngine;
using UnityEngine.UI;

public class NotificationPopup : MonoBehaviour
{
    public Text text;
    public Button button;

    public NotificationCenter.Notification notification;
    public NotificationCenter nCenter;

    private void Awake()
    {
        if(TryGetComponent(out Animator a))
        {
            // The pinned state and animation progress survive the popup being disabled and enabled
            // again.
            a.keepAnimatorControllerStateOnDisable = true;
        }
    }

    //put this in an animevent
    public void DoneDisplaying()
    {
        nCenter.KillNotification(this);
    }

    private void OnEnable()
    {
        if(TryGetComponent(out Animator a))
        {
            // Copies the notification's pinned flag into the animation each time the popup is
            // enabled.
            a.SetBool("pinned", notification.pinned);
        }
    }

    public void TryPin()
    {
        if (TryGetComponent(out Animator a))
        {
            a.SetBool("pinned", true);
        }
    }

    public void Unpin()
    {
        if (TryGetComponent(out Animator a))
        {
            a.SetBool("pinned", false);
        }
        else
            DoneDisplaying();
    }
}
