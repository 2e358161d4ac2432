using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The world HUD's own menus and the game's notifications, driven from the start.
public class HudAndNotificationTests : EngineTest
{
    static string Shown(string path) => GameObject.Find(path).GetComponent<Text>().text;

    [Fact]
    public void DuelmasterJoinIsNotifiedAndThePrivacyToggleRelabels()
    {
        StartGame();
        Deploy();
        Do("click HUD/Respawn/QuickSelectChamber", "frames 400", "click HUD/HUDContainer/Objectives/Objective(Clone)/Hide");
        Assert.Equal("Show", Shown("HUD/HUDContainer/Objectives/Objective(Clone)/Hide/HideLabel")); // the extraction's entry
        Do("key Tab", "click HUD/Menu/PrivacyToggle");
        Assert.True(DMTeamManager.DMTM.GetPrivateCrew());
        Assert.Equal("Set Crew Public", Shown("HUD/Menu/PrivacyToggle/Label"));

        Do("key Tab", "click HUD/Hud/Duelmaster", "click HUD/Contracts/Deployment/Regions/Tab(Clone)/Accept");
        Assert.Contains("Airman has joined Team 1. Awaiting additional captains.", Notifications());
        NotificationCenter.NotifyPinned("Kept");
        Do("frames 320"); // a toast leaves after 5 s, unless pinned
        Assert.Equal(new[] { "Kept" }, Notifications());
        Do("click QuestCanvas/Notifications/Notification(Clone)", "frames 320"); // unpinned: it leaves
        Assert.Empty(Notifications());
        NoErrors();
    }
}
