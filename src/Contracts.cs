/*
 * Turns a compact, seeded offer (QuickContract) into a playable contract, decides whether the
 * local captain may accept it, and tracks it until it is paid out or failed. TakeContract runs on
 * the accepting client: it rolls the offer to check gold, cargo room and ship distance, then sends
 * CmdRequestContract. CreateContract picks the ContractData subclass for the type; its
 * RollContract replays the seed through System.Random and its BuildContract produces a Contract
 * holding Objectives. Objectives start through Contract.AdvanceStage and gain progress through
 * SetProgress or IncreaseProgress; reaching their goal calls CompleteStage, which leads to
 * CompleteContract, SplitContractReward and reputation. Every roll reseeds from QuickContract.seed
 * and draws in a fixed order, so rolling the same offer repeats the same random sequence, and
 * reordering draws changes what an existing seed produces.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;
using TMPro;
using Steamworks;

/// <summary>
/// Holds the contract helpers and the nested contract data, contract and objective types. The class
/// has no fields of its own; the state it works on lives in the CellManager, GMData and
/// QuestManager singletons.
/// </summary>
public static class Contracts
{
    /// <summary>
    /// Picks a random cell around homeCell whose offset lies in a square ring. Both offsets run
    /// from -max to max, and a cell is skipped only when both |i| and |j| are below min. With min 3
    /// and max 4 this leaves the 81 cells of the 9x9 square minus the inner 5x5, so 56 candidates.
    /// Candidates are then kept only if they are on the map and hold at least one delivery point.
    /// One value is drawn from r only when a candidate exists; otherwise Vector2Int.one is returned
    /// without touching r. Whether a candidate exists therefore changes which values later draws of
    /// the same seed receive.
    /// </summary>
    static Vector2Int GetDestinationWithinRange(Vector2Int homeCell, int min, int max, System.Random r)
    {
        List<Vector2Int> goodCells = new List<Vector2Int>();
        // One vector is reused for every offset: the outer loop writes x and the inner loop writes
        // y.
        Vector2Int checkCell = Vector2Int.zero;
        int count = 0;
        for (int i = -max; i <= max; i ++)
        {
            checkCell.x = i;
            for (int j = -max; j <= max; j ++)
            {
                checkCell.y = j;
                // Ring test: with min 3, offset (2,3) is kept because |j| reaches min, while (2,2)
                // is skipped because both parts are below it.
                if (Mathf.Abs(i) < min & Mathf.Abs(j) < min)
                {
                    continue;
                }
                // CellOnMap is tested before GetCellData, so offsets that hang over the map edge
                // are never looked up.
                if (!CellManager.CellOnMap(homeCell + checkCell))
                {
                    continue;
                }
                CellData cell = CellManager.cellManager.GetCellData(homeCell + checkCell);
                // Only cells that can receive cargo count. goodCells stores the cell's own
                // location, and that location is what the caller receives.
                if (cell.cfDeliveryPoints.Count > 0)
                {
                    goodCells.Add(cell.location);
                    count++;
                }

            }
        }
        if (count > 0)
        {
            // count equals goodCells.Count at this point, so r.Next(count) yields a valid index
            // from 0 to count - 1.
            return goodCells[r.Next(count)];
        }
        return Vector2Int.one;
    }


    /// <summary>
    /// Runs the same ring scan and the same filters as GetDestinationWithinRange but draws no
    /// random value, so an area can be tested without disturbing a seeded sequence. It returns true
    /// when the scan found at least one on-map cell with a delivery point. For the same arguments
    /// and map, a true result means GetDestinationWithinRange will not fall back to Vector2Int.one.
    /// </summary>
    public static bool IsThereADestinationWithinRange(Vector2Int homeCell, int min, int max)
    {
        List<Vector2Int> goodCells = new List<Vector2Int>();
        Vector2Int checkCell = Vector2Int.zero;
        int count = 0;
        for (int i = -max; i <= max; i++)
        {
            checkCell.x = i;
            for (int j = -max; j <= max; j++)
            {
                checkCell.y = j;
                if (Mathf.Abs(i) < min & Mathf.Abs(j) < min)
                {
                    continue;
                }
                if (!CellManager.CellOnMap(homeCell + checkCell))
                {
                    continue;
                }
                CellData cell = CellManager.cellManager.GetCellData(homeCell + checkCell);
                if (cell.cfDeliveryPoints.Count > 0)
                {
                    goodCells.Add(cell.location);
                    count++;
                }

            }
        }
        if (count > 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Chooses one of six types with Unity's shared random generator rather than a seeded one, so
    /// results differ between calls and machines. universal, refining and lastEntry are never
    /// returned here. Range with int bounds excludes the upper bound, so the index runs from 0 to
    /// 5.
    /// </summary>
    public static Contract.ContractType RandomContractType()
    {
        Contract.ContractType[] l = new Contract.ContractType[]
        {
            Contract.ContractType.delivery,
            Contract.ContractType.hunt,
            Contract.ContractType.harvest,
            Contract.ContractType.smuggling,
            Contract.ContractType.rescue,
            Contract.ContractType.capture
        };
        return l[UnityEngine.Random.Range(0, l.Length)];
    }

    /// <summary>
    /// Pays a finished contract's reward to the living members of a team, in expedition mode only;
    /// any other mode returns at once. The captain is the first living player flagged isCaptain or,
    /// when none is flagged, the first non-null living player. The share weights are read from that
    /// captain's captainShares and crewShares. Each non-captain receives toDistribute times
    /// crewShares, and the captain receives whatever is left, which also absorbs the remainder of
    /// integer division.
    /// </summary>
    public static void SplitContractReward(Contract c, int team)
    {
        if (GMData.GMDataScript.GameMode != GameModesData.GameModes.expedition)
        {
            return;
        }
        playercontrol captain = null;
        // First pass: remember the first valid player as a fallback, then stop at the flagged
        // captain so no later player can replace it.
        foreach(playerHP playerHP in GMData.GMDataScript.teamData[team].livingPlayers)
        {
            if (playerHP)
            {
                if (captain == null)
                {
                    captain = playerHP.pc;
                }
                if (playerHP.isCaptain)
                {
                    captain = playerHP.pc;
                    break;
                }
            }
        }
        // With no valid living player there is nobody to pay, so the reward is dropped after a log
        // message.
        if (!captain)
        {
            Debug.Log("Split reward with no captain");
            return;
        }
        // reward is the resource kind as an int; amount is the quantity that will be divided among
        // the players.
        int reward = (int)c.reward.resource;
        int amount = c.reward.cost;
        // A team whose clan holds the giver cell earns half again. 1000 becomes 1000 * 3 / 2 =
        // 1500; multiplying before dividing keeps integer precision.
        if (c.DoesTeamControlSource()) 
        { 
            amount = amount * 3 / 2; 
        }
        int shares = 0;

        // Both share weights come from the captain's component and apply to the whole team, not
        // from each player's own settings.
        int captainShares = captain.cmds.lpm.captainShares;
        int crewShares = captain.cmds.lpm.crewShares;

        // Second pass totals the shares: each flagged captain adds captainShares and every other
        // valid player adds crewShares. If the captain was only the fallback and not flagged,
        // every player, including that one, counts as crew here.
        foreach (playerHP playerHP in GMData.GMDataScript.teamData[team].livingPlayers)
        {
            if (!playerHP)
            {
                continue;
            }
            if (playerHP.isCaptain)
            {
                shares += captainShares;
            }
            else
            {
                shares += crewShares;
            }
        }
        // Guards the division below when both share weights are zero.
        if (shares == 0)
        {
            shares = 1;
        }
        // Worked example: amount 1001, captainShares 2, crewShares 1, one captain and two crew.
        // shares = 2 + 1 + 1 = 4 and toDistribute = 1001 / 4 = 250. Each crew member gets 250 * 1
        // = 250, and the captain gets 1001 - 500 = 501.
        int toDistribute = amount / shares;
        foreach (playerHP playerHP in GMData.GMDataScript.teamData[team].livingPlayers)
        {
            if (!playerHP)
            {
                continue;
            }
            // The captain is recognised by GameObject and skipped. Every crew payout is subtracted
            // from amount, so the captain's later payout is the exact remainder.
            if (playerHP.gameObject != captain.gameObject)
            {
                // The RPC goes only to that player's own client, carrying the resource kind and
                // that player's quantity.
                playerHP.pc.cmds.onlyThisUser.RpcSendContractReward(reward, toDistribute * crewShares, 0);
                amount -= toDistribute * crewShares;
            }
        }
        // The captain is paid last, after amount has been reduced by every crew payout.
        captain.cmds.onlyThisUser.RpcSendContractReward(reward, amount, 0);
    }


    /// <summary>
    /// Rolls and builds the concrete Contract for an offer on behalf of team td. Each branch
    /// creates a fresh data object, replays the seed with RollContract and then calls
    /// BuildContract, so the same offer rolls to the same data each time. A type with no branch,
    /// such as universal, leaves the result null, and callers receive that null.
    /// </summary>
    public static Contract CreateContract(QuickContract baseContract, GMData.GameTeamData td)
    {
        Contract contract = null;
        switch (baseContract.contractType)
        {
            // The offer stores its type as an int, so each case casts the enum value to int for
            // the comparison.
            case (int)Contract.ContractType.delivery:
                {
                    DeliveryContractData dcd = new DeliveryContractData();
                    dcd.RollContract(baseContract);
                    contract = dcd.BuildContract(td);
                }
                break;
            case (int)Contract.ContractType.hunt:
                {
                    HuntContractData hcd = new HuntContractData();
                    hcd.RollContract(baseContract);
                    contract = hcd.BuildContract(td);
                }
                break;
            case (int)Contract.ContractType.harvest:
                {
                    HarvestContractData hcd = new HarvestContractData();
                    hcd.RollContract(baseContract);
                    contract = hcd.BuildContract(td);
                }
                break;
            case (int)Contract.ContractType.smuggling:
                {
                    SmugglingContractData hcd = new SmugglingContractData();
                    hcd.RollContract(baseContract);
                    contract = hcd.BuildContract(td);
                }
                break;
            case (int)Contract.ContractType.rescue:
                {
                    RescueContractData hcd = new RescueContractData();
                    hcd.RollContract(baseContract);
                    contract = hcd.BuildContract(td);
                }
                break;
            case (int)Contract.ContractType.capture:
                {
                    CaptureContractData hcd = new CaptureContractData();
                    hcd.RollContract(baseContract);
                    contract = hcd.BuildContract(td);
                }
                break;
            case (int)Contract.ContractType.refining:
                {
                    RefiningContractData rcd = new RefiningContractData();
                    rcd.RollContract(baseContract);
                    contract = rcd.BuildContract(td);
                }
                break;
        }
        return contract;
    }

    /// <summary>
    /// Client-side acceptance for the local player. It returns false, with a red chat message, at
    /// the first rule that fails: not captain, no free contract slot, no home ship, then the checks
    /// of the offer's type. For a handled type that passes, it sends CmdRequestContract and returns
    /// true with replacementContract set to a fresh offer of the same type, difficulty, giver cell
    /// and provider but a new seed. On failure replacementContract stays default.
    /// </summary>
    public static bool TakeContract(QuickContract qc, Transform acceptLocation, out QuickContract replacementContract)
    {
        // An out parameter has to be assigned on every return path, so the default value is set
        // before the first early return.
        replacementContract = default(QuickContract);
        playercontrol pc = playercontrol.localPC;
        if (!pc.hpModule.isCaptain)
        {
            ChatManager.chatManager.AddMessage("Contract Denied: Only the captain can accept contracts.", null, Color.red, FontStyles.Normal, false, false, null);
            return false;
        }

        bool freeSlot = false;
        // A slot is free when GetContract returns null; the scan stops at the first free slot it
        // finds.
        for (int slot = 0; slot < playerInventory.maximumActiveContracts; slot++)
        {
            if (pc.inventory.GetContract(slot) == null)
            {
                freeSlot = true;
                break;
            }
        }
        if (!freeSlot)
        {
            ChatManager.chatManager.AddMessage("Contract Denied: Maximum of 4 active contracts.", null, Color.red, FontStyles.Normal, false, false, null);
            return false;
        }
        if (!pc.homeShip)
        {
            ChatManager.chatManager.AddMessage("Contract Denied: No ship to complete contract.", null, Color.red, FontStyles.Normal, false, false, null);
            return false;
        }

        // homeShip has been confirmed above, so shipObject is its GameObject; it is passed along
        // with every request below.
        GameObject shipObject = pc.homeShip ? pc.homeShip.gameObject : null;
        bool canAfford;
        int missingCapacity;

        // The stored int is cast back to the enum to choose the checks for this type.
        switch ((Contract.ContractType)qc.contractType)
        {
            case Contract.ContractType.delivery:
                {
                    // The offer is rolled here only to read contractCost and requiredCargoPads;
                    // the data object is dropped when the case ends.
                    DeliveryContractData dcd = new DeliveryContractData();
                    dcd.RollContract(qc);
                    // The first stockpile entry is compared with the rolled cost; when no
                    // QuestManager exists the check passes.
                    canAfford = !QuestManager.qm || QuestManager.qm.resourceStockpile.resources[0] >= dcd.contractCost;
                    if (!canAfford)
                    {
                        ChatManager.chatManager.AddMessage("Contract Denied: Insufficient gold to purchase.", null, Color.red, FontStyles.Normal, false, false, null);
                        return false;
                    }
                    // Delivery cargo is loaded at acceptance, so the home ship must be within 100
                    // units of the accept location (see ShipNearby).
                    if (!ShipNearby(pc.homeShip.transform, acceptLocation))
                    {
                        ChatManager.chatManager.AddMessage("Contract Denied: No ship nearby to load cargo.", null, Color.red, FontStyles.Normal, false, false, null);
                        return false;
                    }
                    shipManager ship = pc.homeShip.GetComponent<shipManager>();
                    // The shortfall is required pads minus free pads. Example: requiredCargoPads
                    // 32, cargoCapacity 40, loadedCargoCount 20 gives 20 free pads and a shortfall
                    // of 12, and the player is told 12 more capacity is needed. Zero or less means
                    // the cargo fits.
                    missingCapacity = dcd.requiredCargoPads - (ship.sProps.cargoCapacity - ship.sProps.loadedCargoCount);
                    if (missingCapacity > 0)
                    {
                        ChatManager.chatManager.AddMessage("Contract Denied: Insufficient cargo capacity. Requires " + missingCapacity.ToString() + " additional capacity.", null, Color.red, FontStyles.Normal, false, false, null);
                        return false;
                    }
                    // The tutorial explanation for this type is shown until the matching challenge
                    // has been completed.
                    if (pc.hpModule.isCaptain & !QuestManager.qm.IsChallengeComplete(QuestManager.Challenge.acceptDelivery))
                    {
                        UI_HUDManager.HUDCanvas.ExplainDelivery();
                    }
                    // From here the server handles the request; this method returns true without
                    // waiting for any answer.
                    pc.cmds.CmdRequestContract(qc, shipObject);
                    QuestManager.qm.AdvanceQuestObjective(2, 0, 1);
                }
                break;
            case Contract.ContractType.hunt:
                {
                    HuntContractData hcd = new HuntContractData();
                    hcd.RollContract(qc);
                    // HuntContractData.RollContract sets contractCost to 0, so this check fails
                    // only if the first stockpile entry is negative.
                    canAfford = !QuestManager.qm || QuestManager.qm.resourceStockpile.resources[0] >= hcd.contractCost;
                    if (!canAfford)
                    {
                        ChatManager.chatManager.AddMessage("Contract Denied: Insufficient gold to purchase.", null, Color.red, FontStyles.Normal, false, false, null);
                        return false;
                    }
                    if (pc.hpModule.isCaptain & !QuestManager.qm.IsChallengeComplete(QuestManager.Challenge.acceptHunt))
                    {
                        UI_HUDManager.HUDCanvas.ExplainHunt();
                    }
                    pc.cmds.CmdRequestContract(qc, shipObject);
                    QuestManager.qm.AdvanceQuestObjective(4, 0, 1);
                }
                break;
            // Harvest, rescue and capture offers are accepted without rolling: they have no price,
            // no cargo rule and no distance rule.
            case Contract.ContractType.harvest:
                if (pc.hpModule.isCaptain & !QuestManager.qm.IsChallengeComplete(QuestManager.Challenge.acceptHarvest))
                {
                    UI_HUDManager.HUDCanvas.ExplainHarvest();
                }
                QuestManager.qm.AdvanceQuestObjective(3, 0, 1);
                pc.cmds.CmdRequestContract(qc, shipObject);
                break;
            case Contract.ContractType.smuggling:
                {
                    // Smuggling checks gold and cargo room but not ship distance.
                    SmugglingContractData scd = new SmugglingContractData();
                    scd.RollContract(qc);
                    canAfford = !QuestManager.qm || QuestManager.qm.resourceStockpile.resources[0] >= scd.contractCost;
                    if (!canAfford)
                    {
                        ChatManager.chatManager.AddMessage("Contract Denied: Insufficient gold to purchase.", null, Color.red, FontStyles.Normal, false, false, null);
                        return false;
                    }
                    shipManager ship = pc.homeShip.GetComponent<shipManager>();
                    // SmugglingContractData sets requiredCargoPads to 1, so the offer fits as long
                    // as one pad is free, whatever the pickup size.
                    missingCapacity = scd.requiredCargoPads - (ship.sProps.cargoCapacity - ship.sProps.loadedCargoCount);
                    if (missingCapacity > 0)
                    {
                        ChatManager.chatManager.AddMessage("Contract Denied: Insufficient cargo capacity. Requires " + missingCapacity.ToString() + " additional capacity.", null, Color.red, FontStyles.Normal, false, false, null);
                        return false;
                    }
                    if (pc.hpModule.isCaptain & !QuestManager.qm.IsChallengeComplete(QuestManager.Challenge.smugglersDenAttemptedSmuggler))
                    {
                        UI_HUDManager.HUDCanvas.ExplainSmuggling();
                    }
                    QuestManager.qm.AdvanceQuestObjective(9, 1, 1);
                    pc.cmds.CmdRequestContract(qc, shipObject);
                }
                break;
            case Contract.ContractType.rescue:
                if (pc.hpModule.isCaptain & !QuestManager.qm.IsChallengeComplete(QuestManager.Challenge.acceptRescue))
                {
                    UI_HUDManager.HUDCanvas.ExplainRescue();
                }
                QuestManager.qm.AdvanceQuestObjective(10, 0, 1);
                pc.cmds.CmdRequestContract(qc, shipObject);
                break;
            case Contract.ContractType.capture:
                if (pc.hpModule.isCaptain & !QuestManager.qm.IsChallengeComplete(QuestManager.Challenge.acceptCapture))
                {
                    UI_HUDManager.HUDCanvas.ExplainCapture();
                }
                QuestManager.qm.AdvanceQuestObjective(11, 0, 1);
                pc.cmds.CmdRequestContract(qc, shipObject);
                break;
            case Contract.ContractType.refining:
                {
                    // Refining checks only gold, against the rolled 10 + 10 * difficulty, and
                    // advances no quest objective.
                    RefiningContractData rcd = new RefiningContractData();
                    rcd.RollContract(qc);
                    canAfford = !QuestManager.qm || QuestManager.qm.resourceStockpile.resources[0] >= rcd.contractCost;
                    if (!canAfford)
                    {
                        ChatManager.chatManager.AddMessage("Contract Denied: Insufficient gold to purchase.", null, Color.red, FontStyles.Normal, false, false, null);
                        return false;
                    }
                    pc.cmds.CmdRequestContract(qc, shipObject);
                }
                break;
        }

        // The replacement copies every field except seed and special, giving a caller a new offer
        // of the same kind at the same provider. Random.Range with int bounds excludes
        // int.MaxValue, so that seed never occurs.
        replacementContract = new QuickContract()
        {
            seed = UnityEngine.Random.Range(int.MinValue, int.MaxValue),
            difficulty = qc.difficulty,
            contractType = qc.contractType,
            givenByX = qc.givenByX,
            givenByY = qc.givenByY,
            providerIndex = qc.providerIndex
        };
        return true;
    }

    /// <summary>
    /// True when the two transforms are strictly less than 100 world units apart.
    /// </summary>
    public static bool ShipNearby(Transform t, Transform fromT)
    {
        return (fromT.position - t.position).magnitude < 100f;
    }

    /// <summary>
    /// Base of the per-type roll data. RollContract must run before BuildContract: subclasses fill
    /// these fields from the seed and BuildContract copies them into a Contract. The base versions
    /// only store the offer and return an empty Contract.
    /// </summary>
    [Serializable]
    public class ContractData
    {
        /// <summary>
        /// Scales the random reward spread in each subclass that computes a reward; at the default
        /// of 1 it changes nothing.
        /// </summary>
        public float rewardMultiplier = 1;

        /// <summary>
        /// Seeded generator created in RollContract. Every random choice of a roll, including
        /// choices made by helpers it is passed to, comes from it in a fixed order.
        /// </summary>
        public System.Random r;
        /// <summary>
        /// Free cargo pads TakeContract demands before accepting: the sum of leg sizes for
        /// deliveries, 1 for smuggling, and 0 for harvest and refining.
        /// </summary>
        public int requiredCargoPads;
        public int rewardResource;
        public int rewardAmount;
        /// <summary>
        /// Gold price checked by TakeContract against the first stockpile entry.
        /// </summary>
        public int contractCost;
        public int contractDifficulty;
        /// <summary>
        /// The offer this data was rolled from, stored by the base RollContract.
        /// </summary>
        public QuickContract baseContract;

        public virtual void RollContract(QuickContract qc)
        {
            baseContract = qc;
        }

        public virtual Contract BuildContract(GMData.GameTeamData td)
        {
            return new Contract();
        }
    }

    /// <summary>
    /// Delivery roll. Difficulty sets how many legs there are and their sizes; each leg gets a
    /// deliverable resource, a defended flag and a destination cell with a delivery point, and
    /// later legs pay more than earlier ones.
    /// </summary>
    [Serializable]
    public class DeliveryContractData : ContractData
    {
        public int deliveriesToMake;
        /// <summary>
        /// One leg of a delivery: what to carry, how much, and where to drop it.
        /// </summary>
        public class CargoDelivery
        {
            public int deliverySize;
            public int deliveryResource;
            public Vector2Int destination;
            /// <summary>
            /// subDestination is the drop point in the destination cell's local space;
            /// subDestinationID indexes that cell's cfDeliveryPoints list.
            /// </summary>
            public Vector3 subDestination;
            public int subDestinationID;
            public CFDeliveryPoint deliveryPoint;
            public bool defended;
            public bool timed;
        }

        public CargoDelivery[] cargoDeliveries;
        /// <summary>
        /// One timed flag is rolled per contract and copied onto every leg.
        /// </summary>
        public bool timed;

        public override void RollContract(QuickContract qc)
        {
            base.RollContract(qc);
            int seed = qc.seed;
            int difficulty = qc.difficulty;
            // A new generator from the seed, so the draws below repeat for the same offer.
            r = new System.Random(seed);
            // Legs per difficulty: 0, 2 and 4 give one leg, 1 gives two and 3 gives three. A
            // difficulty outside 0 to 4 leaves deliveriesToMake at 0, so no legs are built.
            switch (difficulty)
            {
                case 0:
                    deliveriesToMake = 1;
                    break;
                case 1:
                    deliveriesToMake = 2;
                    break;
                case 2:
                    deliveriesToMake = 1;
                    break;
                case 3:
                    deliveriesToMake = 3;
                    break;
                case 4:
                    deliveriesToMake = 1;
                    break;

            }

            cargoDeliveries = new CargoDelivery[deliveriesToMake];


            rewardAmount = 0;
            // The reward resource is the first draw from r. It is followed by one deliverable draw
            // per leg, the timed roll, one defended roll per leg, the reward spread, and then the
            // destination and delivery point draws. Inserting a draw anywhere changes every value
            // after it.
            rewardResource = buildPrefabs.bpf.GetRandomReward(r);
            contractDifficulty = difficulty;
            // Cost is 20 gold when no network client is running or the locally stored difficulty
            // setting is above 1, and then only for offer difficulties 0 to 3; otherwise
            // contractCost keeps its field default of 0.
            int quick = PlayerPrefs.GetInt("difficulty");
            if ((!NetworkClient.active | quick > 1) & difficulty < 4)
            {
                contractCost = 20;
            }
            // Leg sizes: difficulty 0 is one leg of 32, 1 is two of 16, 2 is one of 64, 3 is three
            // of 16 and 4 is one of 64, so the total cargo is 32, 32, 64, 48 or 64 pads.
            switch (difficulty)
            {
                case 0:
                    cargoDeliveries[0] = new CargoDelivery()
                    {
                        deliverySize = 32,
                        deliveryResource = buildPrefabs.bpf.GetRandomDeliverable(r)
                    };
                    break;
                case 1:
                    cargoDeliveries[0] = new CargoDelivery()
                    {
                        deliverySize = 16,
                        deliveryResource = buildPrefabs.bpf.GetRandomDeliverable(r)
                    };
                    cargoDeliveries[1] = new CargoDelivery()
                    {
                        deliverySize = 16,
                        deliveryResource = buildPrefabs.bpf.GetRandomDeliverable(r)
                    };
                    break;
                case 2:
                    cargoDeliveries[0] = new CargoDelivery()
                    {
                        deliverySize = 64,
                        deliveryResource = buildPrefabs.bpf.GetRandomDeliverable(r)
                    };
                    break;
                case 3:
                    cargoDeliveries[0] = new CargoDelivery()
                    {
                        deliverySize = 16,
                        deliveryResource = buildPrefabs.bpf.GetRandomDeliverable(r)
                    };
                    cargoDeliveries[1] = new CargoDelivery()
                    {
                        deliverySize = 16,
                        deliveryResource = buildPrefabs.bpf.GetRandomDeliverable(r)
                    };
                    cargoDeliveries[2] = new CargoDelivery()
                    {
                        deliverySize = 16,
                        deliveryResource = buildPrefabs.bpf.GetRandomDeliverable(r)
                    };
                    break;
                case 4:
                    cargoDeliveries[0] = new CargoDelivery()
                    {
                        deliverySize = 64,
                        deliveryResource = buildPrefabs.bpf.GetRandomDeliverable(r)
                    };
                    break;
            }

            // One contract in four is timed, when NextDouble is below 0.25.
            timed = r.NextDouble() < 0.25f;
            int multiplier = 1;
            // Each leg adds its size to requiredCargoPads and pays more than the previous one:
            // multiplier is 1 for the first leg, 2 for the second and 3 for the third. The integer
            // terms are evaluated left to right, so size * 1250 is divided by the reward
            // resource's delivery cost before the multiplier applies. With a delivery cost of 50
            // at difficulty 1: 16 * 1250 / 50 * 1 = 400, then 400 * 2 = 800, total 1200.
            for (int i = 0; i < deliveriesToMake; i++)
            {
                requiredCargoPads += cargoDeliveries[i].deliverySize;
                rewardAmount += cargoDeliveries[i].deliverySize * 1250 / buildPrefabs.bpf.GetDeliveryCost(rewardResource) * (multiplier);
                multiplier++;
                // Each leg independently has a 15 percent chance of being defended.
                cargoDeliveries[i].defended = r.NextDouble() < 0.15f;
                cargoDeliveries[i].timed = timed;
            }
            // The spread factor is 1 + NextDouble / 3, between 1 and just under 1.334, and timed
            // contracts pay 1.5 times as much. Continuing the example with NextDouble 0.3: 1200 *
            // 1.1 = 1320, or 1980 when timed; the cast to int truncates toward zero.
            rewardAmount = (int)((float)rewardAmount * ((float)r.NextDouble() / 3 + 1) * rewardMultiplier * (timed ? 1.5f : 1f));

            // Destinations need the cell map; without a CellManager the legs keep their default
            // destination values.
            if (CellManager.cellManager)
            {
                CellData sourceCell = CellManager.cellManager.GetCellData(qc.givenByX, qc.givenByY);
                Vector2Int[] options = new Vector2Int[deliveriesToMake];
                // Ordinary difficulties chain the route. The first stop is drawn from the giver
                // cell's contractDestinations and each later stop from the previous stop's list,
                // so a three-leg route hops outward cell by cell. Each cell visited this way needs
                // a non-empty contractDestinations list.
                if (difficulty != 4)
                {
                    Vector2Int roll = sourceCell.contractDestinations[r.Next(sourceCell.contractDestinations.Length)];
                    options[0] = roll;
                    for (int i = 1; i < deliveriesToMake; i++)
                    {
                        sourceCell = CellManager.cellManager.GetCellData(roll.x, roll.y);
                        roll = sourceCell.contractDestinations[r.Next(sourceCell.contractDestinations.Length)];
                        options[i] = roll;
                    }
                }
                else
                {
                    // Difficulty 4 draws every leg independently from the 3-to-4-cell ring around
                    // the giver cell, so two legs may share a cell.
                    for (int i = 0; i < deliveriesToMake; i++)
                    {
                        options[i] = GetDestinationWithinRange(sourceCell.location, 3, 4, r);
                    }
                }
                // For each leg, one of the destination cell's delivery points is chosen with r.
                // Its world position is converted with InverseTransformPoint into the cell's local
                // space so it can be stored as a plain vector.
                for (int i = 0; i < deliveriesToMake; i++)
                {
                    cargoDeliveries[i].destination = options[i];
                    CellData cell = CellManager.cellManager.GetCellData(cargoDeliveries[i].destination);
                    cargoDeliveries[i].subDestinationID = r.Next(cell.cfDeliveryPoints.Count);
                    cargoDeliveries[i].deliveryPoint = cell.cfDeliveryPoints[cargoDeliveries[i].subDestinationID];


                    Vector3 realDropPosition = cargoDeliveries[i].deliveryPoint.transform.position;
                    realDropPosition = cell.transform.InverseTransformPoint(realDropPosition);
                    cargoDeliveries[i].subDestination = realDropPosition;
                }
                
            }
        }

        /// <summary>
        /// Time limit for a timed contract, by difficulty: 10, 15, 10, 20 and 20 for difficulties 0
        /// to 4, and 10 for anything else. ObjectiveDelivery keeps the same table and multiplies it
        /// by 60 when it creates its timer.
        /// </summary>
        public int GetTimeLimit()
        {
            switch (contractDifficulty)
            {
                case 0:
                    return 10;
                case 1:
                    return 15;
                case 2:
                    return 10;
                case 3:
                    return 20;
                case 4:
                    return 20;
            }
            return 10;
        }

        /// <summary>
        /// Copies the roll into a ContractDelivery with one ObjectiveDelivery per leg. Every
        /// objective keeps stage 0, so all legs start together on the first AdvanceStage and the
        /// contract completes once every leg is delivered.
        /// </summary>
        public override Contract BuildContract(GMData.GameTeamData td)
        {
            ContractDelivery contract = new ContractDelivery();
            contract.objectives = new Contract.Objective[deliveriesToMake];
            // Popups are enabled only where a network client is active.
            contract.showPopups = NetworkClient.active;
            contract.contractCost = contractCost;
            contract.difficulty = contractDifficulty;
            contract.contractedTeam = td.teamNumber;
            // The resource int is cast to the cargo enum that the reward structure stores.
            contract.reward.resource = (CargoParcel.CargoItem)rewardResource;
            contract.reward.cost = rewardAmount;
            for (int i = 0; i < contract.objectives.Length; i++)
            {
                contract.objectives[i] = new Contract.ObjectiveDelivery();
                Contract.ObjectiveDelivery objective = (Contract.ObjectiveDelivery)contract.objectives[i];
                objective.objectiveNumber = i;
                objective.objectiveData.location = cargoDeliveries[i].destination;
                objective.objectiveData.subDestinationID = cargoDeliveries[i].subDestinationID;
                objective.objectiveData.sublocation = cargoDeliveries[i].subDestination;
                objective.objectiveData.resource = cargoDeliveries[i].deliveryResource;
                // Each objective keeps a non-serialized link back to its contract, which must be
                // set before the objective is started or updated.
                objective.SetBaseContract(contract);
                objective.objectiveData.goal = cargoDeliveries[i].deliverySize;

                // On the server the team's flagship is filled with this leg's cargo through a
                // coroutine started on that ship, once per leg.
                shipManager flagship = td.GetFlagShip();
                if (flagship && flagship.isServer)
                {
                    flagship.StartCoroutine(flagship.FillWithCargo(objective.objectiveData.resource, cargoDeliveries[i].deliverySize));
                }

                objective.defended = cargoDeliveries[i].defended;
                objective.timed = cargoDeliveries[i].timed;
            }

            return contract;
        }
    }


    /// <summary>
    /// Hunt roll: a single encounter whose reward depends on clamped difficulty, with small chances
    /// of a backup ship and of a quarry that runs.
    /// </summary>
    [Serializable]
    public class HuntContractData : ContractData
    {
        public int enemyEncounterCount;
        public class EnemyEncounter
        {
            public Vector2Int destination;
            public int difficulty;
            public bool backupShip;
            public bool cowardly;
        }
        public EnemyEncounter[] enemyEncounters;

        public override void RollContract(QuickContract qc)
        {
            base.RollContract(qc);
            int seed = qc.seed;
            int difficulty = qc.difficulty;
            r = new System.Random(seed);
            enemyEncounterCount = 1;
            enemyEncounters = new EnemyEncounter[enemyEncounterCount];
            rewardAmount = 0;
            rewardResource = buildPrefabs.bpf.GetRandomReward(r);
            // Hunts have no price.
            contractCost = 0;
            contractDifficulty = difficulty;
            // resourceSum = 10 + 10c + 15 * clamp(c - 1, 0, 4), with c the difficulty clamped to
            // 0..3, which gives 10, 20, 45 and 70; difficulty 4 pays like difficulty 3.
            int clampedDifficulty = Mathf.Clamp(difficulty, 0, 3);
            for (int i = 0; i < enemyEncounterCount; i++)
            {
                enemyEncounters[i] = new EnemyEncounter();
                int resourceSum = 10 + (10 * clampedDifficulty) + (15 * Mathf.Clamp(clampedDifficulty - 1, 0, 4));

                // Example: c = 2 with a delivery cost of 50 gives 45 * 3000 / 50 = 2700 before the
                // spread factor.
                rewardAmount += resourceSum * 3000 / buildPrefabs.bpf.GetDeliveryCost(rewardResource);
                // The encounter keeps the unclamped difficulty, so difficulty 4 reaches
                // ObjectiveHunt as objectiveDifficulty 4, which ServerSpawnEncounter treats as a
                // clan encounter.
                enemyEncounters[i].difficulty = difficulty;
                // The backup ship and the cowardly quarry are each a 10 percent roll, drawn in
                // that order.
                enemyEncounters[i].backupShip = r.NextDouble() < 0.1f;
                enemyEncounters[i].cowardly = r.NextDouble() < 0.1f;
            }

            rewardAmount = (int)((float)rewardAmount * ((float)r.NextDouble() / 3 + 1) * rewardMultiplier);

            if (CellManager.cellManager)
            {
                CellData sourceCell = CellManager.cellManager.GetCellData(qc.givenByX, qc.givenByY);
                // Below difficulty 4 the quarry sits in one of the giver cell's listed
                // destinations, or in a random map cell when the giver cell is absent or lists
                // none. Difficulty 4 uses the 3-to-4-cell ring, which yields Vector2Int.one when
                // no cell qualifies.
                if (difficulty != 4)
                {
                    for (int i = 0; i < enemyEncounterCount; i++)
                    {
                        if (sourceCell)
                        {
                            if (sourceCell.contractDestinations.Length > 0)
                            {
                                enemyEncounters[i].destination = CellManager.cellManager.GetRandomCell(r, sourceCell.contractDestinations);
                            }
                            else
                            {
                                enemyEncounters[i].destination = CellManager.cellManager.GetRandomUniqueCellSet(r, 1)[0];
                            }
                        }
                        else
                        {
                            enemyEncounters[i].destination = CellManager.cellManager.GetRandomUniqueCellSet(r, 1)[0];
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < enemyEncounterCount; i++)
                    {
                        enemyEncounters[i].destination = GetDestinationWithinRange(sourceCell.location, 3, 4, r);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a ContractHunt with one ObjectiveHunt per encounter, tied to the team's flagship.
        /// The goal is 2: progress 1 means the quarry has spawned and progress 2 means it has been
        /// beaten.
        /// </summary>
        public override Contract BuildContract(GMData.GameTeamData td)
        {
            ContractHunt contract = new ContractHunt();
            contract.objectives = new Contract.Objective[enemyEncounterCount];
            contract.showPopups = NetworkClient.active;
            contract.contractCost = contractCost;
            contract.difficulty = contractDifficulty;
            contract.contractedTeam = td.teamNumber;

            contract.reward.cost = rewardAmount;
            contract.reward.resource = (CargoParcel.CargoItem)rewardResource;
            contract.contractedShip = td.GetFlagShip();

            for (int i = 0; i < contract.objectives.Length; i++)
            {
                contract.objectives[i] = new Contract.ObjectiveHunt();
                Contract.ObjectiveHunt objective = (Contract.ObjectiveHunt)contract.objectives[i];
                objective.objectiveNumber = i;
                if (i == 3)
                {
                    objective.objectiveData.location = enemyEncounters[2].destination;
                }
                else
                {
                    objective.objectiveData.location = enemyEncounters[i].destination;
                }
                // Hunt, rescue and capture objectives use a sublocation 100 units straight up
                // rather than a rolled point within the cell.
                objective.objectiveData.sublocation = Vector3.up * 100;
                objective.SetBaseContract(contract);
                objective.objectiveData.goal = 2;
                objective.objectiveDifficulty = enemyEncounters[i].difficulty;
                objective.cowardly = enemyEncounters[i].cowardly;
                objective.spawnBackupShip = enemyEncounters[i].backupShip;
            }
            return contract;
        }
    }

    /// <summary>
    /// Rescue roll: a reward from difficulty scaled by the distance between the giver cell and the
    /// target cell, and a 10 percent chance that a hostile ship comes with the rescue ship.
    /// </summary>
    [Serializable]
    public class RescueContractData : ContractData
    {
        public Vector2Int destination;
        public bool attackerAbound;

        public override void RollContract(QuickContract qc)
        {
            base.RollContract(qc);
            int seed = qc.seed;
            int difficulty = qc.difficulty;
            r = new System.Random(seed);
            rewardAmount = 0;
            rewardResource = buildPrefabs.bpf.GetRandomReward(r);
            contractCost = 0;
            contractDifficulty = difficulty;

            // resourceSum = 20 + 20 * difficulty, so difficulty 2 gives 60 and, with a delivery
            // cost of 50, 60 * 3000 / 50 = 3600 before the spread.
            int resourceSum = 20 + (20 * difficulty);
            rewardAmount += resourceSum * 3000 / buildPrefabs.bpf.GetDeliveryCost(rewardResource);
            difficulty = Mathf.Clamp(difficulty, 0, 3);
            rewardAmount = (int)((float)rewardAmount * ((float)r.NextDouble() / 3 + 1) * rewardMultiplier);

            // After the destination is picked, the payout is multiplied by the giver-to-target
            // distance / 10 + 0.25. A target 3 cells across and 4 up is 5 away, giving 0.75, so
            // 3600 * 1.1 spread = 3960 becomes 2970; a target in the giver cell itself would keep
            // only a quarter.
            attackerAbound = r.NextDouble() < 0.10f;

            // determine destination
            if (CellManager.cellManager)
            {
                CellData sourceCell = CellManager.cellManager.GetCellData(qc.givenByX, qc.givenByY);
                // An absent giver cell or an empty destination list falls back to a random map
                // cell, still drawn from r.
                if (sourceCell && sourceCell.contractDestinations.Length > 0)
                {
                    destination = CellManager.cellManager.GetRandomCell(r, sourceCell.contractDestinations);
                }
                else
                {
                    destination = CellManager.cellManager.GetRandomUniqueCellSet(r, 1)[0];
                }
            }

            // distance affects payout
            float moneyMultiplierBasedOffDistance = ((new Vector2Int(qc.givenByX, qc.givenByY) - destination).magnitude / 10) + 0.25f;

            // adjust payout
            rewardAmount = (int)(rewardAmount * moneyMultiplierBasedOffDistance);
        }

        /// <summary>
        /// One ObjectiveRescue at the rolled cell with goal 2: progress 1 once the rescue ship has
        /// spawned and 2 once it reaches a delivery point in the giver cell.
        /// </summary>
        public override Contract BuildContract(GMData.GameTeamData td)
        {
            ContractRescue contract = new ContractRescue();
            contract.objectives = new Contract.Objective[1];
            contract.showPopups = NetworkClient.active;
            contract.contractCost = contractCost;
            contract.difficulty = contractDifficulty;
            contract.contractedTeam = td.teamNumber;


            contract.reward.cost = rewardAmount;
            contract.reward.resource = (CargoParcel.CargoItem)rewardResource;
            contract.contractedShip = td.GetFlagShip();

            contract.objectives[0] = new Contract.ObjectiveRescue();
            Contract.ObjectiveRescue objective = (Contract.ObjectiveRescue)contract.objectives[0];
            objective.objectiveNumber = 0;

            objective.objectiveData.location = destination;
            objective.objectiveData.sublocation = Vector3.up * 100;
            objective.SetBaseContract(contract);
            objective.objectiveData.goal = 2;
            objective.objectiveDifficulty = contractDifficulty;
            objective.attackerAbound = attackerAbound;

            return contract;
        }
    }

    /// <summary>
    /// Capture roll: the same shape as rescue, but it pays 5000 instead of 3000 per unit and rolls
    /// two 10 percent flags, backup ship then cowardly.
    /// </summary>
    [Serializable]
    public class CaptureContractData : ContractData
    {
        public bool backupShip;
        public bool cowardly;
        public Vector2Int destination;

        public override void RollContract(QuickContract qc)
        {
            base.RollContract(qc);
            int seed = qc.seed;
            int difficulty = qc.difficulty;
            r = new System.Random(seed);
            rewardAmount = 0;
            rewardResource = buildPrefabs.bpf.GetRandomReward(r);
            contractCost = 0;
            contractDifficulty = difficulty;

            int resourceSum = 20 + (20 * difficulty);
            // Example: difficulty 1 gives resourceSum 40, so 40 * 5000 / 50 = 4000 before the
            // spread and the distance factor.
            rewardAmount += resourceSum * 5000 / buildPrefabs.bpf.GetDeliveryCost(rewardResource);
            difficulty = Mathf.Clamp(difficulty, 0, 3);
            rewardAmount = (int)((float)rewardAmount * ((float)r.NextDouble() / 3 + 1) * rewardMultiplier);

            backupShip = r.NextDouble() < 0.10f;
            cowardly = r.NextDouble() < 0.10f;

            // determine destination
            if (CellManager.cellManager)
            {
                CellData sourceCell = CellManager.cellManager.GetCellData(qc.givenByX, qc.givenByY);
                if (sourceCell && sourceCell.contractDestinations.Length > 0)
                {
                    // The destination rules and the distance payout match RescueContractData.
                    destination = CellManager.cellManager.GetRandomCell(r, sourceCell.contractDestinations);
                }
                else
                {
                    destination = CellManager.cellManager.GetRandomUniqueCellSet(r, 1)[0];
                }
            }

            // distance affects payout
            float moneyMultiplierBasedOffDistance = ((new Vector2Int(qc.givenByX, qc.givenByY) - destination).magnitude / 10) + 0.25f;

            // adjust payout
            rewardAmount = (int)(rewardAmount * moneyMultiplierBasedOffDistance);
        }

        /// <summary>
        /// One ObjectiveCapture with goal 2: progress 1 once the quarry has spawned and 2 once it
        /// has been brought to a delivery point in the giver cell.
        /// </summary>
        public override Contract BuildContract(GMData.GameTeamData td)
        {
            ContractCapture contract = new ContractCapture();
            contract.objectives = new Contract.Objective[1];
            contract.showPopups = NetworkClient.active;
            contract.contractCost = contractCost;
            contract.difficulty = contractDifficulty;
            contract.contractedTeam = td.teamNumber;


            contract.reward.cost = rewardAmount;
            contract.reward.resource = (CargoParcel.CargoItem)rewardResource;
            contract.contractedShip = td.GetFlagShip();

            contract.objectives[0] = new Contract.ObjectiveCapture();
            Contract.ObjectiveCapture objective = (Contract.ObjectiveCapture)contract.objectives[0];
            objective.objectiveNumber = 0;

            objective.objectiveData.location = destination;
            objective.objectiveData.sublocation = Vector3.up * 100;
            objective.SetBaseContract(contract);
            objective.objectiveData.goal = 2;
            objective.objectiveDifficulty = contractDifficulty;
            objective.backupShip = backupShip;
            objective.cowardly = cowardly;

            return contract;
        }
    }

    /// <summary>
    /// Harvest roll: bring a number of parcels of one resource back to the giver cell, paid in a
    /// different reward resource according to the value of what was gathered.
    /// </summary>
    [Serializable]
    public class HarvestContractData : ContractData
    {
        private Vector2Int dropOffCell;
        public int deliverySize;
        public int deliveryResource;

        public override void RollContract(QuickContract qc)
        {
            base.RollContract(qc);
            int seed = qc.seed;
            int difficulty = qc.difficulty;
            r = new System.Random(seed);
            rewardAmount = 0;

            rewardResource = buildPrefabs.bpf.GetRandomReward(r);
            contractDifficulty = difficulty;
            // deliverySize = 8 + 12 * difficulty: 8, 20, 32, 44 and 56 for difficulties 0 to 4.
            deliverySize = 8 + 12 * difficulty;
            // The delivered resource is drawn after the reward resource, and rewardResource is
            // passed to the helper as its second argument.
            deliveryResource = buildPrefabs.bpf.GetRandomReward(r, rewardResource);

            int multiplier;
            // The reward converts value between resources in float: size times the UnboxParcel
            // factor times the delivered resource's cost, divided by the reward resource's cost,
            // times 1.25 + 0.25 * difficulty. Example: size 20, factor 1, costs 40 and 50,
            // difficulty 1 gives 20 * 40 / 50 = 16, then 16 * 1.5 = 24, then the spread.
            rewardAmount = (int)(((float)deliverySize * buildPrefabs.bpf.UnboxParcel(deliveryResource, out multiplier) * buildPrefabs.bpf.GetDeliveryCost(deliveryResource)) / buildPrefabs.bpf.GetDeliveryCost(rewardResource) * (1.25f + (difficulty * 0.25f)));
            rewardAmount = (int)((float)rewardAmount * ((float)r.NextDouble() / 3 + 1) * rewardMultiplier);
            dropOffCell = new Vector2Int(qc.givenByX, qc.givenByY);
            // No cargo room is demanded at acceptance, and contractCost is never set, so it stays
            // 0.
            requiredCargoPads = 0;
        }

        /// <summary>
        /// A single ObjectiveHarvest at the giver cell whose goal is the parcel count.
        /// </summary>
        public override Contract BuildContract(GMData.GameTeamData td)
        {
            ContractHarvest contract = new ContractHarvest();
            contract.objectives = new Contract.Objective[1];
            contract.showPopups = NetworkClient.active;
            contract.contractCost = contractCost;
            contract.difficulty = contractDifficulty;
            contract.contractedTeam = td.teamNumber;
            contract.reward.resource = (CargoParcel.CargoItem)rewardResource;
            contract.reward.cost = rewardAmount;
            Contract.Objective objective = new Contract.ObjectiveHarvest();
            objective.objectiveNumber = 0;
            objective.objectiveData.location = dropOffCell;
            objective.objectiveData.resource = deliveryResource;
            objective.SetBaseContract(contract);
            objective.objectiveData.goal = deliverySize;
            contract.objectives[0] = objective;
            return contract;
        }
    }

    /// <summary>
    /// Refining roll: a batch of parcels is placed in the provider's cargo dump to be picked up.
    /// The contract costs gold, and BuildContract sets no reward values.
    /// </summary>
    [Serializable]
    public class RefiningContractData : ContractData
    {
        /// <summary>
        /// Saved index of the provider's cargo dump, carried into the objective as
        /// subDestinationID.
        /// </summary>
        int dumpIndex;
        public Vector2Int dropOffCell;
        public int deliverySize;
        public int deliveryResource;

        public override void RollContract(QuickContract qc)
        {
            base.RollContract(qc);
            int seed = qc.seed;
            int difficulty = qc.difficulty;
            r = new System.Random(seed);
            contractDifficulty = difficulty;
            // Size 6 + 6 * difficulty and cost 10 + 10 * difficulty: difficulty 2 means 18 parcels
            // for 30 gold.
            deliverySize = 6 + 6 * difficulty;
            contractCost = 10 + 10 * difficulty;

            // r.Next(3) returns 0, 1 or 2, and each value picks one of three fixed resource ids.
            int roll = r.Next(3);
            switch (roll)
            {
                case 0:
                    deliveryResource = 46;
                    break;
                case 1:
                    deliveryResource = 47;
                    break;
                case 2:
                    deliveryResource = 48;
                    break;
                default:
                    deliveryResource = 46;
                    break;
            }

            dropOffCell = new Vector2Int(qc.givenByX, qc.givenByY);
            requiredCargoPads = 0;

            // This reads the map without checking CellManager first and needs a contract provider
            // at providerIndex in the giver cell; that provider's cargo dump index is stored for
            // the objective.
            CellData cell = CellManager.cellManager.GetCellData(qc.givenByX, qc.givenByY);
            dumpIndex = cell.GetContractProvider(qc.providerIndex).cargoDump.savedToIndex;
        }

        public override Contract BuildContract(GMData.GameTeamData td)
        {
            ContractRefining contract = new ContractRefining();
            contract.objectives = new Contract.Objective[1];
            contract.showPopups = NetworkClient.active;
            contract.contractCost = contractCost;
            contract.difficulty = contractDifficulty;
            contract.contractedTeam = td.teamNumber;

            Contract.Objective objective = new Contract.ObjectiveRefining();
            objective.objectiveNumber = 0;
            objective.objectiveData.location = dropOffCell;
            objective.objectiveData.resource = deliveryResource;
            objective.SetBaseContract(contract);
            objective.objectiveData.goal = deliverySize;
            objective.objectiveData.subDestinationID = dumpIndex;
            contract.objectives[0] = objective;
            return contract;
        }
    }

    /// <summary>
    /// Smuggling roll: pick up cargo from a cargo dump a few cells away and bring it to a cargo
    /// dump in the giver cell; the payout grows with the distance between the two.
    /// </summary>
    [Serializable]
    public class SmugglingContractData : ContractData
    {
        public int pickupSize;
        public int pickupResource;
        public Vector2Int destination;
        public Vector3 subDestination;
        public int subDestinationID;

        public Vector2Int destinationDropOff;
        public Vector3 subDestinationDropOff;
        public int subDestinationIDDropOff;

        public override void RollContract(QuickContract qc)
        {
            base.RollContract(qc);
            int seed = qc.seed;
            int difficulty = qc.difficulty;
            r = new System.Random(seed);
            // pickupResource and rewardResource are the first two draws from r.
            pickupResource = buildPrefabs.bpf.GetRandomSmugglingCargo(r);
            rewardResource = buildPrefabs.bpf.GetRandomReward(r);

            contractDifficulty = difficulty;
            contractCost = 0;
            rewardAmount = 0;

            int rangeMin = 1;
            int rangeMax = 1;
            // Pickup size and search ring by difficulty: 0 is 8 parcels at 2-3 cells, 1 is 8 at
            // 3-4, 2 and 4 are 16 at 3-4, and 3 is 16 at 4-5. Any other value keeps a 1-to-1 ring
            // and a pickup size of 0.
            switch (difficulty)
            {
                case 0:
                    pickupSize = 8;
                    rangeMin = 2;
                    rangeMax = 3;
                    break;
                case 1:

                    pickupSize = 8;
                    rangeMin = 3;
                    rangeMax = 4;
                    break;
                case 2:
                    pickupSize = 16;
                    rangeMin = 3;
                    rangeMax = 4;
                    break;
                case 3:
                    pickupSize = 16;
                    rangeMin = 4;
                    rangeMax = 5;
                    break;
                case 4:
                    pickupSize = 16;
                    rangeMin = 3;
                    rangeMax = 4;
                    break;

            }
            // Only one free pad is demanded at acceptance, whatever pickupSize is.
            requiredCargoPads = 1;

            Vector3 realDropPosition;
            if (CellManager.cellManager)
            {
                CellData sourceCell = CellManager.cellManager.GetCellData(qc.givenByX, qc.givenByY);

                // The pickup cell comes from the ring search. One of its dumpsInCellCt cargo dumps
                // is then drawn, and the dump's position is stored in the cell's local space.
                destination = GetDestinationWithinRange(sourceCell.location, rangeMin, rangeMax, r);
                CellData destinationCell = CellManager.cellManager.GetCellData(destination);
                subDestinationID = r.Next(destinationCell.dumpsInCellCt);

                realDropPosition = destinationCell.GetCargoDump(subDestinationID).transform.position;
                realDropPosition = destinationCell.transform.InverseTransformPoint(realDropPosition);
                subDestination = realDropPosition;
            }

            // The drop-off is a random cargo dump in the giver cell itself. This part runs outside
            // the CellManager check, so it needs the map to exist.
            destinationDropOff = new Vector2Int(qc.givenByX, qc.givenByY);
            CellData destinationDropOffCell = CellManager.cellManager.GetCellData(destinationDropOff);
            subDestinationIDDropOff = r.Next(destinationDropOffCell.dumpsInCellCt);
            realDropPosition = destinationDropOffCell.GetCargoDump(subDestinationIDDropOff).transform.position;
            realDropPosition = destinationDropOffCell.transform.InverseTransformPoint(realDropPosition);
            subDestinationDropOff = realDropPosition;

            // Base pay is (4 + pickupSize / 2) * 1250 / delivery cost: size 16 and a cost of 50
            // give 12 * 1250 / 50 = 300.
            rewardAmount += (4+pickupSize/2) * 1250 / buildPrefabs.bpf.GetDeliveryCost(rewardResource);
            rewardAmount = (int)((float)rewardAmount * ((float)r.NextDouble() / 3 + 1) * rewardMultiplier);
            // Multiplying by distance * 2 and then dividing by 2 nets a factor equal to the cell
            // distance: a pickup 5 cells away turns 300 * 1.1 = 330 into 1650.
            float moneyMultiplierBasedOffDistance = (destination - destinationDropOff).magnitude * 2;
            rewardAmount = (int)(rewardAmount * moneyMultiplierBasedOffDistance / 2);
        }

        /// <summary>
        /// Builds two objectives that share stage 0: the pickup at the remote dump (number 0) and
        /// the drop-off back at the giver cell (number 1), with rival warnings enabled. The
        /// contracted team is replaced by the flagship's team when a flagship exists.
        /// </summary>
        public override Contract BuildContract(GMData.GameTeamData td)
        {
            ContractSmuggling contract = new ContractSmuggling();
            contract.objectives = new Contract.Objective[1];
            contract.showPopups = NetworkClient.active;
            contract.contractCost = contractCost;
            contract.difficulty = contractDifficulty;
            contract.contractedTeam = td.teamNumber;
            contract.reward.resource = (CargoParcel.CargoItem)rewardResource;
            contract.reward.cost = rewardAmount;
            shipManager cship = contract.contractedShip = td.GetFlagShip();

            if (cship != null)
            {
                contract.contractedTeam = cship.team;
                if (cship.isServer)
                {
                    // On the server the contracted ship gains a bounty of 5 + 5 * difficulty, for
                    // example 15 at difficulty 2.
                    cship.GiveBounty(5 + contractDifficulty * 5);
                }
            }

            Contract.Objective objectivePickup = new Contract.ObjectiveSmuggling();
            objectivePickup.objectiveNumber = 0;
            objectivePickup.objectiveData.location = destination;
            objectivePickup.objectiveData.sublocation = subDestination;
            objectivePickup.objectiveData.subDestinationID = subDestinationID;
            objectivePickup.objectiveData.resource = pickupResource;
            objectivePickup.SetBaseContract(contract);
            objectivePickup.objectiveData.goal = pickupSize;

            Contract.Objective objectiveDropOff = new Contract.ObjectiveDropOff();
            ((Contract.ObjectiveDropOff)objectiveDropOff).warnRivals = true;
            objectiveDropOff.objectiveNumber = 1;
            objectiveDropOff.objectiveData.location = destinationDropOff;
            objectiveDropOff.objectiveData.sublocation = subDestinationDropOff;
            objectiveDropOff.objectiveData.subDestinationID = subDestinationIDDropOff;
            objectiveDropOff.objectiveData.resource = pickupResource;
            objectiveDropOff.SetBaseContract(contract);
            objectiveDropOff.objectiveData.goal = pickupSize;

            // The objectives array is replaced here, discarding the one-slot array allocated
            // above. The order matters, because ObjectiveSmuggling reads objectives[1] as the
            // drop-off.
            contract.objectives = new Contract.Objective[] { objectivePickup, objectiveDropOff };
            return contract;
        }
    }

    /// <summary>
    /// Compact, serializable offer; everything else about a contract is rolled again from these
    /// fields.
    /// </summary>
    [Serializable]
    public struct QuickContract
    {
        /// <summary>
        /// Seeds System.Random in every RollContract, so it fixes every random choice of the
        /// contract.
        /// </summary>
        public int seed;
        public int difficulty;
        public int contractType;
        /// <summary>
        /// givenByX and givenByY are the giver cell stored as ushort, so cell coordinates must fit
        /// in 0..65535.
        /// </summary>
        public ushort givenByX;
        public ushort givenByY;
        /// <summary>
        /// A value above -1 ties the contract to a contract provider in the giver cell; otherwise
        /// code falls back to the cell's delivery points.
        /// </summary>
        public int providerIndex;
        /// <summary>
        /// A value of 1 marks a ghost hunt for ContractHunt and ObjectiveHunt.
        /// </summary>
        public int special;
    }

    /// <summary>
    /// Delivery completion: influence at difficulty 4, quest and challenge progress, a popup, then
    /// the shared payout in Contract.CompleteContract.
    /// </summary>
    [Serializable]
    public class ContractDelivery : Contract
    {
        protected override bool CompleteContract()
        {
            string payoutMessage = " " + reward.cost.ToString() + " " + CargoParcel.GetCargoName((int)reward.resource);

            // Difficulty 4 applies 200 influence to the giver cell and to every leg's destination;
            // TryApplyingInfluence acts only on the server and only for teams in a clan.
            if (difficulty == 4)
            {
                TryApplyingInfluence(baseContract.givenByX, baseContract.givenByY, 200);

                foreach (ObjectiveDelivery objective in objectives)
                {
                    TryApplyingInfluence(objective.objectiveData.location.x, objective.objectiveData.location.y, 200);
                }
            }
            
            // Quest and challenge bookkeeping happens only where popups are shown, which means
            // where a network client is active. The captain-only steps additionally require the
            // local player to be captain.
            if (showPopups)
            {
                if (QuestManager.qm)
                {
                    if (playercontrol.localPC && playercontrol.localPC.hpModule.isCaptain)
                    {
                        QuestManager.qm.AdvanceQuestObjective(2, 1, 1);
                        if (difficulty > 1)
                        {
                            QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.completeDeliveries, 1);
                        }
                        QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.achDeliveryFirst, 1);
                    }
                    // Daily challenges advance by difficulty for any local player; difficulty 4
                    // advances none of them.
                    switch (difficulty)
                    {
                        case 0:
                            QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyDeliveryEasyContractComplete, 1);
                            break;
                        case 1:
                            QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyMediumDeliveryContract2, 1);
                            break;
                        case 2:
                            QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyMediumDeliveryContract, 1);
                            break;
                        case 3:
                            QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyHardDeliveryContract, 1);
                            break;
                    }
                }
                UI_HUDManager.HUDCanvas.QuestCompletePopup("Contract Complete: Cargo Delivery", "Reward:" + payoutMessage + ".", "added to stockpile");
            }
            return base.CompleteContract();
        }
        /// <summary>
        /// Reputation by difficulty: 250, 400, 350 and 500 for 0 to 3, and 50 for difficulty 4 or
        /// anything else.
        /// </summary>
        protected override int GetReputationReward()
        {
            switch (difficulty)
            {
                case 0:
                    return 250;
                case 1:
                    return 400;
                case 2:
                    return 350;
                case 3:
                    return 500;
                default:
                    return 50;
            }
        }
    }

    /// <summary>
    /// Hunt completion with a ghost bonus and per-difficulty challenge progress.
    /// </summary>
    [Serializable]
    public class ContractHunt : Contract
    {
        protected override bool CompleteContract()
        {
            // Ghost hunts pay half again. The raise happens before base.CompleteContract runs
            // SplitContractReward, so players receive it: 2000 becomes 3000.
            if (baseContract.special == 1)
            {
                reward.cost = reward.cost * 3 / 2;
            }

            if (difficulty == 4)
            {
                TryApplyingInfluence(baseContract.givenByX, baseContract.givenByY, 200);

                // A location whose quarry was a clan ship gets no influence.
                foreach (ObjectiveHunt objective in objectives)
                {
                    if (!objective.spawnedClanShip)
                    {
                        TryApplyingInfluence(objective.objectiveData.location.x, objective.objectiveData.location.y, 200);
                    }
                }
            }


            string payoutMessage = " " + reward.cost.ToString() + " " + CargoParcel.GetCargoName((int)reward.resource);
            if (showPopups)
            {
                if (QuestManager.qm)
                {
                    if (playercontrol.localPC && playercontrol.localPC.hpModule.isCaptain)
                    {
                        QuestManager.qm.AdvanceQuestObjective(4, 1, 1);
                        if (difficulty > 1)
                        {
                            QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.completeHunts, 1);
                        }
                        QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.achHuntFirst, 1);
                        if (difficulty == 3)
                        {
                            QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.achHuntARankFirst, 1);
                        }
                    }
                    // These daily and repeatable challenges advance for any local player, captain
                    // or not.
                    QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.completeHuntsII, 1);
                    QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyHuntEasyContractComplete, 1);
                    if (difficulty > 1)
                    {
                        QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyMediumHuntContract, 1);
                    }
                    if (difficulty > 2)
                    {
                        QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyHardHuntContract, 1);
                    }
                }
                UI_HUDManager.HUDCanvas.QuestCompletePopup("Contract Complete: Hunt", "Reward:" + payoutMessage + ".", "added to stockpile");
            }
            return base.CompleteContract();
        }

        /// <summary>
        /// Ghost hunts give a flat 1000 reputation and advance one ghost challenge per difficulty 0
        /// to 3; other hunts use the base 200 + 50 * difficulty. This runs from CompleteContract on
        /// every machine that completes the contract, including where popups are off, as long as a
        /// QuestManager exists.
        /// </summary>
        protected override int GetReputationReward()
        {
            bool ghost = baseContract.special == 1;

            int amount = base.GetReputationReward();
            if (ghost)
            {
                amount = 1000;
                if (QuestManager.qm)
                {
                    switch (difficulty)
                    {
                        case 0:
                            QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.ghostHuntsI, 1);
                            break;
                        case 1:
                            QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.ghostHuntsII, 1);
                            break;
                        case 2:
                            QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.ghostHuntsIII, 1);
                            break;
                        case 3:
                            QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.ghostHuntsIV, 1);
                            break;
                    }
                }
            }
            return amount;
        }
    }

    /// <summary>
    /// Harvest completion: captain quest step and first-harvest challenge, then daily challenges by
    /// difficulty.
    /// </summary>
    [Serializable]
    public class ContractHarvest : Contract
    {
        protected override bool CompleteContract()
        {
            string payoutMessage = " " + reward.cost.ToString() + " " + CargoParcel.GetCargoName((int)reward.resource);
            if (showPopups)
            {
                if (QuestManager.qm)
                {
                    if (playercontrol.localPC && playercontrol.localPC.hpModule.isCaptain)
                    {
                        QuestManager.qm.AdvanceQuestObjective(3, 1, 1);
                        QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.achHarvestFirst, 1);
                    }
                    QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyHarvestEasyContractComplete, 1);
                    if (difficulty > 1)
                    {
                        QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyMediumHarvestContract, 1);
                    }
                    if (difficulty > 2)
                    {
                        QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyHardHarvestContract, 1);
                    }
                }
                UI_HUDManager.HUDCanvas.QuestCompletePopup("Contract Complete: Resource Harvest", "Reward:" + payoutMessage + ".", "added to stockpile");
            }
            return base.CompleteContract();
        }

        protected override int GetReputationReward()
        {
            return base.GetReputationReward();
        }
    }

    /// <summary>
    /// Refining completion only shows a popup before the shared completion.
    /// </summary>
    [Serializable]
    public class ContractRefining : Contract
    {
        protected override bool CompleteContract()
        {
            if (showPopups)
            {
                UI_HUDManager.HUDCanvas.QuestCompletePopup("Contract Complete: Refining", "All cargo withdrawn.", "");
            }
            return base.CompleteContract();
        }

        /// <summary>
        /// Refining gives no reputation, so the outpost XP increase and the fortress challenge in
        /// CompleteContract both receive 0.
        /// </summary>
        protected override int GetReputationReward()
        {
            return 0;
        }
    }

    [Serializable]
    public class ContractSmuggling : Contract
    {
        protected override bool CompleteContract()
        {

            // Difficulty 4 applies influence at the giver cell and at the pickup cell held by
            // objectives[0].
            if (difficulty == 4)
            {
                TryApplyingInfluence(baseContract.givenByX, baseContract.givenByY, 200);
                TryApplyingInfluence(objectives[0].objectiveData.location.x, objectives[0].objectiveData.location.y, 200);
            }

            if (showPopups)
            {
                UI_HUDManager.HUDCanvas.QuestCompletePopup("Contract Complete: Smuggling Run", "All cargo delivered.", "");
                if (QuestManager.qm && playercontrol.localPC)
                {
                    if (playercontrol.localPC.hpModule.isCaptain)
                    {
                        QuestManager.qm.AdvanceQuestObjective(9, 2, 1);
                        QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.achSmugglingFirst, 1);
                    }
                }

            }
            return base.CompleteContract();
        }

        /// <summary>
        /// Smuggling gives a flat 50 reputation.
        /// </summary>
        protected override int GetReputationReward()
        {
            return 50;
        }
    }

    /// <summary>
    /// Rescue completion: captain quest step and challenges, daily challenges by difficulty, then
    /// the payout popup.
    /// </summary>
    [Serializable]
    public class ContractRescue : Contract
    {
        protected override bool CompleteContract()
        {
            if (showPopups)
            {
                string payoutMessage = " " + reward.cost.ToString() + " " + CargoParcel.GetCargoName((int)reward.resource);
                if (QuestManager.qm)
                {
                    if (playercontrol.localPC && playercontrol.localPC.hpModule.isCaptain)
                    {
                        QuestManager.qm.AdvanceQuestObjective(10, 1, 1);
                        if (difficulty > 1)
                        {
                            QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.completeRescuesII, 1);
                        }
                        QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.completeRescuesI, 1);
                        QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.achRescueFirst, 1);
                    }
                    QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyEasyRescueContractComplete, 1);
                    if (difficulty > 1)
                    {
                        QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyMediumRescueContract, 1);
                    }
                    if (difficulty > 2)
                    {
                        QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyHardRescueContract, 1);
                    }
                }
                UI_HUDManager.HUDCanvas.QuestCompletePopup("Contract Complete: Rescue", "Reward:" + payoutMessage + ".", "added to stockpile");
            }
            return base.CompleteContract();
        }

        protected override int GetReputationReward()
        {
            return base.GetReputationReward();
        }
    }

    /// <summary>
    /// Capture completion follows the same pattern as rescue with its own challenges.
    /// </summary>
    [Serializable]
    public class ContractCapture : Contract
    {
        protected override bool CompleteContract()
        {
            if (showPopups)
            {
                string payoutMessage = " " + reward.cost.ToString() + " " + CargoParcel.GetCargoName((int)reward.resource);
                if (QuestManager.qm)
                {
                    if (playercontrol.localPC && playercontrol.localPC.hpModule.isCaptain)
                    {
                        QuestManager.qm.AdvanceQuestObjective(11, 1, 1);
                        if (difficulty > 1)
                        {
                            QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.completeCaptureI, 1);
                        }
                        QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.achCaptureFirst, 1);
                    }
                    QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyEasyCaptureContractComplete, 1);
                    if (difficulty > 1)
                    {
                        QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyMediumCaptureContract, 1);
                    }
                    if (difficulty > 2)
                    {
                        QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.dailyHardCaptureContract, 1);
                    }
                }
                UI_HUDManager.HUDCanvas.QuestCompletePopup("Contract Complete: Capture", "Reward:" + payoutMessage + ".", "added to stockpile");
            }
            return base.CompleteContract();
        }

        /// <summary>
        /// Capture doubles the base: difficulty 2 gives (200 + 100) * 2 = 600.
        /// </summary>
        protected override int GetReputationReward()
        {
            return base.GetReputationReward() * 2;
        }
    }

    /// <summary>
    /// Runtime state of an accepted contract: its reward, team, inventory slot and objectives
    /// grouped into stages. Objectives of stage N start when currentStage moves from N - 1 to N,
    /// and the contract completes once every objective is completed.
    /// </summary>
    [Serializable]
    public class Contract
    {
        /// <summary>
        /// The values are stored as ints in QuickContract.contractType and compared against them,
        /// so they must keep their numbers. universal has no branch in CreateContract, and
        /// lastEntry is one past the last real type.
        /// </summary>
        public enum ContractType
        {
            delivery = 0,
            hunt = 1,
            harvest = 2,
            universal = 3,
            smuggling = 4,
            rescue = 5,
            capture = 6,
            refining = 7,

            lastEntry,
        }
        public QuickContract baseContract;
        /// <summary>
        /// Guards every popup, notification and most quest updates; builders set it from
        /// NetworkClient.active.
        /// </summary>
        public bool showPopups = true;
        public bool completed;
        /// <summary>
        /// -1 means nothing has started: the first AdvanceStage starts the stage-0 objectives and
        /// moves currentStage to 0.
        /// </summary>
        public int currentStage = -1;
        /// <summary>
        /// Resource kind and quantity paid by SplitContractReward.
        /// </summary>
        public cubeProps.ResourceCost reward = new cubeProps.ResourceCost();
        public int contractCost;
        public Contract.Objective[] objectives;
        /// <summary>
        /// Ship tied to the contract; hunt, rescue, capture and smuggling builders set it to the
        /// team's flagship.
        /// </summary>
        public shipManager contractedShip;
        public int difficulty;
        public ContractType contractType;
        /// <summary>
        /// Index into GMData teamData; -1 until a builder assigns a team.
        /// </summary>
        public int contractedTeam = -1;
        /// <summary>
        /// Inventory slot the contract occupies; RPCs carry it so each machine finds its own copy,
        /// and UnlistContract frees it.
        /// </summary>
        public int savedIntoSlot = -1;

        /// <summary>
        /// Set by FailContract so later failure signals do nothing.
        /// </summary>
        private bool failed;
        /// <summary>
        /// Starts every objective of the next stage and checks whether all objectives, of any
        /// stage, are completed. If so the contract completes and CompleteContract's result is
        /// returned; otherwise currentStage moves up and false is returned. Trace with two stage-0
        /// objectives: the first call starts both and sets currentStage to 0. Once both complete,
        /// CompleteStage calls this again, no objective has stage 1, finished is true and
        /// CompleteContract runs.
        /// </summary>
        public bool AdvanceStage()
        {
            bool finished = true;
            foreach (Contract.Objective o in objectives)
            {
                finished &= o.completed;
                if (o.stage == (currentStage + 1))
                {
                    o.StartObjective();
                }
            }
            if (finished)
            {
                return CompleteContract();
            }
            else
            {
                currentStage++;
            }
            return false;
        }
        /// <summary>
        /// Called when an objective completes. It looks only at objectives of the current stage and
        /// advances once all of them are completed, otherwise it returns false. The result travels
        /// back through CompleteObjective to SetProgress or IncreaseProgress.
        /// </summary>
        public bool CompleteStage()
        {
            bool finished = true;
            foreach (Contract.Objective o in objectives)
            {
                if (o.stage == currentStage)
                {
                    finished &= o.completed;
                }
            }
            if (finished)
            {
                return AdvanceStage();
            }
            return false;
        }

        /// <summary>
        /// Default reputation is 200 + 50 * difficulty, for example 350 at difficulty 3; subclasses
        /// override it.
        /// </summary>
        protected virtual int GetReputationReward()
        {
            return 200 + 50 * difficulty;
        }

        /// <summary>
        /// Marks the contract completed and hands out rewards. The server splits the payout, frees
        /// the slot for every living team member, and adds the reputation as XP to the outpost
        /// linked to the giving provider, syncing the new XP. A machine with a local player frees
        /// its own slot and adds the reputation to the provider fortress's challenge. Every
        /// override adds popups or quest progress first and calls this last.
        /// </summary>
        protected virtual bool CompleteContract()
        {
            completed = true;
            // Reputation is read once, before any payout, so an override's side effects, such as
            // ghost hunt challenges, run once per call.
            int repReward = GetReputationReward();

            if (NetworkServer.active)
            {
                // The payout itself returns early outside expedition mode, but the slot and XP
                // steps below still run.
                SplitContractReward(this, contractedTeam);

                playerHP captain = null;
                foreach (playerHP playerHP in GMData.GMDataScript.teamData[contractedTeam].livingPlayers)
                {
                    if (playerHP)
                    {
                        playerHP.pc.inventory.UnlistContract(savedIntoSlot);
                        if (playerHP.isCaptain)
                        {
                            captain = playerHP;
                        }
                    }
                }
                // reward outpost with progression for completing a local contract
                if (baseContract.providerIndex > -1)
                {
                    // The provider is looked up in the giver cell by index; only a provider with a
                    // linked deploy point gains XP.
                    ContractProvider cp = CellManager.cellManager.GetCellData(baseContract.givenByX, baseContract.givenByY).GetContractProvider(baseContract.providerIndex);
                    if (cp.linkedDeployPoint)
                    {
                        int newXP = cp.linkedDeployPoint.IncreaseXP(repReward);

                        // The XP sync is sent through the captain's commands when a captain was
                        // found among living players, and through the global commands object
                        // otherwise.
                        if (captain)
                        {
                            captain.pc.cmds.RpcSyncOutpostXP(cp.linkedDeployPoint.x, cp.linkedDeployPoint.y, cp.linkedDeployPoint.savedToIndex, newXP);
                        }
                        else
                        {
                            commands.cmds.RpcSyncOutpostXP(cp.linkedDeployPoint.x, cp.linkedDeployPoint.y, cp.linkedDeployPoint.savedToIndex, newXP);
                        }
                    }
                }
            }
            // Client half: runs wherever a local player exists, including a host that also ran the
            // server half.
            if (playercontrol.localPC)
            {
                playercontrol.localPC.inventory.UnlistContract(savedIntoSlot);
                CellData cell = CellManager.cellManager.GetCellData(baseContract.givenByX, baseContract.givenByY);
                Fortress f = cell.GetContractProvider(baseContract.providerIndex).GetComponent<Fortress>();
                // The fortress only gets the reputation challenge and a level refresh when both
                // the cell and a Fortress component on the provider exist.
                if (cell && f)
                {
                    QuestManager.qm.AdvanceChallenge(f.reputationChallenge, repReward);
                    f.UpdateLevel();
                }
            }
            return true;
        }

        /// <summary>
        /// Ends a contract without reward. The failed flag makes repeat calls return at once, which
        /// matters because failure can arrive by several routes: SetProgress(-1), ShowProgress at
        /// -1 and ServerFailContract. The server frees the slot for every living team member, while
        /// any other machine frees only its own. Every objective then removes its markers, timers
        /// and subscriptions.
        /// </summary>
        public void FailContract()
        {
            if (failed) { return; }
            failed = true;

            if (showPopups)
            {
                NotificationCenter.Notify("Contract failed. No reward.");
            }

            if (NetworkServer.active)
            {
                // server
                foreach (playerHP playerHP in GMData.GMDataScript.teamData[contractedTeam].livingPlayers)
                {
                    if (playerHP)
                    {
                        playerHP.pc.inventory.UnlistContract(savedIntoSlot);
                    }
                }
            }
            else
            {
                // Reached only on machines without an active server, which need a local player
                // here.
                playercontrol.localPC.inventory.UnlistContract(savedIntoSlot);
            }

            foreach (Contract.Objective o in objectives)
            {
                o.CleanUpObjective();
            }
        }

        /// <summary>
        /// Pushes every objective's current state through the given commands object. Objective
        /// types may add data such as their spawned ship or cargo dump group.
        /// </summary>
        public virtual void SyncContract(commands cmds)
        {
            for (int i = 0; i < objectives.Length; i++)
            {
                objectives[i].SyncObjective(cmds);
            }
        }

        /// <summary>
        /// Server only: adds influence for the contracted team's clan to cell (x, y). A team
        /// without a clan (clanID 0) adds none. Clan data may rescale the amount and add a bonus;
        /// the resulting single stack is applied locally and the same stacks are sent to clients by
        /// RPC.
        /// </summary>
        public void TryApplyingInfluence(int x, int y, int influence)
        {
            if (NetworkServer.active)
            {
                GMData.GameTeamData gtd = GMData.GMDataScript.teamData[contractedTeam];
                if (gtd.clanID == 0)
                {
                    return;
                }
                CellData cd = CellManager.cellManager.GetCellData(x, y);

                if (gtd.clanData != null)
                {
                    influence = gtd.clanData.ModifyInfluence(influence);
                    influence += gtd.clanData.GetBonusInfluence();
                }
                CellData.InfluenceStack[] stacks = new CellData.InfluenceStack[] { new CellData.InfluenceStack(gtd.clanID, influence) };
                cd.InfluenceBomb(stacks);
                commands.cmds.RpcInfluenceBomb(x, y, stacks);
            }
        }

        /// <summary>
        /// True when the contracted team's clan is the main influencer of the giver cell;
        /// SplitContractReward uses this for its 1.5 times bonus. No team, no clan or no influencer
        /// gives false.
        /// </summary>
        public bool DoesTeamControlSource()
        {
            if (contractedTeam < 0)
            {
                return false;
            }
            ulong i = GMData.GMDataScript.teamData[contractedTeam].clanID;
            if (i > 0)
            {
                CellData cd = CellManager.cellManager.GetCellData(baseContract.givenByX, baseContract.givenByY);
                if (cd && cd.mainInfluencer != null && cd.mainInfluencer.factionID == i)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// For clan teams only, sends a warning RPC to each player of another non-zero clan that is
        /// the main influencer of the giver cell or of the given destination. It is private, yet
        /// the nested objective classes call it, which C# allows for nested types.
        /// </summary>
        private void WarnRivalFactions(Vector2Int destination)
        {
            GMData.GameTeamData gtd = GMData.GMDataScript.teamData[contractedTeam];
            if (gtd.clanID > 0)
            {
                CellData sourceCell = CellManager.cellManager.GetCellData(baseContract.givenByX, baseContract.givenByY);
                CellData destinationCell = CellManager.cellManager.GetCellData(destination);

                // A cell with no main influencer yields 0, which never matches a player because
                // players with clanId 0 are excluded below.
                ulong involved1 = (ulong)(sourceCell.mainInfluencer == null ? 0 : sourceCell.mainInfluencer.factionID);
                ulong involved2 = (ulong)(destinationCell.mainInfluencer == null ? 0 : destinationCell.mainInfluencer.factionID);
                foreach (playerHP playerHP in GMData.GMDataScript.allPlayers)
                {
                    if (playerHP.clanId != gtd.clanID & playerHP.clanId != 0 && (playerHP.clanId == involved1 || playerHP.clanId == involved2))
                    {
                        playerHP.pc.cmds.onlyThisUser.RpcWarnOfContract(sourceCell.location.x, sourceCell.location.y, destinationCell.location.x, destinationCell.location.y);
                    }
                }
            }
        }


        /// <summary>
        /// Base objective: a target cell, an optional point within it, a resource, and a goal that
        /// progress counts toward. Progress arrives through SetProgress (absolute) or
        /// IncreaseProgress (relative); reaching the goal calls CompleteObjective, which reports to
        /// the contract. Each objective type fills in the virtual hooks for starting, showing
        /// progress, spawning, syncing and cleaning up.
        /// </summary>
        [Serializable]
        public class Objective
        {
            /// <summary>
            /// Not serialized, so after deserialization SetBaseContract must be called before any
            /// method that reads the contract.
            /// </summary>
            [NonSerialized]
            protected Contract baseContract;
            public ObjectiveData objectiveData = new ObjectiveData();
            /// <summary>
            /// location is a map cell; sublocation is an offset or local point within it;
            /// subDestinationID indexes a delivery point or cargo dump in that cell; resource is a
            /// cargo id; goal is the progress needed.
            /// </summary>
            [Serializable]
            public class ObjectiveData
            {
                public Vector2Int location;
                public Vector3 sublocation;
                public int subDestinationID;
                public int resource;
                public int goal;
            }
            public int objectiveNumber;
            /// <summary>
            /// Stage group used by AdvanceStage; every builder leaves it at 0.
            /// </summary>
            public int stage;
            public bool completed;
            public int objectiveDifficulty;
            /// <summary>
            /// -1 means no compass marker is shown.
            /// </summary>
            protected int compassMarkerIndex = -1;
            /// <summary>
            /// Progress toward goal; -1 marks failure.
            /// </summary>
            protected int progress;

            public void SetBaseContract(Contract c)
            {
                baseContract = c;
            }

            public int GetBaseContractSlot()
            {
                return baseContract.savedIntoSlot;
            }

            public void ForceSetProgress(int p)
            {
                progress = p;
            }

            public int GetProgress()
            {
                return progress;
            }

            /// <summary>
            /// Applies an absolute progress value, as received from the network. Values below 1 are
            /// ignored except -1, which removes the marker and fails the contract. A value not
            /// above the current progress is dropped, so repeated or late messages change nothing.
            /// Otherwise the difference goes to ProgressIncreaseEffects and the objective completes
            /// at goal. Example: progress 1 and SetProgress(2) with goal 2 give a delta of 1 and
            /// complete the objective.
            /// </summary>
            public bool SetProgress(int p, shipManager sm)
            {
                if (p < 1)
                {
                    if (p == -1)
                    {
                        progress = p;
                        CleanUpMarker();
                        // failure
                        baseContract.FailContract();
                    }
                    return false;
                }
                if (p <= progress)
                {
                    return false;
                }
                int delta = p - progress;
                progress = p;
                if (Application.isEditor)
                {
                    Debug.Log(progress);
                }
                // Effects run before the goal check, and an override may change progress in
                // between: ObjectiveHunt sets -1 for a despawned ship, so the check below then
                // sees -1.
                ProgressIncreaseEffects(delta, sm);
                if (progress >= objectiveData.goal)
                {
                    return CompleteObjective(sm);
                }
                else
                {
                    ShowProgress(sm);
                }
                return false;
            }

            /// <summary>
            /// Counts calls that found no cargo, to space out the warning in CollectResources.
            /// </summary>
            private int popupCount = 0;
            /// <summary>
            /// Adds p to progress for local actions such as handing in parcels; a non-positive p
            /// does nothing. It has no upper limit, so progress can pass goal: 11 plus 3 with goal
            /// 12 gives 14 and completes the objective.
            /// </summary>
            public bool IncreaseProgress(int p, shipManager sm)
            {
                if (p < 1)
                {
                    return false;
                }
                progress += p;
                if (Application.isEditor)
                {
                    Debug.Log(progress);
                }
                ProgressIncreaseEffects(p, sm);
                if (progress >= objectiveData.goal)
                {
                    return CompleteObjective(sm);
                }
                else
                {
                    ShowProgress(sm);
                }
                return false;
            }
            /// <summary>
            /// Marks this objective done and lets the contract check its stage; the result is true
            /// only when this completed the whole contract.
            /// </summary>
            public virtual bool CompleteObjective(shipManager sm)
            {
                completed = true;
                return baseContract.CompleteStage();
            }

            public virtual void ShowProgress(shipManager sm)
            {

            }

            protected virtual void ProgressIncreaseEffects(int progressDelta, shipManager sm)
            {

            }

            /// <summary>
            /// Removes the HUD marker and resets the index, so a second call does nothing.
            /// </summary>
            public void CleanUpMarker()
            {
                if (compassMarkerIndex > -1)
                {
                    UI_HUDManager.HUDCanvas.RemoveMarker(compassMarkerIndex);
                    compassMarkerIndex = -1;
                }
            }

            public virtual void StartObjective()
            {

            }

            public virtual void ServerSpawnEncounter()
            {

            }

            public virtual void SpawnEncounter(playercontrol pc)
            {

            }

            /// <summary>
            /// Sends this objective's absolute progress to each living member of the contracted
            /// team, with the contract slot and an optional ship GameObject attached.
            /// </summary>
            public void SetProgressForAllParticipants(GameObject ship = null)
            {
                foreach (playerHP player in GMData.GMDataScript.teamData[baseContract.contractedTeam].livingPlayers)
                {
                    if (player)
                        player.pc.cmds.onlyThisUser.RpcSetContractProgress(objectiveNumber, progress, GetBaseContractSlot(), ship);
                }
            }

            /// <summary>
            /// Default sync: one progress RPC through the given commands, with no ship attached.
            /// </summary>
            public virtual void SyncObjective(commands cmds)
            {
                cmds.RpcSetContractProgress(objectiveNumber, progress, baseContract.savedIntoSlot, null); 
            }

            /// <summary>
            /// Nearby-delivery-point handler that takes parcels from the ship's pads for this
            /// objective. It acts only on the machine with authority over a ship on team 0, and not
            /// after completion. Pads are scanned in order and slots from the last down; each
            /// matching parcel not already marked is marked willBeDeleted and a destroy command is
            /// sent, so a second call before the server acts does not count it again.
            /// </summary>
            public void CollectResources(shipManager sm, CFDeliveryPoint dp)
            {
                if (!sm.HasAuthority() | sm.team != 0)
                {
                    return;
                }
                if (completed)
                {
                    Debug.Log("Taking parcels from completed contract");
                    return;
                }
                bool stop = false;
                int parcelsTaken = 0;
                // pT counts ahead from current progress so the loop knows when the goal will be
                // reached.
                int pT = GetProgress();
                int oG = objectiveData.goal;
                foreach (CargoPad cp in sm.sProps.cargoPads)
                {
                    for (int i = cp.GetCapacity() - 1; i >= 0; i--)
                    {
                        CargoParcel cpar = cp.GetCargoInSlot(i);
                        if (cpar != null && !cpar.willBeDeleted && (int)cpar.cargoType == objectiveData.resource)
                        {
                            cpar.willBeDeleted = true;
                            playercontrol.localPC.cmds.CmdDestroyParcelOnPad(sm.gameObject, cp.sp.partNum, cpar.id);
                            parcelsTaken++;
                            pT++;
                            // Stops once progress would reach goal or after the sixth parcel of
                            // this call (parcelsTaken above 5). Example: progress 10 with goal 12
                            // takes two parcels and stops.
                            if (pT >= oG || parcelsTaken > 5)
                            {
                                stop = true;
                                break;
                            }
                        }
                    }
                    if (stop) { break; }
                }
                // Local progress is applied first; a call that took 0 parcels changes nothing
                // here.
                IncreaseProgress(parcelsTaken, sm);

                // The no-cargo warning shows on the 1st, 6th, 11th and later empty calls, because
                // popupCount is tested before it is incremented.
                if (parcelsTaken == 0)
                {
                    if (popupCount % 5 == 0)
                    {
                        // The cargo name is looked up by the objective's resource id in the global
                        // cargo table.
                        NotificationCenter.Notify("Missing cargo. You do not have the required " + CargoParcel.allCargoDatas.cargoDatas[objectiveData.resource].cargoName + " parcels.");                       
                    }
                    popupCount++;
                    return;
                }

                // The server is told through the pilot's commands component, with the same parcel
                // count, contract slot and ship.
                commands PCORCMDS = sm.pilot.GetComponent<commands>();
                PCORCMDS.CmdIncreaseContractProgress(objectiveNumber, parcelsTaken, GetBaseContractSlot(), sm.gameObject);

            }

            /// <summary>
            /// Pickup counterpart of CollectResources. It counts free slots on pads that are alive
            /// and allowed to auto-load, up to what is still needed and at most 4 per call, and
            /// reports that count as progress locally and to the server. It only counts slots.
            /// Example: goal 16 and progress 14 count 2 free slots and stop; with 12 still needed
            /// it stops at 4.
            /// </summary>
            public void LoadResources(shipManager sm, CFDeliveryPoint dp)
            {
                if (!sm.HasAuthority() | sm.team != 0)
                {
                    return;
                }
                if (completed)
                {
                    Debug.Log("Taking parcels from completed contract");
                    return;
                }
                bool stop = false;
                int parcelsTaken = 0;
                
                int pT = GetProgress();
                int oG = objectiveData.goal;
                int need = oG - pT;
                foreach (CargoPad cp in sm.sProps.cargoPads)
                {
                    // exclude broken pads and pads that must not be auto-loaded
                    if (!cp.sp.alive | cp.doNotAutoLoad)
                    {
                        continue;
                    }
                    for (int i = 0; i < cp.GetCapacity(); i++)
                    {
                        if (!cp.SlotOccupied(i))
                        {
                            parcelsTaken++;
                            if (parcelsTaken >= need || parcelsTaken >= 4)
                            {
                                stop = true;
                                break;
                            }
                        }
                        
                    }
                    if (stop) { break; }
                }
                IncreaseProgress(parcelsTaken, sm);

                if (parcelsTaken == 0)
                {
                    return;
                }

                commands PCORCMDS = sm.pilot.GetComponent<commands>();
                PCORCMDS.CmdIncreaseContractProgress(objectiveNumber, parcelsTaken, GetBaseContractSlot(), sm.gameObject);
            }

            /// <summary>
            /// Base cleanup only removes the marker; objective types also drop their subscriptions,
            /// timers, dump groups or ships.
            /// </summary>
            public virtual void CleanUpObjective()
            {
                CleanUpMarker();
            }

            /// <summary>
            /// Server route to failure: -1 fails the contract on this machine, then the -1 is sent
            /// to every living team member.
            /// </summary>
            protected void ServerFailContract()
            {
                SetProgress(-1, null);
                SetProgressForAllParticipants();
            }
        }

            /// <summary>
            /// One delivery leg. The server may fail it when its timer runs out and may spawn a
            /// defender near the target. A local client shows markers and takes parcels either from
            /// the ship's pads near the delivery point or as parcels carried by hand to its cargo
            /// dump.
            /// </summary>
            [Serializable]
            public class ObjectiveDelivery : Objective
            {
                public bool defended;
                /// <summary>
                /// Set once a defender has spawned so CheckForDefenderSpawn stops.
                /// </summary>
                private bool spawnedDefender;
                /// <summary>
                /// Resolved in StartObjective from location and subDestinationID.
                /// </summary>
                private CFDeliveryPoint deliveryPoint;
                private CargoDump cargoDump;

                public bool timed;
                private Timer objectiveTimer;

                /// <summary>
                /// Marker and nearby-event cleanup happens only on machines with a local player;
                /// the timer is disposed on every machine before the contract is told.
                /// </summary>
                public override bool CompleteObjective(shipManager sm)
                {
                    if (playercontrol.localPC)
                    {
                        CleanUpMarker();
                        deliveryPoint.UnsubscribeNearbyEvent(CollectResources);
                        if (baseContract.showPopups)
                        {
                            string parcelName = CargoParcel.GetResourceName(objectiveData.resource);
                            NotificationCenter.Notify("Delivery complete. " + objectiveData.goal.ToString() + " parcels of " + parcelName + ".");
                        }
                    }

                    DisposeOfTimer();
                    return base.CompleteObjective(sm);
                }

                protected override void ProgressIncreaseEffects(int progressDelta, shipManager sm)
                {
                    base.ProgressIncreaseEffects(progressDelta, sm);
                }

                /// <summary>
                /// Where popups are shown, each partial hand-in shows the cargo name with progress
                /// over goal.
                /// </summary>
                public override void ShowProgress(shipManager sm)
                {
                    base.ShowProgress(sm);
                    if (baseContract.showPopups)
                    {
                        string progressString = "Delivered " + CargoParcel.allCargoDatas.cargoDatas[objectiveData.resource].cargoName + ". (" + progress.ToString() + "/" + objectiveData.goal.ToString() + ")";
                        QuestManager.qm.ChallengePopup(progressString);
                    }
                }

                /// <summary>
                /// Pinned popups created for the timer countdown, updated and unpinned through this
                /// list.
                /// </summary>
                List<NotificationPopup> notifications = new List<NotificationPopup>();
                /// <summary>
                /// Same table as DeliveryContractData.GetTimeLimit, read from the contract's
                /// difficulty: difficulty 1 gives 15, so the timer below gets 60 * 15 = 900.
                /// </summary>
                public int GetTimeLimit()
                {
                    switch (baseContract.difficulty)
                    {
                        case 0:
                            return 10;
                        case 1:
                            return 15;
                        case 2:
                            return 10;
                        case 3:
                            return 20;
                        case 4:
                            return 20;
                    }
                    return 10;
                }

                public override void StartObjective()
                {
                    base.StartObjective();
                    // The delivery point is looked up on every machine because the handlers and
                    // cleanup below use it.
                    deliveryPoint = CellManager.cellManager.GetCellData(objectiveData.location).cfDeliveryPoints[objectiveData.subDestinationID];

                    // Only the server links the timer's end to failure; other machines keep the
                    // timer for the countdown text.
                    if (timed)
                    {
                        objectiveTimer = GMData.GMDataScript.AddTimer(60 * GetTimeLimit());
                        if (NetworkServer.active & objectiveTimer != null)
                        {
                            objectiveTimer.onComplete += (t) =>
                            {
                                ServerFailContract();
                            };
                        }
                    }

                    if (playercontrol.localPC)
                    {
                        string parcelName = CargoParcel.GetResourceName(objectiveData.resource);
                        cargoDump = deliveryPoint.cargoDump;
                        // When the delivery point has a cargo dump, parcels can also be carried to
                        // the dump by hand (SubmitParcel) and the marker points at the dump;
                        // otherwise it points at the delivery point. Pad collection through
                        // CollectResources is subscribed in both cases.
                        if (cargoDump)
                        {
                            cargoDump.onDumpActivated += SubmitParcel;
                            compassMarkerIndex = UI_HUDManager.HUDCanvas.AddCompassMarker(1, new UI_HUDManager.CompassMarker(cargoDump.transform), "Deliver " + parcelName, true);
                        }
                        else
                        {
                            compassMarkerIndex = UI_HUDManager.HUDCanvas.AddCompassMarker(1, new UI_HUDManager.CompassMarker(deliveryPoint.transform), "Deliver " + parcelName, true);
                        }
                        deliveryPoint.SubscribeNearbyEvent(CollectResources);
                        if (baseContract.showPopups)
                        {
                            UI_HUDManager.HUDCanvas.QuestCompletePopup("Contract: Cargo Delivery", "Deliver " + objectiveData.goal.ToString() + " parcels of " + parcelName + " to " + CellManager.cellManager.GetCellData(objectiveData.location).cellName + ".", string.Empty);
                            // A timed leg gets a pinned notification whose text is refreshed on
                            // each timer update; an untimed leg gets a plain acceptance notice.
                            if (objectiveTimer != null)
                            {
                                NotificationCenter.Notification n = new NotificationCenter.Notification("Deliver " + objectiveData.goal.ToString() + " " + parcelName + $" in {ContractAbandoner.FormatTime(objectiveTimer.GetTimeRemaining())}");
                                n.pinned = true;
                                NotificationCenter.createNotification?.Invoke(n, notifications);
                                objectiveTimer.onUpdate += UpdateNotifications;
                            }
                            else
                            {
                                NotificationCenter.Notification n = new NotificationCenter.Notification("Delivery contract accepted.");
                                NotificationCenter.createNotification?.Invoke(n, null);
                            }
                        }
                    }

                    // The server watches each living team member's cell changes so a defender can
                    // spawn when one of them nears the target.
                    if (defended)
                    {
                        if (NetworkServer.active)
                        {
                            foreach (playerHP playerHP in GMData.GMDataScript.teamData[baseContract.contractedTeam].livingPlayers)
                            {
                                playerHP.pc.playerEnteredCellEventHandler += CheckForDefenderSpawn;
                            }
                        }
                    }

                    // Difficulty 4 legs also warn rival clans that hold the giver cell or the
                    // target cell.
                    if (NetworkServer.active & baseContract.difficulty == 4)
                    {
                        baseContract.WarnRivalFactions(objectiveData.location);
                    }
                }

                /// <summary>
                /// Rebuilds the countdown text and writes it to each popup that still exists;
                /// destroyed popups compare equal to null and are skipped.
                /// </summary>
                private void UpdateNotifications(Timer t)
                {
                    string parcelName = CargoParcel.GetResourceName(objectiveData.resource);
                    string notifyText = "Deliver " + objectiveData.goal.ToString() + " " + parcelName;
                    notifyText += $" in {ContractAbandoner.FormatTime(objectiveTimer.GetTimeRemaining())}";
                    foreach (NotificationPopup notification in notifications)
                    {
                        if (notification)
                        {
                            notification.text.text = notifyText;
                        }
                    }
                }

                /// <summary>
                /// Server-side cell-entered handler. Once a defender exists it unsubscribes the
                /// calling player and returns. A player whose cell has a squared distance below 4
                /// from the target, which is the 3x3 block around it (offset (1,1) gives 2, (2,0)
                /// gives 4), triggers a spawn, but only when the target cell holds no ships.
                /// </summary>
                private void CheckForDefenderSpawn(playercontrol pc)
                {
                    if (spawnedDefender | this == null | objectiveData == null)
                    {
                        pc.playerEnteredCellEventHandler -= CheckForDefenderSpawn;
                        return;
                    }
                    if ((pc.currentCell - objectiveData.location).sqrMagnitude < 4)
                    {
                        // actually spawn
                        CellData cell = CellManager.cellManager.GetCellData(objectiveData.location.x, objectiveData.location.y);
                        if (cell && cell.shipsInCellCount == 0)
                        {
                            spawnedDefender = true;
                            pc.playerEnteredCellEventHandler -= CheckForDefenderSpawn;
                            Transform dt = deliveryPoint.transform;
                            int multiplier;
                            // The defender comes from the outpost spawn set, appears 30 units
                            // ahead of and 30 units above the delivery point, belongs to the last
                            // team slot, and receives the bounty multiplier returned by the roll.
                            AirshipGenerator.AsyncFileToShip(CellData.ShipSpawn.RollOnSpawnSet(CellManager.cellManager.outpostSpawns.shipSpawns, out multiplier), dt.position + dt.forward * 30 + (Vector3.up * 30), Quaternion.identity, commands.cmds, 7, GMData.GMDataScript.teamData.Length - 1).GetComponent<shipManager>().GiveBounty(multiplier);
                        }
                    }
                }

                /// <summary>
                /// Cleans up the timer and unpins its notifications; the timer field is nulled, so
                /// a later call leaves it alone.
                /// </summary>
                private void DisposeOfTimer()
                {
                    if (objectiveTimer != null)
                    {
                        objectiveTimer.CleanUp();
                        objectiveTimer = null;
                    }

                    foreach (NotificationPopup notification in notifications)
                    {
                        if (notification)
                        {
                            notification.notification.pinned = false;
                            notification.Unpin();
                        }
                    }
                }

                /// <summary>
                /// Undoes what StartObjective set up: marker, timer, nearby subscription, defender
                /// watchers and the cargo dump handler. The delivery point is looked up again from
                /// location and ID here.
                /// </summary>
                public override void CleanUpObjective()
                {
                    base.CleanUpObjective();

                    DisposeOfTimer();

                    CellManager.cellManager.GetCellData(objectiveData.location).cfDeliveryPoints[objectiveData.subDestinationID].UnsubscribeNearbyEvent(CollectResources);
                    if (defended)
                    {
                        foreach (playerHP playerHP in GMData.GMDataScript.teamData[baseContract.contractedTeam].livingPlayers)
                        {
                            playerHP.pc.playerEnteredCellEventHandler -= CheckForDefenderSpawn;
                        }
                    }
                    if (cargoDump)
                    {
                        cargoDump.onDumpActivated -= SubmitParcel;
                    }
                }

                public CFDeliveryPoint GetDeliveryPoint()
                {
                    return deliveryPoint;
                }

                /// <summary>
                /// Cargo dump activation handler. success is shared by every subscriber of the
                /// dump, so once one objective has taken the parcel the others return. The player
                /// must hold an InventoryCargo of this objective's resource; the parcel is dropped,
                /// destroyed through a command, and counted as one unit locally and on the server.
                /// </summary>
                public void SubmitParcel(playercontrol pc, ref bool success)
                {
                    bool complete = true;
                    if (success)
                    {
                        return;
                    }
                    if (!pc.activeTool)
                    {
                        return;
                    }
                    if (!(pc.activeTool is InventoryCargo))
                    {
                        return;
                    }
                    InventoryCargo ic = (InventoryCargo)pc.activeTool;

                    if ((int)ic.cargoParcel.cargoType != objectiveData.resource)
                    {
                        return;
                    }
                    success |= complete;
                    pc.inventory.QuickDropActiveTool(false);
                    UIAudiomanager.UIAM.stowParcel.Play();
                    pc.cmds.CmdDestroyParcel(ic.cargoParcel.id);
                    IncreaseProgress(1, null);
                    pc.cmds.CmdIncreaseContractProgress(objectiveNumber, 1, baseContract.savedIntoSlot, null);
                }
            }

            /// <summary>
            /// Hunt flow: entering the target cell asks the server to spawn the quarry (progress
            /// 1), clients link to it, and its defeat reported by a client raises progress to 2. A
            /// despawned quarry or a server failure sets -1. The clan's activeAttacks count rises
            /// on start and falls on completion and on cleanup.
            /// </summary>
            [Serializable]
            public class ObjectiveHunt : Objective
            {
                public shipManager huntShip;

                public shipManager backupShip;
                public bool spawnBackupShip;
                public bool cowardly;

                /// <summary>
                /// True when the quarry was spawned as a clan encounter; it removes influence and
                /// bounty rewards and makes cleanup destroy the ships.
                /// </summary>
                public bool spawnedClanShip;

                public override bool CompleteObjective(shipManager sm)
                {
                    if (playercontrol.localPC)
                    {
                        CleanUpMarker();
                        if (baseContract.showPopups)
                        {
                            NotificationCenter.Notify("Hunt contract quarry defeated.");
                        }
                    }
                    // The server lowers the clan's active attack count when the quarry is beaten.
                    if (NetworkServer.active)
                    {
                        GMData.GameTeamData gtd = GMData.GMDataScript.teamData[baseContract.contractedTeam];
                        if (gtd.clanData != null)
                        {
                            gtd.clanData.activeAttacks -= 1;
                        }
                    }
                    return base.CompleteObjective(sm);
                }

                /// <summary>
                /// At progress 2 the server stops listening for defeat on that ship. If the ship
                /// had despawned rather than been beaten, SetProgress(-1) fails the contract, and
                /// since progress is then -1 the caller's goal check that follows does not complete
                /// the objective.
                /// </summary>
                protected override void ProgressIncreaseEffects(int progressDelta, shipManager sm)
                {
                    base.ProgressIncreaseEffects(progressDelta, sm);
                    // at progress two the quarry is defeated; stop listening for kill events
                    if (progress == 2 && NetworkServer.active)
                    {
                        sm.sProps.shipDefeatedEvent -= HuntedShipDestroyed;
                        if (sm.despawned)
                        {
                            SetProgress(-1, sm);                            
                        }
                    }
                }

                /// <summary>
                /// Progress 1 makes the spawned ship the marker target and listens for its defeat;
                /// progress -1 fails the contract. Both happen only where popups are shown.
                /// </summary>
                public override void ShowProgress(shipManager sm)
                {
                    if (baseContract.showPopups)
                    {
                        if (progress == 1)
                        {
                            QuestManager.qm.ChallengePopup("Quarry spotted nearby.");
                            LinkHuntShip(sm);
                        }
                        else if (progress == -1)
                        {
                            baseContract.FailContract();
                            CleanUpMarker();
                        }
                    }
                }

                /// <summary>
                /// Shows a cell marker and registers SpawnEncounter for the local player's cell
                /// changes. The server counts an active attack for the team's clan and, at
                /// difficulty 4, warns rivals.
                /// </summary>
                public override void StartObjective()
                {
                    base.StartObjective();
                    if (playercontrol.localPC)
                    {
                        compassMarkerIndex = UI_HUDManager.HUDCanvas.AddCompassMarker(2, new UI_HUDManager.CompassMarker(objectiveData.location, objectiveData.sublocation), "", true);
                        if (baseContract.showPopups)
                        {
                            UI_HUDManager.HUDCanvas.QuestCompletePopup("Contract: Hunt", "Quarry spotted at " + CellManager.cellManager.GetCellData(objectiveData.location).cellName + ".", string.Empty);
                            NotificationCenter.Notification n = new NotificationCenter.Notification("Hunt contract accepted.");
                            NotificationCenter.createNotification?.Invoke(n, null);
                        }
                        if (Application.isEditor)
                        {
                            Debug.Log("registered spawn event");
                        }
                        playercontrol.localPC.playerEnteredCellEventHandler += SpawnEncounter;
                    }

                    if (NetworkServer.active)
                    {
                        GMData.GameTeamData gtd = GMData.GMDataScript.teamData[baseContract.contractedTeam];
                        if (gtd.clanData != null)
                        {
                            gtd.clanData.activeAttacks += 1;
                        }
                    }

                    if (NetworkServer.active & baseContract.difficulty == 4)
                    {
                        baseContract.WarnRivalFactions(objectiveData.location);
                    }
                }

                /// <summary>
                /// Swaps the cell marker for one that follows the ship and subscribes to the ship's
                /// defeat event.
                /// </summary>
                public void LinkHuntShip(shipManager ship)
                {
                    CleanUpMarker();
                    compassMarkerIndex = UI_HUDManager.HUDCanvas.AddCompassMarker(2, new UI_HUDManager.CompassMarker(ship.transform), "", true);
                    ship.sProps.shipDefeatedEvent += HuntedShipDestroyed;
                    huntShip = ship;
                }

                /// <summary>
                /// Local handler for the quarry's defeat event. A despawned ship only logs in the
                /// editor; a real defeat sends CmdHuntShipDefeated with the slot, objective number
                /// and ship. Either way the handler removes itself.
                /// </summary>
                private void HuntedShipDestroyed(shipManager sm)
                {
                    if (playercontrol.localPC)
                    {
                        if (sm.despawned)
                        {
                            if (Application.isEditor)
                            {
                                Debug.Log("hunt ship escaped");
                            }
                        }
                        else
                        {
                            if (Application.isEditor)
                            {
                                Debug.Log("hunt ship defeated");
                            }
                            playercontrol.localPC.cmds.CmdHuntShipDefeated(baseContract.savedIntoSlot, objectiveNumber, sm.gameObject);
                        }
                        sm.sProps.shipDefeatedEvent -= HuntedShipDestroyed;
                    }
                }

                /// <summary>
                /// First entry of this player into the target cell: request a spawn when the quarry
                /// is not out yet. Both branches unsubscribe, so later entries do nothing.
                /// </summary>
                public override void SpawnEncounter(playercontrol pc)
                {
                    if (pc.currentCell == objectiveData.location)
                    {
                        if (Application.isEditor)
                        {
                            Debug.Log("event triggered " + progress.ToString());
                        }
                        if (progress < 1)
                        {
                            if (Application.isEditor)
                            {
                                Debug.Log("request sent");
                            }
                            pc.cmds.CmdRequestHuntSpawn(baseContract.savedIntoSlot, objectiveNumber);
                            pc.playerEnteredCellEventHandler -= SpawnEncounter;
                        }
                        else
                        {
                            pc.playerEnteredCellEventHandler -= SpawnEncounter;
                        }
                    }
                }

                /// <summary>
                /// Spawns the quarry while progress is below 1, then sets progress 1 and tells the
                /// team, with the ship attached.
                /// </summary>
                public override void ServerSpawnEncounter()
                {
                    if (progress < 1)
                    {
                        CellData cellData = CellManager.cellManager.GetCellData(objectiveData.location);
                        // The default owner is the last team slot in teamData.
                        int team = GMData.GMDataScript.teamData.Length - 1;
                        // Objective difficulty above 3 marks a clan encounter. In PvP, when
                        // another clan is the main influencer of the cell, the ship belongs to
                        // that clan's team. spawnedClanShip is set in either case.
                        if (objectiveDifficulty > 3)
                        {
                            if (cellData.mainInfluencer != null)
                            {
                                if (GMData.GMDataScript.pvp && cellData.mainInfluencer.factionID != GMData.GMDataScript.teamData[baseContract.contractedTeam].clanID)
                                {
                                    GMData.ClanData cd = GMData.GMDataScript.GetClanData(cellData.mainInfluencer.factionID);
                                    if (cd != null)
                                    {
                                        team = cd.GetClanTeam();
                                    }
                                }
                            }
                            spawnedClanShip = true;
                        }
                        shipManager enemyShip = cellData.SpawnHuntShip(Mathf.Clamp(objectiveDifficulty, 0, 3), team, !spawnedClanShip, true);
                        
                        // A cowardly quarry is sent to the cell it spawned in, or one cell toward
                        // +x when it spawned in the target cell, since the offset to the target is
                        // added back onto the target. Others are called to the target cell.
                        if (cowardly)
                        {
                            Vector2Int cellLocation = CellManager.cellManager.GetCellOfPosition(enemyShip.transform.position);
                            cellLocation -= cellData.location;
                            if (cellLocation.sqrMagnitude < 1)
                            {
                                cellLocation = Vector2Int.right;
                            }
                            cellLocation = cellData.location + cellLocation;
                            enemyShip.RpcCallToCell(cellLocation.x, cellLocation.y);
                        }
                        else
                        {
                            enemyShip.RpcCallToCell(cellData.location.x, cellData.location.y);
                        }

                        huntShip = enemyShip;
                        if (baseContract.showPopups)
                        {
                            NotificationCenter.Notify("Hunt contract quarry spotted nearby.");
                        }

                        // Buff values: 1.5 max HP normally and 2 for ghost or clan encounters.
                        // Ghosts always get the second buff flag and 10 extra bounty; other
                        // quarries get the same with a 5 percent chance while the time of day is
                        // below 0.2.
                        float maxHP = 1.5f;
                        float handCannonPower = 1f;
                        bool ghostContract = baseContract.baseContract.special == 1;
                        if ((ghostContract) | objectiveDifficulty > 3)
                        {
                            maxHP = 2;
                            handCannonPower = 1;
                        }
                        if (ghostContract)
                        {
                            enemyShip.ServerBuffShip(handCannonPower, 1, maxHP);
                            enemyShip.bounty += 10;
                        }
                        else if (GMData.GMDataScript.GetTimeOfDay() < 0.2f & UnityEngine.Random.Range(0f, 1f) > 0.95f)
                        {
                            enemyShip.ServerBuffShip(handCannonPower, 1, maxHP);
                            enemyShip.bounty += 10;
                        }
                        else
                        {
                            enemyShip.ServerBuffShip(handCannonPower, 0, maxHP);
                        }
                        // SetProgress(1, ship) runs this machine's own ShowProgress with the ship,
                        // then the same progress and ship are sent to the team.
                        SetProgress(1, enemyShip);
                        SetProgressForAllParticipants(enemyShip.gameObject);
                        // The backup ship uses the spawn set for difficulty minus one, clamped to
                        // 0..3. It appears 60 units to the quarry's right on the same team, gets a
                        // bounty only for non-clan encounters, and is called to the target cell.
                        if (spawnBackupShip)
                        {
                            
                            SaveData3 bsd = CellData.ShipSpawn.RollOnSpawnSet(CellManager.cellManager.airshipSpawnsByDifficulty[Mathf.Clamp(baseContract.difficulty - 1, 0, 3)].shipSpawns, out int bounty);
                            backupShip = AirshipGenerator.AsyncFileToShip(bsd, enemyShip.transform.position + (enemyShip.transform.right * 60), enemyShip.transform.rotation, commands.cmds, 7, team).GetComponent<shipManager>();
                            if (!spawnedClanShip)
                            {
                                backupShip.GiveBounty(bounty);
                            }
                            backupShip.RpcCallToCell(cellData.location.x, cellData.location.y);
                            backupShip.ServerBuffShip(handCannonPower, 0, maxHP);
                        }
                    }
                }

                /// <summary>
                /// The quarry's GameObject is attached only while progress is 1 and the ship still
                /// exists.
                /// </summary>
                public override void SyncObjective(commands cmds)
                {
                    GameObject cObj = null;
                    if (progress == 1 & huntShip)
                    {
                        cObj = huntShip.gameObject;
                    }
                    cmds.RpcSetContractProgress(objectiveNumber, progress, baseContract.savedIntoSlot, cObj);
                }

                /// <summary>
                /// Removes the spawn handler and the defeat subscription. A clan quarry and its
                /// backup ship are destroyed, and the server lowers the clan's active attack count.
                /// </summary>
                public override void CleanUpObjective()
                {
                    base.CleanUpObjective();
                    if (playercontrol.localPC)
                    {
                        playercontrol.localPC.playerEnteredCellEventHandler -= SpawnEncounter;
                    }
                    if (huntShip)
                    {
                        huntShip.sProps.shipDefeatedEvent -= HuntedShipDestroyed;
                    }
                    if (spawnedClanShip)
                    {
                        if (huntShip)
                        {
                            damageManager.DestroyShip(huntShip, true);
                        }
                        if (backupShip)
                        {
                            damageManager.DestroyShip(backupShip, true);
                        }
                    }
                    if (NetworkServer.active)
                    {
                        GMData.GameTeamData gtd = GMData.GMDataScript.teamData[baseContract.contractedTeam];
                        if (gtd.clanData != null)
                        {
                            gtd.clanData.activeAttacks -= 1;
                        }
                    }
                }
            }


            /// <summary>
            /// Harvest hand-in at the giver cell: at the provider's delivery point when
            /// providerIndex is set, or at any delivery point in that cell otherwise.
            /// </summary>
            [Serializable]
            public class ObjectiveHarvest : Objective
            {
                private CFDeliveryPoint deliveryPoint;
                private CargoDump cargoDump;

                public override bool CompleteObjective(shipManager sm)
                {
                    if (playercontrol.localPC)
                    {
                        CleanUpMarker();
                        CellData cell = CellManager.cellManager.GetCellData(baseContract.baseContract.givenByX, baseContract.baseContract.givenByY);
                        // The unsubscribe branch matches the one StartObjective used to subscribe.
                        if (baseContract.baseContract.providerIndex > -1)
                        {
                            deliveryPoint.UnsubscribeNearbyEvent(CollectResources);
                            if (cargoDump)
                            {
                                cargoDump.onDumpActivated -= SubmitParcel;
                            }
                        }
                        else
                        {
                            foreach (CFDeliveryPoint cfd in cell.cfDeliveryPoints)
                            {
                                cfd.UnsubscribeNearbyEvent(CollectResources);
                                if (cfd.cargoDump)
                                {
                                    cfd.cargoDump.onDumpActivated -= SubmitParcel;
                                }
                            }
                        }
                        if (baseContract.showPopups)
                        {
                            string parcelName = CargoParcel.GetResourceName(objectiveData.resource);
                            NotificationCenter.Notify("Harvest complete. " + objectiveData.goal.ToString() + " parcels of " + parcelName + ".");
                        }
                        // Harvesting each of three resources sets a flag in GMData; once all three
                        // are set they are cleared together and the harvestEverything challenge
                        // advances.
                        switch ((CargoParcel.CargoItem)objectiveData.resource)
                        {
                            case CargoParcel.CargoItem.aetherium:
                                GMData.GMDataScript.acceptedAetheriumRefine = true;
                                break;
                            case CargoParcel.CargoItem.nitranite:
                                GMData.GMDataScript.acceptedNitraniteRefine = true;
                                break;
                            case CargoParcel.CargoItem.wood:
                                GMData.GMDataScript.acceptedWoodRefine = true;
                                break;
                        }

                        if (GMData.GMDataScript.acceptedAetheriumRefine & GMData.GMDataScript.acceptedNitraniteRefine & GMData.GMDataScript.acceptedWoodRefine)
                        {
                            GMData.GMDataScript.acceptedAetheriumRefine = false;
                            GMData.GMDataScript.acceptedNitraniteRefine = false;
                            GMData.GMDataScript.acceptedWoodRefine = false;
                            QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.harvestEverything, 1);
                        }
                    }
                    return base.CompleteObjective(sm);
                }

                protected override void ProgressIncreaseEffects(int progressDelta, shipManager sm)
                {
                    base.ProgressIncreaseEffects(progressDelta, sm);
                }

                public override void ShowProgress(shipManager sm)
                {
                    if (baseContract.showPopups)
                    {
                        string progressString = "Cargo delivered. (" + progress.ToString() + "/" + objectiveData.goal.ToString() + ")";
                        QuestManager.qm.ChallengePopup(progressString);
                    }
                }

                /// <summary>
                /// Local setup: subscribe the chosen delivery points and their dumps, then add a
                /// marker with a resource info button.
                /// </summary>
                public override void StartObjective()
                {
                    base.StartObjective();
                    if (playercontrol.localPC)
                    {
                        string parcelName = CargoParcel.GetResourceName(objectiveData.resource);

                        CellData cell = CellManager.cellManager.GetCellData(baseContract.baseContract.givenByX, baseContract.baseContract.givenByY);
                        if (baseContract.baseContract.providerIndex > -1)
                        {
                            deliveryPoint = cell.GetContractProvider(baseContract.baseContract.providerIndex).deliveryPoint;
                            CFDeliveryPoint dp = deliveryPoint;
                            dp.SubscribeNearbyEvent(CollectResources);
                            // sublocation is stored as the world offset from the cell to the
                            // delivery point.
                            objectiveData.sublocation = dp.transform.position - cell.transform.position;
                            if (deliveryPoint.cargoDump)
                            {
                                cargoDump = deliveryPoint.cargoDump;
                                cargoDump.onDumpActivated += SubmitParcel;
                            }
                        }
                        else
                        {
                            foreach (CFDeliveryPoint cfd in cell.cfDeliveryPoints)
                            {
                                cfd.SubscribeNearbyEvent(CollectResources);
                                // When every point in the cell is subscribed, each pass overwrites
                                // sublocation, so the last point in the list sets the marker.
                                objectiveData.sublocation = cfd.transform.position - cell.transform.position;
                                if (cfd.cargoDump)
                                {
                                    cfd.cargoDump.onDumpActivated += SubmitParcel;
                                }
                            }
                        }
                        compassMarkerIndex = UI_HUDManager.HUDCanvas.AddCompassMarker(3, new UI_HUDManager.CompassMarker(objectiveData.location, objectiveData.sublocation), "Harvest " + objectiveData.goal.ToString() + " " + parcelName, true);
                        // The marker also gets a button that opens the info window for this
                        // resource.
                        UI_HUDManager.HUDCanvas.AddMarkerButton(compassMarkerIndex, UI_HUDManager.HUDCanvas.resourceInfoWindows[objectiveData.resource]);

                        if (baseContract.showPopups)
                        {
                            UI_HUDManager.HUDCanvas.QuestCompletePopup("Contract: Resource Harvest", "Deliver " + objectiveData.goal.ToString() + " parcels of " + parcelName + " to " + CellManager.cellManager.GetCellData(objectiveData.location).cellName + ".", string.Empty);
                            NotificationCenter.Notification n = new NotificationCenter.Notification("Harvest contract accepted.");
                            NotificationCenter.createNotification?.Invoke(n, null);
                        }
                    }
                }

                /// <summary>
                /// Mirrors StartObjective's subscriptions for the same provider choice.
                /// </summary>
                public override void CleanUpObjective()
                {
                    base.CleanUpObjective();
                    if (playercontrol.localPC)
                    {
                        if (baseContract.baseContract.providerIndex > -1)
                        {
                            deliveryPoint.UnsubscribeNearbyEvent(CollectResources);
                            if (cargoDump)
                            {
                                cargoDump.onDumpActivated -= SubmitParcel;
                            }
                        }
                        else
                        {
                            CellData cell = CellManager.cellManager.GetCellData(baseContract.baseContract.givenByX, baseContract.baseContract.givenByY);
                            foreach (CFDeliveryPoint cfd in cell.cfDeliveryPoints)
                            {
                                cfd.UnsubscribeNearbyEvent(CollectResources);
                                if (cfd.cargoDump)
                                {
                                    cfd.cargoDump.onDumpActivated -= SubmitParcel;
                                }
                            }
                        }
                    }
                }

                /// <summary>
                /// Same hand-in rules as ObjectiveDelivery.SubmitParcel.
                /// </summary>
                public void SubmitParcel(playercontrol pc, ref bool success)
                {
                    bool complete = true;
                    if (success)
                    {
                        return;
                    }
                    if (!pc.activeTool)
                    {
                        return;
                    }
                    if (!(pc.activeTool is InventoryCargo))
                    {
                        return;
                    }
                    InventoryCargo ic = (InventoryCargo)pc.activeTool;

                    if ((int)ic.cargoParcel.cargoType != objectiveData.resource)
                    {
                        return;
                    }
                    success |= complete;
                    pc.inventory.QuickDropActiveTool(false);
                    UIAudiomanager.UIAM.stowParcel.Play();
                    pc.cmds.CmdDestroyParcel(ic.cargoParcel.id);
                    IncreaseProgress(1, null);
                    pc.cmds.CmdIncreaseContractProgress(objectiveNumber, 1, baseContract.savedIntoSlot, null);
                }
            }

            /// <summary>
            /// Drop-off objective used by smuggling, with its message texts held in completeMessage
            /// and goalString. It works like ObjectiveHarvest but reads the cell from
            /// objectiveData.location, while cleanup reads the giver cell; the smuggling builder
            /// sets both to the same cell.
            /// </summary>
            [Serializable]
            public class ObjectiveDropOff : Objective
            {
                private CFDeliveryPoint deliveryPoint;
                private CargoDump cargoDump;
                public bool warnRivals;

                public override bool CompleteObjective(shipManager sm)
                {
                    if (playercontrol.localPC)
                    {
                        CleanUpMarker();
                        CellData cell = CellManager.cellManager.GetCellData(objectiveData.location);
                        if (baseContract.baseContract.providerIndex > -1)
                        {
                            deliveryPoint.UnsubscribeNearbyEvent(CollectResources);
                            if (cargoDump)
                            {
                                cargoDump.onDumpActivated -= SubmitParcel;
                            }
                        }
                        else
                        {
                            foreach (CFDeliveryPoint cfd in cell.cfDeliveryPoints)
                            {
                                cfd.UnsubscribeNearbyEvent(CollectResources);
                                if (cfd.cargoDump)
                                {
                                    cfd.cargoDump.onDumpActivated -= SubmitParcel;
                                }
                            }
                        }
                        if (baseContract.showPopups)
                        {
                            string parcelName = CargoParcel.GetResourceName(objectiveData.resource);
                            NotificationCenter.Notify(completeMessage + " " + objectiveData.goal.ToString() + " parcels of " + parcelName + ".");
                        }
                    }
                    return base.CompleteObjective(sm);
                }

                protected override void ProgressIncreaseEffects(int progressDelta, shipManager sm)
                {
                    base.ProgressIncreaseEffects(progressDelta, sm);
                }

                /// <summary>
                /// Completion and marker texts; the fields can be set per instance.
                /// </summary>
                public string completeMessage = "Delivery Complete";
                public string goalString = "Deliver";

                public override void ShowProgress(shipManager sm)
                {
                    if (baseContract.showPopups)
                    {
                        string progressString = "Cargo delivered. (" + progress.ToString() + "/" + objectiveData.goal.ToString() + ")";
                        QuestManager.qm.ChallengePopup(progressString);
                    }
                }

                public override void StartObjective()
                {
                    base.StartObjective();
                    if (playercontrol.localPC)
                    {
                        string parcelName = CargoParcel.GetResourceName(objectiveData.resource);
                        CellData cell = CellManager.cellManager.GetCellData(objectiveData.location);
                        if (baseContract.baseContract.providerIndex > -1)
                        {
                            deliveryPoint = cell.GetContractProvider(baseContract.baseContract.providerIndex).deliveryPoint;
                            CFDeliveryPoint dp = deliveryPoint;
                            dp.SubscribeNearbyEvent(CollectResources);
                            objectiveData.sublocation = dp.transform.position - cell.transform.position;
                            if (deliveryPoint.cargoDump)
                            {
                                cargoDump = deliveryPoint.cargoDump;
                                cargoDump.onDumpActivated += SubmitParcel;
                            }
                        }
                        else
                        {
                            foreach (CFDeliveryPoint cfd in cell.cfDeliveryPoints)
                            {
                                cfd.SubscribeNearbyEvent(CollectResources);
                                objectiveData.sublocation = cfd.transform.position - cell.transform.position;
                                if (cfd.cargoDump)
                                {
                                    cfd.cargoDump.onDumpActivated += SubmitParcel;
                                }
                            }
                        }
                        string s = goalString + " " + objectiveData.goal.ToString() + " " + parcelName;
                        compassMarkerIndex = UI_HUDManager.HUDCanvas.AddCompassMarker(3, new UI_HUDManager.CompassMarker(objectiveData.location, objectiveData.sublocation), s, true);
                    }

                    // The server warns rivals when the builder enabled warnRivals.
                    if (NetworkServer.active & warnRivals)
                    {
                        baseContract.WarnRivalFactions(objectiveData.location);
                    }
                }

                public override void CleanUpObjective()
                {
                    base.CleanUpObjective();
                    if (playercontrol.localPC)
                    {
                        if (baseContract.baseContract.providerIndex > -1)
                        {
                            deliveryPoint.UnsubscribeNearbyEvent(CollectResources);
                            if (cargoDump)
                            {
                                cargoDump.onDumpActivated -= SubmitParcel;
                            }
                        }
                        else
                        {
                            CellData cell = CellManager.cellManager.GetCellData(baseContract.baseContract.givenByX, baseContract.baseContract.givenByY);
                            foreach (CFDeliveryPoint cfd in cell.cfDeliveryPoints)
                            {
                                cfd.UnsubscribeNearbyEvent(CollectResources);
                                if (cfd.cargoDump)
                                {
                                    cfd.cargoDump.onDumpActivated -= SubmitParcel;
                                }
                            }
                        }
                    }
                }

                public void SubmitParcel(playercontrol pc, ref bool success)
                {
                    bool complete = true;
                    if (success)
                    {
                        return;
                    }
                    if (!pc.activeTool)
                    {
                        return;
                    }
                    if (!(pc.activeTool is InventoryCargo))
                    {
                        return;
                    }
                    InventoryCargo ic = (InventoryCargo)pc.activeTool;

                    if ((int)ic.cargoParcel.cargoType != objectiveData.resource)
                    {
                        return;
                    }
                    success |= complete;
                    pc.inventory.QuickDropActiveTool(false);
                    UIAudiomanager.UIAM.stowParcel.Play();
                    pc.cmds.CmdDestroyParcel(ic.cargoParcel.id);
                    IncreaseProgress(1, null);
                    pc.cmds.CmdIncreaseContractProgress(objectiveNumber, 1, baseContract.savedIntoSlot, null);
                }
            }

            /// <summary>
            /// Pickup from the provider's cargo dump. The server places a group of goal parcels
            /// there under a fresh dumpID, tells the team, and completes the objective once every
            /// stack in the group is empty.
            /// </summary>
            [Serializable]
            public class ObjectiveRefining : Objective
            {
                CargoDump cargoDump;
                int dumpID;
                CargoDump.CargoGroup cg;

                public override bool CompleteObjective(shipManager sm)
                {
                    if (playercontrol.localPC)
                    {
                        CleanUpMarker();
                        if (baseContract.showPopups)
                        {
                            string parcelName = CargoParcel.GetResourceName(objectiveData.resource);
                            NotificationCenter.Notify("Refining pickup complete. " + objectiveData.goal.ToString() + " parcels of " + parcelName + ".");
                        }
                    }
                    // The server clears the dump group after completion.
                    if (NetworkServer.active)
                    {
                        if (cargoDump != null)
                        {
                            cargoDump.ClearCollection(dumpID);
                        }
                    }
                    return base.CompleteObjective(sm);
                }

                protected override void ProgressIncreaseEffects(int progressDelta, shipManager sm)
                {
                    base.ProgressIncreaseEffects(progressDelta, sm);
                }

                /// <summary>
                /// Refining shows no progress popup.
                /// </summary>
                public override void ShowProgress(shipManager sm)
                {
                }

                /// <summary>
                /// Adds the dump group to the sync. cargoDump is set only in the server branch of
                /// StartObjective, so this must run on the server after the objective has started.
                /// </summary>
                public override void SyncObjective(commands cmds)
                {
                    base.SyncObjective(cmds);
                    cmds.RpcAddDump(objectiveData.location.x, objectiveData.location.y, cargoDump.savedToIndex, dumpID, cg);
                }

                public override void StartObjective()
                {
                    base.StartObjective();
                    if (playercontrol.localPC)
                    {
                        string parcelName = CargoParcel.GetResourceName(objectiveData.resource);
                        // Clients only get a marker on the provider's dump and a notice; the group
                        // itself reaches them through RpcAddDump.
                        CargoDump cp = CellManager.cellManager.GetCellData(objectiveData.location).GetContractProvider(baseContract.baseContract.providerIndex).cargoDump;
                        compassMarkerIndex = UI_HUDManager.HUDCanvas.AddCompassMarker(3, new UI_HUDManager.CompassMarker(cp.transform), "Pick up " + parcelName, true);
                        if (baseContract.showPopups)
                        {
                            NotificationCenter.Notify("Contract: Refining. Pick up " + objectiveData.goal.ToString() + " parcels of " + parcelName + " at " + CellManager.cellManager.GetCellData(objectiveData.location).cellName + ".");
                        }
                    }

                    if (NetworkServer.active)
                    {
                        CargoDump cp = CellManager.cellManager.GetCellData(objectiveData.location).GetContractProvider(baseContract.baseContract.providerIndex).cargoDump;
                        cargoDump = cp;
                        // dumpID comes from a shared static counter that is incremented after use,
                        // so each group gets a distinct id on this machine.
                        dumpID = CargoDump.rollingIdentifier;
                        CargoDump.rollingIdentifier++;
                        CargoDump.CargoGroupFancy cgf = new CargoDump.CargoGroupFancy((CargoParcel.CargoItem)objectiveData.resource, objectiveData.goal, dumpID);
                        cg = cgf;
                        // ParcelTaken is subscribed before the group is added to the dump.
                        cgf.onCargoModified += ParcelTaken;
                        cp.AddCollection(dumpID, cgf, true);

                        foreach (playerHP player in GMData.GMDataScript.teamData[baseContract.contractedTeam].livingPlayers)
                        {
                            player.pc.cmds.onlyThisUser.RpcAddDump(objectiveData.location.x, objectiveData.location.y, cargoDump.savedToIndex, dumpID, cgf);
                        }
                    }
                }

                public override void CleanUpObjective()
                {
                    base.CleanUpObjective();
                    if (cargoDump)
                    {
                        cargoDump.ClearCollection(dumpID);
                    }
                }

                /// <summary>
                /// Completes the objective when every stack is empty, setting progress straight to
                /// goal and telling the team; the completed test stops repeat triggers.
                /// </summary>
                void ParcelTaken(CargoDump.CargoGroup cg)
                {
                    bool complete = true;
                    foreach(CargoDump.CargoGroup.CargoStack cs in cg.cargo)
                    {
                        if (cs.amount > 0)
                        {
                            complete = false;
                            break;
                        }
                    }
                    if (complete & !completed)
                    {                       
                        SetProgress(objectiveData.goal, null);
                        SetProgressForAllParticipants();
                    }
                }
            }


            /// <summary>
            /// Smuggling pickup. Like refining, the server places a group of cargo in the rolled
            /// cargo dump; the first change to that group also spawns one hostile ship aimed at the
            /// contracted ship.
            /// </summary>
            [Serializable]
            public class ObjectiveSmuggling : Objective
            {

                /// <summary>
                /// Ensures the hostile ship spawns at most once.
                /// </summary>
                private bool spawnedEncounter;
                private CargoDump cargoDump;
                int dumpID;
                CargoDump.CargoGroup cg;

                public override bool CompleteObjective(shipManager sm)
                {
                    if (playercontrol.localPC)
                    {
                        CleanUpMarker();
                        if (baseContract.showPopups)
                        {
                            string parcelName = CargoParcel.GetResourceName(objectiveData.resource);
                            NotificationCenter.Notify("Smuggling pickup complete. " + objectiveData.goal.ToString() + " parcels of " + parcelName + ".");
                        }
                    }
                    if (NetworkServer.active)
                    {
                        if (cargoDump != null)
                        {
                            cargoDump.ClearCollection(dumpID);
                        }
                    }
                    return base.CompleteObjective(sm);
                }

                protected override void ProgressIncreaseEffects(int progressDelta, shipManager sm)
                {
                    base.ProgressIncreaseEffects(progressDelta, sm);
                }

                public override void ShowProgress(shipManager sm)
                {

                }

                public override void SyncObjective(commands cmds)
                {
                    base.SyncObjective(cmds);
                    cmds.RpcAddDump(objectiveData.location.x, objectiveData.location.y, cargoDump.savedToIndex, dumpID, cg);
                }

                public override void StartObjective()
                {
                    base.StartObjective();
                    if (playercontrol.localPC)
                    {
                        string parcelName = CargoParcel.GetResourceName(objectiveData.resource);
                        // The marker points at the cell center, with a Vector3.zero offset, rather
                        // than at the dump.
                        compassMarkerIndex = UI_HUDManager.HUDCanvas.AddCompassMarker(6, new UI_HUDManager.CompassMarker(objectiveData.location, Vector3.zero), "Pick up " + parcelName, true);
                        if (baseContract.showPopups)
                        {
                            NotificationCenter.Notify("Contract: Cargo Smuggling. Pick up " + objectiveData.goal.ToString() + " parcels of " + parcelName + " at " + CellManager.cellManager.GetCellData(objectiveData.location).cellName + ".");
                        }
                    }

                    if (NetworkServer.active)
                    {
                        // The dump is the one chosen by subDestinationID in the roll.
                        CargoDump cp = CellManager.cellManager.GetCellData(objectiveData.location).GetCargoDump(objectiveData.subDestinationID);
                        cargoDump = cp;
                        dumpID = CargoDump.rollingIdentifier;
                        CargoDump.rollingIdentifier++;
                        CargoDump.CargoGroupFancy cgf = new CargoDump.CargoGroupFancy((CargoParcel.CargoItem)objectiveData.resource, objectiveData.goal, dumpID);
                        cg = cgf;
                        cgf.onCargoModified += ParcelTaken;
                        cp.AddCollection(dumpID, cgf, true);

                        foreach (playerHP player in GMData.GMDataScript.teamData[baseContract.contractedTeam].livingPlayers)
                        {
                            player.pc.cmds.onlyThisUser.RpcAddDump(objectiveData.location.x, objectiveData.location.y, cargoDump.savedToIndex, dumpID, cgf);
                        }
                    }
                }

                /// <summary>
                /// Cell-entry trigger that requests an encounter while the drop-off, objectives[1],
                /// has no progress; it unsubscribes on the first entry into the target cell.
                /// </summary>
                public override void SpawnEncounter(playercontrol pc)
                {
                    if (pc.currentCell == objectiveData.location)
                    {
                        if (Application.isEditor)
                        {
                            Debug.Log("event triggered " + progress.ToString());
                        }
                        if (baseContract.objectives[1].GetProgress() < 1)
                        {
                            if (Application.isEditor)
                            {
                                Debug.Log("request sent");
                            }
                            pc.cmds.CmdRequestHuntSpawn(baseContract.savedIntoSlot, objectiveNumber);
                            pc.playerEnteredCellEventHandler -= SpawnEncounter;
                        }
                        else
                        {
                            pc.playerEnteredCellEventHandler -= SpawnEncounter;
                        }
                    }
                }

                /// <summary>
                /// Runs at most once, guarded by spawnedEncounter.
                /// </summary>
                public override void ServerSpawnEncounter()
                {
                    if (spawnedEncounter)
                    {
                        return;
                    }
                    spawnedEncounter = true;
                    CellData cellData = CellManager.cellManager.GetCellData(objectiveData.location);
                    int difficulty = 0;
                    if (baseContract.contractedShip)
                    {
                        // Enemy strength follows the contracted ship's starting mass divided by
                        // 8000 and clamped to 0..3: a start mass of 20000 gives 2.
                        difficulty = Mathf.Clamp(baseContract.contractedShip.GetStartMass() / 8000, 0, 3);
                    }
                    shipManager enemyShip = cellData.SpawnHuntShip(difficulty, GMData.GMDataScript.teamData.Length - 1, false, true);
                    enemyShip.RpcCallToCell(cellData.location.x, cellData.location.y);

                    // The enemy is aimed at the contracted ship, and the target is synced to
                    // clients.
                    if (baseContract.contractedShip)
                    {
                        enemyShip.aiBrain.shipToAttack = baseContract.contractedShip;
                        commands.cmds.RpcSyncShipAttackTarget(enemyShip.gameObject, baseContract.contractedShip.gameObject);
                    }

                    
                    float maxHP = 1.5f;
                    float handCannonPower = 1f;
                    // A 5 percent chance of the extra buff flag while the time of day is below
                    // 0.2.
                    if (GMData.GMDataScript.GetTimeOfDay() < 0.2f & UnityEngine.Random.Range(0f, 1f) > 0.95f)
                    {
                        enemyShip.ServerBuffShip(handCannonPower, 1, maxHP);
                    }
                    else
                    {
                        enemyShip.ServerBuffShip(handCannonPower, 0, maxHP);
                    }
                }

                public override void CleanUpObjective()
                {
                    base.CleanUpObjective();
                    if (cargoDump)
                    {
                        cargoDump.ClearCollection(dumpID);
                    }
                }

                /// <summary>
                /// Any change to the group first spawns the encounter if it has not spawned, then
                /// checks for completion as ObjectiveRefining does.
                /// </summary>
                void ParcelTaken(CargoDump.CargoGroup cg)
                {
                    if (!spawnedEncounter)
                    {
                        ServerSpawnEncounter();
                    }
                    bool complete = true;
                    foreach (CargoDump.CargoGroup.CargoStack cs in cg.cargo)
                    {
                        if (cs.amount > 0)
                        {
                            complete = false;
                            break;
                        }
                    }
                    if (complete & !completed)
                    {
                        SetProgress(objectiveData.goal, null);
                        SetProgressForAllParticipants();
                    }
                }
            }

            /// <summary>
            /// Rescue flow: entering the cell asks the server to spawn a damaged friendly ship
            /// (progress 1). Bringing that ship to a delivery point in the giver cell sets progress
            /// 2 and completes; losing pressure while at progress 1 fails.
            /// </summary>
            [Serializable]
            public class ObjectiveRescue : Objective
            {
                public shipManager rescueShip;
                /// <summary>
                /// Delivery-point callback built in LinkRescueShip and kept so the same delegate
                /// can be unsubscribed.
                /// </summary>
                CFDeliveryPoint.nearbyDeliveryPoint ndp;
                public bool attackerAbound;

                /// <summary>
                /// The parameter is the rescue ship. It stops listening for pressure loss, the
                /// server destroys it, and the delivery-point callback is removed.
                /// </summary>
                public override bool CompleteObjective(shipManager rescue)
                {
                    if (playercontrol.localPC)
                    {
                        CleanUpMarker();
                        if (baseContract.showPopups)
                        {
                            NotificationCenter.Notify("Rescue contract complete. Rescue returned safely.");
                        }
                    }
                    rescue.sProps.shipPressurelessEvent -= RescueShipDestroyed;
                    if (NetworkServer.active)
                    {
                        damageManager.DestroyShip(rescue, true);
                    }
                    CellData cell = CellManager.cellManager.GetCellData(baseContract.baseContract.givenByX, baseContract.baseContract.givenByY);
                    if (baseContract.baseContract.providerIndex > -1)
                    {
                        cell.GetContractProvider(baseContract.baseContract.providerIndex).deliveryPoint.UnsubscribeNearbyEvent(ndp);
                    }
                    else
                    {
                        foreach (CFDeliveryPoint delivery in cell.cfDeliveryPoints)
                        {
                            delivery.UnsubscribeNearbyEvent(ndp);
                        }
                    }
                    return base.CompleteObjective(rescue);
                }

                /// <summary>
                /// Server only: losing pressure before delivery sets -1 and tells the team.
                /// </summary>
                public void RescueShipDestroyed(shipManager sm)
                {
                    if (NetworkServer.active)
                    {
                        if (progress == 1)
                        {
                            SetProgress(-1, sm);
                            SetProgressForAllParticipants();
                        }
                    }
                }

                protected override void ProgressIncreaseEffects(int progressDelta, shipManager sm)
                {
                    base.ProgressIncreaseEffects(progressDelta, sm);
                }

                public override void ShowProgress(shipManager sm)
                {
                    if (baseContract.showPopups)
                    {
                        if (progress == 1)
                        {
                            string progressString = "Rescue spotted nearby.";
                            QuestManager.qm.ChallengePopup(progressString);
                            LinkRescueShip(sm);
                        }
                        else if (progress == -1)
                        {
                            baseContract.FailContract();
                            CleanUpMarker();
                        }
                    }
                }

                public override void StartObjective()
                {
                    base.StartObjective();
                    if (playercontrol.localPC)
                    {
                        compassMarkerIndex = UI_HUDManager.HUDCanvas.AddCompassMarker(9, new UI_HUDManager.CompassMarker(objectiveData.location, objectiveData.sublocation), "", true);
                        if (baseContract.showPopups)
                        {
                            UI_HUDManager.HUDCanvas.QuestCompletePopup("Contract: Rescue", "Rescue spotted at " + CellManager.cellManager.GetCellData(objectiveData.location).cellName + ".", string.Empty);
                            NotificationCenter.Notification n = new NotificationCenter.Notification("Rescue contract accepted.");
                            NotificationCenter.createNotification?.Invoke(n, null);
                        }
                        if (Application.isEditor)
                        {
                            Debug.Log("registered spawn event");
                        }
                        playercontrol.localPC.playerEnteredCellEventHandler += SpawnEncounter;
                    }
                }

                /// <summary>
                /// Builds a callback that captures this ship and subscribes it at the provider's
                /// delivery point or at every point in the giver cell. A marker on the ship
                /// disappears when it loses pressure, and the objective marker points at the
                /// delivery point, the first one when no provider is set. The ship is flagged not
                /// to despawn on the solo transition.
                /// </summary>
                public void LinkRescueShip(shipManager ship)
                {
                    CleanUpMarker();
                    CellData cell = CellManager.cellManager.GetCellData(baseContract.baseContract.givenByX, baseContract.baseContract.givenByY);
                    ndp = (sm, ndp) => { RescueShipDelivered(sm, ndp, ship); };
                    if (baseContract.baseContract.providerIndex > -1)
                    {
                        cell.GetContractProvider(baseContract.baseContract.providerIndex).deliveryPoint.SubscribeNearbyEvent(ndp);
                    }
                    else
                    {
                        foreach (CFDeliveryPoint delivery in cell.cfDeliveryPoints)
                        {
                            delivery.SubscribeNearbyEvent(ndp);
                        }
                    }

                    int rescueMarker = UI_HUDManager.HUDCanvas.AddCompassMarker(9, new UI_HUDManager.CompassMarker(ship.transform), "", true);
                    ship.sProps.shipPressurelessEvent += (sm) => 
                    {
                        UI_HUDManager.HUDCanvas.RemoveMarker(rescueMarker);
                    };
                    rescueShip = ship;
                    if (baseContract.baseContract.providerIndex > -1)
                    {
                        CFDeliveryPoint dp = cell.GetContractProvider(baseContract.baseContract.providerIndex).deliveryPoint;
                        compassMarkerIndex = UI_HUDManager.HUDCanvas.AddCompassMarker(10, new UI_HUDManager.CompassMarker(dp.transform), "", true);
                    }
                    else
                    {
                        compassMarkerIndex = UI_HUDManager.HUDCanvas.AddCompassMarker(10, new UI_HUDManager.CompassMarker(cell.cfDeliveryPoints[0].transform), "", true);
                    }
                    ship.dontDespawnForSoloTransition = true;
                }

                /// <summary>
                /// Only the linked ship at progress 1 counts. Progress 2 reaches the goal, the
                /// server is told, and abort is set on the delivery point.
                /// </summary>
                private void RescueShipDelivered(shipManager sm, CFDeliveryPoint dp, shipManager rescue)
                {
                    if (sm == rescue)
                    {
                        if (progress == 1)
                        {
                            SetProgress(2, rescue);
                            playercontrol.localPC.cmds.CmdSetContractProgress(objectiveNumber, 2, baseContract.savedIntoSlot, rescue.gameObject);
                            dp.abort = true;
                        }
                    }
                }

                public override void SpawnEncounter(playercontrol pc)
                {
                    if (pc.currentCell == objectiveData.location)
                    {
                        if (Application.isEditor)
                        {
                            Debug.Log("event triggered " + progress.ToString());
                        }
                        if (progress < 1)
                        {
                            if (Application.isEditor)
                            {
                                Debug.Log("request sent");
                            }
                            pc.cmds.CmdRequestHuntSpawn(baseContract.savedIntoSlot, objectiveNumber);
                            pc.playerEnteredCellEventHandler -= SpawnEncounter;
                        }
                        else
                        {
                            pc.playerEnteredCellEventHandler -= SpawnEncounter;
                        }
                    }
                }

                /// <summary>
                /// Spawns the rescue ship for the contracted team at clamped difficulty, raises
                /// progress to 1, tells the team, damages it with a random seed and watches it for
                /// pressure loss.
                /// </summary>
                public override void ServerSpawnEncounter()
                {
                    if (progress < 1)
                    {
                        GameObject rs = CellManager.cellManager.GetCellData(objectiveData.location).SpawnRescueShip(Mathf.Clamp(objectiveDifficulty, 0, 3), baseContract.contractedTeam, false, false);
                        shipManager team = rs.GetComponent<shipManager>();
                        rescueShip = team;
                        if (baseContract.showPopups)
                        {
                            NotificationCenter.Notify("Rescue spotted nearby.");
                        }
                        IncreaseProgress(1, team);
                        SetProgressForAllParticipants(team.gameObject);
                        team.DamageShipForRescue(UnityEngine.Random.Range(int.MinValue, int.MaxValue));

                        team.sProps.shipPressurelessEvent += RescueShipDestroyed;
                        if (attackerAbound)
                        {
                            // The hostile ship's spawn set is difficulty minus one, floored at 0.
                            // It spawns 200 units to the right on the last team slot, with its
                            // rolled bounty.
                            SaveData3 attacker = CellData.ShipSpawn.RollOnSpawnSet(CellManager.cellManager.airshipSpawnsByDifficulty[Mathf.Max(baseContract.difficulty - 1, 0)].shipSpawns, out int bounty);
                            shipManager attackShip = AirshipGenerator.AsyncFileToShip(attacker, team.transform.position + team.transform.right * 200, team.transform.rotation, commands.cmds, 7, GMData.GMDataScript.teamData.Length - 1).GetComponent<shipManager>();
                            attackShip.GiveBounty(bounty);
                        }
                    }
                }

                /// <summary>
                /// The rescue ship's GameObject is attached only while progress is 1 and the ship
                /// exists.
                /// </summary>
                public override void SyncObjective(commands cmds)
                {
                    GameObject cObj = null;
                    if (progress == 1 & rescueShip)
                    {
                        cObj = rescueShip.gameObject;
                    }
                    cmds.RpcSetContractProgress(objectiveNumber, progress, baseContract.savedIntoSlot, cObj);
                }

                /// <summary>
                /// Unsubscribes the delivery callback when one was built, then the spawn handler
                /// and the pressure-loss handler.
                /// </summary>
                public override void CleanUpObjective()
                {
                    base.CleanUpObjective();
                    if (ndp != null)
                    {
                        CellData cell = CellManager.cellManager.GetCellData(baseContract.baseContract.givenByX, baseContract.baseContract.givenByY);
                        if (baseContract.baseContract.providerIndex > -1)
                        {
                            cell.GetContractProvider(baseContract.baseContract.providerIndex).deliveryPoint.UnsubscribeNearbyEvent(ndp);
                        }
                        else
                        {
                            foreach (CFDeliveryPoint delivery in cell.cfDeliveryPoints)
                            {
                                delivery.UnsubscribeNearbyEvent(ndp);
                            }
                        }
                    }
                    if (playercontrol.localPC)
                    {
                        playercontrol.localPC.playerEnteredCellEventHandler -= SpawnEncounter;
                    }
                    if (rescueShip)
                    {
                        rescueShip.sProps.shipPressurelessEvent -= RescueShipDestroyed;
                    }
                }

            }

            /// <summary>
            /// Capture flow: like rescue, but the ship is a hostile quarry. Failure comes from its
            /// destroyed callback, and on delivery the server destroys it with the second flag
            /// false.
            /// </summary>
            [Serializable]
            public class ObjectiveCapture : Objective
            {
                public shipManager captureShip;
                CFDeliveryPoint.nearbyDeliveryPoint ndp;
                public bool backupShip;
                public bool cowardly;

                public override bool CompleteObjective(shipManager rescue)
                {
                    if (playercontrol.localPC)
                    {
                        CleanUpMarker();
                        if (baseContract.showPopups)
                        {
                            NotificationCenter.Notify("Capture contract complete. Quarry returned.");
                        }
                    }
                    rescue.shipDestroyedCallback -= CaptureShipDestroyed;
                    if (NetworkServer.active)
                    {
                        damageManager.DestroyShip(rescue, false);
                    }
                    CellData cell = CellManager.cellManager.GetCellData(baseContract.baseContract.givenByX, baseContract.baseContract.givenByY);
                    if (baseContract.baseContract.providerIndex > -1)
                    {
                        cell.GetContractProvider(baseContract.baseContract.providerIndex).deliveryPoint.UnsubscribeNearbyEvent(ndp);
                    }
                    else
                    {
                        foreach (CFDeliveryPoint delivery in cell.cfDeliveryPoints)
                        {
                            delivery.UnsubscribeNearbyEvent(ndp);
                        }
                    }
                    return base.CompleteObjective(rescue);
                }

                public void CaptureShipDestroyed(shipManager sm)
                {
                    if (NetworkServer.active)
                    {
                        if (progress == 1)
                        {
                            SetProgress(-1, sm);
                            SetProgressForAllParticipants();
                        }
                    }
                }

                protected override void ProgressIncreaseEffects(int progressDelta, shipManager sm)
                {
                    base.ProgressIncreaseEffects(progressDelta, sm);
                }

                public override void ShowProgress(shipManager sm)
                {
                    if (baseContract.showPopups)
                    {
                        if (progress == 1)
                        {
                            string progressString = "Quarry spotted nearby.";
                            QuestManager.qm.ChallengePopup(progressString);
                            LinkCaptureShip(sm);
                        }
                        else if (progress == -1)
                        {
                            baseContract.FailContract();
                            CleanUpMarker();
                        }
                    }
                }

                public override void StartObjective()
                {
                    base.StartObjective();
                    if (playercontrol.localPC)
                    {
                        compassMarkerIndex = UI_HUDManager.HUDCanvas.AddCompassMarker(11, new UI_HUDManager.CompassMarker(objectiveData.location, objectiveData.sublocation), "", true);
                        if (baseContract.showPopups)
                        {
                            UI_HUDManager.HUDCanvas.QuestCompletePopup("Contract: Capture", "Quarry spotted at " + CellManager.cellManager.GetCellData(objectiveData.location).cellName + ".", string.Empty);
                            NotificationCenter.Notification n = new NotificationCenter.Notification("Capture contract accepted.");
                            NotificationCenter.createNotification?.Invoke(n, null);
                        }
                        if (Application.isEditor)
                        {
                            Debug.Log("registered spawn event");
                        }
                        playercontrol.localPC.playerEnteredCellEventHandler += SpawnEncounter;
                    }
                }

                /// <summary>
                /// Same linking as LinkRescueShip, using the destroyed callback for the ship marker
                /// and marker types 11 and 12; no despawn flag is set.
                /// </summary>
                public void LinkCaptureShip(shipManager ship)
                {
                    CleanUpMarker();
                    CellData cell = CellManager.cellManager.GetCellData(baseContract.baseContract.givenByX, baseContract.baseContract.givenByY);
                    ndp = (sm, ndp) => { CaptureShipDelivered(sm, ndp, ship); };
                    if (baseContract.baseContract.providerIndex > -1)
                    {
                        cell.GetContractProvider(baseContract.baseContract.providerIndex).deliveryPoint.SubscribeNearbyEvent(ndp);
                    }
                    else
                    {
                        foreach (CFDeliveryPoint delivery in cell.cfDeliveryPoints)
                        {
                            delivery.SubscribeNearbyEvent(ndp);
                        }
                    }
                    int rescueMarker = UI_HUDManager.HUDCanvas.AddCompassMarker(11, new UI_HUDManager.CompassMarker(ship.transform), "", true);
                    ship.shipDestroyedCallback += (sm) =>
                    {
                        UI_HUDManager.HUDCanvas.RemoveMarker(rescueMarker);
                    };
                    captureShip = ship;
                    if (baseContract.baseContract.providerIndex > -1)
                    {
                        CFDeliveryPoint dp = cell.GetContractProvider(baseContract.baseContract.providerIndex).deliveryPoint;
                        compassMarkerIndex = UI_HUDManager.HUDCanvas.AddCompassMarker(12, new UI_HUDManager.CompassMarker(dp.transform), "", true);
                    }
                    else
                    {
                        compassMarkerIndex = UI_HUDManager.HUDCanvas.AddCompassMarker(12, new UI_HUDManager.CompassMarker(cell.cfDeliveryPoints[0].transform), "", true);
                    }
                }
                /// <summary>
                /// Only the linked quarry at progress 1 counts; progress 2 completes the objective,
                /// the server is told and abort is set on the delivery point.
                /// </summary>
                private void CaptureShipDelivered(shipManager sm, CFDeliveryPoint dp, shipManager rescue)
                {
                    if (sm == rescue)
                    {
                        if (progress == 1)
                        {
                            SetProgress(2, rescue);
                            playercontrol.localPC.cmds.CmdSetContractProgress(objectiveNumber, 2, baseContract.savedIntoSlot, rescue.gameObject);
                            dp.abort = true;
                        }
                    }
                }

                public override void SpawnEncounter(playercontrol pc)
                {
                    if (pc.currentCell == objectiveData.location)
                    {
                        if (Application.isEditor)
                        {
                            Debug.Log("event triggered " + progress.ToString());
                        }
                        if (progress < 1)
                        {
                            if (Application.isEditor)
                            {
                                Debug.Log("request sent");
                            }
                            playercontrol.localPC.cmds.CmdRequestHuntSpawn(baseContract.savedIntoSlot, objectiveNumber);
                            pc.playerEnteredCellEventHandler -= SpawnEncounter;
                        }
                        else
                        {
                            pc.playerEnteredCellEventHandler -= SpawnEncounter;
                        }
                    }
                }

                public override void ServerSpawnEncounter()
                {
                    if (progress < 1)
                    {
                        CellData cellData = CellManager.cellManager.GetCellData(objectiveData.location);
                        // The quarry always belongs to the last team slot, with the third spawn
                        // argument true.
                        shipManager enemyShip = cellData.SpawnHuntShip(Mathf.Clamp(objectiveDifficulty, 0, 3), GMData.GMDataScript.teamData.Length - 1, true, true);

                        // A cowardly quarry flees away from the target: the offset from its spawn
                        // cell to the target is doubled and added to the target. Example: target
                        // (5,5) and spawn cell (6,5) give offset (-1,0), doubled to (-2,0), so it
                        // heads for (3,5). A spawn in the target cell uses +x and heads for (7,5).
                        if (cowardly)
                        {
                            Vector2Int cellLocation = CellManager.cellManager.GetCellOfPosition(enemyShip.transform.position);
                            cellLocation = cellData.location - cellLocation;
                            if (cellLocation.sqrMagnitude < 1)
                            {
                                cellLocation = Vector2Int.right;
                            }
                            cellLocation *= 2;
                            cellLocation = cellData.location + cellLocation;
                            
                            enemyShip.RpcCallToCell(cellLocation.x, cellLocation.y);
                        }
                        else
                        {
                            enemyShip.RpcCallToCell(cellData.location.x, cellData.location.y);
                        }

                        captureShip = enemyShip;
                        if (baseContract.showPopups)
                        {
                            NotificationCenter.Notify("Capture quarry spotted nearby.");
                        }
                        // Relative increase from 0, giving progress 1, then the team is told with
                        // the ship attached.
                        IncreaseProgress(1, enemyShip);
                        SetProgressForAllParticipants(enemyShip.gameObject);
                        enemyShip.shipDestroyedCallback += CaptureShipDestroyed;
                        // Backup ship: spawn set by difficulty minus one floored at 0, placed 100
                        // units to the quarry's right on the last team slot, given its bounty and
                        // called to the target cell.
                        if (backupShip)
                        {
                            SaveData3 bsd = CellData.ShipSpawn.RollOnSpawnSet(CellManager.cellManager.airshipSpawnsByDifficulty[Mathf.Max(baseContract.difficulty - 1, 0)].shipSpawns, out int bounty);
                            shipManager bShip = AirshipGenerator.AsyncFileToShip(bsd, enemyShip.transform.position + enemyShip.transform.right * 100, enemyShip.transform.rotation, commands.cmds, 7, GMData.GMDataScript.teamData.Length - 1).GetComponent<shipManager>();
                            bShip.GiveBounty(bounty);
                            bShip.RpcCallToCell(cellData.location.x, cellData.location.y);
                        }
                    }
                }

                public override void SyncObjective(commands cmds)
                {
                    GameObject cObj = null;
                    if (progress == 1 & captureShip)
                    {
                        cObj = captureShip.gameObject;
                    }
                    cmds.RpcSetContractProgress(objectiveNumber, progress, baseContract.savedIntoSlot, cObj);
                }

                /// <summary>
                /// Unsubscribes the delivery callback when one was built, the spawn handler, and
                /// the destroyed callback.
                /// </summary>
                public override void CleanUpObjective()
                {
                    base.CleanUpObjective();
                    if (ndp != null)
                    {
                        CellData cell = CellManager.cellManager.GetCellData(baseContract.baseContract.givenByX, baseContract.baseContract.givenByY);
                        if (baseContract.baseContract.providerIndex > -1)
                        {
                            cell.GetContractProvider(baseContract.baseContract.providerIndex).deliveryPoint.UnsubscribeNearbyEvent(ndp);
                        }
                        else
                        {
                            foreach (CFDeliveryPoint delivery in cell.cfDeliveryPoints)
                            {
                                delivery.UnsubscribeNearbyEvent(ndp);
                            }
                        }
                    }
                    if (playercontrol.localPC)
                    {
                        playercontrol.localPC.playerEnteredCellEventHandler -= SpawnEncounter;
                    }
                    if (captureShip)
                    {
                        captureShip.shipDestroyedCallback -= CaptureShipDestroyed;
                    }
                }

            }
    }
}
