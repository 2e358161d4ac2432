/*
 * Shows a timed challenge popup that slides in sideways, holds, slides back out and then frees its
 * place in a slot array shared through the popup manager. StartMoveIn claims the first empty slot
 * and resets the lifetime; Update then counts the lifetime down, calls MoveIn and MoveOut each
 * frame, and shifts the popup up one slot when the slot above it empties, which MoveUp animates. A
 * slot of -1 means idle, and Update then does nothing.
 */
using UnityEngine;

public class ChallengePopup : MonoBehaviour
{
    public int slot = -1;
    float maxTimeAlive = 8f;
    public float remainingLifetime = -1;
    float startFadeAtTime = 1f;
    float timeToMoveUp = 1f;
    [SerializeField] private ChallengePopupManager cpm;

    bool movingUp;
    float moveUpTimer;

    [SerializeField] float height;
    [SerializeField] float width;

    public ChallengeEntry ce;
 
    void Update()
    {        
        if (slot > -1)
        {
            remainingLifetime = remainingLifetime - Time.deltaTime;
            // The popup moves into the free slot above before animating, so the manager's array
            // matches what is on screen; movingUp blocks a second shift until this one ends.
            if (slot > 0 && !cpm.visiblePopups[slot - 1] & !movingUp)
            {
                movingUp = true;
                moveUpTimer = timeToMoveUp;
                cpm.visiblePopups[slot] = null;
                slot--;
                cpm.visiblePopups[slot] = this;
            }

            MoveIn();
            MoveOut();

            if(movingUp)
            {
                MoveUp();
            }
        }    
    }

    public void StartMoveIn()
    {
        for (int i = 0; i < cpm.visiblePopups.Length; i++)
        {
            if (!cpm.visiblePopups[i])
            {
                this.slot = i;
                cpm.visiblePopups[i] = this;
                transform.localPosition = new Vector3(0, -height * slot);
                break;
            }
        }
        remainingLifetime = maxTimeAlive;
        movingUp = false;
    }

    void MoveIn()
    {
        Vector3 pos = transform.localPosition;
        // The slide-in takes the first startFadeAtTime second. With a lifetime of 8, after 0.5 s x
        // is halfway to -width.
        pos.x = Mathf.Lerp(0, -width, (maxTimeAlive - remainingLifetime) / startFadeAtTime);
        transform.localPosition = pos;
    }
    void MoveOut()
    {        
        if (remainingLifetime < startFadeAtTime)
        {
            Vector3 pos = transform.localPosition;
            pos.x = Mathf.Lerp(0, -width, remainingLifetime / startFadeAtTime);
            transform.localPosition = pos;
        }
        if (remainingLifetime <= 0)
        {
            Vector3 pos = transform.localPosition;
            pos.x = Mathf.Lerp(0, -width, remainingLifetime / startFadeAtTime);
            transform.localPosition = pos;
            cpm.visiblePopups[slot] = null;
            slot = -1;
        }
    }

    void MoveUp()
    {
        moveUpTimer -= Time.deltaTime;
        Vector3 pos = transform.localPosition;
        pos.y = Mathf.Lerp(-slot * height, -(slot + 1) * height, moveUpTimer / timeToMoveUp);
        transform.localPosition = pos;

        if(moveUpTimer <= 0)
        {
            movingUp = false;
        }
    }
}
