// An outpost on a ledge of the home isle's spur (scene "deathmatch", the isle cell prefab): DeployPointRandomizer with its cargo dump (E: deposit the
// parcels carried: banked, outpost XP), its upgrade board (E: "Outpost Enhancement": rank, XP, features, Invest) and its random
// prefab list (a quartermaster, a porter it can recruit, a storehouse filling the dump); the HUD's "Outpost" button opens the board's menu;
// hold E at the dump: the HUD's cargo dump window (UICargoDump).
using UnityEngine;
using UnityEngine.UI;
using Events = UnityEditor.Events.UnityEventTools;

static partial class Scenes
{
    internal static partial class LW
    {
        public static void Outpost(GameObject island)
        {
            var go = Prefab("Outpost", island.transform, typeof(MeshRenderer), typeof(RandomPrefabList), typeof(DeployPointRandomizer));
            go.transform.localPosition = new Vector3(0.9f, 119.3f, -5); // on a ledge off the spur's east side, beside the tree (north-east of it)
            var ledge = Prefab("Ledge", go.transform, typeof(BoxCollider));
            ledge.transform.localPosition = new Vector3(0.6f, -1, 0);
            ledge.GetComponent<BoxCollider>().size = new Vector3(2.5f, 2, 3);
            var dpr = go.GetComponent<DeployPointRandomizer>();
            dpr.seed = 7;
            Set(dpr, "mr", go.GetComponent<MeshRenderer>());
            Set(dpr, "hideables", new GameObject[0]);
            Set(dpr, "prefabRoot", go.transform);
            // what it draws: a quartermaster (its contracts, seeded by the outpost), a porter, recruited at a rank up, and a storehouse
            // (ResourceGenerator: a wood parcel into the dump every minute, five at most)
            var list = go.GetComponent<RandomPrefabList>();
            var porter = Prefab("Porter", null, typeof(OutpostFeature)).GetComponent<OutpostFeature>();
            porter.requiresQuality = DeployPointRandomizer.OutpostQualities.deliveryman;
            var store = Prefab("Storehouse", null, typeof(ResourceGenerator));
            Set(store.GetComponent<ResourceGenerator>(), "item", CargoParcel.CargoItem.wood); Set(store.GetComponent<ResourceGenerator>(), "generationTime", 60f);
            list.prefabs = new[] { new RandomPrefabList.DrawablePrefab { prefabs = new[] { Quartermaster() }, spawnChance = 1 },
                new RandomPrefabList.DrawablePrefab { prefabs = new[] { porter.gameObject }, spawnChance = 1 },
                new RandomPrefabList.DrawablePrefab { prefabs = new[] { store }, spawnChance = 1 } };
            Set(dpr, "sourceList", list);

            var dump = Prefab("CargoDump", go.transform, typeof(BoxCollider), typeof(CargoDump), typeof(Activatable)); // a crate: E deposits the parcels carried
            dump.tag = ActivatableTag;
            dump.transform.localPosition = new Vector3(0, 1.2f, 0);
            dump.GetComponent<BoxCollider>().size = new Vector3(1, 2.4f, 0.8f);
            var a = dump.GetComponent<Activatable>();
            a.channelled = true; a.channelTime = 1; a.activateText = "E: Deposit Parcels";
            Events.AddPersistentListener((UnityEngine.Events.UnityEvent<playercontrol>)Field(a, "onChannelAbort"), dump.GetComponent<CargoDump>().ActivationAbort);
            Events.AddPersistentListener(On(a), dump.GetComponent<CargoDump>().Activate); // held 1 s: its window
            dpr.cargoDump = dump.GetComponent<CargoDump>();
            dpr.cargoDump.linkedDeployPoint = dpr;

            var board = Prefab("UpgradeBoard", go.transform, typeof(BoxCollider), typeof(Activatable)); // E opens the outpost's menu
            board.tag = ActivatableTag;
            board.transform.localPosition = new Vector3(1, 0.9f, 0.5f); // on the ledge, behind the dump
            board.GetComponent<Activatable>().activateText = "E: Outpost";
            Events.AddPersistentListener(On(board.GetComponent<Activatable>()), dpr.OpenLevelInterface);
        }

        // The outpost's quartermaster: three contracts of kinds its seed picks.
        static GameObject Quartermaster()
        {
            var qm = Prefab("Quartermaster", null, typeof(ContractProvider)).GetComponent<ContractProvider>();
            qm.randomContractSet = true; qm.contractCount = 3;
            Set(qm, "maxDifficulty", 0);
            return qm.gameObject;
        }

        // The HUD's "Outpost" button: the board's menu, as E at the board opens it.
        public static void OutpostHud(CellData isle, UI_HUDManager hm)
        {
            var dpr = isle.GetComponentInChildren<DeployPointRandomizer>(true);
            Button("Enhancement", Panel("Outpost", hm.allMenus[2].transform).transform, () => dpr.OpenLevelInterface(playercontrol.localPC));
            CargoDumpWindow(hm);
        }

        // The HUD's cargo dump window (UICargoDump on its "CargoDump" menu, hidden until a dump opens it): a row (UICustomButton:
        // name, amount; a click takes a parcel) per stack in the dump, Deposit (the parcels carried, banked), Close.
        static void CargoDumpWindow(UI_HUDManager hm)
        {
            var menu = hm.allMenus[11];
            menu.SetActive(false);
            var ui = hm.cargoDumpUI = menu.AddComponent<UICargoDump>();
            var row = Prefab("CargoRow", null, typeof(RectTransform), typeof(Image), typeof(Button), typeof(UICustomButton)).GetComponent<UICustomButton>();
            TMPro.TextMeshProUGUI Tmp(string name) => Prefab(name, row.transform, typeof(RectTransform), typeof(TMPro.TextMeshProUGUI)).GetComponent<TMPro.TextMeshProUGUI>();
            row.text1 = Tmp("Name"); row.text2 = Tmp("Amount");
            row.button = row.GetComponent<Button>(); row.image = row.GetComponent<Image>();
            Set(ui, "cargoButton", row.gameObject);
            Set(ui, "buttonParent", Panel("Contents", menu.transform).transform);
            Button("Deposit", menu.transform, ui.DepositInventory);
            Button("Close", menu.transform, ui.CloseMenu);
        }
    }
}
