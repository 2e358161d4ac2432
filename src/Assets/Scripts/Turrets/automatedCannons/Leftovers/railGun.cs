/*
 * A charged beam cannon built on fixedCannon. Firing only starts the charge by setting the
 * animator's fire trigger and clearing the projectile's damage tally; recoil, damage and
 * charge-effect methods are public and are not called within this class. Each frame Update
 * restarts the charge when the part is active, idle and legal, wobbles the spawn point with Perlin
 * noise, and on clients stretches the trail to the first obstacle while sliding the fire audio
 * along the beam. Damage is computed only on the client that owns the weapon group: a box around
 * the beam collects ship parts and player bodies, and one batch is sent per ship.
 */
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;


public class railGun : fixedCannon
{
    [SerializeField]
    private float penetration = 5f;
    public ParticleSystem lExhaustEmitter;
    [SerializeField]
    private ParticleSystem trailPS;
    private ParticleSystem.ShapeModule trailPSSM;
    private ParticleSystem.EmissionModule trailPSEM;
    public int[] damagePerLens;
    public int armorPenetration;
    public float blastRadius;
    /// <summary>
    /// Raycasts for the beam stop only on colliders in these six layers.
    /// </summary>
    int beamBlockLayer = (1 << 0) | (1 << 8) | (1 << 11) | (1 << 17) | (1 << 19) | (1 << 30);
    public float range;
    [SerializeField]
    private Transform trailTransform;
    [SerializeField]
    private Vector3 psSpawnPoint;
    private Vector3 startP;
    private Vector3 endP;
    private bool fireEffect = false;
    private Transform audioTransform;
    private RaycastHit hitInfo;
    [SerializeField]
    private int damagePerTick;
    [SerializeField]
    private float wobbleSpeed, wobbleMag;
    [SerializeField]
    private ParticleSystem chargingPS;

    public override void Start()
    {
        base.Start();
        trailPSEM = trailPS.emission;
        trailPSSM = trailPS.shape;
        if (!NetworkClient.active)
        {
            if (lExhaustEmitter) Destroy(lExhaustEmitter.gameObject);
        }
        // The weapon group's fire audio, which Update moves along the beam.
        audioTransform = shipMan.WeaponAudios[sp.groupNum].audios[fireAudioType].transform;
    }

    public override void NetFire(ushort pIndexToFire, bool animate)
    {
        startCharge();
    }

    public override bool AttemptDirectFire(playercontrol pc)
    {
        // The non-short-circuit & evaluates both parts; the charge starts only from an idle-tagged
        // state with legal firepower.
        if (a.GetCurrentAnimatorStateInfo(0).IsTag("idle") & sp.firepowerLegal)
        {
            startCharge();
            pc.cmds.CmdFireCannon(shipMan.gameObject, sp.partNum);
            return true;
        }
        return false;
    }

    public override void Update()
    {
        if (sp.active & a.GetCurrentAnimatorStateInfo(0).IsTag("idle") & sp.firepowerLegal)
        {
            startCharge();
        }
        a.SetFloat(reloadSpeedHash, shipMan.efficiency);
        // Each axis is (Perlin−0.5)·2·wobbleMag·accuracyMultiplier degrees, with seeds offset by
        // part number and by 10 between axes. Example: Perlin 0.75, wobbleMag 2, accuracy 1 gives
        // 1°.
        Quaternion wobbleEuler = Quaternion.Euler(shipMan.accuracyMultiplier * wobbleMag * 2 * (Mathf.PerlinNoise(sp.partNum * .31f, GMData.GMDataScript.matchTime * wobbleSpeed) - .5f), shipMan.accuracyMultiplier * wobbleMag * 2 * (Mathf.PerlinNoise(10 + (sp.partNum * .31f), GMData.GMDataScript.matchTime * wobbleSpeed) - .5f), 0);

        projSpawnPosition.localRotation = wobbleEuler;
        // Visual only: the trail's z scale is length over range. With range 100, a hit at 40 and
        // penetration 5, the scale is 0.45; with no hit it is 1.05.
        if (shipMan.isClient && shipMan.qualityLevel < 3 && trailPS.IsAlive())
        {
            float targetDistance = range + penetration;
            if (Physics.Raycast(projSpawnPosition.position, projSpawnPosition.forward, out hitInfo, range, beamBlockLayer, QueryTriggerInteraction.Ignore))
            {
                targetDistance = hitInfo.distance + penetration;
            }
            trailPS.transform.localScale = new Vector3(1, 1, targetDistance / range);

            Vector3 listenerPosition = playercontrol.localPC.camCon.transform.position;


            // Projects the camera onto the beam axis and clamps it to the beam's length, putting
            // the audio at the beam point nearest the listener.
            listenerPosition = trailPS.transform.InverseTransformPoint(listenerPosition);
            listenerPosition.x = 0;
            listenerPosition.y = 0;
            listenerPosition.z = Mathf.Clamp(listenerPosition.z, 0, targetDistance);

            listenerPosition = trailPS.transform.TransformPoint(listenerPosition);
            audioTransform.position = listenerPosition;
        }
    }

    /// <summary>
    /// cloaded stays false until FinishRecoil.
    /// </summary>
    public void startCharge()
    {
        cloaded = false;
        a.SetTrigger(fireHash);
        p.damageDealt = 0;
    }

