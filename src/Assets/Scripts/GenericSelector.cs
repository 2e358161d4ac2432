using TMPro;
using UnityEngine;
using UnityEngine.UI;

// A tab of a selection list (contracts, trade offers): its text and its accept button.
public class GenericSelector : MonoBehaviour
{
    public TextMeshProUGUI mainText;
    public TextMeshProUGUI buttonText;
    public Button acceptButton;
}
