/*
 * Holds references to two text labels, a button and an image.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class UICustomButton : MonoBehaviour
{
    public TextMeshProUGUI text1;
    public TextMeshProUGUI text2;
    public Button button;
    public Image image;
}
