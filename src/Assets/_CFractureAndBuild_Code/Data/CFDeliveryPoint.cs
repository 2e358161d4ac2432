/*
 * While it has subscribers and ships in its cell, checks every collectionPeriod seconds which
 * client ships lie within dropOffRadius and invokes the subscribed callbacks for each one.
 * Subscribing activates the object, and dropping back to zero subscriptions deactivates it.
 * GetNote and DropOffParcel scan the local player's contract slots 0–3 for a delivery objective
 * aimed at this point whose resource matches the parcel carried by tool 9. GetNote sets the prompt
 * text, and DropOffParcel advances the objective, drops the tool and destroys the parcel. Awake
 * registers the point with its root CellData.
 */
using System.Collections.Generic;
using UnityEngine;

public class CFDeliveryPoint : CellFeature
{
    public delegate void nearbyDeliveryPoint(shipManager sm, CFDeliveryPoint dp);



    float dropOffRadius = 75f;
    float collectionPeriod = 6f;
    List<shipManager> ships = new List<shipManager>();

    public bool landshipAccessible;
    public bool watercraftAccessible = true;
    nearbyDeliveryPoint nearbyDeliveryPointEvent;
    /// <summary>
    /// The object stays active while this count is above zero.
    /// </summary>
    int subscribedDeliveries;

    public CargoDump cargoDump;

    public void SubscribeNearbyEvent(nearbyDeliveryPoint ndp)
    {
        subscribedDeliveries++;
        nearbyDeliveryPointEvent += ndp;
        gameObject.SetActive(true);

        // Setting t to the full period means the next FixedUpdate pushes it past the period and
        // checks at once.
        t = collectionPeriod;
    }

    public void UnsubscribeNearbyEvent(nearbyDeliveryPoint ndp)
    {
        subscribedDeliveries--;
        nearbyDeliveryPointEvent -= ndp;
        // Deactivation happens only when the count lands exactly on zero.
        if (subscribedDeliveries == 0)
            gameObject.SetActive(false);
    }

    protected override void Initialize()
    {
        base.Initialize();

        // Starting one second short of the period delays the first check by about one second.
        t = collectionPeriod - 1;
        // Squared for comparison with squared distance: 75 becomes 5625.
        dropOffRadius *= dropOffRadius;
    }

    public override void ShipEnteredCell(shipManager sm)
    {
        base.ShipEnteredCell(sm);

        ships.Add(sm);
    }

    public override void ShipExitedCell(shipManager sm)
    {
        base.ShipExitedCell(sm);

        ships.Remove(sm);
    }

#region File Contract
    public void GetNote()
    {
        playercontrol pc = playercontrol.localPC;

        Activatable a = pc.brain.activePart.GetComponent<Activatable>();
        // Defaults to the missing-parcel prompt and is overwritten only when a matching objective
        // is found.
        a.activateText = "Missing Required Parcel";

        // Only tool ID 9 is considered, and its InventoryCargo parcel type is what objectives are
        // matched against.
        if (pc.activeTool && pc.activeTool.toolID == 9)
        {
            InventoryCargo i = pc.activeTool.GetComponent<InventoryCargo>();
            // Slots 0 to 3 are scanned, and empty slots and non-delivery contracts are skipped.
            for(int c = 0; c < 4; c++)
            {
                Contracts.Contract cd = pc.inventory.GetContract(c);
                if (cd != null && cd.contractType == Contracts.Contract.ContractType.delivery)
                {
                    foreach(Contracts.Contract.Objective o in cd.objectives)
                    {
                        // A match needs this point as the objective's delivery point and the
                        // objective's resource equal to the parcel's cargo type cast to int.
                        if (((Contracts.Contract.ObjectiveDelivery)o).GetDeliveryPoint() == this && o.objectiveData.resource == (int)i.cargoParcel.cargoType)
                        {
                            a.activateText = "E: Drop Off Parcel";
                        }
                    }
                }
            }
        }
    }

    public void DropOffParcel()
    {
        playercontrol pc = playercontrol.localPC;
        if (pc.activeTool && pc.activeTool.toolID == 9)
        {
            InventoryCargo i = pc.activeTool.GetComponent<InventoryCargo>();

            for (int c = 0; c < 4; c++)
            {
                Contracts.Contract cd = pc.inventory.GetContract(c);
                if (cd != null && cd.contractType == Contracts.Contract.ContractType.delivery)
                {
                    foreach (Contracts.Contract.Objective o in cd.objectives)
                    {
                        if (((Contracts.Contract.ObjectiveDelivery)o).GetDeliveryPoint() == this && o.objectiveData.resource == (int)i.cargoParcel.cargoType)
                        {
                            // Progress is raised locally and sent through the command object with
                            // the same objective number and slot. Then the held tool is dropped
                            // and the parcel is destroyed by its ID.
                            o.IncreaseProgress(1, null);
                            pc.cmds.CmdIncreaseContractProgress(o.objectiveNumber, 1, c, null);
                            pc.inventory.QuickDropActiveTool(true);
                            pc.cmds.CmdDestroyParcel(i.cargoParcel.id);
                            // Returning after the first match means one parcel completes one step
                            // of one objective.
                            return;
                        }
                    }
                }
            }
        }
    }
#endregion //File spans across multiple functions, but they should all live together in the same region.

    protected override void Awake()
    {
        base.Awake();
        // Adds this point to the delivery point list on the root object's CellData.
        transform.root.GetComponent<CellData>().cfDeliveryPoints.Add(this);
    }

    void FixedUpdate()
    {
        // The non-short-circuit | evaluates both sides. Either no ships in the cell or no
        // subscribers skips the step.
        if (shipsInCell < 1 | subscribedDeliveries < 1)
            return;

        // Cleared every step, so a callback's abort stops only the current scan.
        abort = false;

        //Find active owned ships in range, if so mark it as collecting.
        t += Time.fixedDeltaTime;
        if (t > collectionPeriod)
        {
            t = 0;
            foreach (shipManager sc in ships)
            {
                if (sc && sc.isClient)
                {
                    v = transform.position - sc.transform.position;
                    d = Vector3.SqrMagnitude(v);
                    if (d < dropOffRadius)
                    {
                        // Every subscribed callback receives this ship and this point.
                        nearbyDeliveryPointEvent(sc, this);
                        // A callback that sets abort ends the scan, and the remaining ships wait
                        // for the next period.
                        if (abort)
                            return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Set by callbacks to stop the current scan early.
    /// </summary>
    [System.NonSerialized] public bool abort;

    float t;
    Vector3 v;
    float d;
}
