/*
 * Writes one chosen garage statistic into a text field when ShipStatDisplayManager asks for an
 * update, formatting each number in its own way.
 */
using UnityEngine;
using UnityEngine.UI;
public class ShipStatUIDisplay : MonoBehaviour
{

    [SerializeField]
    ShipStatDisplayManager manager;

    [SerializeField]
    Text statText;

    [SerializeField]
    ShipStat statToShow;

    public void UpdateStat(garage g)
    {
        switch (statToShow)
        {
            default:
                break;

            case ShipStat.weaponHP:
                statText.text = g.weaponHP.ToString();
                break;
            case ShipStat.balloonHP:
                statText.text = g.balloonHP.ToString();
                break;
            case ShipStat.engineHP:
                statText.text = g.engineHP.ToString();
                break;
            case ShipStat.wellHP:
                statText.text = g.wellHP.ToString();
                break;
            case ShipStat.propellerHP:
                statText.text = g.propellerHP.ToString();
                break;
            case ShipStat.topSpeed:
                statText.text = g.topSpeed.ToString("0.00");
                break;
            case ShipStat.thrust:
                statText.text = g.fThrustClamp.ToString("0");
                break;
            case ShipStat.thrustCap:
                // The thrust cap is derived from total mass times 0.36 times 1.53 (about 0.55).
                // For example, a mass of 1000 shows "551".
                statText.text = (0.36f * g.totalMass * 1.53f).ToString("0");
                break;
            case ShipStat.drag:
                // Drag is scaled by 10000 and rounded. For example, 0.0125 shows "125".
                statText.text = (g.finalDrag * 10000f).ToString("0");
                break;
            case ShipStat.weaponHPperFP:
                // Weapon HP divided by a tenth of the final firepower. For example, 500 HP and
                // firepower 200 give 500 / 20, shown as "25.00".
                float c = g.weaponHP;
                c /= (g.GetFinalFirepower()/10);
                statText.text = c.ToString("0.00");
                break;
            case ShipStat.verticalTopSpeed:
                statText.text = g.topSpeedVertical.ToString("0.00");
                break;
            case ShipStat.verticalThrust:
                statText.text = g.vThrustClamp.ToString("0");
                break;
            case ShipStat.none:
                break;

        }
    }

    /// <summary>
    /// pressureDrawPerThrust and hitPointsPerThrust have no case in UpdateStat, so they reach
    /// default and leave the text as it was, like none.
    /// </summary>
    enum ShipStat
    {
        none,
        weaponHP,
        balloonHP,
        engineHP,
        wellHP,
        propellerHP,
        topSpeed,
        thrust,
        thrustCap,
        pressureDrawPerThrust,
        hitPointsPerThrust,
        drag,
        weaponHPperFP,
        verticalTopSpeed,
        verticalThrust
    }
}
