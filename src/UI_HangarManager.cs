/*
 * Runs the hangar's part stats popup, held in a static reference for access from elsewhere. A
 * selected part's cubeProps tooltip type decides which of four stat rows appear. Each call hides
 * every row, fills the ones that type needs, then chains through goto case to simpler types. Every
 * chain ends at BasicProp, which sets the name and mass. Pressure figures are divided by the
 * garage's totalPressure.
 */
using UnityEngine;
using UnityEngine.UI;

public class UI_HangarManager : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so the last instance to wake is the one reachable here.
    /// </summary>
    public static UI_HangarManager HangarHUD;

    [SerializeField]
    garage g;

    int TipTypeHash;
    int MoreInfoHash;
    int CycleTipsHash;

    public GameObject partStatsPopup;
    public Text partName;


    [SerializeField]
    PartStatHolder[] partStatHolders;

    GameObject currentPart;

    [System.Serializable]
    class PartStatHolder
    {
        public GameObject root;
        public Text title;
        public Text value;
    }


    void Awake()
    {
        // The popup starts hidden until a part is selected.
        HangarHUD = this;
        partStatsPopup.SetActive(false);
    }

    public void UpdateToolTips(GameObject part)
    {
        currentPart = part;
        PopulateToolTip(currentPart);
    }

    public void PopulateToolTip(GameObject part)
    {
        // A null part or one without cubeProps hides the popup rather than showing stale values.
        if (part == null)
        {
            partStatsPopup.SetActive(false);
            return;
        }

        cubeProps data = part.GetComponent<cubeProps>();
        if (data == null)
        {
            partStatsPopup.SetActive(false);
            return;
        }

        partStatsPopup.SetActive(true);

        // Rows left on from an earlier part would show through, so every row is cleared before
        // filling.
        foreach (var h in partStatHolders)
        {
            h.root.SetActive(false);
        }

        switch (data.ttType)
        {
            case cubeProps.tooltipType.BasicProp: // name, mass, 
                // Component.name gives the GameObject's name.
                partName.text = data.name;
                partStatHolders[0].value.text = data.mass.ToString();
                partStatHolders[0].title.text = "Mass";
                
                partStatHolders[0].root.SetActive(true);

                break;
            case cubeProps.tooltipType.RoundGun:
                if (g.totalPressure > 0)
                {
                    // P1 formats a ratio as a percentage with one decimal: a draw of 5 out of 20
                    // gives 25.0%.
                    partStatHolders[1].value.text = ((float)data.pressureDraw / g.totalPressure).ToString("P1");
                }
                else
                {
                    partStatHolders[1].value.text = "Infinity";
                }
                partStatHolders[1].title.text = "% Pressure Draw";

                partStatHolders[1].root.SetActive(true);
                // Falls through to BasicProp so pressure rows also show name and mass.
                goto case cubeProps.tooltipType.BasicProp;
            case cubeProps.tooltipType.BasicG:
                partStatHolders[1].value.text = ((float)data.pressure / g.totalPressure).ToString("P1");
                partStatHolders[1].title.text = "% Max Pressure";

                partStatHolders[1].root.SetActive(true);
                goto case cubeProps.tooltipType.BasicProp;
            case cubeProps.tooltipType.WeaponGroup:
                partStatHolders[2].title.text = "Weapon Group";
                partStatHolders[3].title.text = "Group % Pressure Draw";

                partStatHolders[2].value.text = data.groupNum.ToString();
                int rebate = 0;
                // Sums pressureDraw over all groupable parts sharing this group number. For an
                // ungrouped part (-1), that includes every other ungrouped groupable part.
                foreach (var c in g.partsThatExist)
                {
                    if (c.groupable && c.groupNum == data.groupNum)
                    {
                        rebate += c.pressureDraw;
                    }
                }

                partStatHolders[3].value.text = ((float)rebate / g.totalPressure).ToString("P1");
                // This overwrites the raw group number set above; the display is one-based, so
                // group 0 reads 1.
                if (data.groupNum == -1)
                {
                    partStatHolders[2].value.text = "Ungrouped";
                }
                else
                {
                    partStatHolders[2].value.text = (data.groupNum + 1).ToString();
                }

                partStatHolders[2].root.SetActive(true);
                partStatHolders[3].root.SetActive(true);
                // Chaining to RoundGun adds this part's own pressure draw in row 1, then name and
                // mass via BasicProp.
                goto case cubeProps.tooltipType.RoundGun;
            case cubeProps.tooltipType.WeaponGroupB:
                if (data.groupNum == -1)
                {
                    partStatHolders[2].value.text = "none";
                }
                else
                {
                    partStatHolders[2].value.text = (data.groupNum + 1).ToString();
                }
                partStatHolders[2].title.text = "Group";

                partStatHolders[2].root.SetActive(true);
                goto case cubeProps.tooltipType.RoundGun;
            // Puts the group in row 1 instead of row 2 and skips the pressure row, going straight
            // to BasicProp.
            case cubeProps.tooltipType.WeaponGroupC:
                if (data.groupNum == -1)
                {
                    partStatHolders[1].value.text = "none";
                }
                else
                {
                    partStatHolders[1].value.text = (data.groupNum + 1).ToString();
                }
                partStatHolders[1].title.text = "Group";

                partStatHolders[1].root.SetActive(true);
                goto case cubeProps.tooltipType.BasicProp;
            case cubeProps.tooltipType.AIGunnerMode:
                // groupNum 0 and 1 mean first and second priority; 2 and 3 mean no AI gunner and
                // show 3 or 4. Other values leave row 2's text unchanged.
                switch (data.groupNum)
                {
                    case -1:
                        partStatHolders[2].value.text = "No Priority";
                        break;
                    case 0:
                        partStatHolders[2].value.text = "1st Priority (" + 1 + ")";
                        break;
                    case 1:
                        partStatHolders[2].value.text = "2nd Priority (" + 2 + ")";
                        break;
                    case 2:
                    case 3:
                        partStatHolders[2].value.text = "No AI Gunner (" + (data.groupNum + 1) + ")";
                        break;
                }
                partStatHolders[2].title.text = "AI Gunner";

                partStatHolders[2].root.SetActive(true);
                goto case cubeProps.tooltipType.RoundGun;
        }
    }
}
