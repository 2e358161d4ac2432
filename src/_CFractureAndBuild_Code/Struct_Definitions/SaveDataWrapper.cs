/*
 * Wraps a SaveData3 ship save with a tag, names and summary stats. It also loads PNG thumbnails
 * from the images folder under the persistent data path. The implicit conversion lets a wrapper be
 * passed wherever SaveData3 is expected and turns a null wrapper into null.
 */
using System.IO;
using UnityEngine;

[System.Serializable]
public class SaveDataWrapper
{
    public string tag = "All";
    public SaveData3 saveData;
    public string shipName;
    public string vanityName;
    public float mass;
    public int cargoCapacity;
    public int shipClass;
    public float speed;

    public bool GetThumbnailFromDisk(out Texture2D tex)
    {
        // The thumbnail is found by shipName, so a ship's file name and its image name must match.
        string path = Application.persistentDataPath + "/images/" + shipName + ".png";
        if (File.Exists(path))
        {
            // LoadImage replaces the 2×2 size with the PNG's own size. Point filtering keeps
            // pixels sharp when scaled.
            tex = new Texture2D(2, 2);
            tex.filterMode = FilterMode.Point;
            var fileData = File.ReadAllBytes(path);
            ImageConversion.LoadImage(tex, fileData);
            return true;
        }
        tex = null;
        return false;
    }

    public static implicit operator SaveData3(SaveDataWrapper sdw)
    {
        if (sdw == null)
            return null;

        return sdw.saveData;
    }

    /// <summary>
    /// Same lookup as the instance method, but for any name n, with no wrapper needed.
    /// </summary>
    public static bool GetThumbnailFromDisk(out Texture2D tex, string n)
    {
        string path = Application.persistentDataPath + "/images/" + n + ".png";
        if (File.Exists(path))
        {
            tex = new Texture2D(2, 2);
            tex.filterMode = FilterMode.Point;
            var fileData = File.ReadAllBytes(path);
            ImageConversion.LoadImage(tex, fileData);
            return true;
        }
        tex = null;
        return false;
    }
}
