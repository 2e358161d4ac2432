/*
 * Holds a menus object and a camera. clearHistory has an empty body and does nothing.
 */
using UnityEngine;

public class clearUndoHistory : MonoBehaviour
{
    public GameObject menus;
    public GameObject cam;
    void clearHistory()
    {
    }
}
