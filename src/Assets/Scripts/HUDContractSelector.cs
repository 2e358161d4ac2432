/*
 * Runs the HUD panel that lists what a player can do at a world location: contracts, resupply
 * actions, redeploy regions, initial spawn regions and deathmatch team tabs. Each Open method
 * records a mode code in lastOpenReason and usually the provider and its transform. It then
 * destroys the entries it created earlier, shows or hides the fixed action buttons, sets the
 * header and explanation text, and fills the list by instantiating prototypes or generic tabs into
 * the list container. Redeploy and spawn lists are built only after the spawn-mask reply arrives,
 * and the callback checks the mode code so that a late reply adds nothing. The action handlers
 * check conditions on the client, post a red chat message on the first failure and otherwise send
 * a command, often using the stored anchor or provider.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class HUDContractSelector : MonoBehaviour {
   [SerializeField]
   private GameObject contractDisplayProto;
   [SerializeField]
   private GameObject redployDisplayProto;
   [SerializeField]
   private GameObject extractionButton;
   [SerializeField]
   private GameObject extractOnlyShipButton;

   [SerializeField]
   private GameObject scrapRefillButton;
   [SerializeField]
   private GameObject repairButton;
   [SerializeField]
   private GameObject toolRefillButton;
   [SerializeField]
   private GameObject extractCargoButton;
   [SerializeField]
   private GameObject changeShipButton;
   [SerializeField]
   private GameObject abandonShipButton;

   [SerializeField]
   private GameObject abandonContractsButton;
   [SerializeField]
   private GameObject enemyIntelButton;
   [SerializeField]
   private GameObject refreshButton;
   
   [SerializeField]
   private Text headerText;
   [SerializeField]
   private Text explanationText;
   [SerializeField]
   private ScrollRect scrollRect;

   /// <summary>
   /// Holds generic tabs added through AddButton and the entries from initial spawn selection; only
   /// FullClear destroys them.
   /// </summary>
   private List<GameObject> createdSelectors = new();
   /// <summary>
   /// Holds contract entries and redeploy-region entries. ClearContracts destroys only this list,
   /// so UpdateContracts can rebuild contracts while tabs in createdSelectors stay in place.
   /// </summary>
   private List<GameObject> createdContracts = new();

   /// <summary>
   /// Mode codes as set below: 0 contract, factory, bunker and listening post menus; 1 resupply; 2
   /// redeploy; 3 initial spawn; 4 deathmatch; -1 before any open. Refresh acts only on 2, 3 and 4,
   /// and the populate callbacks compare against 2 and 3. OpenGeneric leaves it unchanged.
   /// </summary>
   private int lastOpenReason = -1;
   /// <summary>
   /// Transform of the provider whose menu was last opened; extraction proximity checks and
   /// resupply requests are aimed at it. Spawn selection, deathmatch and generic opens do not set
   /// it, so it keeps the earlier value.
   /// </summary>
   private Transform lastActivatedWorldAnchor = null;
   
   //if not nil, the player has the option to deploy to a respawnable ship (navigator) or their flying machine (other)
   //the selected spawn location
   public bool openedToSelectInitialSpawn = false;

   /// <summary>
   /// Read by Refresh to reopen the redeploy list, and by ExtractCargoHere for the provider's cell
   /// location and saved index; OnDisable sets it back to null.
   /// </summary>
   private ContractProvider lastProvider;

   /// <summary>
   /// Scrolls the list back to its left end each time the panel is enabled.
   /// </summary>
   private void OnEnable(){
      scrollRect.horizontalNormalizedPosition = 0;
   }

   [SerializeField]
   GameObject genericUITabPrefab;
   [SerializeField]
   GameObject mapHUD;
   [SerializeField]
   GameObject deployPointHUD;

   [SerializeField]
   TMPro.TextMeshProUGUI deployPointText;

   /// <summary>
   /// Destroys every created entry in both lists and empties them; each Open method calls this
   /// before it adds new entries.
   /// </summary>
   void FullClear()
   {
       foreach (GameObject go in createdSelectors)
           Destroy(go);
       createdSelectors.Clear();
       foreach (GameObject go in createdContracts)
           Destroy(go);
       createdContracts.Clear();
   }
   /// <summary>
   /// Destroys only contract and redeploy entries, leaving generic tabs such as the Rebuild tab
   /// untouched.
   /// </summary>
   void ClearContracts()
   {
       foreach (GameObject go in createdContracts)
           Destroy(go);
       createdContracts.Clear();
   }

   /// <summary>
   /// Shows the map sub-panel and hides the deploy-point panel; each non-deathmatch open goes back
   /// to this.
   /// </summary>
   public void MapMode()
   {
       mapHUD.SetActive(true);
       deployPointHUD.SetActive(false);
   }
   /// <summary>
   /// Swaps to the deploy-point panel and shows the given status text; only the deathmatch menu
   /// uses it.
   /// </summary>
   public void DeployPointMode(string text)
   {
        mapHUD.SetActive(false);
        deployPointHUD.SetActive(true);
        deployPointText.text = text;
   }

   /// <summary>
   /// Sets code 4 first so that Refresh re-sends the deathmatch state request. CloseEverything
   /// hides every action button, then the change-ship button is shown again.
   /// </summary>
   public void OpenForDeathmatch()
   {
        lastOpenReason = 4;
        CloseEverything();

        changeShipButton.SetActive(true);
        // The text stays in the deploy-point panel; the state request goes out on the next line.
        DeployPointMode("Retreiving battle state...");
        playercontrol.localPC.cmds.CmdRequestDeathmatchState();

        refreshButton.SetActive(true);
        headerText.text = "Duelmaster";
        explanationText.text = "Select a team to join. Battles launch when both sides have captains.";

        GenericSelector gs = UnityEngine.Object.Instantiate<GameObject>(genericUITabPrefab).GetComponent<GenericSelector>();
        gs.mainText.text = "<size=41>Join Team 1</size>\n<size=32></size>\n<align=\"left\">Join Team 1 for the next battle. The battle will begin shortly after both teams have captains.\n\nYour crew will be automatically extracted when the match begins.\n\nDestroy the engines of all enemy ships to win. Battles last up to 15 minutes. If neither team is destroyed, the team with the most points pins. Gain points by controlling a ship within 200m of the capture point uncontested.\n\nShips have no cost.</align>";
        gs.buttonText.text = "Join";
        // Team indices are zero-based: the "Team 1" tab asks for team 0 and the "Team 2" tab for
        // team 1.
        gs.acceptButton.onClick.AddListener(() => { playercontrol.localPC.cmds.CmdRequestDeathmatchTeam(0); });
        // Each tab gets a second listener that asks for the deathmatch state again, added after
        // the action listener.
        gs.acceptButton.onClick.AddListener(() => { playercontrol.localPC.cmds.CmdRequestDeathmatchState(); });
        AddButton(gs.gameObject);

        gs = UnityEngine.Object.Instantiate<GameObject>(genericUITabPrefab).GetComponent<GenericSelector>();
        gs.mainText.text = "<size=41>Join Team 2</size>\n<size=32></size>\n<align=\"left\">Join Team 2 for the next battle. The battle will begin shortly after both teams have captains.\n\nYour crew will be automatically extracted when the match begins.\n\nDestroy the engines of all enemy ships to win. Battles last up to 15 minutes. If neither team is destroyed, the team with the most points pins. Gain points by controlling a ship within 200m of the capture point uncontested.\n\nShips have no cost.</align>";
        gs.buttonText.text = "Join";
        gs.acceptButton.onClick.AddListener(() => { playercontrol.localPC.cmds.CmdRequestDeathmatchTeam(1); });
        gs.acceptButton.onClick.AddListener(() => { playercontrol.localPC.cmds.CmdRequestDeathmatchState(); });
        AddButton(gs.gameObject);

        gs = UnityEngine.Object.Instantiate<GameObject>(genericUITabPrefab).GetComponent<GenericSelector>();
        gs.mainText.text = "<size=41>Ready Up</size>\n<size=32></size>\n<align=\"left\">Set your crew to ready. If all crews ready, the match will start immediately.</align>";
        gs.buttonText.text = "Ready";
        gs.acceptButton.onClick.AddListener(() => { playercontrol.localPC.cmds.CmdReadyDMTeam(true); });
        gs.acceptButton.onClick.AddListener(() => { playercontrol.localPC.cmds.CmdRequestDeathmatchState(); });
        AddButton(gs.gameObject);

        gs = UnityEngine.Object.Instantiate<GameObject>(genericUITabPrefab).GetComponent<GenericSelector>();
        gs.mainText.text = "<size=41>Leave Team</size>\n<size=32></size>\n<align=\"left\">Leave the team you joined.</align>";
        gs.buttonText.text = "Leave";
        gs.acceptButton.onClick.AddListener(() => { playercontrol.localPC.cmds.CmdLeaveDeathmatchTeam(); });
        gs.acceptButton.onClick.AddListener(() => { playercontrol.localPC.cmds.CmdRequestDeathmatchState(); });
        AddButton(gs.gameObject);
    }

   /// <summary>
   /// Lists the provider's contracts with no faction check, unlike UpdateContracts, and hides every
   /// action button.
   /// </summary>
   public void OpenForProvider(ContractProvider cp)
   {
        lastOpenReason = 0;
        lastProvider = cp;
        openedToSelectInitialSpawn = false;
        FullClear();

        MapMode();

        refreshButton.SetActive(false);

        extractionButton.SetActive(false);
        scrapRefillButton.SetActive(false);
        toolRefillButton.SetActive(false);
        repairButton.SetActive(false);
        extractCargoButton.SetActive(false);
        abandonShipButton.SetActive(false);
        changeShipButton.SetActive(false);
        abandonContractsButton.SetActive(false);
        enemyIntelButton.SetActive(false);
        lastActivatedWorldAnchor = cp.transform;

        headerText.text = "Available Contracts";
        explanationText.text = "Browse and accept contracts. Completing contracts provides their listed reward.";

        // Starts at -1 and is incremented for every slot, including null or unavailable ones, so
        // storedInProviderSlot matches the position in cp.availableContracts. For slots [null, A,
        // B unavailable, C], A gets 1 and C gets 3.
        int index = -1;
        foreach (ContractProvider.AvailableContract ac in cp.availableContracts)
        {
            index++;
            if (ac != null && ac.IsAvailable())
            {
                // Each clone goes under the prototype's parent so that it joins the same list; it
                // is activated explicitly below.
                ContractSelector sel = Instantiate(contractDisplayProto, contractDisplayProto.transform.parent).GetComponent<ContractSelector>();
                sel.providerLocation = cp.transform;
                sel.storedInProviderSlot = index;
                sel.provider = cp;
                sel.Configure(ac.contractData);
                sel.hideOnSelect = ac.hideOnSelect;
                sel.gameObject.SetActive(true);
                createdContracts.Add(sel.gameObject);
            }
        }
   }

   /// <summary>
   /// Builds the faction factory menu, which lists no contracts here. isFriendly only changes the
   /// explanation text. isFriendlyRepair controls the three resupply buttons and the Rebuild tab.
   /// </summary>
   public void OpenFactionFactoryMenu(ContractProvider cp)
   {
        lastOpenReason = 0;
        lastProvider = cp;
        openedToSelectInitialSpawn = false;
        FullClear();

        MapMode();

        // True only for a player with clanId above 0, when the cell has no main influencer or is
        // influenced by the player's clan, or when that clan controls no factories. Example: clan
        // 3 in a cell influenced by faction 5, with 0 factories, gives true.
        bool isFriendly = false;
        if (playercontrol.localPC && playercontrol.localPC.hpModule.clanId > 0)
        {
            if (cp.cd.mainInfluencer == null || cp.cd.mainInfluencer.factionID == playercontrol.localPC.hpModule.clanId)
                isFriendly = true;
            if (GMData.GMDataScript.GetClanData(playercontrol.localPC.hpModule.clanId).factoriesControlled < 1)
                isFriendly = true;
        }
        // Unlike isFriendly, a player with clanId 0 counts as friendly here; any other clan needs
        // no influencer or a matching one, with no factory exception. In the clan 3, faction 5
        // example this stays false.
        bool isFriendlyRepair = false;
        if (playercontrol.localPC)
        {
            if (playercontrol.localPC.hpModule.clanId == 0)
                isFriendlyRepair = true;
            else
            {
                if (cp.cd.mainInfluencer == null || cp.cd.mainInfluencer.factionID == playercontrol.localPC.hpModule.clanId)
                    isFriendlyRepair = true;
            }
        }

        refreshButton.SetActive(false);

        extractionButton.SetActive(false);
        scrapRefillButton.SetActive(isFriendlyRepair);
        toolRefillButton.SetActive(isFriendlyRepair);
        repairButton.SetActive(isFriendlyRepair);
        extractCargoButton.SetActive(false);
        abandonShipButton.SetActive(false);
        changeShipButton.SetActive(false);
        abandonContractsButton.SetActive(false);
        enemyIntelButton.SetActive(false);
        lastActivatedWorldAnchor = cp.transform;

        headerText.text = "Faction Factory";

        if (isFriendlyRepair)
        {
            GenericSelector gs = UnityEngine.Object.Instantiate<GameObject>(genericUITabPrefab).GetComponent<GenericSelector>();
            gs.mainText.text = "<size=41>Rebuild Ship</size>\n<size=32></size>\n<size=36>Cost</size>\n10 Gold\nDestroyed Part Cost\n\n<size=36>Description</size>\n<align=\"left\">Restore all destroyed parts on the ship. Dragoons will not be replaced. A ship cannot be operated while undergoing repairs.\n\nRecently damaged ships cannot be rebuilt.</align>";
            gs.buttonText.text = "Rebuild";
            // The tab sends the rebuild request straight to the provider's transform and does not
            // run the 10-gold check in RebuildHere.
            gs.acceptButton.onClick.AddListener(() => { ResupplyStation.ClientTryRequestingRebuild(cp.transform); });
            AddButton(gs.gameObject);
        }

        if (isFriendly)
            explanationText.text = "Browse and accept contracts. Completing contracts provides their listed reward.";
        else
            explanationText.text = "This territroy must be controlled by your faction or unoccupied to accept contracts.";
   }
   /// <summary>
   /// Uses the same friendliness rule as the factory menu, but it only picks the explanation text;
   /// every action button stays hidden and no tabs are added.
   /// </summary>
   public void OpenFactionBunkerMenu(ContractProvider cp)
   {
        lastOpenReason = 0;
        lastProvider = cp;
        openedToSelectInitialSpawn = false;
        FullClear();

        MapMode();

        refreshButton.SetActive(false);

        extractionButton.SetActive(false);
        scrapRefillButton.SetActive(false);
        toolRefillButton.SetActive(false);
        repairButton.SetActive(false);
        extractCargoButton.SetActive(false);
        abandonShipButton.SetActive(false);
        changeShipButton.SetActive(false);
        abandonContractsButton.SetActive(false);
        enemyIntelButton.SetActive(false);
        lastActivatedWorldAnchor = cp.transform;

        headerText.text = "Faction Bunker";

        bool isFriendly = false;
        if (playercontrol.localPC && playercontrol.localPC.hpModule.clanId > 0)
        {
            if (cp.cd.mainInfluencer == null || cp.cd.mainInfluencer.factionID == playercontrol.localPC.hpModule.clanId)
                isFriendly = true;
            if (GMData.GMDataScript.GetClanData(playercontrol.localPC.hpModule.clanId).factoriesControlled < 1)
                isFriendly = true;
        }

        if (isFriendly)
            explanationText.text = "Browse and accept contracts. Completing contracts provides their listed reward.";
        else
            explanationText.text = "This territroy must be controlled by your faction or unoccupied to accept contracts.";
   }
   /// <summary>
   /// Listening post menu with the strictest rule.
   /// </summary>
   public void OpenListeningPostMenu(ContractProvider cp)
   {
        lastOpenReason = 0;
        lastProvider = cp;
        openedToSelectInitialSpawn = false;
        FullClear();

        MapMode();

        // Requires a main influencer from the player's own clan. An unoccupied cell or a clan with
        // no factories does not count here.
        bool isFriendly = false;
        if (playercontrol.localPC && playercontrol.localPC.hpModule.clanId > 0 && cp.cd.mainInfluencer != null && cp.cd.mainInfluencer.factionID == playercontrol.localPC.hpModule.clanId)
            isFriendly = true;

        refreshButton.SetActive(false);

        extractionButton.SetActive(false);
        scrapRefillButton.SetActive(false);
        toolRefillButton.SetActive(false);
        repairButton.SetActive(false);
        extractCargoButton.SetActive(false);
        abandonShipButton.SetActive(false);
        changeShipButton.SetActive(false);
        abandonContractsButton.SetActive(false);
        // The enemy intel button is the only action offered, and only when the player's clan holds
        // the cell.
        enemyIntelButton.SetActive(isFriendly);
        lastActivatedWorldAnchor = cp.transform;

        headerText.text = "Listening Post";

        if (isFriendly)
            explanationText.text = "Browse and accept contracts. Completing contracts provides their listed reward.";
        else
            explanationText.text = "This territroy must be controlled by your faction to accept contracts.";
   }

    /// <summary>
    /// Rebuilds only the contract entries for a provider without touching tabs or buttons.
    /// </summary>
    public void UpdateContracts(ContractProvider cp)
    {
        ClearContracts();
        // Starts true for providers that are not faction providers, so they always list their
        // contracts. Faction providers need the same clan rule as the factory menu; if that fails,
        // the list stays empty.
        bool isFriendly = !cp.factionProvider;
        if (playercontrol.localPC && playercontrol.localPC.hpModule.clanId > 0)
        {
            if (cp.cd.mainInfluencer == null || cp.cd.mainInfluencer.factionID == playercontrol.localPC.hpModule.clanId)
                isFriendly = true;
            if (GMData.GMDataScript.GetClanData(playercontrol.localPC.hpModule.clanId).factoriesControlled < 1)
                isFriendly = true;
        }


        if (isFriendly)
        {
            // Slot numbering works the same way as in OpenForProvider: null and unavailable slots
            // still advance the index.
            int index = -1;
            foreach (ContractProvider.AvailableContract ac in cp.availableContracts)
            {
                index++;
                if (ac != null && ac.IsAvailable())
                {
                    ContractSelector sel = Instantiate(contractDisplayProto, contractDisplayProto.transform.parent).GetComponent<ContractSelector>();
                    sel.providerLocation = cp.transform;
                    sel.storedInProviderSlot = index;
                    sel.provider = cp;
                    sel.Configure(ac.contractData);
                    sel.hideOnSelect = ac.hideOnSelect;
                    sel.gameObject.SetActive(true);
                    createdContracts.Add(sel.gameObject);
                }
            }
        }
    }

   /// <summary>
   /// Scrap, tool, repair and abandon-contract buttons are always shown here; extraction, cargo
   /// extraction, abandon ship and change ship appear only when the provider offers extraction.
   /// </summary>
   public void OpenForResupply(ContractProvider cp)
   {
        lastOpenReason = 1;
        lastProvider = cp;
        openedToSelectInitialSpawn = false;
        FullClear();

        MapMode();

        refreshButton.SetActive(false);

        extractionButton.SetActive(cp.providesExtraction);
        scrapRefillButton.SetActive(true);
        toolRefillButton.SetActive(true);
        repairButton.SetActive(true);
        extractCargoButton.SetActive(cp.providesExtraction);
        abandonShipButton.SetActive(cp.providesExtraction);
        changeShipButton.SetActive(cp.providesExtraction);
        abandonContractsButton.SetActive(true);
        enemyIntelButton.SetActive(false);

        lastActivatedWorldAnchor = cp.transform;

        headerText.text = "Resupply Options";
        explanationText.text = "Select a resupply option.";
   }

   /// <summary>
   /// Sets code 2 and the provider, shows the fixed redeploy buttons and asks for the spawn mask.
   /// The region list is built in the reply callback, which captures cp.
   /// </summary>
   public void OpenForRedeploy(ContractProvider cp)
   {
        lastOpenReason = 2;
        lastProvider = cp;
        openedToSelectInitialSpawn = false;
        FullClear();

        MapMode();

        refreshButton.SetActive(true);

        extractionButton.SetActive(true);
        scrapRefillButton.SetActive(false);
        toolRefillButton.SetActive(false);
        repairButton.SetActive(false);
        extractCargoButton.SetActive(false);
        abandonShipButton.SetActive(true);
        changeShipButton.SetActive(true);
        abandonContractsButton.SetActive(false);
        enemyIntelButton.SetActive(false);

        lastActivatedWorldAnchor = cp.transform;

        headerText.text = "Deployment Options";
        explanationText.text = "Select a region to redeploy. Redeploying completes your expedition and starts a new one.";
      
        playercontrol.localPC.cmds.RequestSpawnMask(
         new commands.GotSpawnMaskEvent(
            () => {
               PopulateForRedeploy(cp);
            }
         )
      );
   }

   /// <summary>
   /// Builds one entry per available region that still has a free spawn location.
   /// </summary>
   void PopulateForRedeploy(ContractProvider cp)
   {
      // Stops if the menu switched mode while the mask was pending. Example: open redeploy, then
      // resupply before the reply; the code is now 1, so nothing is added.
      if(lastOpenReason != 2){
         return;
      }

      // Counts every region, including skipped ones, so the index lines up with the spawn mask and
      // is the one stored on the selector.
      int regionIndex = -1;
      foreach(ExpeditionMapData.SpawnRegion reg in GMData.GMDataScript.regionalSpawnLocations)
      {
         regionIndex++;
         //if not available, skip it
         if(GMData.GMDataScript.GetAvailableSpawnMask()[regionIndex] == false)
            continue;


         bool anyCandidates = false;
         bool anyAir = false;
         bool anyLand = false;
         bool anyWater = false;
         int enemyChallengeScore = 0;
         // A cell's ship bounties are added only the first time the cell appears, so two locations
         // in one cell do not double its threat. This happens before the free-location checks, so
         // occupied locations still add threat. Ships are not filtered by team.
         System.Collections.Generic.HashSet<Vector2Int> seenCells = new();
         foreach(ExpeditionMapData.ShipSpawnLocation loc in reg.redployLocations)
         {
            CellData cd = CellManager.cellManager.GetCellData(loc.cell);

            if(seenCells.Add(loc.cell))
            {
               foreach(shipManager ship in cd.shipsInCell)
               {
                    enemyChallengeScore += ship.bounty;
               }
            }

            // A location is not a candidate if it has a user, or if a ship of the player's team is
            // near it. It is also excluded if it is the installation cell or holds an active
            // synthesizer.
            if(loc.user != null)
               continue;

            //check if friendly installation
            if(cd.IsShipNearby(playercontrol.localPC.hpModule.team))
               continue;

            if(GMData.GMDataScript.installationCell && GMData.GMDataScript.installationCell.location == loc.cell)
                continue;

            if(cd.synthesizer && cd.synthesizer.active)
               continue;

            // Set when at least one location passes; each vehicle flag is true if any passing
            // location allows that vehicle.
            anyCandidates = true;
            if(loc.safeForAir) anyAir = true;
            if(loc.safeForLand) anyLand = true;
            if(loc.safeForBoats) anyWater = true;
         }
         if(anyCandidates)
         {
            GameObject obj = Instantiate(redployDisplayProto, redployDisplayProto.transform.parent);
            RedeploySelector sel = obj.GetComponent<RedeploySelector>();
            sel.button.onClick.AddListener(sel.RequestRedeployHere);
            sel.allowAir = anyAir;
            sel.allowLand = anyLand;
            sel.allowWater = anyWater;
            sel.worldAnchor = cp.transform;
            sel.regionIndex = regionIndex;

            sel.regionNameText.text = reg.regionName;
            // Threat bands on summed bounty: 5 or less Low, 6 to 15 Medium, above 15 High.
            // Example: bounties 4 and 3 give 7, which is Medium.
            if(enemyChallengeScore <= 5)
               sel.regionThreatText.text = "Low";
            else if(enemyChallengeScore <= 15)
               sel.regionThreatText.text = "Medium";
            else
               sel.regionThreatText.text = "High";
            sel.regionAccommodationsText.text = string.Empty;
            // prez records that a name is already written, so the next one gets a newline first;
            // air and water alone give "Airships\nWatercraft".
            bool prez = false;
            if(anyAir){
               sel.regionAccommodationsText.text += "Airships";
               prez = true;
            }
            if(anyLand){
               if(prez)
               {
                  prez = false;
                  sel.regionAccommodationsText.text += "\n";
               };
               sel.regionAccommodationsText.text += "Landships";
               prez = true;
            }
            if(anyWater){
               if(prez)
               {
                  prez = false;
                  sel.regionAccommodationsText.text += "\n";
               };
               sel.regionAccommodationsText.text += "Watercraft";
            }
            sel.regionDescriptionText.text = reg.regionDescription;

            obj.gameObject.SetActive(true);
            // Redeploy entries go in createdContracts, so UpdateContracts' ClearContracts would
            // also remove them.
            createdContracts.Add(obj);
         }
      }
   }

   /// <summary>
   /// Sets code 3 and the initial-spawn flag before clearing. It leaves lastProvider and
   /// lastActivatedWorldAnchor unchanged, and asks the server for the spawn mask.
   /// </summary>
   public void OpenForSpawnSelect()
   {
        lastOpenReason = 3;

        //notify server to remove your ship as candidate for raptor crash
        playercontrol.localPC.cmds.CmdThinkingAboutInitialSpawn();
        
        openedToSelectInitialSpawn = true;
        FullClear();

        MapMode();

        refreshButton.SetActive(true);

        extractionButton.SetActive(false);
        scrapRefillButton.SetActive(false);
        toolRefillButton.SetActive(false);
        repairButton.SetActive(false);
        extractCargoButton.SetActive(false);
        abandonShipButton.SetActive(false);
        changeShipButton.SetActive(false);
        abandonContractsButton.SetActive(false);
        enemyIntelButton.SetActive(false);

        headerText.text = "Deployment Options";
        explanationText.text = "Select a region to deploy. If the selected region is unavailable, a random region will be selected.";
        
        playercontrol.localPC.cmds.RequestSpawnMask(
         new commands.GotSpawnMaskEvent(PopulateForSpawn)
      );
   }

   /// <summary>
   /// Same region filter, threat bands and accommodation text as PopulateForRedeploy. The entries
   /// call RequestSpawnHere, hold a reference to this panel instead of a world anchor, and go in
   /// createdSelectors.
   /// </summary>
   void PopulateForSpawn()
   {
      // Ignores a mask reply that arrives after the menu left spawn selection.
      if(lastOpenReason != 3){
         return;
      }

      int regionIndex = -1;
      foreach(ExpeditionMapData.SpawnRegion reg in GMData.GMDataScript.regionalSpawnLocations)
      {
         regionIndex++;
         //if not available, skip it
         if(GMData.GMDataScript.GetAvailableSpawnMask()[regionIndex] == false)
            continue;


         bool anyCandidates = false;
         bool anyAir = false;
         bool anyLand = false;
         bool anyWater = false;
         int enemyChallengeScore = 0;
         System.Collections.Generic.HashSet<Vector2Int> seenCells = new();
         foreach(ExpeditionMapData.ShipSpawnLocation loc in reg.redployLocations)
         {
            CellData cd = CellManager.cellManager.GetCellData(loc.cell);

            if(seenCells.Add(loc.cell))
            {
               foreach(shipManager ship in cd.shipsInCell)
               {
                    enemyChallengeScore += ship.bounty;
               }
            }

            if(loc.user != null)
               continue;

            //check if friendly installation
            if(cd.IsShipNearby(playercontrol.localPC.hpModule.team))
               continue;

            if(GMData.GMDataScript.installationCell && GMData.GMDataScript.installationCell.location == loc.cell)
                continue;

            if(cd.synthesizer && cd.synthesizer.active)
               continue;

            anyCandidates = true;
            if(loc.safeForAir) anyAir = true;
            if(loc.safeForLand) anyLand = true;
            if(loc.safeForBoats) anyWater = true;
         }
         if(anyCandidates)
         {
            GameObject obj = Instantiate(redployDisplayProto, redployDisplayProto.transform.parent);
            RedeploySelector sel = obj.GetComponent<RedeploySelector>();
            sel.contractSelector = this;
            sel.button.onClick.AddListener(sel.RequestSpawnHere);
            sel.allowAir = anyAir;
            sel.allowLand = anyLand;
            sel.allowWater = anyWater;
            sel.regionIndex = regionIndex;

            sel.regionNameText.text = reg.regionName;
            if(enemyChallengeScore <= 5)
               sel.regionThreatText.text = "Low";
            else if(enemyChallengeScore <= 15)
               sel.regionThreatText.text = "Medium";
            else
               sel.regionThreatText.text = "High";
            sel.regionAccommodationsText.text = string.Empty;
            bool prez = false;
            if(anyAir){
               sel.regionAccommodationsText.text += "Airships";
               prez = true;
            }
            if(anyLand){
               if(prez)
               {
                  prez = false;
                  sel.regionAccommodationsText.text += "\n";
               };
               sel.regionAccommodationsText.text += "Landships";
               prez = true;
            }
            if(anyWater){
               if(prez)
               {
                  prez = false;
                  sel.regionAccommodationsText.text += "\n";
               };
               sel.regionAccommodationsText.text += "Watercraft";
            }
            sel.regionDescriptionText.text = reg.regionDescription;

            obj.gameObject.SetActive(true);
            createdSelectors.Add(obj);
         }
      }
   }

   /// <summary>
   /// Clears everything and shows caller text. The mode code is unchanged, so Refresh re-runs the
   /// previous mode, and a pending code 2 or 3 callback can still add region entries.
   /// </summary>
   public void OpenGeneric(string header, string body)
   {
        CloseEverything();

        MapMode();

        headerText.text = header;
        explanationText.text = body;
   }

   /// <summary>
   /// Tracks the object in createdSelectors so that FullClear destroys it. Passing false keeps its
   /// local layout values when it joins the list container shared with the region entries, and its
   /// scale is reset to one.
   /// </summary>
   public void AddButton(GameObject b)
   {
        createdSelectors.Add(b);
        b.transform.SetParent(redployDisplayProto.transform.parent, false);
        b.transform.localScale = Vector3.one;
   }
   /// <summary>
   /// Builds a generic tab from text and one click action and adds it like any other tab.
   /// </summary>
   public void AddButton(string body, string buttonText, UnityEngine.Events.UnityAction clickEffect)
   {
        GenericSelector gs = UnityEngine.Object.Instantiate<GameObject>(genericUITabPrefab).GetComponent<GenericSelector>();
        gs.mainText.text = body;
        gs.buttonText.text = buttonText;
        gs.acceptButton.onClick.AddListener(clickEffect);
        AddButton(gs.gameObject);
   }

   /// <summary>
   /// Hides every action button and destroys all entries; the texts, the sub-panel and the stored
   /// mode are left as they are.
   /// </summary>
   void CloseEverything()
   {
        FullClear();

        refreshButton.SetActive(false);

        extractionButton.SetActive(false);
        scrapRefillButton.SetActive(false);
        toolRefillButton.SetActive(false);
        repairButton.SetActive(false);
        extractCargoButton.SetActive(false);
        abandonShipButton.SetActive(false);
        changeShipButton.SetActive(false);
        abandonContractsButton.SetActive(false);
        enemyIntelButton.SetActive(false);
   }

   /// <summary>
   /// Codes 0 and 1 do nothing here.
   /// </summary>
   public void Refresh()
   {
      switch(lastOpenReason)
      {
         case 2:
            OpenForRedeploy(lastProvider);
            break;
         case 3:
            OpenForSpawnSelect();
            break;
         case 4:
            playercontrol.localPC.cmds.CmdRequestDeathmatchState();
            break;
      }
   }

   /// <summary>
   /// Extracts the home ship and crew at the last anchor. Outside expedition mode it returns
   /// silently. Otherwise the checks run in order: captain, extraction allowed in the lobby game
   /// mode, ship present, not destroyed, near the anchor. Only the first failure is reported.
   /// </summary>
   public void ExtractHere()
   {
        if (GMData.GMDataScript.GameMode != GameModesData.GameModes.expedition)
        {
            return;
        }

        if (!playercontrol.localPC.hpModule.isCaptain)
        {
            ChatManager.chatManager.AddMessage("Failed: Only the captain can extract the ship.", null, Color.red);
            return;
        }
        if (!GMData.GameModeCanExtract(lobbyPlayerManager.localLobbyPM.GetGameMode()))
        {
            ChatManager.chatManager.AddMessage("Failed: You cannot extract in this game mode.", null, Color.red);
            return;
        }
        shipManager ship = playercontrol.localPC.homeShip;

        if (!ship)
        {
            ChatManager.chatManager.AddMessage("Failed: No ship to extract.", null, Color.red);
            return;
        }
        if (ship.sProps.destroyed)
        {
            ChatManager.chatManager.AddMessage("Failed: A destroyed ship cannot extract.", null, Color.red);
            return;
        }
        // The anchor comes from the last provider menu opened.
        if (!Contracts.ShipNearby(ship.transform, lastActivatedWorldAnchor))
        {
            ChatManager.chatManager.AddMessage("Failed: Homeship is not nearby.", null, Color.red);
            return;
        }


        playercontrol.localPC.cmds.ExtractFromFort(ship.gameObject);
   }

   /// <summary>
   /// The same checks and order as ExtractHere, but it sends the ship-only extraction command.
   /// </summary>
   public void ExtractShipOnlyHere()
   {
        if (GMData.GMDataScript.GameMode != GameModesData.GameModes.expedition)
        {
            return;
        }

        if (!playercontrol.localPC.hpModule.isCaptain)
        {
            ChatManager.chatManager.AddMessage("Failed: Only the captain can extract the ship.", null, Color.red);
            return;
        }
        if (!GMData.GameModeCanExtract(lobbyPlayerManager.localLobbyPM.GetGameMode()))
        {
            ChatManager.chatManager.AddMessage("Failed: You cannot extract in this game mode.", null, Color.red);
            return;
        }
        shipManager ship = playercontrol.localPC.homeShip;

        if (!ship)
        {
            ChatManager.chatManager.AddMessage("Failed: No ship to extract.", null, Color.red);
            return;
        }
        if (ship.sProps.destroyed)
        {
            ChatManager.chatManager.AddMessage("Failed: A destroyed ship cannot extract.", null, Color.red);
            return;
        }
        if (!Contracts.ShipNearby(ship.transform, lastActivatedWorldAnchor))
        {
            ChatManager.chatManager.AddMessage("Failed: Homeship is not nearby.", null, Color.red);
            return;
        }

        playercontrol.localPC.cmds.CmdExtractOnlyShip(ship.gameObject);
   }

   /// <summary>
   /// resources[0] is the gold the denial message refers to; repair needs 2. When QuestManager.qm
   /// is absent, the check is skipped and the request is sent.
   /// </summary>
   public void RepairHere()
   {
        if (QuestManager.qm && QuestManager.qm.resourceStockpile.resources[0] < 2)
        {
            ChatManager.chatManager.AddMessage("Ship Repair Denied: Insufficient gold to purchase.", null, Color.red);
            return;
        }
        ResupplyStation.ClientTryRequestingRepairs(lastActivatedWorldAnchor);
   }
   public void RebuildHere()
   {
        // 10 gold matches the cost shown on the Rebuild tab.
        if (QuestManager.qm && QuestManager.qm.resourceStockpile.resources[0] < 10)
        {
            ChatManager.chatManager.AddMessage("Ship Repair Denied: Insufficient gold to purchase.", null, Color.red);
            return;
        }
        ResupplyStation.ClientTryRequestingRebuild(lastActivatedWorldAnchor);
   }

   /// <summary>
   /// Same 2-gold check as repair, sent to the last anchor.
   /// </summary>
   public void RefillScrapHere()
   {
        if (QuestManager.qm && QuestManager.qm.resourceStockpile.resources[0] < 2)
        {
            ChatManager.chatManager.AddMessage("Scrap Refill Denied: Insufficient gold to purchase.", null, Color.red);
            return;
        }
        ResupplyStation.ClientTryRequestingRefillScrap(lastActivatedWorldAnchor);
   }
   public void RefillToolsHere()
   {
        if (QuestManager.qm && QuestManager.qm.resourceStockpile.resources[0] < 2)
        {
            ChatManager.chatManager.AddMessage("Tool Refill Denied: Insufficient gold to purchase.", null, Color.red);
            return;
        }
        ResupplyStation.ClientTryRequestingRefillTools(lastActivatedWorldAnchor);
   }

   /// <summary>
   /// Checks proximity before captain status, unlike ExtractHere.
   /// </summary>
   public void ExtractCargoHere()
   {
        if (GMData.GMDataScript.GameMode != GameModesData.GameModes.expedition)
        {
            return;
        }
        shipManager ship = playercontrol.localPC.homeShip;

        if (!ship)
        {
            ChatManager.chatManager.AddMessage("Failed: No ship to extract cargo from.", null, Color.red);
            return;
        }
        if (!Contracts.ShipNearby(ship.transform, lastActivatedWorldAnchor))
        {
            ChatManager.chatManager.AddMessage("Failed: Homeship is not nearby.", null, Color.red);
            return;
        }
        if (!playercontrol.localPC.hpModule.isCaptain)
        {
            ChatManager.chatManager.AddMessage("Failed: Only the captain can extract cargo.", null, Color.red);
            return;
        }
        //clear existing fortress or weirdness could mess up instead
        playercontrol.localPC.cmds.lastFortress = null;

        // Sends the ship together with the last provider's cell coordinates and savedToIndex, so
        // lastProvider must be set.
        playercontrol.localPC.cmds.CmdRequestCargoExtractionAtProvider(ship.gameObject, lastProvider.cd.location.x, lastProvider.cd.location.y, lastProvider.savedToIndex);
   }

   /// <summary>
   /// Same mode and captain checks as extraction, but there is no destroyed-ship or proximity
   /// check.
   /// </summary>
   public void AbandonShip()
   {
        if (GMData.GMDataScript.GameMode != GameModesData.GameModes.expedition)
        {
            return;
        }
        if (!playercontrol.localPC.hpModule.isCaptain)
        {
            ChatManager.chatManager.AddMessage("Failed: Only the captain can abandon the ship.", null, Color.red);
            return;
        }
        if (!GMData.GameModeCanAbandonShip(lobbyPlayerManager.localLobbyPM.GetGameMode()))
        {
            ChatManager.chatManager.AddMessage("Failed: You cannot abandon ship in this game mode.", null, Color.red);
            return;
        }
        shipManager ship = playercontrol.localPC.homeShip;
        if (!ship)
        {
            ChatManager.chatManager.AddMessage("Failed: No ship to abandon.", null, Color.red);
            return;
        }

        playercontrol.localPC.cmds.CmdAbandonShip(ship.gameObject);
   }

   /// <summary>
   /// Does nothing without a main menu; otherwise it shows the menu objects before asking for the
   /// hangar screen.
   /// </summary>
   public void ChangeHangarShip()
   {   
        if (!DMManager.mainMenu)
        {
            return;
        }
        DMManager.mainMenu.allUIObjects.SetActive(true);
        DMManager.mainMenu.gameObject.SetActive(true);
        DMTeamManager.DMTM.EMShowMenu(3); //locked hangar sub sel            
   }

   /// <summary>
   /// Only the captain may abandon, once per 900 seconds of match time. Example: last abandon at
   /// 1000 and match time 1500 gives secs = 500, so the message shows 400 seconds left. After the
   /// command is sent, the timestamp is set locally right away.
   /// </summary>
   public void AbandonContracts()
   {
      if (!playercontrol.localPC.hpModule.isCaptain)
      {
         ChatManager.chatManager.AddMessage("Only the captain can abandon contracts.", null, Color.red);
         return;
      }
      float secs = GMData.GMDataScript.matchTime - GMData.GMDataScript.lastContractAbandonTime;
      if (secs < 900f)
      {
            ChatManager.chatManager.AddMessage("Contract abandon available in: " + ContractAbandoner.FormatTime(900f - secs), null, Color.red);
            return;
      }
      playercontrol.localPC.cmds.CmdAbandonContracts();
      GMData.GMDataScript.lastContractAbandonTime = GMData.GMDataScript.matchTime;
   }
   public void RequestEnemyIntel()
   {
        playercontrol.localPC.cmds.CmdRequestFactionRivalLocation();
   }

   public void RedeployToFort()
   {
   }

   /// <summary>
   /// Sends the "no choice" spawn request when the panel closes during spawn selection. The flag is
   /// cleared first, so a later OnDisable will not send it again.
   /// </summary>
   public void CloseMenu()
   {
      if(openedToSelectInitialSpawn){
         openedToSelectInitialSpawn = false;
         playercontrol.localPC.cmds.CmdRequestInitialSpawn(-1);
      }
      UI_HUDManager.HUDCanvas.OpenLastMenu();
   }

   /// <summary>
   /// Covers the same pending spawn case if the panel is disabled without CloseMenu, then forgets
   /// the provider.
   /// </summary>
   void OnDisable()
   {
      if(openedToSelectInitialSpawn)
      {
         openedToSelectInitialSpawn = false;
         playercontrol.localPC.cmds.CmdRequestInitialSpawn(-1);
      }
      lastProvider = null;
   }
}
