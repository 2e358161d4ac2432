using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

public class fixedCannon:MonoBehaviour {
    // layers a shell can hit (as projectile.defaultTargettingMask)
    protected const int hittableForProjectiles = (1<<0) + (1<<8) + (1<<11) + (1<<17) + (1<<19) + (1<<30);
    /*When a shipPart is set to active, enable firing for this cannon*/

    //this script is the interface between individual cannons and the shipManager
    //pretty much everything that a shipManager asks of this script, is asking of each individual cannon
    //like when the shipManager asks "does this cannon have any ammo?"
    //the shipManager would ask this script about all of its cannons, and then combine info

    /**************PUBLIC VARS*********************/
    public AudioSource audSrc;
    public GameObject reloadAudioGO;
    public AudioSource reloadedSound;

    public int aiRange = 200;
    public bool slaveMode;
    public turret master;
    public float baseAccuracy;
    public bool aimable = true;
    public GameObject lastShot;
    public GameObject barrel;
    public bool fireOverride;
    [SerializeField] private int extraForceFireShots = 0;
    public bool cloaded = true;
    private ushort indexer;
    public projectile p;
    public projectile[] pArray; //array of projectiles
    public float temp;
    public Transform projSpawnPosition;
    [SerializeField] private Transform particleSpawnPosition;
    [SerializeField] private GameObject smokePuff;
    [SerializeField] private GameObject smokePuffSubmerged;
    [SerializeField] private ParticleSystem submergedParticleSys;
    public ParticleSystem shells;
    public ParticleSystem.MainModule shellsM;
    public ParticleSystem longReloadPS;
    public shipManager shipMan;
    protected Random.State r;
    public shipPart sp; //if this cannon is on a shipPart
    [SerializeField] protected Animator a;
    public int fireHash;
    public int reloadSpeedHash;
    public int longReloadTagHash;
    private int earlyReloadHash;
    private int reloadingHash;
    public bool doShells;
    [SerializeField] protected bool fireUnderwater;
    public int pressureDraw;
    [SerializeField] public int fireAudioType;
    [SerializeField] private int reloadAudioType;
    [SerializeField] public int fireAudioRentType;
    [SerializeField] private int reloadAudioRentType;
    [SerializeField] private bool explodeOnDeath;
    [SerializeField] private bool deathExplosionHitPlayers;
    [SerializeField] private int deathExplosionDamage;
    [SerializeField] private float deathExplosionRadius;
    [SerializeField] private int deathExplosionPen;
    public int activeShots;
    [SerializeField] private GameObject firer;
    [SerializeField] private int projectilesPerShot = 1;
    public readonly ushort MaskPart = 11; //should give 32 individual projectiles per cannon, allowing for up to 32 individually unique projectiles on the same cannon

    public bool captainAimableFirepower;
    [SerializeField] private int projectilesPerBurst = 1; //These two variables are used for managing ammo counts. Firepower has a single setting for how much ammo a burst of shots should consume, but we still need individual ammo counts for each cannon.
    [SerializeField] private uint pCount = 1;
    private bool lastFlag;
    private bool waitingForDouble;
    private float dcTimer;
    [SerializeField] private bool reloadable;
    public bool increaseGriefScore = true;
    public uint numbersRolled;
    [SerializeField] private float maxFireDelay;
    private float randomFireDelay;
    private float fireDelayTimer;

    protected Turnable turnable;
    [SerializeField] private float tempGain =3f;
    [SerializeField] private float tempDecaySpeed = 0.25f;
    [SerializeField] private float minTempDecay = 1f;
    //The rate at which temperature decays is determined by this heat function
    //f(t) = t * decayspeed;


    [SerializeField] private float psuedoSecondsPerShot = 1f;
    [SerializeField] private float smokePuffAliveTime = 4f;
    [SerializeField] private float BaseReloadSpeedMult = 1f;
    [SerializeField] private int maxActiveShots = 5;
    [SerializeField] private float insufficientPressurePenalty = 0.6f;
    private ShipWideSound shipWideSound;
    [SerializeField] private bool useShipWideSound;
    [SerializeField] private GameObject shipWideAudioPrefab;
    [SerializeField] private int shipWideAudioCount = 1;
    [SerializeField] Component authSourceComponent;
    [SerializeField] bool playEffectsInForcedFire = false;
    [SerializeField] bool playAudioInForcedFire = true;
    ICannonAuthoritySource authSource;

