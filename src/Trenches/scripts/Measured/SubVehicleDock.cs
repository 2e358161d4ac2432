/*
 * Holds at most one SubVehicle at a mount point on a ship part. While it is docked, the vehicle is
 * parented here, has no rigidbody, and adds its cargo mass to the ship. Undocking reverses this
 * and gives the vehicle the ship's velocity at that point plus an optional launch velocity. A
 * disabled part or a destroyed ship releases the vehicle without launch.
 */
using UnityEngine;

public class SubVehicleDock : MonoBehaviour
{
    [SerializeField] public shipPart sp;
    [SerializeField] public Transform dockTransform;
    public SubVehicle dockedVehicle;
    public int dockType;

    [SerializeField] Vector3 launchVelocity;

    private void Awake() {
        sp.initialize += InitProps;
    }

    void InitProps() {
        RegisterCallbacks();
    }

    protected void RegisterCallbacks() {
        sp.SubscribeDisable(PartDisabled);
        sp.sm.shipDestroyedCallback += ShipDestroyed;
    }

    void PartDisabled() {
        if (dockedVehicle) {
            UndockVehicle(dockedVehicle, false);
        }
    }

    void ShipDestroyed(shipManager sm) {
        if (dockedVehicle) {
            UndockVehicle(dockedVehicle, false);
        }
    }

    public void DockVehicle(SubVehicle sv) {
        // Re-docking the vehicle already held does nothing; any other held vehicle is first
        // released without launch.
        if (sv == dockedVehicle) return;

        if (dockedVehicle)
            UndockVehicle(dockedVehicle, false);

        sp.sm.cargoWeight += sv.cargoMass;

        sv.transform.parent = dockTransform;
        sv.transform.localPosition = Vector3.zero;
        sv.transform.localRotation = Quaternion.identity;
        sv.RemoveRB();
        sv.potentialDock = this;

        sv.docked = true;
        dockedVehicle = sv;

        sv.DockEffects();
    }

    public void UndockVehicle(SubVehicle sv, bool launch = true) {
        if (sv != dockedVehicle) {
            Debug.Log("undocking vehicle not docked here");
            return;
        }

        if (!sv || !sv.gameObject) return;

        sp.sm.cargoWeight -= sv.cargoMass;

        sv.transform.parent = null;
        sv.AddRB();
        sv.potentialDock = null;

        sv.docked = false;

        if (sv.rb) {
            // Starting from the ship's velocity at the vehicle's position keeps it moving with the
            // ship; launchVelocity is given in the dock's local frame.
            sv.rb.velocity = sp.sm.rb.GetPointVelocity(sv.transform.position);
            if (launch)
                sv.rb.velocity += transform.rotation * launchVelocity;
        }

        dockedVehicle = null;
    }
}
