/*
 * Runs a fort's reputation, contract boards and paid services for the local player. Awake sizes
 * the contract arrays from the display arrays, and Start rolls contracts only after UpdateLevel
 * has set the reputation level. UpdateLevel turns the reputation challenge's progress into a level
 * (1000 points per level). When the level changes, LevelUp refreshes the benefits, the
 * cargo-extraction panel and every contract board. The Try* methods check the game mode, home ship
 * distance and gold, then hand the work to the local player's command object. TakeContract sends a
 * request for the chosen contract and then rerolls that display.
 */
using static Contracts;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Fortress : MonoBehaviour
{
    /// <summary>
    /// Entry i describes the benefit whose unlock level is benefitUnlocksAtLevel[i]. LevelUp pairs
    /// the two arrays by position, so their orders must match.
    /// </summary>
    private readonly string[] benefitDescriptions = new string[28]
    {
        "Extract cargo from the fort at 70% efficiency",
        "Extract cargo from the fort at 80% efficiency",
        "Extract cargo from the fort at 90% efficiency",
        "Extract cargo from the fort at 100% efficiency",
        "Additional harvest contract option",
        "Additional harvest contract option",
        "Additional hunt contract option of higher difficulty",
        "Additional hunt contract option of higher difficulty",
        "Additional delivery contract option",
        "Additional delivery contract option",
        "Extract your airship from the fort",
        "Additional hunt contract options",
        "Additional hunt contract options",
        "Additional hunt contract options",
        "Additional hunt contract options",
        "Additional hunt contract options",
        "Additional hunt contract options",
        "Additional delivery contract options",
        "Additional delivery contract options",
        "Additional delivery contract options",
        "Additional delivery contract option",
        "Additional delivery contract option",
        "Additional delivery contract option",
        "Refresh available contract options.",
        "Smuggling contracts.",
        "Additional smuggling contract.",
        "Additional smuggling contract.",
        "Additional smuggling contract."
    };
    /// <summary>
    /// Unity rich-text colour tags. LevelUp wraps the next locked benefit in them so it shows in
    /// dark grey.
    /// </summary>
    private readonly string startGrey = "<color=#343434ff>";
    private readonly string endGrey = "</color>";
    /// <summary>
    /// Indexed by the int value of ReputationBenefits in IsBenefitUnlocked, and by position in
    /// LevelUp. It needs an entry for each benefit that is checked or listed.
    /// </summary>
    public int[] benefitUnlocksAtLevel;
    [SerializeField]
    private QuestManager.Challenge[] challengesRequiringLevel;
    [SerializeField]
    private GameObject cargoExtractionActivator;
    [SerializeField]
    private Text cargoExtractionEfficiencyText;
    [SerializeField]
    private Text levelUpBenefitsText;
    [SerializeField]
    private Transform mainTunnelExitPoint;
    public Vector2Int[] contractLocations;
    [SerializeField]
    private bool giveGhostHunts = false;
    /// <summary>
    /// Each contract kind keeps three parallel arrays: the seeded QuickContract shown on the board,
    /// the rolled data object, and the display. Awake sizes the first two from the display array,
    /// so the serialized difficulty and unlock-level arrays must be at least that long.
    /// </summary>
    private QuickContract[] baseDeliveryContracts;
    private DeliveryContractData[] deliveryContracts;
    [SerializeField]
    private ContractWorldDisplay[] deliveryContractDisplays;
    [SerializeField]
    private int[] deliveryContractDifficulties;
    [SerializeField]
    private int[] deliveryContractLevelsUnlocked;
    private QuickContract[] baseHarvestContracts;
    private HarvestContractData[] harvestContracts;
    [SerializeField]
    private ContractWorldDisplay[] harvestContractDisplays;
    [SerializeField]
    private int[] harvestContractDifficulties;
    [SerializeField]
    private int[] harvestContractLevelsUnlocked;
    private QuickContract[] baseHuntContracts;
    private HuntContractData[] huntContracts;
    [SerializeField]
    private ContractWorldDisplay[] huntContractDisplays;
    [SerializeField]
    private int[] huntContractDifficulties = new int[0];
    [SerializeField]
    private int[] huntContractLevelsUnlocked = new int[0];
    [SerializeField]
    private Text levelText;
    [SerializeField]
    private Text reputationText;
    [SerializeField]
    private RectTransform levelUpProgress;
    public CellData homeCell;
    public QuestManager.Challenge reputationChallenge;
    private int reputation;
    /// <summary>
    /// Starts at -1, which no clamped level can equal, so the first UpdateLevel call always runs
    /// LevelUp.
    /// </summary>
    private int reputationLevel = -1;
    [SerializeField]
    private int maxReputationLevel = 18;
    [SerializeField]
    public Transform mapMarkerTransform;
    [SerializeField]
    private Transform hiddenActionsContainer;
    [SerializeField]
    private Transform activeActionsContainer;
    /// <summary>
    /// Page index used by SortActionPage. The paging methods wrap it within 0..maxPages.
    /// </summary>
    private int currentPage = 0;
    private int maxPages;
    [SerializeField]
    private Transform[] specialActions = new Transform[0];
    private int actionsPerPage = 4;
    [SerializeField]
    private ContractProvider provider;
    /// <summary>
    /// Invoked with the raw reputation value on every UpdateLevel call, whether or not the level
    /// changed.
    /// </summary>
    public ReputationUpdateCallback ReputationUpdate;
    private QuickContract[] baseSmugglingContracts = new QuickContract[0];
    private SmugglingContractData[] smugglingContracts = new SmugglingContractData[0];
    [SerializeField]
    private ContractWorldDisplay[] smugglingContractDisplays = new ContractWorldDisplay[0];
    [SerializeField]
    private int[] smugglingContractDifficulties = new int[0];
    [SerializeField]
    private int[] smugglingContractLevelsUnlocked = new int[0];
    /// <summary>
    /// Generic boards get this fort and its home cell in Start, and they reroll whenever
    /// RollContracts runs.
    /// </summary>
    [SerializeField]
    private ContractBoard[] generticContractDisplays = new ContractBoard[0];
    /// <summary>
    /// Each entry's object is switched on while the reputation level is at least its
    /// unlocksAtLevel, and off otherwise.
    /// </summary>
    [SerializeField]
    private GenericReputationUnlock[] genericUnlocks = new GenericReputationUnlock[0];
    /// <summary>
    /// The home ship counts as nearby when it is within 100 units of any of these points. With an
    /// empty array, no ship is ever nearby.
    /// </summary>
    public CFDeliveryPoint[] deliveryPoints = new CFDeliveryPoint[0];
    public bool acceptArtifacts = true;
    /// <summary>
    /// Entrance remembered by TakeTunnelIn so that TakeTunnelOut can return the player there. It is
    /// null when no tunnel trip is in progress.
    /// </summary>
    private Transform lastTunnelTaken;

    /// <summary>
    /// Compares the current level with the unlock level stored at the benefit's int value. For
    /// example, if benefitUnlocksAtLevel[0] is 2, 70% cargo extraction is available from level 2.
    /// While reputationLevel is still -1, nothing with an unlock level of 0 or more counts as
    /// unlocked.
    /// </summary>
    public bool IsBenefitUnlocked(ReputationBenefits rb) => reputationLevel >= benefitUnlocksAtLevel[(int)rb];

    /// <summary>
    /// Sizes the base-contract and contract-data arrays to match their displays, so the Roll* loops
    /// can index all three arrays together.
    /// </summary>
    private void Awake()
    {
        baseDeliveryContracts = new QuickContract[deliveryContractDisplays.Length];
        deliveryContracts = new DeliveryContractData[deliveryContractDisplays.Length];
        baseHuntContracts = new QuickContract[HuntContractDisplays.Length];
        huntContracts = new HuntContractData[HuntContractDisplays.Length];
        baseHarvestContracts = new QuickContract[harvestContractDisplays.Length];
        harvestContracts = new HarvestContractData[harvestContractDisplays.Length];
        baseSmugglingContracts = new QuickContract[smugglingContractDisplays.Length];
        smugglingContracts = new SmugglingContractData[smugglingContractDisplays.Length];
        // Integer division makes this the page count. With 5 actions: (5 - 1) / 4 + 1 = 2. With 8:
        // 7 / 4 + 1 = 2. With 9: 8 / 4 + 1 = 3.
        maxPages = (specialActions.Length - 1) / actionsPerPage + 1;
        // The map marker is moved to the scene root at the fort's position, so later moves of the
        // fort hierarchy no longer carry it.
        if (mapMarkerTransform)
        {
            mapMarkerTransform.parent = null;
            mapMarkerTransform.position = transform.position;
        }
        // The home cell is taken from the root of this object's hierarchy. Its location is used
        // for the generic boards and for the givenBy fields of every contract.
        homeCell = transform.root.GetComponent<CellData>();
    }

    /// <summary>
    /// Runs after every Awake, so homeCell is already set when the generic boards and contracts use
    /// it.
    /// </summary>
    private void Start()
    {
        foreach (ContractBoard generticContractDisplay in generticContractDisplays)
        {
            generticContractDisplay.cell = homeCell.location;
            generticContractDisplay.fort = this;
        }
        // Because reputationLevel starts at -1, this call runs LevelUp, which already rolls
        // contracts. The RollContracts call below then rolls every board a second time.
        UpdateLevel();
        RollContracts();
        // Without a QuestManager, the challenge sync below is skipped. UpdateLevel then keeps
        // reputation at its previous value, which is 0 at startup.
        if (!QuestManager.qm)
            return;
        foreach (QuestManager.Challenge reqChallenge in challengesRequiringLevel)
        {
            // Only raises progress, by the difference. For example, progress 2 at level 5 advances
            // the challenge by 3. Progress at or above the level is left as it is.
            if (QuestManager.qm.GetChallengeProgress(reqChallenge) < reputationLevel)
                QuestManager.qm.AdvanceChallenge(reqChallenge, reputationLevel - QuestManager.qm.GetChallengeProgress(reqChallenge));
        }
    }

    /// <summary>
    /// Only works in expedition mode. It charges 25 from resource slot 0, the one the denial
    /// message calls gold, and then rerolls every board at this fort.
    /// </summary>
    public void TryPayToRerollContracts()
    {
        if (GMData.GMDataScript.GameMode != GameModesData.GameModes.expedition)
            return;
        // The gold check is made only when a QuestManager exists.
        if (QuestManager.qm && QuestManager.qm.resourceStockpile.resources[0] < 25)
        {
            ChatManager.chatManager.AddMessage("Contract Refresh Denied: Insufficient gold to purchase.", null, Color.red);
        }
        else
        {
            // Adds a single-entry array with -25, which takes the cost out of stockpile slot 0.
            QuestManager.qm.AddToStockpile(new int[1]{ -25 }, 2);
            RollContracts();
        }
    }

    /// <summary>
    /// Rerolls all four kinds of contract boards at this fort, then each generic board through its
    /// own RollContracts.
    /// </summary>
    private void RollContracts()
    {
        RollDeliveries();
        RollHunts();
        RollHarvests();
        RollSmugglingRuns();
        foreach (ContractBoard generticContractDisplay in generticContractDisplays)
            generticContractDisplay.RollContracts();
    }

    /// <summary>
    /// Each roll method runs three passes. The first seeds a QuickContract per slot from the slot's
    /// serialized difficulty and this fort's cell and provider. The second rolls a data object from
    /// each seed. The third shows or hides each display by reputation level.
    /// </summary>
    private void RollDeliveries()
    {
        for (int index = 0; index < baseDeliveryContracts.Length; ++index)
        {
            // Random.Range with int bounds excludes the maximum, so the seed can be any int except
            // int.MaxValue.
            QuickContract quickContract = new QuickContract()
            {
                seed = UnityEngine.Random.Range(int.MinValue, int.MaxValue),
                difficulty = deliveryContractDifficulties[index],
                contractType = (int)Contract.ContractType.delivery,
                givenByX = (ushort)homeCell.location.x,
                givenByY = (ushort)homeCell.location.y,
                providerIndex = provider.GetIndex()
            };
            baseDeliveryContracts[index] = quickContract;
            deliveryContractDisplays[index].difficulty = quickContract.difficulty;
            deliveryContractDisplays[index].contractType = Contract.ContractType.delivery;
        }
        // The data objects are rolled from the same QuickContract the board shows, so they reflect
        // what the player sees.
        for (int index = 0; index < baseDeliveryContracts.Length; ++index)
        {
            deliveryContracts[index] = new DeliveryContractData();
            deliveryContracts[index].RollContract(baseDeliveryContracts[index]);
        }
        // A slot unlocks when its serialized level is at or below the reputation level. Locked
        // slots are hidden and skip SetContract, so only shown boards receive the new contract.
        for (int index = 0; index < baseDeliveryContracts.Length; ++index)
        {
            if (deliveryContractLevelsUnlocked[index] <= reputationLevel)
            {
                if (!deliveryContractDisplays[index].gameObject.activeSelf)
                    deliveryContractDisplays[index].gameObject.SetActive(true);
            }
            else
            {
                if (!deliveryContractDisplays[index].gameObject.activeSelf)
                    continue;
                deliveryContractDisplays[index].gameObject.SetActive(false);
                continue;
            }
            deliveryContractDisplays[index].SetContract(baseDeliveryContracts[index]);
        }
    }

    /// <summary>
    /// Works the same way as RollDeliveries, using the harvest arrays and contract type.
    /// </summary>
    private void RollHarvests()
    {
        for (int index = 0; index < baseHarvestContracts.Length; ++index)
        {
            QuickContract quickContract = new QuickContract()
            {
                seed = UnityEngine.Random.Range(int.MinValue, int.MaxValue),
                difficulty = harvestContractDifficulties[index],
                contractType = (int)Contract.ContractType.harvest,
                givenByX = (ushort)homeCell.location.x,
                givenByY = (ushort)homeCell.location.y,
                providerIndex = provider.GetIndex()
            };
            baseHarvestContracts[index] = quickContract;
            harvestContractDisplays[index].difficulty = quickContract.difficulty;
            harvestContractDisplays[index].contractType = Contract.ContractType.harvest;
        }
        for (int index = 0; index < baseHarvestContracts.Length; ++index)
        {
            harvestContracts[index] = new HarvestContractData();
            harvestContracts[index].RollContract(baseHarvestContracts[index]);
        }
        for (int index = 0; index < baseHarvestContracts.Length; ++index)
        {
            if (harvestContractLevelsUnlocked[index] <= reputationLevel)
            {
                if (!harvestContractDisplays[index].gameObject.activeSelf)
                    harvestContractDisplays[index].gameObject.SetActive(true);
            }
            else
            {
                if (!harvestContractDisplays[index].gameObject.activeSelf)
                    continue;
                harvestContractDisplays[index].gameObject.SetActive(false);
                continue;
            }
            harvestContractDisplays[index].SetContract(baseHarvestContracts[index]);
        }
    }

    /// <summary>
    /// Works the same way as RollDeliveries, using the hunt arrays. It reaches the hunt displays
    /// through the HuntContractDisplays property, which forwards to the huntContractDisplays field.
    /// </summary>
    private void RollHunts()
    {
        for (int index = 0; index < baseHuntContracts.Length; ++index)
        {
            QuickContract quickContract = new QuickContract()
            {
                seed = UnityEngine.Random.Range(int.MinValue, int.MaxValue),
                difficulty = huntContractDifficulties[index],
                contractType = (int)Contract.ContractType.hunt,
                givenByX = (ushort)homeCell.location.x,
                givenByY = (ushort)homeCell.location.y,
                providerIndex = provider.GetIndex()
            };
            // The special flag is set before the contract is stored, so both the board and the
            // rolled data see the ghost-hunt marker.
            if (giveGhostHunts)
                quickContract.special = (byte)1;
            baseHuntContracts[index] = quickContract;
            HuntContractDisplays[index].difficulty = quickContract.difficulty;
            HuntContractDisplays[index].contractType = Contract.ContractType.hunt;
        }
        for (int index = 0; index < baseHuntContracts.Length; ++index)
        {
            huntContracts[index] = new HuntContractData();
            huntContracts[index].RollContract(baseHuntContracts[index]);
        }
        // This loop runs over huntContracts rather than baseHuntContracts. Awake gives both the
        // display count as their length.
        for (int index = 0; index < huntContracts.Length; ++index)
        {
            if (huntContractLevelsUnlocked[index] <= reputationLevel)
            {
                if (!HuntContractDisplays[index].gameObject.activeSelf)
                    HuntContractDisplays[index].gameObject.SetActive(true);
            }
            else
            {
                if (!HuntContractDisplays[index].gameObject.activeSelf)
                    continue;
                HuntContractDisplays[index].gameObject.SetActive(false);
                continue;
            }
            HuntContractDisplays[index].SetContract(baseHuntContracts[index]);
        }
    }

    /// <summary>
    /// Works the same way as RollDeliveries, using the smuggling arrays. With no serialized
    /// smuggling displays, all three loops do nothing.
    /// </summary>
    private void RollSmugglingRuns()
    {
        for (int index = 0; index < baseSmugglingContracts.Length; ++index)
        {
            QuickContract quickContract = new QuickContract()
            {
                seed = UnityEngine.Random.Range(int.MinValue, int.MaxValue),
                difficulty = smugglingContractDifficulties[index],
                contractType = (int)Contract.ContractType.smuggling,
                givenByX = (ushort)homeCell.location.x,
                givenByY = (ushort)homeCell.location.y,
                providerIndex = provider.GetIndex()
            };
            baseSmugglingContracts[index] = quickContract;
            smugglingContractDisplays[index].difficulty = quickContract.difficulty;
            smugglingContractDisplays[index].contractType = Contract.ContractType.smuggling;
        }
        for (int index = 0; index < baseSmugglingContracts.Length; ++index)
        {
            smugglingContracts[index] = new SmugglingContractData();
            smugglingContracts[index].RollContract(baseSmugglingContracts[index]);
        }
        for (int index = 0; index < smugglingContracts.Length; ++index)
        {
            if (smugglingContractLevelsUnlocked[index] <= reputationLevel)
            {
                if (!smugglingContractDisplays[index].gameObject.activeSelf)
                    smugglingContractDisplays[index].gameObject.SetActive(true);
            }
            else
            {
                if (!smugglingContractDisplays[index].gameObject.activeSelf)
                    continue;
                smugglingContractDisplays[index].gameObject.SetActive(false);
                continue;
            }
            smugglingContractDisplays[index].SetContract(baseSmugglingContracts[index]);
        }
    }

    /// <summary>
    /// Steps back one page. Below 0 it wraps to maxPages, and SortActionPage then moves the
    /// buttons.
    /// </summary>
    public void PreviousActionPage()
    {
        --currentPage;
        if (currentPage < 0)
            currentPage = maxPages;
        else if (currentPage > maxPages)
            currentPage = 0;
        SortActionPage();
    }

    /// <summary>
    /// Steps forward one page. Above maxPages it wraps to 0. For example, with maxPages 2, going
    /// forward from page 2 lands on page 0.
    /// </summary>
    public void NextActionPage()
    {
        ++currentPage;
        if (currentPage < 0)
            currentPage = maxPages;
        else if (currentPage > maxPages)
            currentPage = 0;
        SortActionPage();
    }

    /// <summary>
    /// Numbers only the active actions in array order and puts the ones whose number /
    /// actionsPerPage equals currentPage into the active container. All other active ones go to the
    /// hidden container. For example, on page 1 the active actions numbered 4 to 7 are shown.
    /// Inactive actions are not moved and do not take up a slot.
    /// </summary>
    private void SortActionPage()
    {
        int activeActions = 0;
        for (int index = 0; index < specialActions.Length; ++index)
        {
            if (specialActions[index].gameObject.activeSelf)
            {
                if (activeActions / actionsPerPage == currentPage)
                    specialActions[index].SetParent(activeActionsContainer);
                else
                    specialActions[index].SetParent(hiddenActionsContainer);
                ++activeActions;
            }
        }
    }

    /// <summary>
    /// Call this whenever reputation may have changed. It recomputes the level, runs LevelUp on any
    /// change (up or down), updates the progress display, notifies listeners, toggles generic
    /// unlocks and re-pages the actions.
    /// </summary>
    public void UpdateLevel()
    {
        // This local shadows the field and keeps the old level, so a change can be detected after
        // the field is recomputed.
        int reputationLevel = this.reputationLevel;
        if (QuestManager.qm)
            reputation = QuestManager.qm.GetChallengeProgress(reputationChallenge);
        // Every 1000 reputation is one level, clamped to 0..maxReputationLevel. For example,
        // reputation 3450 gives level 3, and with the default maximum of 18, reputation 25000
        // gives 18.
        this.reputationLevel = Mathf.Clamp(reputation / 1000, 0, maxReputationLevel);
        if (reputationLevel != this.reputationLevel)
            LevelUp();
        // Shows the reputation earned within the current level. For example, reputation 3450 at
        // level 3 shows "450/1000" and scales the bar to 0.45. Above the top level, the text can
        // pass 1000, but Clamp01 keeps the bar at full width.
        if (reputationText)
        {
            reputationText.text = (reputation - this.reputationLevel * 1000).ToString() + "/1000";
            levelUpProgress.localScale = new Vector3(Mathf.Clamp01((float)(reputation - this.reputationLevel * 1000) / 1000f), 1f, 1f);
        }
        ReputationUpdate?.Invoke(reputation);
        // Runs on every call, not only on level changes, so unlock objects follow the current
        // level even when LevelUp does not run.
        foreach (GenericReputationUnlock genericUnlock in genericUnlocks)
            genericUnlock.unlockable.SetActive(this.reputationLevel >= genericUnlock.unlocksAtLevel);
        // Re-pages the actions last, after the unlocks above may have turned some of them on or
        // off.
        SortActionPage();
    }

    /// <summary>
    /// Runs from UpdateLevel only when the level differs from the previous value. It syncs the
    /// level challenges, refreshes the cargo panel, rerolls contracts for the new unlock set and
    /// rebuilds the benefits text.
    /// </summary>
    private void LevelUp()
    {
        if (QuestManager.qm)
        {
            foreach (QuestManager.Challenge reqChallenge in challengesRequiringLevel)
            {
                if (QuestManager.qm.GetChallengeProgress(reqChallenge) < reputationLevel)
                    QuestManager.qm.AdvanceChallenge(reqChallenge, reputationLevel - QuestManager.qm.GetChallengeProgress(reqChallenge));
            }
        }
        if (levelText)
            levelText.text = reputationLevel.ToString();
        // The cargo panel is shown once the 70% benefit is unlocked. Its label shows the highest
        // unlocked tier, checked from 100% down.
        if (cargoExtractionActivator)
        {
            if (IsBenefitUnlocked(ReputationBenefits.extractCargo70))
            {
                if (!cargoExtractionActivator.activeSelf)
                    cargoExtractionActivator.SetActive(true);
                if (IsBenefitUnlocked(ReputationBenefits.extractCargo100))
                    cargoExtractionEfficiencyText.text = "100%";
                else if (IsBenefitUnlocked(ReputationBenefits.extractCargo90))
                    cargoExtractionEfficiencyText.text = "90%";
                else if (IsBenefitUnlocked(ReputationBenefits.extractCargo80))
                    cargoExtractionEfficiencyText.text = "80%";
                else
                    cargoExtractionEfficiencyText.text = "70%";
            }
            else if (cargoExtractionActivator.activeSelf)
                cargoExtractionActivator.SetActive(false);
        }
        // Rerolls here so that slots unlocked or locked by the new level appear or disappear on
        // the boards right away.
        RollContracts();
        // Builds the benefits list level by level. Each benefit already unlocked is listed in
        // plain text, and the first locked one found is added in grey with a "LEVEL n:" prefix,
        // after which the method returns. Benefits whose unlock level is maxReputationLevel or
        // higher are never listed.
        if (levelUpBenefitsText)
        {
            levelUpBenefitsText.text = string.Empty;
            for (int level = 0; level < maxReputationLevel; ++level)
            {
                // benefitIndex follows the position inside benefitUnlocksAtLevel, which also
                // selects the matching entry in benefitDescriptions.
                int benefitIndex = -1;
                foreach (int unlockLevel in benefitUnlocksAtLevel)
                {
                    ++benefitIndex;
                    if (unlockLevel == level)
                    {
                        if (reputationLevel >= unlockLevel)
                        {
                            Text text = levelUpBenefitsText;
                            text.text = text.text + benefitDescriptions[benefitIndex] + "\n";
                        }
                        else
                        {
                            Text text = levelUpBenefitsText;
                            text.text = text.text + "LEVEL " + level.ToString() + ": " + startGrey + benefitDescriptions[benefitIndex] + endGrey + "\n";
                            return;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Checks straight-line distance against each delivery point and stops at the first one closer
    /// than 100 units.
    /// </summary>
    private bool ShipNearby(Transform t)
    {
        bool nearby = false;
        Vector3 position = t.position;
        foreach (CFDeliveryPoint deliveryPoint in deliveryPoints)
        {
            if ((deliveryPoint.transform.position - position).magnitude < 100.0)
            {
                nearby = true;
                break;
            }
        }
        return nearby;
    }

    /// <summary>
    /// Needs the 70% benefit and expedition mode. The | operator evaluates both conditions before
    /// testing them.
    /// </summary>
    public void TryExtractingCargo()
    {
        if (!IsBenefitUnlocked(ReputationBenefits.extractCargo70) | GMData.GMDataScript.GameMode != GameModesData.GameModes.expedition)
            return;
        shipManager homeShip = playercontrol.localPC.homeShip;
        if (!homeShip)
        {
            ChatManager.chatManager.AddMessage("Failed: No ship to extract cargo from.", null, Color.red);
        }
        else
        {
            if (!ShipNearby(homeShip.transform))
            {
                ChatManager.chatManager.AddMessage("Failed: Homeship is not nearby.", null, Color.red);
            }
            else
            {
                // Each later check overrides the earlier ones, so the highest unlocked tier wins.
                // For example, with the 80% and 90% tiers unlocked but not the 100% tier,
                // efficiency ends at 0.9.
                float efficiency = 0.7f;
                if (IsBenefitUnlocked(ReputationBenefits.extractCargo80))
                    efficiency = 0.8f;
                if (IsBenefitUnlocked(ReputationBenefits.extractCargo90))
                    efficiency = 0.9f;
                if (IsBenefitUnlocked(ReputationBenefits.extractCargo100))
                    efficiency = 1f;
                ExtractShipsCargo(homeShip.gameObject, efficiency);
            }
        }
    }

    /// <summary>
    /// Checks run in order: expedition mode, captain, whether the lobby's game mode allows
    /// extraction, whether the ship exists and is intact, then whether it is nearby. Only after all
    /// pass does the extract command go out.
    /// </summary>
    public void TryExtractingShip()
    {
        if (GMData.GMDataScript.GameMode != GameModesData.GameModes.expedition)
            return;
        if (!playercontrol.localPC.hpModule.isCaptain)
        {
            ChatManager.chatManager.AddMessage("Failed: Only the captain can extract the ship.", null, Color.red);
        }
        else if (!GMData.GameModeCanExtract(lobbyPlayerManager.localLobbyPM.GetGameMode()))
        {
            ChatManager.chatManager.AddMessage("Failed: You cannot extract in this game mode.", null, Color.red);
        }
        else
        {
            shipManager homeShip = playercontrol.localPC.homeShip;
            if (!homeShip)
            {
                ChatManager.chatManager.AddMessage("Failed: No ship to extract.", null, Color.red);
            }
            else if (homeShip.GetComponent<shipManager>().sProps.destroyed)
            {
                ChatManager.chatManager.AddMessage("Failed: A destroyed ship cannot extract.", null, Color.red);
            }
            else
            {
                if (!ShipNearby(homeShip.transform))
                {
                    ChatManager.chatManager.AddMessage("Failed: Homeship is not nearby.", null, Color.red);
                    return;
                }
                playercontrol.localPC.cmds.ExtractFromFort(homeShip.gameObject);
            }
        }
    }

    /// <summary>
    /// Same check order as the refill methods: mode, ship, distance, then a minimum of 3 in
    /// resource slot 0. The gold check is skipped when there is no QuestManager.
    /// </summary>
    public void TryRepairShipDamage()
    {
        if (GMData.GMDataScript.GameMode != GameModesData.GameModes.expedition)
            return;
        shipManager homeShip = playercontrol.localPC.homeShip;
        if (!homeShip)
            ChatManager.chatManager.AddMessage("Failed: No ship to resupply.", null, Color.red);
        else if (!ShipNearby(homeShip.transform))
            ChatManager.chatManager.AddMessage("Failed: Homeship is not nearby.", null, Color.red);
        else if (QuestManager.qm && QuestManager.qm.resourceStockpile.resources[0] < 3)
            ChatManager.chatManager.AddMessage("Repairs Denied: Insufficient gold to purchase.", null, Color.red);
        else
        {
            // Records this fort on the local command object before sending the request.
            playercontrol.localPC.cmds.lastFortress = this;
            playercontrol.localPC.cmds.CmdRequestShipRepairs(homeShip.gameObject);
        }
    }

    /// <summary>
    /// Needs 2 in resource slot 0. Otherwise it matches TryRepairShipDamage and sends the tool
    /// refill request.
    /// </summary>
    public void TryRefillTools()
    {
        if (GMData.GMDataScript.GameMode != GameModesData.GameModes.expedition)
            return;
        shipManager homeShip = playercontrol.localPC.homeShip;
        if (!homeShip)
            ChatManager.chatManager.AddMessage("Failed: No ship to resupply.", null, Color.red);
        else if (!ShipNearby(homeShip.transform))
            ChatManager.chatManager.AddMessage("Failed: Homeship is not nearby.", null, Color.red);
        else if (QuestManager.qm && QuestManager.qm.resourceStockpile.resources[0] < 2)
            ChatManager.chatManager.AddMessage("Tool Refill Denied: Insufficient gold to purchase.", null, Color.red);
        else
        {
            playercontrol.localPC.cmds.lastFortress = this;
            playercontrol.localPC.cmds.CmdRequestToolRefill(homeShip.gameObject);
        }
    }

    /// <summary>
    /// Needs 2 in resource slot 0. Otherwise it matches TryRefillTools and sends the scrap refill
    /// request.
    /// </summary>
    public void TryRefillScrap()
    {
        if (GMData.GMDataScript.GameMode != GameModesData.GameModes.expedition)
            return;
        shipManager homeShip = playercontrol.localPC.homeShip;
        if (!homeShip)
            ChatManager.chatManager.AddMessage("Failed: No ship to resupply.", null, Color.red);
        else if (!ShipNearby(homeShip.transform))
            ChatManager.chatManager.AddMessage("Failed: Homeship is not nearby.", null, Color.red);
        else if (QuestManager.qm && QuestManager.qm.resourceStockpile.resources[0] < 2)
            ChatManager.chatManager.AddMessage("Scrap Refill Denied: Insufficient gold to purchase.", null, Color.red);
        else
        {
            playercontrol.localPC.cmds.lastFortress = this;
            playercontrol.localPC.cmds.CmdRequestScrapRefill(homeShip.gameObject);
        }
    }

    /// <summary>
    /// Records this fort on the command object, then requests extraction with the tier factor (0.7
    /// to 1) chosen by TryExtractingCargo.
    /// </summary>
    private void ExtractShipsCargo(GameObject ship, float efficiency)
    {
        playercontrol.localPC.cmds.lastFortress = this;
        playercontrol.localPC.cmds.CmdRequestCargoExtraction(ship, efficiency);
    }

    /// <summary>
    /// Only the captain can take a contract, and it needs a free active-contract slot and a home
    /// ship. The per-type checks then run, the contract request is sent, and the display gets a
    /// fresh contract.
    /// </summary>
    public void TakeContract(ContractWorldDisplay cwd)
    {
        if (!playercontrol.localPC.hpModule.isCaptain)
        {
            ChatManager.chatManager.AddMessage("Contract Denied: Only the captain can accept contracts.", null, Color.red);
        }
        else
        {
            // A free slot is any index below playerInventory.maximumActiveContracts where the
            // inventory returns no contract.
            bool freeSlot = false;
            int index;
            for (index = 0; index < playerInventory.maximumActiveContracts; ++index)
            {
                if (playercontrol.localPC.inventory.GetContract(index) == null)
                {
                    freeSlot = true;
                    break;
                }
            }
            if (!freeSlot)
                ChatManager.chatManager.AddMessage("Contract Denied: Maximum of 4 active contracts.", null, Color.red);
            else if (!playercontrol.localPC.homeShip)
            {
                ChatManager.chatManager.AddMessage("Contract Denied: No ship to complete contract.", null, Color.red);
            }
            else
            {
                // Delivery and smuggling roll a temporary data object from the display's contract
                // only to read its cost and required cargo pads. Every case sends the display's
                // own contractData with the home ship.
                switch (cwd.contractType)
                {
                    case Contract.ContractType.delivery:
                        DeliveryContractData deliveryContractData = new DeliveryContractData();
                        deliveryContractData.RollContract(cwd.contractData);
                        if (QuestManager.qm && QuestManager.qm.resourceStockpile.resources[0] < deliveryContractData.contractCost)
                        {
                            ChatManager.chatManager.AddMessage("Contract Denied: Insufficient gold to purchase.", null, Color.red);
                            return;
                        }
                        if (!ShipNearby(playercontrol.localPC.homeShip.transform))
                        {
                            ChatManager.chatManager.AddMessage("Contract Denied: No ship nearby to load cargo.", null, Color.red);
                            return;
                        }
                        shipManager ship = playercontrol.localPC.homeShip.GetComponent<shipManager>();
                        // Compares free cargo capacity with the pads the contract needs. For
                        // example, capacity 6 with 4 loaded leaves 2 free. A contract needing 3 is
                        // denied with "Requires 1 additional capacity."
                        if (ship.sProps.cargoCapacity - ship.sProps.loadedCargoCount < deliveryContractData.requiredCargoPads)
                        {
                            ChatManager chatManager = ChatManager.chatManager;
                            string str = "Contract Denied: Insufficient cargo capacity. Requires ";
                            int missingCapacity = deliveryContractData.requiredCargoPads - (ship.sProps.cargoCapacity - ship.sProps.loadedCargoCount);
                            string message = str + missingCapacity.ToString() + " additional capacity.";
                            chatManager.AddMessage(message, null, Color.red);
                            return;
                        }
                        // The captain gets the delivery explanation only until the accept-delivery
                        // challenge is complete. The other cases do the same with their own
                        // challenge.
                        if (playercontrol.localPC.hpModule.isCaptain & !QuestManager.qm.IsChallengeComplete(QuestManager.Challenge.acceptDelivery))
                            UI_HUDManager.HUDCanvas.ExplainDelivery();
                        GameObject homeship = null;
                        if (playercontrol.localPC.homeShip)
                            homeship = playercontrol.localPC.homeShip.gameObject;
                        playercontrol.localPC.cmds.CmdRequestContract(cwd.contractData, homeship);
                        QuestManager.qm.AdvanceQuestObjective(2, 0, 1);
                        break;
                    case Contract.ContractType.hunt:
                        if (playercontrol.localPC.hpModule.isCaptain & !QuestManager.qm.IsChallengeComplete(QuestManager.Challenge.acceptHunt))
                            UI_HUDManager.HUDCanvas.ExplainHunt();
                        GameObject homeship1 = null;
                        if (playercontrol.localPC.homeShip)
                            homeship1 = playercontrol.localPC.homeShip.gameObject;
                        playercontrol.localPC.cmds.CmdRequestContract(cwd.contractData, homeship1);
                        QuestManager.qm.AdvanceQuestObjective(4, 0, 1);
                        break;
                    case Contract.ContractType.harvest:
                        if (playercontrol.localPC.hpModule.isCaptain & !QuestManager.qm.IsChallengeComplete(QuestManager.Challenge.acceptHarvest))
                            UI_HUDManager.HUDCanvas.ExplainHarvest();
                        GameObject homeship2 = null;
                        if (playercontrol.localPC.homeShip)
                            homeship2 = playercontrol.localPC.homeShip.gameObject;
                        QuestManager.qm.AdvanceQuestObjective(3, 0, 1);
                        playercontrol.localPC.cmds.CmdRequestContract(cwd.contractData, homeship2);
                        break;
                    case Contract.ContractType.smuggling:
                        SmugglingContractData smugglingContractData = new SmugglingContractData();
                        smugglingContractData.RollContract(cwd.contractData);
                        if (QuestManager.qm && QuestManager.qm.resourceStockpile.resources[0] < smugglingContractData.contractCost)
                        {
                            ChatManager.chatManager.AddMessage("Contract Denied: Insufficient gold to purchase.", null, Color.red);
                            return;
                        }
                        shipManager smugglingShip = playercontrol.localPC.homeShip.GetComponent<shipManager>();
                        if (smugglingShip.sProps.cargoCapacity - smugglingShip.sProps.loadedCargoCount < smugglingContractData.requiredCargoPads)
                        {
                            ChatManager chatManager = ChatManager.chatManager;
                            string str = "Contract Denied: Insufficient cargo capacity. Requires ";
                            int missingCapacity = smugglingContractData.requiredCargoPads - (smugglingShip.sProps.cargoCapacity - smugglingShip.sProps.loadedCargoCount);
                            string message = str + missingCapacity.ToString() + " additional capacity.";
                            chatManager.AddMessage(message, null, Color.red);
                            return;
                        }
                        if (playercontrol.localPC.hpModule.isCaptain & !QuestManager.qm.IsChallengeComplete(QuestManager.Challenge.smugglersDenAttemptedSmuggler))
                            UI_HUDManager.HUDCanvas.ExplainSmuggling();
                        GameObject homeship3 = null;
                        if (playercontrol.localPC.homeShip)
                            homeship3 = playercontrol.localPC.homeShip.gameObject;
                        QuestManager.qm.AdvanceQuestObjective(9, 1, 1);
                        playercontrol.localPC.cmds.CmdRequestContract(cwd.contractData, homeship3);
                        break;
                    case Contract.ContractType.rescue:
                        if (playercontrol.localPC.hpModule.isCaptain & !QuestManager.qm.IsChallengeComplete(QuestManager.Challenge.acceptRescue))
                            UI_HUDManager.HUDCanvas.ExplainRescue();
                        GameObject homeship4 = null;
                        if (playercontrol.localPC.homeShip)
                            homeship4 = playercontrol.localPC.homeShip.gameObject;
                        QuestManager.qm.AdvanceQuestObjective(10, 0, 1);
                        playercontrol.localPC.cmds.CmdRequestContract(cwd.contractData, homeship4);
                        break;
                    case Contract.ContractType.capture:
                        if (playercontrol.localPC.hpModule.isCaptain & !QuestManager.qm.IsChallengeComplete(QuestManager.Challenge.acceptCapture))
                            UI_HUDManager.HUDCanvas.ExplainCapture();
                        GameObject homeship5 = null;
                        if (playercontrol.localPC.homeShip)
                            homeship5 = playercontrol.localPC.homeShip.gameObject;
                        QuestManager.qm.AdvanceQuestObjective(11, 0, 1);
                        playercontrol.localPC.cmds.CmdRequestContract(cwd.contractData, homeship5);
                        break;
                }
                // After a contract is taken, the display gets a new seed with the same difficulty,
                // type, fort cell and provider, so the taken offer is replaced. For a contract
                // type not handled by the switch, no request is sent, but the display is still
                // reseeded.
                QuickContract contract = new QuickContract()
                {
                    seed = UnityEngine.Random.Range(int.MinValue, int.MaxValue),
                    difficulty = cwd.difficulty,
                    contractType = (int)cwd.contractType,
                    givenByX = (ushort)homeCell.location.x,
                    givenByY = (ushort)homeCell.location.y,
                    providerIndex = provider.GetIndex()
                };
                // Matches RollHunts, so a replacement hunt keeps the ghost-hunt marker when
                // giveGhostHunts is set.
                if (giveGhostHunts && cwd.contractType == Contract.ContractType.hunt)
                    contract.special = (byte)1;
                // Only the display is updated here. The fort's base and data arrays keep the
                // values from the last roll.
                cwd.SetContract(contract);
            }
        }
    }

    /// <summary>
    /// Sends the player back to the entrance recorded by TakeTunnelIn and clears it, so a second
    /// call fails until the player enters again.
    /// </summary>
    public void TakeTunnelOut()
    {
        if (lastTunnelTaken)
        {
            playercontrol.localPC.transform.position = lastTunnelTaken.position;
            playercontrol.localPC.GetPlatformRelativePosition();
            lastTunnelTaken = null;
        }
        else
            ChatManager.chatManager.AddMessage("You cannot take the tunnels out if you did not take them in.", null, Color.red);
    }

    /// <summary>
    /// Forwards to HuntContractDisplays1, which reads and writes the huntContractDisplays field.
    /// Awake and RollHunts use this property.
    /// </summary>
    public ContractWorldDisplay[] HuntContractDisplays
    {
        get => HuntContractDisplays1;
        set => HuntContractDisplays1 = value;
    }

    public ContractWorldDisplay[] HuntContractDisplays1
    {
        get => huntContractDisplays;
        set => huntContractDisplays = value;
    }

    /// <summary>
    /// Remembers the entrance used and moves the local player to the fort's main tunnel exit.
    /// GetPlatformRelativePosition is called after the move, as in TakeTunnelOut.
    /// </summary>
    public void TakeTunnelIn(Transform tunnelTaken)
    {
        lastTunnelTaken = tunnelTaken;
        playercontrol.localPC.transform.position = mainTunnelExitPoint.position;
        playercontrol.localPC.GetPlatformRelativePosition();
    }

    /// <summary>
    /// The int value of each member indexes benefitUnlocksAtLevel in IsBenefitUnlocked. The order
    /// therefore has to match that serialized array.
    /// </summary>
    public enum ReputationBenefits
    {
        extractCargo70,
        extractCargo80,
        extractCargo90,
        extractCargo100,
        extraHarvestContractI,
        extraHarvestContractII,
        extraHuntContractI,
        extraHuntContractII,
        extraDeliveryContractI,
        extraDeliveryContractII,
        extractShip,
        extraHuntContractIII,
        extraHuntContractIV,
        extraHuntContractV,
        extraHuntContractVI,
        extraHuntContractVII,
        extraHuntContractIIX,
        extraDeliveryContractIII,
        extraDeliveryContractIV,
        extraDeliveryContractV,
        extraDeliveryContractVI,
        extraDeliveryContractVII,
        extraDeliveryContractIIX,
        contractReroll,
    }

    /// <summary>
    /// Signature for ReputationUpdate. Its argument is the total reputation, not the level.
    /// </summary>
    public delegate void ReputationUpdateCallback(int newRep);

    /// <summary>
    /// Serializable so that genericUnlocks can be filled in the inspector, pairing an object with
    /// the minimum level that turns it on.
    /// </summary>
    [Serializable]
    private class GenericReputationUnlock
    {
        public GameObject unlockable;
        public int unlocksAtLevel;
    }
}
