/*
 * Drives a revolver-style firearm whose firing, cocking, chambering and reload cycle is tracked by
 * flags and gated on the gun's own Animator being in an idle-tagged state. The serialized switches
 * cockable, manualChamber and chamberOnReload choose which steps a shot needs. Public methods such
 * as Cock, Chamber, Eject and LongReloadDone are never called inside this class, so whatever
 * outside caller invokes them completes each step. A shot updates ammo and the HUD, plays
 * animations, resolves a hit point, shows client-side effects and sends that point through the
 * player's command object. Kills and part damage also advance weapon-specific quest challenges.
 */
using UnityEngine;
using UnityEngine.Networking;
public class Revolver : toolBase
{
    public Animator selfA;
    public GameObject barrelTip;
    public float reloadTime;
    public ParticleSystem ps;
    public AudioSource audSrc, audSrc2;
    [SerializeField] private ParticleSystem shells;
    [SerializeField] private Transform shellTransform;
    /// <summary>
    /// Starts true so the first shot needs no chambering; it is read when firing with manualChamber
    /// and after a long reload.
    /// </summary>
    private bool roundChambered = true;
    bool cocked;
    [SerializeField] private bool cockable;
    [SerializeField] private bool manualChamber;
    private int atkHash;
    [SerializeField] private string playerAnimHash;
    /// <summary>
    /// Guards Eject so that one shell burst plays per shot; each PrimaryAtk shot clears it again.
    /// </summary>
    bool ejectedLastBullet;
    [SerializeField] gunSmokeHandler gs;
    [SerializeField] BulletTrail bt;
    public AudioSource magInsert, MagEject, chamberEject, chamberSlide;
    bool reloading;
    [SerializeField] private bool chamberOnReload = true;
    /// <summary>
    /// Stays -1 until FirstEquip stores the inventory slot that HUD ammo updates use.
    /// </summary>
    private int equipedToSlot = -1;
    /// <summary>
    /// Extra spread radius added whenever the hammer is not cocked; see GetSpread.
    /// </summary>
    [SerializeField] private float uncockedErrorAt30;
    [SerializeField] private float velocityError = 1;
    [SerializeField] private bool doPilotChallenge;
    [SerializeField] private QuestManager.Challenge pilotsKilledChallenge;
    [SerializeField] private bool doHarpoonChallenge;
    [SerializeField] private QuestManager.Challenge harpoonSnappedChallenge;
    [SerializeField] private bool doDuelChallenge;
    [SerializeField] private QuestManager.Challenge duelChallenge;
    [SerializeField] private bool doMissileChallenge;
    [SerializeField] private QuestManager.Challenge missileDisarmedChallenge;
    [SerializeField] private bool doSubmergedKillsChallenge;
    [SerializeField] private QuestManager.Challenge submergedKillsChallenge;
    [SerializeField] private bool doRunAndGunKillsChallenge;
    [SerializeField] private QuestManager.Challenge runAndGunKillsChallenge;
    [SerializeField] private bool doBashKillsChallenge;
    [SerializeField] private QuestManager.Challenge bashKillsChallenge;
    public override void Awake()
	{
		base.Awake();
        // The shell particles are detached from the gun so ejected shells stay in world space,
        // which is why OnDestroy has to destroy them explicitly.
        if (shells != null)
        {
            shells.transform.parent = null;
        }
		atkHash = Animator.StringToHash(playerAnimHash);
		// Fills the starting magazine the same way a long reload does, clamped to capacity: 0 plus
		// 6 with magazineSize 5 gives 5.
		bulletsInMagazine += reloadingAddsXBullets;
		bulletsInMagazine = Mathf.Clamp(bulletsInMagazine, 0, magazineSize);
        // The trail is detached as well, so it is not destroyed with the gun and OnDestroy removes
        // it separately.
        bt.transform.parent = null;
        // With no active network client the muzzle particle object is removed; FireEffects checks
        // ps before playing it.
        if (ps && !NetworkClient.active) { Destroy(ps.gameObject); }
	}
	public override void FirstEquip(int slot)
	{
		equipedToSlot = slot;
        if (pc.isLocalPlayer) { UI_HUDManager.HUDCanvas.SetSlotAmmo(equipedToSlot, bulletsInMagazine.ToString()); }
	}
	public override void PrimaryAtk()
	{
		if(am.IsIdle())
		{
            // Both the player's animator and the gun's animator must be idle, and shooting is
            // refused during a reload or while submerged.
            if(selfA.GetCurrentAnimatorStateInfo(0).IsTag("idle") && !reloading && !pc.brain.submerged)
			{
                if (bulletsInMagazine > 0)
                {
                    pc.reloadTime = 0.1f;
                    pc.reloadTimer = 0;
                    // An uncocked cockable gun only triggers its attack animation here; ammo, HUD
                    // and hit handling are not done in this branch, and FireUncocked holds those
                    // firing steps.
                    if (cockable && !cocked) { selfA.SetTrigger(atkHash); }
                    else if (manualChamber && !roundChambered) { ChamberRound(); }
                    else
                    {
                        // With manual chambering, firing the last round also requests a long
                        // reload, because the gun will then be empty.
                        if (manualChamber && bulletsInMagazine == 1) { LongReload(); }
                        PrimaryHit();
                        am.hitMode = 0;
                        // Clearing the chamber forces a manualChamber gun through ChamberRound
                        // before its next shot.
                        roundChambered = false;
                        ejectedLastBullet = false;
                        bulletsInMagazine--;
                        UI_HUDManager.HUDCanvas.SetSlotAmmo(equipedToSlot, bulletsInMagazine.ToString());
                        CrosshairManager.crosshair.AddBloom(2, reloadTime);
                        am.a.SetTrigger(PrimaryAnimHash);
                        selfA.SetTrigger(atkHash);
                        Vector3 endPos = am.FirearmAttack();
                        // A Vector3.zero result counts as no hit point. The end point then falls
                        // back to reach units along the camera forward, shifted by the spread e
                        // scaled by reach/30. For example, with reach 60 and e (0.5, 0), the shift
                        // is 1 unit along the camera's right.
                        if (endPos == Vector3.zero) { endPos = pc.cam.transform.position + (pc.cam.transform.forward * reach) + pc.cam.transform.TransformDirection(e * reach / 30); } 
                        FireEffects(endPos);
                        playercontrol.localPC.cmds.FireRevolver(endPos);
                        // Every shot drops the hammer, so a cockable gun needs SecondaryAtk and
                        // then Cock before it fires cocked again.
                        cocked = false;
                    }

                }
                else
                {
                    // A trigger pull on an empty magazine starts a long reload instead.
                    LongReload();
                }
			}
		}
	}
    /// <summary>
    /// Besides a finished long reload with chamberOnReload, this is the only place roundChambered
    /// becomes true.
    /// </summary>
    public void Chamber()
    {
        roundChambered = true;
    }
    /// <summary>
    /// Only starts the chamber animations on both animators, and does nothing on an empty magazine;
    /// the round counts as chambered only once Chamber runs.
    /// </summary>
    public void ChamberRound()
    {
        if (bulletsInMagazine > 0)
        {
            a.SetTrigger("reloadRevolver");
            selfA.SetTrigger("chamberRound");
        }
    }
    /// <summary>
    /// Repeats a PrimaryAtk shot's hit, ammo, HUD, bloom, end point and network steps. It leaves
    /// cocked, roundChambered, ejectedLastBullet and hitMode untouched, triggers no gun animation
    /// and does not check the magazine count itself.
    /// </summary>
    public void FireUncocked()
    {
        PrimaryHit();
        bulletsInMagazine--;
        UI_HUDManager.HUDCanvas.SetSlotAmmo(equipedToSlot, bulletsInMagazine.ToString());
        CrosshairManager.crosshair.AddBloom(2, reloadTime);
        am.a.SetTrigger(PrimaryAnimHash);
        Vector3 endPos = am.FirearmAttack();
        if (endPos == Vector3.zero) { endPos = pc.cam.transform.position + (pc.cam.transform.forward * reach) + pc.cam.transform.TransformDirection(e * reach / 30); }
        FireEffects(endPos);
        playercontrol.localPC.cmds.FireRevolver(endPos);
    }
    /// <summary>
    /// Returns the shell particles to layer 0 after Eject moved them to layer 16.
    /// </summary>
    public void SwapLayer() { shells.gameObject.layer = 0; }
    public void Eject()
    {
        if (!ejectedLastBullet)
        {
            ejectedLastBullet = true;
            // The shells live in world space, so the first-person anchor position is converted
            // through the camera controller before each burst.
            shells.transform.position = pc.camCon.TransformFirstToWorld(shellTransform.position);
            shells.transform.rotation = shellTransform.rotation;
            shells.gameObject.layer = 16;
            shells.Play();
        }
    }