    private void FireTrail(float distance)
    {
        // A radius of half the distance, centred at that radius, spans 0 to distance along the
        // shape's z.
        trailPSSM.radius = distance / 2;
        trailPSSM.position = new Vector3(0, 0, trailPSSM.radius);
        trailPS.Play();
    }

    public override void StartRecoil()
    {
        if (!shipMan.WeaponAudios[sp.groupNum].audios[fireAudioType].isPlaying)
            shipMan.WeaponAudios[sp.groupNum].audios[fireAudioType].Play();
        if (trailPS)
        {
            trailPS.Play();
        }
    }

    public void FinishRecoil()
    {
        if (lExhaustEmitter)
        {
            lExhaustEmitter.Play();
        }
        cloaded = true;
    }

    public void TryToDealDamage()
    {
        if (turnable)
        {
            turnable.ApplyFiringSlow();
        }

        // Only the client whose player owns this weapon group computes and sends damage.
        if (shipMan.GetWeaponGroupOwner(sp.groupNum) == playercontrol.localPC?.gameObject)
        {
            float range = this.range;
            // This raycast gives no trigger option, so it uses the physics default, unlike the
            // Ignore used in Update.
            if (Physics.Raycast(projSpawnPosition.position, projSpawnPosition.forward, out hitInfo, range, beamBlockLayer))
            {
                range = hitInfo.distance;
            }

            range += this.penetration;

            // Example: a hit at 40 plus penetration 5 gives a 45-long box centred 22.5 ahead, with
            // half-extents blastRadius, blastRadius and 22.5.
            Vector3 center = projSpawnPosition.position + projSpawnPosition.forward * range / 2;

            HashSet<shipPart> partsOverlapped = new HashSet<shipPart>();
            HashSet<GameObject> ships = new HashSet<GameObject>();
            HashSet<GameObject> npcPlayers = new HashSet<GameObject>();

            foreach (Collider c in Physics.OverlapBox(center, new Vector3(blastRadius, blastRadius, range / 2), projSpawnPosition.rotation, hittableForProjectiles))
            {
                GameObject o = c.gameObject;
                // Colliders resolve to their root part; failing that, to a root holding playerHP.
                // The sets drop duplicates from colliders sharing a part or body.
                shipPart root = damageManager.GetRootPart(o);
                if (root)
                {
                    ships.Add(root.sm.gameObject);
                    partsOverlapped.Add(root);
                }
                else if (o.transform.root.GetComponent<playerHP>() != null)
                {
                    npcPlayers.Add(o.transform.root.gameObject);
                }
            }

            int playerDamageTotal = 10;

            // For each ship, its parts are filtered out of the full overlap set and sent as one
            // array of part numbers.
            foreach (GameObject targetShip in ships)
            {
                HashSet<shipPart> applicableParts = new HashSet<shipPart>();
                applicableParts.UnionWith(partsOverlapped);
                applicableParts.RemoveWhere(part => part.sm.gameObject != targetShip);

                shipPart[] partsArray = new shipPart[applicableParts.Count];
                applicableParts.CopyTo(partsArray);

                int[] indices = new int[partsArray.Length];
                int i = 0;


                foreach (shipPart p in partsArray)
                {
                    indices[i] = p.partNum;
                    i++;
                }
                // Piloted cannons send through the local player (the hit marker only for human
                // pilots); turrets send through commands.cmds with the team.
                if (shipMan.pilot)
                {

                    if (shipMan.isAI)
                    {
                        playercontrol.localPC.cmds.auxiliaryCommands.DamagePartsWithProjectile(targetShip, indices, p);
                    }
                    else
                    {
                        playercontrol.localPC.cmds.DamagePartsWithProjectile(targetShip, indices, p);
                        CrosshairManager.crosshair.HitMarker();
                    }

                }
                else // turret fires
                {
                    commands.cmds.DamageManyParts(targetShip, indices, p, shipMan.team);
                }
            }

            foreach (GameObject target in npcPlayers)
            {
                if (shipMan.pilot)
                {
                    // The flat 10 is taken off locally at once and also sent on.
                    target.GetComponent<playerHP>().hp -= playerDamageTotal;
                    if (shipMan.isAI)
                    {
                        playercontrol.localPC.cmds.auxiliaryCommands.CmdSendPlayerDamage(playerDamageTotal, target);
                    }
                    else
                    {
                        playercontrol.localPC.cmds.CmdSendPlayerDamage(playerDamageTotal, target);
                        CrosshairManager.crosshair.HitMarker();
                    }

                }
                else
                {
                    target.GetComponent<playerHP>().hp -= playerDamageTotal;
                    commands.cmds.RpcServerDamagePlayer(playerDamageTotal, target);
                }
            }
        }
    }

    private bool compareShip(GameObject part, GameObject ship)
    {
        return (part.transform.parent.gameObject == ship);
    }

    public void StartChargeEffects() { chargingPS.Play(); }
    public void EndChargeEffects() { chargingPS.Stop(true, ParticleSystemStopBehavior.StopEmitting); }
    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Destroys the trail's GameObject along with the cannon.
        if (trailPS) Destroy(trailPS.gameObject);
    }
}
