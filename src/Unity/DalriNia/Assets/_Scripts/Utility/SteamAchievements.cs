/*
 * A plain class that links QuestManager challenges to Steam achievements. When SteamManager
 * reports Steam as initialized, the constructor requests current stats, registers three Steam
 * callbacks, and grants any achievement whose linked challenge is already complete but still
 * locked on Steam. AdvanceAchievement sets one achievement by its table index and uploads it with
 * StoreStats; it does nothing unless the stats request succeeded. The callbacks fire only when
 * SteamManager calls SteamAPI.RunCallbacks from its Update.
 */
using UnityEngine;
using Steamworks;

public class SteamAchievements
{
    /// <summary>
    /// Each entry's position equals its achievementID, and a challenge's linkedAchievement is used
    /// as the index into this table.
    /// </summary>
    private Achievement_t[] achievements = new Achievement_t[]
    {
        new Achievement_t { achievementID = 0, achievementAPIName ="DELIVERY_FIRST"}, //deliver first parcel
        new Achievement_t { achievementID = 1, achievementAPIName = "HUNT_FIRST"}, //kill first whale
        new Achievement_t { achievementID = 2, achievementAPIName = "RESCUE_FIRST"}, //rescue first parcel from shipwreck
        new Achievement_t { achievementID = 3, achievementAPIName ="CAPTURE_FIRST"}, //capture first installation
        new Achievement_t { achievementID = 4, achievementAPIName = "HARVEST_FIRST"}, //first ore piece harvest
        new Achievement_t { achievementID = 5, achievementAPIName = "WHALE_KILL"}, //kill a whale
        new Achievement_t { achievementID = 6, achievementAPIName = "MECHALODON_KILL"}, //kill a mechalodon
        new Achievement_t { achievementID = 7, achievementAPIName = "INSTALLATION_CLEAR"}, //kill all installation defenders
        new Achievement_t { achievementID = 8, achievementAPIName = "HUNT_A_RANK_FIRST"}, //high hunter contract
        new Achievement_t { achievementID = 9, achievementAPIName = "GHOST_SHIP_DESTROYED"}, //destroy first ghost ship
        new Achievement_t { achievementID = 10, achievementAPIName = "GHOST_SHIP_CLEAR"}, //full clear ghost ship
        new Achievement_t { achievementID = 11, achievementAPIName = "SMUGGLING_FIRST"}, //reach 10000 gold while smuggling    
        new Achievement_t { achievementID = 12, achievementAPIName = "FRANCIS_DRAKE"},
        new Achievement_t { achievementID = 13, achievementAPIName = "PIRATE_HUNTER"}, //kill first pirate
        new Achievement_t { achievementID = 14, achievementAPIName = "GUIDE_OPENED"}, //hidden achieve, go to the guide section
        new Achievement_t { achievementID = 15, achievementAPIName = "EASY_RS_COMPLETE"}, //hidden achieve, complete EASY randomized ship levels
        new Achievement_t { achievementID = 16, achievementAPIName = "MEDIUM_RS_COMPLETE"}, //hidden achieve, complete MEDIUM randomized ship levels
        new Achievement_t { achievementID = 17, achievementAPIName = "HARD_RS_COMPLETE"} //hidden achieve, complete HARD randomized ship levels
    };

    private ulong appID;
    private uint numAchievements;

    private bool initialized = false;

    /// <summary>
    /// The callback objects are kept in fields so they stay registered, because Steamworks.NET
    /// unregisters a Callback once its object is finalized.
    /// </summary>
    private Callback<UserStatsReceived_t> userStatsReceived_T;
    private Callback<UserStatsStored_t> userStatsStored_T;
    private Callback<UserAchievementStored_t> userAchievementStored_T;

    public SteamAchievements()
    {
        bool status;
        // Reading Initialized goes through SteamManager.Instance, which creates a SteamManager
        // object if none exists yet.
        if (SteamManager.Initialized)
        {
            appID = 647740;
            // A true return sets initialized, which AdvanceAchievement requires. The stats
            // themselves arrive later through UserStatsReceived_t.
            if (SteamUserStats.RequestCurrentStats())
            {
                initialized = true;

                numAchievements = (uint)achievements.Length;

                userStatsReceived_T = Callback<UserStatsReceived_t>.Create(UserStatsRecieved);

                userStatsStored_T = Callback<UserStatsStored_t>.Create(UserStatsStored);

                userAchievementStored_T = Callback<UserAchievementStored_t>.Create(UserAchievementStored);
            }
            // This loop runs even if the stats request failed, but AdvanceAchievement then returns
            // false without touching Steam. QuestManager.qm must exist at this point.
            foreach (QuestManager.ChallengeData cd in QuestManager.qm.challengeDatum)
            {
                if (cd.linkedToAchievement && QuestManager.qm.IsChallengeComplete(cd.challenge) )
                {
                    // Only achievements that Steam reads successfully and reports as still locked
                    // are set. A failed read skips that challenge.
                    if(SteamUserStats.GetAchievement(achievements[(int)cd.linkedAchievement].achievementAPIName, out status))
                    {
                        if (status == false)
                        {
                            AdvanceAchievement(cd.linkedAchievement);
                        }
                    }

                }
            }

            return;
        }
        Debug.Log("steam not initialized, skipping achievement launch");
    }

    private void UserStatsRecieved(UserStatsReceived_t result)
    {
        if ((result.m_eResult == EResult.k_EResultOK) && (result.m_nGameID == appID) && (result.m_steamIDUser == SteamUser.GetSteamID()))
        {
            
        }
    }

    private void UserStatsStored(UserStatsStored_t result)
    {
        Debug.Log("stored some stats");
    }

    private void UserAchievementStored(UserAchievementStored_t result)
    {
        Debug.Log("stored some achievements");
    }



    /// <summary>
    /// The index must be within the 18-entry table; for example, 0 sets DELIVERY_FIRST.
    /// SetAchievement marks the achievement, StoreStats uploads it, and the result of StoreStats is
    /// returned.
    /// </summary>
    public bool AdvanceAchievement(uint achievementIndex)
    {
        if (initialized)
        {
            SteamUserStats.SetAchievement(achievements[achievementIndex].achievementAPIName);

            return SteamUserStats.StoreStats();
        }
        return false;
    }



    /// <summary>
    /// The table fills only achievementID and achievementAPIName; the other fields keep their
    /// default values.
    /// </summary>
    private struct Achievement_t
    {
        public int achievementID;
        public string achievementAPIName;
        public string name;
        public string description;
        public bool achieved;
        public int iconImage;
    }

}
