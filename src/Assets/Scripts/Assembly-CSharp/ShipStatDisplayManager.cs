/*
 * Each time this object is enabled, it refreshes every listed stat display from the one garage,
 * and UpdateStats can be called to refresh them again.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ShipStatDisplayManager : MonoBehaviour
{
    [SerializeField]
    List<ShipStatUIDisplay> statDisplays = new List<ShipStatUIDisplay>();

    [SerializeField]
    garage g;

    private void OnEnable()
    {
        UpdateStats();
        
    }

    public void UpdateStats()
    {
        foreach (ShipStatUIDisplay ssud in statDisplays)
        {
            ssud.UpdateStat(g);
        }
    }


}
