/*
 * Keeps one scene-wide instance holding prefab references and designer-set cargo tables, and
 * answers lookups against them. These cover stockpile caps, cost deductions, parcel contents,
 * random cargo picks, and ship mass and cost totals worked out from a save's object IDs.
 */
using UnityEngine;
public class buildPrefabs : MonoBehaviour
{
    //process and stnroe links to prefabs
    public static buildPrefabs bpf;

    public GameObject[] prefabs;

    [SerializeField]
    private int[] resourceStockpileCaps;

    [SerializeField]
    private int[] resourceCostDeductions;

    [SerializeField]
    private CargoParcel.CargoItem[] deliverableCargo;

    [SerializeField]
    private CargoParcel.CargoItem[] rewardCargo;

    [SerializeField]
    private CargoParcel.CargoItem[] cargoShipCargo;

    [SerializeField]
    private CargoParcel.CargoItem[] smugglingCargo;

    /// <summary>
    /// The first instance becomes bpf; any later instance destroys its own GameObject.
    /// </summary>
    public void Awake()
    {
        if(bpf == null)
        {
            bpf = this;
        } else
        {
            Destroy(gameObject);
        }
    }

    public int ClampStockpileValue(int v, int cargo)
    {
        // cargo indexes the caps table; the value is clamped to between 0 and that cargo's cap.
        return Mathf.Clamp(v, 0, resourceStockpileCaps[cargo]);
    }

    public int GetCostDeduction(CargoParcel.CargoItem cargo)
    {
        return GetCostDeduction((int)cargo);
    }

    public int GetCostDeduction(int cargo)
    {
        // Cargo indices past the end of the deductions table get no deduction.
        if (cargo >= resourceCostDeductions.Length)
        {
            return 0;
        }
        return resourceCostDeductions[cargo];
    }

    public int UnboxParcel(CargoParcel.CargoItem cargo, out int resource)
    {
        return UnboxParcel((int)cargo, out resource);
    }

    public int UnboxParcel(int cargo, out int resource)
    {
        // A negative cargo index unboxes to resource 0 with capacity 0.
        if(cargo < 0)
        {
            resource = 0;
            return 0;
        }
        resource = (int)CargoParcel.allCargoDatas.cargoDatas[cargo].givesResource;
        return CargoParcel.allCargoDatas.cargoDatas[cargo].capacity;
    }

    public int GetRandomSmugglingCargo(System.Random r)
    {
        return (int)smugglingCargo[r.Next(smugglingCargo.Length)];
    }

    public int GetRandomShipCargo(System.Random r)
    {
        return (int)cargoShipCargo[r.Next(cargoShipCargo.Length)];
    }

    public CargoParcel.CargoItem GetRandomShipCargo()
    {
        // Random.Range with int arguments excludes the upper bound, so every index of the table
        // can be picked.
        return cargoShipCargo[Random.Range(0, cargoShipCargo.Length)];
    }

    public int GetRandomDeliverable()
    {
        return (int)deliverableCargo[Random.Range(0, deliverableCargo.Length)];
    }

    public int GetRandomDeliverable(System.Random r)
    {
        return (int)deliverableCargo[r.Next(deliverableCargo.Length)];
    }

    public int GetRandomDeliverable(System.Random r, int exceptResource)
    {
        // Keeps drawing until the pick differs from exceptResource.
        int rand = r.Next(deliverableCargo.Length);
        while ((int)deliverableCargo[rand] == exceptResource)
        {
            rand = r.Next(deliverableCargo.Length);
        }
        return (int)deliverableCargo[rand];
    }

    public int GetRandomReward()
    {
        return (int)rewardCargo[Random.Range(0, rewardCargo.Length)];
    }

    public int GetRandomReward(System.Random r)
    {
        return (int)rewardCargo[r.Next(rewardCargo.Length)];
    }

    public int GetRandomReward(System.Random r, int exceptResource)
    {
        // Keeps drawing until the pick differs from exceptResource.
        int rand = r.Next(rewardCargo.Length);
        while ((int)rewardCargo[rand] == exceptResource)
        {
            rand = r.Next(rewardCargo.Length);
        }
        return (int)rewardCargo[rand];
    }

    public int GetDeliveryCost(int r)
    {
        return CargoParcel.allCargoDatas.cargoDatas[r].goldValue;
    }

    public float GetMassFromSave(SaveData3 ship)
    {
        float ms = 0;
        // Each objID is an index into prefabs; the masses of each prefab's cubeProps are summed.
        foreach(int i in ship.objID)
        {
            ms += prefabs[i].GetComponent<cubeProps>().mass;
        }
        return ms;
    }

    public int[] GetShipCostFromSave(SaveData3 ship)
    {
        int[] ret = new int[CargoParcel.allCargoDatas.acquireableCargoCount];
        int c;
        foreach (int i in ship.objID)
        {
            // Every part adds its cost into the per-cargo totals.
            prefabs[i].GetComponent<cubeProps>().partCost.AddToTotal(ret);
        }
        for (int i = 0; i < ret.Length; i++)
        {
            c = (int)CargoItemExtensions.TransformIndexToCargo(i);
            // Each total is reduced by the deduction for the cargo mapped from its index, with a
            // floor of 0. For example, a total of 50 with a deduction of 80 gives 0.
            ret[i] = Mathf.Clamp(ret[i] - GetCostDeduction(c), 0, int.MaxValue);
        }
        return ret;
    }
}