    public void FireEffects(Vector3 hp)
    {
        // Effects play only on a client instance that has an owner; the trail runs from the barrel
        // tip to hp.
        if (pc && pc.isClient)
        {
            bt.Draw(barrelTip.transform.position, hp);
            if (ps) { ps.Play(); }
            audSrc.Play();
            if (gs) { gs.Burst(); }
        }
    }
    public override void SecondaryAtk()
    {
		// Cocking needs the same idle and not-reloading conditions as firing and applies only to
		// an uncocked cockable gun; cocked becomes true only when Cock is called.
		if(am.IsIdle() && selfA.GetCurrentAnimatorStateInfo(0).IsTag("idle") && !reloading)
		{
            if (cockable && !cocked)
            {
                if (Loaded())
                {
                    pc.reloadTime = 0.1f;
                    pc.reloadTimer = 0;
                    selfA.SetTrigger("cock");
                    a.SetTrigger(SecondaryAnimHash);
                }
                else
                {
                    // Trying to cock an empty gun starts a long reload.
                    LongReload();
                }
            }
		}
    }
    public override void TertiaryAtk()
    {
        // Checks only the player's animator, so a bash can interrupt a reload: it clears reloading
        // and reattaches the magazine that MagOff may have hidden.
        if(a.GetCurrentAnimatorStateInfo(0).IsTag("idle"))
        {
            pc.reloadTimer = 0;
            pc.reloadTime = 0.25f;
            // RegisterKill checks for hitMode 2 to count bash kills.
            am.hitMode = 2;
            a.SetTrigger(TertiaryAnimHash);
            selfA.SetTrigger("bash");
            reloading = false;
            MagOn();
            pc.GetComponent<commands>().SecondaryAttack();
        }
    }
    public override void TertiaryHit()
    {
        base.TertiaryHit();
        // Any damageEvent result above -1 counts as a hit and plays the melee hit effect and
        // sound.
        if(am.damageEvent(this, 1) > -1)
        {
            pc.cmds.CmdMeleeHitEffect();
            primaryHitAudioSource.Play();
        }
        
    }
    public bool Loaded()
    {
        if (bulletsInMagazine > 0) { return true; }
        return false;
    }
    public void ReloadClicks()
    {
        audSrc2.Play();
    }
    public override void Equip()
    {
        base.Equip();
        am.SwapToRight();
        ToggleMag(true);
    }
	public override void Unequip()
	{
		base.Unequip();
        reloading = false;
        cocked = false;
	}
    /// <summary>
    /// Does nothing; ammo is only added in LongReloadDone.
    /// </summary>
    public override void Reload()
    {
    }
    public void PlayMagInsert()
    {
        magInsert.Play();
    }
    public void PlayMagEject()
    {
        MagEject.Play();
    }
    public void PlayChamberEject()
    {
        chamberEject.Play();
    }
    public void PlayChamberSlide()
    {
        chamberSlide.Play();
    }
    public void MagOn()
    {
        ToggleMag(true);
    }
    public void MagOff()
    {
        ToggleMag(false);
    }
    /// <summary>
    /// Adds reloadingAddsXBullets clamped to magazineSize: 2 left plus 6 with size 6 gives 6. It
    /// then chambers at once when chamberOnReload is set, or otherwise starts ChamberRound if the
    /// chamber is still empty.
    /// </summary>
    public override void LongReloadDone()
    {
        reloading = false;
        if(chamberOnReload) { roundChambered = true; }
        bulletsInMagazine += reloadingAddsXBullets;
        bulletsInMagazine = Mathf.Clamp(bulletsInMagazine, 0, magazineSize);
        UI_HUDManager.HUDCanvas.SetSlotAmmo(equipedToSlot, bulletsInMagazine.ToString());
        if(!roundChambered)  { ChamberRound(); }
    }
    public override void LongReload()
    {
        // Refused when the magazine is full, a reload is already running or the gun animator is
        // not idle; starting a reload uncocks the hammer.
        if(bulletsInMagazine < magazineSize && !reloading)
        {
            if (selfA.GetCurrentAnimatorStateInfo(0).IsTag("idle"))
            {
                pc.reloadTime = 0.1f;
                pc.reloadTimer = 0;
                cocked = false;
                reloading = true;
                selfA.SetTrigger("longReload");
                a.SetTrigger("longReload");
            }
        }
    }
    public void Cock()
    {
        cocked = true;
    }
    public override float GetSpreadMult()
    {
        // Spread grows with player speed above 0.1, capped at 5. For example, speed 3 gives 2.9
        // times velocityError, and speed 0.05 gives 0.
        return Mathf.Clamp(pc.cc.velocity.magnitude - .1f, 0, 5) * velocityError;
    }
    public override Vector3 GetSpread()
    {
        // The radius is ErrorAt30 times that multiplier, plus uncockedErrorAt30 when the hammer is
        // not cocked, so a cocked shooter standing still gets zero spread. The sample is kept in e
        // for the fallback end point.
        e = Random.insideUnitCircle * (ErrorAt30 * GetSpreadMult() + (!cocked ? uncockedErrorAt30 : 0));
        return new Vector3(e.x, e.y, 0);
    }
    protected override void SpecialApplyCosmetic(CosmeticChange cosmeticChange)
    {
        base.SpecialApplyCosmetic(cosmeticChange);
        // When this runs from base.Awake, it happens before Revolver.Awake detaches bt. The
        // replacement is therefore created under the original trail's parent, and the detach and
        // OnDestroy then apply to it.
        if (cosmeticChange.newBulletTrail)
        {
            BulletTrail newBT =
                Instantiate(cosmeticChange.newBulletTrail, bt.transform.localPosition, bt.transform.localRotation, bt.transform.parent).GetComponent<BulletTrail>();
            Destroy(bt.gameObject);
            bt = newBT;
        }
        if (cosmeticChange.newFiringClip)
        {
            audSrc.clip = cosmeticChange.newFiringClip;
        }
    }
    void OnDestroy()
    {
        // The shells and trail were detached in Awake, so they do not go away with the gun and are
        // removed here.
        if(shells != null) { Destroy(shells.gameObject); }
        if(bt) {Destroy(bt.gameObject); }
    }
    public override void RegisterKill(playerHP php, bool crit)
    {
        base.RegisterKill(php, crit);
        // Challenges count only enemy kills.
        if (php.team != pc.hpModule.team)
        {
            // A duel kill is one where the victim's third-person active tool has this tool's ID.
            if (doDuelChallenge && php.pc.tpam.activeToolID == toolID) { QuestManager.qm.AdvanceChallenge(duelChallenge, 1); }
            if (doPilotChallenge && php.piloting) { QuestManager.qm.AdvanceChallenge(pilotsKilledChallenge, 1); }
            if (doSubmergedKillsChallenge && php.GetComponent<playercontrol>().submerged) { QuestManager.qm.AdvanceChallenge(submergedKillsChallenge, 1); }
            // A run-and-gun kill needs the shooter moving faster than 2.
            if (doRunAndGunKillsChallenge) { if (pc.cc.velocity.magnitude > 2) { QuestManager.qm.AdvanceChallenge(runAndGunKillsChallenge, 1); } }
            // hitMode 2 is set by TertiaryAtk, so this counts the kill as a bash.
            if (doBashKillsChallenge && am.hitMode == 2) { QuestManager.qm.AdvanceChallenge(bashKillsChallenge, 1); }
        }
    }
    public override void RegisterPartDamage(shipPart sp, int damage, bool destroyed)
    {
        base.RegisterPartDamage(sp, damage, destroyed);
        // Each of these challenges advances only when the damage destroyed the part and the part
        // carries a Missile or Harpoon component; base handles the reverse-engineering challenge
        // first.
        if (doMissileChallenge & destroyed && sp.GetComponent<Missile>()) { QuestManager.qm.AdvanceChallenge(missileDisarmedChallenge, 1); }
        if (doHarpoonChallenge & destroyed && sp.GetComponent<Harpoon>()) { QuestManager.qm.AdvanceChallenge(harpoonSnappedChallenge, 1); }
    }
}
