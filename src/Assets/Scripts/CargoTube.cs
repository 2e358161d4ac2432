/*
 * Links cargo pads on a ship into a network of tubes. Once the ship is finalized, each tube
 * records the tubes on neighbouring parts whose centres lie within about 1.41 units of its own.
 * GetNetworkEndPoints walks that graph to collect every reachable pad, and the interaction methods
 * and prompt work over that set. When the part is disabled, the tube removes itself from its
 * neighbours' lists and adds itself back on rebuild, using a snapshot taken at finalization.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class CargoTube : MonoBehaviour
{
    [SerializeField]
    private shipPart sp;

    [SerializeField]
    private CargoPad linkedPad;

    public Vector3 center;

    [SerializeField]
    private bool receiver;

    [NonSerialized]
    public List<CargoTube> neighboringTubes = new List<CargoTube>();

    [NonSerialized]
    private List<CargoTube> originalNeighboringTubes = new List<CargoTube>();

    /// <summary>
    /// The neighbour search is deferred to ship finalization, which is subscribed once the part
    /// initializes, so that all parts exist when it runs.
    /// </summary>
    private void Awake()
    {
        sp.initialize += InitPart;
        sp.SubscribeDisableRebuild(TubeDestroyed, ReinstateSelf);
    }

    private void InitPart()
    {
        sp.sm.SubscribeFinalize(ShipFinalized);
    }

    /// <summary>
    /// Taking a parcel out has priority: only if no pad gives one, and the player is holding an
    /// InventoryCargo tool, does it try to store it in the first pad that accepts.
    /// </summary>
    public void Activate(playercontrol activator)
    {
        List<CargoPad> connectedEndPoints = GetNetworkEndPoints();
        foreach (CargoPad cp in connectedEndPoints)
        {
            if (activator && activator.inventory.CanPickUpTool(9) && cp.GiveCargoToPlayer(activator))
            {
                return;
            }
        }
        foreach (CargoPad cp in connectedEndPoints)
        {
            if (activator && activator.activeTool && activator.activeTool.GetComponent<InventoryCargo>() && cp.TakeCargoFromPlayer(activator))
            {
                return;
            }
        }
    }

    /// <summary>
    /// Deposits into the first pad, in network order, that accepts.
    /// </summary>
    public void ActivateAbort(playercontrol pc)
    {
        List<CargoPad> connectedEndPoints = GetNetworkEndPoints();
        foreach (CargoPad cp in connectedEndPoints)
        {
            if (cp.Deposit(pc))
            {
                return;
            }
        }
    }

    /// <summary>
    /// Removes this tube from the lists of its neighbours, so searches that start elsewhere no
    /// longer pass through it; its own list is left unchanged.
    /// </summary>
    private void TubeDestroyed()
    {
        foreach (CargoTube t in originalNeighboringTubes)
        {
            t.neighboringTubes.Remove(this);
        }
    }

    private void ReinstateSelf()
    {
        foreach (CargoTube t in originalNeighboringTubes)
        {
            t.neighboringTubes.Add(this);
        }
    }

    public void GetNote(Activatable a)
    {
        a.activateText = GetActivationString();
    }

    /// <summary>
    /// With two pads of capacity 4 and 2 holding 3 parcels in total, the first line reads "Cargo
    /// Pad Capacity: 3/6"; a total capacity of 0 returns the no-pads text instead.
    /// </summary>
    private string GetActivationString()
    {
        playercontrol playerTarget = playercontrol.localPC;
        bool hasCargo = playerTarget.activeTool && playerTarget.activeTool.GetComponent<InventoryCargo>();
        int storedCargoCount = 0;
        int totalCargoCapacity = 0;
        string fullString;
        foreach (CargoPad cp in GetNetworkEndPoints())
        {
            totalCargoCapacity += cp.GetCapacity();
            storedCargoCount += cp.GetCargoCount();
        }

        if (totalCargoCapacity == 0)
        {
            return "No Attached Cargo Pads";
        }
        fullString = "Cargo Pad Capacity: " + storedCargoCount + "/" + (totalCargoCapacity) + "\n";

        if (hasCargo)
        {
            if (storedCargoCount < totalCargoCapacity)
            {
                if (storedCargoCount > 0 && playerTarget.inventory.CanPickUpTool(9))
                {
                    fullString += "E: Store Cargo Parcel\nHold E: Take Cargo Parcel";
                }
                else if (storedCargoCount < totalCargoCapacity)
                {
                    fullString += "E: Store Cargo Parcel";
                }
            }
            else if (storedCargoCount > 0 && playerTarget.inventory.CanPickUpTool(9))
            {
                fullString += "Hold E: Take Cargo Parcel";
            }
        }
        else
        {
            if (storedCargoCount > 0 && playerTarget.inventory.CanPickUpTool(9))
            {
                fullString += "Hold E: Take Parcel";
            }
        }
        return fullString;
    }

    /// <summary>
    /// Compares centres in the frame of each part's local transform: the stored offset is rotated,
    /// then the local position is added. Each part may contribute several tubes.
    /// </summary>
    private void ShipFinalized()
    {
        shipProps sm = sp.sm.sProps;
        Vector3 center = transform.localRotation * this.center + transform.localPosition;
        foreach (int i in sp.props.neighbors)
        {
            CargoTube[] parts = sm.parts[i].GetComponents<CargoTube>();
            foreach (CargoTube ct in parts)
            {
                Vector3 ctCen = ct.transform.localRotation * ct.center + ct.transform.localPosition;
                if ((center - ctCen).sqrMagnitude < 2)
                {
                    neighboringTubes.Add(ct);
                }
            }
        }
        // Snapshot used by TubeDestroyed and ReinstateSelf, which edit only the neighbours' lists.
        originalNeighboringTubes.AddRange(neighboringTubes);
    }

    /// <summary>
    /// Breadth-first search that visits each tube once, because of the evaluated set, so loops in
    /// the network still terminate. Pads are listed nearest layer first; a pad linked by two tubes
    /// appears once per tube.
    /// </summary>
    public List<CargoPad> GetNetworkEndPoints()
    {
        //Look for cargo pad endpoints.
        var connectedEndPoints = new List<CargoPad>();
        HashSet<CargoTube> evaluated = new HashSet<CargoTube> { this };
        List<CargoTube> next = new List<CargoTube>{ this };
        int nextCount = 1;
        if (linkedPad)
        {
            connectedEndPoints.Add(linkedPad);
        }
        List<CargoTube> toEvaluate = new List<CargoTube>();
        // Stops when a layer finds no unvisited tubes.
        while (nextCount != 0)
        {
            nextCount = 0;
            foreach (CargoTube ct in next)
            {
                foreach (CargoTube ctn in ct.neighboringTubes)
                {
                    if (evaluated.Add(ctn))
                    {
                        nextCount++;
                        toEvaluate.Add(ctn);
                        if (ctn.linkedPad)
                        {
                            connectedEndPoints.Add(ctn.linkedPad);
                        }
                    }
                }
            }
            next = toEvaluate;
            toEvaluate = new List<CargoTube>();
        }
        return connectedEndPoints;
    }
}
