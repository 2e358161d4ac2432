/*
 * Editor check that keeps each faction's incomingAttacks as the mirror of the other factions'
 * outgoingAttacks indices.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

public class CombatWebTest : MonoBehaviour
{
    [Serializable] private class Faction
    {
        public int power;
        public List<int> outgoingAttacks = new List<int>();
        public List<int> incomingAttacks = new List<int>();
    }
    [SerializeField] Faction[] factions = new Faction[0];

    void OnValidate()
    {
        for (int i = 0; i < factions.Length; i++)
        {
            foreach(int edge in factions[i].outgoingAttacks)
            {
                Faction target = factions[edge];
                if (!target.incomingAttacks.Contains(i)) target.incomingAttacks.Add(i);
            }
            // Drops incoming entries that the attacker no longer lists; every outgoing index must
            // be a valid faction index, or the lookup throws.
            factions[i].incomingAttacks.RemoveAll(j => !factions[j].outgoingAttacks.Contains(i));
        }
    }
}