    HashSet<shipPart> weaponGroup;
    //projectiles play a single sound across the entire ship, uses ship events

    [SerializeField] private float firingForce;
    public uint GetPCount() => pCount;
    public float GetMaxTemp() {
        // This is the steady-state heat when one shot every psuedoSecondsPerShot seconds is
        // balanced by decay of temp * tempDecaySpeed per second. With the defaults it is 3 / 1 /
        // 0.25 = 12.
        return tempGain / psuedoSecondsPerShot / tempDecaySpeed;
    }

    public float GetReloadSpeedMult() => BaseReloadSpeedMult;
    /// <summary>
    /// Scans forward from the slot after the last one used, wrapping modulo pCount, and returns the
    /// first inactive projectile, remembering it in indexer. With pCount 4 and indexer 2 it checks
    /// slots 3, 0, 1 and then 2. If every projectile is still in flight, it resets indexer and
    /// hands back slot 0 even though that one is active.
    /// </summary>
    private uint pIndex {

        get {
            for(ushort i = 1; i <= pCount; i++) {
                if (!pArray[(i + indexer)% pCount].gameObject.activeSelf) {
                    indexer = (ushort)((i + indexer) % pCount);
                    return indexer;
                }
            }
            indexer = 0;
            return 0; //default value to avoid breaking things      
        }
    }
    public bool preventGriefing;

    [SerializeField] bool forceRentedFireAudio;
    [SerializeField] bool playSelfAudio;

    public virtual void GetPressureDraw(ref int draw) {
        // Pressure is drawn only while the cannon is not loaded, which means only while it is
        // reloading.
        draw += cloaded ? 0 : pressureDraw;
    }

    public void initProps() {
        shipMan = sp.sm;
        if (!sp.standalone) { //pressure system subscriptions
            shipMan.SubscribeDraw(GetPressureDraw);
        }

        if (!sp.standalone) {
            shipMan.sProps.AddWeaponOnShip(sp);
        }

        //if were a client, destroy any extra fluff fx we have
        if (!NetworkClient.active) {
            if (longReloadPS) {
                Destroy(longReloadPS.gameObject);
            }

            if (shells) {
                Destroy(shells.gameObject);
            }

        }

        // Projectiles are unparented so they move independently of the cannon, and deactivated so
        // pIndex treats them as free.
        foreach (projectile p in pArray) {
            p.transform.parent = null;
            p.gameObject.SetActive(false);

        }

        Seed(sp.partNum);

        // Only group numbers 0 to 3 map to a side list. Any other value leaves weaponGroup null,
        // and the cannon is listed only in fixedCannons.
        if (!slaveMode) { //add ourselves to the group list
            if (sp.groupNum == 0) {
                weaponGroup = shipMan.sProps.portsideCannons;
            } else if (sp.groupNum == 1) {

                weaponGroup = shipMan.sProps.starboardCannons;
            } else if (sp.groupNum == 2) {
                weaponGroup = shipMan.sProps.forwardCannons;
            } else if (sp.groupNum == 3) {
                weaponGroup = shipMan.sProps.aftCannons;
            }

            weaponGroup?.Add(sp);
            shipMan.sProps.fixedCannons.Add(this);
        }

        if (useShipWideSound) {
            shipWideSound = shipMan.GetShipWidePartData<ShipWideSound>(out bool firstTime, shipWideAudioPrefab.GetInstanceID());

            // The shared sound is keyed by the prefab's instance id, and only the first cannon to
            // request it loads the pool.
            if (firstTime) {
                shipWideSound.id = shipWideAudioPrefab.GetInstanceID();
                shipWideSound.Load(shipWideAudioPrefab, shipWideAudioCount);
            }

        }
    }

