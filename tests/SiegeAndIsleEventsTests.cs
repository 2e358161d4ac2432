using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The home isle's events from the start: the siege a captain asks for in the lobby, the escort artifact and the synthesizer
// the isle's cell rolls for when a ship comes back near it (the host's /tp away and back).
public class SiegeAndIsleEventsTests : EngineTest
{
    static string Sign => Object.FindObjectOfType<SiegeStarter>().GetComponentInChildren<TMPro.TextMeshPro>().text;

    [Fact]
    public void ACaptainsSiegeBuildsHisFortAndItsFirstWaveComesAtIt()
    {
        StartGame();
        const string lobby = "LobbyCanvas/DMManager/Lobby/";
        Do("click Canvas/Splash/Multiplayer", "frames 60", "click " + lobby + "Main/Multiplayer/Host", "frames 60",
           "type ChatCanvas/Chat/Input /siege", "frames 60", "click " + lobby + "HostOptions/Launch", "frames 600");
        Assert.Equal("Start Siege", Sign);
        Assert.Equal(GMData.GMDataScript.activeSiege, Object.FindObjectOfType<SiegeStarter>().sm.gameObject);
        Do("frames 1800"); // 30 s after the fort is built
        Assert.Equal("Siege Wave (1/3)", Sign);
        Do("frames 700"); // its ships 10 s later
        Assert.Contains(GMData.GMDataScript.allAirships, s => s.isAI && s.bounty == 100);
        NoErrors();
    }

    [Fact]
    public void TheIsleSeenAgainFromAfarMaySpotTheArtifactAndSwitchesOnItsSynthesizer()
    {
        StartGame();
        Deploy("Ballast"); // the README's ship, a ballast in weapon group 1
        Do("click HUD/Respawn/QuickSelectChamber", "frames 400", "key E", "type ChatCanvas/Chat/Input /tp 3 0", "frames 200");
        Random.InitState(3); // the isle's rolls: the artifact is spotted
        Do("type ChatCanvas/Chat/Input /tp -2 0", "frames 200"); // a cell east of the isle
        Assert.True(GMData.GMDataScript.escortArtifact.gameObject.activeSelf);
        Assert.True(Object.FindObjectOfType<CaptureSynthesizer>().active); // rolled for by the cells around, before the ship is counted near the isle
        Assert.Contains("Escort Artifact", Object.FindObjectsOfType<Text>().Select(t => t.text)); // in the objectives list

        // over the isle, the ballast on (1) pulls the ship down from the ceiling to the synthesizer
        var notes = new System.Collections.Generic.List<string>();
        NotificationCenter.createNotification += (n, _) => notes.Add(n.text);
        Do("type ChatCanvas/Chat/Input /tp -1 0", "frames 200", "key Alpha1", "key LeftControl down", "frames 1400", "key LeftControl up", "frames 200");
        Assert.Contains("Your crew controls the synthesizer.", notes);
        var home = playercontrol.localPC.homeShip;
        damageManager.Explosion(home.sProps.engines.First().transform.position, 0.3f, 500, 0, false); // its only engine gone: the ship is destroyed
        Do("frames 120");
        Assert.True(home.sProps.destroyed);
        Assert.Contains("Your crew lost control of the synthesizer.", notes); // a wreck holds nothing
        NoErrors();
    }
}
