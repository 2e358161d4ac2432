/*
 * A ship part or standalone station turns accepted raw cargo parcels into one output resource.
 * Parcels arrive from a player's held cargo or, on the server every 5 seconds, from pads on the
 * entry tube. While parcels are loaded and the ready queue has room, FixedUpdate advances a smelt
 * timer, scaled by ship efficiency, and at timeToSmeltParcel moves one parcel from loaded to
 * ready. Ready parcels leave when a player withdraws them or when they are spawned onto an
 * exit-tube pad. Standalone units keep local state; on a ship, authority finishes smelts and the
 * counts reach other copies through commands, RPCs and the build sync message.
 */
using UnityEngine;
using System;
using System.Linq;
using UnityEngine.SceneManagement;

public class ResourceRefiner : MonoBehaviour, CargoReceiver
{
    /// <summary>
    /// Prompt texts for the drop-off activatable; the first two get the resource name or the
    /// capacity appended.
    /// </summary>
    private string wrongCargoNote = "Requires raw ";
    private string readyToSmeltNote = "Hold E: Add to refinery ";
    private string refineryFullNote = "Refinery Full";

	[SerializeField] shipPart sp;
    private shipManager sm;
	[SerializeField] int pressureCost;
    [SerializeField] CargoParcel.CargoItem[] acceptsResources;
    [SerializeField] public CargoParcel.CargoItem returnsResource;
    /// <summary>
    /// When this many finished parcels wait, smelting pauses and pressure draw stops.
    /// </summary>
    [SerializeField] int maxParcelsReady = 3;
    [SerializeField] int maxLoadedParcels = 3;
    /// <summary>
    /// These two counts are the refinery state mirrored by SyncState, SyncParcels and
    /// SyncReadyParcel.
    /// </summary>
    private int loadedParcels = 0;
    private int parcelsReadyToTake = 0;
    [SerializeField] GameObject withdrawActivator;
    [SerializeField] float timeToSmeltParcel;
    private float smeltTimer = 0;
    [SerializeField] Activatable dropOffActivatable;
    [SerializeField] bool usesParticles = true;
    [SerializeField] ParticleSystem ps;
    [SerializeField] float maxEmmission = 10f;
    private ParticleSystem.EmissionModule psem;
    [SerializeField] CargoTube entryTube;
    [SerializeField] CargoTube exitTube;
    /// <summary>
    /// Accumulates fixed time between tube checks; because it is serialized, its starting value
    /// shifts when the first check happens.
    /// </summary>
    [SerializeField] float checkToLoadTimer;

    private bool standalone;

    private void Awake()
    {
		// Decided once: with no shipPart assigned the unit is standalone and sm is never set.
		standalone = !sp;
		if (!standalone)
		{
			sm = transform.root.GetComponent<shipManager>();
			sm.SubscribeDraw(GetDraw);
		}
		if (usesParticles)
        {
            psem = ps.emission;
            if (!standalone)
            {
                // SyncState is hooked only on ship parts that use particles, so only those add
                // their counts to the build sync.
                sp.syncState += SyncState;
            }
        }

    }

    void FixedUpdate()
    {

        // Example: timeToSmeltParcel 20 and efficiency 0.5 need 40 seconds of loaded time per
        // parcel.
        if (loadedParcels > 0 && parcelsReadyToTake < maxParcelsReady)
        {
			if (standalone)
			{
				smeltTimer += Time.deltaTime;
			}
			else
			{
				smeltTimer += Time.deltaTime * sm.efficiency;
			}

            // Other copies keep counting so their particles ramp, but only standalone units or
            // authority finish the smelt; resetting to 0 discards any overshoot.
            if (smeltTimer > timeToSmeltParcel && (standalone || sm.HasAuthority()))
            {
                smeltTimer = 0f;
                FinishSmelt();
            }
        }

        if (usesParticles)
        {
            // Emission follows progress: timer 5 of 20 with maxEmmission 10 gives 2.5. While
            // smelting is paused the timer holds, so emission holds too.
            psem.rateOverTimeMultiplier = Mathf.Clamp01(smeltTimer / timeToSmeltParcel) * maxEmmission;
        }

        TrySuckingCargo();
      }

    bool AcceptsResource(CargoParcel.CargoItem r)
    {
        return acceptsResources.Contains(r);
    }

    private void TrySuckingCargo()
    {
        if (!entryTube)
        {
            return;
        }

        checkToLoadTimer += Time.fixedDeltaTime;

        // Each check pulls in first and then pushes out, moving at most one parcel each way.
        if (checkToLoadTimer > 5f)
        {
            checkToLoadTimer = 0f;

            SuckCargo();
            ExpelCargo();
        }
    }

