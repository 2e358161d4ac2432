// The world's economy on the home isle (scene "deathmatch"): the fort (Fortress with its ContractProvider, contract boards,
// delivery point and cargo dump), a second spawn region, trees and rocks to harvest, a refinery; the cargo parcel prefab
// (GMData.parcelPrefab, carried as the player's tool 9); the HUD's contract list entry and the
// resupply buttons; the HUD's "Fort" buttons open the fort's menus as its boards do in the game.
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Events = UnityEditor.Events.UnityEventTools;

static partial class Scenes
{
    internal static partial class LW
    {
        // The isle cell prefab's pieces (before CellManager instantiates it).
        public static void EconomyIsle(GameObject island, GMData gmd)
        {
            gmd.regionalSpawnLocations = gmd.regionalSpawnLocations.Append(new ExpeditionMapData.SpawnRegion { regionName = "Eastern Reach", regionDescription = "Open sea east of the home isles." }).ToArray();

            island.GetComponent<CellData>().contractDestinations = new[] { Vector2Int.zero }; // deliveries go to the isle's own delivery point
            var ground = Prefab("Ground", island.transform, typeof(BoxCollider)); // the isle's flat top, 100 m up, south of the spawn (open sea below it)
            ground.transform.localPosition = new Vector3(0, 99, -150);
            ground.GetComponent<BoxCollider>().size = new Vector3(200, 2, 180);
            var spur = Prefab("Spur", island.transform, typeof(BoxCollider)); // a crag of the isle by the spawn, its top level with a spawned ship's deck
            spur.transform.localPosition = new Vector3(-3, 118.3f, -4.65f);
            spur.GetComponent<BoxCollider>().size = new Vector3(6.5f, 2, 8);
            Fort(island);
            Harvestables(island);
            var refinery = Prefab("Refinery", island.transform, typeof(ResourceRefiner)); // a standalone refinery on the spur
            refinery.transform.localPosition = new Vector3(-2, 119.9f, -3);
            Refiner(refinery.GetComponent<ResourceRefiner>(), null);
            Outpost(island);
            // a second spawn region, east of the home isle (the isle's ExpeditionSpawnPointMarker registers its spot with it)
            var marker = Prefab("EastSpawn", island.transform, typeof(ExpeditionSpawnPointMarker)).GetComponent<ExpeditionSpawnPointMarker>();
            marker.region = "Eastern Reach"; marker.allowAirships = true; marker.airSpawnPoint = new Vector3(1400, 120, 200);
        }

        // The rest, on the live isle (cell) once CellManager has it up: the scene file's listeners (the fort boards' E).
        public static void Economy(CellData isle, GMData gmd, UI_HUDManager hm, HUDContractSelector cs)
        {
            gmd.parcelPrefab = ParcelPrefab();
            var f = isle.GetComponentInChildren<Fortress>(true); // the cell comes up with the player near it
            var provider = f.GetComponent<ContractProvider>();
            foreach (var cwd in f.GetComponentsInChildren<ContractWorldDisplay>(true))
                On(cwd).AddListener(pc => f.TakeContract(cwd));

            // the HUD's contract list entry (ContractSelector) and the resupply menu's buttons
            var proto = cs.transform.Find("Regions/ContractTemplate");
            var sel = proto.gameObject.AddComponent<ContractSelector>();
            foreach (var field in new[] { "contractName", "contractDifficulty", "contractRequirements", "contractRewards", "contractDestination", "contractDescription" })
                Set(sel, field, Text(field, proto, ""));
            var accept = Button("Accept", proto, null);
            UnityEditor.Events.UnityEventTools.AddPersistentListener(accept.GetComponent<Button>().onClick, sel.SelectContract);
            Set(sel, "selectButton", accept);
            foreach (var (b, action) in new (string, UnityAction)[] { ("extractionButton", cs.ExtractHere), ("extractOnlyShipButton", cs.ExtractShipOnlyHere),
                ("scrapRefillButton", cs.RefillScrapHere), ("repairButton", cs.RepairHere), ("toolRefillButton", cs.RefillToolsHere), ("extractCargoButton", cs.ExtractCargoHere),
                ("changeShipButton", cs.ChangeHangarShip), ("abandonShipButton", cs.AbandonShip), ("abandonContractsButton", cs.AbandonContracts) })
                cs.transform.Find(b).GetComponent<Button>().onClick.AddListener(action);
            Button("rebuildButton", cs.transform, cs.RebuildHere);
            Button("Close", cs.transform, cs.CloseMenu);
            // the explanations shown for a first contract of a kind, and each resource's help window (a harvest's marker button)
            foreach (var popup in new[] { "deliveryPopup", "harvestPopup", "huntPopup", "smugglingPopup", "rescuePopup", "capturePopup" })
            {
                var window = Text(popup, hm.allMenus[9].transform, "How this kind of contract works.");
                Button("OK", window.transform, hm.HidePopupWindow).GetComponent<Button>().onClick.AddListener(hm.OpenLastMenu);
                window.gameObject.SetActive(false);
                Set(hm, popup, window.gameObject);
            }
            hm.resourceInfoWindows = CargoParcel.allCargoDatas.cargoDatas.Select(d => Text(d.cargoName, hm.HUDContainer.transform, d.cargoDescription).gameObject).ToArray();
            foreach (var w in hm.resourceInfoWindows) w.SetActive(false);
            var fortMenu = Panel("Fort", hm.allMenus[2].transform);
            Button("Contracts", fortMenu.transform, provider.OpenContractSelector);
            Button("Resupply", fortMenu.transform, provider.OpenResupplySelector);
            Button("Redeploy", fortMenu.transform, provider.OpenRedeploySelector);
            Button("Refresh", fortMenu.transform, f.TryPayToRerollContracts); // as the fort's Refresh (E) does
            OutpostHud(isle, hm);
        }

