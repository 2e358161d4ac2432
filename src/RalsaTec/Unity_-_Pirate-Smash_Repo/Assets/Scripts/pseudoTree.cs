/*
 * Base class for harvestable or destructible world objects whose hit points live behind treeHP.
 * The setter calls DamageEffects on a drop and HealEffects on a rise, and subclasses override
 * both. Hits arrive through DamageTreeWithTool or DamageTree on the local player,
 * NetworkDamageTree for replicated hits, and ServerReduceHP on the server. At zero HP the object
 * is deactivated and its CombinedTree instances are hidden. Initialize runs once and records the
 * serialized HP as startHP, which the three reset methods restore before reactivating the object.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

public class pseudoTree : MonoBehaviour
{
    public int treeID;
	/// <summary>
	/// Reset adds r.Next(extraHPMax), which is 0 to extraHPMax - 1. For example, startHP 3 and
	/// extraHPMax 3 give 3 to 5, while 0 adds nothing.
	/// </summary>
	[SerializeField] protected int extraHPMax;
    [HideInInspector] public int maxHP;
    [SerializeField] private bool hideInNonExpedition;
    [SerializeField] public GameObject destroyedPS;
    public Transform particleSpawnPoint;
    [SerializeField] private bool explodeOnDeath = false;
    [SerializeField] private AudioSource audioSource;
    public float spawnChance = 0;
    public bool serverManagesHP = false;
    [SerializeField] pseudoTree subTree;
    private bool initialized;
    [SerializeField] private bool hideWhenDespawned;
    [SerializeField] public bool doNotDespawn;
    [SerializeField] public CombinedTree[] combines = new CombinedTree[0];

    [SerializeField] private int hp = 3;
    protected int startHP = 3;
    public bool dropFromPlayer = true;

    [SerializeField] private QuestManager.Challenge collectionChallenge = QuestManager.Challenge.none;
	[SerializeField] private CargoParcel.CargoItem dropsResource = CargoParcel.CargoItem.wood;
    [SerializeField] private bool requiresToolToMine = true;
    [SerializeField] public float resourceMineRate = 0.3f;
    [SerializeField] private int explosionDamage = 75, explosionRadius = 5;
    public int treeHP
    {
        get {
            return hp;
        }
        set {
            // Effects run before hp is stored, so an override that reads treeHP still sees the old
            // value. An equal value triggers neither effect.
            if(value < hp)
            {
                DamageEffects(value);
            }
            else if(value > hp)
            {
                HealEffects(value);
            }
            hp = value;
        }
    }
    public virtual void HealEffects(int newHP)
    {

    }
	public virtual void ServerReduceHP(playerHP php)
    {
		treeHP--;
    }
	void CheckToPlayDestroyedEffects()
	{
		if(hp < 1)
		{
			if(destroyedPS)
			{
				Destroy(Instantiate(destroyedPS, particleSpawnPoint.position, particleSpawnPoint.rotation), 10f);
			}
			// Deactivation happens before the sound, so an audio source on this object or its
			// children is inactive and stays silent.
			gameObject.SetActive(false);
			foreach(CombinedTree ct in combines)
			{
				ct.Hide();
			}
			if(audioSource)
			{
				if(audioSource.gameObject.activeInHierarchy)
				{
					audioSource.Play();
				}
			}
		}
	}

    protected bool ShouldPlayEffects()
    {
        if (playercontrol.localPC)
            return (playercontrol.localPC.transform.position - transform.position).sqrMagnitude < maxAudioRange;
        return false;
    }
    /// <summary>
    /// A squared distance: 360000 means within 600 units.
    /// </summary>
    float maxAudioRange = 360000f;

    public virtual void DamageEffects(int newHP)
    {
        
    }

    public CargoParcel.CargoItem GetResource()
    {
        return dropsResource;
    }
    Vector3 startScale = Vector3.one;
    private void Awake()
    {
        Initialize();
        startScale = transform.localScale;
    }
    private void OnEnable()
    {
        transform.localScale = startScale;
    }
    private void OnDisable()
    {
        // Zeroed on disable and restored on enable from the scale captured in Awake.
        transform.localScale = Vector3.zero;
    }
    protected void Initialize()
    {
        if (initialized)
            return;
        // No destruction particles are shown without GMData, or offline outside island mode.
        if (!GMData.GMDataScript || (!NetworkClient.active && (GMData.GMDataScript.GameMode != GameModesData.GameModes.island)))
            destroyedPS = null;
        // startHP comes from the serialized hp before ExtraInitialize runs, so a subclass may
        // change the live HP without changing what resets restore.
        startHP = hp;
        maxHP = hp;
        initialized = true;
        if(hideInNonExpedition)
        {
            if (GMData.GMDataScript)
            {
                if (GMData.GMDataScript.GameMode != GameModesData.GameModes.expedition)
                {
                    gameObject.SetActive(false);
                }
            }
        }
        ExtraInitialize();
    }

    protected virtual void ExtraInitialize()
    {

    }

    public void HideTree()
    {
        if (doNotDespawn)
            return;
        if(gameObject.activeSelf)
            gameObject.SetActive(false);
        foreach(CombinedTree ct in combines)
        {
            ct.Hide();
        }
        // Set directly, bypassing the setter, so no DamageEffects run.
        hp = 0;
    }
    public virtual void Reset(System.Random r)
    {
        if (hideInNonExpedition)
        {
            if (GMData.GMDataScript.GameMode != GameModesData.GameModes.expedition)
            {
                gameObject.SetActive(false);
                return;
            }
        }
        Initialize();
        // Goes through the setter, so Heal or Damage effects fire relative to the current HP.
        treeHP = startHP + r.Next(extraHPMax);
        maxHP = treeHP;
        if (!gameObject.activeSelf)
            gameObject.SetActive(true);
        foreach (CombinedTree ct in combines)
        {
            ct.Unhide();
        }
    }
    public void ResetNR()
    {
        if (hideInNonExpedition)
        {
            if (GMData.GMDataScript.GameMode != GameModesData.GameModes.expedition)
            {
                gameObject.SetActive(false);
                return;
            }
        }
        Initialize();
        // Like Reset, but without the random extra HP and without unhiding the CombinedTree
        // instances.
        treeHP = startHP;
        maxHP = treeHP;
        if (!gameObject.activeSelf)
            gameObject.SetActive(true);
    }
    public void ResetForDespawn()
    {
        Initialize();
        // Initialize still runs for objects that never despawn.
        if (doNotDespawn)
            return;
        treeHP = startHP;
        maxHP = treeHP;
        // Trees that hide when despawned stay inactive with their instances as they were. Others
        // are reactivated and their instances restored.
        if (hideWhenDespawned)
        {
            if (gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }
        }
        else
        {
            if (!gameObject.activeSelf)
                gameObject.SetActive(true);
            foreach (CombinedTree ct in combines)
            {
                if(!ct)
                {
                    Debug.Log(this.name);
                }
                ct.Unhide();
            }
        }
    }

    void Explode()
    {
        damageManager.Explosion(particleSpawnPoint.position, explosionRadius, explosionDamage, 0, true);
    }
    public virtual bool DamageTreeWithTool(playerInventory pi)
    {
        // Allowed when no tool is needed or the active tool can mine this resource. Otherwise
        // nothing changes and false is returned.
        if(!requiresToolToMine || (pi.plcon.activeTool && pi.plcon.activeTool.CanMineResouce(dropsResource)))
        {
            treeHP--;
            if(dropsResource == CargoParcel.CargoItem.wood)
            {
                pi.scrap += 3;
            }
            // Drops appear at the player or two units in front of the object.
            pi.IncreaseParcelProgress((int)dropsResource, resourceMineRate, dropFromPlayer ? pi.transform.position : transform.TransformPoint(Vector3.forward * 2f));
            // The check is for exact zero, so further hits below zero don't explode or advance the
            // challenge again.
            if (treeHP == 0)
            {
                if (explodeOnDeath)
                {
                    Explode();
                }
                if(collectionChallenge != QuestManager.Challenge.none)
                {
                    QuestManager.qm.AdvanceChallenge(collectionChallenge, 1);
                }
            }
            CheckToPlayDestroyedEffects();
            CellData cd = transform.root.GetComponent<CellData>();
            if (resourceMineRate > 0 && cd.discoverable)
            {
                // The popup shows only when DiscoverResource reports a new discovery.
                if(QuestManager.qm.explorationProgress.mapsToExplore[cd.index].DiscoverResource((int)dropsResource))
                    UI_HUDManager.HUDCanvas.QuestCompletePopup("Resource Discovered", CargoParcel.GetResourceName(dropsResource), "on " + cd.cellName);
            }
            pi.plcon.cmds.CmdDamageTree(treeID, (short)cd.location.x, (short)cd.location.y);
            CrosshairManager.crosshair.HitMarker();
            // The linked subTree takes the same hit while it has HP left, and passes it on to its
            // own subTree.
            if(subTree)
            {
                if(subTree.hp > 0)
                {
                    subTree.DamageTreeWithTool(pi);
                }
            }
            return true;
        }
        return false;
    }

    public void NetworkDamageTree()
    {
        // A replicated hit lowers HP and plays destruction effects, without rewards, commands or
        // challenges.
        treeHP--;
        CheckToPlayDestroyedEffects();
    }
	public virtual void DamageTree()
	{
		treeHP--;
        if (dropsResource != CargoParcel.CargoItem.none)
        {
            playercontrol.localPC.inventory.IncreaseParcelProgress((int)dropsResource, resourceMineRate, dropFromPlayer ? playercontrol.localPC.transform.position : transform.TransformPoint(Vector3.forward * 2f));
        }
		if(treeHP == 0)
		{
            if (explodeOnDeath)
            {
                Explode();
            }
            if (collectionChallenge != QuestManager.Challenge.none)
            {
                QuestManager.qm.AdvanceChallenge(collectionChallenge, 1);
            }
        }
		CheckToPlayDestroyedEffects();
		// Objects with a negative treeID are not sent to the server and show no hit marker.
		if (treeID > -1)
		{
			CellData cd = transform.root.GetComponent<CellData>();
			playercontrol.localPC.cmds.CmdDamageTree(treeID, (short)cd.location.x, (short)cd.location.y);
			CrosshairManager.crosshair.HitMarker();
		}
	}
}
