/*
 * Supplies a board of randomly rolled contracts tied to a map cell, and opens the HUD menus that
 * show them. Each slot wraps a contract with a selected flag and time. Taking a contract only
 * marks it, and GetContracts rolls a fresh one into that slot once its selection age reaches 300
 * in match time. Local boards roll on the first open after the player changes cells.
 * Server-managed boards roll once on the server in Awake, and their open methods ask the server
 * for the list, which SetContracts later stores. Types are drawn from possibleContractTypes, which
 * a random set replaces in Start with a list seeded by the cell.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Events;

public class ContractProvider : MonoBehaviour
{
    [SerializeField]Contracts.Contract.ContractType[] possibleContractTypes = new Contracts.Contract.ContractType[1];
    public bool randomContractSet;
    public bool independentBoard;
    [SerializeField] int minDifficulty;
    [SerializeField] int maxDifficulty = 3;

    public bool serverManagedContracts;

    public DeployPointRandomizer linkedDeployPoint;

    public class AvailableContract
    {
        /// <summary>
        /// Starts far in the past, so an unselected slot never looks recently taken.
        /// </summary>
        public float selectedAt = -10000;
        [System.NonSerialized] public Contracts.QuickContract contractData;
        public bool hideOnSelect;

        private bool selected;
        public void SelectContract()
        {
            selected = true;
            selectedAt = GMData.GMDataScript.matchTime;
        }

        public bool IsAvailable()
        {
            return !selected;
        }

        public void ClearSelected()
        {
            selected = false;
        }
    }

    public AvailableContract[] availableContracts = new AvailableContract[0];
    /// <summary>
    /// True at start, so the first local open always rolls.
    /// </summary>
    private bool rerollNextOpen = true;

    public int contractCount;

    Vector2Int cell;

    bool seedSet;
    int seed;

    public CargoDump cargoDump;

    public CFDeliveryPoint deliveryPoint;

    [System.NonSerialized] public CellData cd;
    /// <summary>
    /// Stays -1 until set from outside; it is copied into every rolled contract as providerIndex.
    /// </summary>
    [System.NonSerialized] public int savedToIndex = -1;

    [SerializeField] public bool factionProvider;
    [SerializeField] public bool providesExtraction;

    public int GetIndex()
    {
        return savedToIndex;
    }

    public void ForceSeed(int x)
    {
        seed = x;
        seedSet = true;
    }

    private void Awake()
    {
        // Board-bound providers register with the CellData on their root object and take its
        // location as their cell.
        if (!independentBoard)
        {
            cd = transform.root.GetComponent<CellData>();
            cell = cd.location;
            cd.RegisterContractProvider(this);
        }

        if (NetworkServer.active & serverManagedContracts)
        {
            RollContracts(true);
        }
    }

    void Start()
    {
        if (!independentBoard)
        {
            cell = CellManager.cellManager.GetCellOfPosition(transform.position);
            CellManager.cellManager.CellSwapEventHandler += PlayerEnteredCell;
        }

        if (randomContractSet)
        {
            // Saving and later restoring Random.state lets the seeded draws below repeat for each
            // cell without disturbing the random sequence used elsewhere.
            Random.State state = Random.state;

            if(!seedSet)
            {
                // Without a forced seed the cell's hash is used, so the same cell always gets the
                // same type set.
                seed = cell.GetHashCode();
            }

            Random.InitState(seed);
            possibleContractTypes = new Contracts.Contract.ContractType[4];
            possibleContractTypes[0] = Contracts.RandomContractType();
            // Slot 1 repeats slot 0, so the first drawn type is picked with twice the chance of
            // each other type, 2 in 4 when all differ.
            possibleContractTypes[1] = possibleContractTypes[0];
            possibleContractTypes[2] = Contracts.RandomContractType();
            possibleContractTypes[3] = Contracts.RandomContractType();

            Random.state = state;
        }
    }

    public void AskForContracts()
    {
        playercontrol.localPC.cmds.RequestProviderContracts(this);
    }


    void PlayerEnteredCell(Vector2Int newCell)
    {
        rerollNextOpen = true;
    }

    public void RollContracts(bool force = false)
    {
        // Without a QuestManager nothing is rolled unless forced, which the server path in Awake
        // uses.
        if (!QuestManager.qm & !force)
        {
            return;
        }

        // Replaces the whole board and drops any selected state; its length follows contractCount.
        availableContracts = new AvailableContract[contractCount];
        for (int i = 0; i < contractCount; i++)
        {
            // Random.Range with ints excludes the upper bound, hence the +1. With bounds 0 and 3
            // the difficulty runs from 0 to 3.
            int difficulty = Random.Range(minDifficulty, maxDifficulty + 1);
            int treatyIndex = Random.Range(0, possibleContractTypes.Length);
            // The drawn index is turned into the enum value stored in the contract.
            treatyIndex = (int)possibleContractTypes[treatyIndex];
            Contracts.QuickContract qc = new Contracts.QuickContract() { seed = Random.Range(int.MinValue, int.MaxValue), difficulty = difficulty, contractType = treatyIndex, givenByX = (ushort)cell.x, givenByY = (ushort)cell.y, providerIndex = savedToIndex};
            availableContracts[i] = new AvailableContract() { contractData = qc, hideOnSelect = serverManagedContracts };
        }
    }

    public void OpenRedeploySelector()
    {
        UI_HUDManager.HUDCanvas.OpenRedeploySelector(this);
    }

    public void OpenContractSelector()
    {
        //independent contract providers still need to open with the correct contracts
        if (independentBoard)
        {
            Vector2Int newCell = CellManager.cellManager.GetCellOfPosition(transform.position);
            // Independent boards can move, so each open rechecks the cell, and a change forces a
            // reroll.
            if (newCell != cell)
            {
                rerollNextOpen = true;
                cell = newCell;
            }
        }


        // Server-managed boards request their list instead of rolling; the selector opens at once
        // either way.
        if (serverManagedContracts)
        {
            AskForContracts();
        }
        else
        {
            if (rerollNextOpen)
            {
                rerollNextOpen = false;
                RollContracts();
            }
        }
        UI_HUDManager.HUDCanvas.OpenContractSelector(this);
    }


    public void OpenDeathmatchUI()
    {
        UI_HUDManager.HUDCanvas.OpenDeathmatch();
    }

    public void OpenResupplySelector()
    {
        UI_HUDManager.HUDCanvas.OpenResupplySelector(this);
    }

    public void OpenFactionFactoryMenu()
    {
        if (serverManagedContracts)
        {
            AskForContracts();
        }
        else
        {
            if (rerollNextOpen)
            {
                rerollNextOpen = false;
                RollContracts();
            }
        }
        UI_HUDManager.HUDCanvas.OpenFactionFactoryMenu(this);
    }

    public void OpenFactionBunkerMenu()
    {
        if (serverManagedContracts)
        {
            AskForContracts();
        }
        else
        {
            if (rerollNextOpen)
            {
                rerollNextOpen = false;
                RollContracts();
            }
        }
        UI_HUDManager.HUDCanvas.OpenFactionBunkerMenu(this);
    }

    public void OpenListeningPostMenu()
    {
        if (serverManagedContracts)
        {
            AskForContracts();
        }
        else
        {
            if (rerollNextOpen)
            {
                rerollNextOpen = false;
                RollContracts();
            }
        }
        UI_HUDManager.HUDCanvas.OpenListeningPostMenu(this);
    }



    /// <summary>
    /// Builds the list a given player may see: available contracts as they are, and selected ones
    /// only once they have been rerolled.
    /// </summary>
    public Contracts.QuickContract[] GetContracts(playerHP php)
    {
        List<Contracts.QuickContract> contracts = new List<Contracts.QuickContract>();
        AvailableContract ac;
        if(factionProvider)
        {
            GMData.GameTeamData gd = GMData.GMDataScript.teamData[php.team];

            bool emergency = false;
            // A clan that controls no factories is in an emergency and may use any faction board.
            if(gd.clanData != null && gd.clanData.factoriesControlled == 0)
            {
                emergency = true;
            }

            // Otherwise, a faction board in a cell mainly influenced by another faction gives an
            // empty list.
            if (cd.mainInfluencer != null && cd.mainInfluencer.factionID != gd.clanID && !emergency)
            {
                return contracts.ToArray();
            }
        }

        for(int i = 0; i < contractCount; i++)
        {
            //different cells may have different amount of contracts in a save
            //old ones stay with the old cell
            //do nothing with new contract slots
            //full refresh of everything, if you have a reinforcements slot, then go to a cell and come back you'll have gone through a refresh. You can stay on a cell that is permanently affecterd by reinforcements to hang onto the contract
            if (i >= availableContracts.Length) break;
            ac = availableContracts[i];

            if(ac.IsAvailable())
            {
                contracts.Add(ac.contractData);
            }
            else
            {
                // A negative age covers match time dropping below the selection time, and either
                // case rerolls. Example: a contract taken at 100 has an age of 350 at 450, so the
                // slot gets a new contract.
                float selectionAge = GMData.GMDataScript.matchTime - ac.selectedAt;
                if(selectionAge >= 300 | selectionAge < 0)
                {
                    int difficulty = Random.Range(minDifficulty, maxDifficulty + 1);
                    int treatyIndex = Random.Range(0, possibleContractTypes.Length);
                    treatyIndex = (int)possibleContractTypes[treatyIndex];
                    Contracts.QuickContract qc = new Contracts.QuickContract() { seed = Random.Range(int.MinValue, int.MaxValue), difficulty = difficulty, contractType = treatyIndex, givenByX = (ushort)cell.x, givenByY = (ushort)cell.y, providerIndex = savedToIndex };
                    availableContracts[i] = new AvailableContract() { contractData = qc, hideOnSelect = serverManagedContracts };

                    ac.ClearSelected();
                    contracts.Add(qc);
                }
            }
        }

        return contracts.ToArray();
    }

    /// <summary>
    /// Stores a list received from elsewhere and marks each contract to hide on selection; does
    /// nothing without a QuestManager.
    /// </summary>
    public void SetContracts(Contracts.QuickContract[] contracts)
    {
        if(!QuestManager.qm)
        {
            return;
        }
        //new Contracts generated in local world
        availableContracts = new AvailableContract[contracts.Length];
        for (int i = 0; i < contracts.Length; i++)
        {
            availableContracts[i] = new AvailableContract() { contractData = contracts[i], hideOnSelect = true};
        }
    }

    /// <summary>
    /// Marks the first available matching contract as taken and returns true. Returns false when
    /// none matches or the match is already taken, so the same contract cannot be claimed twice.
    /// </summary>
    public bool RemoveContract(Contracts.QuickContract qc)
    {
        foreach(AvailableContract ac in availableContracts)
        {
            if (ac.contractData.Equals(qc) & ac.IsAvailable())
            {
                ac.SelectContract();
                return true;
                //don't remove it entirely, just unavailable, may be able to respawn later.
                //old contracts will still be only a savefile away instead of deleted
            }
        }
        return false;
    }
}
