/*
 * Holds the networked ship's server-driven state changes and the control loop that turns inputs
 * into rudder and propeller motion. Most changes follow one pattern: the server applies the change
 * locally, then calls a ClientRpc whose handler returns early when isServer is true, so a host
 * does not apply it twice, while remote clients rerun the same method. Several actions are
 * deferred until the ship is done (SubscribeFinalize) or its combines are complete
 * (CombinesCompleteEvent). The control fields vTurn, fThrust, uLift and the four fire flags are
 * written by ManagePlayerControls or CmdSendControlState. TurnRudds, SpinProps and GetWeaponGroup
 * then read them, and the LOD and combine methods rebuild the ship's renderer groups.
 */
using UnityEngine;
using UnityEngine.Networking;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Serialization;
using UnityEngine.Rendering;
using UnityEngine.Profiling;
using System.Runtime.InteropServices.ComTypes;

//Controls of the ship
public partial class shipManager : NetworkBehaviour
{
    /// <summary>
    /// Server coroutine that revives destroyed parts outward from the living hull, one ring per
    /// wave. Each wave rebuilds locally, mirrors the wave to clients, then waits about half a
    /// second of fixed-update time before searching again. It ends when a search finds nothing.
    /// While it runs, rebuildingShip must already be set by the caller, since only the final line
    /// clears it here.
    /// </summary>
    IEnumerator WaveRebuild()
    {
        // Tracks whether any wave ran, so the completion RPC and event fire only when the ship
        // actually changed.
        bool rebuiltSomething = false;
        while (true)
        {
            // A part revived in this wave can expose further dead neighbours, so the search is
            // repeated rather than done once.
            int[] newlyRebuiltParts = GetDestroyedPartsWave();
            if (newlyRebuiltParts.Length == 0)
            {
                break;
            }
            rebuiltSomething = true;
            FullRebuild(newlyRebuiltParts);
            RpcRebuildShip(newlyRebuiltParts);
            // Counts fixed-timestep increments instead of using WaitForSeconds, so the pause
            // follows physics time. At a 0.02 s step it takes 25 fixed updates.
            float t = 0f;
            while (t < 0.5f)
            {
                yield return new WaitForFixedUpdate();
                t += Time.fixedDeltaTime;
            }
        }
        if (rebuiltSomething)
        {
            RpcRebuildComplete();
            shipRebuildFinished?.Invoke();
        }

        // Keeps rebuildingShip set for one more second after the last wave, so inputs stay zeroed
        // by ManagePlayerControls during that time.
        float timeToWait = 0f;
        while (timeToWait < 1f)
        {
            yield return new WaitForFixedUpdate();
            timeToWait += Time.fixedDeltaTime;
        }
        rebuildingShip = false;
    }

    /// <summary>
    /// On remote clients, clears the rebuild flag as soon as the server reports completion, rather
    /// than after the server's extra one-second hold. It fires the same finish event the server
    /// fires.
    /// </summary>
    [ClientRpc]
    void RpcRebuildComplete()
    {
        if (isServer)
        {
            return;
        }
        Debug.Log("Rebuild Complete");
        rebuildingShip = false;
        shipRebuildFinished?.Invoke();
    }

    /// <summary>
    /// Rebuilds only parts that are still dead. Duplicate or already-alive indices in the array are
    /// harmless.
    /// </summary>
    void FullRebuild(int[] parts)
    {
        for (int i = 0; i < parts.Length; i++)
        {
            shipPart sp = sProps.parts[parts[i]];
            if (!sp.alive)
            {
                sp.Rebuild();
            }
        }
    }

    /// <summary>
    /// Client mirror of one rebuild wave. It is ignored on a host, and on ships whose construction
    /// is not yet done. It sets rebuildingShip so the client also locks inputs until
    /// RpcRebuildComplete arrives.
    /// </summary>
    [ClientRpc]
    public void RpcRebuildShip(int[] parts)
    {
        if (isServer)
        {
            return;
        }
        if (!done)
        {
            Debug.Log("Rebuild on unfinished ship");
            return;
        }
        rebuildingShip = true;
        FullRebuild(parts);
    }
    
    /// <summary>
    /// Returns the dead parts that touch at least one living part. For a chain of living A, dead B,
    /// dead C, the first call returns only B; once B is rebuilt, the next call returns C. The
    /// HashSet removes duplicates when two living parts share a dead neighbour. Dead parts with no
    /// living neighbour are never returned.
    /// </summary>
    int[] GetDestroyedPartsWave()
    {
        HashSet<int> destroyedPartNeighbors = new HashSet<int>();

        shipPart[] parts = sProps.parts;
        // Iterates up to partCount, not parts.Length, so only the first partCount entries are
        // scanned.
        for (int j = 0; j < partCount; j++)
        {
            shipPart sp = parts[j];
            if (!sp.alive)
            {
                continue;
            }

            int[] neighbors = sp.props.neighbors;
            for (int k = 0, len = neighbors.Length; k < len; k++)
            {
                if (!parts[neighbors[k]].alive)
                {
                    destroyedPartNeighbors.Add(neighbors[k]);
                }
            }
        }
        return destroyedPartNeighbors.ToArray();
    }

