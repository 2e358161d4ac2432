/*
 * Acts as a bell that is rung by damaging it: each HP drop records the match time and may play a
 * sound and advance a quest. On the server, a ring summons a ship when three things hold. Every
 * bell in otherBells was rung no more than timeToRingAll seconds before this one, none of them has
 * a live summoned ship, and, if mustBeNight, the time of day is below 0.3. The ship is built from
 * a saved text asset, given a bounty and optional buffs, and can be sent to defend a cell. Clients
 * only spawn the visual effect.
 */
using UnityEngine;


public class SummoningBell : pseudoTree
{
    public UnityEngine.AudioSource audSrc;
    public float lastActivatedAt;
    public SummoningBell[] otherBells;
    [SerializeField] private TextAsset shipToSummon;
    [SerializeField] private bool useShipList;
    [SerializeField] private TextAsset[] shipToSummonList;

    [System.NonSerialized] public GameObject lastSummonedShip;
    /// <summary>
    /// Window in seconds of match time. For example, this bell rung at 400 accepts another bell
    /// rung at 300 (gap 100) but not one rung at 200 (gap 200).
    /// </summary>
    private float timeToRingAll = 150f;
    [SerializeField] private bool mustBeNight = true, defendCell = false;
    [SerializeField] private int effect = 1;
    [SerializeField] private Vector3 spawnLocation = Vector3.up * 60f;
    [SerializeField] private Vector2Int cellToDefend;
    [SerializeField] private QuestManager.Challenge summoningQuest = QuestManager.Challenge.none;
    [SerializeField] private bool islandRelativeSpawnLocation = true, selfRelativeSpawnLocation;
    [SerializeField] private GameObject summoningEffect;

    public override void DamageEffects(int newHP)
    {
        lastActivatedAt = GMData.GMDataScript.matchTime;
        if(ShouldPlayEffects() && audSrc != null)
        {
            // The pitch is lower during the same time-of-day range that counts as night for
            // summoning.
            audSrc.pitch = GMData.GMDataScript.GetTimeOfDay() < 0.3f ? 0.75f : 1f;
            audSrc.Play();
        }
        if(summoningQuest != QuestManager.Challenge.none)
        {
            if(QuestManager.qm != null)
            {
                // The quest advances only for a local player within 1000 units of the bell.
                if((playercontrol.localPC.transform.position - transform.position).magnitude < 1000)
                {
                    QuestManager.qm.AdvanceChallenge(summoningQuest, 1);
                }
            }
        }
        if (commands.cmds.isServer)
        {
            bool allBellsRung = true;
            foreach (SummoningBell bell in otherBells)
            {
                // A destroyed ship compares equal to null under Unity's object equality, so a sunk
                // summon no longer blocks a new one.
                if (lastActivatedAt - bell.lastActivatedAt > timeToRingAll || bell.lastSummonedShip != null)
                {
                    allBellsRung = false;
                    break;
                }
            }
            if (allBellsRung && (!mustBeNight || GMData.GMDataScript.GetTimeOfDay() < 0.3f))
            {
                Debug.Log("summoned");
                Vector3 spawnLoc = Vector3.zero;
                // With neither flag set, the ship spawns at the world origin.
                if (islandRelativeSpawnLocation)
                {
                    spawnLoc = transform.root.position + spawnLocation;
                }
                else if (selfRelativeSpawnLocation)
                {
                    spawnLoc = transform.position + spawnLocation;
                }
                TextAsset shipToSummon;
                if (useShipList)
                {
                    shipToSummon = shipToSummonList[Random.Range(0, shipToSummonList.Length)];
                }
                else
                {
                    shipToSummon = this.shipToSummon;
                }
                // The ship goes to the team in the last entry of teamData.
                var ship = AirshipGenerator.AsyncFileToShip(AirshipGenerator.TextToSave(shipToSummon.bytes), spawnLoc, Quaternion.identity, commands.cmds, 5, GMData.GMDataScript.teamData.Length - 1, true);
                lastSummonedShip = ship;
                shipManager sm = ship.GetComponent<shipManager>();
                // Effect 1 buffs the ship, pays a 200 bounty and marks it special. Effect 0 pays
                // 200 only. Effect 2 buffs it differently and pays 25. Any other value leaves the
                // ship as built.
                if (effect == 1)
                {
                    sm.ServerBuffShip(1.25f, 1, 2f);
                    sm.GiveBounty(200);
                    sm.special = 1;
                }
                else if(effect == 0)
                {
                    sm.GiveBounty(200);
                }
                else if(effect == 2)
                {
                    sm.ServerBuffShip(1f, 0, 2f);
                    sm.GiveBounty(25);
                }

                if (defendCell)
                {
                    
                    // The ship may still be assembling asynchronously, so when it isn't done the
                    // defend order waits for its finalize callback.
                    if (sm.IsDone())
                    {
                        AutoPilot.AIDefendCell(sm, cellToDefend);
                    }
                    else
                    {
                        sm.SubscribeFinalize(() =>
                        {
                            AutoPilot.AIDefendCell(sm, cellToDefend);
                        }
                        );
                    }
                    commands.cmds.RpcSyncCellDefense(sm.gameObject, cellToDefend.x, cellToDefend.y); 
                }

                if (newHP == 0 && summoningEffect != null)
                {
                    Destroy(Instantiate(summoningEffect, spawnLoc, summoningEffect.transform.rotation), 15f);
                }
            }
        }
        else
        {
            // Clients repeat the spawn-position rule only to place the effect at the same point as
            // the server.
            Vector3 spawnLoc = Vector3.zero;
            if (islandRelativeSpawnLocation)
            {
                spawnLoc = transform.root.position + spawnLocation;
            }
            else if (selfRelativeSpawnLocation)
            {
                spawnLoc = transform.position + spawnLocation;
            }
            if (newHP == 0 && summoningEffect != null)
            {
                Destroy(Instantiate(summoningEffect, spawnLoc, summoningEffect.transform.rotation), 15f);
            }
        }
    }
}
