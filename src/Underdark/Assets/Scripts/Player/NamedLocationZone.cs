/*
 * On entry by the fully loaded, non-spectating local player, shows a popup with the location name
 * and advances each entrance challenge by 1, unless this name was the last one entered.
 */
using UnityEngine;

public class NamedLocationZone : EnterableZone
{
    public string locationName;
    [SerializeField]
    private QuestManager.Challenge[] entranceChallenges;
    /// <summary>
    /// Shared by all zones, so re-entering a location, or entering another zone with the same name,
    /// shows nothing.
    /// </summary>
    public static string lastEnteredLocation = string.Empty;
    public override void ZoneEntered(playercontrol pc)
    {
        if (!playercontrol.localPC.cmds.completelyLoadedIn)
        {
            return;
        }
        if (playercontrol.localPC.spectating)
        {
            return;
        }
        if(lastEnteredLocation != locationName)
        {
            UI_HUDManager.HUDCanvas.QuestCompletePopup(locationName, string.Empty, string.Empty);
            lastEnteredLocation = locationName;
            foreach (var item in entranceChallenges)
            {
                QuestManager.qm.AdvanceChallenge(item, 1);
            }
        }
    }

    /// <summary>
    /// Editor reset copies the name from a Note component when one is present.
    /// </summary>
    public void Reset()
    {
        Note note = GetComponent<Note>();
        if(note != null)
        {
            locationName = note.note;
        }
    }
}
