/*
 * Fills a contract detail panel from a compact contract record. Configure expands the record into
 * the typed contract data for its type and writes the name, difficulty label, requirements,
 * reward, destination and description into the UI texts. SelectContract hands the stored record to
 * the shared contract service with the provider's location. On success the panel either hides
 * itself or shows the replacement record and writes it back into the provider's slot. Configure
 * must run first, because it is what stores the record that SelectContract submits.
 */
using UnityEngine;
using UnityEngine.UI;
using static Contracts;

public class ContractSelector : MonoBehaviour
{
    /// <summary>
    /// Record from the last Configure call; SelectContract submits this one, so it stays at its
    /// default until Configure has run.
    /// </summary>
    QuickContract contract;
    /// <summary>
    /// Provider and slot index that SelectContract writes a replacement record into;
    /// storedInProviderSlot must be a valid index in provider.availableContracts.
    /// </summary>
    public ContractProvider provider;
    public int storedInProviderSlot;

    [SerializeField] Text contractName;
    [SerializeField] Text contractDifficulty;
    [SerializeField] Text contractRequirements;
    [SerializeField] Text contractRewards;
    [SerializeField] Text contractDestination;
    [SerializeField] GameObject selectButton;
    [SerializeField] Text contractDescription;
    /// <summary>
    /// Passed to the contract service in the same role as the board's own transform in
    /// ContractBoard.TakeContract.
    /// </summary>
    public Transform providerLocation;

    /// <summary>
    /// When true, a successful selection deactivates this panel instead of showing the replacement,
    /// and the provider slot is left unchanged.
    /// </summary>
    public bool hideOnSelect;

