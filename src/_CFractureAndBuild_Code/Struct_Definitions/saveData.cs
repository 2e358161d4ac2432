/*
 * Stores a ship as many per-field arrays: colour channels, existence flags, IDs, quaternion
 * rotation and position components, names, health, CPU, mass, cost, multicube flags, neighbour
 * coordinate lists, connections with masks, and weapon groups. Being Serializable lets it be
 * written out as one object.
 */
using System.Collections.Generic;

[System.Serializable]
public class saveData
{
    public float[] clrr;
    public float[] clrg;
    public float[] clrb;
    public bool[] exists;
    public int[] objID;
    public float[] rotx;
    public float[] roty;
    public float[] rotz;
    public float[] rotw;
    public float[] posx;
    public float[] posy;
    public float[] posz;
    public string[] cubeName;
    public float[] MaxHp;
    public float[] hp;
    public int[] CPU;
    public float[] mass;
    public int[] cost;
    public bool[] isMultiCube;
    public bool[] isCustom;
    public bool[] isPresetMulti;
    public List<float>[] pBrothersx;
    public List<float>[] pBrothersy;
    public List<float>[] pBrothersz;

    public List<float>[] brothersx;
    public List<float>[] brothersy;
    public List<float>[] brothersz;
    public int[][] connections; //Array (Indicies of objects to connect to) of an Array (The Multicube) of array of indicies (of loyal ints)
    public int[][] connectionMask;
    public int[] savedWeaponGroups;
}
