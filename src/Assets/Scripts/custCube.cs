using UnityEngine;
using UnityEngine.UI;

// A name/value row of the hangar's part info panel.
public class custCube : MonoBehaviour
{
    public Text nameText;
    public Text valueText;
    public RectTransform rect;
}