    private void SuckCargo()
    {
        if (!sm.isServer)
        {
            return;
        }

        if (loadedParcels >= maxLoadedParcels)
        {
            return;
        }

        foreach (CargoPad cp in entryTube.GetNetworkEndPoints())
        {
            // Slots are scanned from the highest index. The first accepted parcel is removed,
            // destroyed, mirrored to clients, counted, and the method returns.
            for (int i = cp.GetCapacity() - 1; i >= 0; i--)
            {
                CargoParcel c = cp.GetCargoInSlot(i);
                if (c && AcceptsResource(c.cargoType))
                {
                    cp.RemoveCargoFromSlot(c.gameObject);
                    Destroy(c.gameObject);
                    commands.cmds.RpcDestroyParcelOnPad(sm.gameObject, cp.sp.partNum, c.id);
                    AddParcel(false);
                    commands.cmds.RpcAddRefineryParcel(sm.gameObject, sp.partNum);
                    return;
                }
            }
        }
    }

    private void ExpelCargo()
    {
        if (!sm.isServer)
        {
            return;
        }

        if (parcelsReadyToTake == 0)
        {
            return;
        }

        // Only the first pad with room gets a parcel. The spawn RPC carries the same id so clients
        // create the matching parcel before it is added to the pad.
        foreach (CargoPad cp in exitTube.GetNetworkEndPoints())
        {
            if (cp.CanAcceptMoreCargo())
            {
                int id = CargoParcel.SpawnParcel(returnsResource, transform.position);
                CargoParcel c = CargoParcel.GetParcel(id);

                commands.cmds.RpcRequestParcel(id, transform.position, (int)returnsResource);
                cp.AddCargo(c);
                commands.cmds.RpcAddCargoToPad(sm.gameObject, cp.sp.partNum, id);

                TakeReadyParcel();
                commands.cmds.RpcGiveRefineryParcel(sm.gameObject, sp.partNum);
                break;
            }
        }
    }

    /// <summary>
    /// Counts of zero are not written, and the fabricator sync types carry the refinery's numbers.
    /// </summary>
    private void SyncState(shipPart.BuildableSyncMessage bsm)
    {
        if (loadedParcels > 0)
        {
            bsm.AddEntry(sp.partNum, shipPart.BUILDABLE_SYNC_TYPE.fabricatorCount, (uint)loadedParcels);
        }
        if (parcelsReadyToTake > 0)
        {
            bsm.AddEntry(sp.partNum, shipPart.BUILDABLE_SYNC_TYPE.fabricatorNum, (uint)parcelsReadyToTake);
        }
    }
	void GetDraw(ref int draw)
	{
		// Pressure is charged only while actually smelting on a living part: pressureCost 3 adds
		// 3, otherwise 0.
		draw += (loadedParcels > 0 && parcelsReadyToTake < maxParcelsReady && sp.alive ? pressureCost : 0);
	}

    public void SetDropOffNote() // sets the note on the dropoffBox
    {
        // The full check comes first, so a full refinery says so whatever the player holds.
        if (loadedParcels >= maxLoadedParcels)
        {
            dropOffActivatable.activateText = refineryFullNote;
            return;
        }

        // The wrong-cargo prompt names only acceptsResources[0], so the array needs at least one
        // entry.
        toolBase t = playercontrol.localPC.activeTool;

        if (t)
        {
            InventoryCargo ic = t.GetComponent<InventoryCargo>();
            if (ic)
            {
                // You have cargo in your hand. 

                if (AcceptsResource(ic.cargoParcel.cargoType))
                {
                    // It's approved for ya
                    dropOffActivatable.activateText = readyToSmeltNote + loadedParcels.ToString() + "/" + maxLoadedParcels.ToString();
                }
                else
                {
                    // It ain't approved for ya
                    dropOffActivatable.activateText = wrongCargoNote + acceptsResources[0].GetCargoName() + "\nCapacity: " + loadedParcels.ToString() + "/" + maxLoadedParcels.ToString();
                }
                return;
            }
            dropOffActivatable.activateText = wrongCargoNote + acceptsResources[0].GetCargoName() + "\nCapacity: " + loadedParcels.ToString() + "/" + maxLoadedParcels.ToString();
            return;
        }
        // With no active tool, the same wrong-cargo prompt is shown.
        dropOffActivatable.activateText = wrongCargoNote + acceptsResources[0].GetCargoName() + "\nCapacity: " + loadedParcels.ToString() + "/" + maxLoadedParcels.ToString();
        return;

    }

