/*
 * Turns a pseudoTree into a claimable resource cache whose HP encodes its state: 3 is locked until
 * the enemy installation falls, 2 is claimable and 1 is claimed. The HP setter routes drops to
 * DamageEffects and rises to HealEffects, which swap the mesh, collider and HUD marker. A player's
 * claim goes through DamageTree as a command to the server, where ServerReduceHP pays the team and
 * clears the contents.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;


public class ResourceCache : pseudoTree
{
    [SerializeField] private MeshFilter meshFilter;
    [SerializeField] private Collider activationCollider;
    [SerializeField] private Mesh unclaimedMesh, claimedMesh;
    [SerializeField] private GameObject HUDMarker;
    [SerializeField] private Activatable activator;
    public cubeProps.PartCost cacheContents;


    protected override void ExtraInitialize()
    {
        // Runs after Initialize has stored startHP, so the cache starts claimed (DamageEffects
        // fires if hp was higher) while resets still restore the serialized HP.
        base.treeHP = 1;
    }

    public override void DamageEffects(int newHP)
    {
        if(newHP < 2)
        {
            activationCollider.enabled = false;
            meshFilter.sharedMesh = claimedMesh;
            HUDMarker.SetActive(false);
        }
    }

    public override void HealEffects(int newHP)
    {
        if(newHP > 1)
        {
            activationCollider.enabled = true;
            meshFilter.sharedMesh = unclaimedMesh;
            HUDMarker.SetActive(true);
        }
    }

    public override void ServerReduceHP(playerHP php)
    {
        // Only a claimable cache pays out. For example, HP 2 drops to 1, DamageEffects shows the
        // claimed mesh, and the reward goes to the player's team.
        if(treeHP == 2)
        {
            base.ServerReduceHP(php);
            if (treeHP == 1)
            {
                GMData.GMDataScript.GiveResourceRewardToTeam(php, cacheContents, 8);
                // Cleared so the cache holds nothing after one payout.
                cacheContents = new cubeProps.PartCost();
                if (GMData.GMDataScript.CompletePotentialBonusActivity(0))
                {
                    GMData.GameTeamData team = GMData.GMDataScript.teamData[php.team];
                    if (team.clanID > 0L)
                    {
                        team.clanData.AddBonusInfluence(400);
                    }
                }
            }
        }
    }

    public override void DamageTree()
    {
        if (treeHP == 1)
        {
            ChatManager.chatManager.AddMessage("This cache has already been claimed!",null,Color.red);
            return;
        }
        if(treeHP == 3)
        {
            ChatManager.chatManager.AddMessage("This cache cannot be claimed until the enemy installation is defeated!",null,Color.red);
            return;
        }
        CellData cd = transform.root.GetComponent<CellData>();
        // HP isn't lowered here on a plain client, while a host runs the server path directly.
        playercontrol.localPC.cmds.CmdDamageTree(treeID, (short)cd.location.x, (short)cd.location.y);
        if (playercontrol.localPC.isServer)
        {
            ServerReduceHP(playercontrol.localPC.hpModule);
        }
        CrosshairManager.crosshair.HitMarker();
    }

    public void UnlockCache()
    {
        treeHP = 2;
    }

    public void EmptyCache()
    {
        treeHP = 1;
    }

    public void GetNote()
    {
        if(treeHP == 3)
        {
            activator.activateText = "Defeat Installation to Unlock";
        }
        else if (treeHP == 2)
        {
            activator.activateText = "Claim Cache for Allies";
        }
        else
        {
            activator.activateText = "Cache Empty";
        }
    }
}