    /// <summary>
    /// Rebuilds the texts for the type in c.contractType, creating a fresh typed data object and
    /// filling it with RollContract on each call. Every case reads playercontrol.localPC.hpModule,
    /// so a local player with that module must exist.
    /// </summary>
    public void Configure(QuickContract c)
    {
        contract = c;
        string s = "";
        // A type value with no case here still stores the record but leaves every text as the
        // previous call set it.
        switch ((Contract.ContractType)c.contractType)
        {
            case Contract.ContractType.delivery:
                {
                    DeliveryContractData d = new DeliveryContractData();
                    d.RollContract(contract);
                    int n = d.deliveriesToMake;
                    contractName.text = "Delivery";
                    // Cleared first because every following requirement line is appended; the gold
                    // line appears only for a positive cost and comes first here.
                    contractRequirements.text = string.Empty;
                    if (d.contractCost > 0)
                        contractRequirements.text += d.contractCost.ToString() + " Gold\n";
                    contractRequirements.text += d.requiredCargoPads.ToString() + " Cargo Capacity";
                    if (d.timed)
                        contractRequirements.text += "\nComplete in " + d.GetTimeLimit().ToString() + " minutes";
                    // Faction bonus check, repeated in every case except refining: a clan id of 0
                    // skips the lookup. Otherwise the bonus applies only if the giving cell
                    // exists, has a main influencer, and that influencer's factionID equals the
                    // clan id.
                    bool friendly = false;
                    ulong clanId = playercontrol.localPC.hpModule.clanId;
                    if (clanId > 0)
                    {
                        CellData cd = CellManager.cellManager.GetCellData(d.baseContract.givenByX, d.baseContract.givenByY);
                        if (cd && cd.mainInfluencer != null && cd.mainInfluencer.factionID == clanId) friendly = true;
                    }
                    int amount = d.rewardAmount;
                    // Integer math rounds down: a reward of 7 becomes 21 / 2 = 10, and 10 becomes
                    // 15.
                    if (friendly) amount = amount * 3 / 2;
                    contractRewards.text = amount.ToString();
                    contractRewards.text += " ";
                    contractRewards.text += CargoParcel.GetCargoName(d.rewardResource);
                    if (friendly) contractRewards.text += "\n(+50% Faction Bonus)";
                    // Both start true and are ANDed over every delivery point, so a vehicle is
                    // offered only if all destinations accept it; with zero deliveries both stay
                    // true.
                    bool canLandship = true;
                    bool canWater = true;
                    // Both are cleared because the loop appends one destination line and one
                    // description sentence per delivery.
                    contractDestination.text = contractDescription.text = string.Empty;
                    // Reads cargoDeliveries[0] through [n - 1], so the array must hold at least
                    // deliveriesToMake entries.
                    for (int i = 0; i < n; i++)
                    {
                        contractDestination.text += CellManager.cellManager.GetCellData(d.cargoDeliveries[i].destination).cellName;
                        // The separator goes only between names, so two destinations give the
                        // first name, a newline, then the second, with no trailing newline.
                        if (i < n - 1) contractDestination.text += "\n";
                        contractDescription.text += "Deliver " + d.cargoDeliveries[i].deliverySize.ToString() + " " + CargoParcel.GetCargoName(d.cargoDeliveries[i].deliveryResource) + " parcels to " + CellManager.cellManager.GetCellData(d.cargoDeliveries[i].destination).cellName + ". ";
                        canLandship &= d.cargoDeliveries[i].deliveryPoint.landshipAccessible;
                        canWater &= d.cargoDeliveries[i].deliveryPoint.watercraftAccessible;
                    }
                    // Airship is always listed. Landship only appends a newline and "or Landship";
                    // both add a comma and list all three; neither leaves Airship alone.
                    contractRequirements.text += "\nAirship";
                    if (canLandship)
                    {
                        if (canWater)
                            contractRequirements.text += ",\nLandship\nor Watercraft";
                        else
                            contractRequirements.text += "\nor Landship";
                    }
                    else if (canWater)
                        contractRequirements.text += "\nor Watercraft";
                    s = string.Empty;
                    // Delivery has its own size labels; a difficulty outside 0 to 3 leaves the
                    // label empty.
                    switch (contract.difficulty)
                    {
                        case 0:
                            s = "Single";
                            break;
                        case 1:
                            s = "Double";
                            break;
                        case 2:
                            s = "Large";
                            break;
                        case 3:
                            s = "Triple";
                            break;
                    }
                    contractDifficulty.text = s;
                }
                break;
            case Contract.ContractType.harvest:
                {
                    HarvestContractData d = new HarvestContractData();
                    d.RollContract(contract);
                    contractName.text = "Harvest";
                    s = string.Empty;
                    switch (contract.difficulty)
                    {
                        case 0:
                            s = "Small";
                            break;
                        case 1:
                            s = "Medium";
                            break;
                        case 2:
                            s = "Large";
                            break;
                        case 3:
                            s = "Huge";
                            break;
                    }
                    contractDifficulty.text = s;
                    // Assigned rather than appended, so stale text is replaced; unlike delivery,
                    // the gold line comes last here.
                    contractRequirements.text = "Cargo Capacity";
                    contractRequirements.text += "\nMining Tools";
                    if (d.contractCost > 0)
                        contractRequirements.text += "\n" + d.contractCost.ToString() + " Gold";

                    bool friendly = false;
                    ulong clanId = playercontrol.localPC.hpModule.clanId;
                    if (clanId > 0)
                    {
                        CellData cd = CellManager.cellManager.GetCellData(d.baseContract.givenByX, d.baseContract.givenByY);
                        if (cd && cd.mainInfluencer != null && cd.mainInfluencer.factionID == clanId) friendly = true;
                    }
                    int amount = d.rewardAmount;
                    if (friendly) amount = amount * 3 / 2;
                    contractRewards.text = amount.ToString();
                    contractRewards.text += " ";
                    contractRewards.text += CargoParcel.GetCargoName(d.rewardResource);

                    if (friendly) contractRewards.text += "\n(+50% Faction Bonus)";
                    // The harvest destination is the cell that gave the contract, taken from the
                    // record's givenByX and givenByY. The description below reuses this text, so
                    // it must be set first.
                    contractDestination.text = CellManager.cellManager.GetCellData(c.givenByX, c.givenByY).cellName;
                    contractDescription.text = "Mine " + d.deliverySize.ToString() + " " + CargoParcel.GetCargoName(d.deliveryResource) + " parcels and deliver them to " + contractDestination.text + ".";
                }
                break;
            case Contract.ContractType.capture:
                {
                    CaptureContractData ded = new CaptureContractData();
                    ded.RollContract(contract);
                    contractName.text = "Capture";
                    // Starts null, not empty: a difficulty outside 0 to 3 leaves it null, and C#
                    // concatenation turns a null into nothing in the description.
                    s = null;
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
                    contractRequirements.text = "Harpoon";
                    if (ded.contractCost > 0)
                        contractRequirements.text += "\n" + ded.contractCost.ToString() + " Gold";
                    contractDifficulty.text = s;
                    // The destination comes from the rolled data, and the description at the end
                    // reuses this text, so this assignment must come first.
                    contractDestination.text = CellManager.cellManager.GetCellData(ded.destination).cellName;

                    bool friendly = false;
                    ulong clanId = playercontrol.localPC.hpModule.clanId;
                    if (clanId > 0)
                    {
                        CellData cd = CellManager.cellManager.GetCellData(ded.baseContract.givenByX, ded.baseContract.givenByY);
                        if (cd && cd.mainInfluencer != null && cd.mainInfluencer.factionID == clanId) friendly = true;
                    }
                    int amount = ded.rewardAmount;
                    if (friendly) amount = amount * 3 / 2;
                    contractRewards.text = amount.ToString();
                    contractRewards.text += " ";
                    contractRewards.text += CargoParcel.GetCargoName(ded.rewardResource);
                    if (friendly) contractRewards.text += "\n(+50% Faction Bonus)";
                    contractDescription.text = "Find and return the " + s + " quarry to " + contractDestination.text + ". The quarry will attempt to flee when defeated.";
                }
                break;
            case Contract.ContractType.rescue:
                {
                    // Uses the same layout and rank labels as capture; only the description
                    // wording differs.
                    RescueContractData ded = new RescueContractData();
                    ded.RollContract(contract);
                    contractName.text = "Rescue";
                    s = null;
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
                    contractRequirements.text = "Harpoon";
                    if (ded.contractCost > 0)
                        contractRequirements.text += "\n" + ded.contractCost.ToString() + " Gold";
                    contractDifficulty.text = s;
                    contractDestination.text = CellManager.cellManager.GetCellData(ded.destination).cellName;

                    bool friendly = false;
                    ulong clanId = playercontrol.localPC.hpModule.clanId;
                    if (clanId > 0)
                    {
                        CellData cd = CellManager.cellManager.GetCellData(ded.baseContract.givenByX, ded.baseContract.givenByY);
                        if (cd && cd.mainInfluencer != null && cd.mainInfluencer.factionID == clanId) friendly = true;
                    }
                    int amount = ded.rewardAmount;
                    if (friendly) amount = amount * 3 / 2;
                    contractRewards.text = amount.ToString();
                    contractRewards.text += " ";
                    contractRewards.text += CargoParcel.GetCargoName(ded.rewardResource);
                    if (friendly) contractRewards.text += "\n(+50% Faction Bonus)";
                    contractDescription.text = "Find and return the " + s + " rescue to " + contractDestination.text + ". Destruction of the quarry fails the contract.";
                }
                break;
            case Contract.ContractType.hunt:
                {
                    HuntContractData ded = new HuntContractData();
                    ded.RollContract(contract);
                    contractName.text = "Hunt";
                    s = null;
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
                        // Only hunt has a fifth label, for difficulty 4.
                        case 4:
                            s = "Faction Attack";
                            break;
                    }
                    contractDifficulty.text = s;
                    // Requirements show the gold cost, or "None" when the cost is zero or less.
                    if (ded.contractCost > 0)
                        contractRequirements.text = ded.contractCost.ToString() + " Gold";
                    else
                        contractRequirements.text = "None";
                    // Shows only the first encounter's cell, so enemyEncounters needs at least one
                    // entry.
                    contractDestination.text = CellManager.cellManager.GetCellData(ded.enemyEncounters[0].destination).cellName;

                    bool friendly = false;
                    ulong clanId = playercontrol.localPC.hpModule.clanId;
                    if (clanId > 0)
                    {
                        CellData cd = CellManager.cellManager.GetCellData(ded.baseContract.givenByX, ded.baseContract.givenByY);
                        if (cd && cd.mainInfluencer != null && cd.mainInfluencer.factionID == clanId) friendly = true;
                    }
                    int amount = ded.rewardAmount;
                    if (friendly) amount = amount * 3 / 2;
                    contractRewards.text = amount.ToString();
                    contractRewards.text += " ";
                    contractRewards.text += CargoParcel.GetCargoName(ded.rewardResource);
                    // Hunt and smuggling both add a Quarry Bounty line after the resource reward
                    // and before any faction bonus line.
                    contractRewards.text += "\nQuarry Bounty";
                    if (friendly) contractRewards.text += "\n(+50% Faction Bonus)";
                    contractDescription.text = "Find and defeat the " + s + " quarry at " + contractDestination.text + ".";
                }
                break;
            case Contract.ContractType.smuggling:
                {
                    SmugglingContractData scd = new SmugglingContractData();
                    scd.RollContract(contract);
                    contractName.text = "Smuggling";
                    // The pickup size is shown as the required cargo capacity; the trailing
                    // newline stays because nothing else is appended to the requirements.
                    contractRequirements.text = scd.pickupSize.ToString() + " Cargo Capacity\n";
                    s = null;
                    switch (contract.difficulty)
                    {
                        case 0:
                            s = "Low Value";
                            break;
                        case 1:
                            s = "Medium Value";
                            break;
                        case 2:
                            s = "High Value";
                            break;
                        case 3:
                            s = "Extreme Value";
                            break;
                    }
                    contractDifficulty.text = s;

                    bool friendly = false;
                    ulong clanId = playercontrol.localPC.hpModule.clanId;
                    if (clanId > 0)
                    {
                        CellData cd = CellManager.cellManager.GetCellData(scd.baseContract.givenByX, scd.baseContract.givenByY);
                        if (cd && cd.mainInfluencer != null && cd.mainInfluencer.factionID == clanId) friendly = true;
                    }
                    int amount = scd.rewardAmount;
                    if (friendly) amount = amount * 3 / 2;
                    contractRewards.text = amount.ToString();
                    contractRewards.text += " ";
                    contractRewards.text += CargoParcel.GetCargoName(scd.rewardResource);
                    contractRewards.text += "\nQuarry Bounty";
                    if (friendly) contractRewards.text += "\n(+50% Faction Bonus)";
                    // The cache's cell; the description names it by reusing this text.
                    contractDestination.text = CellManager.cellManager.GetCellData(scd.destination).cellName;
                    contractDescription.text = "Find the hidden cache of " + scd.pickupSize.ToString() + " " + CargoParcel.GetCargoName(scd.pickupResource) + " at " + contractDestination.text + " and bring the goods back. Beware of bounty hunters.";
                }
                break;

            case Contract.ContractType.refining:
                {
                    // Refining gets no faction bonus. The reward is the same number of parcels as
                    // loaded, shown as refined, and the gold cost is listed even when it is zero.
                    RefiningContractData d = new RefiningContractData();
                    d.RollContract(contract);
                    contractName.text = "Refining";
                    contractRequirements.text = d.deliverySize.ToString() + " Cargo Capacity\n";
                    contractRequirements.text += d.contractCost.ToString() + " Gold";
                    s = null;
                    switch (contract.difficulty)
                    {
                        case 0:
                            s = "Small";
                            break;
                        case 1:
                            s = "Medium";
                            break;
                        case 2:
                            s = "Large";
                            break;
                        case 3:
                            s = "Huge";
                            break;
                    }
                    contractDifficulty.text = s;
                    contractRewards.text = d.deliverySize.ToString();
                    contractRewards.text += " Refined ";
                    contractRewards.text += CargoParcel.GetCargoName(d.deliveryResource);
                    contractRewards.text += " Parcels";
                    // dropOffCell is where the description says the parcels are loaded.
                    contractDestination.text = CellManager.cellManager.GetCellData(d.dropOffCell).cellName;
                    contractDescription.text = "Load " + d.deliverySize.ToString() + " " + CargoParcel.GetCargoName(d.deliveryResource) + " at " + contractDestination.text + " and refine them. Unrefined resources have no value and must be unloaded at the nearby cargo cache.";
                }
                break;
        }
    }

    /// <summary>
    /// Nothing changes when the service returns false, so the panel keeps showing the same record.
    /// </summary>
    public void SelectContract()
    {
        if (Contracts.TakeContract(contract, providerLocation, out QuickContract newContract))
        {
            if (hideOnSelect)
                gameObject.SetActive(false);
            else
            {
                Configure(newContract);
                // Writing the replacement back keeps the provider's slot matching what this panel
                // now shows.
                provider.availableContracts[storedInProviderSlot].contractData = newContract;
            }
        }
    }
}
