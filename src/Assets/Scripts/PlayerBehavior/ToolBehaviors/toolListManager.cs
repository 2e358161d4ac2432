/*
 * Base class for held tools. It stores per-tool tuning (damage, reach, spread, armor penetration,
 * magazine) behind read-only getters, resolves animation hashes and the owning player in Awake,
 * and applies cosmetic loadouts. Subclasses override the empty attack, reload and equip hooks. The
 * three Hit methods record which attack landed last, and CanMineResouce reads that so only primary
 * hits mine. Kill and part-damage callbacks advance quest challenges and are virtual so a tool can
 * add its own.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class toolBase : MonoBehaviour
{
    public string toolName;
    public int toolID;
    public animationManager am;
    public playercontrol pc;
    public Animator a;
    [SerializeField] protected int damage;
    [SerializeField] protected int[] damages;
    public int getDamage { get { return damage; } }
    public int[] getDamages { get { return damages; } }
    [SerializeField] protected float headshotBonus = 2.5f;
    public float getHeadshotBonus { get { return headshotBonus; } }
    [SerializeField] protected int armorPen;
    [SerializeField] protected int[] armorPens;
    public int getArmorPen { get { return armorPen; } }
    public int[] getArmorPens { get { return armorPens; } }
    [SerializeField] protected float reach;
    [SerializeField] protected float[] reaches;
    public float getReach { get { return reach; } }
    public float[] getReaches { get { return reaches; } }
    [SerializeField] protected int repairVal;
    public int getRepairVal { get { return repairVal; } }
    [SerializeField] protected float ErrorAt30;
    public float getErrorAt30 { get { return ErrorAt30; } }
    [SerializeField] protected float fatness = 0.1f;
    public float getFatness { get { return fatness; } }
    [SerializeField] protected float[] fatnesses;
    public float[] getFatnesses { get { return fatnesses; } }
    [SerializeField] private CargoParcel.CargoItem[] resourcesMineable;
    [SerializeField] public AudioSource primaryHitAudioSource, secondaryHitAudioSource;
    public Vector3 heldPosition, heldRotation;

    #region SwingEffects
    public GameObject a1HitSuccess, a1HitFail, a1HitMiss, a2HitSuccess, a2HitFail, a2HitMiss;
    #endregion
    #region HitEffects
    [SerializeField] protected ParticleSystem playerHitPs, partHitPs, secondaryPlayerHitPs, secondaryPartHitPs;
    #endregion
    [SerializeField] protected string PrimaryAnim, SecondaryAnim;
    /// <summary>
    /// Awake fills these from the animation state names; TertiaryAnim defaults to Atk0.
    /// </summary>
    protected int PrimaryAnimHash, SecondaryAnimHash, TertiaryAnimHash;
    [SerializeField] protected string TertiaryAnim = "Atk0";
    public int gripMode;
    /// <summary>
    /// Ammo count; Revolver clamps it between 0 and magazineSize on reload.
    /// </summary>
    [SerializeField] public int magazineSize, bulletsInMagazine;
    [SerializeField] protected int reloadingAddsXBullets;
    public bool equipable = true;
    [SerializeField] public bool canUseEquipment = true;
    public int toolAnchor;
    [SerializeField] [TextArea] private string toolTip;
    public CosmeticChange[] cosmeticChanges;
    [SerializeField] public Transform leftHandIKTarget, rightHandIKTarget;
    public GameObject mag;
    /// <summary>
    /// One optional set of visual changes, which ApplyCosmeticChanges applies only when the loadout
    /// contains requirement.
    /// </summary>
    [System.Serializable]
    public class CosmeticChange
    {
        public QuestManager.Cosmetic requirement;
        /// <summary>
        /// Paired by index with meshes; the loop runs over meshes, so meshesToSwap needs at least
        /// as many entries.
        /// </summary>
        public MeshFilter[] meshesToSwap;
        public Mesh[] meshes;
        public Transform tranToMove;
        public Vector3 newPosition;
        public MaterialSwap[] materialSwaps;
        public ColoredMaterial[] coloredMaterials;
        /// <summary>
        /// newBulletTrail and newFiringClip are not read in this class and are left to
        /// SpecialApplyCosmetic overrides.
        /// </summary>
        public GameObject newBulletTrail;
        public AudioClip newFiringClip;
        public GameObject newProp;

        [System.Serializable]
        public class MaterialSwap
        {
            public Renderer rend;
            public Material material;
            public void Apply()
            {
                rend.sharedMaterial = material;
            }
        }
        [System.Serializable]
        public class ColoredMaterial
        {
            public MeshRenderer rend;
            public void Apply(PlayerDummy pd)
            {
                // Takes the material from the owner's PlayerDummy through GetGenMaterial(1), so
                // that body must exist when this is applied.
                rend.sharedMaterial = pd.GetGenMaterial(1);
            }
        }
    }
    /// <summary>
    /// Holds the last spread offset sampled by GetSpread; it is public and reused by subclasses
    /// after sampling.
    /// </summary>
    public Vector2 e;
    /// <summary>
    /// Stays -1 until a Hit runs; after that it is 0 for primary, 1 for secondary and 2 for
    /// tertiary.
    /// </summary>
    private int lastAttackType = -1;
    public bool CanMineResouce(CargoParcel.CargoItem resource)
    {
        // Needs both a listed resource and a most recent hit that was primary.
        return resourcesMineable.Contains<CargoParcel.CargoItem>(resource) && lastAttackType == 0;
    }
    public virtual void Awake()
	{
		//Find components: 
		PrimaryAnimHash = Animator.StringToHash(PrimaryAnim);
		SecondaryAnimHash = Animator.StringToHash(SecondaryAnim);
        TertiaryAnimHash = Animator.StringToHash(TertiaryAnim);
		// The owner is found on the root object, so a tool not parented under a player skips all
		// the setup below.
		pc = transform.root.gameObject.GetComponent<playercontrol>();
		if(pc)
		{
			// Defaults to the first-person animation manager when none is assigned.
			if(am == null) { am = pc.fpam; }
			if(CrosshairManager.crosshair) { CrosshairManager.crosshair.SetToolTip (toolTip, 5f, false); }
            // Local players animate the first-person rig and others the third-person skeleton;
            // CanStartAttack and the attack hooks read a.
            a = pc.isLocalPlayer ? pc.fpam.a : pc.tpam.skeleton;
            if (pc && pc.hpModule && pc.hpModule.cosmeticLoadout != null)
            {
                // Cosmetics are applied inside base Awake, so a subclass's SpecialApplyCosmetic
                // runs before the subclass Awake code that follows base.Awake().
                ApplyCosmeticChanges(pc.hpModule.cosmeticLoadout);
            }
		}

    }
    /// <summary>
    /// For each change whose requirement is in loadout, it swaps meshes, moves the transform, swaps
    /// materials, applies player-colored materials, calls the subclass hook and then spawns any
    /// prop as a child. materialSwaps and coloredMaterials must not be null, since the foreach
    /// loops do not check.
    /// </summary>
    public void ApplyCosmeticChanges(HashSet<QuestManager.Cosmetic> loadout)
    {
        foreach(CosmeticChange change in cosmeticChanges)
        {
            if (loadout.Contains(change.requirement))
            {
                for (int i = 0; i < change.meshes.Length; i++)
                {
                    change.meshesToSwap[i].sharedMesh = change.meshes[i];
                }
                if (change.tranToMove)
                {
                    change.tranToMove.localPosition = change.newPosition;
                }
                foreach (CosmeticChange.MaterialSwap swap in change.materialSwaps)
                {
                    swap.Apply();
                }
                foreach (CosmeticChange.ColoredMaterial mat in change.coloredMaterials)
                {
                    mat.Apply(pc.firstPersonBody.playerDummy);
                }
                SpecialApplyCosmetic(change);
                if (change.newProp)
                {
                    Instantiate(change.newProp, transform);
                }
            }
        }
    }
    protected virtual void SpecialApplyCosmetic(CosmeticChange cosmeticChange)
    {

    }
    protected bool CanStartAttack()
    {
        // Blocked while transitioning into a busy-tagged state, while in one, or while the
        // inventory is equipping.
        if (a.IsInTransition(0)) { if (a.GetNextAnimatorStateInfo(0).IsTag("busy")) { return false; } }
        return !a.GetCurrentAnimatorStateInfo(0).IsTag("busy") && !pc.inventory.equiping;
    }
    public virtual void FirstEquip(int slot){}
    public virtual void Reload() { }
    public virtual void LongReload() { }
    public virtual void LongReloadDone() { }
    public virtual void PrimaryAtk() {}
    /// <summary>
    /// Overrides that still need mining or hit tracking must call base so lastAttackType is
    /// updated.
    /// </summary>
    public virtual void PrimaryHit()
    {
        lastAttackType = 0;
    }
    public virtual void SecondaryAtk() { }
    public virtual void SecondaryHit()
    {
        lastAttackType = 1;
    }
    public virtual void TertiaryAtk() { }
    public virtual void TertiaryHit()
    {
        lastAttackType = 2;
    }
    public void EnableLeftHandIK()
    {
        am.leftHandIK.target = leftHandIKTarget;
    }
    public void EnableRightHandIK()
    {
        am.rightHandIK.target = rightHandIKTarget;
    }
    /// <summary>
    /// Requires mag to be assigned.
    /// </summary>
    public void ToggleMag(bool s)
    {
        mag.SetActive(s);
    }
    public virtual void Equip()
    {
        // Passes gripMode to the animator's Grip integer.
        am.a.SetInteger("Grip", gripMode);
    }
    public virtual void Unequip()
    {
    }
    public virtual void DropTool()
    {

    }
    public virtual Vector3 GetSpread()
    {
        // The base spread radius is ErrorAt30 times GetSpreadMult, which is 1 here, so ErrorAt30
        // 0.5 samples a point within radius 0.5; z is always 0.
        e = Random.insideUnitCircle * ErrorAt30 * GetSpreadMult();
        return new Vector3(e.x, e.y, 0);
    }
    public virtual float GetSpreadMult()
    {
        return 1;
    }
    /// <summary>
    /// These are the quest challenges RegisterKill advances; doCritChallenge is on by default and
    /// the other flags are off.
    /// </summary>
    [SerializeField] private bool doCritChallenge = true;
    [SerializeField] private QuestManager.Challenge killQuest;
    [SerializeField] private QuestManager.Challenge critQuest;
    [SerializeField] private bool doSubmergedKills;
    [SerializeField] private QuestManager.Challenge submergedQuest;
    [SerializeField] private bool doMonsterHunt;
    [SerializeField] private QuestManager.Challenge monsterHuntQuest;
    [SerializeField] private QuestManager.Cosmetic[] monstersToHunt;
    [SerializeField] private bool doHighSpeedKills;
    [SerializeField] private QuestManager.Challenge highSpeedKillQuest;
    [SerializeField] private bool doWeatherKills;
    [SerializeField] private QuestManager.Challenge weatherKillQuest;
    /// <summary>
    /// Only enemy kills count. killQuest advances on every enemy kill with no flag, and each other
    /// challenge advances only when both its flag and its condition hold.
    /// </summary>
    public virtual void RegisterKill(playerHP target, bool crit)
    {
        if (target.team != pc.hpModule.team)
        {
            if (crit && doCritChallenge) { QuestManager.qm.AdvanceChallenge(critQuest, 1); }
            QuestManager.qm.AdvanceChallenge(killQuest, 1);
            if (doSubmergedKills && pc.brain.submerged) { QuestManager.qm.AdvanceChallenge(submergedQuest, 1); }
            if (doMonsterHunt)
            {
                // Advances at most once per kill, stopping at the first hunted cosmetic the victim
                // wears.
                foreach (QuestManager.Cosmetic cos in monstersToHunt)
                {
                    if (target.cosmeticLoadout.Contains(cos))
                    {
                        QuestManager.qm.AdvanceChallenge(monsterHuntQuest, 1);
                        break;
                    }
                }
            }
            if (doWeatherKills)
            {
                if (GMData.GMDataScript.IsSnowing()) { QuestManager.qm.AdvanceChallenge(weatherKillQuest, 1); }
            }
            if (doHighSpeedKills)
            {
                // High-speed kills need the shooter's controller speed above 4.5.
                if (pc.cc.velocity.magnitude > 4.5f)
                {
                    QuestManager.qm.AdvanceChallenge(highSpeedKillQuest, 1);
                }
            }
        }
    }
    public virtual void RegisterPlayerRepair(int i)
    {

    }
    public virtual void RegisterPartDamage(shipPart sp, int damage, bool destroyed)
    {
        // Any tool that destroys a part carrying a challenge other than none advances that
        // challenge.
        if (destroyed && sp.reverseEngineeringChallenge != QuestManager.Challenge.none)
        {
            QuestManager.qm.AdvanceChallenge(sp.reverseEngineeringChallenge, 1);
        }
    }
    public virtual void RegisterPartRepair(shipPart sp, int damage)
    {

    }
}
