/*
 * A countdown measured against GMData matchTime, which the code treats as cycling from
 * resetMatchTimeAt back to 0. Callers must call Update themselves. It fires onUpdate on each tick,
 * and once time runs out it fires onComplete a single time and drops both delegates.
 */
using UnityEngine;

public class Timer
{
    public delegate void TimerEvent(Timer t);

    private float finishTime;

    private float startTime;

    private bool complete;

    public TimerEvent onComplete;

    public TimerEvent onUpdate;

    /// <summary>
    /// Timer class works exclusively with GMData match time and timePerNight
    /// </summary>
    public Timer(float start, float length)
    {
        startTime = start;

        // The finish time is wrapped into the cycle. With resetMatchTimeAt 1000, a start of 900
        // and a length of 200, the finish is 100.
        finishTime = (start + length) % GMData.GMDataScript.resetMatchTimeAt;

    }

    public void Update()
    {
        if (complete) { return; }

        if (GetTimeRemaining() <= 0)
        {

            complete = true;
            onComplete?.Invoke(this);
            CleanUp();
        }
        else { onUpdate?.Invoke(this); }


    }

    public bool IsComplete() { return complete; }

    public float GetTimeRemaining()
    {
        float currentTime = GMData.GMDataScript.matchTime;

        float timeRemaining = finishTime - currentTime;
        if (finishTime < startTime) //this catches cases where the timer runs overnight and counts down timer over sunrise
        {
            // Before the wrap, at time 950, the remaining time is 1000 - 950 + 100 = 150. After
            // the wrap, at time 50, it is the plain 100 - 50 = 50.
            if (currentTime > startTime)
            {
                timeRemaining = GMData.GMDataScript.resetMatchTimeAt - currentTime + finishTime;
            }
        }

        return timeRemaining;
    }

    public void CleanUp()
    {
        complete = true;

        // Clearing the delegates releases the subscribers, and complete already makes later Update
        // calls return at once.
        onComplete = null;
        onUpdate = null;

    }

}