    public void PreventProjectileGriefing() {
        preventGriefing = true;
        //update internal projectiles (only really needed for individually guided aa shells)
        for (ushort i = 0; i < pArray.Length; i++) {
            if (pArray[i] != null) {
                pArray[i].canIncreaseGriefScore = false;
            }
        }
    }

    protected virtual void Awake() {

        fireHash = Animator.StringToHash("Fire");
        reloadSpeedHash = Animator.StringToHash("ReloadSpeed");
        earlyReloadHash = Animator.StringToHash("EarlyReload");
        reloadingHash = Animator.StringToHash("reloading");

        longReloadTagHash = Animator.StringToHash("longReloading");

        if (authSourceComponent != null) {
            // If the component does not implement ICannonAuthoritySource, authSource stays null
            // and the fallback rules below apply.
            authSource = authSourceComponent as ICannonAuthoritySource;
        }

        sp.initialize += initProps;
        sp.SubscribeDisableRebuild(disableSpecial, ReinstatePart);
        sp.syncState += SyncState;
        turnable = GetComponent<Turnable>();
    }

    public void SyncState(shipPart.BuildableSyncMessage syncMessage) {
        // The per-cannon random state is sent as JSON so a joining peer continues the same spread
        // sequence. SyncRandomState is what applies it.
        syncMessage.cmds.RpcSyncCannonRNG(JsonUtility.ToJson(r), shipMan.gameObject, sp.partNum);
    }

    /// <summary>
    /// Only the per-cannon state r is seeded. The global Random.state is saved and put back so
    /// other code's random sequence is untouched. Peers that seed with the same partNum get the
    /// same stream.
    /// </summary>
    public void Seed(int s) {
        Random.State temp = Random.state;
        Random.InitState(s);
        r = Random.state;
        Random.state = temp;
    }

    public virtual void Start() {
        if (!slaveMode) { //we are owned by a shipPart
            sp = GetComponent<shipPart>(); //get the parent (shipPart) script
        }

        doShells = GMData.GMDataScript.weaponsEmitShells;
        if (!doShells & shells) { //destroy the shells gameobject if that's the setting
            Destroy(shells.gameObject);
            shells = null;

        }


        if (!slaveMode) {
            audSrc = gameObject.GetComponent<AudioSource>();

            if (!(reloadAudioGO == null))
                reloadedSound = reloadAudioGO.GetComponent<AudioSource>();
        } else {

            if (!(reloadAudioGO == null))
                reloadedSound = reloadAudioGO.GetComponent<AudioSource>();


            audSrc = gameObject.GetComponent<AudioSource>();
        }




        SMReload[] smArr = a.GetBehaviours<SMReload>();
        foreach (SMReload subSM in smArr) {
            subSM.fc = this;
        }

        SMDrainMag[] sm = a.GetBehaviours<SMDrainMag>();
        foreach (SMDrainMag subSM in sm) {
            subSM.fc = this;
        }

        if (shells)
            shellsM = shells.main;

        foreach (projectile p in pArray) {

            // Each projectile's shipWideId packs the part number into the low 11 bits and the
            // projectile index into the bits above, matching the ids sent by CmdFireCannon and
            // RpcFireCannon. For example, partNum 5 and index 3 give 5 + (3 << 11) = 6149. The
            // part number has to stay below 2048 and the index below 32, or the fields overlap or
            // are cut off by the ushort cast.
            p.shipWideId = (ushort)(sp.partNum + (p.index << MaskPart));
        }
    }


    //in events where individual cannons are deactivated but not disabled, we need to reinitialize the animators and the fixedCannon for this part on enable
    void OnEnable() {
        if (a.GetBehaviour<SMReload>() != null) {
            a.GetBehaviour<SMReload>().fc = this;
            a.GetBehaviour<SMDrainMag>().fc = this;
        }

    }


