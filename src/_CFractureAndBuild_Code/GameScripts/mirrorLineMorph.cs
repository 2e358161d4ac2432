/*
 * Moves a mirror line object along x in half-unit steps and keeps the focus component's
 * mirrorLineX in step. The line is drawn wide at whole-number positions and thin at half
 * positions. Object position and mirrorLineX are clamped separately.
 */
using UnityEngine;

public class mirrorLineMorph : MonoBehaviour
{
    public GameObject focus;

    public void shiftL()
    {
        this.gameObject.transform.Translate(-0.5f, 0, 0);
        // Position stops at 0, while mirrorLineX is decremented on its own below and clamped to
        // 0–49.
        if (this.gameObject.transform.position.x < 0)
        {
            this.gameObject.transform.position = new Vector3(0, this.gameObject.transform.position.y, this.gameObject.transform.position.z);
        }
        // x % 1 is zero only on whole numbers: 3.0 gets width 0.1 and 3.5 gets 0.01.
        if ((this.gameObject.transform.position.x % 1.0f) == 0)
        {
            this.gameObject.transform.localScale = new Vector3(0.1f, this.gameObject.transform.localScale.y, this.gameObject.transform.localScale.z);
        }
        else
        {
            this.gameObject.transform.localScale = new Vector3(0.01f, this.gameObject.transform.localScale.y, this.gameObject.transform.localScale.z);
        }
        // Stepped by the same half unit, then clamped to 0–49.
        this.focus.GetComponent<focus>().mirrorLineX -= 0.5f;
        this.focus.GetComponent<focus>().mirrorLineX = Mathf.Clamp(this.focus.GetComponent<focus>().mirrorLineX, 0, 49);
    }

    public void shiftR()
    {
        this.gameObject.transform.Translate(0.5f, 0, 0);
        if (this.gameObject.transform.position.x > 48)
        {
            // Position stops at 48, while mirrorLineX is allowed up to 49.
            this.gameObject.transform.position = new Vector3(48, this.gameObject.transform.position.y, this.gameObject.transform.position.z);
        }
        if ((this.gameObject.transform.position.x % 1.0f) == 0)
        {
            this.gameObject.transform.localScale = new Vector3(0.1f, this.gameObject.transform.localScale.y, this.gameObject.transform.localScale.z);
        }
        else
        {
            this.gameObject.transform.localScale = new Vector3(0.01f, this.gameObject.transform.localScale.y, this.gameObject.transform.localScale.z);
        }
        this.focus.GetComponent<focus>().mirrorLineX += 0.5f;
        this.focus.GetComponent<focus>().mirrorLineX = Mathf.Clamp(this.focus.GetComponent<focus>().mirrorLineX, 0, 49);
    }
}
