/*
 * Shows one resource requirement as an x/outOf label and a horizontally scaled bar. An outOf of 0
 * draws a full bar, and values past outOf are clamped to a full bar.
 */
using UnityEngine;
using UnityEngine.UI;

public class ResearchCost : MonoBehaviour
{
    public Text resourceText;
    public Text resourceProgress;
    public RectTransform progressBar;    

    public void SetProgress(int x, int outOf)
    {
        resourceProgress.text = x.ToString() + "/" + outOf.ToString();
        if (outOf == 0)
        {
            x = 1;
            outOf = 1;
        }
        progressBar.localScale = new Vector3(Mathf.Clamp01((float)x / (float)outOf), 1, 1);
    }
}
