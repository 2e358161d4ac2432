using UnityEngine;

// One cell's tile on the world map: shows the border colour of the faction that controls the cell.
public class InfluenceMapDisplay : MonoBehaviour
{
    public CellData cd;
    public Renderer rend;

    private void Start()
    {
        UpdateDisplay();
    }

    public void UpdateDisplay()
    {
        if (!rend)
        {
            return;
        }
        GMData.ClanData clan = cd && cd.mainInfluencer != null && GMData.GMDataScript ? GMData.GMDataScript.GetClanData(cd.mainInfluencer.factionID) : null;
        if (clan != null && clan.flag != null)
        {
            rend.material = clan.flag.borderMaterial;
            rend.gameObject.SetActive(true);
        }
        else
        {
            rend.gameObject.SetActive(false);
        }
    }
}