    public void disableSpecial() {
        if (!sp.standalone) { //pressure Impulse
            shipMan.sProps.RemoveWeaponOnShip(sp);
            shipMan.UnsubscribeDraw(GetPressureDraw);
        }

        if (sp != null & !slaveMode) { //see initialize()
            shipMan.sProps.fixedCannons.Remove(this);
            weaponGroup?.Remove(sp);
        }


        if (explodeOnDeath && shipMan.HasAuthority()) {
            damageManager.Explosion(transform.TransformPoint(sp.props.COMOff), deathExplosionRadius, deathExplosionDamage, deathExplosionPen, deathExplosionHitPlayers);
        }

        if (lastShot != null && lastShot.GetComponent<AttachingProjectile>() != null) {
            lastShot.GetComponent<AttachingProjectile>().TryToDestroy();
        }




    }



    void ReinstatePart() {




        if (!sp.standalone) { //pressure
            shipMan.sProps.AddWeaponOnShip(sp);
        }

        cloaded = true; //allows calls to StartReload() to initiate the earlyReload animation before being ready to fire (Say when the part was just repaired).
        if (!sp.standalone) { //pressure
            shipMan.SubscribeDraw(GetPressureDraw);
        }

        if (sp != null & !slaveMode) { //see initialize()
            shipMan.sProps.fixedCannons.Add(this);
            weaponGroup?.Add(sp);
        }
        // All animator layer weights are zeroed on repair.
        if (a)
            for (int i = 0; i < a.layerCount; i++)
                a.SetLayerWeight(i, 0);
    }


    void ManageReloadSpeed() {
        // Reloading is held at zero while the last shot still exists or the active-shot cap has
        // been reached.
        if (lastShot || activeShots >= maxActiveShots) { //disable reloading always
            a.SetFloat(reloadSpeedHash, 0);
            return;
        }
        // Reload speed is ship efficiency times the base multiplier. It drops to zero at 30% hp or
        // below, and is scaled by insufficientPressurePenalty whenever efficiency is below 0.999.
        // For example, efficiency 0.8 with multiplier 1 gives 0.8 * 0.6 = 0.48.
        a.SetFloat(reloadSpeedHash, shipMan.efficiency * BaseReloadSpeedMult * (GetHPPercent() > 0.3f ? 1 : 0) * (shipMan.efficiency < 0.999f ? insufficientPressurePenalty : 1));
    }

    float GetHPPercent() {
        return slaveMode ? master.sp.hpPercent() : sp.hpPercent();
    }

    public void longReloadStart() {
        if (longReloadPS) {
            longReloadPS.Play();
        }
    }

    public virtual int GetAmmo() {
        return a.GetInteger("Magazine");
    }

    public virtual bool EarlyReload(bool forceReload) { //returns false if its either not cloaded or not doing an early reload
        // Returns true only when it actually starts a reload. That happens when the cannon is
        // loaded or forceReload is set, and it clears cloaded.
        if (cloaded | forceReload) { //shouldn't attempt to early reload if were already cloaded! (wastes cpu cycles)
            cloaded = false;

            a.SetTrigger(earlyReloadHash);

            return true;
        }
        return false;
    }

    public void Unload() {
        cloaded = false;
    }

    protected bool AllowedToFire() {
        return slaveMode ? master.sp.firepowerLegal : sp.firepowerLegal;
    }

    public virtual void Update() {

        if (shipMan) { //if the ship isn't being deconstructed yet
            if (sp.standalone) {
                if (lastShot) {
                    a.SetFloat(reloadSpeedHash, 0);
                } else {

                    a.SetFloat(reloadSpeedHash, 1);
                }

            } else {
                // At quality level 3 or above the animator keeps whatever reload speed was last
                // set.
                if (shipMan.qualityLevel < 3) {
                    ManageReloadSpeed();
                }
            }

            if (shipMan.qualityLevel < 2) {
                if (temp > 0) {
                    // Decay per second is temp * tempDecaySpeed, but never less than minTempDecay.
                    // The proportional part is tripled when the spawn point is below sea level.
                    // For example, temp 12 and decay 0.25 give 3 per second above water and 9
                    // below. The Clamp keeps the step from ever being negative.
                    temp -= Mathf.Clamp(Time.deltaTime * Mathf.Max((GMData.GMDataScript.GetAboveSeaLevel(projSpawnPosition.position) ? 1f : 3f) * temp * tempDecaySpeed, minTempDecay), 0, Mathf.Infinity);
                }
            } else {
                if (temp > 0) {
                    temp -= Mathf.Clamp(Time.deltaTime * Mathf.Max(temp * tempDecaySpeed, minTempDecay), 0, Mathf.Infinity);
                }
            }

            ManageActivation();
        }



    }

