/*
 * Holds a free-text note shown as a multi-line Inspector field.
 */
using UnityEngine;

public class Note : MonoBehaviour
{
    [TextArea]
    public string note = string.Empty;
}
