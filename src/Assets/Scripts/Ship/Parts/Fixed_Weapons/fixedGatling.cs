/*
 * Drives a spinning fixed gun that must spool up before it fires. Update raises speed while the
 * gun is active, above 30% health, not long-reloading and allowed to fire. Once speed passes 90%
 * of spoolTime, it fires rounds at a rate scaled by spool and ship efficiency until ammo runs out.
 * Each round is a raycast: the side with authority turns hits into part or player damage, while
 * the visual path shows particles and a vapor trail that FadeEffects fades out. An empty magazine
 * starts a long reload, and LongReloadComplete refills it.
 */
using System.Runtime.InteropServices.ComTypes;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

public class fixedGatling : fixedCannon
{
    [SerializeField]
    float fireDelay = 0.0556f;
    float fireTimer = 0;
    [SerializeField]
    ParticleSystem ps;
    [SerializeField]
    Transform psT;
    [SerializeField]
    ParticleSystem hitPs;
    [SerializeField]
    ParticleSystem.MainModule puffM;
    [SerializeField]
    Transform barrelTransform;
    /// <summary>
    /// Spool level, kept between 0 and spoolTime.
    /// </summary>
    [SerializeField]
    float speed;
    RaycastHit hitData;
    public int armorPenetration = 5;
    public int damage = 20;
    public int ammo;
    public int magSize;
    [SerializeField]
    float spoolTime = 5f;
    bool longReloading = false;
    /// <summary>
    /// Index of the vapor trail used last, advanced round-robin by FireEffect.
    /// </summary>
    int effectQueue;
    [SerializeField]
    LineRenderer[] vaporTrails;
    [SerializeField]
    Color FadedColor, FullColor;
    /// <summary>
    /// One fade timer per trail, so vaporTrails must hold no more than six entries.
    /// </summary>
    float[] trailTimers = new float[6];
    Vector3[] points = new Vector3[3];
    Gradient g = new Gradient();
    GradientAlphaKey[] keys;
    protected override void Awake()
    {
        base.Awake();
        // Without an active network client the particle objects are destroyed, and later code
        // checks each of them before use.
        if (!UnityEngine.Networking.NetworkClient.active)
        {
            if (hitPs)
            {
                Destroy(hitPs.gameObject);
            }
            if (shells)
            {
                Destroy(shells.gameObject);
            }
            if (ps)
            {
                Destroy(ps.gameObject);
            }
        }
    }
    public override void Start()
    {
        if (shells)
        {
            // Casings are emitted only when the emitShells preference is above zero; otherwise
            // their object is removed.
            doShells = PlayerPrefs.GetInt("emitShells") > 0;
            shellsM = shells.main;
            if (!doShells)
            {
                Destroy(shells.gameObject);
            }
        }                                                                                  
        if (hitPs)
        {
            puffM = hitPs.main;
        }
        shipMan = transform.root.GetComponent<shipManager>();
        if (ps)
        {
            psT.transform.position = projSpawnPosition.position;
        }
        for (int i = 0; i < vaporTrails.Length; i++)
        {
            vaporTrails[i].positionCount = 3;
        }
        ammo = magSize;
    }

    bool Active()
    {
        return fireOverride || (sp != null && sp.active);
    }

    public override float Spin()
    {
        if (longReloading)
        {
            // During a long reload this reports progress as the animator's normalized time on
            // layer 0, and 0 at other times.
            return a.GetCurrentAnimatorStateInfo(0).normalizedTime;
        }
        else
        {
            return 0;
        }
    }

    public override float Bloom()
    {
        // Spread shrinks as the spool nears firing speed: with spoolTime 5 and speed 3 it gives
        // (4.5 − 3) × 2 = 3, and 0 once speed reaches 4.5.
        return Mathf.Clamp(0.9f * spoolTime - speed, 0, 100) * 2;
    }

    public override bool AttemptDirectFire(playercontrol pc)
    {
        // This gun never fires on a direct request; shots come only from Update.
        return false;
    }