    void ManageActivation() {
        // A slave cannon fires on fireOverride and an owned one fires on its part being active.
        // Either way it must be loaded, legal to fire, and under this peer's authority.
        if (((slaveMode & fireOverride) | (!slaveMode & sp.active)) && cloaded && AllowedToFire() && GetAuthority()) {
            fireDelayTimer += Time.deltaTime;
            if (fireDelayTimer < randomFireDelay) {
                return;
            }
            fireDelayTimer = 0;
            // After each attempt that passes the delay, a new delay between 0 and maxFireDelay is
            // rolled. This happens before the underwater check, so a blocked attempt also restarts
            // the wait.
            randomFireDelay = maxFireDelay * Random.value;
            if (!(GMData.GMDataScript.GetAboveSeaLevel(projSpawnPosition.position) | fireUnderwater)) {
                return;
            }


            if (slaveMode) {
                if (master.isAI & !master.user) {
                    firer = master.sm.pilot;

                } else {
                    firer = master.user?.gameObject;
                }
            } else {
                firer = shipMan.GetWeaponGroupOwner(sp.groupNum);

                // AI ships hold fire when the barrel ray hits their own ship.
                if (shipMan.isAI && !ClearShot())
                    return;

            }

            //handle firing

            if (a != null) { //incase their afk, the pilot variable may contain something that isn't us
                // With a firer, the local player's command tells the server. Without one, the shot
                // goes out as an RPC.
                if (firer) {
                    ushort firstIndex = FireShot();
                    playercontrol.localPC.cmds.CmdFireCannon(shipMan.gameObject, (ushort)(sp.partNum + (firstIndex << MaskPart)));
                } else {
                    ushort firstIndex = FireShot();
                    commands.cmds.RpcFireCannon(shipMan.gameObject, (ushort)(sp.partNum + (firstIndex << MaskPart)));

                }



                StartRecoil();
            }
        }

        TryToReload();

    }

    public virtual bool AttemptDirectFire(playercontrol pc) { //called by a client, informs the server
        if (cloaded && AllowedToFire()) {
            fireDelayTimer += Time.deltaTime;
            if (fireDelayTimer < randomFireDelay) {
                return false;
            }
            fireDelayTimer = 0;
            randomFireDelay = maxFireDelay * Random.value;
            if (!(GMData.GMDataScript.GetAboveSeaLevel(projSpawnPosition.position) | fireUnderwater)) {
                return false;
            }
            ushort firstIndex = FireShot();
            pc.cmds.CmdFireCannon(shipMan.gameObject, (ushort)(sp.partNum + (firstIndex << MaskPart)));
            StartRecoil();
            return true;
        }
        return false;

    }
    //gets whether or not the person who is in charge of this ship should be the one to call InitCMD
    public bool GetAuthority() {
        // An authority source, when set, overrides both the slave and the weapon-group rules.
        if (authSource != null) {
            return authSource.GetPlayerHasAuthority();
        }

        if (slaveMode) {

            // This reduces to having no user, in which case the ship's authority decides.
            if ((master.isAI && !master.user) || !master.user) {
                return shipMan.HasAuthority();
            } else {

                return master.user.isLocalPlayer;
            }
        } else {
            // An owned cannon belongs to this peer only when the local player owns its weapon
            // group.
            return shipMan.GetWeaponGroupOwner(sp.groupNum) == playercontrol.localPC?.gameObject;
        }


    }

