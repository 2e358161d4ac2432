/*
 * Serializable stats for one part: hit points, mass, damage reduction, offsets, pressure values
 * and neighbour indices.
 */
using UnityEngine;

[System.Serializable]
public class partProps
{
    public int maxHp;
    public float mass;
    public int damageReductionPercent;
    public bool blastResist;
    public Vector3 thrustOff;
    public Vector3 COMOff;
    public int pressure;
    public int pressureDraw;
    public int[] neighbors;
    public int fp;
}
