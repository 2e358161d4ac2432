/*
 * Builds and runs a seeded outpost on a map cell. Awake seeds Unity's random generator from seed,
 * spawns random prefab pieces, wires their contract providers and features, picks an investment
 * cost, and then restores the generator's previous state. After that the outpost tracks a rank,
 * XP, stability and a list of held qualities. Each quality maps through qualityDetails to a slot,
 * and each spawned OutpostFeature is shown only while its required quality is held. Rank-ups,
 * rank-downs and syncs change that list and re-evaluate every feature through SetUpForLevel, and
 * GetState/ApplySync carry level, XP and qualities between networked copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

/// <summary>
/// Randomizes prefab contents of deployable spawn points.
/// </summary>
public class DeployPointRandomizer : MonoBehaviour
{
    /// <summary>
    /// Qualities the outpost currently holds, in the order they were gained; feature visibility,
    /// slot checks, menu text and GetState all read this list.
    /// </summary>
    public List<OutpostQualities> outpostFeatures = new List<OutpostQualities>();
    [SerializeField]
    public int seed;
    [SerializeField]
    private RandomPrefabList sourceList;
    [SerializeField]
    private Transform prefabRoot;
    [SerializeField]
    private MeshRenderer mr;
    private Camera cam;
    [SerializeField]
    private GameObject[] hideables;
    [SerializeField]
    private Transform mapMarker;
    [SerializeField]
    public CargoDump cargoDump;
    [SerializeField]
    private CFDeliveryPoint deliveryPoint;
    /// <summary>
    /// Cell coordinates copied from CellData in Awake; together with savedToIndex they identify
    /// this outpost in every network command and RPC.
    /// </summary>
    [NonSerialized]
    public int x;
    [NonSerialized]
    public int y;

    /// <summary>
    /// Whether this object is active at Awake decides whether the outpost is a default spawn point.
    /// </summary>
    public GameObject commander;

    public ContractProvider quartermaster;


    [NonSerialized]
    public int savedToIndex = -1;

    /// <summary>
    /// Every feature spawned in Awake; SetUpForLevel re-evaluates each of them.
    /// </summary>
    private List<OutpostFeature> availableFeatures = new List<OutpostFeature>();

    /// <summary>
    /// The subset marked unlockable; these are the candidates offered in the upgrade menu and
    /// checked by IsUpgradeAvailable.
    /// </summary>
    private List<OutpostFeature> unlockableFeatures = new List<OutpostFeature>();

    public GameObject[] showIfExtractionPoint = new GameObject[0];

    /// <summary>
    /// Indexed by OutpostFeature.alternateParent; features left at -1 keep their mesh under the
    /// spawned prefab.
    /// </summary>
    [SerializeField]
    private Transform[] alternateParents = new Transform[0];

    /// <summary>
    /// Set once in Awake. When true, SetAsSpawnPoint leaves the outpost unchanged and the rank
    /// floor becomes 2.
    /// </summary>
    private bool defaultSpawnPoint;

    /// <summary>
    /// Last screen-size result; it is only refreshed while the renderer is visible.
    /// </summary>
    private bool bigEnough = true;
    private bool visible = true;

    private void Awake()
    {
        // The marker is moved under the cell manager, so it is no longer a child of this outpost.
        if (mapMarker)
		{
            mapMarker.transform.parent = CellManager.cellManager.transform;
		}

        if (commander)
        {
            // Extraction-only objects start out matching the commander's state.
            defaultSpawnPoint = commander.activeSelf;

            foreach(GameObject g in showIfExtractionPoint)
            {
                g.SetActive(defaultSpawnPoint);
            }
        }

        // Without a source list nothing is seeded, spawned or registered, and x, y and upgradeCost
        // keep their defaults.
        if (sourceList)
        {

            // Get and store the old state of the Unity Random number generator.
            UnityEngine.Random.State oldState = UnityEngine.Random.state;

            // Set the state based on our saved state.
            UnityEngine.Random.InitState(seed);

            int baseSeed = seed;

            // We want to propagate the state the main outpost seed to its features without interferring with other random operations on the tile, so we local it.
            // We could use our own RNG, but then we'd have to region encapsulate every use of random to get a consistent result.

            ContractProvider provider;

            // This expects the root object to carry CellData. Subscribing here lets the cell apply
            // stability decay whenever it spawns.
            CellData cellData = transform.root.GetComponent<CellData>();

            cellData.RegisterDeployPoint(this);
            x = cellData.location.x;
            y = cellData.location.y;


            cellData.onSpawnCell += CheckIfRankDownTime;

            if (defaultSpawnPoint)
            {
                // Field initializers have already run, so level goes from 1 to 2. Setting minLevel
                // to 2 keeps RankDown from dropping it back to 1.
                level++;
                minLevel = 2;

                //Just like a cherry on top when we're making the first outpost
                switch (UnityEngine.Random.Range(0, 4))
                {
                    // Random.Range with int bounds excludes the upper bound, so the draw is 0 to 3
                    // and exactly one of the four contract qualities is added, each with equal
                    // odds.
                    case 0:
                        outpostFeatures.Add(OutpostQualities.huntsman);
                        break;

                    case 1:
                        outpostFeatures.Add(OutpostQualities.deliveryman);
                        break;

                    case 2:
                        outpostFeatures.Add(OutpostQualities.rescueman);
                        break;

                    case 3:
                        outpostFeatures.Add(OutpostQualities.refineman);
                        break;
                }
            }
            

            // Every draw from InitState up to the state restore comes from the seeded sequence, so
            // moving or adding Random calls in between changes what a given seed produces.
            foreach (GameObject g in sourceList.DrawFromList(prefabRoot))
            {
                //Get Quartermasters and update their seeding
                provider = g.GetComponentInChildren<ContractProvider>();
                if (provider)
                {
                    // Providers get consecutive seeds in spawn order. For example, seed 40 gives
                    // the first provider 40 and the second 41, so each stays deterministic yet
                    // different.
                    provider.ForceSeed(baseSeed);
                    provider.cargoDump = cargoDump;
                    provider.deliveryPoint = deliveryPoint;
                    baseSeed++;

                    provider.linkedDeployPoint = this;
                }

                //Look for outpost features and activate them if their qualifications are met
                OutpostFeature feature;
                if (g.TryGetComponent(out feature))
				{
                    // Each feature starts shown or hidden according to the qualities held right
                    // now, including any default quality added above.
                    feature.DecideIfQualificationsMet(outpostFeatures);
                    feature.dpr = this;

                    if (feature.unlockable)
					{
                        unlockableFeatures.Add(feature);
					}

                    availableFeatures.Add(feature);

                    // -1 means no alternate parent; any other value must be a valid index into
                    // alternateParents.
                    if (feature.alternateParent > -1)
                    {
                        feature.Reparent(alternateParents[feature.alternateParent]);
                    }
                }
            }

            //Set up the base upgrade cost for investing
            CargoParcel.CargoItem upgradeItem = (CargoParcel.CargoItem)buildPrefabs.bpf.GetRandomReward();
            CargoParcel.CargoData cargoData = CargoParcel.allCargoDatas.cargoDatas[(int)upgradeItem];
            int totalValue = cargoData.goldValue;
            int totalVolume = totalValue / cargoData.capacity;

            // Integer division drops the remainder: with xpPerLevel 1000 and a goldValue of 250,
            // this gives 1000 * 50 / 250 = 200.
            int investRequired = xpPerLevel * 50 / totalValue;

            // OpenLevelInterface lists this cost, and Invest checks it against and charges it to
            // the player's stockpile.
            upgradeCost = new cubeProps.PartCost(CargoParcel.CargoItem.gold, 20, upgradeItem, investRequired);

            // Restore the saved state.
            UnityEngine.Random.state = oldState;

        }
    }

    /// <summary>
    /// Converts the time since the last decay stamp into a percentage of fullDecayTime. One idle
    /// day gives 86400 / 259200 * 100 = 33.3, truncated to 33, which takes stability from 100 to
    /// 67. At most one RankDown happens per call, however long the idle time was.
    /// </summary>
    private void CheckIfRankDownTime()
    {
        float idleTime = Time.fixedTime - lastStabilityDecayTime;
        // Stamping the time now means the next call only counts time that passes after this one.
        lastStabilityDecayTime = Time.fixedTime;

        //A full decay is 3 days
        int totalDecay = (int)(idleTime / fullDecayTime * 100);

        stability = Mathf.Clamp(stability - totalDecay, 0, 100);

        if (stability <= 0)
		{
            RankDown();
		}
    }

    private void Start()
    {
        cam = Camera.main;
    }



    /// <summary>
    /// Hides hideables when the renderer is off screen or too small. One world unit along the
    /// camera's up axis is projected from the bounds centre; if it spans no more than 0.0045 of the
    /// viewport height, the outpost counts as too small. SetActive only runs when the result
    /// changes.
    /// </summary>
    private void Update()
    {
        if (mr.isVisible)
        {
            Vector3 center = cam.WorldToViewportPoint(mr.bounds.center);
            Vector3 offset = cam.WorldToViewportPoint(mr.bounds.center + cam.transform.up);

            bigEnough = Mathf.Abs(offset.y - center.y) > 0.0045f;
        }

        bool nextActive = mr.isVisible && bigEnough;

        if (nextActive != visible)
        {
            visible = nextActive;
            foreach (GameObject g in hideables)
            {
                g.SetActive(visible);
            }
        }
    }

    /// <summary>
    /// Turns the commander, map marker, extraction flag and extraction-only objects on or off
    /// together. Default spawn points ignore the call, so their Awake state stands.
    /// </summary>
    public void SetAsSpawnPoint(bool active)
    {
        if (defaultSpawnPoint)
		{
            return;
		}

        commander.SetActive(active);
        mapMarker.gameObject.SetActive(active);

        if (quartermaster)
		{
            quartermaster.providesExtraction = active;
		}

        foreach (GameObject g in showIfExtractionPoint)
        {
            g.SetActive(active);
        }
    }

    /// <summary>
    /// Sends GetState's snapshot of level, XP and qualities, which ApplySync turns back into live
    /// state.
    /// </summary>
    public void SyncOutpost(commands cmds)
	{
        cmds.RpcSyncOutpost(x, y, savedToIndex, GetState());
	}


    private int level = 1;
    private int minLevel = 1;
    private int maxLevel = 5;
    /// <summary>
    /// XP needed for a rank-up; IncreaseXP caps XP at this value.
    /// </summary>
    private int xpPerLevel = 1000;
    private int xp;

    /// <summary>
    /// Ranges from 0 to 100. Any XP gain or rank-down resets it to 100, and CheckIfRankDownTime
    /// lowers it.
    /// </summary>
    private int stability = 100;
    private float lastStabilityDecayTime;
    private float fullDecayTime = 259200; // 3 days

    /// <summary>
    /// Indexed by OutpostQualitySlots, with one entry per slot below lastEntry. Entry 0 (none) is
    /// never written by FillUpgradeSlot, so it always reads false.
    /// </summary>
    private bool[] qualitySlotsOccupied = new bool[(int)OutpostQualitySlots.lastEntry];



    private cubeProps.PartCost upgradeCost;

    /// <summary>
    /// These values double as indexes into qualityDetails and travel over the network as ints, so
    /// reordering or inserting values breaks both.
    /// </summary>
    public enum OutpostQualities
    {
        none,
        huntsman,
        deliveryman,
        rescueman,
        refineman,
        aetheriumRefinery,
        nitraniteRefinery,
        woodRefinery,
        woodGen,
        aethGen,
        nitraGen,
        evidenceGen,
        defenseTurret,
    }

    /// <summary>
    /// lastEntry only sizes qualitySlotsOccupied. The three refinery qualities share one slot, so
    /// once one refinery fills it, the others are no longer offered.
    /// </summary>
    public enum OutpostQualitySlots
	{
        none,
        huntsman,
        deliveryman,
        rescueman,
        refineman,
        refinery,
        lastEntry,
	}

    /// <summary>
    /// Holds one entry per OutpostQualities value, in the same order; for example, index 8 is
    /// woodGen, which requires woodRefinery. The rich-text descriptions are used as the upgrade
    /// button labels.
    /// </summary>
    private static readonly QualityDetails[] qualityDetails =
    {
        // index 0
        new QualityDetails
        {
            buttonText ="None",
            qualityName = "None",
            qualityDescription = "None.",
            slot = OutpostQualitySlots.none,
        },
        
        // index 1
        new QualityDetails
        {
            buttonText ="Recruit",
            qualityName = "Marshal",
            qualityDescription = "<size=41>Recruit Marshal</size>\n<size=32></size>\n<size=36>Description</size>\n<align=\"left\">A marshal will be stationed at the outpost providing hunt and capture contracts.",
            slot = OutpostQualitySlots.huntsman,
        },

        // index 2
        new QualityDetails
        {
            buttonText ="Recruit",
            qualityName = "Porter",
            qualityDescription = "<size=41>Recruit Porter</size>\n<size=32></size>\n<size=36>Description</size>\n<align=\"left\">A porter will be stationed at the outpost providing delivery contracts.",
            slot = OutpostQualitySlots.deliveryman,
        },

        // index 3
        new QualityDetails
        {
            buttonText ="Recruit",
            qualityName = "Scout",
            qualityDescription = "<size=41>Recruit Scout</size>\n<size=32></size>\n<size=36>Description</size>\n<align=\"left\">A scout will be stationed at the outpost providing rescue contracts.",
            slot = OutpostQualitySlots.rescueman,
        },

        // index 4
        new QualityDetails
        {
            buttonText ="Recruit",
            qualityName = "Harvester",
            qualityDescription = "<size=41>Recruit Harvester</size>\n<size=32></size>\n<size=36>Description</size>\n<align=\"left\">A harvester will be stationed at the outpost providing harvest and refining contracts.",
            slot = OutpostQualitySlots.refineman,
        },

        // index 5
        new QualityDetails
        {
            buttonText ="Build",
            qualityName = "Aetherium Refinery",
            qualityDescription = "<size=41>Aetherium Refinery</size>\n<size=32></size>\n<size=36>Description</size>\n<align=\"left\">Builds an aetherium refinery at the outpost. Provides pickaxes, grappling guns, and a health station.",
            slot = OutpostQualitySlots.refinery,
        },

        // index 6
        new QualityDetails
        {
            buttonText ="Build",
            qualityName = "Nitranite Refinery",
            qualityDescription = "<size=41>Nitranite Refinery</size>\n<size=32></size>\n<size=36>Description</size>\n<align=\"left\">Builds a nitranite refinery at the outpost. Provides pickaxes, grappling guns, and a health station.",
            slot = OutpostQualitySlots.refinery,
        },

        // index 7
        new QualityDetails
        {
            buttonText ="Build",
            qualityName = "Wood Refinery",
            qualityDescription = "<size=41>Wood Refinery</size>\n<size=32></size>\n<size=36>Description</size>\n<align=\"left\">Builds a wood refinery at the outpost. Provides axes, grappling guns, and a health station.",
            slot = OutpostQualitySlots.refinery,
        },

        // index 8
        new QualityDetails
        {
            buttonText ="Select",
            qualityName = "Wood Recycling",
            qualityDescription = "<size=41>Wood Recycling</size>\n<size=32></size>\n<size=36>Description</size>\n<align=\"left\">Provides a small supply of Knotted Wood to the outpost cargo cache over time. Refine to create Petrified Wood.",
            slot = OutpostQualitySlots.none,
            requirements = new List<OutpostQualities>
            { OutpostQualities.woodRefinery },
        },

        // index 9
        new QualityDetails
        {
            buttonText ="Select",
            qualityName = "Aetherium Recycling",
            qualityDescription = "<size=41>Aetherium Recycling</size>\n<size=32></size>\n<size=36>Description</size>\n<align=\"left\">Provides a small supply of Aetherium Slag to the outpost cargo cache over time. Refine to create Hardened Aetherium.",
            slot = OutpostQualitySlots.none,
            requirements = new List<OutpostQualities>
            { OutpostQualities.aetheriumRefinery },
        },

        // index 10
        new QualityDetails
        {
            buttonText ="Select",
            qualityName = "Nitranite Recycling",
            qualityDescription = "<size=41>Nitranite Recycling</size>\n<size=32></size>\n<size=36>Description</size>\n<align=\"left\">Provides a small supply of Inert Nitranite to the outpost cargo cache over time. Refine to create Compressed Nitranite.",
            slot = OutpostQualitySlots.none,
            requirements = new List<OutpostQualities>
            { OutpostQualities.nitraniteRefinery },
        },

        // index 11
        new QualityDetails
        {
            buttonText ="Build",
            qualityName = "Radio Tap",
            qualityDescription = "<size=41>Radio Tap</size>\n<size=32></size>\n<size=36>Description</size>\n<align=\"left\">Provides a small supply of Incriminating Evidence to the outpost cargo cache over time. Extract to gain Gold and Bonus Influence for you faction.",
            slot = OutpostQualitySlots.none,
        },

        // index 12
        new QualityDetails
        {
            buttonText ="Build",
            qualityName = "Defense Turret",
            qualityDescription = "<size=41>Defense Turret</size>\n<size=32></size>\n<size=36>Description</size>\n<align=\"left\">Builds a large cannon nearby that automatically targets ships with bounties.",
            slot = OutpostQualitySlots.none,
        },
    };

    /// <summary>
    /// requirements defaults to an empty list, so entries without prerequisites can be iterated
    /// directly.
    /// </summary>
    [Serializable]
    private class QualityDetails
    {
        //So we can adjust the text later
        public string buttonText;
        public string qualityName;
        public string qualityDescription;
        public OutpostQualitySlots slot;
        public List<OutpostQualities> requirements = new List<OutpostQualities>();
    }

    /// <summary>
    /// Network snapshot made by GetState and applied by ApplySync; levelSelectedBenefits holds
    /// OutpostQualities values as ints, in list order.
    /// </summary>
    [Serializable]
    public class SerializedOutpostState
    {
        public int[] levelSelectedBenefits;
        public int xp;
        public int level = 1;
    }

    /// <summary>
    /// Performs no availability check itself. It clears XP, adds the chosen quality, occupies its
    /// slot and re-evaluates feature visibility.
    /// </summary>
    public void LevelUp(int selectedFeature)
    {
        xp = 0;
        level++;
        outpostFeatures.Add((OutpostQualities)selectedFeature);
        FillUpgradeSlot((OutpostQualities)selectedFeature, true);
        SetUpForLevel();
    }

    public bool LevelUpAvailble()
    {
        // Returns false at maxLevel even when XP is full.
        return xp >= xpPerLevel && level < maxLevel;
    }

    /// <summary>
    /// The result is clamped to 0..xpPerLevel: 900 + 250 gives 1000, and a negative amount larger
    /// than the current XP gives 0. Every call also restores stability and restarts the decay
    /// clock.
    /// </summary>
    public int IncreaseXP(int xpAmount)
	{
        xp = xp + xpAmount;
        xp = Mathf.Clamp(xp, 0, xpPerLevel);
        stability = 100;
        lastStabilityDecayTime = Time.fixedTime;

        return xp;
	}

    public int MaximizeXP()
    {
        xp = xpPerLevel;
        stability = 100;
        lastStabilityDecayTime = Time.fixedTime;

        return xp;
    }

    /// <summary>
    /// Assigns the value directly, without clamping or touching stability.
    /// </summary>
    public void SyncXP(int xpAmount)
	{
        xp = xpAmount;
	}

    public int GetXP()
	{
        return xp;
	}

    /// <summary>
    /// Called after every change to outpostFeatures, so spawned features appear or disappear to
    /// match.
    /// </summary>
    public void SetUpForLevel()
    { 
        foreach (OutpostFeature outpostFeature in availableFeatures)
        {
            outpostFeature.DecideIfQualificationsMet(outpostFeatures);
        }
    }

    /// <summary>
    /// Replaces the quality list with the snapshot's and marks each quality's slot as filled before
    /// re-evaluating the features.
    /// </summary>
    public void ApplySync(SerializedOutpostState sos)
	{
        level = sos.level;
        xp = sos.xp;

        outpostFeatures = new List<OutpostQualities>();

        for (int i = 0; i < sos.levelSelectedBenefits.Length; i++)
		{
            outpostFeatures.Add((OutpostQualities)sos.levelSelectedBenefits[i]);
            FillUpgradeSlot((OutpostQualities)sos.levelSelectedBenefits[i], true);
        }

        SetUpForLevel();
    }

    /// <summary>
    /// Slotless qualities are ignored. For example, woodRefinery maps to the refinery slot at index
    /// 5, while woodGen maps to none and changes nothing.
    /// </summary>
    public void FillUpgradeSlot(OutpostQualities q, bool fill)
	{
        int slot = (int)qualityDetails[(int)q].slot;

        if (slot != (int)OutpostQualitySlots.none)
        {
            qualitySlotsOccupied[slot] = fill;
        }
	}

    /// <summary>
    /// f is an OutpostQualities value. Returns true only if a rank-up is available and some
    /// unlockable, currently hidden feature requires f, with its slot free and every prerequisite
    /// quality already held. OpenLevelInterface repeats the last three checks per feature, so the
    /// two must change together.
    /// </summary>
    public bool IsUpgradeAvailable(int f)
    {
        if (!LevelUpAvailble())
            return false;

        foreach(OutpostFeature of in unlockableFeatures)
        {
            if (f == (int)of.requiresQuality)
            {
                if (!of.gameObject.activeSelf)
                {
                    // Is the slot for that feature available?
                    int slot = (int)qualityDetails[f].slot;

                    // For slotless qualities this reads entry 0, which is always false.
                    if (!qualitySlotsOccupied[slot])
                    {
                        bool canBePicked = true;

                        foreach (OutpostQualities oq in qualityDetails[f].requirements)
                        {
                            if (!outpostFeatures.Contains(oq))
                            {
                                canBePicked = false;
                                break;
                            }
                        }

                        if (canBePicked)
                        {
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Fills the contract HUD with a status block (rank, XP, held qualities), an Invest button
    /// while at rank 1 below full XP, and one button per unlockable feature that passes the slot
    /// and prerequisite checks. Feature buttons are listed without checking LevelUpAvailble;
    /// RequestUnlockFeature makes that check when a button is clicked.
    /// </summary>
    public void OpenLevelInterface(playercontrol pc)
    {
        UI_HUDManager.HUDCanvas.huds = UI_HUDManager.HudState.contracts;

        HUDContractSelector contractSelect = UI_HUDManager.HUDCanvas.contractContainer;
        contractSelect.OpenGeneric("Outpost Enhancement", "Select upgrades for this outpost.");

        bool upgradeAvailable = LevelUpAvailble();

        string status = "Outpost<size=12>\nRank: " + level;

        if (level == maxLevel)
        {
            status += " (Max Rank)";
        }

        status += "\nXP: " + xp + "/1000";

        if (upgradeAvailable)
		{
            status += " (Rank Up Available)";
        }

        status += "</size=12>";

        status += "\n\nFeatures:<size=12>";

        foreach (OutpostQualities quality in outpostFeatures)
        {
            status += "\n" + qualityDetails[(int)quality].qualityName;
        }

        contractSelect.DeployPointMode(status);

        if (level < 2 && xp < xpPerLevel)
		{
            string name = "<size=41>Invest</size>\n<size=32></size>\n<size=36>Cost</size>\n";

            foreach (cubeProps.ResourceCost rc in upgradeCost.GetResource())
			{
                name = name + rc.cost + " " + rc.resource.GetCargoName() + "\n";
            }

            name += "\n<size=36>Description</size>\n<align=\"left\">Spend resources from your own stockpile to increase the XP of this outpost to 1000. Only available at rank 1.";

            string buttonText = "Invest";

            // The delegate runs later, when the button is clicked, not while the menu is being
            // built.
            contractSelect.AddButton(name, buttonText, delegate {
                Invest(pc);
            });
        }

        int q;

        foreach (OutpostFeature feature in unlockableFeatures)
        {
            if (!feature.gameObject.activeSelf)
            {
                q = (int)feature.requiresQuality;
                int slot = (int)qualityDetails[q].slot;

                if (!qualitySlotsOccupied[slot])
                {
                    bool canBePicked = true;

                    foreach(OutpostQualities oq in qualityDetails[q].requirements)
                    {
                        if (!outpostFeatures.Contains(oq))
                        {
                            canBePicked = false;
                            break;
                        }
                    }

                    if (canBePicked)
                    {
                        // feature is a fresh variable on each foreach pass, so each button
                        // captures its own feature.
                        contractSelect.AddButton(qualityDetails[q].qualityDescription, qualityDetails[q].buttonText, delegate {
                            RequestUnlockFeature(pc, feature.requiresQuality);
                        });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Checks rank, XP and every cost line against the local stockpile, then deducts the cost and
    /// asks the server to apply the investment. A failed check posts a red chat message and changes
    /// nothing.
    /// </summary>
    private void Invest(playercontrol pc)
    {
        if (level > 1)
        {
            ChatManager.chatManager.AddMessage("You can only invest in an outpost at rank 1.", null, Color.red, FontStyles.Normal, false, false, null);
            return;
        }

        if (xp >= xpPerLevel)
        {
            ChatManager.chatManager.AddMessage("This outpost is already ready to rank up.", null, Color.red, FontStyles.Normal, false, false, null);
            return;
        }

        // Any single resource that falls short of its cost blocks the whole investment.
        if (upgradeCost.GetResource().Any(rc => QuestManager.qm.resourceStockpile.resources[rc.resource.CargoToIndex()] < rc.cost))
        {
            ChatManager.chatManager.AddMessage("Insufficient resources to invest.", null, Color.red, FontStyles.Normal, false, false, null);
            return;
        }

        // The array covers every acquirable cargo type. AddToTotal is called with -1, and the
        // result is added to the stockpile before the command is sent.
        int[] amountsToChop = new int[CargoParcel.allCargoDatas.acquireableCargoCount];

        upgradeCost.AddToTotal(amountsToChop, -1);

        QuestManager.qm.AddToStockpile(amountsToChop, 2);

        pc.cmds.CmdInvestOutpost(x, y, savedToIndex);

        UI_HUDManager.HUDCanvas.huds = UI_HUDManager.HudState.hud;
    }

    public bool CanInvest()
    {
        return level == 1;

    }

    /// <summary>
    /// Re-runs IsUpgradeAvailable because the state may have changed since the menu was built; the
    /// server is only asked if that check passes.
    /// </summary>
    private void RequestUnlockFeature(playercontrol pc, OutpostQualities q)
    {
        // Recheck for server
        if (!IsUpgradeAvailable((int)q))
        {
            ChatManager.chatManager.AddMessage("Upgrade is not available.", null, Color.red, FontStyles.Normal, false, false, null);
            return;
        }

        pc.cmds.CmdRequestOutpostUpgrade(x, y, savedToIndex, (int)q);

        UI_HUDManager.HUDCanvas.huds = UI_HUDManager.HudState.hud;
    }

    /// <summary>
    /// Does nothing at or below minLevel. Otherwise it drops one rank, clears XP, removes a random
    /// quality that no held quality depends on and frees its slot. It then sends that quality in
    /// RpcDelevelOutpost so other copies can apply the same loss with RankDown(int).
    /// </summary>
    public void RankDown()
    {
        if (level <= minLevel)
            return;

        stability = 100;

        level--;
        xp = 0;

        OutpostQualities q = GetLoseableQuality();
        outpostFeatures.Remove(q);
        FillUpgradeSlot(q, false);

        SetUpForLevel();

        commands.cmds.RpcDelevelOutpost(x, y, savedToIndex, (int)q);
    }

    /// <summary>
    /// Applies a loss chosen elsewhere, with no minLevel check, so every copy removes the same
    /// quality.
    /// </summary>
    public void RankDown(int q)
    {
        OutpostQualities q2 = (OutpostQualities)q;

        stability = 100;

        level--;
        xp = 0;

        outpostFeatures.Remove(q2);
        FillUpgradeSlot(q2, false);

        SetUpForLevel();
    }

    /// <summary>
    /// A held quality is a candidate only if no held quality lists it as a requirement: holding
    /// both woodRefinery and woodGen makes woodGen a candidate but not woodRefinery. The pick uses
    /// the global Unity generator, not the seeded sequence.
    /// </summary>
    private OutpostQualities GetLoseableQuality()
    {
        List<OutpostQualities> choices = new List<OutpostQualities>();

        int numChoices = 0;

        bool isPrereq;

        foreach(OutpostQualities q in outpostFeatures)
        {
            isPrereq = false;

            foreach (OutpostQualities q2 in outpostFeatures)
            {
                if (qualityDetails[(int)q2].requirements.Contains(q))
                {
                    isPrereq = true;
                    break;
                }
            }

            if (!isPrereq)
            {
                choices.Add(q);
                numChoices++;
            }
        }

        // The integer Range excludes its upper bound, so each candidate has equal odds.
        return choices[UnityEngine.Random.Range(0, numChoices)];
    }

    /// <summary>
    /// Copies the quality list into an int array in order, so ApplySync rebuilds the same list.
    /// </summary>
    public SerializedOutpostState GetState()
        {
        SerializedOutpostState sos = new SerializedOutpostState() { level = level, xp = xp };

        int[] features = new int[outpostFeatures.Count];

        int si = 0;

        foreach(OutpostQualities q in outpostFeatures)
		{
            features[si] = (int)q;
            si++;

        }

        sos.levelSelectedBenefits = features;

        return sos;

        }
    }
