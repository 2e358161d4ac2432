/*
 * Shows a banner carrying the flag material of the clan that mainly influences the root object's
 * cell. It updates when the cell's influencer changes and hides the banner when there is none.
 */
using static GMData;
using UnityEngine;

public class InfluenceDisplay : MonoBehaviour
{
    public Renderer bannerRend;

    private void Start()
    {
        CellData cd = transform.root.GetComponent<CellData>();
        if (cd)
        {
            cd.influencerChangedEvent += InfluenceUpdate;
            if (cd.mainInfluencer != null)
                InfluenceUpdate(GMDataScript.GetClanData(cd.mainInfluencer.factionID));
            else
                InfluenceUpdate(null);
        }
        else
        {
            InfluenceUpdate(null);
        }
            
    }

    /// <summary>
    /// A null clan, which comes from a missing cell or an absent influencer, hides the banner.
    /// </summary>
    private void InfluenceUpdate(ClanData clanData)
    {
        if (clanData != null)
        {
            bannerRend.material = clanData.flag.bannerMaterial;
            bannerRend.gameObject.SetActive(true);
        }
        else
            bannerRend.gameObject.SetActive(false);
    }
}
