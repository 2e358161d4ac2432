using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The spider mech (PilotableSpider) docked in its bay where the README ship's helm stands: the captain respawns facing it.
public class SpiderMechTests : TestWorld
{
    [Fact]
    public void CaptainMountsTheSpiderWalksItAheadAndDismountsIntoItsBay()
    {
        ShipPartsTests.Launch("Spider Mech");
        var spider = Object.FindObjectOfType<PilotableSpider>();
        Assert.True(spider.docked);
        Assert.Equal("E: Mount Dragoon", CrosshairManager.crosshair.actText.text);

        Do("key E", "frames 30");
        Assert.False(spider.docked);
        var tooltip = (TMPro.TextMeshProUGUI)typeof(CrosshairManager).GetField("toolTipText", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(CrosshairManager.crosshair);
        Assert.StartsWith("E: Dismount\nWASD: Steer", tooltip.text);
        var bars = Object.FindObjectsOfType<UI_playerHP>().Where(b => b.name.StartsWith("Vehicle")).Select(b => b.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
        Assert.Equal(new[] { "Body", "Cannon", "Range" }, bars.OrderBy(l => l));

        var start = spider.transform.position;
        Do("key W down", "frames 60", "key W up");
        Assert.InRange(spider.transform.InverseTransformDirection(spider.transform.position - start).z, 0.1f, 0.5f); // ahead, still over its bay

        Do("key E", "frames 5");
        Assert.True(spider.docked);
        Assert.False(playercontrol.localPC.movementOverride);
        NoErrors();
    }
}
