/*
 * Shows the ship's pressure load as an animator blend value, and only on clients that have a local
 * player.
 */
using UnityEngine;

public class manometer : MonoBehaviour
{
    shipManager ship;
    public Animator controller;
    public float dampTime;

    int blendHash;

    void Start()
    {
        if (!playercontrol.localPC)
        {
            Destroy(this);
            enabled = false;
            Destroy(controller);
            return;
        }

        ship = transform.root.GetComponent<shipManager>();
        blendHash = Animator.StringToHash("Blend");
    }

    void Update()
    {
        // Skips the update rather than divide by a zero maximum.
        if (ship.pressureMax > 0)
        {
            // Maps required pressure over maximum onto 0 to 0.49: 50 of 100 gives 0.245.
            controller.SetFloat(blendHash, (float)ship.pressureReq / ship.pressureMax * 0.49f, dampTime, Time.deltaTime);
        }
    }
}
