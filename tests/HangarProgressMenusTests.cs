using System.Collections.Generic;
using System.Linq;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Challenge = QuestManager.Challenge;

// The hangar's challenges, quests, cosmetics, stockpile, guides and co-op building, from the start: its scenes and its commands.
public class HangarProgressMenusTests : EngineTest
{
    public HangarProgressMenusTests() { StartGame(); }

    static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

    // The texts shown at that path, in order.
    static string[] Texts(string path) => EngineHost.AllGameObjects.Where(g => g.activeInHierarchy && PathOf(g.transform) == path)
        .Select(g => g.GetComponent<Text>() ? g.GetComponent<Text>().text : g.GetComponent<TMP_Text>().text).ToArray();

    void Restart()
    {
        Do("quit");
        EngineHost.Reset();
        CatchErrors();
        StartGame();
    }

    [Fact]
    public void ChallengeMenuListsAGroupWithProgressAndDescribesTheChallengeUnderThePointer()
    {
        Do("click Canvas/Splash/Research", "key Mouse0 down", "click QuestCanvas/Research/Page1/HeavyWeaponry", "frames 150", "key Mouse0 up",
            "click QuestCanvas/Research/Back", "click Canvas/Splash/Challenges");
        Assert.Equal(new[] { "OpenedGuides", "RsHeavyWp", "RsMediumShips", "CompleteAllResearchEasy", "CompleteAllResearchMedium" },
            Texts("QuestCanvas/Challenges/ChallengeEntry(Clone)/Name"));
        Assert.Equal(new[] { "0/1", "1/1", "0/1", "1/2", "1/2" }, Texts("QuestCanvas/Challenges/ChallengeEntry(Clone)/Progress"));
        Do("hover QuestCanvas/Challenges/ChallengeEntry(Clone)");
        Assert.Equal("Open a guide.", Texts("QuestCanvas/Challenges/Description").Single());
        Do("click QuestCanvas/Challenges/Group3");
        Assert.Equal("AchDeliveryFirst", Texts("QuestCanvas/Challenges/ChallengeEntry(Clone)/Name")[0]);
        NoErrors();
    }

    [Fact]
    public void AQuestShowsItsObjectivesAndPaysItsRewardOnlyOnceMet()
    {
        Do("click Canvas/Splash/Quests", "click QuestCanvas/Quests/Open/Quest0");
        Assert.Equal(Enumerable.Repeat("0/1", 7), Texts("QuestCanvas/Quests/Objective(Clone)/Progress")); // a stage per resource mined
        Do("click QuestCanvas/Quests/Open/Quest13");
        Assert.Throws<System.ArgumentException>(() => Do("click QuestCanvas/Quests/ClaimReward")); // its daily objective unmet: no claim
        var daily = QuestManager.qm.allQuests[13];
        QuestManager.qm.ForceAdvanceChallenge(daily.questStages[0].questChallenge);
        Do("click QuestCanvas/Quests/Open/Quest13", "click QuestCanvas/Quests/ClaimReward");
        Assert.Equal(daily.completionReward.GetResource().Sum(r => r.cost), QuestManager.qm.resourceStockpile.resources.Sum());
        NoErrors();
    }

    [Fact]
    public void StockpileShowsEachResourceBesideItsAmount()
    {
        var haul = new int[CargoParcel.allCargoDatas.acquireableCargoCount];
        haul[CargoParcel.CargoItem.wood.CargoToIndex()] = 40;
        QuestManager.qm.AddToStockpile(haul, QuestManager.StockpileTypes.itemsGained);
        Restart(); // back in the hangar
        Do("click Canvas/Splash/Stockpile");
        var names = Texts("QuestCanvas/Stockpile/Resources").Single().Split('\n');
        var amounts = Texts("QuestCanvas/Stockpile/Stockpile").Single().Split('\n');
        Assert.Equal("40", amounts[System.Array.IndexOf(names, "Wood")]);
        NoErrors();
    }

    [Fact]
    public void AnEquippedCosmeticIsKeptAfterARestart()
    {
        Do("click Canvas/Splash/Cosmetics", "click QuestCanvas/Cosmetics/CosmeticEntry(Clone)#2");
        Restart();
        Do("click Canvas/Splash/Cosmetics");
        Assert.Equal("MurmilloHead", Texts("QuestCanvas/Cosmetics/Description").Single());
        Assert.Contains(QuestManager.Cosmetic.murmilloHead, QuestManager.qm.cosmeticLoadout);
        Assert.DoesNotContain(QuestManager.Cosmetic.airmanHead, QuestManager.qm.cosmeticLoadout);
        NoErrors();
    }

    [Fact]
    public void AGuideLinkShowsItsPageAndOpeningAGuideStoresItsSteamAchievement()
    {
        Do("click Canvas/Splash/Build", "key Tab", "click Canvas/PartMenus/PartsMenu/Depot/Parts/Cannon", "click Canvas/PartMenus/PartsMenu/PartInfo/GuideLink(Clone)#3");
        Assert.StartsWith("<b>Pressure</b>", Texts("QuestCanvas/Tutorials/Scroll/Page/Text(Clone)").Single());
        Assert.True(QuestManager.qm.IsChallengeComplete(Challenge.openedGuides));
        Assert.True(SteamUserStats.GetAchievement("GUIDE_OPENED", out bool achieved) && achieved);
        Do("click QuestCanvas/Tutorials/Back");
        Assert.Equal("Cannon", Texts("Canvas/PartMenus/PartsMenu/PartInfo/Name").Single()); // back in the parts menu
        NoErrors();
    }

    [Fact]
    public void AFriendIsAcceptedFromTheDialogAndDisableJoiningTurnsTheNextAway()
    {
        CSteamID friend = new CSteamID(76561190000000777UL), other = new CSteamID(76561190000000778UL);
        foreach (var f in new[] { friend, other }) SteamNetworking.Friends[f] = new List<byte[]>();
        Do("click Canvas/Splash/Build", "key Tab"); // the parts menu and its options
        SteamNetworking.Deliver(friend, new byte[8]); // ChatManager.JoinFriendsLobby's request
        Do("frames 1");
        Assert.Equal("[unknown] wants to join you", Texts("Canvas/AcceptDialog/Text").Single());
        Do("click Canvas/AcceptDialog/Accept", "frames 10");
        Assert.Empty(Texts("Canvas/AcceptDialog/Text"));
        Assert.Equal("[unknown]\n", Texts("Canvas/PartMenus/Options/CoopBuild/Builders").Single());
        Assert.NotEmpty(SteamNetworking.Friends[friend]); // accepted and synced

        Do("click Canvas/PartMenus/Options/CoopBuild/DisableJoining");
        SteamNetworking.Deliver(other, new byte[8]);
        Do("frames 5");
        Assert.Empty(Texts("Canvas/AcceptDialog/Text"));
        Assert.Empty(SteamNetworking.Friends[other]);
        NoErrors();
    }
}
