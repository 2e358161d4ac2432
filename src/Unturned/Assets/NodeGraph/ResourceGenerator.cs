/*
 * Server-only outpost feature that adds a cargo group of itemsPerDrop items to its outpost's cargo
 * dump every generationTime seconds and mirrors it to clients, keeping at most maxDrops groups
 * uncollected.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

public class ResourceGenerator : OutpostFeature
{
    private CargoDump dump;

    private float generationTimer;
    [SerializeField]
    private CargoParcel.CargoItem item;
    private int currentDrops;

    [SerializeField]
    private float generationTime = 600;

    [SerializeField]
    private int itemsPerDrop = 1;
    [SerializeField]
    private int maxDrops = 5;


    private void Awake()
    {
        transform.parent = CellManager.cellManager.transform;

        if (!NetworkServer.active)
        {
            enabled = false;
        }
    }

    // Start is called before the first frame update
    void Start()
    {
        // dpr is assigned by DeployPointRandomizer after instantiation, so the dump is read here
        // rather than in Awake.
        dump = dpr.cargoDump;
    }

    // Update is called once per frame
    void Update()
    {
        if (!NetworkServer.active)
        {
            return;
        }

        generationTimer = generationTimer + Time.deltaTime;

        // Only a drop resets the timer, so it keeps counting while at maxDrops, and a freed slot
        // is refilled on the next frame.
        if (generationTimer > generationTime && currentDrops < maxDrops)
        {
            GenerateCargo();

            generationTimer = 0;
        }
    }

    private void GenerateCargo()
    {
        int cargoID = CargoDump.rollingIdentifier;
        CargoDump.rollingIdentifier++;

        CargoDump.CargoGroupFancy cargo = new CargoDump.CargoGroupFancy(item, itemsPerDrop, cargoID);
        cargo.onCargoModified += ParcelTaken;
        currentDrops++;

        dump.AddCollection(cargoID, cargo, false);

        commands.cmds.RpcAddDump(dump.cd.location.x, dump.cd.location.y, dump.savedToIndex, cargoID, cargo);
    }

    private void ParcelTaken(CargoDump.CargoGroup cg)
	{
        // Unsubscribing once the group is empty stops a later modification from decrementing the
        // count twice.
        if (cg.IsEmpty())
		{
            currentDrops--;
            ((CargoDump.CargoGroupFancy)cg).onCargoModified = null;
		}
	}
}