        // The fort on the isle below the spawn: its contract provider (deliveries and harvests, extraction), its delivery point and cargo dump
        // (within the 75 m a ship unloads in), a harvest board from level 0 and a delivery board from level 1 (taken with E), its level board.
        static void Fort(GameObject island)
        {
            var go = Prefab("Fort", island.transform, typeof(ContractProvider), typeof(Fortress));
            go.transform.localPosition = new Vector3(0, 100, -60);
            var provider = go.GetComponent<ContractProvider>();
            Set(provider, "possibleContractTypes", new[] { Contracts.Contract.ContractType.delivery, Contracts.Contract.ContractType.harvest });
            Set(provider, "maxDifficulty", 0);
            provider.contractCount = 3;
            provider.providesExtraction = true;
            var point = Prefab("DeliveryPoint", go.transform, typeof(CFDeliveryPoint), typeof(CargoDump));
            provider.deliveryPoint = point.GetComponent<CFDeliveryPoint>();
            provider.cargoDump = provider.deliveryPoint.cargoDump = point.GetComponent<CargoDump>();
            var f = go.GetComponent<Fortress>();
            f.benefitUnlocksAtLevel = new[] { 1, 2, 3, 4, 0, 99, 99, 99, 1, 99, 5 }.Concat(Enumerable.Repeat(99, 13)).ToArray();
            f.reputationChallenge = QuestManager.Challenge.harborFortressReputation;
            f.deliveryPoints = new[] { provider.deliveryPoint };
            var extract = Prefab("ExtractCargo", go.transform);
            extract.SetActive(false);
            Set(f, "provider", provider);
            Set(f, "challengesRequiringLevel", new QuestManager.Challenge[0]);
            Set(f, "harvestContractDisplays", new[] { Board(go, "HarvestBoard") });
            Set(f, "harvestContractDifficulties", new[] { 0 }); Set(f, "harvestContractLevelsUnlocked", new[] { 0 });
            Set(f, "deliveryContractDisplays", new[] { Board(go, "DeliveryBoard") });
            Set(f, "deliveryContractDifficulties", new[] { 0 }); Set(f, "deliveryContractLevelsUnlocked", new[] { 1 });
            Set(f, "huntContractDisplays", new ContractWorldDisplay[0]);
            Set(f, "levelText", Label("Level", go)); Set(f, "reputationText", Label("Reputation", go));
            Set(f, "levelUpProgress", Prefab("Progress", go.transform, typeof(RectTransform)).GetComponent<RectTransform>());
            Set(f, "levelUpBenefitsText", Label("Benefits", go));
            Set(f, "cargoExtractionActivator", extract); Set(f, "cargoExtractionEfficiencyText", Label("Efficiency", extract));
            Refresh(go, f);
        }

        // The fort's contract refresh: E rerolls its boards' offers for 25 gold (Fortress.TryPayToRerollContracts).
        static void Refresh(GameObject fort, Fortress f)
        {
            var refresh = Prefab("Refresh", fort.transform, typeof(BoxCollider), typeof(Activatable)).GetComponent<Activatable>();
            refresh.tag = ActivatableTag;
            refresh.activateText = "E: Refresh Contracts (25 gold)";
            Events.AddVoidPersistentListener(On(refresh), f.TryPayToRerollContracts);
        }

        static Text Label(string name, GameObject parent) => Prefab(name, parent.transform, typeof(RectTransform), typeof(Text)).GetComponent<Text>();

        // A contract board on the fort: its five lines; E takes its contract (wired in Economy).
        static ContractWorldDisplay Board(GameObject fort, string name)
        {
            var go = Prefab(name, fort.transform, typeof(BoxCollider), typeof(ContractWorldDisplay));
            go.tag = ActivatableTag;
            var cwd = go.GetComponent<ContractWorldDisplay>();
            cwd.texts = Enumerable.Range(0, 5).Select(i => Label("Line" + i, go)).ToArray();
            return cwd;
        }

