/*
 * Heals the local player who activates the station and, when a part reference is set, sends a
 * command carrying the ship and part number. Particles and sound play on any client where Activate
 * runs.
 */
using UnityEngine;

public class HealingStation : Activatable
{
    [SerializeField] int healAmount = 50;

    [SerializeField] ParticleSystem healingPS;
    [SerializeField] AudioSource healingAud;

    public override bool Activate(playercontrol activator)
    {
        if (activator.isLocalPlayer)
        {
            HealLocalPlayer();
            if (sp)
            {
                activator.cmds.CmdActivateFromClient(sm.gameObject, sp.partNum);
            }
            PlayEffects();
        }
        else
        {
            PlayEffects();
        }

        return base.Activate(activator);
    }

    private void HealLocalPlayer()
    {
        playercontrol.localPC.hpModule.ClientDamageThisPlayer(-healAmount);
    }

    void PlayEffects()
    {
        // Effects need either no ship manager or a qualityLevel below 1, and they never restart
        // while the sound is still playing.
        if ((!sm || sm.qualityLevel < 1) && !healingAud.isPlaying)
        {
            healingPS.Play();
            healingAud.Play();
        }
       
    }
}
