using System.IO;
using UnityEngine;

// Loads and saves PlayerLists as JSON files under persistentDataPath/<fileName>.json.
public static class ListSerializer
{
    static string PathOf(string fileName)
    {
        return Path.Combine(Application.persistentDataPath, fileName + ".json");
    }

    public static PlayerList GetLists(string fileName)
    {
        string path = PathOf(fileName);
        if (File.Exists(path))
        {
            return JsonUtility.FromJson<PlayerList>(File.ReadAllText(path));
        }
        return new PlayerList();
    }

    public static void SaveList(PlayerList list, string fileName, string listName)
    {
        list.listName = listName;
        File.WriteAllText(PathOf(fileName), JsonUtility.ToJson(list, true));
    }
}
