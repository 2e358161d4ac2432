/*
 * At start, makes the sibling CanvasScaler match height when the screen is wider than its
 * reference aspect, and width otherwise. For example, 2560x1080 against a 16:9 reference matches
 * height.
 */
using UnityEngine;
using UnityEngine.UI;

public class CanvasRescaler : MonoBehaviour
{
    private int h;
    private int w;

    private void Start()
    {
        CanvasScaler cs = GetComponent<CanvasScaler>();
        
        h = Screen.height;
        w = Screen.width;

        if((float)w / h > (cs.referenceResolution.x / cs.referenceResolution.y))
        {
            cs.matchWidthOrHeight = 1;
        }
        else
        {
            cs.matchWidthOrHeight = 0;
        }
    }
}
