/*
 * Lets a ship part enable tilt controls and draw pressure. On initialize, it adds the part to the
 * sProps cannon list matching groupNum 0 to 3 and adds its pressureDraw, counted only while
 * active, to the ship's draw tally. Disabling turns tilt controls off and unsubscribes the draw,
 * and rebuilding resubscribes it. Each physics step copies the part's active flag into
 * tiltControls.
 */
using UnityEngine;

public class ShipTiltController : MonoBehaviour
{
    [SerializeField] private shipPart sp;
    [SerializeField] private int pressureDraw;
    private void Awake() {
        sp.initialize += InitializeTiltController;
        sp.SubscribeDisableRebuild(DisableTiltController, ReinstateTiltController);
    }

    private void InitializeTiltController() {
        if (sp.groupNum == 0) sp.sProps.portsideCannons.Add(sp);
        else if(sp.groupNum == 1) sp.sProps.starboardCannons.Add(sp);
        else if(sp.groupNum == 2) sp.sProps.forwardCannons.Add(sp);
        else if (sp.groupNum == 3) sp.sProps.aftCannons.Add(sp);
        sp.sm.SubscribeDraw(GetPressureDraw);
    }
    private void GetPressureDraw(ref int draw) {
        draw += sp.active ? pressureDraw : 0;
    }

    private void DisableTiltController() {
        sp.sm.tiltControls = false;
        sp.sm.UnsubscribeDraw(GetPressureDraw);
    }
    private void ReinstateTiltController() {
        sp.sm.SubscribeDraw(GetPressureDraw);
    }

    private void FixedUpdate() {
        sp.sm.tiltControls = sp.active;
    }
}
