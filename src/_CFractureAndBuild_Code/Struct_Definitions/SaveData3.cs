using UnityEngine;

/// <summary>
/// The byte arrays store position and rotation more compactly than float arrays, as the field notes
/// state.
/// </summary>
[System.Serializable]
public class SaveData3
{
    public int[] objID = new int[0];
    public byte[] rot; //16byte -> 4byte
    public byte[] posx; //4byte ->1byte
    public byte[] posy; //4byte ->1byte
    public byte[] posz; //4byte ->1byte
    public sbyte[] savedWeaponGroups;
    public int version;
}