    /// <summary>
    /// Forwards the server's buff values to every client, including a host, where ApplyBuffClient
    /// skips the stat changes.
    /// </summary>
    [ClientRpc]
    void RpcBuff(float dmgMult, int effect, float hpMult)
    {
        ApplyBuffClient(dmgMult, effect, hpMult);
    }

    /// <summary>
    /// Applies a buff at most once per ship, because the buffed flag makes later calls return
    /// immediately. HP and AI turret damage multipliers are applied here only off the server, and
    /// only when they differ from 1. The visual effect runs on every machine.
    /// </summary>
    public void ApplyBuffClient(float dmgMult, int effect, float hpMult)
    {
        if (buffed)
        {
            return;
        }
        buffed = true;
        this.buffEffect = effect;
        if (!isServer)
        {
            if (hpMult != 1f)
            {
                BuffPartHP(hpMult);
            }

            if (dmgMult != 1f)
            {
                BuffAITurrets(dmgMult);
            }
        }


        // Effect 1 needs the finished ship's materials and rigidbody. If construction is still
        // running, it is queued through SubscribeFinalize.
        if (effect == 1)
        {
            if (done)
            {
                ApplyGhostEffect();
            }
            else
            {
                SubscribeFinalize(ApplyGhostEffect);
            }
        }
    }

    /// <summary>
    /// Swaps materials and lowers drag by 20%. Ships heavier than 20000 also have angular drag
    /// halved again, so an angular drag of 1 becomes 0.8, then 0.4.
    /// </summary>
    void ApplyGhostEffect()
    {
        ReplaceMaterials(0);
        rb.angularDrag *= 0.8f;
        rb.drag *= 0.8f;
        if (rb.mass > 20000f)
        {
            rb.angularDrag *= 0.5f;
        }
    }

    //Sets this ship ot the siege target, adding a compass marker
    public void DesignateSiegeShip()
    {
        siegeShip = true;

        // Non-short-circuit &, so sProps.defeated is read even on a dedicated server. The marker
        // is added only on clients for a ship that is not yet defeated.
        if (isClient & !sProps.defeated)
        {
            int cmIndex = UI_HUDManager.HUDCanvas.AddCompassMarker(UI_HUDManager.CompassMarkerIDs.SiegeTarget, new UI_HUDManager.CompassMarker(transform, float.MaxValue, false), "", true, true, true);
            // The captured marker index lets the defeat handler remove exactly this marker.
            sProps.shipDefeatedEvent += (sm) =>
            {
                UI_HUDManager.HUDCanvas.RemoveMarker(cmIndex);
            };
        }
    }

    // Grabs either shipCargo or resource cargo depending on damage multiplier
    CargoParcel.CargoItem RandomParcelType()
    {
        // Items are only converted when dmgBuff is below 1. They are converted by indexing
        // cargoDatas with the item's numeric value and taking its givesResource item.
        var t = buildPrefabs.bpf.GetRandomShipCargo();
        if (dmgBuff < 1f)
        {
            t = CargoParcel.allCargoDatas.cargoDatas[(int)t].givesResource;
        }
        return t;
    }

    /// <summary>
    /// Client side of cargo filling. Each entry pairs a server parcel id with its type. Type 0
    /// entries are padding from a short final batch and are skipped. Each real parcel is spawned
    /// with the server id, hidden as picked up, and slotted into the first free pad slot.
    /// </summary>
    [ClientRpc]
    void RpcAddParcelBatchToCargo(int[] ids, short[] cargoTypes)
    {
        if (!isServer)
        {
            for (int i = 0; i < ids.Length; i++)
            {
                if (cargoTypes[i] != 0)
                {
                    var c = CargoParcel.SpawnParcelForClient((CargoParcel.CargoItem)cargoTypes[i], transform.position, ids[i]);
                    c.hiddenBecausePickedUp = true;
                    AddCargoToFirstOpenSlot(c);
                }
            }
        }
    }