    public override void Update()
    {
        // Spools up at efficiency units per second; otherwise it cools by 5 per second and spins
        // down at 1 unit per second.
        if (Active() && sp.hpPercent() > 0.3f & !longReloading & AllowedToFire())
        {
            speed = Mathf.Clamp(speed + Time.deltaTime * shipMan.efficiency, 0, spoolTime);
        }
        else
        {
            temp -= 5f * Time.deltaTime;
            speed = Mathf.Clamp(speed - Time.deltaTime, 0, spoolTime);
        }
        FadeEffects();
        // Every condition must hold to fire, including a muzzle above sea level; otherwise the
        // reload branch below runs.
        if (speed > 0.9f * spoolTime && sp.hpPercent() > 0.3f && ammo > 0 && GMData.GMDataScript.GetAboveSeaLevel(projSpawnPosition.position))
        {
            cloaded = false;
            // Only client instances fire; the others return at once, which also skips the heat
            // clamp, barrel spin and TryToReload at the end.
            if (shipMan.isClient)
            {
                // Fires at most one round per frame: at full spool and efficiency 1, 0.02 s frames
                // take the timer 0 → 0.02 (fire, −0.0356) → −0.0156 → 0.0044 (fire), so about one
                // round every 0.06 s.
                fireTimer += Time.deltaTime * (speed/spoolTime)*shipMan.efficiency;
                if (fireTimer > 0)
                {
                    fireTimer -= fireDelay;
                    if (slaveMode)
                    {
                        // The sound restarts only once it is 0.075 s into its clip or has stopped;
                        // slave mode uses its own source, and otherwise the group's shared weapon
                        // audio is used.
                        if (audSrc.time > 0.075f | !audSrc.isPlaying)
                        {
                            audSrc.Play();
                        }
                    }
                    else
                    {
                        if (shipMan.WeaponAudios[sp.groupNum].audios[fireAudioType].time > 0.075f | !shipMan.WeaponAudios[sp.groupNum].audios[fireAudioType].isPlaying)
                        {
                            shipMan.WeaponAudios[sp.groupNum].audios[fireAudioType].Play();
                        }
                    }
                    temp += 0.01f;
                    ammo -= 1;
                    // Scatter is a tenth of randomCV2() turned into world space and added to
                    // forward; dir is not re-normalized.
                    Vector3 dir = projSpawnPosition.forward + 0.1f * transform.TransformDirection(randomCV2());
                    if (ps)
                    {
                        psT.forward = dir;
                        ps.Play();
                    }
                    // Only the side with authority applies damage.
                    bool shouldCheckPuff = GetAuthority();
                    // Full visuals run on clients or the authority below quality level 3; an
                    // authority without them still raycasts below for damage.
                    if ((shipMan.isClient || shouldCheckPuff) && shipMan.qualityLevel < 3)
                    {
                        Vector3 spawnDir = -transform.rotation.eulerAngles;
                        if (doShells)
                        {
                            shellsM.startRotationX = Mathf.Deg2Rad * spawnDir.x;
                            shellsM.startRotationY = Mathf.Deg2Rad * spawnDir.y;
                            shellsM.startRotationZ = Mathf.Deg2Rad * spawnDir.z;
                            shells.Play();
                        }
                        Vector3 startPoint = projSpawnPosition.position;
                        Ray shotRay = new Ray(startPoint, dir);
                        if (Physics.Raycast(shotRay, out hitData, 100, 655617))
                        {
                            points[0] = startPoint;
                            // The middle trail point lies along the shot, at most one dir length
                            // out and never past the hit.
                            points[1] = startPoint + Vector3.ClampMagnitude(dir, hitData.distance);
                            points[2] = hitData.point;
                            if (hitPs)
                            {
                                // The puff moves the hit distance along its parent's forward axis,
                                // and its right axis turns to the surface normal; that rotation,
                                // in radians, becomes its start rotation.
                                hitPs.transform.localPosition = Vector3.forward * hitData.distance;
                                hitPs.transform.right = hitData.normal;
                                spawnDir = hitPs.transform.rotation.eulerAngles;
                                puffM.startRotationX = Mathf.Deg2Rad * spawnDir.x;
                                puffM.startRotationY = Mathf.Deg2Rad * spawnDir.y;
                                puffM.startRotationZ = Mathf.Deg2Rad * spawnDir.z;
                                hitPs.Play();
                            }
                        }
                        else
                        {
                            points[0] = startPoint;
                            points[1] = startPoint + dir;
                            // On a miss the trail runs 80 dir lengths out.
                            points[2] = startPoint + dir * 80f;
                        }

                        FireEffect();
                    }
                    else if (shouldCheckPuff)
                    {
                        Physics.Raycast(new Ray(projSpawnPosition.position, dir), out hitData, 100, 655617);
                    }
                    if (shouldCheckPuff && hitData.collider != null)
                    {
                        // A part is found on the collider itself or, for a subPart, on its root
                        // part.
                        shipPart sp = hitData.collider.GetComponent<shipPart>();
                        if (!sp && hitData.collider.GetComponent<subPart>())
                        {
                            sp = hitData.collider.GetComponent<subPart>().rootPart.GetComponent<shipPart>();
                        }
                        if (sp)
                        {
                            int damage = 0;
                            if (shipMan.isServer && shipMan.isAI)
                            {
                                // AI guns on the server damage directly; otherwise the local
                                // player's commands relay the damage, through auxiliaryCommands
                                // for AI guns and with a hit marker for player guns.
                                commands.cmds.DamagePart(sp, damage);
                            }
                            else if (playercontrol.localPC)
                            {
                                if (shipMan.isAI)
                                {
                                    playercontrol.localPC.cmds.auxiliaryCommands.DamagePartWithProjectile(sp, damage, p, increaseGriefScore);
                                }
                                else
                                {
                                    playercontrol.localPC.cmds.DamagePartWithProjectile(sp, damage, p, increaseGriefScore);
                                    CrosshairManager.crosshair.HitMarker();
                                }
                            }
                        }
                        else if (hitData.collider.transform.root.GetComponent<playercontrol>())
                        {
                            // Player damage is full up to 50 units and falls linearly to 0 at 150;
                            // with damage 20 at 75 units it gives 20 × 0.75 = 15.
                            int odamage = (int)(damage * Mathf.Clamp01(-(hitData.distance-50)/100+1));
                            if (shipMan.isServer && shipMan.isAI)
                            {
                                commands.cmds.RpcServerDamagePlayer(odamage, hitData.collider.transform.root.gameObject);
                                hitData.collider.transform.root.gameObject.GetComponent<playerHP>().hp -= odamage;
                            }
                            else if (playercontrol.localPC)
                            {
                                //must do a local hp change since hps aren't synced and the player will just "die" multiple times
                                hitData.collider.transform.root.gameObject.GetComponent<playerHP>().hp -= odamage;
                                if (shipMan.isAI)
                                {
                                    playercontrol.localPC.cmds.auxiliaryCommands.CmdSendPlayerDamage(odamage, hitData.collider.transform.root.gameObject);
                                }
                                else
                                {
                                    playercontrol.localPC.cmds.CmdSendPlayerDamage(odamage, hitData.collider.transform.root.gameObject);
                                    CrosshairManager.crosshair.PlayerHitMarker();
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                return;
            }
        }
        else
        {
            if (ammo > 0)
            {
                // Ammo remains but firing conditions failed, so the gun is marked loaded.
                cloaded = true;
            }
            else
            {
                if (!longReloading)
                {
                    // Only the instance controlling this gun requests the reload: the local pilot,
                    // a pilotless AI ship on the server, the local user of the master in slave
                    // mode, the local pilot of an AI master's ship, or the server in slave mode
                    // when the master's ship is AI.
                    if (shipMan.pilot == (playercontrol.localPC ? playercontrol.localPC.gameObject : null) || (!shipMan.pilot && shipMan.isServer && shipMan.isAI && !slaveMode) || (slaveMode && master.user == playercontrol.localPC || (master.isAI && master.sm.pilot == (playercontrol.localPC ? playercontrol.localPC.gameObject : null))) || (shipMan.isServer & slaveMode && master.sm.isAI))
                    {
                        // Clients ask through their player's commands and the server uses its own,
                        // but either way the reload also starts locally at once.
                        if (!shipMan.isServer)
                        {
                            playercontrol.localPC.cmds.CmdEarlyReloadOne(shipMan.gameObject, sp.partNum);
                        }
                        else
                        {
                            commands.cmds.EarlyReloadOne(shipMan.gameObject, sp.partNum);
                        }
                        EarlyReload(false);
                    }
                }
                else
                {
                    //animation speed
                    a.SetFloat("speed", shipMan.efficiency);
                }
            }
        }
        // Heat stays between 0 and 30.
        temp = Mathf.Clamp(temp, 0, 30);
        if (shipMan.isClient)
        {
            // The barrel spins at up to 600 degrees per second, scaled by spool fraction and
            // efficiency.
            barrelTransform.transform.Rotate(0, 0, 600 * Time.deltaTime * Mathf.Clamp01(speed / spoolTime) * shipMan.efficiency);
        }
        TryToReload();
    }

    public override int GetAmmo()
    {
        return ammo;
    }

    public override bool EarlyReload(bool forceReload)
    {
        // Starts a long reload unless one is already running, which forceReload overrides; the
        // magazine is emptied and the animator is triggered. Returns whether a reload started.
        if (!longReloading || forceReload)
        {
            if (longReloadPS)
            {
                longReloadPS.Play();
            }
            ammo = 0;
            cloaded = false;
            longReloading = true;
            a.SetTrigger("longReload");
            a.SetFloat("speed", shipMan.efficiency);
            return true;
        }
        return false;
    }

    public void LongReloadComplete()
    {
        longReloading = false;
        ammo = magSize;
    }

    void FireEffect()
    {
        // With six trails, indices cycle 1, 2, 3, 4, 5, 0.
        effectQueue = (effectQueue+1) % vaporTrails.Length;
        vaporTrails[effectQueue].SetPositions(points);
        trailTimers[effectQueue] = 0.333f;
    }

    /// <summary>
    /// Over 0.333 s after a shot, alpha keys 1 and 2 fade from 0.9 to 0 while width grows from 0.07
    /// to 0.24; halfway through, alpha is 0.45 and width about 0.155. Each gradient needs at least
    /// three alpha keys.
    /// </summary>
    void FadeEffects()
    {
        for (int i = 0; i < vaporTrails.Length; i++)
        {
            if (trailTimers[i] > 0)
            {
                keys = vaporTrails[i].colorGradient.alphaKeys;
                trailTimers[i] = Mathf.Clamp01(trailTimers[i] - Time.deltaTime);
                keys[1].alpha = Mathf.Lerp(0f, 0.9f, trailTimers[i] / 0.333f);
                keys[2].alpha = Mathf.Lerp(0f, 0.9f, trailTimers[i] / 0.333f);
                g.alphaKeys = keys;
                vaporTrails[i].colorGradient = g;
                vaporTrails[i].widthMultiplier = Mathf.Lerp(0.24f, 0.07f, trailTimers[i] / 0.333f);
            }
        }

    }
}
