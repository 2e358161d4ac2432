/*
 * Holds two Inspector-edited string arrays: stat names and multi-line stat values.
 */
using UnityEngine;

public class PartStatistics : MonoBehaviour
{
    public string[] statNames;
    [TextArea(1, 50)]
    public string[] statValues;
}
