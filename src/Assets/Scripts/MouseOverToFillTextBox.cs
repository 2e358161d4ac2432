/*
 * Shows a fixed text in a shared TextMeshPro field whenever the pointer enters this UI element.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

public class MouseOverToFillTextBox : MonoBehaviour, IPointerEnterHandler
{
    [SerializeField]
    TextMeshProUGUI field;
    [SerializeField]
    [TextArea]
    string value;

    public void OnPointerEnter(PointerEventData eventData)
    {
        field.text = value;
    }
}
