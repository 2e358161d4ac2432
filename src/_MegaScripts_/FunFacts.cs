/*
 * Picks five distinct tips at random from a fixed list when the object starts, shows them one at a
 * time, and lets the player page through them with the horizontal move input. Start fills
 * selectedTips with indices into possibleTips and shows the first one. Update then steps
 * visibleTip left or right within 0 to 4 and refreshes the tip text and the position counter. The
 * pick and the paging share tipsToShow, selectedTips and visibleTip, and nothing resets them after
 * Start.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class FunFacts : MonoBehaviour
{
    /// <summary>
    /// Each entry is one tip, shown whole in tipText. Entries can be added or removed with no other
    /// change, because Start draws from the array's current length, as long as the array holds at
    /// least tipsToShow entries.
    /// </summary>
    string[] possibleTips = new string[]
    {
        "Hold Q while steering your ship to set targeting preferences.",
        "Defensive targeting prevents turrets from attacking ships without a bounty.",
        "Auto turrets will obey orders issued by the pilot of the ship.",
        "Press 0 to unequip the tool you are carrying.",
        "Place scrap boxes next to what needs to be repaired.",
        "Grappling guns can be used to pick up parcels if you have empty inventory space.",
        "Hold SHIFT when equipping a tool to drop it.",
        "Tools can be returned to any matching cabinet.",
        "Set AI gunner priority in the hangar with 1 and 2.",
        "Block AI gunners from using a turret in the hangar with 3 or 4.",
        "A well timed grapple can break a deadly fall.",
        "Missiles can be shot down and ridden.",
        "If you lose connection to the server, an offline session will automatically start.",
        "Drones are best destroyed with firearms.",
        "Destroying the drone bay will instantly detonate all its drones.",
        "Cargo does not slow a ship down. It only weighs it down.",
        "Cargo ships only target ships with a bounty.",
        "Boarding charges deal damage equal to a percentage of the HP of the part they are placed on.",
        "Mustaches are cool.",
        "Auto turrets consume pressure even while active and not shooting.",
        "A captain can toggle crew privacy settings with the chat command /private.",
        "Lobby players can be invited to your crew with /invite and their player name.",
        "Cargo bearing forts call for reinforcements when defeated or when they lose cargo.",
        "Blast cannons are difficult to aim but offer unmatched damage potential for their firepower cost.",
        "Adjusting sails only improves wind alignment and will not turn your ship.",
        "The three needles on the pilot seat correspond to speed, angular velocity, and wind direction.",
        "Wisps of wind become visible when adjusting sails.",
        "Sails adjust all connected sails when adjusted.",
        "Adjustable cannons adjust with all nearby adjustable cannons.",
        "Adjustable cannons can be aimed and fired from a gunner steering wheel or control station.",
        "Auto turrets have limited rotation. Single auto turrets can spin 360 degrees.",
        "Ghost ships appear after sunset and are faster than their corporeal counterparts.",
        "Friendly airmen can repair each other using a hammer and scrap.",
        "Scrap is required to repair.",
        "Scrap can be refilled at forts across the map.",
        "Damaged components can be repaired at outposts across the map.",
        "Tool cabinets can be restocked at forts across the map.",
        "Increasing your reputation at forts provides more contract options.",
        "Extracting cargo at forts provides resources and reputation.",
        "Sky whales are peaceful creatures; attacking them will earn you a bounty.",
        "The Mechalodon is a fearsome creature. Summon it on the coast of Table.",
        "Many turret weapons have long reload times. Dismount and repair while you wait.",
        "Airmen can survive underwater but quickly sink to the bottom.",
        "Submerging an engine's exhaust prevents it from generating pressure.",
        "Chopping down trees provides scrap.",
        "Weapons act as hard points, increasing the HP of parts they are mounted to.",
        "Hold F to force all steering wheel inputs to neutral.",
        "Join the official Airmen Discord!",
        "Scrap can be returned to a scrap box by holding down E.",
        "When a ship's mass is reduced to less than its firepower, guns will be disabled.",
        "Ally other crews on the scoreboard to share resource cache rewards.",
        "Stronger installations appear for heavier groups of allies.",
        "AI gunners are very accurate but cannot leave the turret.",
        "Hammers repair the part you hit and all connected parts at a reduced rate.",
        "The lever action fires faster but the carbine can kill in one headshot.",
        "Torpedo pods can fire underwater, unlike other cannons.",
        "Autohammers consume pressure while active and not repairing.",
        "Some weapons lose accuracy as they fire, control your fire rate to make the most of the magazine.",
        "Only ships with a skull bounty can claim another skull bounty.",
        "Destroyed parts are partially refunded when a ship is extracted.",
        "Magnetic drives propel ships at high speeds but turning or slowing down stops the drive.",
        "Magnetic drives are a powerful mobility tool but must charge up before activating.",
        "Damaging a magnetic drive while it charges cancels the charging process.",
        "Propellers spin slower in reverse.",
        "Rudders turn around a single axis. Place them correctly or they offer no benefit.",
        "Pressure wells quickly lose pressure when damaged.",
        "Ships gain bonus pursuit speed when moving towards another ship.",
        "Later researched weapons are not stronger than their earlier researched counterparts.",
        "Boarding charges can be disarmed by activating them or hitting them with a firearm.",
        "If the boarding charge icon stops spinning, there is not enough time to disarm it by activation.",
        "Damaging or destroying another ship's dragoons will not earn a bounty.",
        "Solo Expedition gives all the same rewards as an Online Expedition.",
        "Some parts can only be unlocked by completing quests.",
        "Some parts require multiple researches to unlock.",
        "Respawning is often the fastest way back to your ship.",
        "You can respawn at any time as long you home ship has pressure and a respawn chamber.",
        "Refined parcels provide three times the resources of a normal parcel of the same resource.",
        "Refineries convert one parcel of the matching resource into a refined variety.",
        "Nobody reads these!",
        "Airmen cannot swim.",
        "Bunker cannons are easy targets for high accuracy weapons like bone and quad cannons.",
        "Beware the guardian of the demon glass.",
        "The bash of a rifle is more effective than fisticuffs.",
        "Airmen are constructed with temporary extra durability to help fight off immediate enemy threats."
    };

    /// <summary>
    /// Start sets only tipText; the progress label keeps its scene value until the first horizontal
    /// press.
    /// </summary>
    [SerializeField] UnityEngine.UI.Text tipText;
    [SerializeField] UnityEngine.UI.Text tipProgressText;

    /// <summary>
    /// Sets how many tips are picked and paged through. selectedTips has the same length and the
    /// progress label's /5 matches it, so all three change together.
    /// </summary>
    int tipsToShow = 5;
    int[] selectedTips = new int[5];
    /// <summary>
    /// Position in selectedTips of the tip on screen, not an index into possibleTips.
    /// </summary>
    int visibleTip;

    void Start()
    {
        int available = possibleTips.Length;

        // Indices already picked, checked so no tip appears twice in one set.
        List<int> usedTips = new List<int>();
        for(int i = 0; i < tipsToShow; i++)
        {
            // Random.Range with ints excludes the upper bound, so next runs from 0 to the last tip
            // index.
            int next = UnityEngine.Random.Range(0, available);
            if(usedTips.Contains(next))
            {
                // A repeated draw undoes the step and tries again, so the loop runs until five
                // distinct indices are found. With fewer than five tips it would never end.
                i--;
                continue;
            }
            else
            {
                usedTips.Add(next);
                // Each new index is stored at the position it will be paged to, so selectedTips[0]
                // is the first tip shown.
                selectedTips[i] = next;
            }
        }
        // Showing selectedTips[0] here matches visibleTip starting at 0.
        tipText.text = possibleTips[selectedTips[0]];
        visibleTip = 0;
    }

    void Update()
    {
        // Acts only on the frame the button goes down, so holding it moves one tip, not one per
        // frame.
        if (UniversalInput.currentInput.GetButtonDown(UniversalControl.moveHorizontal))
        {
            // The sign of the raw axis picks the direction: positive steps forward, zero or
            // negative steps back.
            if(UniversalInput.currentInput.GetAxisRaw(UniversalControl.moveHorizontal) > 0)
            {
                // Stepping stops at the last picked tip rather than wrapping, so on tip 5 of 5 a
                // further press changes nothing.
                if(visibleTip + 1 < tipsToShow)
                {
                    visibleTip++;
                    tipText.text = possibleTips[selectedTips[visibleTip]];
                }
            }
            else
            {
                // Likewise, the first tip is the lower stop.
                if(visibleTip > 0)
                {
                    visibleTip--;
                    tipText.text = possibleTips[selectedTips[visibleTip]];
                }
            }

            // The label is rewritten on every press, even at an end; on tip index 2 it reads 3/5.
            tipProgressText.text = (visibleTip + 1).ToString() + "/5";
        }
    }
}
