/*
 * A projectile that links c's position to an anchor on whatever it hits and pulls the two
 * together. While unattached, it is destroyed once it is farther than snapLength from c. After
 * Affix, PullTarget ramps the pull in over reelTime, applies equal and opposite forces to the
 * sender's body and the target, and stretches LadderBox along the cord. Update redraws the cord as
 * a sagging line that straightens as reeling progresses.
 */
using UnityEngine;

public class Harpoon : AttachingProjectile
{
    /// <summary>
    /// Cord length at or below which no pull is applied.
    /// </summary>
    public float zeroForceLength = 15;
    public float snapLength;
    public float drawForce;
    public float minDraw;
    Rigidbody senderRb;
    Rigidbody targetRb;
    public LineRenderer cord;
    Vector3[] cordPos;
    public AnimationCurve cordSag;
    public float reelTime;
    float reelTimer;
    public Transform anchor;
    [SerializeField]
    bool determinePullRangeOnHit = false;
    [SerializeField]
    bool needsPressureToDraw = true;
    [SerializeField]
    Transform LadderBox;

    protected override void Awake()
    {
        base.Awake();
        sp.syncState += SyncState;
        c.lastShot = gameObject;
    }

    protected override void Update()
    {
        DrawCord();
    }

    protected override void MoveUnconnected()
    {
        base.MoveUnconnected();
        if (c != null && Vector3.Distance(c.transform.position, transform.position) > snapLength)
        {
            TryToDestroy();
        }
    }

    protected override void PullTarget()
    {
        // reelTimer climbs to reelTime and caps there, scaling the pull from 0 to full.
        if (reelTimer < reelTime)
        {
            reelTimer += Time.fixedDeltaTime;
            if (reelTimer > reelTime)
            {
                reelTimer = reelTime;
            }
        }
        if (c)
        {
            if (Vector3.Distance(c.transform.position, transform.position) > snapLength)
            {
                TryToDestroy();
            }
            // LadderBox spans the cord: it sits at the midpoint, is as tall as the cord and 0.1
            // thick, with its up axis along the cord.
            LadderBox.transform.position = (c.transform.position + anchor.transform.position) / 2;
            LadderBox.localScale = Vector3.up * Vector3.Distance(c.transform.position, anchor.transform.position)
                + Vector3.right / 10 + Vector3.forward / 10;
            Vector3 heading = c.transform.position - anchor.transform.position;
            LadderBox.up = heading;
        }
        else { TryToDestroy(); }
        if ((!target || target.activeInHierarchy) && anchor && (c && c.gameObject.activeInHierarchy))//triggers, children of other transforms
        {
            // If the target now sits under another root, the bodies are looked up again and the
            // harpoon is reparented to that root.
            if (targetRb && target.transform.root != targetRb.transform)
            {
                targetRb = target.transform.root.GetComponent<Rigidbody>();
                targetSM = target.transform.root.GetComponent<shipManager>();
                transform.parent = target.transform.root;
            }
            if (senderRb)
            {
                if (c.transform.root != senderRb.transform)
                {
                    senderRb = c.transform.root.GetComponent<Rigidbody>();
                }
            }
            else
            {
                senderRb = c.transform.root.GetComponent<Rigidbody>();
            }

            // Example: anchor 25 units away with zeroForceLength 15 gives a stretch of 10, so the
            // force is (10 + minDraw) along the cord times drawForce, the reel fraction and, if
            // needsPressureToDraw, the ship's efficiency. Stretch is capped at 100, and minDraw
            // ramps in over the first unit.
            Vector3 dir = anchor.position - c.transform.position;
            float mag = dir.magnitude;
            mag -= zeroForceLength;
            mag = Mathf.Clamp(mag, 0, 100);
            dir = dir.normalized * mag;
            mag = Mathf.Clamp01(mag);
            dir = (dir + mag * minDraw * dir.normalized) * (drawForce * reelTimer / reelTime * ((needsPressureToDraw) ? c.shipMan.efficiency : 1));

            if (senderRb)
            {
                senderRb.AddForce(dir);
                // Torque uses the lever from the body's position to c, so an off-center pull also
                // turns the body.
                senderRb.AddTorque(Vector3.Cross(c.transform.position - senderRb.position, dir));
            }

            if (targetSM)
            {
                targetSM.FakeAddForceAtPosition(-dir, anchor.position);
            }
            else if (targetRb)
            {
                targetRb.AddForce(-dir);
                targetRb.AddTorque(Vector3.Cross(anchor.position - targetRb.position, -dir));
            }
            else if (target)
            {
                // With no bodies found yet, they are looked up for the next call.
                targetRb = target.transform.root.GetComponent<Rigidbody>();
                targetSM = target.transform.root.GetComponent<shipManager>();
            }
        }
        else { TryToDestroy(); }
        if (tr)
        {
            tr.UpdateTrail();
        }
    }

    void DrawCord()
    {
        if (!c)
        {
            return;
        }
        // Nine points run evenly from anchor to c, each raised by cordSag; the sag shrinks by reel
        // fraction × clamp01(length / 15), so half reeled at length 30 leaves half the sag.
        cordPos = new Vector3[9];
        Vector3 heading = c.transform.position - anchor.transform.position;
        float mag = heading.magnitude;
        mag = Mathf.Clamp01(mag / 15);
        for (int i = 0; i < 9; i++)
        {
            Vector3 pos = Vector3.Lerp(anchor.transform.position, c.transform.position, i / 8f);
            pos.y += Mathf.Lerp(cordSag.Evaluate(i / 8f), 0, (reelTimer / reelTime) * mag);
            cordPos[i] = pos;
        }
        cord.SetPositions(cordPos);
    }

    public override void Poon()
    {
        LadderBox.gameObject.SetActive(true);
        base.Poon();
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        if (gameObject.activeSelf)
        {
            // The ladder stays hidden until Poon or Affix shows it.
            LadderBox.gameObject.SetActive(false);
        }
    }

    protected override void HarpoonDestroyed()
    {
        base.HarpoonDestroyed();
        targetRb = null;
    }

    public override void ForceAttach(GameObject t, Vector3 pos)
    {
        targetRb = null;
        base.ForceAttach(t, pos);
    }

    protected override void Affix()
    {
        base.Affix();
        LadderBox.gameObject.SetActive(true);
        if (determinePullRangeOnHit)
        {
            // The rest length becomes the distance from c to the impact point, with a minimum of
            // 5.
            zeroForceLength = Mathf.Max((c.transform.position - pointOfImpact).magnitude, 5);
        }
        if (target)
        {
            targetRb = target.transform.root.GetComponent<Rigidbody>();
            if (targetRb)
            {
                // The ship manager is taken from the target root's Rigidbody object; without a
                // body both stay null.
                targetSM = targetRb.GetComponent<shipManager>();
            }
            else
            {
                targetSM = null;
            }
        }
        else
        {
            targetSM = null;
            targetRb = null;
        }
        senderRb = c.transform.root.GetComponent<Rigidbody>();
    }
}
