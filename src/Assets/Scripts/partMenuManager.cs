/*
 * Slides the parts side panel between open and closed positions over closeTime seconds. Awake
 * takes the starting position as open and offsets the closed position by the width between the
 * extent markers. toggleMenu only sets a target, and Update moves the panel toward it each frame;
 * moveToOpen and moveToClosed jump straight there.
 */
using UnityEngine;

public class partMenuManager : MonoBehaviour
{
    public GameObject rightExtent;
    public GameObject leftExtent;

    RectTransform rect;

    public float closeTime = 0.25f;
    float transitionTime = 0.25f;

    Vector2 openPosition, closedPosition;

    public bool desiredState;

    private void Awake()
    {
        transitionTime = closeTime;
        rect = gameObject.GetComponent<RectTransform>();
        openPosition = new Vector2(rect.localPosition.x, rect.localPosition.y);
        // The offset is right minus left, the reverse of the options panel, e.g. right 200 and
        // left -100 give 300, so the closed x is the open x minus 300.
        closedPosition = new Vector2(rect.localPosition.x - (rightExtent.GetComponent<RectTransform>().localPosition.x - leftExtent.GetComponent<RectTransform>().localPosition.x), rect.localPosition.y);

    }

    public void toggleMenu(bool state)
    {
        desiredState = state;
    }

    public void moveToOpen()
    {
        desiredState = true;
        transitionTime = closeTime;
        rect.localPosition = openPosition;
    }

    public void moveToClosed()
    {
        desiredState = false;
        transitionTime = 0;
        rect.localPosition = closedPosition;
    }

    private void Update()
    {
        if (desiredState)
        {
            if (transitionTime < closeTime)
            {
                transitionTime += Time.deltaTime;
                // Progress is transitionTime/closeTime, clamped by Lerp, e.g. 0.125 s into 0.25 s
                // gives halfway.
                rect.localPosition = Vector2.Lerp(closedPosition, openPosition, transitionTime / closeTime);
            }
        }
        else
        {
            if (transitionTime > 0)
            {
                transitionTime -= Time.deltaTime;
                // When closing, transitionTime counts down to 0, which is the fully closed
                // position.
                rect.localPosition = Vector2.Lerp(closedPosition, openPosition, transitionTime / closeTime);
            }
        }
    }
}
