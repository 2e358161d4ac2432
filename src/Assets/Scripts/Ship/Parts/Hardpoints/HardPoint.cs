/*
 * When the ship finalizes, a hard point splits a third of its max HP evenly among neighbors that
 * have HP, hard points included in the count. Only non-hard-point neighbors below 2000 gain the
 * share, capped at 2000, and they are healed to full. For example, max HP 3000 with two counted
 * neighbors gives each +500.
 */
using UnityEngine;

public class HardPoint : MonoBehaviour
{
    int bonusHP = 1000;
    int maxWithBonus = 2000;
    void Awake()
    {
        GetComponent<shipPart>().initialize += RegisterToFinalize;
    }

    void RegisterToFinalize()
    {
        transform.root.GetComponent<shipManager>().SubscribeFinalize(ApplyBonusHP);
    }

    void ApplyBonusHP()
    {
        shipProps shipProps = gameObject.transform.root.GetComponent<shipProps>();
        shipPart sp = GetComponent<shipPart>();
        if (sp.props.neighbors.Length >= 1)
        {
            int[] neighbors = sp.props.neighbors;
            int ptsToSplit = 0;
            foreach (int num in neighbors)
            {
                if (shipProps.parts[num].props.maxHp>0)
                {
                    ptsToSplit++;
                }
            }
            if (ptsToSplit == 0)
            {
                return;
            }
            bonusHP = sp.props.maxHp / ptsToSplit / 3;
            foreach (int i in neighbors)
            {
                if (shipProps.parts[i].props.maxHp > 0 && shipProps.parts[i].props.maxHp < maxWithBonus && !shipProps.parts[i].GetComponent<HardPoint>())
                {
                    shipProps.parts[i].props.maxHp = Mathf.Clamp(shipProps.parts[i].props.maxHp + bonusHP, 0, maxWithBonus);
                    shipProps.parts[i].hp = shipProps.parts[i].props.maxHp;
                }
            }
        }
    }
}
