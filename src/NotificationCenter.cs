/*
 * Runs the on-screen notification list with a capped number of visible popups and an overflow
 * queue. Notify and NotifyPinned build a Notification and broadcast it through the static
 * createNotification delegate, which each instance subscribes to in Awake and leaves in OnDestroy.
 * LoadNotification either queues the notification or creates a popup. Removing a popup through
 * KillNotification or KillLatestNotification frees a slot and promotes the oldest queued
 * notification.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

public class NotificationCenter : MonoBehaviour
{
    /// <summary>
    /// Popups in creation order, so the first node is the oldest one shown.
    /// </summary>
    LinkedList<NotificationPopup> loadedNotifications = new LinkedList<NotificationPopup>();

    [SerializeField]
    GameObject popupPrefab;

    [SerializeField]
    Transform popupParent;

    [SerializeField]
    int maxNotifications = 5;

    /// <summary>
    /// Count kept separately from loadedNotifications and compared against maxNotifications.
    /// </summary>
    int notificationsVisible = 0;

    [SerializeField]
    NotificationPopup pinnedPopup;

    LinkedList<Notification> queuedNotifications = new LinkedList<Notification>();

    [SerializeField]
    int maxQueuedNotifications;

    int queuedNotificationsCt = 0;

    public static CreateNotification createNotification;
    public delegate void CreateNotification(Notification n,List<NotificationPopup> popupsCreated = null);

    public class Notification
    {
        //the signature for the actions fired on interacting with the notification
        public delegate void NotificationClickEffect();

        public float arrivalTime;
        public string text;
        public bool pinned;
        public NotificationClickEffect clickEffect;

        public Notification(string text, NotificationClickEffect e = null)
        {
            this.text = text;
            clickEffect = e;
            // Records the fixed-timestep time at which the notification was created.
            arrivalTime = Time.fixedTime;
        }
    }


    public static void NotifyPinned(string nText)
    {
        Notification n = new Notification(nText);
        n.pinned = true;

        NotificationCenter.createNotification?.Invoke(n);
    }

    public static void Notify(string nText)
    {
        Notification n = new Notification(nText);

        NotificationCenter.createNotification?.Invoke(n);
    }

    private void Awake()
    {
        createNotification += LoadNotification;
    }

    void UpdatePinnedNotification(Notification n)
    {

    }

    public void LoadNotification(Notification n, List<NotificationPopup> popupsCreated)
    {

        // Queues only while the screen is full and the queue has room; pinned notifications are
        // always shown. With 5 visible and the queue full, a new one is shown anyway and the
        // oldest unpinned popup is trimmed.
        if (notificationsVisible >= maxNotifications && queuedNotificationsCt < maxQueuedNotifications && !n.pinned)
        {
            queuedNotificationsCt++;
            queuedNotifications.AddLast(n);
            return;
        }

        GameObject g = Object.Instantiate(popupPrefab, popupParent);

        NotificationPopup np = g.GetComponent<NotificationPopup>();

        np.notification = n;
        np.nCenter = this;

        g.SetActive(true);

        np.text.text = n.text;
        loadedNotifications.AddLast(np);

        notificationsVisible++;
        // Trims back to the limit when this popup pushed the count over maxNotifications.
        TryRemovingNotification();

        if (popupsCreated != null)
            popupsCreated.Add(np);
    }

    void LoadQueuedNotification()
    {
        if (queuedNotificationsCt < 1)
            return;

        if (notificationsVisible >= maxNotifications)
            return;

        Notification n = queuedNotifications.First.Value;
        queuedNotifications.RemoveFirst();
        queuedNotificationsCt--;

        LoadNotification(n, null);
    }

    /// <summary>
    /// Attempts to remove a notification immediately, but won't complain if it it doesn't
    /// successfully remove any notifications cus the notification could be pinned
    /// </summary>
    void TryRemovingNotification()
    {
        // Example: with maxNotifications 5, a sixth popup lowers the count to 5 and destroys the
        // earliest unpinned popup; the method returns after the first removal, so at most one
        // popup goes.
        if (notificationsVisible <= maxNotifications)
            return;

        notificationsVisible--;
        foreach (NotificationPopup n in loadedNotifications)
        {
            if (!n.notification.pinned)
            {
                loadedNotifications.Remove(n);
                Destroy(n.gameObject);
                return;
            }
        }
    }

    void RemoveOldestNotification()
    {
        if (notificationsVisible <= 0)
            return;

        notificationsVisible--;
        NotificationPopup np = loadedNotifications.First.Value;
        loadedNotifications.RemoveFirst();
        Destroy(np.gameObject);
    }

    public void KillLatestNotification()
    {
        RemoveOldestNotification();
        LoadQueuedNotification();
    }

    /// <summary>
    /// Only popups still in the list are counted down and destroyed, so a second call for the same
    /// popup does nothing.
    /// </summary>
    public void KillNotification(NotificationPopup np)
    {
        if (loadedNotifications.Remove(np))
        {
            notificationsVisible--;
            Destroy(np.gameObject);
            LoadQueuedNotification();
        }
    }

    private void OnDestroy()
    {
        createNotification -= LoadNotification;
    }
}
