/*
 * One row of a challenge list. It draws a progress bar and a count, forwards equip requests to
 * QuestManager by challengeIndex, and on hover either reports the index to a subscriber or asks
 * QuestManager to update the description.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ChallengeEntry : MonoBehaviour, IPointerEnterHandler
{
    public delegate void WhenMousedOver(int i);

    public RectTransform progressBar;
    public Text challengeName;
    public Text newText;
    public Text challengeProgress;
    public int challengeIndex;
    public GameObject border;
    public WhenMousedOver WhenMousedOverEvent;

    private float width;

    private void Awake()
    {
        if (progressBar)
        {
            // The full bar width is captured once, so SetProgress always scales from the prefab's
            // size and not from the current one.
            width = progressBar.sizeDelta.x;
        }
    }

    public void SetProgress(int x, int outOf)
    {
        // For example, x=3 and outOf=4 on a 200-wide bar give a width of 150 and the text "3/4". A
        // value above outOf is clamped to the full width but still printed as is.
        progressBar.sizeDelta = new Vector2(width * Mathf.Clamp01((float)x / outOf), progressBar.sizeDelta.y);

        challengeProgress.text = x.ToString() + "/" + outOf.ToString();
    }

    public void Equipcosmetic()
    {
        QuestManager.qm.EquipCosmetic(challengeIndex);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // A set delegate takes over hover handling entirely. The description update runs only for
        // entries that have no border object.
        if(WhenMousedOverEvent != null)
        {
            WhenMousedOverEvent.Invoke(challengeIndex);
            return;
        }

        if (!border)
        {
            QuestManager.qm.UpdateDescription(challengeIndex);
        }

    }
}
