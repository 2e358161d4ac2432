/*
 * Holds a context popup's action buttons so another script can switch them on and off, and hides
 * the popup as soon as the pointer leaves it.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class ScPPopup : MonoBehaviour, IPointerExitHandler
{
    public RectTransform rt;
    public GameObject kickButton;
    public GameObject addAllyButton;
    public GameObject removeAllyButton;
    public GameObject inviteButton;
    public GameObject profileButton;
    public GameObject unmute;
    public GameObject mute;
    public GameObject unban;
    public GameObject ban;
    public GameObject faction;

    public void OnPointerExit(PointerEventData eventData)
    {
        gameObject.SetActive(false);
    }
}