    public bool ClearShot() {
        Ray ray = new Ray(projSpawnPosition.position, -barrel.transform.forward);
        RaycastHit rch;
        // Clear when nothing on the masked layers lies within 10 units behind the barrel's forward
        // axis, or when the hit belongs to a different root object.
        return !(Physics.Raycast(ray, out rch, 10f, 655617)) ? true : rch.transform.root != transform.root;

    }

    //fires a shot's projectiles; returns the first one's index, which NetFire fires from on the other peers
    ushort FireShot() {
        ushort firstIndex = 0;
        for (int i = 0; i < projectilesPerShot; i++) {
            projectile fired = GetProjectile();
            // indexer is read after GetProjectile because the pIndex getter is what moves it onto
            // the slot just taken.
            if (i == 0) firstIndex = indexer;
            fired.fire();
        }
        return firstIndex;
    }

    projectile GetProjectile() {
        return pArray[pIndex];
    }

    public virtual void NetFire(ushort pIndexToFire, bool animate) {

        projectile currentP;
        uint actualI;
        for (int i = 0; i < projectilesPerShot; i++) {
            // indexer is set to each slot fired here, so the next local pIndex scan continues from
            // the same place the firing peer did.
            indexer = (ushort)((pIndexToFire + i) % pCount);
            currentP = pArray[(pIndexToFire + i) % pCount];
            // Stops at the first projectile that is already flying, so a shot that is already live
            // on this peer is not fired a second time.
            if (currentP.gameObject.activeSelf) { //incase we've logged in and a shipPart is in use, we need to make sure not to super shoot

                return;
            }
            currentP.NetFire();

        }

        // Covers projectilesPerBurst slots from the first fired index, wrapping at pCount, so
        // every projectile in the burst starts from zero damage.
        for (uint i = pIndexToFire; i < (pIndexToFire + projectilesPerBurst); i++) {
            actualI = (i % pCount);
            pArray[actualI].damageDealt = 0; //make sure all damage counters in this burst are 0 (this way, if a projectile in the burst is destroyed early, we don't just pick up a previous bursts damage counter)

        }


        StartRecoil();
    }

    public void ForceFire() { //called when you disable a cannon, forcefully firing it can cause weird results when this script is in charge of a slaveMode cannon because the part could theoritcally return while the cannon is actually still in use
        if (sp && !slaveMode) {
            // The part is deactivated before firing so ManageActivation does not also fire it.
            sp.active = false;
        }

        //player must actually be in the turret, or any client that's not the server
        if (GetAuthority()) {

            if (slaveMode) {
                if (master.isAI && shipMan.isClient) {
                    firer = master.sm.pilot;

                } else {
                    firer = master.user ? master.user.gameObject : null;
                }
            } else {
                firer = shipMan.GetWeaponGroupOwner(sp.groupNum);
            }

            if (firer != null) {


                // Runs extraForceFireShots + projectilesPerShot times. For example, 2 extra and 1
                // per shot fires 3 projectiles.
                for (int i = -extraForceFireShots; i < projectilesPerShot; i++) {
                    GetProjectile().fire();
                }
            }

        } else {
            // Without authority the projectiles are fired locally through NetFire, with no command
            // sent.
            for (int i = -extraForceFireShots; i < projectilesPerShot; i++) {
                GetProjectile().NetFire();
            }

        }


        //audio
        if (useShipWideSound) {
            if (shipMan.qualityLevel < 2) {
                shipWideSound.RequestPlay();
            }
        } else {
            if (playSelfAudio) {
                audSrc.Play();
            } else {
                if (shipMan.qualityLevel < 2 && playAudioInForcedFire) {
                    if (slaveMode | forceRentedFireAudio) {
                        if (!forceRentedFireAudio && !master.isAI) {
                            audSrc.Play();
                        } else {
                            shipMan.rentASound.RequestPlay(fireAudioRentType);
                        }

                    } else {
                        if (!(shipMan.WeaponAudios[sp.groupNum].audios[fireAudioType].isPlaying))
                            shipMan.WeaponAudios[sp.groupNum].audios[fireAudioType].Play();
                    }
                }
            }
        }

        //visuals
        if (((playEffectsInForcedFire && shipMan.qualityLevel < 3) || sp.standalone) && shipMan.isClient) {
            Destroy(Instantiate(smokePuff, particleSpawnPosition), smokePuffAliveTime);
        }
    }



