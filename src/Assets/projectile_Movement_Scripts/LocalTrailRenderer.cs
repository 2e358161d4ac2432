using UnityEngine;

// A projectile's trail: a line through the last points the projectile passed, a new point every segmentLength metres.
public class LocalTrailRenderer : MonoBehaviour
{
    public LineRenderer lr;
    public Transform target;
    public float segmentLength = 4f;

    Vector3[] points;

    void Awake()
    {
        if (!lr)
        {
            lr = GetComponent<LineRenderer>();
        }
        if (!target)
        {
            target = transform.parent;
        }
        points = new Vector3[Mathf.Max(2, lr ? lr.positionCount : 2)];
    }

    Vector3 Head()
    {
        return target ? target.position : transform.position;
    }

    public void ResetTrail()
    {
        Vector3 head = Head();
        for (int i = 0; i < points.Length; i++)
        {
            points[i] = head;
        }
        lr.SetPositions(points);
    }

    public void UpdateTrail()
    {
        Vector3 head = Head();
        if ((head - points[1]).sqrMagnitude >= segmentLength * segmentLength)
        {
            for (int i = points.Length - 1; i > 0; i--)
            {
                points[i] = points[i - 1];
            }
        }
        points[0] = head;
        lr.SetPositions(points);
    }
}