    private void FinishSmelt()
    {
		if (standalone)
		{
			ReadyParcelToTake();
			return;
		}

    	// On a ship, a client asks the server to finish; the server readies the parcel locally and
    	// then tells clients by RPC.
    	if (sm.isClient)
        {
            playercontrol.localPC.cmds.CmdFinishSmelt(sm.gameObject, sp.partNum);
            return;
        }
        ReadyParcelToTake();


        commands.cmds.RpcFinishSmelt(sm.gameObject, sp.partNum);
    }

    /// <summary>
    /// Does not check loadedParcels; FixedUpdate only reaches it while loadedParcels is above 0.
    /// </summary>
    public void ReadyParcelToTake()
    {
        smeltTimer = 0f;
        loadedParcels--;
        parcelsReadyToTake++;
        withdrawActivator.SetActive(parcelsReadyToTake > 0);
    }

    /// <summary>
    /// Returns false and leaves state unchanged when nothing is ready.
    /// </summary>
    public bool TakeReadyParcel()
    {
        if (parcelsReadyToTake > 0)
        {
            parcelsReadyToTake--;
            withdrawActivator.SetActive(parcelsReadyToTake > 0);
            return true;
        }
        return false;
    }

    public void RequestTakeReadyParcel()
    {
        // On a ship the take is only requested from the server, yet the sound plays at once.
        if (playercontrol.localPC.inventory.CanPickUpTool(9))
         {
                if (standalone)
                {
                    TakeReadyParcel();
                    playercontrol.localPC.cmds.CmdRequestParcelToInventory((int)returnsResource);
                    UIAudiomanager.UIAM.takeParcel.Play();
                }
                else
                {
                    playercontrol.localPC.cmds.CmdRequestRefineryParcel(sm.gameObject, sp.partNum);
                    UIAudiomanager.UIAM.takeParcel.Play();
                }

        }
    }

    public void RequestAddParcel()
    {
        toolBase t = playercontrol.localPC.activeTool;

        if (t)
        {
            InventoryCargo ic = t.GetComponent<InventoryCargo>();
            if (ic)
            {
                if (AcceptsResource(ic.cargoParcel.cargoType))
                {
                    // Capacity is checked against this copy's count before the held cargo is
                    // dropped; on a ship the server does the actual add.
                    if (loadedParcels < maxLoadedParcels)
                    { 
                        playercontrol.localPC.inventory.QuickDropActiveTool(false);
						if (standalone)
						{
							AddParcel(true);
						}
						else
						{
							playercontrol.localPC.cmds.CmdRequestAddRefineryParcel(sm.gameObject, sp.partNum);
						}

                        playercontrol.localPC.cmds.CmdDestroyParcel(ic.cargoParcel.id);
                        UIAudiomanager.UIAM.stowParcel.Play();

                        // Challenge progress follows the output resource; cyprium and magnesite
                        // advance nothing.
                        switch (returnsResource)
                        {
                            case CargoParcel.CargoItem.hdNitranite:
                                QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.refineNitranite, 1);
                                break;
                            case CargoParcel.CargoItem.hdAetherium:
                                QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.refineAetherium, 1);
                                break;
                            case CargoParcel.CargoItem.hdCyprium:
                                break;
                            case CargoParcel.CargoItem.hdMagnesite:
                                break;
                            case CargoParcel.CargoItem.hdWood:
                                QuestManager.qm.AdvanceChallenge(QuestManager.Challenge.refineWood, 1);
                                break;
                        }
                    }
                }
            }
        }
    }

	public void AddParcel(bool localPlayer)
	{
		// Adds beyond capacity are ignored; only the standalone path passes true.
		if (loadedParcels < maxLoadedParcels)
		{
			loadedParcels++;
			if (localPlayer) playercontrol.localPC.brain.UpdateCH();
		}
	}

    /// <summary>
    /// Overwrites the count without clamping to maxLoadedParcels.
    /// </summary>
    public void SyncParcels(int count)
    {
        loadedParcels = count;
    }

    public void SyncReadyParcel(int i)
    {
        parcelsReadyToTake = i;
        withdrawActivator.SetActive(parcelsReadyToTake > 0);
    }

    public void GetWithdrawNote(Activatable a)
    {
        a.activateText = "E: Take Parcel\nCapacity: " + parcelsReadyToTake.ToString() + "/" + maxParcelsReady.ToString();
    }

    /// <summary>
    /// Always refuses, so nothing is handed to the refiner through CargoReceiver.
    /// </summary>
    public bool AttemptGive(int pid)
    {
        return false;
    }

}
