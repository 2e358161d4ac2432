using System;
using System.Collections.Generic;

// A list of players kept across sessions (crew ban list, chat mute list); saved by ListSerializer.
[Serializable]
public class PlayerList
{
    [Serializable]
    public class UserRecord
    {
        public ulong steamID;
        public string recordedUnderAlias;
    }

    public string listName = string.Empty;
    public List<UserRecord> users = new List<UserRecord>();
}
