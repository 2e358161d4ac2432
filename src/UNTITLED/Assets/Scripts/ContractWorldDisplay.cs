/*
 * Shows a contract on a world-space sign. SetContract stores the record, expands it into typed
 * data for the display's own contract type, and writes short summaries into five text slots.
 * Accessor methods name the slots by role, and several roles share a slot depending on the type.
 * ContractBoard copies this display's contractType and difficulty into each new record before
 * calling SetContract.
 */
using UnityEngine;
using UnityEngine.UI;
using static Contracts;

public class ContractWorldDisplay : Activatable
{
    /// <summary>
    /// Picks the case in SetContract; the record's own contractType field is not consulted there.
    /// </summary>
    public Contract.ContractType contractType;
    public int difficulty = -1;
    /// <summary>
    /// Set only at runtime by SetContract and kept out of Unity serialization.
    /// </summary>
    [System.NonSerialized]
    public QuickContract contractData;
    /// <summary>
    /// Slot 0 holds size or rank, 1 location or resource, 2 reward amount or destination, 3 reward
    /// resource or cost, and 4 cost.
    /// </summary>
    public Text[] texts = new Text[5];

    public Text DeliverySize()
    {
        return texts[0];
    }

    public Text DeliveryLocation()
    {
        return texts[1];
    }

    public Text RewardSize()
    {
        return texts[2];
    }

    public Text Reward()
    {
        return texts[3];
    }

    public Text Cost()
    {
        return texts[4];
    }

    public Text HarvestResource()
    {
        return texts[1];
    }

    public Text QuarryRank()
    {
        return texts[0];
    }

    public Text QuarryLocation()
    {
        return texts[1];
    }

    public void SetContract(QuickContract contract)
    {
        contractData = contract;
        switch (contractType)
        {
            case Contract.ContractType.delivery:

                DeliveryContractData dcd = new DeliveryContractData();
                dcd.RollContract(contract);
                int n = dcd.deliveriesToMake;
                DeliverySize().text = dcd.requiredCargoPads.ToString();
                // More than one delivery shows a count such as "3 Locations"; otherwise it names
                // the first delivery's cell, which needs cargoDeliveries to be non-empty.
                if (n > 1)
                    DeliveryLocation().text = n.ToString() + " Locations";
                else
                    DeliveryLocation().text = CellManager.cellManager.GetCellData(dcd.cargoDeliveries[0].destination).cellName;
                RewardSize().text = dcd.rewardAmount.ToString();
                Reward().text = CargoParcel.GetCargoName(dcd.rewardResource);
                break;
            case Contract.ContractType.harvest:
                {
                    HarvestContractData d = new HarvestContractData();
                    d.RollContract(contract);
                    DeliverySize().text = d.deliverySize.ToString();
                    HarvestResource().text = CargoParcel.GetCargoName(d.deliveryResource);
                    RewardSize().text = d.rewardAmount.ToString();
                    Reward().text = CargoParcel.GetCargoName(d.rewardResource);
                    Cost().text = d.contractCost.ToString();
                }
                break;

            // Rescue and capture records are also rolled through HuntContractData, and the
            // location comes from its first enemy encounter.
            case Contract.ContractType.hunt:
            case Contract.ContractType.rescue:
            case Contract.ContractType.capture:
                {
                    HuntContractData hcd = new HuntContractData();
                    hcd.RollContract(contract);
                    // An empty slot array skips the writes, but the record is already stored.
                    if (texts.Length == 0)
                        break;
                    string s = null;
                    switch (contract.difficulty)
                    {
                        case 0:
                            s = "Rank D";
                            break;
                        case 1:
                            s = "Rank C";
                            break;
                        case 2:
                            s = "Rank B";
                            break;
                        case 3:
                            s = "Rank A";
                            break;
                    }
                    QuarryRank().text = s;
                    QuarryLocation().text = CellManager.cellManager.GetCellData(hcd.enemyEncounters[0].destination).cellName;
                    RewardSize().text = hcd.rewardAmount.ToString();
                    Reward().text = CargoParcel.GetCargoName(hcd.rewardResource);
                    break;
                }
            case Contract.ContractType.smuggling:
                {
                    SmugglingContractData scd = new SmugglingContractData();
                    scd.RollContract(contract);
                    if (texts.Length == 0)
                        break;

                    // Smuggling indexes the slots directly, putting the destination in slot 2 and
                    // the cost in slot 3 instead of reward roles; no reward is shown.
                    texts[0].text = scd.pickupSize.ToString();
                    texts[1].text = CargoParcel.GetCargoName(scd.pickupResource);
                    texts[2].text = CellManager.cellManager.GetCellData(scd.destination).cellName;
                    texts[3].text = scd.contractCost.ToString();
                    break;
                }
        }
    }
}
