/*
 * Deploys smoke from nearby engines on a cooldown. Once the ship finalizes, the part claims up to
 * four engines by searching outward through part neighbours, marking each claimed engine so no
 * other search takes it. While the part is active, each time the efficiency-scaled timer passes
 * the cooldown, it resets and every claimed living engine drops smoke. The part adds its pressure
 * draw only during the recharge after a drop. It also joins the ship's cannon group list that
 * matches its group number, and leaves and rejoins that list and the draw on disable and rebuild.
 */
using System.Collections.Generic;
using UnityEngine;

public class SmokeScreen : MonoBehaviour
{
    [SerializeField]
    shipPart sp;
    [SerializeField]
    Transform fluid;
    int maxBinds = 4;
    shipManager sm;
    [SerializeField]
    private int pressureDraw;
    engine[] engines;
    float timer;
    [SerializeField]
    private float cooldown = 60;

    private void Awake()
    {
        sp.initialize += initProps;
        sp.SubscribeDisableRebuild(disableSpecial, ReinstateSelf);
        engines = new engine[maxBinds];
        // Starting at twice the cooldown puts the timer already past it, so the first activation
        // drops smoke at once and no pressure is drawn before then.
        timer = 2 * cooldown;
    }

    void initProps()
    {
        sm = transform.root.GetComponent<shipManager>();
        sm.SubscribeFinalize(AttachToEngines);
        sm.SubscribeDraw(GetPressureDraw);
        // Group numbers 0 to 3 map to the port, starboard, forward and aft lists; any other value
        // registers nowhere.
        if (sp.groupNum == 0)
        {
            sm.sProps.portsideCannons.Add(sp);
        }
        else if (sp.groupNum == 1)
        {
            sm.sProps.starboardCannons.Add(sp);
        }
        else if (sp.groupNum == 2)
        {
            sm.sProps.forwardCannons.Add(sp);
        }
        else if (sp.groupNum == 3)
        {
            sm.sProps.aftCannons.Add(sp);
        }
    }

    void GetPressureDraw(ref int draw)
    {
        // Draws pressure only while recharging: with a cooldown of 60, that is the 60
        // efficiency-scaled seconds after each drop.
        draw += timer < cooldown ? pressureDraw : 0;
    }

    public void disableSpecial()
    {
        sm.UnsubscribeDraw(GetPressureDraw);
        if (sp.groupNum == 0)
        {
            sm.sProps.portsideCannons.Remove(sp);
        }
        else if (sp.groupNum == 1)
        {
            sm.sProps.starboardCannons.Remove(sp);
        }
        else if (sp.groupNum == 2)
        {
            sm.sProps.forwardCannons.Remove(sp);
        }
        else if (sp.groupNum == 3)
        {
            sm.sProps.aftCannons.Remove(sp);
        }
    }

    void ReinstateSelf()
    {
        sm.SubscribeDraw(GetPressureDraw);
        if (sp.groupNum == 0)
        {
            sm.sProps.portsideCannons.Add(sp);
        }
        else if (sp.groupNum == 1)
        {
            sm.sProps.starboardCannons.Add(sp);
        }
        else if (sp.groupNum == 2)
        {
            sm.sProps.forwardCannons.Add(sp);
        }
        else if (sp.groupNum == 3)
        {
            sm.sProps.aftCannons.Add(sp);
        }
    }

    void AttachToEngines()
    {
        for (int i = 0; i < maxBinds; i++)
        {
            FindNearestEngine(i);
        }

    }

    void FindNearestEngine(int k)
    {
        HashSet<int> parents = new HashSet<int>();
        HashSet<int> children = new HashSet<int>();
        HashSet<int> exclude = new HashSet<int>();

        foreach (int p in sp.props.neighbors)
        {
            parents.Add(p);
        }

        // Breadth-first search over rings of neighbours, at most partCount rings deep. The first
        // engine found without canSmoke is claimed, with ties inside a ring taken in set
        // enumeration order; if none is found, engines[k] stays null.
        for (int i = 0; i < sm.partCount; i++)
        {
            foreach (int pstat in parents)
            {
                if (sm.sProps.parts[pstat].GetComponent<engine>())
                {
                    engine e = sm.sProps.parts[pstat].GetComponent<engine>();
                    if (!e.canSmoke)
                    {
                        e.canSmoke = true;
                        engines[k] = e;
                        return;
                    }
                }
            }
            // Visited rings are excluded so the search only moves outward.
            foreach (int pstat in parents)
            {
                exclude.Add(pstat);
            }

            foreach (int pstat in parents)
            {
                foreach (int pneighs in sm.sProps.parts[pstat].props.neighbors)
                {
                    if (!exclude.Contains(pneighs))
                    {
                        children.Add(pneighs);
                    }
                }
            }
            parents.Clear();
            parents = new HashSet<int>(children);

            children.Clear();
        }
    }

    private void Update()
    {
        fluid.transform.up = Vector3.up;
        // The timer keeps running while the part is inactive, so after a long idle the smoke fires
        // on the first active frame.
        timer += Time.deltaTime * sm.efficiency;
        if (sp.active)
        {

            if (timer > cooldown)
            {
                timer = 0;

                foreach (engine independentEngine in engines)
                {
                    if (independentEngine && independentEngine.partData.alive)
                    {
                        independentEngine.DropSmokeScreen();
                    }
                }
            }
        }
    }
}