        // A tree (wood) and a rock (aetherium) on the isle's spur, mined by any blow (no tool required): tagged "tree" for the blows that hit
        // them; LayerCake gives them ids.
        static void Harvestables(GameObject island)
        {
            foreach (var (name, x, resource) in new[] { ("Tree", -0.5f, CargoParcel.CargoItem.wood), ("Rock", -4f, CargoParcel.CargoItem.aetherium) })
            {
                var go = Prefab(name, island.transform, typeof(BoxCollider), typeof(pseudoTree));
                go.tag = "tree";
                go.transform.localPosition = new Vector3(x, 121.4f, -6); // on the spur
                go.GetComponent<BoxCollider>().size = new Vector3(2, 4, 1);
                var t = go.GetComponent<pseudoTree>();
                Set(t, "dropsResource", resource);
                Set(t, "requiresToolToMine", false);
                t.dropFromPlayer = false; // its parcels drop on its north side, toward the spawn
                Set(t, "hp", 24); // big ones, 2 m wide: 24 blows (eight parcels at the mine rate) before it falls
                t.particleSpawnPoint = go.transform;
            }
            island.GetComponent<LayerCake>().GetTrees();
        }

        // A cargo parcel (CargoParcel: floats, "E: Take X parcel"); carried, it is the player's tool 9 (InventoryCargo).
        static GameObject ParcelPrefab()
        {
            var p = Prefab("CargoParcel", null, typeof(Rigidbody), typeof(BoxCollider), typeof(CargoParcel));
            p.tag = ActivatableTag;
            var cp = p.GetComponent<CargoParcel>();
            Set(cp, "rb", p.GetComponent<Rigidbody>());
            Set(cp, "maxDepth", 1f); Set(cp, "depthForce", 30f); Set(cp, "waterDrag", 2f);
            Set(cp, "inventoryVersion", Tools[ParcelID].GetComponent<toolBase>());
            return p;
        }

        // A cargo pad's slots (where its parcels sit), one per parcel it holds; E stores, hold E (1 s) takes (CargoPad is the Activatable).
        public static void CargoPadSlots(CargoPad pad, int capacity)
        {
            pad.tag = ActivatableTag; pad.channelled = true; pad.channelTime = 1;
            Set(pad, "cargoCapacity", capacity);
            Set(pad, "parcelsOnPad", Enumerable.Range(0, capacity).Select(i => Prefab("Slot" + i, pad.transform)).ToArray());
        }

        // A refinery (on a ship, or standalone with no part): raw wood in, petrified wood out after 10 s; its smoke; its two
        // activators ("Hold E: Add to refinery", "E: Take Parcel") and their inspector calls.
        public static void Refiner(ResourceRefiner rr, shipPart sp)
        {
            if (sp) Set(rr, "sp", sp);
            Set(rr, "acceptsResources", new[] { CargoParcel.CargoItem.wood });
            rr.returnsResource = CargoParcel.CargoItem.hdWood;
            Set(rr, "timeToSmeltParcel", 10f);
            Set(rr, "ps", Prefab("Smoke", rr.transform, typeof(ParticleSystem)).GetComponent<ParticleSystem>());
            var drop = Prefab("AddParcel", rr.transform, typeof(BoxCollider), typeof(Activatable)).GetComponent<Activatable>();
            drop.tag = ActivatableTag; drop.channelled = true; drop.channelTime = 1;
            Set(rr, "dropOffActivatable", drop);
            Events.AddVoidPersistentListener(On(drop), rr.RequestAddParcel);
            Events.AddVoidPersistentListener(Note(drop), rr.SetDropOffNote);
            var take = Prefab("TakeParcel", rr.transform, typeof(BoxCollider), typeof(Activatable)).GetComponent<Activatable>();
            take.tag = ActivatableTag;
            take.transform.localPosition = Vector3.forward; // the output hatch, a metre in front of the intake
            Events.AddVoidPersistentListener(On(take), rr.RequestTakeReadyParcel);
            Events.AddPersistentListener(Note(take), rr.GetWithdrawNote);
            take.gameObject.SetActive(false);
            Set(rr, "withdrawActivator", take.gameObject);
        }

        // A cargo tube's activator: E stores the parcel carried in a linked pad, hold E takes one (CargoTube.Activate, ActivateAbort, GetNote).
        public static void Tube(CargoTube tube, shipPart sp)
        {
            Set(tube, "sp", sp);
            var a = tube.gameObject.AddComponent<Activatable>();
            tube.tag = ActivatableTag; a.channelled = true; a.channelTime = 1;
            Events.AddPersistentListener(On(a), tube.Activate);
            Events.AddPersistentListener((UnityEvent<playercontrol>)Field(a, "onChannelAbort"), tube.ActivateAbort);
            Events.AddPersistentListener(Note(a), tube.GetNote);
        }

        static UnityEvent<playercontrol> On(Activatable a) => (UnityEvent<playercontrol>)Field(a, "onActivation");
        static UnityEvent<Activatable> Note(Activatable a) => (UnityEvent<Activatable>)Field(a, "onGetNote");
        static object Field(Activatable a, string name) => typeof(Activatable).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(a);
    }
}
