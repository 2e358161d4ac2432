/*
 * Tracks a networked player's hit points and everything that hangs off them: damage feedback,
 * death, the ragdoll body, and respawning through a ship's recon pods. The hp setter is the hub.
 * On the local player it reddens the vignette, slows movement and calls CheckForDead. On remote
 * copies it sets dead, shows the body and hides tools. After a death, Survival mode respawns at
 * once at a random pod or the spawn point, while Tournament and Custom run the Respawn coroutine:
 * GetShipToRespawnOn picks a ship, the coroutine waits for a pod to be chosen, then DMRespawn
 * finishes. Pod reservations and resets are sent as Commands that the server applies and then
 * repeats to clients by ClientRpc; LateUpdate also places and fades the name tag above the player.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Networking;
using UnityEngine.PostProcessing;

public class playerHP : NetworkBehaviour
{
    /// <summary>
    /// Two ragdoll prefabs; DeadBody.deadBodyCollisions picks which one Start or ConfigureEyeColor
    /// instantiates into body.
    /// </summary>
    [SerializeField] private GameObject deadBodyCollisionsPrefab;
    [SerializeField] private GameObject deadBodyNoCollisionsPrefab;

    GameModesData.GameModes gameMode;
    public string alias;
    public ulong steamId;
    public ulong clanId;

    /// <summary>
    /// -1 means no team assigned yet; OnDestroy only removes the player from teamData when team is
    /// above -1.
    /// </summary>
    int _team = -1;
    public int team => _team;
    int _crew;
    public int crew => _crew;

    int _hp;
    public int hp
    {
        get
        {
            return _hp;
        }
        set
        {
            // dif is positive for damage and negative for healing, e.g. _hp 300 set to 250 gives
            // dif 50.
            int dif = _hp - value;
            _hp = value;
            // hpOb moves with hp plus the random hpObMod from Awake, so hp == hpOb - hpObMod holds
            // while hp only changes through this setter; LateUpdate checks this.
            hpOb = value + hpObMod;
            if (isLocalPlayer)
            {
                if (!dead)
                {
                    // The red flash and the end of any channel happen only when damage leaves hp
                    // below hpMax, so hits taken inside the bonus HP above hpMax don't flash;
                    // damageSlow drops by dif * slowMod and is clamped to 0..1, so healing raises
                    // it.
                    if (dif > 0 & hp < hpMax)
                    {
                        vignetteRedness = 1;
                        pc.brain.EndChannel();
                    }
                    pc.damageSlow = Mathf.Clamp01(pc.damageSlow - dif * slowMod);
                    UI_HUDManager.HUDCanvas.hitpointsUI.GetComponent<UI_playerHP>().updateBar();
                    CheckForDead();
                }
            }
            else
            {
                // Remote copies count a death and show the ragdoll at zero hp, and only come back
                // alive when hp reaches the full hpMax + bonusHP that the reset RPCs assign.
                if (hp <= 0)
                {
                    deaths++;
                    dead = true;
                    if (pc.tpam)
                    {
                        popBody();
                        foreach (GameObject tool in pc.TPSkele.GetComponent<thirdPersonAnimationManager>().tools)
                        {
                            tool.SetActive(false);
                        }
                    }
                }
                else if (hp >= hpMax + bonusHP)
                {
                    if (pc.tpam)
                    {
                        pc.tpam.Disable(true);
                        dead = false;
                    }
                }
            }
            // Glow is hp / hpMax clamped to 0..1, e.g. 150 of 300 gives 0.5 and bonus HP above max
            // gives 1; the punch runs on any change while lastDamagedBy is set.
            if (!isLocalPlayer & pc.tpam)
            {
                pc.tpam.SetGlow(Mathf.Clamp01(((float)hp / hpMax)));
                if (lastDamagedBy)
                {
                    pc.tpam.DamagePunch(lastDamagedBy.transform.position);
                }
            }
        }
    }
    public int hpMax;
    /// <summary>
    /// Extra hit points granted on top of hpMax at each reset; DecayHP bleeds them away again.
    /// </summary>
    int bonusHP = 200;

    int hpOb;
    int hpObMod;
    bool caught;

    public bool dead = false;
    /// <summary>
    /// Set by DMKillPlayer when no ship can take the player back.
    /// </summary>
    [System.NonSerialized] public bool permaDead = false;
    public int deaths;
    public bool isCaptain;
    public bool isMod;
    public bool autoKickGriefingCrew;

    public HashSet<QuestManager.Cosmetic> cosmeticLoadout = new HashSet<QuestManager.Cosmetic>();

    /// <summary>
    /// On top of the ids, this overload refreshes cosmetics through ConfigureEyeColor and, for the
    /// local player, asks every ship in allAirships to re-run TryShowBlip.
    /// </summary>
    public void SetTeam(int t, int crew, bool captain, bool mod)
    {
        _team = t;
        _crew = crew;
        isCaptain = captain;
        ConfigureEyeColor(captain, mod);
        if (isLocalPlayer)
        {
            foreach (shipManager ship in GMData.GMDataScript.allAirships)
            {
                ship.TryShowBlip();
            }
        }
    }

    /// <summary>
    /// Sets only the ids; no cosmetics or blips are refreshed.
    /// </summary>
    public void SetTeam(int t, int crew)
    {
        _team = t;
        _crew = crew;
    }

    public void SetOrders(int orders)
    {
        // The reload value is handled here and never forwarded as an order; any other value goes
        // to lastPilotedShip, and nothing happens if there is none.
        if (orders == (int)shipManager.CrewOrders.reload)//special trigger for reloading
        {
            ReloadAITurrets();
            return;
        }
        if (lastPilotedShip)
        {
            lastPilotedShip.SetOrders(orders);
        }
    }

    public void SetTargettingAggression(int orders)
    {
        if (lastPilotedShip)
        {
            // The int is cast straight to TargetingAggression with no range check.
            lastPilotedShip.targetingAggression = (shipManager.TargetingAggression)orders;
        }
    }

    public void ReloadAITurrets()
    {
        if (lastPilotedShip)
        {
            lastPilotedShip.ReloadAITurrets();
        }
    }

    public bool piloting;
    public shipManager lastPilotedShip;
    [SerializeField] private float slowMod;
    [SerializeField] private Transform uiAnchor;
    [SerializeField] private TextMeshPro nameplate;
    Vector3 lastVel;
    [SerializeField] public playercontrol pc;
    [SerializeField] private CharacterController cc;
    public float FDThreshold = 1;
    public float FDGain = 4f;

    void Start()
    {
        gameMode = GMData.GMDataScript.GameMode;
        if (isLocalPlayer)
        {
            if (QuestManager.qm)
            {
                // The constructor copies the quest manager's loadout into a new set, so later
                // additions such as captainBand change only this player's set.
                cosmeticLoadout = new HashSet<QuestManager.Cosmetic>(QuestManager.qm.cosmeticLoadout);
            }
            // In Survival the local player sets itself up: team 0, crew 0, alive, hpMax without
            // bonus, and a member of team 0.
            if (gameMode == GameModesData.GameModes.Survival)
            {
                SetTeam(0, 0);
                dead = false;
                _hp = hpMax;
                hpOb = _hp + hpObMod;
                GMData.GMDataScript.teamData[0].AddPlayerToTeam(this);
                body = Instantiate(DeadBody.deadBodyCollisions ? deadBodyCollisionsPrefab : deadBodyNoCollisionsPrefab);
                // Mathf.Clamp(team, 0, 1) - 2 passes -2 for team 0 and -1 for any higher team.
                body.GetComponent<PlayerDummy>().ConfigureCosmetics(cosmeticLoadout, Mathf.Clamp(team, 0, 1) - 2);

                // The body stays hidden until popBody places and activates it.
                body.SetActive(false);
            }
            UI_HUDManager.HUDCanvas.GetComponent<UI_HUDManager>().hitpointsUI.GetComponent<UI_playerHP>().updateBar();
            // The owner never sees its own name tag.
            Destroy(uiAnchor.gameObject);
            drawNameTag = false;
            autoKickGriefingCrew = PlayerPrefs.GetInt("autoKickGriefers") == 1;
        }
        SettingsMenu.SettingsUpdateEvent += SettingsChanged;
        // Lets OnDestroy know it must unsubscribe.
        registeredForSettingsChange = true;
        // Non-client instances drop the tag; clients cache the local camera that PositionNameTag
        // uses every frame.
        if (!isClient)
        {
            Destroy(uiAnchor.gameObject);
            drawNameTag = false;
        }
        else
        {
            localPlayerCam = playercontrol.localPC.camCon.cam;
        }
        // PlayerPrefs.GetInt returns 0 when the key is missing, so tags show unless "playerNames"
        // was stored as -1.
        if (drawNameTag && PlayerPrefs.GetInt("playerNames") == -1)
        {
            uiAnchor.gameObject.SetActive(false);
            drawNameTag = false;
        }
    }
    bool registeredForSettingsChange;
    /// <summary>
    /// Shows or hides the tag to match the settings toggle. It can only be shown again while
    /// uiAnchor still exists, so copies whose anchor was destroyed in Start never get a tag back.
    /// </summary>
    private void SettingsChanged(SettingsMenu sm)
    {
        if (drawNameTag)
        {
            if (!sm.playerNamesToggle.isOn)
            {
                uiAnchor.gameObject.SetActive(false);
                drawNameTag = false;
            }
        }
        else if (sm.playerNamesToggle.isOn & uiAnchor)
        {
            uiAnchor.gameObject.SetActive(true);
            drawNameTag = true;
        }
        if (isLocalPlayer)
        {
            autoKickGriefingCrew = sm.autoKickGriefersToggle.isOn;
        }
    }

    public void SetAlias(string a)
    {
        alias = a;
        name = a;
        name = a;
        nameplate.text = a;
    }

    void Awake()
    {
        // Players start dead until real state arrives; adding to allPlayers here pairs with the
        // removal in OnDestroy.
        dead = true;
        GMData.GMDataScript.allPlayers.Add(this);

        // Integer Random.Range excludes the max, so the offset lies in -10000..9999; hp is still 0
        // at this point.
        hpObMod = Random.Range(-10000, 10000);
        hpOb = hp + hpObMod;
    }

    bool vignetteReady;
    VignetteModel.Settings vignetteSettings;
    [SerializeField] PostProcessingProfile ppp;
    float vignetteRedness;
    float oldVingetteRedness;
    [SerializeField] Color vignetteRed;
    [SerializeField] Color vignetteBlack;
    [SerializeField] float vignetteRedIntensity;
    [SerializeField] float vignetteBlackIntensity;

    bool setCosmetics;
    /// <summary>
    /// Must run before LateUpdate animates the vignette, since vignetteReady gates it; the settings
    /// are edited on a copy and written back to the profile.
    /// </summary>
    public void GetVig()
    {
        vignetteSettings = ppp.vignette.settings;
        vignetteReady = true;
        vignetteSettings.color = vignetteBlack;
        vignetteSettings.intensity = vignetteBlackIntensity;
        ppp.vignette.settings = vignetteSettings;
    }

    [SerializeField] private float npSize;
    [SerializeField] private float angleFade;
    [SerializeField] private bool drawNameTag;
    Camera localPlayerCam;
    private void LateUpdate()
    {
        PositionNameTag();

        if (isLocalPlayer & vignetteReady)
        {
            // Redness falls by 1 per second from the 1 set on damage. The colour uses redness * 3
            // and Lerp clamps t, so it stays fully red until redness drops below 1/3, about 0.67 s
            // after a hit; intensity eases linearly over the whole second.
            vignetteRedness = Mathf.Clamp01(vignetteRedness - Time.deltaTime);
            // The profile is only written while the value changes, so at rest it is left alone.
            if (vignetteRedness != oldVingetteRedness)
            {
                vignetteSettings.color = Color.Lerp(vignetteBlack, vignetteRed, vignetteRedness * 3);
                vignetteSettings.intensity = Mathf.Lerp(vignetteBlackIntensity, vignetteRedIntensity, vignetteRedness);
                ppp.vignette.settings = vignetteSettings;
            }
            oldVingetteRedness = vignetteRedness;
        }
        // On a local client that is not the host, a mismatch means _hp changed without going
        // through the setter; one "/cheating hp" chat message is sent, and caught stops any
        // repeat.
        if (isLocalPlayer & !isServer && hp != hpOb - hpObMod & !caught)
        {
            pc.cmds.CmdSendChatMessage("/cheating hp", lobbyPlayerManager.localLobbyPlayer, -1);
            caught = true;
        }
    }

    private void Update()
    {
        // A local player's home ship reverts to originalHomeShip once it points at another ship
        // whose team is not allied.
        if (isLocalPlayer && pc.homeShip && pc.homeShip != pc.originalHomeShip && !GMData.GMDataScript.AreTeamsAllied(pc.homeShip.team, team))
        {
            pc.homeShip = pc.originalHomeShip;
        }
    }

    public void PositionNameTag()
    {
        if (drawNameTag & uiAnchor)
        {
            // Copies the camera's rotation, then flips 180 on x and y so the text reads the right
            // way toward the viewer.
            uiAnchor.rotation = localPlayerCam.transform.rotation;
            uiAnchor.Rotate(180, 180, 0, Space.Self);
            var a = nameplate.color;
            var screenpos = localPlayerCam.WorldToViewportPoint(nameplate.transform.position);
            // scaleFactor is how much viewport width one world unit along the plate's right
            // covers; dividing by it keeps the on-screen size at npSize, e.g. 0.05 gives a scale
            // of 20 * npSize, and 0 is skipped to avoid a divide by zero.
            float scaleFactor = localPlayerCam.WorldToViewportPoint(nameplate.transform.position + nameplate.transform.right).x - screenpos.x;
            if (scaleFactor != 0) nameplate.transform.localScale = Vector3.one / (scaleFactor) * npSize;

            screenpos = localPlayerCam.WorldToViewportPoint(transform.position + Vector3.up * 0.4f);
            // Distance fade: full at 90 units or closer, 0.5 at 95, zero at 100 and beyond.
            float f = Mathf.Clamp01((100 - screenpos.z) / 10);
            screenpos.z = 0;
            // Centring the viewport point makes its magnitude the distance from screen centre;
            // alpha falls linearly to zero at angleFade, e.g. angleFade 0.5 and offset 0.25 give
            // 0.5 * f.
            screenpos.x -= 0.5f;
            screenpos.y -= 0.5f;
            // Dead players and players not allied with the local player's team get a fully
            // transparent tag.
            if (dead | !GMData.GMDataScript.AreTeamsAllied(team, playercontrol.localPC.hpModule.team))
            {
                a.a = 0;
            }
            else
            {
                a.a = Mathf.Clamp01((angleFade - screenpos.magnitude) / angleFade) * f;
            }
            nameplate.color = a;
        }
    }

    bool decaying;
    public playerHP lastDamagedBy;
    [SerializeField] private float damageSlowRecoverySpeed;
    /// <summary>
    /// The decaying flag keeps a second start from running in parallel. Each second the cap drops
    /// 25 from hpMax + bonusHP but never below hpMax, and any hp above it is removed locally and
    /// sent to the server. With hpMax 100, 300 hp falls to 275 after 1 s and to 100 after 8 s,
    /// which ends the loop; if damage has already taken hp under the cap, that tick removes
    /// nothing.
    /// </summary>
    public IEnumerator DecayHP()
    {
        if (!decaying)
        {
            decaying = true;
            int maxMaxHP = bonusHP + hpMax;
            while (hp > hpMax)
            {
                yield return new WaitForSeconds(1);
                maxMaxHP = Mathf.Max(maxMaxHP - 25, hpMax);
                int dif = hp - maxMaxHP;
                if (dif > 0)
                {
                    hp -= dif;
                    pc.cmds.CmdSendPlayerDamage(dif, gameObject);
                }
            }
            decaying = false;
        }
    }

    public void ConfigureEyeColor(bool captain, bool mod)
    {
        // Captains gain captainBand in the loadout, and mods advance a challenge.
        isCaptain = captain;
        isMod = mod;
        if (isCaptain) cosmeticLoadout.Add(QuestManager.Cosmetic.captainBand);
        if (isMod) QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.spookeningPlaytest);
        if (pc.tpam)
        {
            if (QuestManager.qm)
            {
                QuestManager.qm.EquipAtleastDefault(cosmeticLoadout);
            }
            // 0 when allied with team 0, otherwise 1.
            int sameTeam = GMData.GMDataScript.AreTeamsAllied(team, 0) ? 0 : 1;
            // The first call sets up the full cosmetics, briefly activating the third-person
            // object if it was inactive and restoring that state after; later calls only swap the
            // team look.
            if (!setCosmetics)
            {
                setCosmetics = true;

                bool enabledFirst = pc.tpam.gameObject.activeSelf;

                if (!enabledFirst) pc.tpam.gameObject.SetActive(true);
                pc.tpam.playerDummy.ConfigureCosmetics(cosmeticLoadout, sameTeam);
                if(!enabledFirst) pc.tpam.gameObject.SetActive(false);
            }
            else
            {
                pc.tpam.playerDummy.ChangeTeam(sameTeam);
            }
        }
        // Each client makes the ragdoll once, the same way Start does in Survival.
        if (!body & isClient)
        {
            body = Instantiate(DeadBody.deadBodyCollisions ? deadBodyCollisionsPrefab : deadBodyNoCollisionsPrefab);
            body.GetComponent<PlayerDummy>().ConfigureCosmetics(cosmeticLoadout, Mathf.Clamp(team, 0, 1) - 2);
            body.SetActive(false);
        }
    }

    public Material[] TeamEyeColors;

    public void ResetHp()
    {
        hp = hpMax + bonusHP;
    }

    /// <summary>
    /// Negative damage heals, but only up to hpMax: the clamp range is [min(hp - hpMax, 0), 0]. At
    /// hp 70 with hpMax 100, -50 becomes -30, so hp ends at 100; at or above hpMax the heal becomes
    /// 0 and returns here.
    /// </summary>
    public void ClientDamageThisPlayer(int damage)//for use when player is called directly and not from crew
    {
        if (damage < 0)
        {
            damage = Mathf.Clamp(damage, Mathf.Min(hp - hpMax, 0), 0);
        }
        if (damage == 0) return;

        hp -= damage;//update local health instantly so we don't have to wait for syncvar to update through
        // The command goes out through the local player's cmds, not this player's pc.
        playercontrol.localPC.cmds.CmdSendPlayerDamage(damage, gameObject);//actually command the damage
    }

    //sets the player at their home chamber, exclusively for use with the respawn function.
    [Command] public void CmdResetHP(Vector3 moveToPos, Quaternion rotation, GameObject ship)
    {
        // Runs on the server and does nothing when maxConnections is below 2; the host's own
        // player is skipped because its owner already reset locally.
        if (NetworkManager.singleton.maxConnections < 2) return;
        if (!isLocalPlayer)
        {
            // The position goes through ApplyCellShift before snapping, and lastDamagedBy is
            // cleared before hp so the setter plays no damage punch.
            positionSync.SnapToPosition(pc.cmds.ApplyCellShift(moveToPos), rotation);
            lastDamagedBy = null;
            hp = hpMax + bonusHP;
            dead = false;
        }
        RpcPropagateReset(moveToPos, rotation, ship);
    }

    [ClientRpc] public void RpcPropagateReset(Vector3 moveToPos, Quaternion rotation, GameObject ship)
    {
        //returning home chamber
        if (!isLocalPlayer & !isServer)
        {
            GameObject local = null;
            if (playercontrol.localPC.originalHomeShip)
            {
                local = playercontrol.localPC.originalHomeShip.gameObject;
            }
            if (ship == local & playercontrol.localPC.hpModule.isCaptain)
            {
                QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.spookeningResurrections);
            }
            positionSync.SnapToPosition(pc.cmds.ApplyCellShift(moveToPos), rotation);
            lastDamagedBy = null;
            hp = hpMax + bonusHP;
            dead = false;
        }
    }

    public void fallDmgImmune()
    {
    }

    void FixedUpdate()
    {
        if (isLocalPlayer)
        {
            // damageSlow eases back toward 1 by the damageSlowRecoverySpeed fraction each physics
            // step, e.g. 0.5 with speed 0.1 becomes 0.55.
            pc.damageSlow = Mathf.Lerp(pc.damageSlow, 1, damageSlowRecoverySpeed);
            CheckForDangerZoneDamage();
        }
        // Dead remote players are pinned to their homeShip's position, or to originalHomeShip if
        // there is no homeShip.
        if (dead & !isLocalPlayer)
        {
            //keep bodies where they should be
            if (pc.homeShip)
            {
                pc.transform.position = pc.homeShip.transform.position;
            }
            else if (pc.originalHomeShip)
            {
                pc.transform.position = pc.originalHomeShip.transform.position;
            }
        }
    }

    void CheckForDangerZoneDamage()
    {
    }

    GameObject body;
    reconPod chosenPod;
    public syncPlayerPos positionSync;

    void popBody()
    {
        // The body only appears once per death, and only on clients; it is skipped when the player
        // is more than 1000 units from the local player or below y -100.
        if (body && isClient && !body.activeSelf)
        {
            if ((transform.position - playercontrol.localPC.transform.position).magnitude > 1000)
            {
                return;
            }
            if (transform.position.y < -100)
            {
                return;
            }
            // A remote body is posed from the third-person bones. The local body is set 0.625
            // below the player with the player's rotation by parenting and then unparenting, and
            // is posed from the first-person rig.
            if (!isLocalPlayer)
            {
                body.transform.position = transform.position;
                body.GetComponent<DeadBody>().AlignToRig(pc.tpam.essentialBones);
            }
            else
            {
                body.transform.SetParent(transform);
                body.transform.localPosition = new Vector3(0, -0.625f, 0);
                body.transform.localRotation = Quaternion.identity;
                body.transform.parent = null;
                body.GetComponent<DeadBody>().AlignToRig(pc.firstPersonBody.essentialBones);
            }
            body.GetComponent<DeadBody>().ActivateClient();
        }
        // The remote third-person model is disabled even when the body was not shown.
        if (isClient && !pc.isLocalPlayer)
        {
            pc.tpam.Disable(false);
        }
    }

    public void Suicide()
    {
        // Needs a live player, a started match and hp above 0; subtracting locally after the
        // command makes the setter run CheckForDead at once instead of waiting for the server.
        if (!dead & GMData.GMDataScript.matchStarted && hp > 0)
        {
            pc.cmds.CmdSendPlayerDamage(300, gameObject);
            hp -= 300;//make sure that this works instantly
        }
    }
    public bool orbitNextDeath = true;
    bool skipRespawn;

    public void SuicideWithoutRespawn()
    {
        // CheckForDead's Tournament/Custom branch reads and clears the flag, then breaks before
        // InitiateRespawn.
        skipRespawn = true;
        Suicide();
        pc.lockControls();
    }

    [Command]
    void CmdConfirmKill()
    {
        // The server zeroes hp on its copy unless it is the host's own player, which already
        // handled the death, then tells the other clients.
        if (!isLocalPlayer) hp = 0;
        RpcConfirmKill();
    }

    [ClientRpc]
    void RpcConfirmKill()
    {
        if (!isLocalPlayer & !isServer) hp = 0;
    }

    [ClientRpc]
    void RpcForceKill()
    {
        // Zeroes hp on every non-host client where it isn't already zero; on the owner this runs
        // CheckForDead through the setter.
        if (!isServer & hp != 0) hp = 0;
    }

    public void InitiateRespawn()
    {
        pc.lockControls();
        StartCoroutine(Respawn());
    }
    void CheckForDead()
    {
        // Only reached from the setter for a live local player.
        if (hp <= 0)
        {
            deaths++;
            pc.menusOff();
            popBody();
            dead = true;
            // dead is already true, so this nested setter call skips the local branch and cannot
            // re-enter CheckForDead; hp is refilled to hpMax + bonusHP.
            hp = hpMax + bonusHP;
            dead = true;

            pc.fpam.ResetTriggers();

            // Releases any part the player was operating.
            if (pc.cam != null && pc.brain.activePart != null)
            {
                pc.brain.activePart.GetComponent<Activatable>().Deactivate(pc);
            }

            switch (gameMode)
            {
                case GameModesData.GameModes.Survival:
                    StartCoroutine(DecayHP());
                    pc.activePlatform = null;
                    pc.inventory.dropAll();
                    pc.camCon.UnZoom();
                    pc.brain.EndChannel();
                    if (pc.homeShip && pc.homeShip.GetComponent<shipProps>().reconPods.Count() > 0)
                    {
                        // A Fisher-Yates shuffle, so sortedPods[0] is a uniformly random pod.
                        reconPod[] sortedPods = pc.homeShip.GetComponent<shipProps>().reconPods.ToArray();

                        for (int i = 0; i < sortedPods.Length; i++)
                        {
                            reconPod temp = sortedPods[i];
                            int randomIndex = Random.Range(i, sortedPods.Length);
                            sortedPods[i] = sortedPods[randomIndex];
                            sortedPods[randomIndex] = temp;
                        }

                        reconPod myPod = sortedPods[0];
                        Vector3 pointDir = myPod.transform.up;
                        // If the pod's up has a vertical part above 0.1 the player faces -right,
                        // otherwise -up; DMRespawn uses the same rule.
                        if (Mathf.Abs(pointDir.y) > 0.1f)
                        {
                            transform.forward = -myPod.transform.right;
                        }
                        else
                        {
                            transform.forward = -myPod.transform.up;
                        }
                        pc.cam.GetComponent<cameraControl>().v3Rotate.x = 0;
                        pc.SnapToPosition(myPod.transform.TransformPoint(myPod.GetComponent<reconPod>().respawnPosition), pc.homeShip.transform);
                    }
                    else
                    {
                        // Ships with no pods fall back to the scene's spawn manager point.
                        transform.position = GameObject.FindGameObjectWithTag("spawnMan").GetComponent<spawnManager>().playerSpawn.transform.position;
                    }
                    dead = false;
                    if (GMData.GMDataScript.GameMode == GameModesData.GameModes.Survival)
                    {
                        // Clearing lastDamagedBy first stops the refill from triggering a damage
                        // punch.
                        lastDamagedBy = null;
                        hp = hpMax + bonusHP; //lock this one off in custom mode
                    }
                    else
                    {
                        CmdResetHP(transform.position, transform.rotation * pc.cam.transform.localRotation, pc.homeShip ? pc.homeShip.gameObject : null);
                    }
                    break;
                case GameModesData.GameModes.Tournament:
                case GameModesData.GameModes.Custom:
                    pc.brain.EndChannel();
                    // The controller and capsule collider stay off until DMRespawn turns them back
                    // on after the teleport.
                    pc.cc.enabled = false;
                    GetComponent<CapsuleCollider>().enabled = false;
                    if (isLocalPlayer)
                    {
                        CmdConfirmKill();
                    }
                    pc.activePlatform = null;
                    pc.inventory.dropAll();

                    if (isLocalPlayer)
                    {
                        pc.camCon.UnZoom();
                        if (skipRespawn)
                        {
                            skipRespawn = false;
                            break;
                        }
                        InitiateRespawn();//Find and set player position
                    }
                    break;
            }
        }
        else
        {
            dead = false;
        }
    }

    shipManager respawningOnShip;

    public void QuickSelectChamber()
    {
        // Does nothing once a pod is held. Pods come from respawningOnShip, which Respawn sets.
        if (chosenPod) return;
        reconPod[] sortedPods = respawningOnShip.sProps.reconPods.ToArray();

        int randomIndex = 0;
        // The same shuffle as in CheckForDead; the first pod that isn't busy is taken and reserved
        // on the server.
        for (int i = 0; i < sortedPods.Length; i++)
        {
            chosenPod = sortedPods[i];
            randomIndex = Random.Range(i, sortedPods.Length);
            sortedPods[i] = sortedPods[randomIndex];
            sortedPods[randomIndex] = chosenPod;
        }
        chosenPod = null;
        foreach (reconPod pod in sortedPods)
        {
            if (!pod.busy)
            {
                chosenPod = pod;
                break;
            }
        }
        if (!chosenPod) return;
        CmdSetPodBusy(chosenPod.sm.gameObject, chosenPod.sp.partNum, true);
    }

    public void SetChosenPod(reconPod pod)
    {
        // A new pod is taken when none is held or the held pod's part is no longer alive, and only
        // if the new pod isn't busy.
        if ((!chosenPod || !chosenPod.partData.alive) & !pod.busy)
        {
            chosenPod = pod;
            CmdSetPodBusy(pod.sm.gameObject, pod.sp.partNum, true);
        }
    }

    IEnumerator Respawn()
    {
        // Death cam for 3 s: orbit the killer if known, or else step the player 2 units back along
        // the flattened camera forward and 2 up, and look at where they stood.
        if (orbitNextDeath)
        {
            if (lastDamagedBy && lastDamagedBy.transform)
            {
                pc.camCon.OrbitTarget(lastDamagedBy.transform, 4, 1);
            }
            else
            {
                Vector3 oPos = transform.position;
                transform.position -= (Vector3.Scale(pc.cam.transform.forward, new Vector3(1, 0, 1)) - Vector3.up) * 2;
                pc.cam.transform.LookAt(oPos);
            }
            yield return new WaitForSeconds(3);
        }
        // Reset here, so setting it false skips the death cam for one death only.
        orbitNextDeath = true;

        shipManager ohsm = pc.originalHomeShip ? pc.originalHomeShip.GetComponent<shipManager>() : null;
        // Waits while the original home ship reports not done, or until it is destroyed.
        if (ohsm && !ohsm.IsDone())
        {
            Debug.Log("ship was not done when killed");
            yield return new WaitUntil(() => !ohsm || ohsm.IsDone());
        }

        chosenPod = null;

        shipManager chosenShip = GetShipToRespawnOn();
        respawningOnShip = chosenShip;
        if (!chosenShip)
        {
            Debug.Log("ship does not exist");
            Debug.Log(pc.originalHomeShip);
            if (pc.originalHomeShip)
            {
                chosenShip = pc.originalHomeShip.GetComponent<shipManager>();
                pc.homeShip = pc.originalHomeShip;
            }
        }
        if (chosenShip && !chosenShip.IsDone())
        {
            Debug.Log("ship was not done when killed");
            yield return new WaitUntil(() => !chosenShip || chosenShip.IsDone());
        }
        if (!chosenShip)
        {
            Debug.Log("ship does not exist");
            Debug.Log(pc.originalHomeShip);
            if (pc.originalHomeShip)
            {
                chosenShip = pc.originalHomeShip.GetComponent<shipManager>();
                pc.homeShip = pc.originalHomeShip;
            }
            else//kill player
            {
                DMKillPlayer();
                yield break;
            }
        }
        float timer = 0;
        while (true)
        {
            // Checked every frame: if the ship is gone, no longer fit, or the held pod's part
            // died, the pod is released, the ship's pod markers are hidden and a new ship is
            // picked; when none is left the player dies for good.
            if (!chosenShip || !chosenShip.FitToRespawn(team, forceRespawn) || (chosenPod && !chosenPod.sp.alive))
            {
                //check if the ship is still good
                if (chosenPod)
                {
                    CmdSetPodBusy(chosenPod.sm.gameObject, chosenPod.sp.partNum, false);
                }
                if (chosenShip)
                {
                    foreach (reconPod recon in chosenShip.sProps.reconPods)
                    {
                        recon.fb.gameObject.SetActive(false);
                    }
                }
                timer = 0;
                chosenPod = null;
                chosenShip = GetShipToRespawnOn();
                respawningOnShip = chosenShip;
                if (!chosenShip)
                {
                    DMKillPlayer();
                    yield break;
                }
            }
            if (chosenPod)
            {
                yield return new WaitForEndOfFrame();
                // Pod time runs at the ship's efficiency, so 5 s of respawn takes 10 real seconds
                // at efficiency 0.5; the timer only resets when the ship check fails.
                timer += Time.deltaTime * chosenShip.efficiency;
                if (timer > 5)
                {
                    if (chosenShip)
                    {
                        foreach (reconPod recon in chosenShip.sProps.reconPods)
                        {
                            recon.fb.gameObject.SetActive(false);
                        }
                    }
                    DMRespawn(chosenPod);
                    yield break;
                }
            }
            else
            {
                yield return new WaitForEndOfFrame();
            }
        }
    }

    void DMRespawn(reconPod chosenPod)//respawn at the chosen pod on the master client and everyone else's
    {
        pc.brain.EndChannel();
        // Frees the pod on the server and all clients before moving the player.
        CmdSetPodBusy(chosenPod.sm.gameObject, chosenPod.sp.partNum, false);
        Vector3 pointDir = chosenPod.transform.up;
        if (Mathf.Abs(pointDir.y) > 0.1f)
        {
            transform.forward = -chosenPod.transform.right;
        }
        else
        {
            transform.forward = -chosenPod.transform.up;
        }
        pc.camCon.v3Rotate.x = 0;
        pc.SnapToPosition(chosenPod.transform.TransformPoint(chosenPod.respawnPosition), chosenPod.sm.transform);
        pc.ladderMode = false;
        pc.lastLadder = null;
        pc.releaseControls();
        dead = false;
        pc.camCon.EndOrbit();
        pc.cc.enabled = true;//enable these after the player has been finish getting tped into position
        pc.ResetForces();
        pc.fpam.ResetTriggers();
        GetComponent<CapsuleCollider>().enabled = true;
        pc.spectating = false;
        UI_HUDManager.HUDCanvas.huds = UI_HUDManager.HudState.hud;
        // Health is reset locally first, then CmdResetHP brings everyone else into line and
        // DecayHP starts bleeding off the bonus.
        ResetHp();
        CmdResetHP(transform.position, transform.rotation * pc.cam.transform.localRotation, chosenPod.sm.gameObject);
        StartCoroutine(DecayHP());
    }

    bool forceRespawn;

    shipManager GetShipToRespawnOn()
    {
        shipManager chosenShip = null;
        // Prefers the current home ship checked with force false, then the original home ship
        // checked with force true, which also becomes homeShip again. forceRespawn remembers which
        // check applied for the Respawn loop.
        if (pc.homeShip && pc.homeShip.GetComponent<shipManager>().FitToRespawn(team, false))
        {
            chosenShip = pc.homeShip.GetComponent<shipManager>();
            forceRespawn = false;
        }
        else if (pc.originalHomeShip && pc.originalHomeShip.GetComponent<shipManager>().FitToRespawn(team, true))
        {
            chosenShip = pc.originalHomeShip.GetComponent<shipManager>();
            forceRespawn = true;
            pc.homeShip = pc.originalHomeShip;
        }
        // Switches the HUD to respawn, orbits the camera 40 units from the ship and shows markers
        // on pods whose part is alive.
        if (chosenShip)
        {
            UI_HUDManager.HUDCanvas.huds = UI_HUDManager.HudState.respawn;
            pc.camCon.OrbitTarget(chosenShip.transform, 40, 1);
            foreach (reconPod recon in chosenShip.sProps.reconPods)
            {
                if (recon.sp.alive)
                {
                    recon.fb.gameObject.SetActive(true);
                }
            }
        }
        return chosenShip;
    }

    void DMKillPlayer()//if the server says to, do this
    {
        // Only the owner acts: it marks itself permaDead, shows the death message, reports to the
        // server and locks controls.
        if (isLocalPlayer)
        {
            permaDead = true;
            pc.camCon.EndOrbit();
            UI_HUDManager.HUDCanvas.DeathMessage();
            NotificationCenter.Notify("No suitable respawn chamber. You have been permanently killed.");
            CmdReportDeath(this.gameObject);
            pc.lockControls();
        }
    }

    [Command] void CmdSetPodBusy(GameObject ship, ushort p, bool busyState)
    {
        // The part is looked up from the ship object and part number; true reserves the pod for
        // this player and false finishes the respawn, then clients follow by RPC.
        shipPart sp = commands.GetPartFromShip(ship, p);
        if (busyState)
        {
            sp.GetComponent<reconPod>().SetUser(gameObject);
        }
        else
        {
            sp.GetComponent<reconPod>().FinishRespawn();
        }
        sp.GetComponent<reconPod>().fb.SetIsLocalPlayer(isLocalPlayer);

        RpcSetPodBusy(ship, p, busyState);
    }
    [ClientRpc] void RpcSetPodBusy(GameObject ship, ushort p, bool busyState)
    {
        // The host already applied the change in the command; the RPC returns early if the ship or
        // part no longer exists on this client.
        if (!isServer && ship)
        {
            shipPart sp = commands.GetPartFromShip(ship, p);
            if (!sp)
            {
                return;
            }
            sp.GetComponent<reconPod>().fb.SetIsLocalPlayer(isLocalPlayer);
            if (busyState)
            {
                sp.GetComponent<reconPod>().SetUser(gameObject);
            }
            else
            {
                sp.GetComponent<reconPod>().FinishRespawn();
            }
        }
    }

    [Command] void CmdReportDeath(GameObject deadPlayer)
    {
        // Reports naming any other object are ignored, so a client can only list its own player as
        // dead.
        if (deadPlayer != gameObject) return;
        GMData.GMDataScript.listAsDead(deadPlayer.GetComponent<playerHP>());
    }

    void OnDestroy()
    {
        // The body is unparented in the world, so it has to be destroyed on its own.
        if (body) Destroy(body);
        if (registeredForSettingsChange)
        {
            SettingsMenu.SettingsUpdateEvent -= SettingsChanged;

        }
        // Undoes Awake's and the team's registration, and lists the player as dead, when GMData
        // still exists.
        if (GMData.GMDataScript)
        {
            GMData.GMDataScript.listAsDead(this);
            GMData.GMDataScript.allPlayers.Remove(this);
            if (team > -1) GMData.GMDataScript.teamData[team].RemovePlayerFromTeam(this);
        }
    }
}
