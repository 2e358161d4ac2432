using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

// From the start: the hangar's ship stats and firepower incentives, the save browser, the Workshop upload and install, the sandbox.
public class HangarStatsBrowserSandboxTests : EngineTest
{
    public HangarStatsBrowserSandboxTests() { StartGame(); }

    static string Shown(string path) => GameObject.Find(path).GetComponent<Text>()?.text ?? GameObject.Find(path).GetComponent<TMPro.TMP_Text>().text;
    static string[] Tiles() => Object.FindObjectsOfType<TSTile>().Where(t => t.gameObject.activeInHierarchy).Select(t => t.shipName).OrderBy(n => n).ToArray();
    static string Stat(string row) { Do("key Tab", "click Canvas/PartMenus/Options/ShipStats"); var s = Shown("Canvas/ShipStatsMenu/" + row + "/Value"); Do("click Canvas/ShipStatsMenu/Back"); return s; }
    static void Pick(string part) => Do("key Tab", "click Canvas/PartMenus/PartsMenu/Depot/Parts/" + part, "key Tab");

    static void SaveTwoAndBrowse() => Do("click Canvas/Splash/Build", "type Canvas/PartMenus/Options/ShipName Alpha", "click Canvas/PartMenus/Options/Save",
        "type Canvas/PartMenus/Options/ShipName Beta", "click Canvas/PartMenus/Options/Save", "click Canvas/PartMenus/Options/Load", "frames 30");

    [Fact]
    public void ShipStatsCountABalloonAndPairOpposedBroadsidesOnce()
    {
        Do("click Canvas/Splash/Build", "click Canvas/PartMenus/Options/Dismantle", "key DownArrow down", "frames 600", "key DownArrow up");
        Pick("Balloon");
        Do("key Mouse0");
        Assert.Equal("150", Stat("BalloonHP"));
        Pick("Cannon"); // two cells off the mirror line, turned to face a side: mirror mode places its twin facing the other side
        Do("key D down", "frames 12", "key D up", "key Q", "key Mouse0");
        Assert.Equal("240", Stat("WeaponHP"));
        Assert.Equal("20.00", Stat("WeaponHPperFP")); // 240 HP over 12 firepower: 2 x 10, less the pair's 2 x 4
        Do("click Canvas/PartMenus/Options/MirrorMode", "key W down", "frames 6", "key W up", "key Mouse0", // a third facing a side: its match is paired already
            "key W down", "frames 6", "key W up", "key Q", "key Mouse0", "key W down", "frames 6", "key W up", "key Q", "key Q", "key Mouse0"); // two facing fore and aft: not broadsides
        Assert.Equal("14.29", Stat("WeaponHPperFP")); // 600 HP over 42 firepower: 5 x 10, less the one pair's 2 x 4
        NoErrors();
    }

    [Fact]
    public void TheSaveBrowserSelectsLoadsArchivesAndFavourites()
    {
        SaveTwoAndBrowse();
        Do("click Canvas/SaveBrowser/Tiles/Layout/ShipTile(Clone)");
        Assert.Equal("Alpha", Shown("Canvas/SaveBrowser/Details").Split('\n')[0]);
        Do("click Canvas/SaveBrowser/AddToArchive");
        Assert.Equal(new[] { "Beta", "Ex Skiff" }, Tiles());
        Do("click Canvas/SaveBrowser/TabArchive/Button", "frames 5");
        Assert.Equal(new[] { "Alpha" }, Tiles());
        Do("click Canvas/SaveBrowser/TabAll/Button", "frames 5", "click Canvas/SaveBrowser/Tiles/Layout/ShipTile(Clone)", "click Canvas/SaveBrowser/AddToFavorites",
            "click Canvas/SaveBrowser/TabFavorite/Button", "frames 5");
        var favourite = Tiles().Single();
        Do("click Canvas/SaveBrowser/Tiles/Layout/ShipTile(Clone)", "click Canvas/SaveBrowser/Tiles/Layout/ShipTile(Clone)", "frames 5");
        Assert.Equal(favourite, garage.garageObj.saveName);
        Assert.Null(GameObject.Find("Canvas/SaveBrowser"));
        NoErrors();
    }

