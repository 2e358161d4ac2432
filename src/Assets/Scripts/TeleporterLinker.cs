/*
 * Tracks other teleporter linkers inside its trigger zone. It fires TeleporterNearby when the
 * first one arrives and NoTeleportersNearby when the last one leaves.
 */
using System.Collections.Generic;
using UnityEngine;

public class TeleporterLinker : ZoneEnterer
{
    public PlayerTeleportZone tpZone;


    public List<TeleporterLinker> nearbyTeleporters = new List<TeleporterLinker>();
    public UnityEngine.Events.UnityEvent NoTeleportersNearby, TeleporterNearby;
    private int nearbyTeleportersCount;
    public override void Enter(Collider other)
    {
        if (other.TryGetComponent<TeleporterLinker>(out TeleporterLinker tl))
        {
            AddNearbyTP(tl);
        }
    }

    public void AddNearbyTP(TeleporterLinker tl)
    {
        // Duplicates are kept, and each Remove takes out one entry, so the count stays equal to
        // the list length.
        nearbyTeleporters.Add(tl);
        if (nearbyTeleportersCount == 0)
        {
            TeleporterNearby.Invoke();
        }
        nearbyTeleportersCount++;
    }

    public override void Exit(Collider other)
    {
        if (other.TryGetComponent<TeleporterLinker>(out TeleporterLinker tl))
        {
            RemoveNearbyTP(tl);
        }
    }
    public void RemoveNearbyTP(TeleporterLinker tl)
    {
        // An exit for a linker that was never added is ignored, so the count can't go below zero.
        if (nearbyTeleporters.Remove(tl))
        {
            nearbyTeleportersCount--;
            if (nearbyTeleportersCount == 0)
            {
                NoTeleportersNearby.Invoke();
            }
        }
    }
}
