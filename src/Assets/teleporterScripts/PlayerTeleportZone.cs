/*
 * Teleporter pad zone. A player entering it is sent to the drop point of a random linked nearby
 * pad, pushed along that point's forward and shown a one-second blackout. The arriving pad's
 * cooldown stops an immediate return trip, and a destroyed owning part unlinks this pad from its
 * neighbours.
 */
using UnityEngine;

public class PlayerTeleportZone : EnterableZone
{
    [SerializeField] shipPart sp;
    [SerializeField] TeleporterLinker tl;
    public Transform dropPoint;
    private float cooldownTimer;
    [SerializeField] private bool spooky;
    private void Awake()
    {
        if (sp) { sp.SubscribeDisable(PartDestroyed); }
    }
    public override void ZoneEntered(playercontrol pc)
    {
        TeleportPlayer(pc);
    }
    [SerializeField] float ejectionForce = 10;
    float cooldownTime = 1;
    private void TeleportPlayer(playercontrol pc)
    {
        int nearbyCount = tl.nearbyTeleporters.Count;
        // cooldownTimer starts at 0, so a pad only sends players after its first Update makes the
        // timer negative.
        if (nearbyCount > 0 && cooldownTimer < 0)
        {
            TeleporterLinker picked = tl.nearbyTeleporters[Random.Range(0, nearbyCount)];
            PlayerTeleportZone destination = picked.tpZone;
            // A missing or dead destination is unlinked and another pick is tried; once the list
            // is empty, the count check ends the recursion.
            if(destination == null || (destination.sp && !destination.sp.alive)) { tl.RemoveNearbyTP(picked); TeleportPlayer(pc); return; }
            destination.cooldownTimer = cooldownTime;
            pc.SnapToPosition(destination.dropPoint.position);
            pc.moveForce = destination.dropPoint.forward * ejectionForce;
            UI_HUDManager.HUDCanvas.StartBlackout(1f);
            if (spooky && destination.sp)
            {
                // This gives about a 20% chance per trip.
                if(Random.Range(0f,1f) > 0.8f)
                {
                    pc.cmds.CmdSpookyTeleporterUsed(destination.sp.sm.gameObject, destination.sp.partNum);
                }
            }
        }
    }
    void Update()
    {
        cooldownTimer -= Time.deltaTime;
    }

    private void PartDestroyed()
    {
        foreach (TeleporterLinker destination in tl.nearbyTeleporters)
        {
            // Removes this linker from each neighbour's list; this pad's own list is left as it
            // is.
            destination.RemoveNearbyTP(tl);
        }
    }

}
