/*
 * Fills each assigned world contract display with a newly seeded contract stamped with this
 * board's cell. Taking a contract goes to the fortress when one is set; otherwise it goes to the
 * shared contract service, whose replacement record is then shown. Each frame, the canvas is shown
 * only while the ship's quality level is 0.
 */
using UnityEngine;
using static Contracts;

public class ContractBoard : MonoBehaviour
{
    [SerializeField] private ContractWorldDisplay[] contractDisplays;
    private shipManager sm;
    [SerializeField] GameObject canvas;
    public Fortress fort;
    [SerializeField]
    public Vector2Int cell = Vector2Int.zero;
    /// <summary>
    /// Last quality level applied; -1 makes the first Update normally see a change and set the
    /// canvas state.
    /// </summary>
    int q = -1;

    // Start is called before the first frame update
    void Start()
    {
        RollContracts();
        sm = transform.root.GetComponent<shipManager>();
        if (!sm)
        {
            // Without a ship manager on the root, Update would dereference null, so the component
            // turns itself off.
            enabled = false;
        }
    }

    // Update is called once per frame
    void Update()
    {
        if (q != sm.qualityLevel)
        {
            q = sm.qualityLevel;
            canvas.SetActive(q == 0);
        }
    }

    public void RollContracts()
    {
        if (!QuestManager.qm) return;
        foreach (ContractWorldDisplay cwd in contractDisplays)
        {
            QuickContract c = new QuickContract
            {
                seed = UnityEngine.Random.Range(int.MinValue, int.MaxValue),
                difficulty = cwd.difficulty,
                contractType = (int)cwd.contractType,
                givenByX = (ushort)cell.x,
                givenByY = (ushort)cell.y
            };

            cwd.SetContract(c);
        }
    }

    public void TakeContract(ContractWorldDisplay cwd)
    {
        if (fort)
        {
            fort.TakeContract(cwd);
            return;
        }

        QuickContract newContract;
        if (Contracts.TakeContract(cwd.contractData, transform, out newContract))
            cwd.SetContract(newContract);
    }

    private bool ShipNearby(Transform t)
    {
        if ((transform.position - t.position).magnitude < 100f)
            return true;
        return false;
    }
}