    public void TryToReload() { //this is needed so that a player shooting too fast at a different cannon than the one from which they left, does not cause a decloak
        // Only the local pilot, or the server for an unpiloted AI ship, watches for the double
        // toggle.
        if (!slaveMode && reloadable && ((shipMan.pilot == (playercontrol.localPC ? playercontrol.localPC.gameObject : null)) || (!shipMan.pilot && shipMan.isServer && shipMan.isAI))) {
            // Two changes of sp.active within the 0.25 window trigger an early reload locally and
            // send it on through a command. The window grows by Time.fixedDeltaTime on each call.
            if (sp.active != lastFlag && shipMan.isClient) {
                lastFlag = sp.active;
                if (!waitingForDouble) {
                    dcTimer = Time.fixedDeltaTime;
                    waitingForDouble = true;

                } else if (waitingForDouble) {
                    EarlyReload(false);
                    (shipMan.pilot ? shipMan.pilot.GetComponent<commands>() : commands.cmds).CmdEarlyReloadOne(shipMan.gameObject, sp.partNum);
                    return;
                }



            }

            if (waitingForDouble) {
                dcTimer += Time.fixedDeltaTime;
                if (dcTimer >= 0.25f) {
                    waitingForDouble = false;
                }
            }



        }

    }

    public virtual float Spin() { //normalized spin anamation of the pipes
        AnimatorStateInfo asi = a.GetCurrentAnimatorStateInfo(0);
        // Returns layer 0's normalized time while a long-reload or reloading-tagged state is
        // playing, and 0 otherwise.
        if (asi.tagHash == longReloadTagHash) {
            return asi.normalizedTime;
        } else if (asi.tagHash == reloadingHash) {
            return asi.normalizedTime;
        }
        return 0;

    }

    public virtual float Bloom() {
        return temp / 2;
    }
    /// <summary>
    /// Returns a point inside the unit circle with a uniform angle and a uniform radius, so points
    /// fall more often near the centre. It counts as two draws in numbersRolled.
    /// </summary>
    public Vector2 randomCV2() {// stores the true Random.state before switching it to its own state, this allows us to have seperate states per part

        Random.State temp = Random.state;//store the true state of random.Range, so that we do not mistakenly impact its future results
        Random.state = r;//switch random.range to gun's state, which will affect its state

        numbersRolled += 2;
        Vector2 v = Vector2.zero;
        float angle = Random.value * 2 * Mathf.PI;


        v.x = Mathf.Cos(angle);
        v.y = Mathf.Sin(angle);
        v *= Random.value;

        r = Random.state; //save the current state so that we can use it later
        Random.state = temp;//restore the true state of Random.range
        return v;
    }

    public float RandomFloat() {
        Random.State temp = Random.state;//store the true state of random.Range, so that we do not mistakenly impact its future results
        Random.state = r;//switch random.range to gun's state, which will affect its state

        float f = Random.value;//grab a value from the switched to random state

        r = Random.state; //save the current state so that we can use it later
        Random.state = temp;//restore the true state of Random.range

        return f;
    }
    public int RandomInt() {
        Random.State temp = Random.state;//store the true state of random.Range, so that we do not mistakenly impact its future results
        Random.state = r;//switch random.range to gun's state, which will affect its state

        // Random.Range with int arguments excludes the maximum, so int.MaxValue is never returned.
        int f = Random.Range(int.MinValue, int.MaxValue);

        r = Random.state; //save the current state so that we can use it later
        Random.state = temp;//restore the true state of Random.range

        return f;
    }