    /// <summary>
    /// Walks pads in list order, skipping pads whose part is dead or that are marked doNotAutoLoad,
    /// and places the parcel in the first unoccupied slot. If every slot is full, the parcel is
    /// left unplaced.
    /// </summary>
    void AddCargoToFirstOpenSlot(CargoParcel p)
    {
        var cargoPads = sProps.cargoPads;
        foreach (var item in cargoPads)
        {
            if (!(!item.sp.alive || item.doNotAutoLoad))
            {
                int cargoCapacity = item.GetCapacity();
                for (int j = 0; j < cargoCapacity; j++)
                {
                    if (!item.SlotOccupied(j))
                    {
                        item.ForceAddCargo(p);
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Server coroutine that fills every slot of every auto-load pad with randomly chosen cargo.
    /// Unlike FillWithCargo, it neither checks the pad's part health nor slot occupancy. Parcels
    /// are sent to clients in fixed batches of 16 with a 0.4 s pause after each full batch.
    /// </summary>
    IEnumerator FillWithRandomCargo(int seed)
    {
        yield return new WaitForSeconds(0.2f);
        var ids = new int[16];
        var cargoTypes = new short[16];
        int batchCount = 0;
        foreach (var item in sProps.cargoPads)
        {
            if (!item.doNotAutoLoad)
            {
                int cargoCapacity = item.GetCapacity();
                for (int j = 0; j < cargoCapacity; j++)
                {

                    var p = CargoParcel.GetParcel(CargoParcel.SpawnParcel(RandomParcelType(), transform.position));
                    // If spawning fails, the inner loop ends for this pad only, and filling
                    // continues with the next pad.
                    if (!p)
                    {
                        break;
                    }
                    ids[batchCount] = p.id;
                    cargoTypes[batchCount] = (short)p.cargoType;
                    batchCount++;
                    item.ForceAddCargo(p);
                    p.hiddenBecausePickedUp = true;
                    // Once 16 parcels are collected, the batch is sent and the counter is reset,
                    // so the arrays are overwritten by the next batch.
                    if (batchCount == 16)
                    {
                        // Parcel refs because parcels count as network identities :(
                        batchCount = 0;
                        RpcAddParcelBatchToCargo(ids, cargoTypes);
                        yield return new WaitForSeconds(0.4f);
                    }
                }
            }
        }

        // A partial last batch is padded to 16 with type 0 and id -1, which the client skips. For
        // 20 parcels, the first RPC carries 16 and the second carries 4 real entries plus 12
        // padding entries.
        if (batchCount > 0)
        {
            while (batchCount < 16)
            {
                cargoTypes[batchCount] = 0;
                ids[batchCount] = -1;
                batchCount++;
            }
            RpcAddParcelBatchToCargo(ids, cargoTypes);
        }
    }

    /// <summary>
    /// Queues up to 32 parcels of cargo type 1 into free slots.
    /// </summary>
    public void FillCargoHoldWithJunk()
    {
        StartCoroutine(FillWithCargo(1, 32));
    }

    /// <summary>
    /// Server coroutine that adds up to count parcels of one cargo type into empty slots of living
    /// auto-load pads. It stops as soon as count is reached. It uses the same 16-entry batching and
    /// padding as FillWithRandomCargo. With count 32 and three free slots, only three parcels are
    /// made.
    /// </summary>
    public IEnumerator FillWithCargo(int cargo, int count)
    {
        yield return new WaitForSeconds(0.2f);
        var ids = new int[16];
        var cargoTypes = new short[16];
        int batchCount = 0;
        CargoParcel.CargoItem ct = (CargoParcel.CargoItem)cargo;
        int totalCargoAdded = 0;
        foreach (var item in sProps.cargoPads)
        {
            if (!item.sp.alive || item.doNotAutoLoad)
            {
                continue;
            }
            int cargoCapacity = item.GetCapacity();
            for (int j = 0; j < cargoCapacity; j++)
            {
                if (item.SlotOccupied(j))
                {
                    continue;
                }
                var p = CargoParcel.GetParcel(CargoParcel.SpawnParcel(ct, transform.position));
                if (!p)
                {
                    break;
                }
                ids[batchCount] = p.id;
                cargoTypes[batchCount] = (short)p.cargoType;
                batchCount++;
                totalCargoAdded++;
                item.ForceAddCargo(p);
                p.hiddenBecausePickedUp = true;
                if (batchCount == 16)
                {
                    // Parcel refs because parcels count as network identities :(
                    batchCount = 0;
                    RpcAddParcelBatchToCargo(ids, cargoTypes);
                    yield return new WaitForSeconds(0.4f);
                }

                // Checked after sending a full batch, so a count that is a multiple of 16 leaves
                // batchCount at 0 and sends no padded batch.
                if (totalCargoAdded >= count)
                {
                    break;
                }
            }

            if (totalCargoAdded >= count)
            {
                break;
            }
        }

        if (batchCount > 0)
        {
            while (batchCount < 16)
            {
                cargoTypes[batchCount] = 0;
                ids[batchCount] = -1;
                batchCount++;
            }
            RpcAddParcelBatchToCargo(ids, cargoTypes);
        }
    }

    /// <summary>
    /// Clears cargo on every pad locally. The server then repeats the call on clients with the same
    /// flags.
    /// </summary>
    public void DestroyCargoOnShip(bool visuallyUpdate, bool destroyUnextractables)
    {
        foreach (var item in sProps.cargoPads)
        {
            item.DestroyAllCargo(visuallyUpdate, destroyUnextractables);
        }
        if (isServer)
        {
            RpcDestroyCargoOnShip(visuallyUpdate, destroyUnextractables);
        }
    }

    [ClientRpc]
    void RpcDestroyCargoOnShip(bool visuallyUpdate, bool destroyUnextractables)
    {
        if (isServer)
        {
            return;
        }
        DestroyCargoOnShip(visuallyUpdate, destroyUnextractables);
    }

    /// <summary>
    /// Applies seeded, repeatable damage to prepare a ship for rescue. The same seed is sent to
    /// clients, so System.Random yields the same balloon HP there. If mesh combining has not
    /// finished, the call is retried from CombinesCompleteEvent.
    /// </summary>
    public void DamageShipForRescue(int seed)
    {
        if (!combinesComplete)
        {
            CombinesCompleteEvent += () =>
            {
                DamageShipForRescue(seed);
            };
            return;
        }
        System.Random r = new System.Random(seed);

        bool maneuveringDestroyed = false;
        List<shipPart> maneuveringParts = new List<shipPart>();
        for (int i = 0; i < partCount; i++)
        {
            shipPart sp = sProps.parts[i];
            if (sp.alive && sp.hp > 0)
            {
                // The balloon check comes first, so a part that is both a balloon and a weapon is
                // damaged as a balloon and not destroyed. New HP is 10% to 35% of max: with maxHp
                // 200 and NextDouble 0.5, it is 200 × 0.225 = 45.
                if (sp.GetComponent<balloon>())
                {
                    int was = sp.hp;
                    int now = (int)(sp.props.maxHp * ((float)r.NextDouble() * 0.25f + 0.1f));
                    sp.hp = now;
                    damageManager.damageEffects(sp, was - now);
                }
                else if (sProps.weapons.Contains(sp) || sp.GetComponent<propellor>())
                {
                    maneuveringDestroyed = true;
                    maneuveringParts.Add(sp);
                }
            }
        }

        if (maneuveringDestroyed)
        {
            // Every living weapon and propeller is passed to reconcileManyOrphans. Each returned
            // part that is still alive is then killed outright.
            List<shipPart> destroyedParts = damageManager.reconcileManyOrphans(maneuveringParts);
            foreach (shipPart sp in destroyedParts)
            {
                if (sp.alive)
                {
                    damageManager.instantKillPart(sp);
                }
            }
        }

        // Flags the combined meshes for rebuild and reshading after the HP and part changes.
        doRebuildCombines = true;
        doReshadeCombines = true;
        if (isServer)
        {
            RpcDamageShipForRescue(seed);
        }
     
    }

    [ClientRpc]
    void RpcDamageShipForRescue(int seed)
    {
        if (isServer)
        {
            return;
        }
        DamageShipForRescue(seed);
    }

    /// <summary>
    /// restores hp to ship
    /// </summary>
    public bool RepairShip(int amountToRepair)
    {
        if (!done)
        {
            return false;
        }
        int repaired = 0;

        for (int i = 0; i < partCount; i++)
        {
            shipPart sp = sProps.parts[i];
            if (!sp.alive || sp.hp <= 0)
            {
                continue;
            }

            int missing = sp.props.maxHp - sp.hp;
            if (missing <= 0)
            {
                continue;
            }
            else if (repaired + missing >= amountToRepair)
            {
                missing = amountToRepair - repaired;
            }
            repaired += missing;
            sp.hp = Mathf.Clamp(sp.hp + missing, 0, sp.props.maxHp);
            // A negative damage value is passed so that damageManager updates effects for the
            // healed amount.
            damageManager.damageEffects(sp, -missing);
            if (repaired >= amountToRepair)
            {
                break;
            }
        }
        if (isServer)
        {
            RpcRepairShip(amountToRepair);
        }
        // The message is shown only to the player whose home ship this is.
        if (isClient && playercontrol.localPC.homeShip == this)
        {
            NotificationCenter.Notify("Ship repaired for " + repaired.ToString() + ".");
        }
        return repaired > 0;
    }

    [ClientRpc]
    void RpcRepairShip(int amountToRepair)
    {
        if (isServer)
        {
            return;
        }
        RepairShip(amountToRepair);
    }

    /// <summary>
    /// Tops up tool cabinets on living parts in list order until amountToRestore is used. A cabinet
    /// missing 3 tools with a budget of 5 takes 3, and the next takes up to 2. It returns whether
    /// any tools were added.
    /// </summary>
    public bool RefillTools(int amountToRestore)
    {
        if (!done)
        {
            return false;
        }
        int restored = 0;
        
        foreach (toolCabinent tc in sProps.toolCabinents)
        {
            shipPart sp = tc.sp;
            if (!sp.alive || sp.hp <= 0)
            {
                continue;
            }

            int used = tc.GetMaxTools() - tc.toolCount;
            if (used <= 0)
            {
                continue;
            }
            else if (restored + used >= amountToRestore)
            {
                used = amountToRestore - restored;
            }
            restored += used;
            tc.toolCount += used;
            if (restored >= amountToRestore)
            {
                break;
            }
        }
        if (isServer)
        {
            RpcRefillTools(amountToRestore);
        }
        if (isClient && playercontrol.localPC.homeShip == this)
        {
            NotificationCenter.Notify("Restored " + restored.ToString() + " tools.");
        }
        return restored > 0;
    }

    [ClientRpc]
    void RpcRefillTools(int amountToRefill)
    {
        if (isServer)
        {
            return;
        }
        RefillTools(amountToRefill);
    }

    /// <summary>
    /// Float counterpart of RefillTools for scrap boxes. It distributes amountToRestore across
    /// living boxes in order and returns whether any scrap was added.
    /// </summary>
    public bool RefillScrap(float amountToRestore)
    {
        if (!done)
        {
            return false;
        }
        float restored = 0f;

        foreach (scrapBox tc in sProps.scrapBoxes)
        {
            shipPart sp = tc.sp;
            if (!sp.alive || sp.hp <= 0)
            {
                continue;
            }

            float used = tc.GetMaxScrap() - tc.scrapCount;
            if (used <= 0)
            {
                continue;
            }
            else if (restored + used >= amountToRestore)
            {
                used = amountToRestore - restored;
            }
            restored += used;
            tc.scrapCount += used;
            if (restored >= amountToRestore)
            {
                break;
            }
        }
        if (isServer)
        {
            RpcRefillScrap(amountToRestore);
        }
        if (isClient && playercontrol.localPC.homeShip == this)
        {
            NotificationCenter.Notify("Restored " + restored.ToString() + " scrap.");
        }
        return restored > 0f;
    }

    [ClientRpc]
    void RpcRefillScrap(float amountToRefill)
    {
        if (isServer)
        {
            return;
        }
        RefillScrap(amountToRefill);
    }

    /// <summary>
    /// Moves the single engine-destroyed source to p, but only when it is not already playing, so
    /// overlapping destructions do not restart the sound.
    /// </summary>
    public void PlayEngineDestroyedSound(Vector3 p)
    {
        if (!engineDestroyedSound.isPlaying)
        {
            engineDestroyedSound.transform.position = p;
            engineDestroyedSound.Play();
        }
    }

    /// <summary>
    /// Restarts the cooldown of every auto-repair on the ship, whatever its group. The repair wave
    /// itself runs on the server, either directly or through CmdRepairWave from a client.
    /// </summary>
    public void ActivateAutoRepairs(int group)
    {
        foreach (AutoRepair ar in sProps.autoRepairs)
        {
            ar.cooldownTimer = ar.cooldown;
        }

        if (isServer)
        {
            AutoRepairWave(group);
        }
        else
        {
            CmdRepairWave(group);
        }
    }

    /// <summary>
    /// Runs RepairWave on each living auto-repair in the given group, using the shared match time
    /// as the timestamp. The |= operator still calls RepairWave on every unit even after one
    /// returns true. Clients are told to repeat the wave only when at least one unit reports true.
    /// </summary>
    public void AutoRepairWave(int group)
    {
        bool complete = false;
        float ts = GMData.GMDataScript.matchTime;

        foreach (AutoRepair ar in sProps.autoRepairs)
        {
            if (ar.sp.alive && ar.sp.groupNum == group)
            {
                complete |= ar.RepairWave(ts);
            }
        }
        if (isServer & complete)
        {
            RpcRepairWave(group);
        }
    }

    void FinishRepairs()
    {
    }

    [Command]
    void CmdRepairWave(int weaponGroup)
    {
        AutoRepairWave(weaponGroup);
    }

    [ClientRpc]
    void RpcRepairWave(int weaponGroup)
    {
        if (isServer)
        {
            return;
        }
        AutoRepairWave(weaponGroup);
    }

    /// <summary>
    /// Records a joint to another ship, grouped per ship. An existing set returns its own Add
    /// result. A new set is created and stored, and the rigidbody drag is recalculated as this
    /// ship's start drag plus that of linked ships.
    /// </summary>
    public bool AddJoint(shipManager withShip, JointLinker j)
    {
        if (jointSets.TryGetValue(withShip, out JointSet js))
        {
            return js.Add(j);
        }
        js = new JointSet();
        js.Add(j);
        jointSets.Add(withShip, js);
        float dLin = startDragLinear, dAng = startDragAngular;
        var searched = new HashSet<shipManager>
        {
            this
        };
        CalculateJointDrag(searched, ref dLin, ref dAng);
        rb.drag = dLin;
        rb.angularDrag = dAng;
        return true;
    }

    /// <summary>
    /// Drops the whole set for withShip when JointSet.Remove returns true, then recalculates drag
    /// from start values the same way AddJoint does.
    /// </summary>
    public void RemoveJoint(shipManager withShip, JointLinker j)
    {
        if (jointSets.TryGetValue(withShip, out JointSet js))
        {
            if (js.Remove(j))
            {
                jointSets.Remove(withShip);
                float dLin = startDragLinear, dAng = startDragAngular;
                var searched = new HashSet<shipManager>();
                searched.Add(this);
                CalculateJointDrag(searched, ref dLin, ref dAng);
                rb.drag = dLin;
                rb.angularDrag = dAng;
            }
        }
    }

    /// <summary>
    /// Adds the start drag of each ship keyed in this ship's jointSets that is not yet in ships.
    /// The HashSet ends the recursion and prevents double counting. With its own linear drag 1 and
    /// partners at 0.5 and 2, the total is 3.5.
    /// </summary>
    void CalculateJointDrag(HashSet<shipManager> ships, ref float dragLinear, ref float dragAngular)
    {
        foreach (var item in jointSets)
        {
            if (ships.Add(item.Key))
            {
                dragLinear += item.Key.startDragLinear;
                dragAngular += item.Key.startDragAngular;
                CalculateJointDrag(ships, ref dragLinear, ref dragAngular);
            }
        }
    }

    public bool HasJoints()
    {
        return jointSets.Count > 0;
    }

    /// <summary>
    /// Starts ejection on every joint in every set. It returns true if at least one joint existed.
    /// </summary>
    public bool EjectJoints()
    {
        bool result = false;
        foreach (var jointSet in jointSets)
        {
            foreach (var joint in jointSet.Value.joints)
            {
                joint.StartEject();
                result = true;
            }
        }
        return result;
    }

    /// <summary>
    /// Puts this ship's movement under owner's control. The first call sets master and a depth of
    /// 1. Repeat calls from the same master raise the depth, and calls from any other ship while
    /// slaved are ignored.
    /// </summary>
    public void Enslave(shipManager owner)
    {
        if (slavedControls)
        {
            if (owner == master)
            {
                slaveDepth++;
            }
        }
        else
        {
            slaveDepth = 1;
            slavedControls = true;
            master = owner;
        }

    }

    /// <summary>
    /// Only the current master can release. Two Enslave calls followed by one FreeSlave leave the
    /// ship still slaved at depth 1, and the second FreeSlave frees it.
    /// </summary>
    public void FreeSlave(shipManager owner)
    {
        if (owner != master)
        {
            return;
        }
        slaveDepth -= 1;

        if (slaveDepth == 0)
        {
            slavedControls = false;
            master = null;
        }
    }

    /// <summary>
    /// Per-frame input sync. It chooses lift, zeros inputs during a rebuild, copies master movement
    /// when slaved, and sends control state to the server only when a local value changed. An AI
    /// owner sends its current state at most every 0.1 s.
    /// </summary>
    void ManagePlayerControls()
    {
        float uftLift;

        // With no lift input and altitude hold on, the stored altitude-hold lift replaces the
        // input.
        if (playerInputULift == 0f & maintainAltitude)
        {
            uftLift = altitudeMaintainLift;
        }
        else
        {
            uftLift = playerInputULift;
        }

        if (rebuildingShip)
        {
            this.playerInputFThrust = 0f;
            this.playerInputVTurn = 0f;
            this.playerInputULift = uftLift = 0f;
            this.playerInputFireAft = false;
            this.playerInputFireForward = false;
            this.playerInputFireStarboard = false;
            this.playerInputFirePort = false;
        }

        // A slaved ship copies turn, thrust and lift from its master every frame, but still owns
        // its fire flags.
        if (slavedControls)
        {
            vTurn = master.vTurn;
            fThrust = master.fThrust;
            uLift = master.uLift;

            if (hasAuthority)
            {
                bool localNeedsTrigger = false;

                if (playerInputFireAft != fireAft)
                {
                    fireAft = playerInputFireAft;
                    localNeedsTrigger = true;
                }

                if(playerInputFirePort != firePort)
                {
                    firePort = playerInputFirePort;
                    localNeedsTrigger = true;
                }

                if (playerInputFireStarboard != fireStarboard)
                {
                    fireStarboard = playerInputFireStarboard;
                    localNeedsTrigger = true;
                }

                if (playerInputFireForward != fireForward)
                {
                    fireForward = playerInputFireForward;
                    localNeedsTrigger = true;
                }

                if (localNeedsTrigger)
                {
                    CmdSendControlState(playerInputVTurn, playerInputFThrust, uftLift, playerInputFirePort, playerInputFireStarboard, playerInputFireAft, playerInputFireForward);
                }
            }
        }
        else if (hasAuthority)
        {
            // AI ships skip player input entirely and send their state on a timer, so the server
            // receives updates even when values do not change.
            if (isAI)
            {
                sendStateTimer += Time.deltaTime;
                if (sendStateTimer > 0.1f)
                {
                    sendStateTimer = 0f;
                    CmdSendControlState(vTurn, fThrust, uLift, firePort, fireStarboard, fireAft, fireForward);
                }
                return;
            }
            bool localNeedsTrigger = false;

            if (playerInputFThrust != fThrust)
            {
                fThrust = playerInputFThrust;
                localNeedsTrigger = true;
            }

            if (playerInputVTurn != vTurn)
            {
                vTurn = playerInputVTurn;
                localNeedsTrigger = true;
            }

            if (uftLift != uLift)
            {
                uLift = uftLift;
                localNeedsTrigger = true;
            }

            if (playerInputFireAft != fireAft)
            {
                fireAft = playerInputFireAft;
                localNeedsTrigger = true;
            }

            if (playerInputFirePort != firePort)
            {
                firePort = playerInputFirePort;
                localNeedsTrigger = true;
            }

            if (playerInputFireStarboard != fireStarboard)
            {
                fireStarboard = playerInputFireStarboard;
                localNeedsTrigger = true;
            }

            if (playerInputFireForward != fireForward)
            {
                fireForward = playerInputFireForward;
                localNeedsTrigger = true;
            }

            if (localNeedsTrigger)
            {
                CmdSendControlState(playerInputVTurn, playerInputFThrust, uftLift, playerInputFirePort, playerInputFireStarboard, playerInputFireAft, playerInputFireForward);
            }
        }
    }

    /// <summary>
    /// Server receives the owner's full control state and overwrites all seven fields.
    /// </summary>
    [Command]
    public void CmdSendControlState(float vTurn, float fThrust, float uLift, bool fp, bool fs, bool fa, bool ff)
    {
        this.vTurn = vTurn;
        this.fThrust = fThrust;
        this.uLift = uLift;
        firePort = fp;
        fireStarboard = fs;
        fireAft = fa;
        fireForward = ff;
    }

    /// <summary>
    /// Sends an AI ship on a journey to cell (x, y). If the ship is unfinished, the call is queued
    /// until finalization. The queued call has no isAI or aiBrain check.
    /// </summary>
    [ClientRpc]
    public void RpcCallToCell(int x, int y)
    {
        if (!IsDone())
        {
            SubscribeFinalize(() =>
            {
                aiBrain.SetupJourney(x, y);
            });
        }
        else
        {
            if (isAI)
            {
                if (aiBrain)
                {
                    aiBrain.SetupJourney(x, y);
                }
                else
                {
                    Debug.Log("missing brain");
                }
            }
            else
            {
                Debug.Log("Called on nonAI");
            }
        }
    }

    /// <summary>
    /// Smooths the turn toward a target of 15 × vTurn (45 × vTurn / 3). For vTurn 1 the target is
    /// 15, tripled to 45 when thrust is zero and the ship has propellers. The ship-level turnTime
    /// moves at most 1/3 per call.
    /// </summary>
    void TurnRudds()
    {

        float desiredTurnTime = 45f * vTurn / 3f;

        if (fThrust == 0f & sProps.propCount > 0)
        {
            desiredTurnTime *= 3f;
        }

        if (turnTime > desiredTurnTime)
        {
            turnTime -= Mathf.Clamp01(turnTime - desiredTurnTime) / 3f;
        }
        else if (turnTime < desiredTurnTime)
        {
            turnTime += Mathf.Clamp01(desiredTurnTime - turnTime) / 3f;
        }

        // Each rudder recomputes its target and moves at most 1 per call. Side-mode-1 rudders
        // return to 0 when thrust is zero, and other rudders triple their target.
        foreach (rudder item in sProps.vRudders)
        {
            desiredTurnTime = 45f * vTurn / 3f;
            if (fThrust == 0f)
            {
                if (item.sideMode == 1)
                {
                    desiredTurnTime = 0f;
                }
                else
                {
                    desiredTurnTime *= 3f;
                }
            }

            if (item.turnTime > desiredTurnTime)
            {
                item.turnTime -= Mathf.Clamp01(item.turnTime - desiredTurnTime);
            }
            else if (item.turnTime < desiredTurnTime)
            {
                item.turnTime += Mathf.Clamp01(desiredTurnTime - item.turnTime);
            }

            switch (item.sideMode)
            {
                case 0:
                    // Clamps to ±0.33, so a turnTime of 15 already gives the maximum 0.33 ×
                    // efficiency × turnMod.
                    item.a.SetFloat(item.turnHash, efficiency * Mathf.Clamp(item.turnTime / 45f, -0.33f, 0.33f) * item.turnMod);
                    break;
                case 1:
                    // Depending on the sign of upMod × local x, a side rudder uses only the
                    // positive or only the negative half of turnTime, mirrored by its side.
                    if (item.upMod * item.transform.localPosition.x > 0)
                    {
                        item.a.SetFloat(item.turnHash, efficiency * Mathf.Clamp(item.turnTime, 0f, 45f) / 45f * item.turnMod * Mathf.Sign(item.transform.localPosition.x));
                    }
                    else
                    {
                        item.a.SetFloat(item.turnHash, efficiency * Mathf.Clamp(item.turnTime, -45f, 0f) / 45f * item.turnMod * Mathf.Sign(item.transform.localPosition.x));
                    }
                    break;
                case 2:
                    if (item.draw == 0)
                    {
                        item.a.SetFloat(item.turnHash, vTurn * efficiency * item.turnTime / 45f);
                    }
                    break;
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Maps indices 0 to 3 to port, starboard, forward and aft fire flags. Any other group is
    /// always on, which is how SpinProps leaves ungrouped propellers enabled.
    /// </summary>
    public bool GetWeaponGroup(int i)
    {
        switch (i)
        {
            case 0:
                return firePort;
            case 1:
                return fireStarboard;
            case 2:
                return fireForward;
            case 3:
                return fireAft;
            default:
                return true;
        }
    }

    /// <summary>
    /// Falls back to the pilot when no owner is set for that group, and for unknown indices.
    /// </summary>
    public GameObject GetWeaponGroupOwner(int i)
    {
        switch (i)
        {
            case 0:
                return portOwner ? portOwner : pilot;
            case 1:
                return starboardOwner ? starboardOwner : pilot;
            case 2:
                return forwardOwner ? forwardOwner : pilot;
            case 3:
                return aftOwner ? aftOwner : pilot;
            default:
                return pilot;
        }
    }

    /// <summary>
    /// Indices outside 0 to 3 are ignored.
    /// </summary>
    public void SetWeaponGroupOwner(int i, GameObject g)
    {
        switch (i)
        {
            case 0:
                portOwner = g;
                break;
            case 1:
                starboardOwner = g;
                break;
            case 2:
                forwardOwner = g;
                break;
            case 3:
                aftOwner = g;
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Sets each propeller's target spin from the control fields, using the desiredPower member as
    /// scratch. Forward mode gives 150 × fThrust × efficiency × effectiveness; with all three at 1
    /// that is 150. Grouped propellers spin only while their group flag is on.
    /// </summary>
    void SpinProps()
    {
        foreach (propellor item in sProps.thrustParts)
        {
            var eff = item.partData.effectiveness; //prevents repeat loads
            switch (item.sideMode)
            {
                case 0:
                    desiredPower = (int)(150f * fThrust * efficiency * eff);
                    // With near-zero thrust, props more than 0.5 off-centre provide differential
                    // turning at 50 × vTurn × efficiency. Only those beyond x = 1 are reversed.
                    if (fThrust < 0.01f & fThrust > -0.01f)
                    {
                        if (Math.Abs(item.localThrustPoint.x) > 0.5f)
                        {
                            desiredPower = (int)(50 * vTurn * efficiency);
                            if (item.localThrustPoint.x > 1f)
                            {
                                desiredPower *= -1;
                            }
                        }
                        else
                        {
                            desiredPower = 0;
                        }
                    }
                    else if (vTurn != 0f & Math.Abs(item.localThrustPoint.x) > 0.5f & sProps.poweredRudders == 0)
                    {
                        if (vTurn * Math.Sign(fThrust) > 0f & item.localThrustPoint.x > 0)
                        {
                            desiredPower = desiredPower / 2;
                        }
                        else if (vTurn * Math.Sign(fThrust) < 0f & item.localThrustPoint.x < 0)
                        {
                            desiredPower = desiredPower / 2;
                        }
                    }
                    item.SpoolToDesiredSpeed(desiredPower * (GetWeaponGroup(item.partData.groupNum) ? 1 : 0));
                    break;
                case 1:
                    // Side thrusters scale turn by thrust, or by 1 when thrust is zero. Props
                    // behind the centre (z < 0) push the opposite way to make a yaw.
                    desiredPower = (int)(150f * vTurn * (fThrust != 0f ? fThrust : 1f) * efficiency * eff) * (GetWeaponGroup(item.partData.groupNum) ? 1 : 0);
                    if (item.localThrustPoint.z < 0f)
                    {
                        desiredPower *= -1;
                    }
                    item.SpoolToDesiredSpeed(desiredPower);
                    break;
                case 2:
                    desiredPower = (int)(150f * uLift * efficiency * eff) * (GetWeaponGroup(item.partData.groupNum) ? 1 : 0);
                    // With tilt controls, rear lift props reverse, turning lift input into pitch.
                    if (tiltControls && item.localThrustPoint.z < 0)
                    {
                        desiredPower *= -1;
                    }
                    item.SpoolToDesiredSpeed(desiredPower);
                    break;
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Builds three LOD levels with transition heights 0.65, 0.15 and 0.01. Combined meshes are
    /// assigned by combine type: types 2 and unlisted types go in all levels, 0 and 6 in the first
    /// two, 5 and 7 only in the farthest, and 10 only in the closest. Loops by combineMFs.Length
    /// but reads combineRends, so both arrays must match in length.
    /// </summary>
    void ConfigureLOD()
    {
        var lod = new LOD[3];
        lod[0].screenRelativeTransitionHeight = 0.65f;
        lod[1].screenRelativeTransitionHeight = 0.15f;
        lod[2].screenRelativeTransitionHeight = 0.01f;
        var rendList = new List<Renderer>[3] { new List<Renderer>(), new List<Renderer>(), new List<Renderer>() };
        HashSet<Renderer> renderersFromLOD = new HashSet<Renderer>();
        for (int i = 0; i < combineMFs.Length; i++)
        {
            var r = combineRends[i];
            renderersFromLOD.Add(r);
            switch (combineTypes[i])
            {
                case 2:
                    rendList[0].Add(r);
                    rendList[1].Add(r);
                    rendList[2].Add(r);
                    break;
                case 0:
                case 6:
                    rendList[0].Add(r);
                    rendList[1].Add(r);
                    break;
                case 5:
                case 7:
                    rendList[2].Add(r);
                    break;
                case 10:
                    rendList[0].Add(r);
                    break;
                default:
                    rendList[0].Add(r);
                    rendList[1].Add(r);
                    rendList[2].Add(r);
                    break;
            }
        }

        foreach (shipPart item in sProps.parts)
        {
            if (!item)
            {
                continue;
            }
            // Part renderers marked to hide at distance appear only in the closest level.
            foreach (MeshRenderer item2 in item.hideFromDistance.renderers)
            {
                renderersFromLOD.Add(item2);
                rendList[0].Add(item2);
            }
        }

        // Particle renderers not already placed are shown at every level.
        var myParticles = GetComponentsInChildren<ParticleSystemRenderer>(true);
        foreach (var p in myParticles)
        {
            if (!renderersFromLOD.Contains(p))
            {
                rendList[0].Add(p);
                rendList[1].Add(p);
                rendList[2].Add(p);
            }
        }

        lod[0].renderers = rendList[0].ToArray();
        lod[1].renderers = rendList[1].ToArray();
        lod[2].renderers = rendList[2].ToArray();

        this.levelsOfDetail = lod;
        this.ForceLevelOfDetail(3);
    }

    /// <summary>
    /// Rewrites each given renderer's vertex range in its combined mesh group. Its source vertices
    /// are transformed by its matrix, and uv2.y is set to 1. Entries with vStart -1 are skipped.
    /// The range is vStart inclusive to vEnd exclusive, read from source index 0.
    /// </summary>
    public void Reinstate(GroupableRend[] rends)
    {
        List<int> affectedGroups = new List<int>();

        foreach (var item in rends)
        {
            if (item.vStart == -1)
            {
                continue;
            }
            int mg = item.meshGroup;
            affectedGroups.Add(mg);
            var v = combineVerts[mg];
            var u = combineUV2[mg];
            var verticies = item.sourceMesh.vertices;
            var matrix = item.matrix;
            int sourceIndex = 0;
            for (int i = item.vStart; i < item.vEnd; i++)
            {
                v[i] = matrix.MultiplyPoint3x4(verticies[sourceIndex]);
                u[i].y = 1f;
                sourceIndex++;
            }
        }

        // Flags the edited combine buffers for rebuild and reshading.
        doRebuildCombines = true;
        doReshadeCombines = true;
    }
}