    // A ship saved with the example ship deleted is still the hangar's ship, and the one remembered, back from the lobby.
    [Fact]
    public void TheHangarShipComesBackFromTheLobbyThoughTheExampleShipWasDeleted()
    {
        Do("click Canvas/Splash/Build", "click Canvas/PartMenus/Options/Dismantle", "key DownArrow down", "frames 600", "key DownArrow up");
        Pick("Balloon");
        Do("key Mouse0", "type Canvas/PartMenus/Options/ShipName Mine", "click Canvas/PartMenus/Options/Save", "click Canvas/PartMenus/Options/Load", "frames 30", "click Canvas/SaveBrowser/Tiles/Layout/ShipTile(Clone)#2", "click Canvas/SaveBrowser/DeleteShip");
        Assert.Equal(new[] { "Mine" }, Tiles());
        float mass = garage.garageObj.totalMass;
        Do("click Canvas/PartMenus/Options/Multiplayer", "frames 60", "click LobbyCanvas/DMManager/Lobby/ToHangar", "frames 60");
        Assert.Equal(mass, garage.garageObj.totalMass);
        Assert.Equal("Mine", PlayerPrefs.GetString("lastShip"));
        NoErrors();
    }

    [Fact]
    public void ASavedShipUploadsToTheWorkshopAndTheExampleShipIsRefused()
    {
        SaveTwoAndBrowse();
        Do("click Canvas/SaveBrowser/Tiles/Layout/ShipTile(Clone)", "click Canvas/SaveBrowser/UploadToWorkshop", "click Canvas/SaveBrowser/UploadMenu/Upload", "frames 5");
        Assert.NotNull(GameObject.Find("Canvas/SaveBrowser/UploadComplete"));
        Assert.Single(Directory.GetFiles(Path.Combine(dataFolder, "steam", "workshop"), "Alpha.ship", SearchOption.AllDirectories));
        Do("click Canvas/SaveBrowser/UploadComplete/Ok", "click Canvas/SaveBrowser/AddToArchive", "click Canvas/SaveBrowser/Tiles/Layout/ShipTile(Clone)",
            "click Canvas/SaveBrowser/UploadToWorkshop", "click Canvas/SaveBrowser/UploadMenu/Upload", "frames 5");
        Assert.Equal("Ex Skiff", Shown("Canvas/SaveBrowser/Details").Split('\n')[0]);
        Assert.Contains(ChatManager.chatManager.chatMessages, m => m.text == "Cannot upload example ship");
        Assert.Single(Directory.GetDirectories(Path.Combine(dataFolder, "steam", "workshop")));
        Do("quit");
        EngineHost.Reset();
        CatchErrors();
        StartGame(); // the next run installs the Workshop item beside the saves
        Do("click Canvas/Splash/Build", "click Canvas/PartMenus/Options/Load", "click Canvas/SaveBrowser/TabWorkshop/Button", "frames 5");
        Assert.Equal(new[] { "Alpha" }, Tiles());
        Do("click Canvas/SaveBrowser/Tiles/Layout/ShipTile(Clone)", "click Canvas/SaveBrowser/Tiles/Layout/ShipTile(Clone)", "frames 5");
        Assert.Equal("Alpha", garage.garageObj.saveName);
        NoErrors();
    }

    [Fact]
    public void SandboxTakesTheBuiltShipIntoBattleWhereCargoFillsItsPad()
    {
        Do("click Canvas/Splash/Build", "key DownArrow down", "frames 600", "key DownArrow up");
        Pick("Cargo Pad");
        Do("key Mouse0", "type ChatCanvas/Chat/Input /sandboxmap 1", "type ChatCanvas/Chat/Input /sandbox", "frames 120");
        Assert.Equal("battle", SceneManager.GetActiveScene().name);
        Assert.Equal(3, SceneManager.GetActiveScene().buildIndex);
        Assert.Equal(GameModesData.GameModes.sand, GMData.GMDataScript.GameMode);
        var ship = playercontrol.localPC.originalHomeShip.GetComponent<shipManager>();
        Assert.Equal(8, ship.GetComponentsInChildren<shipPart>().Length); // the hangar's Ex Skiff with a cargo pad
        Do("type ChatCanvas/Chat/Input /cargo", "frames 60");
        var pad = ship.sProps.cargoPads.Single();
        Assert.Equal(32, pad.GetCargoCount()); // its hold full
        damageManager.Explosion(pad.transform.position, 0.3f, 500, 0, false); // the pad blown off: its parcels fall out
        Do("frames 5");
        Assert.Equal(0, pad.GetCargoCount());
        NoErrors();
    }
}
