// The sea monster (the Mechalodon, "Summon it on the coast of Table."): a ship of one part no player can build, its body
// (SharkManager: the monster's AI, defending the cell it is summoned in, hunting the strongest ship near it), with its fin
// and tail as slave parts, its vitals (each destroyed one wounds it and rewards its attackers); summoned by a bell on the
// home isle's coast into the sea below it. No art: blank placeholders.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

static partial class Scenes
{
    internal static partial class LW
    {
        public static void Shark(SharkManager s, shipPart sp, cubeProps cp)
        {
            Set(s, "sp", sp); Fill(s, "a", "huffAudSrc");
            var vital = typeof(SharkManager).GetNestedType("ShipVital", BindingFlags.NonPublic);
            var vitals = Array.CreateInstance(vital, 2);
            sp.slaves = new[] { ("Fin", QuestManager.Challenge.sharkFinsDestroyed), ("Tail", QuestManager.Challenge.sharkJointsDestroyed) }.Select((v, i) =>
            {
                var part = Prefab(v.Item1, s.transform, typeof(BoxCollider), typeof(shipPart)).GetComponent<shipPart>();
                part.buildGO = cp.gameObject; // its stats are the body's
                var wound = Prefab(v.Item1 + "Wound", s.transform);
                wound.SetActive(false);
                var sv = Activator.CreateInstance(vital, true);
                Set(sv, "part", part); Set(sv, "setActiveWhenDestroyed", wound); Set(sv, "destructionChallenge", v.Item2);
                Set(sv, "destructionReward", new cubeProps.PartCost(CargoParcel.CargoItem.cyprium, 10));
                vitals.SetValue(sv, i);
                return part;
            }).ToArray();
            sp.hasSlaves = true; cp.numberOfParts = 3;
            Set(s, "vitals", vitals);
            Set(s, "hp", 2); // both vitals destroyed: the monster is defeated
            foreach (var f in new[] { "combatTactics", "combatTacticModifiers" })
            {
                var t = FieldOf(typeof(SharkManager), f).FieldType.GetElementType();
                var all = Enum.GetValues(t);
                var arr = Array.CreateInstance(t, all.Length);
                all.CopyTo(arr, 0);
                Set(s, f, arr);
            }
        }

        // the bell at the north-west corner of the isle's spur (at head height: a blow of the fists rings it), rung at night; the
        // monster surfaces 150 m off the isle's south shore
        static void SharkBell(GameObject island)
        {
            var bell = Bell(island, new Vector3(-5.5f, 120.9f, -1.7f), ShipText(Save((Parts.Mechalodon, 24, 0, 24))));
            bell.name = "MechalodonBell";
            Set(bell, "effect", 0); // a bounty, no buff
            Set(bell, "spawnLocation", new Vector3(0, -5, -330));
            Set(bell, "summoningQuest", QuestManager.Challenge.sharksSummoned);
        }
    }
}
