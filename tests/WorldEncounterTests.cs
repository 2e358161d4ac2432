using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The world's events and encounters, from the start: its scenes and its commands.
public class WorldEncounterTests : EngineTest
{
    static string Popup => GameObject.Find("HUD/HUDContainer/QuestPopup/Name").GetComponent<Text>().text;
    static int Stockpiled => QuestManager.qm.resourceStockpile.resources.Sum();

    [Fact]
    public void AShipFlownThroughTheRingsPassesThemAndIsRewardedForTheCircuit()
    {
        StartGame();
        Deploy(); // the home isle's cell announces the race, 3 minutes ahead
        Do("click HUD/Respawn/QuickSelectChamber", "frames 10400");
        Assert.False(GameObject.Find("RaceManager").transform.Find("raceTimer").gameObject.activeSelf); // started: the timer hides
        var ship = playercontrol.localPC.homeShip;
        var rings = Object.FindObjectsOfType<RaceCheckpoint>().OrderBy(r => r.name).ToArray();
        int[] Open() => rings.Select(r => r.indexInRace).ToArray();
        void FlyThrough(RaceCheckpoint ring, bool passes)
        {
            ship.transform.position = ring.transform.position; // into the ring's trigger, then on out of it
            Do("frames 3");
            if (passes) Assert.Equal("Ring Passed", Popup);
            ship.transform.position += Vector3.up * 100;
            Do("frames 3");
        }
        FlyThrough(rings[0], true);
        var open = Open();
        FlyThrough(rings[2], false); // out of order: the ring is closed, the pass does not count
        Assert.Equal(open, Open());
        foreach (var r in new[] { 1, 2, 0 }) FlyThrough(rings[r], false);
        Assert.False(GMData.GMDataScript.raceManager.IsRaceActive());
        Assert.True(Stockpiled > 0);
        NoErrors();
    }

    [Fact]
    public void TheHostsSpawnCommandsBringAIShipsWithBountiesPaidWhenDestroyed()
    {
        StartGame();
        Deploy();
        int before = GMData.GMDataScript.allAirships.Count(s => s.isAI);
        Do("type ChatCanvas/Chat/Input /spawn 0 0", "type ChatCanvas/Chat/Input /spawncargo 0", "frames 120");
        var ai = GMData.GMDataScript.allAirships.Where(s => s.isAI).ToArray();
        Assert.Equal(before + 2, ai.Length);
        Assert.All(ai, s => Assert.True(s.bounty == 100 && s.aiBrain.enabled && s.sProps.parts.Count(p => p) == 12)); // the raider, whole

        var spawned = ai.Last();
        spawned.DamageByPlayer(playercontrol.localPC.hpModule); // the player's shots break it apart
        foreach (var part in spawned.sProps.parts.Where(p => p).ToArray()) damageManager.DamagePart(part, 10000);
        Do("frames 10");
        Assert.Equal(("Enemy Ship Defeated", "100 gold"), (Popup, GameObject.Find("HUD/HUDContainer/QuestPopup/Reward").GetComponent<Text>().text));
        NoErrors();
    }

    [Fact]
    public void TheIslesBellRungAtNightSummonsASkullBountyShipAndItsCacheIsClaimedOnce()
    {
        StartGame();
        Deploy();
        // from the respawn, south to the spur's tree (README), then west past the rock to the cache; the bell behind it
        Do("click HUD/Respawn/QuickSelectChamber", "frames 400", "key LeftArrow down", "frames 521", "key LeftArrow up", "key W down", "frames 60", "key W up",
           "key W down", "frames 30", "key W up", "frames 30", "key RightArrow down", "frames 521", "key RightArrow up", "key W down", "frames 49", "key W up", "frames 30");
        var cache = Object.FindObjectOfType<ResourceCache>().GetComponent<Activatable>();
        Assert.Equal("Claim Cache for Allies", CrosshairManager.crosshair.actText.text);
        Do("key E", "frames 30");
        Assert.Equal(20, QuestManager.qm.resourceStockpile.resources[CargoParcel.CargoItem.wood.CargoToIndex()]);
        Assert.Equal("Cache Empty", cache.GetNote());
        cache.TryActivate(playercontrol.localPC);
        Assert.Contains("This cache has already been claimed!", ChatManager.chatManager.chatMessages.Select(t => t.text));

        Do("type ChatCanvas/Chat/Input /tod 0.1", "frames 5", "key W down", "frames 15", "key W up", "key Mouse0", "frames 60"); // a step on, a punch at night
        Assert.Contains(GMData.GMDataScript.allAirships, s => s.isAI && s.bounty == 200 && s.special == 1);
        NoErrors();
    }
}
