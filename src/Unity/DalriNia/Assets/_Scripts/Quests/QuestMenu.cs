/*
 * Holds one inspector-assigned Text, objectiveText, for other scripts to fill.
 */
using UnityEngine;
using UnityEngine.UI;

public class QuestMenu : MonoBehaviour
{
    public Text objectiveText;
}
