using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Cargo = CargoParcel.CargoItem;

// The expedition economy's stockpile (QuestManager, kept under persistentDataPath/progress): paying for a ship and
// the refund of destroyed parts (an extraction's banked cargo is WorldEconomyTests'), wired as the hangar and world scenes do.
public class CargoAndStockpileTests : TestWorld
{
    static int Wood => QuestManager.qm.resourceStockpile.resources[Cargo.wood.CargoToIndex()];

    // A run of the game: the master scene's buildPrefabs (starter ships' first 150 wood free), the chat, and the
    // hangar's QuestManager (meta progress, loaded from the data folder in Awake). Returns the chat's lines.
    static TextMeshProUGUI[] Run(params GameObject[] parts)
    {
        NewSteamSession();
        var bpfGo = new GameObject("buildPrefabs");
        bpfGo.SetActive(false);
        var bpf = bpfGo.AddComponent<buildPrefabs>();
        bpf.prefabs = parts;
        int n = CargoParcel.allCargoDatas.cargoDatas.Length;
        Set(bpf, "resourceStockpileCaps", Enumerable.Repeat(99999, n).ToArray());
        var deductions = new int[n];
        deductions[(int)Cargo.wood] = 150;
        Set(bpf, "resourceCostDeductions", deductions);
        Set(bpf, "rewardCargo", new[] { Cargo.wood, Cargo.aetherium, Cargo.oil }); // the daily quests' rewards
        bpfGo.SetActive(true);

        InputRelay(); // the chat reads its keys from it
        var lines = Chat(6).chatMessages;
        PlayerPrefs.SetInt("pinnedQuest", -1); // a returning player: no first-expedition quest to pin
        Quests();
        return lines;
    }

    // A part as the hangar's part list holds it (cubeProps with its cost; its battle prefab a shipPart).
    static GameObject Part(int id, int woodCost, params Type[] battle)
    {
        var go = EngineHost.NewPrefab("part" + id, typeof(cubeProps));
        var cp = go.GetComponent<cubeProps>();
        cp.objID = id; cp.maxHp = 100; cp.mass = 50;
        cp.partCost = new cubeProps.PartCost(Cargo.wood, woodCost);
        cp.battlePF = EngineHost.NewPrefab("part" + id + " (battle)", new[] { typeof(BoxCollider), typeof(shipPart) }.Concat(battle).ToArray());
        return go;
    }

    static SaveData3 Save(params int[] ids) => new SaveData3
    {
        version = 1, objID = ids, rot = new byte[ids.Length], savedWeaponGroups = ids.Select(i => (sbyte)-1).ToArray(),
        posx = ids.Select((_, i) => (byte)(24 + i)).ToArray(), posy = new byte[ids.Length], posz = ids.Select(i => (byte)24).ToArray(),
    };

    static int[] Haul(Cargo c, int amount)
    {
        var haul = new int[CargoParcel.allCargoDatas.acquireableCargoCount];
        haul[c.CargoToIndex()] = amount;
        return haul;
    }

    // The match manager of an expedition world, on the game's network manager as a server.
    static GMData Expedition()
    {
        var gm = Match();
        gm.GameMode = GameModesData.GameModes.expedition;
        gm.parcelPrefab = EngineHost.NewPrefab("Parcel", typeof(Rigidbody), typeof(CargoParcel));
        var net = new GameObject("ServerCommands"); // the world's commands object (commands.cmds: world-wide Rpcs)
        net.tag = "network";
        NetworkServer.Spawn(net.AddComponent<commands>().gameObject);
        EngineHost.RunFrame();
        return gm;
    }

    // The ship prefab spawned on the server (its Awake's references), then its parts added as AirshipGenerator.AddPartToNodeDM does.
    static shipManager Ship(params GameObject[] parts)
    {
        var ship = Ship(new Vector3(0, 100, 0), parts.Length);
        for (ushort i = 0; i < parts.Length; i++)
        {
            var sp = UnityEngine.Object.Instantiate(parts[i].GetComponent<cubeProps>().battlePF, ship.transform).GetComponent<shipPart>();
            sp.buildGO = parts[i]; sp.partNum = i; sp.sm = ship; sp.groupNum = -1;
            sp.props = new partProps { neighbors = new int[0] };
            ship.sProps.parts[i] = sp;
            sp.syncProps(ship);
            sp.initialize?.Invoke();
        }
        return ship;
    }

    [Fact]
    public void ShipCostIsRefusedWhenResourcesAreMissingAndOtherwiseChargedAndSaved()
    {
        var hull = Part(0, 100);
        var lines = Run(hull);
        QuestManager.qm.AddToStockpile(Haul(Cargo.wood, 100), QuestManager.StockpileTypes.itemsGained);
        var save = Save(0, 0, 0); // 300 wood, the first 150 free
        Assert.False(QuestManager.qm.CanAffordShip(save));
        Assert.Contains(lines, l => l.text == "Missing 50 Wood");
        Assert.Contains(lines, l => l.text == "Insufficient resources to build this ship");

        QuestManager.qm.AddToStockpile(Haul(Cargo.wood, 100), QuestManager.StockpileTypes.itemsGained);
        Assert.True(QuestManager.qm.CanAffordShip(save));

        // The server charges the captain for the ship it spawned (commands.ChargeCaptainForShips → RpcChargeCaptain).
        Expedition();
        var cmds = new GameObject("captain", typeof(commands)).GetComponent<commands>();
        NetworkServer.Spawn(cmds.gameObject);
        var shipGo = new GameObject("ship");
        shipGo.SetActive(false); // the charge reads only the built ship's cost (AirshipGenerator: parts' costs less the deduction)
        var sm = shipGo.AddComponent<shipManager>();
        sm.sProps = shipGo.AddComponent<shipProps>();
        sm.sProps.shipCost = buildPrefabs.bpf.GetShipCostFromSave(save);
        var charge = (IEnumerator)typeof(commands).GetMethod("ChargeCaptainForShips", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cmds, new object[] { false, sm, null });
        while (charge.MoveNext()) { }
        Assert.Equal(50, Wood);

        EngineHost.Reset(); // next run on the same data folder: the charge was saved
        Run(hull);
        Assert.Equal(50, Wood);
        NoErrors();
    }

    // A captain as the player prefab is made, on a team, with the lobby player that joined (shares, difficulty).
    static playerHP Captain(int team)
    {
        var p = Player(team, true, "cap");
        var lobby = new GameObject("lobby player");
        lobby.SetActive(false);
        var lpm = lobby.AddComponent<lobbyPlayerManager>();
        lpm.captainShares = 2; lpm.crewShares = 1; lpm.playerSelectedDifficulty = 0;
        p.pc.cmds.lpm = lpm;
        return p;
    }

    [Fact]
    public void DestroyedPartsRefundHalfTheirCostUnlessTheCaptainPlaysOnHard()
    {
        var hull = Part(0, 100);
        Run(hull);
        Expedition();
        var cap = Captain(1);
        foreach (int difficulty in new[] { 0, 2 })
        {
            cap.pc.cmds.lpm.playerSelectedDifficulty = difficulty;
            var ship = Ship(hull, hull, hull, hull);
            ship.team = 1;
            cap.pc.originalHomeShip = ship;
            damageManager.DamagePart(ship.sProps.parts[0], 1000);
            damageManager.DamagePart(ship.sProps.parts[1], 1000);
            Assert.False(ship.sProps.parts[1].alive);
            cap.pc.cmds.CmdExtractOnlyShip(ship.gameObject);
        }
        Assert.Equal((200 + 100 - 150) + (200 - 150), Wood);
        NoErrors();
    }
}
