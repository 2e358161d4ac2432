/*
 * Enlarges a UI element by 10% while it is hovered and restores its scale on exit, press or
 * disable. It plays the shared mouseover and click sounds without restarting one that is already
 * playing.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


public class ScaleOnMouseover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler
{
    /// <summary>
    /// Set in Start to whether the parent has a Toggle; when true, a press flips that Toggle.
    /// </summary>
    public bool toggleFix = false;
    RectTransform rect;
    Vector3 startScale;

    // Start is called before the first frame update
    void Start()
    {
        rect = GetComponent<RectTransform>();
        // Captured once, so the hover size is always relative to the scale at Start.
        startScale = rect.localScale;
        toggleFix = transform.parent.GetComponent<Toggle>();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        rect.localScale = 1.1f * startScale;
        if(!UIAudiomanager.UIAM.mouseover.isPlaying) UIAudiomanager.UIAM.mouseover.Play();

    }

    public void OnDisable()
    {
        if(rect)
        {
            rect.localScale = startScale;
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        rect.localScale = startScale;
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if(!UIAudiomanager.UIAM.click.isPlaying) UIAudiomanager.UIAM.click.Play();
        rect.localScale = startScale;

        if(toggleFix)
        {
            Toggle t = transform.parent.GetComponent<Toggle>();
            t.isOn = !t.isOn;
        }
    }
}
