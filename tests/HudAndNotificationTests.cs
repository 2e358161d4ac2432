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
        Assert.Contains("Airman has joined Team 1. Awaiting additional captains.",
            Object.FindObjectsOfType<NotificationPopup>().Select(p => p.text.text));
        int shown = Object.FindObjectsOfType<NotificationPopup>().Length; // with the research's progress, from the hangar
        Do("click QuestCanvas/Notifications/Notification(Clone)", "frames 1"); // dismissed
        Assert.Equal(shown - 1, Object.FindObjectsOfType<NotificationPopup>().Length);
        NoErrors();
    }
}
