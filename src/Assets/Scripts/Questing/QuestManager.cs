/*
 * Keeps the player's long-lived progression in one scene-surviving singleton: challenge counters,
 * the resource stockpile, exploration discoveries and the cosmetic loadout. Awake imports
 * challenge definitions from a JSON TextAsset and then loads each part from binary files under
 * persistentDataPath, and saving is allowed only after that load. Gameplay code advances
 * challenges through AdvanceChallenge or ForceAdvanceChallenge. These add to a progress array
 * indexed by the Challenge enum, compare the result with goals in challengeDatum, and raise
 * popups, Steam achievements and ChallengeAdvanceEvent. Resources are added to the stockpile at
 * once and also logged per reason in cargoHauls; that log is summarized, and turned into
 * extraction challenges, when build index 0 loads. The same class drives the challenge and
 * cosmetic menus, a rotating preview dummy and runtime copies of the ship palette textures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.Linq;
using Steamworks;
using TMPro;

public class QuestManager : MonoBehaviour
{
    /// <summary>
    /// The one live instance, set in Awake. Any later copy destroys itself, so other code reaches
    /// the manager through this static.
    /// </summary>
    public static QuestManager qm;
    /// <summary>
    /// Used by position: Awake pins entry 1 on first run, the daily setup rewrites entries 13, 14
    /// and 15, and the PlayerPrefs key "pinnedQuest" stores an index into this array.
    /// </summary>
    public Quest[] allQuests;
    [System.NonSerialized]
    public Quest pinnedQuest;
    /// <summary>
    /// Invoked at the end of every ForceAdvanceChallenge call with the challenge just advanced,
    /// after progress, popup and achievement handling have run.
    /// </summary>
    public OnAnyChallengeAdvance ChallengeAdvanceEvent;
    public ResearchManager researchManager;
    /// <summary>
    /// Tabs of the challenge menu; opening the menu always shows group 0 first.
    /// </summary>
    public ChallengeGroup[] challengeGroups;
    /// <summary>
    /// Indexed by (int)Cosmetic throughout, so its order and length must follow the Cosmetic enum.
    /// </summary>
    public CosmeticData[] cosmeticData;
    /// <summary>
    /// For each required group, cosmetics[0] is the default that EquipAtleastDefault and
    /// DefaultLoadout add. Positions matter too: CosmeticPreview skips some group indices and
    /// EquipCosmetic treats others as ship palette groups.
    /// </summary>
    public CosmeticGroup[] cosmeticGroups;
    /// <summary>
    /// Created in Start; ForceAdvanceChallenge calls it only when an achievement-linked challenge
    /// crosses its goal.
    /// </summary>
    private SteamAchievements steamAchievements;
    /// <summary>
    /// Its map and resource layout comes from the Inspector; LoadProgress copies saved flags into
    /// it entry by entry instead of replacing it.
    /// </summary>
    public ExplorationProgress explorationProgress;
    /// <summary>
    /// Preview character for the cosmetic menu; its tools and bump arrays are indexed by
    /// (int)relevantTool.
    /// </summary>
    [SerializeField] private PlayerDummy testDummy;
    /// <summary>
    /// Pivot the preview rotates around. The tool being shown is placed above it at its bump
    /// height, and every other tool is parked 10 units below.
    /// </summary>
    [SerializeField] private Transform dummySwivel;
    /// <summary>
    /// Built in Awake after the saved loadout is loaded; CosmeticPreview equips these first.
    /// </summary>
    private HashSet<Cosmetic> defaultLoadout;
    public RectTransform cargoMenuLG;
    public RectTransform cargoHaulsLG;
    public GameObject cargoHaulDisplayPrefab;
    public GameObject cargoHaulMenu;
    [SerializeField] private ChallengePopupManager cpm;
    private ChallengeEntry lastUpdatedEntry;

    /// <summary>
    /// One counter per Challenge value at index (int)Challenge. Awake replaces it with a fresh
    /// instance before LoadProgress copies saved values in.
    /// </summary>
    [SerializeField] private ChallengeProgress challengeProgress = new ChallengeProgress();
    /// <summary>
    /// Indexed by acquireable-cargo index (CargoToIndex), not by raw CargoItem value;
    /// TransformIndexToCargo maps back.
    /// </summary>
    [SerializeField] public ResourceStockpile resourceStockpile = new ResourceStockpile();
    /// <summary>
    /// Filled by AddToStockpile during play, at most one entry per reason; ShowCargoHaul reads and
    /// then clears it.
    /// </summary>
    public List<CargoHaul> cargoHauls = new List<CargoHaul>();
    /// <summary>
    /// Display objects made by ShowCargoHaul; they stay on screen after the haul list is cleared
    /// until DestroyCargoHaulMenu removes them.
    /// </summary>
    private List<GameObject> haulTextsAdded = new List<GameObject>();
    /// <summary>
    /// Indexed by CargoHaul.reasonAddedToStockpile and used as the heading of each haul text.
    /// ShowCargoHaul handles reasons 4 and 5 separately, so those two entries never become
    /// headings.
    /// </summary>
    private readonly string[] haulReasons = {
        "Ship Cost\n",
        "Cargo Haul\n",
        "Contract\n",
        "Ship Refund\n",
        "collected bounty",
        "acquired bounty",
        "Siege\n",
        "Bounties\n",
        "Caches\n",
        "Artifacts\n",
        "Synthesizers\n",
        "Bounty Coin\n",
        "Loop Charging\n"
    };
    // reasons for AddToStockpile: indices into haulReasons
    public static class StockpileTypes
    {
        /// <summary>
        /// Named reason values for AddToStockpile. itemsGained (1) is the reason ShowCargoHaul
        /// treats as a mining haul, and bountyEarned and bountyLost are the two bounty reasons it
        /// shows as gold totals.
        /// </summary>
        public const int itemsGained = 1, partsGained = 3, bountyEarned = 4, bountyLost = 5;
    }
    /// <summary>
    /// Seconds counter for challenge popups. Update adds to it only while it is below 120, and
    /// ShowChallengePopup shows progress popups only when it is below 0.25 or at least 30.
    /// </summary>
    [SerializeField] private float challengeTimer = 100f;

    /// <summary>
    /// Scales ship costs. Both CanAffordShip overloads clamp it to at least 1;
    /// ApplyShipCostMultiplier uses it as it stands.
    /// </summary>
    public static int shipCostMultiplier = 1;
    public static int rewardMultiplier = 1;
    /// <summary>
    /// Read by CheckResearchAcheivementProgress, which counts only the values 0, 1 and 2.
    /// </summary>
    public static int difficulty = 1;

    public delegate void OnAnyChallengeAdvance(Challenge c);

    /// <summary>
    /// Each value is an index into challengeProgress.progress and challengeDatum, and progress is
    /// saved by position, so inserting a value would shift every later saved counter; new values go
    /// before lastEntry. none is -1 and never indexes an array, because IsChallengeComplete returns
    /// true for it first.
    /// </summary>
    public enum Challenge
    {
        none = -1,
        carbineKills,
        carbineHeadshots,
        carbineMissilesDisarmed,
        carbineHarpoonsSnapped,
        carbinePilotsKilled,
        revolverKills,
        revolverHeadshots,
        revolverHarpoonsSnapped,
        revolverDuelsWon,
        axeKills,
        axePartDamage,
        axeChambersDestroyed,
        axeCabinetsDestroyed,
        axeEnginesDestroyed,
        knifeKills,
        knifeDuels,
        knifeBoardingKills,
        knifeCounterBoardingKills,
        hammerKills,
        hammerRepairs,
        hammerEngineRepairs,
        hammerPlayerRepairs,
        hammerWeaponRepairs,
        airshipHijacks,
        toolsStolen,
        distancePiloted,
        siegeWins,
        escortWins,
        /// <summary>
        /// IsChallengeComplete always reports this one incomplete, whatever its counter holds, so
        /// anything gated on it stays locked.
        /// </summary>
        unachievable,
        spyglassKills,

        blastCannonPartsDestroyed,
        blastCannonEnginesDestroyed,
        blastCannonWeaponsDestroyed,
        twinCannonPartsDestroyed,
        twinCannonRuddersDestroyed,
        twinCannonPropsDestroyed,
        gatlingPartsDestroyed,
        gatlingBalloonsDestroyed,
        gatlingEnginesDestroyed,
        longneckPropsDestroyed,
        longneckPlayersKilled,
        longneckTurretsDestroyed,
        pigeonMissilePartsDestroyed,
        pigeonMissileEnginesDestroyed,
        harpoonsLanded,
        boardingChargePartsDestroyed,
        knifeKillsSubmerged,
        carbineKillsOnSubmerged,
        spookeningMatchWin,
        spookeningPlaytest,
        spookeningMatchPlayed,
        knifeHighSpeedKills,
        witchesKilled,
        spookeningSoulsReleased,
        spookeningResurrections,
        spookeningHorizonPlayed,
        spookeningUndying,
        minePartsDestroyed,
        mineEnginesDestroyed,
        snowyVictory,
        snowyMatchPlayed,
        railGunPartsDestroyed,
        railGunEnginesDestroyed,
        axeSnowKills,
        waterCraftVictory,
        heavyCannonPartsDestroyed,
        heavyCannonEnginesDestroyed,
        torpedoPartsDestroyed,
        torpedoEnginesDestroyed,
        leverActionKills,
        leverActionRunAndGun,
        leverActionMeleeKills,
        leverActionWitchHunt,
        extractAetherium,
        beBestGirl,
        acquireBounty, 
        collectBounty,
        extractMagnesite,
        pickaxeKills,
        extractMagnesiteII,
        ExtractMagnesiteIII,
        completeHunts,
        completeDeliveries,
        pirateLord,
        dutchmanDestroyer,
        extractNitraniteI,
        acquireBountyII,
        collectBountyII,
        archipelagoExplorer,
        extractNitraniteII,
        ghostShipHunter,

        //RESEARCH
        rsMediumShips,
        rsHeavyShips,
        rsRemoteMagneticWp,
        rsMagneticWp,
        rsRocketWp,
        rsHeavyWp,
        rsAutoVolleyWp,
        rsVolleyWp,
        rsExplosiveWp,
        rsBreachWp,
        rsPrecisionWp,
        rsAutoBreachWp,
        rsAutoRepeatingWp,
        rsRepeatingWp,
        rsAutoNeedleWp,
        rsNeedleWp,
        rsHarpoonWp,
        rsRammingWp,
        rsExplorationTl,
        rsBoardingTl,
        rsLongarmsTl,
        rsWindPropulsion,
        rsDoubleGearing,
        rsHighSpeedGearing,
        rsTailPropulsion,
        rsMagneticPropulsion,
        rsLargeBalloons,
        rsBalloonArmor,
        rsBallastIntegration,
        rsFloatStoneLift,
        rsBuoyancy,
        rsRapidDecompression,
        rsEngineMiniaturization,
        rsPressureStorage,
        rsShortcut,
        rsCargoCages,
        rsFloatStoneCargo,

        //RESEARCH REQS
        scMediumShips,
        scHeavyShips,
        scRemoteMagneticWp,
        scMagneticWp,
        scRocketWp,
        scHeavyWp,
        scAutoVolleyWp,
        scVolleyWp,
        scExplosiveWp,
        scBreachWp,
        scPrecisionWp,
        scAutoBreachWp,
        scAutoRepeatingWp,
        scRepeatingWp,
        scAutoNeedleWp,
        scNeedleWp,
        scHarpoonWp,
        scRammingWp,
        scExplorationTl,
        scBoardingTl,
        scLongarmsTl,
        scWindPropulsion,
        scDoubleGearing,
        scHighSpeedGearing,
        scTailPropulsion,
        scMagneticPropulsion,
        scLargeBalloons,
        scBalloonArmor,
        scBallastIntegration,
        scFloatStoneLift,
        scBuoyancy,
        scRapidDecompression,
        scEngineMiniaturization,
        scPressureStorage,
        scShortcut,
        scCargoCages,
        scFloatStoneCargo,

        //RESEARCH
        rsLargeArmoredBalloons,
        scLargeArmoredBalloons,

        rsSubmersibles,
        scSubmersibles,

        rsEngineIntegration,
        scEngineIntegration,

        redFlowers,
        blueFlowers,
        greenFlowers,
        yellowFlowers,
        purpleFlowers,
        orangeFlowers,
        whiteFlowers,
        pirateKing,
        harborFortressReputation,
        //RESEARCH
        rsArmorPaints,
        //RESEARCH REQ
        scArmorPaints,

        reckongaleReputation,
        tsuchevRuinsReputation,
        //RESEARCH
        rsFlaskEngines,
        //RESEARCH REQS
        scFlaskEngines,

        orenvaaldTrusted,
        reckongaleTrusted,
        tsuchevTrusted,
        completeHuntsII,
        //RESEARCH
        rsBlackFlag,
        //RESEARCH REQS
        scBlackFlag,

        obeliskReputation,
        ghostHuntsI,
        ghostHuntsII,
        ghostHuntsIII,
        ghostHuntsIV,
        //RESEARCH
        rsTeleportationNode,
        rsFortressWeaponry,
        rsAetheriumRefinery,
        rsWoodRefinery,
        rsNitraniteRefinery,
        //INTRO CHALLENGES
        introMineWood,
        introMineAetherium,
        introMineNitranite,
        introMineMagnesite,
        introMineCyprium,
        introMineOil,
        introMineFloatStone,
        introMinePigeons,
        miningIntroQuest,
        extractionIntroQuest,
        //extraction quest below
        extractAtEdge,
        extractAtFort,
        acceptDelivery,
        completeDelivery,
        deliveryIntroQuest,
        acceptHarvest,
        completeHarvest,
        harvestIntroQuest,
        acceptHunt,
        completeHunt,
        huntIntroQuest,
        laserDronesDestroyed,
        demoDronesDestroyed,
        takeRedmanKnife,
        takeRedmanAxe,
        takeRedmanPickaxe,
        deliveryContractBoard,
        huntContractBoard,
        harvestContractBoard,
        sharkFinsDestroyed,
        sharkJointsDestroyed,
        sharksSummoned,
        sharksDefeated,
        sharkSwordsClaimed,
        sharkDronesDestroyed,
        sharkHuntQuest,
        sharkMasteryQuest,
        //RESEARCHES
        rsBarrageWeaponry,
        //RESEARCH REQ
        scBarrageWeaponry,
        rsAutoBarrageWeaponry,
        scAutoBarrageWeaponry,
        seekerCannonQuest,
        seekerCannonQuestFoundProj,
        seekerCannonQuestFoundGun,
        rsFlakCannon,
        scFlakCannon,
        rsControlStation,
        scControlStation,
        artifactEscortQuest,
        artifactEscortFound,
        artifactEscortControlled,
        artifactEscortDelivered,
        smugglersDenReputation,
        smugglersDenTrusted,
        smugglersDenKnown,
        smugglersDenSmuggler,
        smugglersDenAttemptedSmuggler,
        smugglersDenQuest,
        rsQuadCannon,
        scQuadCannon,
        acceptRescue,
        completeRescue,
        rescueIntroQuest,
        completeRescuesI,
        completeRescuesII,
        acceptCapture,
        completeCapture,
        captureIntroQuest,
        completeCaptureI,
        flakWeaponsDestroyed,
        flakEnginesDestroyed,
        quadWeaponsDestroyed,
        quadEnginesDestroyed,
        lanceWeaponsDestroyed,
        lanceEnginesDestroyed,
        haulerDragoonResearch,
        transportDragoonResearch,
        scorpionDragoonResearch,
        armorDragoonResearch,
        ghostHuntQuest,
        anniversaryExpedition,
        rsAutomatedControl,
        scAutomatedControl,
        /// <summary>
        /// Holds a day of the month, not a count: InitializeDailyChallenges compares it with
        /// today's day to decide whether to reset the dailies.
        /// </summary>
        lastTimeDailyGiven,
        dailyHuntEasyContractComplete,
        dailyDeliveryEasyContractComplete,
        dailyHarvestEasyContractComplete,
        dailyQuestIComplete,

        dailyEasyBountyCollectExtract,
        dailyEasyBountyGetExtract,
        dailyEasySingleBountyCollect,
        dailyEasyAetheriumExtract,
        dailyEasyWoodExtract,
        dailyEasyRescueContractComplete,
        dailyEasyCaptureContractComplete,
        dailyQuestIIComplete, //DAILY 2
        dailyMediumInstallationComplete,
        dailyMediumSiegeWavesComplete,

        dailyMediumHuntContract,
        dailyMediumDeliveryContract,
        dailyMediumHarvestContract,
        dailyMediumRescueContract,
        dailyMediumCaptureContract,
        dailyMediumBountyCollectExtract,
        dailyMediumBountyGetExtract,
        dailyMediumSingleBountyCollect,
        dailyMediumGhostShipDefeated,

        dailyMediumNitraniteExtract,
        dailyMediumCypriumExtract,
        dailyMediumOilExtract,
        dailyQuestIIIComplete, //DAILY 3
        dailyHardSiegeComplete,
        dailyHardArceniteExtract,
        dailyHardMagnesiteExtract,
        dailyHardFloatStoneExtract,
        dailyHardHuntContract,
        dailyHardDeliveryContract,
        dailyHardHarvestContract,
        dailyHardRescueContract,
        dailyHardCaptureContract,
        dailyHardBountyCollectExtract,
        dailyHardBountyGetExtract,
        dailyHardSingleBountyCollect, //END DAILY 3
        //RESEARCHES
        rsHardenedGearing,
        //RESEARCH REQ
        scHardenedGearing,

        dailyMediumDeliveryContract2,

        controlSynth,
        captureSynth,
        synthQuest,
        captureSynth3,
        captureSynth6,
        dailyCaptureSynth,
        claimInstallationCaches,

        //steam achievements
        achDeliveryFirst,
        achHuntFirst,
        achRescueFirst,
        achCaptureFirst,
        achHarvestFirst,
        achWhaleKill,
        achMechalodonKill,
        achInstallationClear,
        achHuntARankFirst,
        achGhostShipDestroyed,
        achSmugglingFirst,
        achFrancisDrake,
        achPirateHunter,

        spookeningExpeditionLaunch,

        demonFleshExtraction,
        ancientBoneExtraction,

        defeatVanillaMeat,
        defeatUnstableMeat,
        defeatTaintedMeat,
        allMeatBeat,
        beatAnyMeat,

        openTsuchevPresent,
        openOrenvaaldPresent,
        openReckongalePresent,
        openDenPresent,

        skullBountiesClaimedAsKing,

        walkerDragoons,
        scWalkerDragoons,
        rsTrackedPropulsion,
        scTrackedPropulsion,

        anniversaryThreeExpedition,

        completeCheckpoints,
        winRace,


        rsPneumaticTransport,
        scPneumaticTransport,

        openedGuides,

        rsBunkerWeapons,
        scBunkerWeapons,

        completeAllResearchEasy,
        completeAllResearchMedium,
        completeAllResearchHard,
        collectDemonGlass,
        shardDemonSlain,

        refineNitranite,
        refineAetherium,
        refineWood,
        mineAnything,
        harvestEverything,
        magBeamBalloonsDestroyed,

        buyNitraniteMustache,
        buyGoldMustache,
        buyAetheriumMustache,

        anniversaryExpedition2021,

        buyMeatMustache,
        buyArceniteMustache,
        buyBoneMustache,

        wormHunter,
        glassWormHunter,

        rsTeleportingWeaponry, 
        scTeleportingWeaponry,

        anniversaryExpedition2022,

        lastEntry
    }

    /// <summary>
    /// Values index cosmeticData and are what saved loadouts hold, so reordering would change which
    /// cosmetic a save refers to.
    /// </summary>
    public enum Cosmetic
    {
        airmanHead,
        murmilloHead,
        nobleHead,
        commsHead,
        airmanChest,
        wolfPeltChest,
        pigeonChest,
        airmanLeg,
        pegLeg,
        airmanArm,
        mustache,

        captainBand,

        revolverSnub,
        knifeXGuard,
        doubleAxe,
        steamHammer,
        carbineBayonet,
        steamAxe,
        carbineBandolier,
        revolverBayonet,
        cowboyBrown,
        cowboyBlack,
        cowboyTan,

        hammerSling,
        axeSling,
        carbineSling,
        revolverSling,
        knifeSling,
        conquererHead,
        airmanHammer,
        airmanAxe,
        airmanCarbine,
        airmanRevolver,
        airmanKnife,

        boneHammer,
        mercurialKnife,
        upperArmPlates,
        upperLegPlates,
        rightUpperArmPlate,
        spyglass,
        spyglassBayonet,
        boneAxe,
        tuningBlade,
        knightHead,
        broadSword,
        kegLeg,
        carbineScope,
        banditHead,
        cutlass,
        revolverHeavy,
        warAxe,
        pauldron,
        squireHead,
        shoulderCamera,
        winterWraps,
        foldingSword,
        brainHead,
        nautilusHead,
        ornateCarbine,
        witchHat,
        wizardHat,
        mageHat,
        greyWolfPelt,
        garter,
        pumpkinHead,
        pumpkinWizardHead,
        cleaver,
        darkRevolver,
        lightCarbine,
        armBands,
        winterWrapsArms,
        winterWrapsLegs,
        winterWrapsHead,
        iceAxe,
        iceHammer,
        cutlassStab,
        angularArms,
        AngularLegs,
        floaties,
        monocle,

        leverAction,
        leverActionScope,
        leverActionWitchHunter,
        leverActionSawedOff,
        leverActionBayonet,

        pickaxe,
        diamondPickaxe,
        bonePickaxe,
        pirateHat,
        steamPickaxe,
        katana,
        katanaII,

        magnesitePickaxe,
        magnesiteKnife,
        magnesiteHammer,

        eyePatchHead,
        pirateEyePatchHead,

        scarHead,
        witchHunterHead,

        travelerHead,
        admiralHead,

        hellHat,

        kegArms,


        ghostPigeon,

        defaultHardWood, 
        defaultStructure,
        defaultCanvas,
        defaultPipe,
        defaultInsulation,
        defaultStructureAccent, 
        defaultSoftWood, 
        defaultSail, 
         
        redSails,
        blueSails,
        greenSails,
        yellowSails,
        purpleSails,
        blackSails,
        orangeSail,
        tanSail,

        redCanvas,
        blueCanvas,
        greenCanvas,
        yellowCanvas,
        purpleCanvas,
        blackCanvas,
        orangeCanvas,
        whiteCanvas,

        noStripe,
        redStripe,
        blueStripe,
        greenStripe,
        yellowStripe,
        purpleStripe,
        blackStripe,
        orangeStripe,
        whiteStripe,

        scarf,

        deepGreenStripe,
        deepPurpleStripe,
        deepOrangeStripe,
        deepRedStripe,
        deepBlueStripe,
        deepYellowStripe,

        blackKnightHead,
        blackKnightChest,
        blackKnightArm,
        blackKnightLegs,

        ghostPirateHead,
        shoulderDroneLaser,
        shoulderDroneDemo,
        redmanKnife,
        redmanAxe,
        redmanPick,
        sharkHead,
        sharkKatana,
        sharkFin,
        sharkPegLeg,
        deepBlackStripe,
        goggleHead,
        dualGrapple,
        vanillaGrapple,
        spearGrapple,
        heavyChest,
        heavyChestPainted,
        blindHead,
        alienHead,
        heavyChestPendant,
        armCuffs,
        scarfWithRevolver,
        synthesizedAxe,
        synthesizedHammer, 
        horned,
        brokenHorned,
        demon,
        myrmidon,
        gentlemanPumpkin,
        meatArms,
        meatChest,
        meatLegs,
        meatHead,
        boneChest,
        boneArms,
        boneLegs, 
        reindeerHead,
        tintedSpyGlass,
        tintedBinoculars,
        shortSpyglass,
        crownHead,
        racerHead,
        greyWood,
        lightWood,
        halo,
        minerHead,
        furnaceArms,
        apronChest,
        tabbardChest,
        pickaxeSling,
        laserCarbine,
        blackMustache,
        aetheriumMustache,
        goldMustache,
        noHeadAccessory,
        meatMustache,
        arceniteMustache,
        boneMustache,
        boneKatana,
        heavyHammer,
        meatPegLeg,
        darkStructure,
        lightStructure,
        bluedStructure,
        pipingBrass,
        pipingBronze,
        pipingGold
    }

    [System.Serializable]
    public class SavableCosmeticLoadout
    {
        public Cosmetic[] cosmetics;
    }

    [System.Serializable]
    public class CosmeticGroup
    {
        public string groupName;
        public Cosmetic[] cosmetics;
        public relevantTool toolToShow;
        public bool required = true;
    }

    /// <summary>
    /// Cast to int to index the dummy's tools and bump arrays, so the order here must match those
    /// arrays.
    /// </summary>
    public enum relevantTool
    {
        body,
        hammer,
        axe,
        revolver,
        carbine,
        knife,
        spylgass,
        leverAction,
        pickaxe,
        sail,
        balloon,
        grapple,
        engine
    }

    [System.Serializable]
    public class CosmeticData
    {
        public string name;
        [TextArea] public string description;
        public Challenge challengeToUnlock;
        public bool secret;
    }

    [System.Serializable]
    public class ChallengeData
    {
        //The in-game name for a challenge
        public string name;
        //The shortened name for a challenge
        public string shortName;

        //the description shown in the menu for this challenge 
        [TextArea]
        public string description;

        //the number of whatever is required to complete this challenge
        public int goal;

        //if this progress can only be made during a certain period of the year
        public bool timeFrame;
        //starting day of year
        public int frameStart; 
        //ending day of year
        public int frameEnd;

        /// <summary>
        /// Not read by the lookups shown here; the entry's position in challengeDatum decides which
        /// challenge it describes.
        /// </summary>
        public Challenge challenge;

        //Should this challenge advance notify the player
        public bool notifyOfProgress;
        //Should this challenge advance be tied to a steam achievement?
        public bool linkedToAchievement;
        /// <summary>
        /// Passed to SteamAchievements.AdvanceAchievement on the advance that completes the
        /// challenge.
        /// </summary>
        public uint linkedAchievement;
    }

    [System.Serializable]
    public class ChallengeProgress
    {
        //Progress for each challenge
        public int[] progress = new int[396];
    }

    [System.Serializable]
    public class ResourceStockpile
    {
        public int[] resources = new int[CargoParcel.allCargoDatas.acquireableCargoCount];
    }

    /// <summary>
    /// Not marked serializable: hauls live only in memory between gaining resources and the summary
    /// screen.
    /// </summary>
    public class CargoHaul
    {
        public int reasonAddedToStockpile;
        public ResourceStockpile cargo = new ResourceStockpile();
    }

    [System.Serializable]
    public class ChallengeGroup
    {
        public string groupName;
        public Challenge[] challenges;
    }

    [System.Serializable]
    public class ColorSwap
    {
        public Cosmetic requiredCosmetic;
        public Vector2Int palleteLocation;
        public Color newColor;
        public TargetTexture targetTexture;

        public enum TargetTexture
        {
            diffuse,
            specular
        }
    }

    [System.Serializable]
    public class ExplorationProgress
    {
        public MapToExplore[] mapsToExplore;
    }

    [System.Serializable]
    public class MapToExplore
    {
        public bool mapDiscovered;
        public int[] resourcesToDiscover;
        public bool[] resourceDiscorvered;

        /// <summary>
        /// Works only in expedition mode. The first call marks the map, advances
        /// archipelagoExplorer by 1 and returns true; every later call, or any call outside
        /// expedition, returns false and changes nothing.
        /// </summary>
        public bool DiscoverMap()
        {
            if (!GMData.GMDataScript || GMData.GMDataScript.GameMode != GameModesData.GameModes.expedition)
                return false;

            if (!mapDiscovered)
            {
                mapDiscovered = true;
                QuestManager.qm.AdvanceChallenge(Challenge.archipelagoExplorer, 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the first slot whose id equals r and returns true only if that slot was not yet
        /// flagged. An id not in the list, a repeat find, or a mode other than expedition returns
        /// false. It neither saves nor advances any challenge.
        /// </summary>
        public bool DiscoverResource(int r)
        {
            if (!GMData.GMDataScript || GMData.GMDataScript.GameMode != GameModesData.GameModes.expedition)
                return false;

            for (int i = 0; i < resourcesToDiscover.Length; i++)
            {
                if (resourcesToDiscover[i] == r)
                {
                    if (!resourceDiscorvered[i])
                    {
                        resourceDiscorvered[i] = true;
                        return true;
                    }
                    return false;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Editor-only export of challengeDatum as indented JSON, wrapped in SavedChallengeData. That
    /// is the shape ImportChallengeData reads back from the TextAsset.
    /// </summary>
    public void OutputChallengeData()
    {
        if (!Application.isEditor)
            return;
        string challengeFilePath = Application.dataPath + "/ChallengeData.bytes";
        {
            string returnString = JsonUtility.ToJson(new SavedChallengeData { data = challengeDatum }, true);

            // Create-then-close makes sure the file exists before WriteAllText replaces its
            // contents.
            FileStream fileStream = File.Create(challengeFilePath);
            fileStream.Close();

            File.WriteAllText(challengeFilePath, returnString);
        }
    }

    /// <summary>
    /// JsonUtility cannot take a top-level array, so the array is wrapped in an object with a data
    /// field.
    /// </summary>
    private class SavedChallengeData
    {
        public ChallengeData[] data;
    }
    [SerializeField] private TextAsset importableChatData;
    /// <summary>
    /// Replaces challengeDatum wholesale with the JSON in importableChatData. Awake runs it before
    /// anything reads goals, names or time frames.
    /// </summary>
    private void ImportChallengeData()
    {
        string importString = importableChatData.text;

        challengeDatum = JsonUtility.FromJson<SavedChallengeData>(importString).data;
    }

    /// <summary>
    /// Awake overwrites whatever the Inspector holds with the imported JSON. Every Challenge value
    /// that gets looked up needs an entry at its index, or the array access throws.
    /// </summary>
    public ChallengeData[] challengeDatum; //Assigned in Inspector

    [System.Serializable]
    public class QuestStage
    {
        public Challenge questChallenge;
        public Challenge[] requiresChallenges;
    }

    /// <summary>
    /// Returns the raw counter. Advances are never capped, so it can be larger than the goal.
    /// </summary>
    public int GetChallengeProgress(Challenge c)
    {
        return challengeProgress.progress[(int)c];
    }
    /// <summary>
    /// True when every stage's questChallenge is complete, so a quest with no stages counts as
    /// complete. completionChallenge is not checked here; AnyClaimableQuests uses it to tell a
    /// claimed quest from an unclaimed one.
    /// </summary>
    public bool IsQuestComplete(Quest q)
    {
        foreach (QuestStage stage in q.questStages)
        {
            if (!IsChallengeComplete(stage.questChallenge))
                return false;
        }
        return true;
    }
    /// <summary>
    /// Adds each reward amount straight to its stockpile slot. It does not clamp the stockpile,
    /// save it, or touch the quest's completionChallenge.
    /// </summary>
    public void GiveQuestReward(Quest q)
    {
        foreach(cubeProps.ResourceCost rc in q.completionReward.GetResource())
        {
            resourceStockpile.resources[rc.resource.CargoToIndex()] += rc.cost;

            // Refreshes the garage's stockpile display after each resource, and only when a garage
            // exists.
            if (garage.garageObj)
                garage.garageObj.UpdateStockpileText();
        }
    }

    /// <summary>
    /// Scales the caller's array in place; nothing is copied or returned.
    /// </summary>
    public static void ApplyShipCostMultiplier(int[] cost)
    {
        for (int i = 0; i < cost.Length; i++)
        {
            cost[i] *= shipCostMultiplier;
        }
    }

    /// <summary>
    /// The haul is indexed like the stockpile. Each amount is added to the stockpile, the total is
    /// clamped per cargo type, and a chat line is posted for each non-zero amount. The unclamped
    /// amounts are then logged for the summary screen.
    /// </summary>
    public void AddToStockpile(int[] haul, int reason)
    {
        CargoHaul newHaul = new CargoHaul { reasonAddedToStockpile = reason };
        for (int i = 0; i < haul.Length; i++)
        {
            // ClampStockpileValue and GetCargoName take the CargoItem value, not the stockpile
            // index, so each slot is converted first.
            int cargo = (int)i.TransformIndexToCargo();
            newHaul.cargo.resources[i] = haul[i];
            resourceStockpile.resources[i] += haul[i];
            // Reads through the static qm, which is this same object whenever the singleton is in
            // place.
            resourceStockpile.resources[i] = buildPrefabs.bpf.ClampStockpileValue(qm.resourceStockpile.resources[i], cargo);
            if (haul[i] != 0)
            {
                ChatManager.chatManager.AddMessage(((CargoParcel.CargoItem)cargo).GetCargoName() + ": " + haul[i].ToString(), null);
            }
        }

        //merge with an existing haul of the same kind
        bool merged = false;
        // Only the first haul with the same reason receives the amounts, so cargoHauls keeps at
        // most one entry per reason. For example, two mining hauls of 5 and 3 wood end up as one
        // haul showing 8.
        foreach (CargoHaul existing in cargoHauls)
        {
            if (existing.reasonAddedToStockpile == newHaul.reasonAddedToStockpile)
            {
                merged = true;
                for (int j = 0; j < existing.cargo.resources.Length; j++)
                {
                    existing.cargo.resources[j] += newHaul.cargo.resources[j];
                }
                break;
            }
        }
        if (!merged)
        {
            cargoHauls.Add(newHaul);
        }
    }

    /// <summary>
    /// UnboxParcel gives the cargo a parcel really holds and how many units each parcel stands for.
    /// The stockpile slot then drops by cost times that count. Nothing here checks the balance, so
    /// CanAffordParcelCost must pass first or slots can go negative. Only the stockpile file is
    /// saved afterwards.
    /// </summary>
    public void ExpenseResearch(cubeProps.ResourceCost[] rcs)
    {
        foreach (cubeProps.ResourceCost rc in rcs)
        {
            int cargoType;

            int num = buildPrefabs.bpf.UnboxParcel(rc.resource, out cargoType);

            resourceStockpile.resources[cargoType.CargoToIndex()] -= rc.cost * num;
        }
        SaveResources();
    }

    [System.Serializable]
    public class Quest
    {
        public string questName = "Quest Name";
        [TextArea(3,10)]
        public string questDescription;
        public QuestStage[] questStages;
        public Challenge completionChallenge;

        public cubeProps.PartCost completionReward;
        public Transform menuHeader;
        
    }

    /// <summary>
    /// The challenges ResetProgress sets back to zero; counters not listed here, such as weapon
    /// kill tallies, keep their values through a reset.
    /// </summary>
    private Challenge[] progressRelatedChallenges = {
        Challenge.rsMediumShips,
        Challenge.rsHeavyShips,
        Challenge.rsRemoteMagneticWp,
        Challenge.rsMagneticWp,
        Challenge.rsRocketWp,
        Challenge.rsHeavyWp,
        Challenge.rsAutoVolleyWp,
        Challenge.rsVolleyWp,
        Challenge.rsExplosiveWp,
        Challenge.rsBreachWp,
        Challenge.rsPrecisionWp,
        Challenge.rsAutoBreachWp,
        Challenge.rsAutoRepeatingWp,
        Challenge.rsRepeatingWp,
        Challenge.rsAutoNeedleWp,
        Challenge.rsNeedleWp,
        Challenge.rsHarpoonWp,
        Challenge.rsRammingWp,
        Challenge.rsExplorationTl,
        Challenge.rsBoardingTl,
        Challenge.rsLongarmsTl,
        Challenge.rsWindPropulsion,
        Challenge.rsDoubleGearing,
        Challenge.rsHighSpeedGearing,
        Challenge.rsTailPropulsion,
        Challenge.rsMagneticPropulsion,
        Challenge.rsLargeBalloons,
        Challenge.rsBalloonArmor,
        Challenge.rsBallastIntegration,
        Challenge.rsFloatStoneLift,
        Challenge.rsBuoyancy,
        Challenge.rsRapidDecompression,
        Challenge.rsEngineMiniaturization,
        Challenge.rsPressureStorage,
        Challenge.rsShortcut,
        Challenge.rsCargoCages,
        Challenge.rsFloatStoneCargo,
        Challenge.scMediumShips,
        Challenge.scHeavyShips,
        Challenge.scRemoteMagneticWp,
        Challenge.scMagneticWp,
        Challenge.scRocketWp,
        Challenge.scHeavyWp,
        Challenge.scAutoVolleyWp,
        Challenge.scVolleyWp,
        Challenge.scExplosiveWp,
        Challenge.scBreachWp,
        Challenge.scPrecisionWp,
        Challenge.scAutoBreachWp,
        Challenge.scAutoRepeatingWp,
        Challenge.scRepeatingWp,
        Challenge.scAutoNeedleWp,
        Challenge.scNeedleWp,
        Challenge.scHarpoonWp,
        Challenge.scRammingWp,
        Challenge.scExplorationTl,
        Challenge.scBoardingTl,
        Challenge.scLongarmsTl,
        Challenge.scWindPropulsion,
        Challenge.scDoubleGearing,
        Challenge.scHighSpeedGearing,
        Challenge.scTailPropulsion,
        Challenge.scMagneticPropulsion,
        Challenge.scLargeBalloons,
        Challenge.scBalloonArmor,
        Challenge.scBallastIntegration,
        Challenge.scFloatStoneLift,
        Challenge.scBuoyancy,
        Challenge.scRapidDecompression,
        Challenge.scEngineMiniaturization,
        Challenge.scPressureStorage,
        Challenge.scShortcut,
        Challenge.scCargoCages,
        Challenge.scFloatStoneCargo,
        Challenge.rsLargeArmoredBalloons,
        Challenge.scLargeArmoredBalloons,
        Challenge.rsSubmersibles,
        Challenge.scSubmersibles,
        Challenge.rsEngineIntegration,
        Challenge.scEngineIntegration,
        Challenge.harborFortressReputation,
        Challenge.rsArmorPaints,
        Challenge.scArmorPaints,
        Challenge.reckongaleReputation,
        Challenge.tsuchevRuinsReputation,
        Challenge.rsFlaskEngines,
        Challenge.scFlaskEngines,
        Challenge.rsBlackFlag,
        Challenge.scBlackFlag,
        Challenge.obeliskReputation,
        Challenge.ghostHuntsI,
        Challenge.ghostHuntsII,
        Challenge.ghostHuntsIII,
        Challenge.ghostHuntsIV,
        Challenge.rsTeleportationNode,
        Challenge.rsFortressWeaponry,
        Challenge.rsAetheriumRefinery,
        Challenge.rsWoodRefinery,
        Challenge.rsNitraniteRefinery,
        Challenge.introMineWood,
        Challenge.introMineAetherium,
        Challenge.introMineNitranite,
        Challenge.introMineMagnesite,
        Challenge.introMineCyprium,
        Challenge.introMineOil,
        Challenge.introMineFloatStone,
        Challenge.introMinePigeons,
        Challenge.miningIntroQuest,
        Challenge.extractionIntroQuest,
        Challenge.extractAtEdge,
        Challenge.extractAtFort,
        Challenge.acceptDelivery,
        Challenge.completeDelivery,
        Challenge.deliveryIntroQuest,
        Challenge.acceptHarvest,
        Challenge.completeHarvest,
        Challenge.harvestIntroQuest,
        Challenge.acceptHunt,
        Challenge.completeHunt,
        Challenge.huntIntroQuest,
        Challenge.deliveryContractBoard,
        Challenge.huntContractBoard,
        Challenge.harvestContractBoard,
        Challenge.sharksDefeated,
        Challenge.sharkHuntQuest,
        Challenge.rsBarrageWeaponry,
        Challenge.scBarrageWeaponry,
        Challenge.rsAutoBarrageWeaponry,
        Challenge.scAutoBarrageWeaponry,
        Challenge.seekerCannonQuest,
        Challenge.seekerCannonQuestFoundProj,
        Challenge.seekerCannonQuestFoundGun,
        Challenge.rsFlakCannon,
        Challenge.scFlakCannon,
        Challenge.rsControlStation,
        Challenge.scControlStation,
        Challenge.artifactEscortQuest,
        Challenge.artifactEscortFound,
        Challenge.artifactEscortControlled,
        Challenge.artifactEscortDelivered,
        Challenge.smugglersDenReputation,
        Challenge.smugglersDenKnown,
        Challenge.smugglersDenSmuggler,
        Challenge.smugglersDenAttemptedSmuggler,
        Challenge.smugglersDenQuest,
        Challenge.rsQuadCannon,
        Challenge.scQuadCannon,
        Challenge.acceptRescue,
        Challenge.completeRescue,
        Challenge.rescueIntroQuest,
        Challenge.acceptCapture,
        Challenge.completeCapture,
        Challenge.captureIntroQuest,
        Challenge.haulerDragoonResearch,
        Challenge.transportDragoonResearch,
        Challenge.scorpionDragoonResearch,
        Challenge.armorDragoonResearch,
        Challenge.rsAutomatedControl,
        Challenge.scAutomatedControl,
        Challenge.rsHardenedGearing,
        Challenge.scHardenedGearing,
        Challenge.controlSynth,
        Challenge.captureSynth,
        Challenge.synthQuest,
        Challenge.spookeningExpeditionLaunch,
        Challenge.defeatVanillaMeat,
        Challenge.defeatUnstableMeat,
        Challenge.defeatTaintedMeat,
        Challenge.allMeatBeat,
        Challenge.beatAnyMeat,
        Challenge.walkerDragoons,
        Challenge.scWalkerDragoons,
        Challenge.rsTrackedPropulsion,
        Challenge.scTrackedPropulsion,
        Challenge.rsPneumaticTransport,
        Challenge.scPneumaticTransport,
        Challenge.rsBunkerWeapons,
        Challenge.scBunkerWeapons,
        Challenge.completeAllResearchEasy,
        Challenge.completeAllResearchMedium,
        Challenge.completeAllResearchHard,
        Challenge.collectDemonGlass,
        Challenge.shardDemonSlain,
        Challenge.glassWormHunter,
        Challenge.rsTeleportingWeaponry,
        Challenge.scTeleportingWeaponry
    };

    //THIS IS FOR CHALLENGES THAT YIELD A RESEARCH, OTHER CHALLENGES SHOULD GO IN A DIFFERENT ARRAY
    [SerializeField]
    private Challenge[] researchRelatedChallenges1 = {
        Challenge.rsMediumShips,
        Challenge.rsHeavyShips,
        Challenge.rsRemoteMagneticWp,
        Challenge.rsMagneticWp,
        Challenge.rsRocketWp,
        Challenge.rsHeavyWp,
        Challenge.rsVolleyWp,
        Challenge.rsExplosiveWp,
        Challenge.rsBreachWp,
        Challenge.rsPrecisionWp,
        Challenge.rsRepeatingWp,
        Challenge.rsNeedleWp,
        Challenge.rsHarpoonWp,
        Challenge.rsRammingWp,
        Challenge.rsExplorationTl,
        Challenge.rsBoardingTl,
        Challenge.rsLongarmsTl,
        Challenge.rsWindPropulsion,
        Challenge.rsDoubleGearing,
        Challenge.rsHighSpeedGearing,
        Challenge.rsTailPropulsion,
        Challenge.rsMagneticPropulsion,
        Challenge.rsLargeBalloons,
        Challenge.rsBalloonArmor,
        Challenge.rsBallastIntegration,
        Challenge.rsFloatStoneLift,
        Challenge.rsBuoyancy,
        Challenge.rsRapidDecompression,
        Challenge.rsEngineMiniaturization,
        Challenge.rsPressureStorage,
        Challenge.rsCargoCages,
        Challenge.rsFloatStoneCargo,
        Challenge.rsLargeArmoredBalloons,
        Challenge.rsSubmersibles,
        Challenge.rsEngineIntegration,
        Challenge.rsArmorPaints,
        Challenge.rsFlaskEngines,
        Challenge.rsBlackFlag,
        Challenge.rsTeleportationNode,
        Challenge.rsAetheriumRefinery,
        Challenge.rsWoodRefinery,
        Challenge.rsNitraniteRefinery,
        Challenge.deliveryContractBoard,
        Challenge.huntContractBoard,
        Challenge.harvestContractBoard,
        Challenge.rsBarrageWeaponry,
        Challenge.rsFlakCannon,
        Challenge.rsQuadCannon,
        Challenge.rsAutomatedControl,
        Challenge.rsHardenedGearing,
        Challenge.walkerDragoons,
        Challenge.rsTrackedPropulsion,
        Challenge.rsPneumaticTransport,
        Challenge.rsBunkerWeapons,
        Challenge.rsTeleportingWeaponry

    };

    //change menus on cosmetic/ship configuration
    public HashSet<Cosmetic> cosmeticLoadout = new HashSet<Cosmetic>();
    /// <summary>
    /// Cosmetics the CosmeticPreview coroutine steps through, in order, before it walks the
    /// cosmetic groups.
    /// </summary>
    [SerializeField] private QuestManager.Cosmetic[] cosmeticPreviewList;
    /// <summary>
    /// Base palette asset. Awake works on an Instantiate copy so SetPixel never changes the asset,
    /// and OnDestroy points the material back at this base.
    /// </summary>
    [SerializeField] public Texture2D shipColorPaletteBase;
    [SerializeField] public Texture2D shipSpecularPaletteBase;
    [SerializeField] private Material shipCosmeticPreviewMaterial;
    /// <summary>
    /// Runtime copies of the base palettes that the preview material samples; color swaps are
    /// written into these.
    /// </summary>
    private Texture2D shipColorPalette;
    private Texture2D shipSpecularPalette;
    /// <summary>
    /// Rotation factor for the preview dummy. Update multiplies it by the sign of the mouse
    /// movement and by deltaTime, so the turn rate does not depend on how fast the mouse moves.
    /// </summary>
    [SerializeField] private float spinSpeed = 1;

    public menu.MenuMode leftFromMenu = menu.MenuMode.splashMenu;

    public GameObject researchMenu;
    public GameObject tutorialMenu;
    /// <summary>
    /// The order matters. Challenge data must be imported before anything calls
    /// IsChallengeComplete, LoadProgress must run before the loadout is completed and painted, and
    /// the unlock snapshot needs both.
    /// </summary>
    private void Awake()
    {
        // A second copy, for example from reloading the scene that holds this object, destroys
        // itself and returns before loading, so the first instance's state is untouched.
        if (qm == null)
        {
            qm = this;
            DontDestroyOnLoad(this.gameObject);
        }
        else
        {
            Destroy(this.gameObject);
            return;
        }
        // A fresh stockpile sized for the current cargo table, so LoadProgress can copy a shorter
        // or older save into it.
        resourceStockpile = new ResourceStockpile();

        // Must come before LoadProgress and the unlock snapshot, because both cosmetic setup and
        // the default-pin check read goals from challengeDatum.
        ImportChallengeData();

        challengeProgress = new ChallengeProgress();
        // LoadProgress also turns on allowProgressSave; until then every save call does nothing.
        LoadProgress();

        // Scene changes save progress, close the menus and, on build index 0, show the haul
        // summary.
        SceneManager.activeSceneChanged += SceneChange;

        // Fills each required cosmetic group that the loaded loadout leaves empty with that
        // group's default.
        EquipAtleastDefault();

        //Apply color shifts to workshop palette
        shipColorPalette = Instantiate(shipColorPaletteBase);
        shipCosmeticPreviewMaterial.mainTexture = shipColorPalette;

        shipSpecularPalette = Instantiate(shipSpecularPaletteBase);
        shipCosmeticPreviewMaterial.SetTexture("_SpecularTex", shipSpecularPalette);
        // Paints the copies with the colors of every swap whose cosmetic is in the loaded loadout.
        ApplyHangarPaletteSwap();

        //set up cosmetics
        newCosmetics = new bool[cosmeticData.Length];
        oldUnlockedCosmetics = new bool[cosmeticData.Length];
        for (int i = 0; i < oldUnlockedCosmetics.Length; i++)
        {
            oldUnlockedCosmetics[i] = IsChallengeComplete(cosmeticData[i].challengeToUnlock);
        }

        //Set up dummy to show tools off, all off initially activate as needed
        for (int i = 0; i < testDummy.tools.Length; i++)
        {
            // Every tool is parented to the swivel so it turns with it. Only tool 0 (body) is
            // raised to its bump height; the others start parked below.
            testDummy.tools[i].transform.parent = dummySwivel;
            if (i==0) //Only body pos is up, default to show it
            {
                testDummy.tools[i].transform.position = dummySwivel.position + Vector3.up * testDummy.bump[i];
            }
            else
            {
                testDummy.tools[i].transform.position = dummySwivel.position + Vector3.down * 10;
            }
        }

        //Apply loadout to dummy
        Transform temp = testDummy.transform.parent;
        testDummy.transform.parent = null;
        testDummy.ConfigureCosmetics(cosmeticLoadout, 0);
        testDummy.transform.parent = temp;
        defaultLoadout = DefaultLoadout();

        // The entry prototypes are only templates to clone, so they are hidden, and every menu
        // starts closed.
        challengeEntryProto.gameObject.SetActive(false);
        cosmeticEntryProto.gameObject.SetActive(false);
        shipSwapMenu.SetActive(false);
        ToggleCosmeticMenu(false);
        ToggleChallengeMenu(false);
        ToggleResearchMenu(false);
        // The stored value is an index into allQuests, and -1 means nothing is pinned. With no key
        // stored, a player who has not completed extractionIntroQuest gets quest 1 pinned, and
        // anyone else gets -1.
        if (PlayerPrefs.HasKey("pinnedQuest"))
        {
            int q = PlayerPrefs.GetInt("pinnedQuest");
            if (q > -1)
            {
                questMenu.PinQuest(allQuests[q]);
            }
        }
        else
        {
            if (!IsChallengeComplete(Challenge.extractionIntroQuest))
            {
                PlayerPrefs.SetInt("pinnedQuest", 1);
                questMenu.PinQuest(allQuests[1]);
            }
            else
            {
                PlayerPrefs.SetInt("pinnedQuest", -1);
            }
        }
        
    }
    /// <summary>
    /// Runs after every Awake, so the daily reset below sees progress that has already been loaded.
    /// </summary>
    private void Start()
    {
        steamAchievements = new SteamAchievements();
        InitializeDailyChallenges();
    }

    /// <summary>
    /// Resets the daily counters when a new day has begun, then picks today's three daily
    /// challenges and their rewards from a generator seeded with the day of the month. The same day
    /// and account always give the same picks.
    /// </summary>
    private void InitializeDailyChallenges()
    {
        System.DateTime dateTime = System.DateTime.Now;
        int day = dateTime.Day;
        //check to see if the daily challenges need to be reset
        if (challengeProgress.progress[(int)Challenge.lastTimeDailyGiven] != day || File.GetLastWriteTime(Application.persistentDataPath + "/progress/progress.prog").Date != dateTime.Date)
        {
            challengeProgress.progress[(int)Challenge.lastTimeDailyGiven] = day;
            foreach(Challenge c in dailyQuestsEasy)
            {
                challengeProgress.progress[(int)c] = 0;
            }

            foreach (Challenge c in dailyQuestsMedium)
            {
                challengeProgress.progress[(int)c] = 0;
            }

            foreach (Challenge c in dailyQuestsHard)
            {
                challengeProgress.progress[(int)c] = 0;
            }

            // The three completion markers are cleared as well, so each daily can be claimed
            // again.
            challengeProgress.progress[(int)Challenge.dailyQuestIComplete] = 0;
            challengeProgress.progress[(int)Challenge.dailyQuestIIComplete] = 0;
            challengeProgress.progress[(int)Challenge.dailyQuestIIIComplete] = 0;
        }

        int offset = 0;
        if (SteamManager.SafeInitialized) //ensures that if you are using a profile with the same account, another account won't get your dailies (no alt-exploitation)
        {
            // Reduces the 64-bit Steam ID modulo int.MaxValue so it fits the seed; without Steam
            // the offset stays 0.
            offset = (int)(SteamUser.GetSteamID().m_SteamID % (ulong)int.MaxValue);
        }
        //prng seeded with day of month for determinism
        System.Random randGen = new System.Random(day+offset);
        //give the quest an appropriate challenge (and description)
        Challenge tempC;


        //DAILY 1

        tempC = dailyQuestsEasy[Mathf.Abs(randGen.Next()) % dailyQuestsEasy.Length];
        // Quests 13, 14 and 15 are the easy, medium and hard daily slots, and each has its first
        // stage retargeted to the picked challenge.
        allQuests[13].questStages[0].questChallenge = tempC;
        //and reward currencies
        CargoParcel.CargoItem ci = (CargoParcel.CargoItem)buildPrefabs.bpf.GetRandomReward(randGen);
        int qty1 = 50 * CargoParcel.allCargoDatas.cargoDatas[(int)CargoParcel.CargoItem.gold].goldValue / CargoParcel.allCargoDatas.cargoDatas[(int)ci].goldValue;
        CargoParcel.CargoItem ci2 = (CargoParcel.CargoItem)buildPrefabs.bpf.GetRandomReward(randGen, (int)ci);
        int qty2 = 25 * CargoParcel.allCargoDatas.cargoDatas[(int)CargoParcel.CargoItem.gold].goldValue / CargoParcel.allCargoDatas.cargoDatas[(int)ci2].goldValue;
        allQuests[13].completionReward = new cubeProps.PartCost(
            new cubeProps.ResourceCost[]{
                    new cubeProps.ResourceCost(ci, qty1),
                    new cubeProps.ResourceCost(ci2, qty2)
                });
        // The amounts are appended to the description already on the quest, one line per reward.
        allQuests[13].questDescription += ci.GetCargoName() + ": " + qty1.ToString() + "\n";
        allQuests[13].questDescription += ci2.GetCargoName() + ": " + qty2.ToString();





        //DAILY 2

        tempC = dailyQuestsMedium[Mathf.Abs(randGen.Next()) % dailyQuestsMedium.Length];
        allQuests[14].questStages[0].questChallenge = tempC;
        //and reward currencies
        ci = (CargoParcel.CargoItem)buildPrefabs.bpf.GetRandomReward(randGen);
        // The medium tier uses 100 and 50 gold worth, doubling the easy tier's 50 and 25.
        qty1 = 100 * CargoParcel.allCargoDatas.cargoDatas[(int)CargoParcel.CargoItem.gold].goldValue / CargoParcel.allCargoDatas.cargoDatas[(int)ci].goldValue;
        ci2 = (CargoParcel.CargoItem)buildPrefabs.bpf.GetRandomReward(randGen, (int)ci);
        qty2 = 50 * CargoParcel.allCargoDatas.cargoDatas[(int)CargoParcel.CargoItem.gold].goldValue / CargoParcel.allCargoDatas.cargoDatas[(int)ci2].goldValue;
        allQuests[14].completionReward = new cubeProps.PartCost(
            new cubeProps.ResourceCost[]{
                    new cubeProps.ResourceCost(ci, qty1),
                    new cubeProps.ResourceCost(ci2, qty2)
                });
        allQuests[14].questDescription += ci.GetCargoName() + ": " + qty1.ToString() + "\n";
        allQuests[14].questDescription += ci2.GetCargoName() + ": " + qty2.ToString();



        //DAILY 3

        tempC = dailyQuestsHard[Mathf.Abs(randGen.Next()) % dailyQuestsHard.Length];
        allQuests[15].questStages[0].questChallenge = tempC;
        //and reward currencies
        ci = (CargoParcel.CargoItem)buildPrefabs.bpf.GetRandomReward(randGen);
        // The hard tier uses 150 and 75 gold worth.
        qty1 = 150 * CargoParcel.allCargoDatas.cargoDatas[(int)CargoParcel.CargoItem.gold].goldValue / CargoParcel.allCargoDatas.cargoDatas[(int)ci].goldValue;
        ci2 = (CargoParcel.CargoItem)buildPrefabs.bpf.GetRandomReward(randGen, (int)ci);
        qty2 = 75 * CargoParcel.allCargoDatas.cargoDatas[(int)CargoParcel.CargoItem.gold].goldValue / CargoParcel.allCargoDatas.cargoDatas[(int)ci2].goldValue;
        allQuests[15].completionReward = new cubeProps.PartCost(
            new cubeProps.ResourceCost[]{
                    new cubeProps.ResourceCost(ci, qty1),
                    new cubeProps.ResourceCost(ci2, qty2)
                });
        allQuests[15].questDescription += ci.GetCargoName() + ": " + qty1.ToString() + "\n";
        allQuests[15].questDescription += ci2.GetCargoName() + ": " + qty2.ToString();


    }
    /// <summary>
    /// Pools the daily picks are drawn from; InitializeDailyChallenges also zeroes every challenge
    /// in them on a new day. An empty pool would make the modulo divide by zero.
    /// </summary>
    [SerializeField] Challenge[] dailyQuestsEasy;
    [SerializeField] Challenge[] dailyQuestsMedium;
    [SerializeField] Challenge[] dailyQuestsHard;
    /// <summary>
    /// Spins the dummy only while the cosmetic menu is shown, the left button is held and the mouse
    /// moves sideways. Only the sign of the movement is used, so it turns at a steady rate.
    /// </summary>
    private void Update()
    {
        if((cosmeticMenu.activeInHierarchy)&& (UniversalInput.currentInput.GetButton(UniversalControl.leftClick))
            &&(UniversalInput.currentInput.GetAxisRaw(UniversalControl.mouseX)!=0))
        {
            dummySwivel.Rotate(0, -Mathf.Sign(UniversalInput.currentInput.GetAxisRaw(UniversalControl.mouseX)) * Time.deltaTime *spinSpeed, 0);
        }
        // challengeTimer stops growing once it passes 120, so it cannot climb forever.
        if (challengeTimer < 120)
            challengeTimer += Time.deltaTime;
    }

    /// <summary>
    /// Equips the default loadout, then each preview-list item every 0.15 s, then every cosmetic of
    /// each group except groups 0 to 3, 9, 10 and 12, every 0.25 s. EquipCosmetic changes
    /// cosmeticLoadout for unlocked items, so the loadout reflects the last unlocked item of each
    /// group shown.
    /// </summary>
    IEnumerator CosmeticPreview()
    {
        foreach (Cosmetic c in defaultLoadout)
            EquipCosmetic((int)c);
        cosmeticDescription.text = string.Empty;
        yield return new WaitForSeconds(0.25f);
        foreach (Cosmetic c in cosmeticPreviewList)
        {
            EquipCosmetic((int)c);
            cosmeticDescription.text = string.Empty;
            yield return new WaitForSeconds(0.15f);
        }
        int j = -1;
        foreach (CosmeticGroup g in cosmeticGroups)
        {
            j++;
            if (j >= 4 && j != 9 && j != 10 && j != 12)
            {
                ShowCosmeticGroup(j);
                foreach (Cosmetic c in g.cosmetics)
                {
                    EquipCosmetic((int)c);
                    cosmeticDescription.text = string.Empty;
                    yield return new WaitForSeconds(0.25f);
                }
            }
        }
    }

    /// <summary>
    /// For each required group, if no member is already in loadout, the group's first cosmetic is
    /// added. containsOne stays true only when no member was found. Groups that are not required
    /// are left as they are. The set passed in is changed directly.
    /// </summary>
    public void EquipAtleastDefault(HashSet<Cosmetic> loadout)
    {
        foreach (CosmeticGroup group in cosmeticGroups)
        {
            if (!group.required) continue;

            bool containsOne = true;
            //check if loadout has already defined cosmetics for this group
            foreach (Cosmetic c in group.cosmetics)
            {

                if (loadout.Contains(c))
                {
                    containsOne = false;
                    break;
                }
            }
            if (containsOne)
            {
                //apply default
                loadout.Add(group.cosmetics[0]);
            }
        }
    }

    /// <summary>
    /// The same fill as the overload above, applied to the live cosmeticLoadout.
    /// </summary>
    public void EquipAtleastDefault()
    {
        foreach (CosmeticGroup group in cosmeticGroups)
        {
            if (!group.required) continue;

            bool containsOne = true;
            //check if loadout has already defined cosmetics for this group
            foreach (Cosmetic c in group.cosmetics)
            {

                if (cosmeticLoadout.Contains(c))
                {
                    containsOne = false;
                    break;
                }
            }
            if (containsOne)
            {
                //apply default
                cosmeticLoadout.Add(group.cosmetics[0]);
            }
        }
    }

    /// <summary>
    /// One cosmetic per required group, always that group's first entry; groups that are not
    /// required add nothing.
    /// </summary>
    public HashSet<Cosmetic> DefaultLoadout()
    {
        var returnHash = new HashSet<Cosmetic>();
        foreach (CosmeticGroup group in cosmeticGroups)
        {
            if (group.required)
            {
                returnHash.Add(group.cosmetics[0]);
            }
        }
        return returnHash;
    }

    public void ButtonToggleChallengeMenu()
    {
        ToggleChallengeMenu(!challengeMenu.activeSelf);
    }

    /// <summary>
    /// Opening one menu closes the other two. The other menus are called with false, which does no
    /// further toggling, so the calls cannot recurse back and forth.
    /// </summary>
    public void ToggleResearchMenu(bool s)
    {
        researchMenu.SetActive(s);
        if (s)
        {
            ToggleChallengeMenu(false);
            ToggleCosmeticMenu(false);
        }
    }

    public void ToggleTutorialMenu(bool s)
    {
        tutorialMenu.SetActive(s);
    }
    public void ToggleChallengeMenu(bool s)
    {
        challengeMenu.SetActive(s);
        if (s)
        {
            ShowChallengeGroup(0);
            ToggleCosmeticMenu(false);
            ToggleResearchMenu(false);
        }
    }

    /// <summary>
    /// Checks for new unlocks before drawing group 0, so the new markers are up to date when the
    /// menu opens.
    /// </summary>
    public void ToggleCosmeticMenu(bool s)
    {
        cosmeticMenu.SetActive(s);
        if (s)
        {
            CheckForNewCosmetics();
            ShowCosmeticGroup(0);
            ToggleChallengeMenu(false);
            ToggleResearchMenu(false);
        }
    }



    private bool[] newCosmetics;
    private bool[] oldUnlockedCosmetics;
    /// <summary>
    /// Flags each cosmetic whose unlock state differs from the last snapshot and then updates the
    /// snapshot, so each change is flagged only once. A flag stays set until EquipCosmetic clears
    /// it.
    /// </summary>
    public void CheckForNewCosmetics()
    {
        for (int i =0; i < oldUnlockedCosmetics.Length; i ++)
        {
            if(oldUnlockedCosmetics[i] != IsChallengeComplete(cosmeticData[i].challengeToUnlock))
            {
                newCosmetics[i] = true;
                oldUnlockedCosmetics[i] = IsChallengeComplete(cosmeticData[i].challengeToUnlock);
            }
        }
    }
    /// <summary>
    /// Build index 0 is the scene where progress is saved and the haul summary shown. Every other
    /// scene change only closes the menus and completes the loadout.
    /// </summary>
    public void SceneChange(Scene current, Scene next)
    {
        if(next.buildIndex == 0)
        {
            SaveProgress();
        }
        EquipAtleastDefault();
        ToggleChallengeMenu(false);
        ToggleCosmeticMenu(false);
        ToggleResearchMenu(false);
        shipSwapMenu.SetActive(false);
        if (next.buildIndex != 0)
        {
            ToggleChallengeMenu(false);
        }
        else
        {
            ShowCargoHaul();
        }
    }
    /// <summary>
    /// Set at the end of LoadProgress. Until then SaveProgress, quitting and ResetProgress do not
    /// write, so files that have not yet been read are never overwritten.
    /// </summary>
    private bool allowProgressSave;

    [SerializeField] private UnityEngine.UI.Text resourceNamesText;
    [SerializeField] private UnityEngine.UI.Text collectedBountyText;
    [SerializeField] private UnityEngine.UI.Text acquiredBountyText;
    /// <summary>
    /// Runs only if hauls were logged. It frees the cursor, opens the summary and builds one text
    /// per haul whose rows line up with a shared name column. The same pass turns hauls into
    /// challenge progress, and the list is cleared at the end so they are not counted again.
    /// </summary>
    private void ShowCargoHaul()
    {
        if (cargoHauls.Count() == 0)
            return;

        int displayedHauls = 0;

        //show cargoHaulMenu;
        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;
        garage.garageObj.fc.menus.menuMode = menu.MenuMode.splashMenu;
        cargoHaulMenu.SetActive(true);

        collectedBountyText.text = "0 gold";
        acquiredBountyText.text = "0 gold";
        //check for resources to display
        bool[] containsResources = new bool[CargoParcel.allCargoDatas.acquireableCargoCount];
        // Works out which cargo rows appear at all, from hauls other than bounties, so every haul
        // text has the same rows in the same order as resourceNamesText.
        foreach (var haul in cargoHauls)
        {
            if (haul.reasonAddedToStockpile == 4 || haul.reasonAddedToStockpile == 5)
                continue;//skip the bounty displays
            for (int i = 0; i < CargoParcel.allCargoDatas.acquireableCargoCount; i++)
            {
                if (haul.cargo.resources[i] != 0)
                    containsResources[i] = true;
            }
        }

        resourceNamesText.text = "\n";
        //fill in the resource names
        for (int i = 0; i < containsResources.Length; i++)
        {
            if (containsResources[i])
            {
                resourceNamesText.text += CargoParcel.allCargoDatas.acquireableCargos[i].GetCargoName() + "\n";
            }
        }

        foreach (var haul in cargoHauls)
        {
            // A bounty haul's amount is read from slot 0 and shown as gold. If there are several
            // bounty hauls, the last one sets the text, but there is at most one per reason.
            if (haul.reasonAddedToStockpile == 4)
            {
                AdvanceChallenge(Challenge.collectBounty, haul.cargo.resources[0]);
                AdvanceChallenge(Challenge.collectBountyII, haul.cargo.resources[0]);
                collectedBountyText.text = ((haul.cargo.resources[0] > 0) ? "+" : "") + haul.cargo.resources[0].ToString() + " gold";
            }


            else if (haul.reasonAddedToStockpile == 5)
            {
                AdvanceChallenge(Challenge.acquireBounty, haul.cargo.resources[0]);
                AdvanceChallenge(Challenge.acquireBountyII, haul.cargo.resources[0]);
                acquiredBountyText.text = ((haul.cargo.resources[0] > 0) ? "+" : "") + haul.cargo.resources[0].ToString() + " gold";
            }
            else //normal haul
            {
                // Extraction challenges and daily extract challenges are advanced here, when the
                // summary is shown, not when the cargo was gained. AdvanceChallenge ignores a zero
                // amount.
                if (haul.reasonAddedToStockpile == 1) //mining haul
                {
                    //give cargo haul challenges
                    AdvanceChallenge(Challenge.extractAetherium, haul.cargo.resources[CargoParcel.CargoItem.aetherium.CargoToIndex()]);
                    AdvanceChallenge(Challenge.extractMagnesite, haul.cargo.resources[CargoParcel.CargoItem.magnesite.CargoToIndex()]);
                    AdvanceChallenge(Challenge.extractMagnesiteII, haul.cargo.resources[CargoParcel.CargoItem.magnesite.CargoToIndex()]);
                    AdvanceChallenge(Challenge.ExtractMagnesiteIII, haul.cargo.resources[CargoParcel.CargoItem.magnesite.CargoToIndex()]);
                    AdvanceChallenge(Challenge.extractNitraniteI, haul.cargo.resources[CargoParcel.CargoItem.nitranite.CargoToIndex()]);
                    AdvanceChallenge(Challenge.extractNitraniteII, haul.cargo.resources[CargoParcel.CargoItem.nitranite.CargoToIndex()]);
                    //daily challenges
                    AdvanceChallenge(Challenge.dailyEasyAetheriumExtract, haul.cargo.resources[CargoParcel.CargoItem.aetherium.CargoToIndex()]);
                    AdvanceChallenge(Challenge.dailyEasyWoodExtract, haul.cargo.resources[CargoParcel.CargoItem.wood.CargoToIndex()]);
                    AdvanceChallenge(Challenge.dailyMediumCypriumExtract, haul.cargo.resources[CargoParcel.CargoItem.cyprium.CargoToIndex()]);
                    AdvanceChallenge(Challenge.dailyMediumNitraniteExtract, haul.cargo.resources[CargoParcel.CargoItem.nitranite.CargoToIndex()]);
                    AdvanceChallenge(Challenge.dailyMediumOilExtract, haul.cargo.resources[CargoParcel.CargoItem.oil.CargoToIndex()]);
                    AdvanceChallenge(Challenge.dailyHardArceniteExtract, haul.cargo.resources[CargoParcel.CargoItem.arcenite.CargoToIndex()]);
                    AdvanceChallenge(Challenge.dailyHardMagnesiteExtract, haul.cargo.resources[CargoParcel.CargoItem.magnesite.CargoToIndex()]);
                    AdvanceChallenge(Challenge.dailyHardFloatStoneExtract, haul.cargo.resources[CargoParcel.CargoItem.floatStone.CargoToIndex()]);
                    AdvanceChallenge(Challenge.demonFleshExtraction, haul.cargo.resources[CargoParcel.CargoItem.demonFlesh.CargoToIndex()]);
                    AdvanceChallenge(Challenge.ancientBoneExtraction, haul.cargo.resources[CargoParcel.CargoItem.ancientBone.CargoToIndex()]);
                }

                // The heading comes from haulReasons, then one value per row picked above;
                // positive values get a "+", and a row this haul lacks shows 0.
                string displayMessage = haulReasons[haul.reasonAddedToStockpile];
                //iterate over all items added to stockpile, but not bounties
                for (int i = 0; i < CargoParcel.allCargoDatas.acquireableCargoCount; i++)
                {
                    if (containsResources[i])
                    {
                        if (haul.cargo.resources[i] > 0)
                        {
                            displayMessage += "+";
                        }
                        displayMessage += haul.cargo.resources[i].ToString() + "\n";
                    }
                }

                // Cloned under the prefab's own parent, which is the layout group rebuilt below.
                GameObject newHaul = Instantiate(cargoHaulDisplayPrefab, cargoHaulDisplayPrefab.transform.parent);
                haulTextsAdded.Add(newHaul);
                newHaul.SetActive(true);

                newHaul.GetComponent<Text>().text = displayMessage;
                displayedHauls++;
            }
        }
        // A lone haul text is enlarged to 300 by 356.
        if (displayedHauls == 1)
        {
            haulTextsAdded[0].GetComponent<RectTransform>().sizeDelta = new Vector2(300, 356);
        }
        //Rebuild vertical layout group so text gets set correctly
        LayoutRebuilder.ForceRebuildLayoutImmediate(cargoHaulsLG);
        LayoutRebuilder.ForceRebuildLayoutImmediate(cargoMenuLG);
        cargoHauls.Clear();
    }

    /// <summary>
    /// Destroys every haul text from the last summary and hides the menu.
    /// </summary>
    public void DestroyCargoHaulMenu(bool hideMenus =true)
    {
        foreach(GameObject o in haulTextsAdded)
        {
            Destroy(o);
        }
        haulTextsAdded.Clear();
        cargoHaulMenu.SetActive(false);
    }

    /// <summary>
    /// Skips zero amounts and does nothing when the current game mode is the default value of
    /// GameModes; negative amounts still go through.
    /// </summary>
    public void AdvanceChallenge(Challenge c, int i = 1)
    {
        if (CanProgressChallenges() && i != 0)
        {
            ForceAdvanceChallenge(c, i, true);
        }
    }
    /// <summary>
    /// Bypasses the game-mode check. Outside a challenge's time frame nothing changes at all, not
    /// even the event. With frameStart 300 and frameEnd 310, day 305 counts but day 311 does not.
    /// </summary>
    public void ForceAdvanceChallenge(Challenge c, int i = 1, bool notify = true)
    {
        ChallengeData cdLoc = challengeDatum[(int)c];
        if (cdLoc.timeFrame)
        {
            int yearDay = DateTime.Today.DayOfYear;
            if (yearDay < cdLoc.frameStart || yearDay > cdLoc.frameEnd)
            {
                return;
            }
        }

        // Completion is read before adding, so the popup and the achievement fire only on the
        // advance that crosses the goal. With a goal of 10, going from 9 to 10 fires them; going
        // from 10 to 11 does not.
        bool handleAchievements = !IsChallengeComplete(c);


        challengeProgress.progress[(int)c] += i;

        if (cdLoc.notifyOfProgress && notify)
            ShowChallengePopup(c, handleAchievements && IsChallengeComplete(c));

        if (cdLoc.linkedToAchievement && handleAchievements && IsChallengeComplete(c))
        {
            steamAchievements.AdvanceAchievement(cdLoc.linkedAchievement);
        }

        ChallengeAdvanceEvent?.Invoke(c);
    }

    /// <summary>
    /// Sets the counter to exactly its goal rather than adding. The research totals advance on
    /// every call, whether or not c was already complete.
    /// </summary>
    public void CompleteResearch(Challenge c)
    {
        challengeProgress.progress[(int)c] = challengeDatum[(int)c].goal;
        CheckResearchAcheivementProgress();
    }

    //completing research on a difficulty also counts for every easier difficulty
    private void CheckResearchAcheivementProgress()
    {
        // The totals are also copied to Steam stats, but only when Steam started successfully.
        if (difficulty < 0 || difficulty > 2)
            return;

        if (difficulty == 2)
        {
            ForceAdvanceChallenge(Challenge.completeAllResearchHard, 1, true);
            if (SteamManager.SafeInitialized)
                SteamUserStats.SetStat("hardResearchComplete", GetChallengeProgress(Challenge.completeAllResearchHard));
        }

        if (difficulty >= 1)
        {
            ForceAdvanceChallenge(Challenge.completeAllResearchMedium, 1, true);
            if (SteamManager.SafeInitialized)
                SteamUserStats.SetStat("mediumResearchComplete", GetChallengeProgress(Challenge.completeAllResearchMedium));
        }

        ForceAdvanceChallenge(Challenge.completeAllResearchEasy, 1, true);
        if (SteamManager.SafeInitialized)
            SteamUserStats.SetStat("easyResearchComplete", GetChallengeProgress(Challenge.completeAllResearchEasy));
    }

    /// <summary>
    /// Static entry point that does nothing when no instance exists.
    /// </summary>
    public static void AdvanceQuestObjectiveSafe(int quest, int objective, int amount)
    {
        if (qm)
            qm.AdvanceQuestObjective(quest, objective, amount);
    }

    /// <summary>
    /// Does nothing if the stage's challenge is already complete or any prerequisite is not.
    /// Otherwise it goes through AdvanceChallenge, so the game-mode and zero-amount checks still
    /// apply.
    /// </summary>
    public void AdvanceQuestObjective(int questIndex, int objectiveIndex, int amount)
    {
        QuestStage stage = allQuests[questIndex].questStages[objectiveIndex];
        if (IsChallengeComplete(stage.questChallenge))
            return;

        //every required challenge must be complete first
        foreach (Challenge required in stage.requiresChallenges)
        {
            if (!IsChallengeComplete(required))
                return;
        }
        AdvanceChallenge(stage.questChallenge, amount);
    }

    /// <summary>
    /// Shows nothing for a challenge that was already complete before this advance. A completion
    /// popup always shows. A progress popup such as "Name (3/10)" shows only when challengeTimer is
    /// below 0.25 or at least 30.
    /// </summary>
    private void ShowChallengePopup(Challenge c, bool completed)
    {
        if (IsChallengeComplete(c) && !completed)
            return;

        if (challengeTimer < 0.25f || challengeTimer >= 30f || completed)
        {
            if (completed)
            {
                ChallengePopup("Completed: " + challengeDatum[(int)c].name);
                return;
            }
            string message = challengeDatum[(int)c].name + " (" + challengeProgress.progress[(int)c].ToString() + "/" + challengeDatum[(int)c].goal.ToString() + ")";
            ChallengePopup(message);
        }
    }

    /// <summary>
    /// Posts through NotificationCenter; if nothing is listening, the null-conditional call does
    /// nothing.
    /// </summary>
    public void ChallengePopup(string name)
    {
        NotificationCenter.Notification notification = new NotificationCenter.Notification(name, null);
        NotificationCenter.createNotification?.Invoke(notification, null);
    }

    /// <summary>
    /// Resets the popup timer and rewrites lastUpdatedEntry. A goal of 0 or less shows an empty bar
    /// (0 of 1) with no progress text.
    /// </summary>
    private void UpdateLastPopup(string name, int progress = 0, int goal = 0)
    {
        challengeTimer = 0;
        if (goal > 0)
        {
            lastUpdatedEntry.SetProgress(progress, goal);
        }
        else
        {
            lastUpdatedEntry.SetProgress(0, 1);
            lastUpdatedEntry.challengeProgress.text = string.Empty;
        }
        lastUpdatedEntry.challengeName.text = name;
    }

    /// <summary>
    /// True when there is no game-mode data, for example outside a match, or when the mode is
    /// anything but the enum's default value.
    /// </summary>
    private bool CanProgressChallenges()
    {
        return !GMData.GMDataScript || GMData.GMDataScript.GameMode != default(GameModesData.GameModes);
    }

    /// <summary>
    /// Destroys the previous entries, clones one entry per challenge in the group with its progress
    /// and short name, then resets the description. Entries already destroyed test false under
    /// Unity's object check and are skipped.
    /// </summary>
    public void ShowChallengeGroup(int g)
    {
        for (int i = 0; i < challengeEntries.Count; i++)
        {
            if (challengeEntries[i])
                Destroy(challengeEntries[i].gameObject);
        }

        foreach (Challenge c in challengeGroups[g].challenges)
        {
            ChallengeEntry entry = Instantiate(challengeEntryProto.gameObject, challengeEntryProto.transform.parent).GetComponent<ChallengeEntry>();
            entry.gameObject.SetActive(true);
            challengeEntries.Add(entry);

            entry.SetProgress(challengeProgress.progress[(int)c], challengeDatum[(int)c].goal);
            entry.challengeName.text = challengeDatum[(int)c].shortName;
            entry.challengeIndex = (int)c;
        }
        UpdateDescription(-1);
    }

    /// <summary>
    /// A negative index shows the prompt text; any other value must be a valid challengeDatum
    /// index.
    /// </summary>
    public void UpdateDescription(int c)
    {
        if (c >= 0)
        {
            descriptionText.text = challengeDatum[c].description;
            return;
        }
        descriptionText.text = "Select a challenge to see more details and reward.";
    }

    public void ShowLastHangarMenu()
    {
        if (garage.garageObj)
            garage.garageObj.menus.OpenLastMenu();
        if (UI_HUDManager.HUDCanvas)
            UI_HUDManager.HUDCanvas.huds = UI_HUDManager.HudState.menus;
    }

    /// <summary>
    /// A null set gives an empty array. The order follows the HashSet's enumeration, so it is not
    /// guaranteed to be sorted.
    /// </summary>
    public static int[] GetIntLoadout(HashSet<Cosmetic> cosm)
    {
        int[] loadout;
        if (cosm != null)
        {
            loadout = new int[cosm.Count];
            int i = 0;
            foreach (Cosmetic c in cosm)
            {
                loadout[i] = (int)c;
                i++;
            }
        }
        else
        {
            loadout = new int[0];
        }
        return loadout;
    }

    /// <summary>
    /// Duplicate values collapse into one; the values are cast without any range check.
    /// </summary>
    public static HashSet<Cosmetic> IntToCosmeticLoadout(int[] l)
    {
        HashSet<Cosmetic> loadout = new HashSet<Cosmetic>();
        for (int i = 0; i < l.Length; i++)
        {
            loadout.Add((Cosmetic)l[i]);
        }
        return loadout;
    }


    //The one who runs the quest menus
    public QuestList questMenu;
    public GameObject stockpileMenu;
    public GameObject challengeMenu;
    public ChallengeEntry challengeEntryProto;
    public List<ChallengeEntry> challengeEntries;
    public TextMeshProUGUI descriptionText;
    public TextMeshProUGUI cosmeticDescription;

    public GameObject shipSwapMenu;

    public Color gold;

    //cosmetic menu
    public GameObject cosmeticMenu;
    public ChallengeEntry cosmeticEntryProto;
    public List<ChallengeEntry> cosmeticEntries;
    /// <summary>
    /// Index of the group last drawn. EquipCosmetic treats groups 13, 14, 15 and 17 (and 18 and 19
    /// when equipping) as ship palette groups instead of dummy cosmetics.
    /// </summary>
    int visibleGroup = 0;

    /// <summary>
    /// Zeroes one counter without saving.
    /// </summary>
    public void ResetChallenge(Challenge c)
    {
        challengeProgress.progress[(int)c] = 0;
    }

    //marks all 'progression' challenges as 0 progress and zeroes resources

    public void ResetProgress()
    {
        // Only challenges in progressRelatedChallenges are zeroed; every stockpile slot is zeroed
        // and the three research stats on Steam are set to 0. Progress is saved only once loading
        // has finished, and the garage display is refreshed if a garage exists.
        foreach (Challenge c in progressRelatedChallenges)
        {
            challengeProgress.progress[(int)c] = 0;
        }
        for (int i = 0; i < resourceStockpile.resources.Length; i++)
        {
            resourceStockpile.resources[i] = 0;
        }

        SteamUserStats.SetStat("easyResearchComplete", 0);
        SteamUserStats.SetStat("mediumResearchComplete", 0);
        SteamUserStats.SetStat("hardResearchComplete", 0);

        if (allowProgressSave)
            SaveProgress();
        if (garage.garageObj)
        {
            garage.garageObj.cd.drawButtons();
            garage.garageObj.UpdateStockpileText();
        }
    }


    /// <summary>
    /// Moves the current file to .bak (deleting any older .bak) before writing, so the previous
    /// save stays available as the fallback LoadProgress reads.
    /// </summary>
    void SaveCosmetics()
    {
        SavableCosmeticLoadout data = new SavableCosmeticLoadout
        {
            cosmetics = cosmeticLoadout.ToArray()
        };

        BinaryFormatter formatter1 = new BinaryFormatter();
        string path1 = Application.persistentDataPath + "/progress/cosmetics.load";
        if (File.Exists(path1))
        {
            if (File.Exists(path1 + ".bak"))
                System.IO.File.Delete(path1 + ".bak");
            File.Move(path1, path1 + ".bak");
        }
        using (FileStream stream1 = File.Create(path1))
        {
            formatter1.Serialize(stream1, data);
        }
    }

    /// <summary>
    /// Same rotation as SaveCosmetics, for the challenge counters in progress.prog; that file's
    /// last-write date also feeds the daily reset check.
    /// </summary>
    void SaveChallenges()
    {
        BinaryFormatter formatter2 = new BinaryFormatter();
        string path2 = Application.persistentDataPath + "/progress/progress.prog";
        if (File.Exists(path2))
        {
            if (File.Exists(path2 + ".bak"))
                System.IO.File.Delete(path2 + ".bak");
            File.Move(path2, path2 + ".bak");
        }

        using (FileStream stream2 = File.Create(path2))
        {
            formatter2.Serialize(stream2, challengeProgress);
        }
    }

    /// <summary>
    /// Same rotation for the exploration flags in exploration.prog.
    /// </summary>
    void SaveExploration()
    {
        BinaryFormatter formatterExp = new BinaryFormatter();
        string pathExp = Application.persistentDataPath + "/progress/exploration.prog";
        if (File.Exists(pathExp))
        {
            if (File.Exists(pathExp + ".bak"))
                System.IO.File.Delete(pathExp + ".bak");
            File.Move(pathExp, pathExp + ".bak");
        }

        using (FileStream streamExp = File.Create(pathExp))
        {
            formatterExp.Serialize(streamExp, explorationProgress);
        }
    }

    /// <summary>
    /// Does nothing until loading has finished. It creates the progress folder if needed and then
    /// writes each part that is not null.
    /// </summary>
    public void SaveProgress()
    {
        if (!allowProgressSave)
            return;
        if (!System.IO.Directory.Exists(Application.persistentDataPath + "/progress"))
        {
            System.IO.Directory.CreateDirectory(Application.persistentDataPath + "/progress");
        }

        if (cosmeticLoadout != null)
        {
            SaveCosmetics();
        }

        if (challengeProgress != null)
        {
            SaveChallenges();
        }
        if(explorationProgress != null)
        {
            SaveExploration();
        }

        SaveResources();
    }
    /// <summary>
    /// Writes only the stockpile, with the same .bak rotation. It does not create the folder, so it
    /// relies on an earlier SaveProgress or an existing folder.
    /// </summary>
    public void SaveResources()
    {
        if (resourceStockpile != null)
        {
            string path = Application.persistentDataPath + "/progress/stockpile.prog";

            BinaryFormatter formatter = new BinaryFormatter();
            if (File.Exists(path))
            {
                if (File.Exists(path + ".bak"))
                    System.IO.File.Delete(path + ".bak");
                File.Move(path, path + ".bak");
            }

            using (FileStream stream = File.Create(path))
            {
                formatter.Serialize(stream, resourceStockpile);
            }
        }
    }

    /// <summary>
    /// Each of the four files follows one pattern. If the file exists, it is read; on failure the
    /// .bak is tried and then deleted; with no .bak, the in-memory values are kept. Any failure or
    /// missing file sets failedLoad, so everything is rewritten once saving is switched on at the
    /// end.
    /// </summary>
    public void LoadProgress()
    {
        string path = Application.persistentDataPath + "/progress/progress.prog";
        bool failedLoad = false;
        if (File.Exists(path))
        {
            BinaryFormatter formatter = new BinaryFormatter();
            FileStream stream = File.OpenRead(path);
            // Starts as an array of the current length, so if both the file and the backup fail,
            // the copy below writes zeros.
            ChallengeProgress newProgress = new ChallengeProgress { progress = new int[challengeProgress.progress.Length] };
            try
            {
                newProgress = (ChallengeProgress)formatter.Deserialize(stream);
            }
            catch
            {
                path = path + ".bak";
                if (File.Exists(path))
                {
                    Debug.Log("Loading backup progress");
                    stream.Close();
                    stream = File.Open(path, FileMode.Open);
                    try
                    {
                        newProgress = (ChallengeProgress)formatter.Deserialize(stream);
                    }
                    catch
                    {
                        Debug.Log("Backup progress failed");
                    }
                    stream.Close();
                    File.Delete(path);
                }
                else
                {
                    // With no backup, the current object is copied onto itself and stays
                    // unchanged.
                    newProgress = challengeProgress;
                }
                failedLoad = true;
            }

            // Copies only the shorter length, so a save from a different enum size neither throws
            // nor loses the current array size.
            for (int i = 0; i < Mathf.Min(newProgress.progress.Length, challengeProgress.progress.Length); i++)
            {
                challengeProgress.progress[i] = newProgress.progress[i];
            }
            stream.Close();
        }
        else
        {
            failedLoad = true;
        }

        path = Application.persistentDataPath + "/progress/stockpile.prog";
        if (File.Exists(path))
        {
            BinaryFormatter formatter = new BinaryFormatter();
            FileStream stream = File.OpenRead(path);
            ResourceStockpile data = new ResourceStockpile { resources = new int[0] };
            try
            {
                data = (ResourceStockpile)formatter.Deserialize(stream);
            }
            catch
            {
                path = path + ".bak";
                if (File.Exists(path))
                {
                    Debug.Log("Loading backup stockpile");
                    stream.Close();
                    stream = File.Open(path, FileMode.Open);
                    try
                    {
                        data = (ResourceStockpile)formatter.Deserialize(stream);
                    }
                    catch
                    {
                        Debug.Log("Backup stockpile failed");
                    }
                    stream.Close();
                    File.Delete(path);
                }
                else
                {
                    data = resourceStockpile;
                }
                failedLoad = true;
            }

            // A saved array of exactly 40 is read as the older layout indexed by CargoItem value.
            // Each acquireable item is moved to its CargoToIndex slot, and the file is then marked
            // for rewriting in the new layout.
            if (data.resources.Length == 40)
            {
                //old save being converted into new save, translate resources using equality rules
                Debug.Log("Converting old stockpile");
                for (int i = 0; i < 40; i++)
                {
                    //only values in the enum CargoItem below 51 are available
                    //magnesite, gunpoweder were not acquireable in the old system
                    if ((i < 51) && CargoParcel.allCargoDatas.acquireableCargos.Contains((CargoParcel.CargoItem)i))
                    {
                        resourceStockpile.resources[(int)((CargoParcel.CargoItem)i).CargoToIndex()] = data.resources[i];
                    }
                }

                failedLoad = true; //save new data for new var order
            }
            else
            {
                //only copy over as much data as was saved to file
                for (int i = 0; i < data.resources.Length; i++)
                {
                    resourceStockpile.resources[i] = data.resources[i];
                }
            }
            stream.Close();
        }
        else
        {
            failedLoad = true;
        }
        path = Application.persistentDataPath + "/progress/exploration.prog";
        if (File.Exists(path))
        {
            BinaryFormatter formatter = new BinaryFormatter();
            FileStream stream = File.OpenRead(path);
            ExplorationProgress data = new ExplorationProgress { mapsToExplore = new MapToExplore[0] };
            try
            {
                data = (ExplorationProgress)formatter.Deserialize(stream);
            }
            catch
            {
                path = path + ".bak";
                if (File.Exists(path))
                {
                    Debug.Log("Loading backup exploration progress");
                    stream.Close();
                    stream = File.Open(path, FileMode.Open);
                    try
                    {
                        data = (ExplorationProgress)formatter.Deserialize(stream);
                    }
                    catch
                    {
                        Debug.Log("Backup exploration progress failed");
                    }
                    stream.Close();
                    File.Delete(path);
                }
                else
                {
                    data = explorationProgress;
                }
                failedLoad = true;
            }
            //transfer data
            for(int i = 0; i < data.mapsToExplore.Length; i++)
            {
                explorationProgress.mapsToExplore[i].mapDiscovered = data.mapsToExplore[i].mapDiscovered;
                for (int j = 0, end = Mathf.Min(data.mapsToExplore[i].resourceDiscorvered.Length, explorationProgress.mapsToExplore[i].resourceDiscorvered.Length); j < end; j++)
                {
                    explorationProgress.mapsToExplore[i].resourceDiscorvered[j] = data.mapsToExplore[i].resourceDiscorvered[j];
                }
            }
            stream.Close();
        }
        else
        {
            failedLoad = true;
        }
        path = Application.persistentDataPath + "/progress/cosmetics.load";
        if (File.Exists(path))
        {
            // The loadout is replaced only when a cosmetics file exists; without one, the loadout
            // built so far is kept.
            cosmeticLoadout = new HashSet<QuestManager.Cosmetic>();
            BinaryFormatter formatter = new BinaryFormatter();
            FileStream stream = File.OpenRead(path);
            SavableCosmeticLoadout data = new SavableCosmeticLoadout { cosmetics = new Cosmetic[0] };
            try
            {
                data = (SavableCosmeticLoadout)formatter.Deserialize(stream);
            }
            catch
            {
                path = path + ".bak";
                if (File.Exists(path))
                {
                    Debug.Log("Loading backup cosmetic loadout");
                    stream.Close();
                    stream = File.Open(path, FileMode.Open);
                    try
                    {
                        data = (SavableCosmeticLoadout)formatter.Deserialize(stream);
                    }
                    catch
                    {
                        Debug.Log("Backup cosmetic loadout failed");
                    }
                    stream.Close();
                    File.Delete(path);
                }
                else
                {
                    // With no backup, the current loadout is copied back into it, which leaves it
                    // unchanged.
                    data = new SavableCosmeticLoadout { cosmetics = cosmeticLoadout.ToArray() };
                }
                failedLoad = true;
            }
            for (int i = 0; i < data.cosmetics.Length; i++)
            {
                cosmeticLoadout.Add(data.cosmetics[i]);
            }
            stream.Close();
        }
        else
        {
            failedLoad = true;
        }
        // Must be set before the SaveProgress call below, or that call would return at once.
        allowProgressSave = true;
        if (failedLoad)
        {
            SaveProgress();
        }
    }

    /// <summary>
    /// Adds up part costs for every object id into stockpile-indexed slots. The cost deduction
    /// applies only if no part is forts-only, and the multiplier is at least 1. Example: cost 120,
    /// deduction 20, multiplier 2 gives 200; with 150 in stock, chat shows "Missing 50". Nothing is
    /// spent here.
    /// </summary>
    public bool CanAffordShip(SaveData3 ship)
    {
        bool issues = false;
        int[] partCosts = new int[CargoParcel.allCargoDatas.acquireableCargoCount];
        bool fortOnly = false;
        foreach (int i in ship.objID)
        {
            cubeProps tempProps = buildPrefabs.bpf.prefabs[i].GetComponent<cubeProps>();
            if (tempProps.fortsOnly)
                fortOnly = true;
            tempProps.partCost.AddToTotal(partCosts);
        }
        //output the ship cost in MISSING ...
        for (int i = 0; i < partCosts.Length; i++)
        {
            CargoParcel.CargoItem c = i.TransformIndexToCargo();
            if (!fortOnly)
                partCosts[i] = Mathf.Clamp(partCosts[i] - buildPrefabs.bpf.GetCostDeduction((int)c), 0, int.MaxValue);
            partCosts[i] *= Mathf.Clamp(shipCostMultiplier, 1, int.MaxValue);

            if (((partCosts[i]) - resourceStockpile.resources[i]) > 0) //if missing some
            {
                issues = true;
                ChatManager.chatManager.AddMessage("Missing " + (partCosts[i] - resourceStockpile.resources[i]).ToString() + " " + CargoParcel.GetCargoName((int)c), null, Color.red);
            }
        }
        if (issues)
        {
            ChatManager.chatManager.AddMessage("Insufficient resources to build this ship", null, Color.red);
        }
        return !issues;
    }

    /// <summary>
    /// Scales the caller's array in place, so afterwards it holds the multiplied cost. Each
    /// shortfall is posted to chat, with no closing summary line.
    /// </summary>
    public bool CanAffordShip(int[] cost)
    {
        bool issues = false;
        for (int i = 0; i < cost.Length; i++)
        {
            cost[i] = cost[i] * Mathf.Clamp(shipCostMultiplier, 1, int.MaxValue);
            if ((cost[i] - resourceStockpile.resources[i]) > 0) //if missing some
            {
                issues = true;
                var c = ((CargoParcel.CargoItem)i.TransformIndexToCargo()); //correct for non uniform indexing
                ChatManager.chatManager.AddMessage("Missing " + (cost[i] - resourceStockpile.resources[i]).ToString() + " " + CargoParcel.GetCargoName((int)c), null, Color.red);
            }
        }
        return !issues;
    }

    /// <summary>
    /// Uses the same unboxing as ExpenseResearch; a parcel worth 5 units at cost 3 needs 15.
    /// Missing amounts reach chat only when notifyMissing is true.
    /// </summary>
    public bool CanAffordParcelCost(cubeProps.ResourceCost[] rcs, bool notifyMissing = false)
    {
        bool issues = false;
        int[] cost = new int[CargoParcel.allCargoDatas.acquireableCargoCount];
        foreach (cubeProps.ResourceCost rc in rcs)
        {
            int cargoType;

            int num = buildPrefabs.bpf.UnboxParcel(rc.resource, out cargoType);

            cost[cargoType.CargoToIndex()] += rc.cost * num;
        }

        for (int i = 0; i < cost.Length; i++)
        {
            if (cost[i] > (resourceStockpile.resources[i]))
            {
                issues = true;
                if (notifyMissing)
                {
                    var c = ((CargoParcel.CargoItem)i.TransformIndexToCargo()); //correct for non uniform indexing
                    ChatManager.chatManager.AddMessage("Missing " + (cost[i] - resourceStockpile.resources[i]).ToString() + " " + CargoParcel.GetCargoName((int)c), null, Color.red);
                }
            }
        }
        return !issues;
    }

    /// <summary>
    /// none counts as complete and unachievable never does. Otherwise the counter is compared with
    /// the goal, so a goal of 0 is complete from the start.
    /// </summary>
    public bool IsChallengeComplete(Challenge c)
    {
        if (c == Challenge.none)
            return true;
        return (challengeProgress.progress[(int)c] >= challengeDatum[(int)c].goal) && c != Challenge.unachievable;
    }

    /// <summary>
    /// Unlocked when the cosmetic's unlock challenge is none or complete.
    /// </summary>
    public bool IsCosmeticUnlocked(Cosmetic c)
    {
        return (cosmeticData[(int)c].challengeToUnlock == Challenge.none || IsChallengeComplete(cosmeticData[(int)c].challengeToUnlock));
    }

    /// <summary>
    /// A locked cosmetic is only previewed: the real loadout is left as it is and the method
    /// returns early. An unlocked one replaces every member of its group in cosmeticLoadout and
    /// redraws the group. Either way, the new marker is cleared.
    /// </summary>
    public void EquipCosmetic(int c)
    {
        Cosmetic cos = (Cosmetic)c;

        testDummy.ApplyDefaultState();

        if (newCosmetics[c])
        {
            newCosmetics[c] = false;
        }

        // A locked cosmetic shows its unlock challenge's name and description instead of its own
        // text.
        cosmeticDescription.text = (IsCosmeticUnlocked(cos)) ?
            cosmeticData[c].description :
            challengeDatum[(int)cosmeticData[c].challengeToUnlock].name + ": " +
                challengeDatum[(int)cosmeticData[c].challengeToUnlock].description;

        if (!IsCosmeticUnlocked(cos))
        {
            // For ship palette groups, the palette is first repainted from the real loadout so any
            // earlier preview color is undone, then the locked color is applied on top.
            if(visibleGroup == 14 || visibleGroup == 13 || visibleGroup == 15 || visibleGroup == 17)
            {
                ApplyHangarPaletteSwap();
                ApplySingleShipPaletteChange(cos);
            }
            else
            {
                // Other groups preview on a copy of the loadout with the cosmetic's group swapped
                // out, and the dummy is drawn from that copy.
                var prospective = new HashSet<Cosmetic>(cosmeticLoadout);
                //if cosmetic is in a group. replace the full group
                foreach (CosmeticGroup g in cosmeticGroups)
                {
                    if (g.cosmetics.Contains(cos))
                    {
                        foreach (var cos2remove in g.cosmetics)
                        {
                            prospective.Remove(cos2remove);
                        }
                        break;
                    }
                }
                prospective.Add(cos);
                testDummy.ConfigureCosmetics(prospective, 1);
            }
            ShowGroupPreviewObject(visibleGroup);
            return;
        }
        

        //if cosmetic is in a group. replace the full group
        foreach (CosmeticGroup g in cosmeticGroups)
        {
            if (g.cosmetics.Contains(cos))
            {
                foreach (var cos2remove in g.cosmetics)
                {
                    cosmeticLoadout.Remove(cos2remove);
                }
            }
        }

        // Palette colors are written at once for these groups; the dummy is redrawn from the
        // loadout by ShowCosmeticGroup below.
        if(visibleGroup == 14 || visibleGroup == 13 || visibleGroup == 15 || visibleGroup == 17 || visibleGroup == 18 || visibleGroup == 19)
        {
            ApplySingleShipPaletteChange(cos);
        }

        cosmeticLoadout.Add(cos);
        ShowCosmeticGroup(visibleGroup);
    }

    public ColorSwap[] colorSwapOptions;

    /// <summary>
    /// Writes every swap whose cosmetic matches into the diffuse or specular copy, then Apply
    /// uploads both textures so the change shows.
    /// </summary>
    void ApplySingleShipPaletteChange(Cosmetic cos2Eq)
    {
        foreach (ColorSwap cs in this.colorSwapOptions)
        {
            if (cs.requiredCosmetic == cos2Eq)
            {
                if (cs.targetTexture == QuestManager.ColorSwap.TargetTexture.diffuse)
                {
                    shipColorPalette.SetPixel(cs.palleteLocation.x / 4, cs.palleteLocation.y / 4, cs.newColor);
                }
                else if(cs.targetTexture == QuestManager.ColorSwap.TargetTexture.specular)
                {
                    shipSpecularPalette.SetPixel(cs.palleteLocation.x / 4, cs.palleteLocation.y / 4, cs.newColor);
                }
            }
        }
        shipColorPalette.Apply();
        shipSpecularPalette.Apply();
    }
    /// <summary>
    /// Writes every swap whose cosmetic is in the loadout. When two swaps hit the same pixel, the
    /// later one in colorSwapOptions wins.
    /// </summary>
    void ApplyHangarPaletteSwap()
    {
        foreach (ColorSwap cs in this.colorSwapOptions)
        {
            if (cosmeticLoadout.Contains(cs.requiredCosmetic))
            {
                if (cs.targetTexture == QuestManager.ColorSwap.TargetTexture.diffuse)
                {
                    shipColorPalette.SetPixel(cs.palleteLocation.x / 4, cs.palleteLocation.y / 4, cs.newColor);
                }
                else if (cs.targetTexture == QuestManager.ColorSwap.TargetTexture.specular)
                {
                    shipSpecularPalette.SetPixel(cs.palleteLocation.x / 4, cs.palleteLocation.y / 4, cs.newColor);
                }
            }
        }
        shipColorPalette.Apply();
        shipSpecularPalette.Apply();
    }

    /// <summary>
    /// Rebuilds the entry list for group g and raises the group's tool. Secret locked cosmetics are
    /// hidden and locked names turn red. The dummy is redrawn from the real loadout, which undoes
    /// any locked preview. When several group members are equipped, the last one sets the
    /// description.
    /// </summary>
    public void ShowCosmeticGroup(int g)
    {
        visibleGroup = g;
        for (int i = 0; i < cosmeticEntries.Count; i++)
        {
            if (cosmeticEntries[i])
                Destroy(cosmeticEntries[i].gameObject);
        }

        GameObject toBasePosition = null;

        for (int i = 0; i < testDummy.tools.Length; i++)
        {
            if (i == (int)cosmeticGroups[g].toolToShow)
            {
                testDummy.tools[i].transform.position = dummySwivel.position + (Vector3.up) * testDummy.bump[i];
                toBasePosition = testDummy.tools[i];
            }
            else
            {
                testDummy.tools[i].transform.position = dummySwivel.position + (Vector3.down) * 10;
            }
        }
        foreach (Cosmetic c in cosmeticGroups[g].cosmetics)
        {
            if (cosmeticData[(int)c].secret && !IsCosmeticUnlocked(c))
                continue;


            ChallengeEntry entry = Instantiate(cosmeticEntryProto.gameObject, cosmeticEntryProto.transform.parent).GetComponent<ChallengeEntry>();
            entry.gameObject.SetActive(true);
            cosmeticEntries.Add(entry);

            entry.challengeName.text = cosmeticData[(int)c].name;
            entry.challengeIndex = (int)c;
            // The new marker shows only for cosmetics that are unlocked, even if one was flagged
            // when its state changed.
            entry.newText.gameObject.SetActive((newCosmetics[(int)c]) && IsCosmeticUnlocked(c));

            entry.challengeName.color = (IsCosmeticUnlocked(c)) ? entry.challengeName.color : Color.red;

            if (cosmeticLoadout.Contains(c))
            {
                entry.border.SetActive(true);
                cosmeticDescription.text = (IsCosmeticUnlocked(c)) ?
                    cosmeticData[(int)c].description :
                    challengeDatum[(int)cosmeticData[(int)c].challengeToUnlock].name + ": " +
                        challengeDatum[(int)cosmeticData[(int)c].challengeToUnlock].description;
            }
        }

        testDummy.ApplyDefaultState();
        testDummy.ConfigureCosmetics(cosmeticLoadout, 0);

        // Makes sure the raised tool is active, since it may have been hidden.
        if (toBasePosition && !toBasePosition.activeSelf)
        {
            toBasePosition.SetActive(true);
        }

        cosmeticEntryProto.gameObject.SetActive(false);
    }

    /// <summary>
    /// Raises the group's tool and parks the rest, the same way ShowCosmeticGroup does, without
    /// rebuilding the entries or redrawing the dummy.
    /// </summary>
    void ShowGroupPreviewObject(int g)
    {
        GameObject previewedObject = null;
        for (int i = 0; i < testDummy.tools.Length; i++)
        {
            if (i == (int)cosmeticGroups[g].toolToShow)
            {
                testDummy.tools[i].transform.position = dummySwivel.position + (Vector3.up) * testDummy.bump[i];
                previewedObject = testDummy.tools[i];
            }
            else
            {
                testDummy.tools[i].transform.position = dummySwivel.position + (Vector3.down) * 10;
            }
        }

        if (previewedObject && !previewedObject.activeSelf)
        {
            previewedObject.SetActive(true);
        }
    }

    /// <summary>
    /// True if any quest has all stages complete and its completionChallenge not complete. A quest
    /// whose completionChallenge is none always counts as claimed.
    /// </summary>
    public bool AnyClaimableQuests()
    {
        foreach (var nQuest in allQuests)
        {
            if (IsQuestComplete(nQuest) && !IsChallengeComplete(nQuest.completionChallenge))
                return true;
        }
        return false;
    }

    public void OpenGuide(string s)
    {
        tutorialMenu.GetComponent<TutorialDisplay>().LoadTutorial(s);

    }


    /// <summary>
    /// Saves on quit, but only after loading has finished.
    /// </summary>
    public void OnApplicationQuit()
    {
        if (allowProgressSave)
            SaveProgress();
    }

    /// <summary>
    /// Only the instance that loaded, and so made the palette copies, frees them and points the
    /// shared material back at the base textures. A copy destroyed in Awake never set
    /// allowProgressSave and skips this.
    /// </summary>
    public void OnDestroy()
    {
        if (allowProgressSave)
        {
            Destroy(shipColorPalette);
            shipCosmeticPreviewMaterial.mainTexture = shipColorPaletteBase;

            Destroy(shipSpecularPalette);
            shipCosmeticPreviewMaterial.SetTexture("_SpecularTex", shipSpecularPaletteBase);
        }
    }
}
