/*
 * Turns a dial by the root rigidbody's speed and a second dial by its yaw rate. Each frame both
 * are reset to the first dial's starting rotation.
 */
using UnityEngine;

public class speedometer : MonoBehaviour
{
    private Rigidbody rb;

    public GameObject dial;

    public Transform angularDial;

    private Quaternion startRot;

    public float maxSpeed = 12f;

    public void Start()
    {
        if (!playercontrol.localPC)
        {
            UnityEngine.Object.Destroy(this);
        }
        rb = base.transform.root.GetComponent<Rigidbody>();
        startRot = dial.transform.localRotation;
    }

    private void Update()
    {
        dial.transform.localRotation = startRot;
        // A full turn at maxSpeed; at the default 12, a speed of 6 m/s gives 180°.
        dial.transform.Rotate(0f, 0f, rb.velocity.magnitude / maxSpeed * 360f);
        angularDial.localRotation = startRot;
        angularDial.Rotate(0f, 0f, rb.angularVelocity.y * 360f);
    }
}
