/*
 * Spyglass tool. Primary only plays its animation on a fresh left-click press and is allowed while
 * zoomed unless the zoom is self-zoom. Secondary is a strike blocked while zoomed that, on a hit,
 * can recoil, plays a sound and sends a hit effect.
 */
using UnityEngine;

public class SpyGlass : toolBase
{
    [SerializeField] private bool missPenalty = true;
	public override void PrimaryAtk()
	{
        if ((CanStartAttack() || pc.camCon.zoom) && UniversalInput.currentInput.GetButtonDown(UniversalControl.leftClick) && !pc.camCon.selfZoom)
        {
            a.SetTrigger(PrimaryAnimHash);
        }
	}
	public override void SecondaryAtk()
	{
        if (CanStartAttack() && !pc.camCon.zoom)
        {
            CrosshairManager.crosshair.AddBloom(1, 0.916f);
            pc.reloadTime = 0.25f;
            am.hitMode = 1;
            a.SetTrigger(SecondaryAnimHash);
            pc.cmds.SecondaryAttack();
        }
	}
	public override void SecondaryHit()
	{
        if (am.damageEvent(this, 0) > -1)
        {
            if (missPenalty) { am.MeleeRecoil(); }
            secondaryHitAudioSource.Play();
            pc.cmds.CmdSecMeleeHitEffect();
        }
	}
}