    public virtual void StartRecoil() {

        if (projectilesPerShot > 0) {
            if (turnable) { //incase the aa gun wishes to update the firing slow, so that it stops tracking while the projectile fires
                turnable.ApplyFiringSlow();
            }
            if (smokePuff && (shipMan.qualityLevel < 3 || sp.standalone) && shipMan.isClient) {
                if (smokePuffSubmerged && !GMData.GMDataScript.GetAboveSeaLevel(projSpawnPosition.position)) {
                    Destroy(Instantiate(smokePuffSubmerged, particleSpawnPosition), smokePuffAliveTime);
                } else {
                    Destroy(Instantiate(smokePuff, particleSpawnPosition), smokePuffAliveTime);
                }

            }


            if (shipMan.qualityLevel < 2 || sp.standalone) {
                if (useShipWideSound) {
                    shipWideSound.RequestPlay();
                } else {
                    if (playSelfAudio) {
                        audSrc.Play();
                    } else {
                        if (slaveMode | forceRentedFireAudio) {
                            if (!forceRentedFireAudio && !master.isAI) {
                                audSrc.Play();
                            } else {
                                shipMan.rentASound.RequestPlay(fireAudioRentType);
                            }
                        } else {
                            if (!(shipMan.WeaponAudios[sp.groupNum].audios[fireAudioType].isPlaying))
                                shipMan.WeaponAudios[sp.groupNum].audios[fireAudioType].Play();
                        }
                    }
                }


            }

            //Increase tempCounter
            if (temp < 30) //30 == heat temperature cap
                temp += tempGain;
        }

        cloaded = false;

        if (a) {
            a.SetTrigger(fireHash);


        }

        if (firingForce > 0) {
            shipMan.FakeAddForceAtPosition(firingForce * projSpawnPosition.forward, projSpawnPosition.position);
        }
    }
    //animation events for reloading do these next next two methods
    public void StartReload() {
        if (shells != null && doShells) {
            // Shell casings are given the cannon's negated euler rotation, converted to radians.
            Vector3 ls = -transform.rotation.eulerAngles;

            //1. rotation

            if ((sp != null && !shipMan.isServer) || (slaveMode && !master.sm.isServer)) {
                shellsM.startRotationX = Mathf.Deg2Rad * ls.x;
                shellsM.startRotationY = Mathf.Deg2Rad * ls.y;
                shellsM.startRotationZ = Mathf.Deg2Rad * ls.z;
                shells.Play();
            }
        }
    }

    public void FinishReload() {
        if (shipMan.qualityLevel < 2 || sp.standalone) {
            if (playSelfAudio) {
                if (reloadedSound)
                    reloadedSound.Play();
            } else {
                if (slaveMode) { //if slave, we don't know our group number
                    if (!master.isAI) { //first person for slaves
                        reloadedSound.Play();

                    } else {
                        shipMan.rentASound.RequestPlay(reloadAudioRentType);
                    }
                } else {
                    if (!(shipMan.WeaponAudios[sp.groupNum].audios[reloadAudioType].isPlaying))
                        shipMan.WeaponAudios[sp.groupNum].audios[reloadAudioType].Play();
                }
            }
        }



        // The cannon is loaded again whether or not a sound played.
        cloaded = true; //we can now be cycled again
    }



    protected virtual void OnDestroy() {
        // The projectiles were unparented in initProps, so they have to be destroyed here
        // explicitly.
        for (int i = 0; i < pCount; i++) {
            if (pArray[i]) {
                Destroy(pArray[i].gameObject);
            }

        }
        pArray = null;
        shipMan = null;
        sp = null;
        firer = null;
        shells = null;
        a.runtimeAnimatorController = null;
    }

    internal void SyncRandomState(Random.State state) {
        r = state;
    }

    public class ShipWideSound:ShipWidePartData {
        RentASound.RentableSound sound;
        GameObject prefab;
        int count = 1;
        public void Load(GameObject basePrefab, int count) {
            prefab = basePrefab;
            this.count = count;
            sound = new RentASound.RentableSound(prefab, count, sm.transform);
        }
        public override void Create(shipManager sm) {
            base.Create(sm);
        }

        public override void Update() {
            base.Update();
            sound.TickTimer(Time.deltaTime);

        }
        public override void CleanUp() {
            base.CleanUp();
            sound = null;
            prefab = null;
        }

        public void RequestPlay() {
            sound.RequestPlay();
        }
    }

}
