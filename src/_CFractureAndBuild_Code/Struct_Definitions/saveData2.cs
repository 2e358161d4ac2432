/// <summary>
/// Ship save holding only part IDs, rotation and position components, weapon groups and a version
/// number. objID starts empty rather than null.
/// </summary>
[System.Serializable]
public class saveData2
{
    public int[] objID = new int[0];
    public float[] rotx;
    public float[] roty;
    public float[] rotz;
    public float[] rotw;
    public float[] posx;
    public float[] posy;
    public float[] posz;
    public int[] savedWeaponGroups;
    public int version;
}
