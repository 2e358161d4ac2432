/*
 * Holds the slot array the popups share and the pool of popups it hands out; a popup counts as
 * free once its lifetime has run out.
 */
using UnityEngine;

public class ChallengePopupManager : MonoBehaviour
{
    public ChallengePopup[] visiblePopups;
    public ChallengePopup[] popups;

    public bool fakePopup;
    void Start()
    {
       
    }

    void Update()
    {
        if(fakePopup)
        {
            // Clearing the flag first means each toggle fires exactly one test popup.
            fakePopup = false;
            for (int i = 0; i < popups.Length; i++)
            {
                if (popups[i].remainingLifetime <= 0)
                {
                    popups[i].StartMoveIn();
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Starts the lowest-index free popup and returns its entry so the caller can fill it, or
    /// returns null when all are showing.
    /// </summary>
    public ChallengeEntry Popup()
    {
        for (int i = 0; i < popups.Length; i++)
        {
            if (popups[i].remainingLifetime <= 0)
            {
                popups[i].StartMoveIn();
                return popups[i].ce;
            }
        }
        return null;
    }

    public ChallengeEntry FreshestPopup()
    {
        for (int i = popups.Length - 1; i >= 0; i--)
        {
            if (popups[i].remainingLifetime <= 0)
            {
                return popups[i].ce;
            }
        }
        return null;
    }
}
