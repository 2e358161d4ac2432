using System;
using System.Collections.Generic;

// Dedicated server settings, kept as JSON in persistentDataPath/ServerSettings.txt (DMTeamManager, ServerBrowserUI).
[Serializable]
public class ServerInfo
{
    public string name = string.Empty;
    public int gameMode;
    public int map;
    public bool pvp;
    public int maxMass;
    public int maxPartCount;
    public int bonusTeamMass;
    public bool autoAI;
    public bool requireSteam;
    public int[] bannedParts = new int[0];
    public ulong[] steamAdmins = new ulong[0];
    public ulong[] steamModerators = new ulong[0];
    public ulong[] steamBans = new ulong[0];
    public List<string> admins = new List<string>();
    public List<string> moderators = new List<string>();
    public List<string> ipBans = new List<string>();
}
