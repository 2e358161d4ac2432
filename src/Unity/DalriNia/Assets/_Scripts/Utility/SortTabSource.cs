/*
 * Data holder for a sort key string and its active-indicator object.
 */
using UnityEngine;

public class SortTabSource : MonoBehaviour
{
    public string sortString;
    public GameObject activeIndicator;
}
