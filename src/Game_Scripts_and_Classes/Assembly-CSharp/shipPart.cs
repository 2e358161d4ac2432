/*
 * Holds one ship part's health, alive flag and physical share of its ship, and lets sibling
 * components hook its lifecycle through delegates. Invoking initialize runs InitSelf, which sets
 * full hp and adds firepower, living-part and root counts. SetDead invokes disablePart, whose
 * DisableSelf hides the part's vertices and removes its mass and inertia. Rebuild restores these
 * and then invokes resetPart. Standalone parts skip the ship counts and read their props from
 * buildGO in Start. Network updates arrive as SyncHP with a new hp, or as operation and value
 * pairs that ApplySync routes to a sibling component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Events;

public class shipPart : MonoBehaviour {

	public bool autoRepairable = true;
	public int hp;
	[System.NonSerialized]
	public shipManager sm;
	public int groupNum;
	public bool alive;
	public GameObject debris;
	public bool root;
	public bool active;
	[SerializeField]
	 public bool standalone = false;
	public partProps props;
	[System.NonSerialized]
	public int autohammerSize = 1;
	[System.NonSerialized]
	public shipProps sProps;
	[NonSerialized]
	public Vector3 localCenterOfMass = Vector3.zero;
	public ushort partNum;

	public BuildPart.PartCategories[] partTypes;

	public QuestManager.Challenge reverseEngineeringChallenge = QuestManager.Challenge.none;

	/// <summary>
	/// Written over combined-mesh vertices to collapse a destroyed part's geometry.
	/// </summary>
	Vector3 zero = Vector3.zero;

	public RendererGroup hideFromDistance;

	public GameObject buildGO;

	public bool hasSlaves = false;
	public shipPart[] slaves;
	public bool firepowerLegal = true;
	public delegate void SyncState(BuildableSyncMessage syncMessage);
	public SyncState syncState;
	public delegate void InitPart();
	public InitPart initialize;
	public float lastRepairTime;
	[SerializeField]
	private bool dontSyncHP = false;
	public delegate void DisablePart();
	public DisablePart disablePart;
	/// <summary>
	/// Private, so only SubscribeDisableRebuild can add rebuild handlers.
	/// </summary>
	DisablePart resetPart;

	[NonSerialized]
	public bool hasDamageEffects = false;
	public delegate void DamagePartCallback(int damage);
	DamagePartCallback DamagePartEvent;

	public GroupableRend[] groupableRends;

	public void ExecuteDamageEffects(int damage){
		if (hasDamageEffects) {
			DamagePartEvent.Invoke (damage);
		}
	}

	public void SubscribeDamageEvent(DamagePartCallback dpc){
		hasDamageEffects = true;
		DamagePartEvent += dpc;
	}
		
	public void SubscribeDisableRebuild(DisablePart onDisable, DisablePart onRebuild){
		// Either handler may be null, and a null handler is skipped.
		if (onDisable != null) {
			disablePart += onDisable;
		}
		if (onRebuild != null) {
			resetPart += onRebuild;
		}
	}

	public void SubscribeDisable(DisablePart onDisable){
		disablePart += onDisable;
	}

	public void UnsubscribeDisable(DisablePart onDisable){
		disablePart -= onDisable;
	}

	public void UnsubscribeDamageEvent(DamagePartCallback dpc){
		DamagePartEvent -= dpc;
		if (DamagePartEvent == null) {
			hasDamageEffects = false;
		}
	}

	public float effectiveness{
		// Full effect down to half hp, then linear: with maxHp 100, hp 60 gives 1 and hp 30 gives
		// 0.6.
		get{ return Mathf.Clamp01 (2f * hp / props.maxHp); }
	}

	public int isDisabled {get{
			// Gives a 0 or 1 multiplier; for example, 29 of 100 hp gives 0.
			if (hpPercent () < 0.3f) {
				return 0;
			} else {
				return 1;
			}
		}
	}

	/// <summary>
	/// The cast avoids integer division, which would give 0 for any hp below full.
	/// </summary>
	public float hpPercent(){return (float)hp / props.maxHp;}

	void Awake(){
		initialize += InitSelf;
		disablePart += DisableSelf;
	}
	public void Start(){
		if (standalone) {
			// Standalone parts do not run InitSelf here. Their props are read from buildGO with no
			// ship to register firepower incentives on.
			syncProps (null);
			hp = props.maxHp;
			alive = true;
		}
	}

	/// <summary>
	/// Unlike Rebuild, this changes neither mass, firepower nor the combined mesh.
	/// </summary>
	public void ResetAlive(){
		hp = props.maxHp;
		alive = true;
		resetPart?.Invoke ();
	}

	public void SetDead(){
		hp = 0;
		alive = false;
		// disablePart includes DisableSelf, so this also removes the part's physics and firepower.
		disablePart?.Invoke ();
	}


	public void SyncHP(ushort newHP){
		if (dontSyncHP) {
			return;
		}
		// Positive for damage and negative for healing; for example, going from 80 to 50 passes
		// 30.
		int damage = hp - newHP;
		hp = newHP;
		damageManager.damageEffects (this, damage);
		// The alive check stops instantKillPart from running for a part that is already dead.
		if (hp <= 0 & alive) {
			damageManager.instantKillPart (this);
			if (sm) {
				sm.doRebuildCombines = true;
			}
		}
	}
		
	[System.Serializable]
	public class DamageMessage{
		public GameObject ship;
		public int damageHash;
		public DamageMessage(shipManager sm, int damage){
			ship = sm.gameObject;
			damageHash = damage;
		}
		public DamageMessage(){}
	}

	public DamageMessage GetDamageMessage(int damage){
		return new DamageMessage (sm, GetDamageHash(damage));
	}

	public DamageMessage GetHitpointMessage(){
		return new DamageMessage (sm, GetHitpointHash ());
	}

	public int GetDamageHash(int damage){
		// The part number goes in the upper 16 bits; for example, partNum 3 and damage 25 give 3 ×
		// 65536 + 25 = 196633.
		return damage + (partNum << 16);
	}

	public int GetHitpointHash(){
		return hp + (partNum << 16);
	}


	// sync operations as ApplySync decodes them
	public static class BUILDABLE_SYNC_TYPE{
		public const ushort GUNNER = 6, MsgSetPilot = 9, MsgLadderDeploySync = 10, AI_INDEX = 16;
		public const ushort weaponTargeting = 31, weaponSubTargeting = 32, fabricatorCount = 33, fabricatorNum = 34;
	}

	/// <summary>
	/// Three parallel lists where one index is one part, operation and value entry; size counts the
	/// entries.
	/// </summary>
	public class BuildableSyncMessage{
		public GameObject ship;
		int size = 0;
		public commands cmds;
		public List<ushort> partNumbers = new List<ushort>();
		public List<ushort> operations = new List<ushort>();
		public List<uint> values = new List<uint>();
		public BuildableSyncMessage(GameObject s, commands c){
			ship = s;
			cmds = c;
		}

		public int GetSize(){
			return size;
		}

		public void AddEntry(ushort p, ushort o, uint v = 0){
			partNumbers.Add (p);
			operations.Add (o);
			values.Add (v);
			size++;
		}

		/// <summary>
		/// Copies the lists into arrays for the serializable SyncMessage.
		/// </summary>
		public SyncMessage GetFinal(){
			return new SyncMessage (){ship = ship, partNumbers = partNumbers.ToArray(), operations =  operations.ToArray(), values = values.ToArray()};
		}
	}

	[System.Serializable]
	public class SyncMessage{
		public GameObject ship;
		public ushort[] partNumbers;
		public ushort[] operations;
		public uint[] values;
		public SyncMessage(){}
	}

	public void ApplySync(ushort operation, uint value){
		// Each operation reads value as a count, a count in tenths, a network instance id, a list
		// index or the raw bits of a float. Operations without a case do nothing.
		GameObject go = null;
		switch (operation) {
		case 0:
			{
				Debug.Log ("should not have been received");
				break;
			}

		case 1:
			{
				var tc = GetComponent<toolCabinent> ();
				tc.toolCount = (int)value;
				break;
			}
		case 2:
			{
				var ss = GetComponent<scrapBox> ();
				ss.scrapCount = (float)value / 10;
				break;
			}
		case 3:
			{
				var sss = GetComponent<Capacitor> ();
				sss.pressureStored = (int)value;
				break;
			}
		case 4: break;
		case 5:
			{
				var sa = GetComponent<Activatable> ();
				sa.ForceActivate (null);
				break;
			}
		case BUILDABLE_SYNC_TYPE.GUNNER:
			{
				var tu = GetComponent<turret> ();
				// Zero hands the turret to its AI, and the call returns early if the AI already
				// has it.
				if (value == 0) {
					if (tu.isAI == true) {
						return;
					}else{
						tu.isAI = true;
						tu.DetermineIfActive ();
						break;
					}

				}
				NetworkIdentity gner;
				// An id this client does not know ends the call without changing the turret.
				if (!ClientScene.objects.TryGetValue (new NetworkInstanceId (value), out gner)) {
					return;
					}
				go = gner.gameObject;
				if (go) {
					tu.user = go ? go.GetComponent<playercontrol>() : null;
					tu.DetermineIfActive ();
					if (!go) {
						return;
					}
					var plcn = go.GetComponent<playercontrol> ();
					plcn.tpam.OverrideAnimation (1);
				} else {
					return;
				}
				break;
			}
		case 7:
			var da = GetComponent<Activatable> ();
			da.ForceActivate (null);
			break;
		case 8:
			{
				var pad = GetComponent<CargoPad> ();
				var parc = CargoParcel.GetParcel ((int)value);
				if (parc) {
					pad.ForceAddCargo (parc);
				} else {
					Debug.Log ("no target");
					// A parcel missing on this client is reported back with the ship, the part
					// number and the parcel id.
					playercontrol.localPC.cmds.CmdMissingCargoAddCargoToPad (sm.gameObject, partNum, (int)value);
				}
				break;
			}
		case BUILDABLE_SYNC_TYPE.MsgSetPilot:
			{
				NetworkIdentity ger;

				if (ClientScene.objects.TryGetValue(new NetworkInstanceId(value), out ger)) {
					go = ger.gameObject;
					var csc = GetComponent<controlStation> ();
					csc.RemoteMount (go.GetComponent<playercontrol>());
				} else {
					Debug.Log ("no pilot found for sync");
				}
				break;
			}
		case BUILDABLE_SYNC_TYPE.MsgLadderDeploySync:
			var lad = GetComponent<deployableLadder> ();
			lad.isActive = true;
			break;
		case 11:
			var dor = GetComponent<Door> ();
			dor.isActive = true;
			break;
		case 12: break;
		case 13:
			{
				var pro = GetComponent<projectile> ();
				if (pro && pro.c) {
					pro.NetFire ();
				}
					var pos = transform.position;
				// The uint carries a float's bits. Operations 13, 14 and 15 set x, y and z one at
				// a time, and only 15 applies the cell shift.
				pos.x = BitConverter.ToSingle (BitConverter.GetBytes(value), 0);
				transform.position = pos;
				break;
			}
		case 14:
			var poss = transform.position;
			poss.y = BitConverter.ToSingle (BitConverter.GetBytes(value), 0);
			transform.position = poss;
			break;
		case 15:
			var posss = transform.position;
			posss.z = BitConverter.ToSingle (BitConverter.GetBytes(value), 0);
			transform.position = commands.cmds.ApplyCellShift (posss);
			break;
		case 18: break;
		case BUILDABLE_SYNC_TYPE.AI_INDEX:
			sm.AddAIGunnerClient (partNum);
			break;
		case 17:
			var san = GetComponent<Sail> ();
			// Float bits again: the desired fold for a Sail here, and the turn and tilt targets
			// below.
			san.desiredFolded = BitConverter.ToSingle (BitConverter.GetBytes (value), 0);
			break;
		case 19:
			var tut = GetComponent<Turnable> ();
			tut.desiredTurn = BitConverter.ToSingle (BitConverter.GetBytes (value), 0);
			break;
		case 20:
			var tuts = GetComponent<Turnable> ();
			tuts.desiredTilt = BitConverter.ToSingle (BitConverter.GetBytes (value), 0);
			break;
		case 21:
			var tsl = GetComponent<TurnableSpotlight> ();
			tsl.SpotlightOn ();
			break;
		case 22:
			var siest = GetComponent<SiegeStarter> ();
			// The siege cell arrives as x, then y. Only the y operation releases the storm, so 22
			// must be applied before 23.
			siest.siegeCell.x = (int)value;
			break;
		case 23:
			var siesta = GetComponent<SiegeStarter> ();
			siesta.siegeCell.y = (int)value;
			siesta.ReleaseStorm ();
			break;
		case 24:
			var siestaa = GetComponent<SiegeStarter> ();
			siestaa.ApplySync ((int)value);
			break;
		case 25:
			var dron = GetComponent<Drone> ();
			// Operations 25 to 30 fill the position, then the normal, one component each. 30
			// triggers SyncDeploy, so it must come after the other five.
			dron.position.x = BitConverter.ToSingle (BitConverter.GetBytes (value), 0);
			break;
		case 26:
			var dron3 = GetComponent<Drone> ();
			dron3.position.y = BitConverter.ToSingle (BitConverter.GetBytes (value), 0);
			break;
		case 27:
			var dron4 = GetComponent<Drone> ();
			dron4.position.z = BitConverter.ToSingle (BitConverter.GetBytes (value), 0);
			break;
		case 28:
			var dron5 = GetComponent<Drone> ();
			dron5.normal.x = BitConverter.ToSingle (BitConverter.GetBytes (value), 0);
			break;
		case 29:
			var dron6 = GetComponent<Drone> ();
			dron6.normal.y = BitConverter.ToSingle (BitConverter.GetBytes (value), 0);
			break;
		case 30: 
			var dron7 = GetComponent<Drone> ();
			dron7.normal.z = BitConverter.ToSingle (BitConverter.GetBytes (value), 0);
			dron7.SyncDeploy ();
			break;
		case BUILDABLE_SYNC_TYPE.weaponTargeting:
			NetworkIdentity swg;
			if (!ClientScene.objects.TryGetValue (new NetworkInstanceId (value), out swg)) {
				break;
			}
			go = swg.gameObject;

			var dsw = GetComponent<DroneSwarm> ();
			switch (dsw.targetType) {
			case DroneSwarm.DroneSwarmTargetType.ships:
				dsw.target = go;
				dsw.targetShip = go.GetComponent<shipManager> ();
				//subtarget is separately synchronized and targeted logic depends upon the sequence of 31->32

				break;
			case DroneSwarm.DroneSwarmTargetType.airmen:
				dsw.target = go;
				break;
			}


			break;
		case BUILDABLE_SYNC_TYPE.weaponSubTargeting:
			var dsww = GetComponent<DroneSwarm> ();

			if (dsww.targetShip) {
				// value is an index into the target ship's parts. An index out of range leaves the
				// previous subTarget in place.
				var subPart = dsww.targetShip.sProps.parts.ElementAtOrDefault ((int)value);
				if (subPart != null) {
					dsww.subTarget = subPart;
				}
			}
			break;
		case BUILDABLE_SYNC_TYPE.fabricatorCount:
			var  resrefin = GetComponent<ResourceRefiner> ();
			resrefin.SyncParcels ((int)value);
			break;
		case BUILDABLE_SYNC_TYPE.fabricatorNum:
			var resrefiner = GetComponent<ResourceRefiner> ();
			resrefiner.SyncReadyParcel ((int)value);
			break;
		case 35:
			var posse = transform.position;
			posse.x = BitConverter.ToSingle (BitConverter.GetBytes (value), 0);
			transform.position = posse;
			break;
		case 36:

			NetworkIdentity uvg;
			if (ClientScene.objects.TryGetValue(new NetworkInstanceId(value), out uvg)) {
				go = uvg.gameObject;
				if (!go) {
					return;
				}
				var ride = GetComponent<Rideable> ();
				ride.MountRemotePlayer (go.GetComponent<playercontrol>());
			} else {
				Debug.Log ("no player to ride");
			}
			break;
		case 37:

			if (ClientScene.objects.TryGetValue (new NetworkInstanceId (value), out uvg)) {
				go = uvg.gameObject;
				if (!go) {
					return;
				}
				var subv = GetComponent<SubVehicle> ();
				subv.SyncLastUser (go.GetComponent<commands>());
			} else {
				Debug.Log ("no player to last user");
			}
			break;
		case 38:
			{
				var sub = GetComponent<SubVehicle> ();
				sub.UndockSelf ();
				break;
			}
		case 39:
			if (ClientScene.objects.TryGetValue (new NetworkInstanceId (value), out uvg)) {
				// Saved for operation 40, which finds a part on this saved ship by index and docks
				// this SubVehicle there, so 39 must be applied first.
				playercontrol.localPC.cmds.onlyThisUser.savedSyncGameObject = uvg.gameObject;
			} else {
				playercontrol.localPC.cmds.onlyThisUser.savedSyncGameObject = null;
			}
			break;
		case 40: {
				var theirShip = playercontrol.localPC.cmds.onlyThisUser.savedSyncGameObject;
				if (theirShip) {
					var theirPart = theirShip.GetComponent<shipProps> ().parts.ElementAtOrDefault ((int)value);
					if (theirPart == null) {
						Debug.Log ("ship not prepared for dock");
						break;
					}
					var theirDock = theirPart.GetComponent<SubVehicleDock> ();
					theirDock.DockVehicle (GetComponent<SubVehicle> ());
				} else {
					Debug.Log ("ship not prepared for dock");
				}
				break;
			}
		case 41:
			var crai = GetComponent<Rideable> ();
			crai.EnableHandsFree ();

			break;

		default:
			break;
		}
	}



	void InitSelf(){
		if (sm.isAI) {
			// Halved before hp is set, so parts on AI ships start at half the configured maximum.
			props.maxHp /= 2;
		}
		sProps = sm.sProps;
		sm.IncreaseFirepower (props.fp);
		if (props.fp > 0) {
			sm.AddFirepowerPart (this);
		}
		hp = props.maxHp;
		alive = true;
		
		sm.Condense (groupableRends);

		if (!standalone) {
			sm.livingParts++;
		}
		localCenterOfMass = transform.localPosition + transform.localRotation * props.COMOff;
		if (root) {
			sm.sProps.rootCt++;
			// Running mean of root part centres: the first root sets it to its own position, and
			// roots at z 0 then 4 give 0 + (4 - 0) / 2 = 2.
			sm.sProps.rootCenter += (localCenterOfMass - sm.sProps.rootCenter) / sm.sProps.rootCt;
		}

	}

	void DisableSelf(){
		// Debris appears only on clients and is destroyed after two seconds.
		if (sm && debris & sm.isClient) {
			GameObject inst = Instantiate (debris);
			inst.transform.position = transform.TransformPoint (props.COMOff);
			inst.transform.rotation = transform.rotation;
			Destroy (inst, 2);
		}

		// Zeroing the part's vertex range hides it inside the combined mesh without rebuilding
		// that mesh.
		if (sm && (sm.isClient & !standalone) && sm.combinesComplete) {
			foreach(GroupableRend gpblr in groupableRends) {
				for (int i = gpblr.vStart; i < gpblr.vEnd; i++) {
					sm.combineVerts [gpblr.meshGroup] [i] = zero;
				}
			}
		}

		alive = false;

		if (standalone) {
			// A standalone missile detonates instead of changing ship physics.
			if (GetComponent<Missile> () != null) {
				GetComponent<projectile> ().Detonate ();
			}

		} else {
			if (sm) {
				AdjustShipPhysicsRemove ();

				sm.IncreaseFirepower (-props.fp);
			}
			if (root) {
				sm.decreaseRootCt ();
			}
		}
	}

	public void Rebuild(){
		if (alive) {
			Debug.Log ("Rebuilt living part");
		} else {
			alive = true;
			hp = props.maxHp;

			// Passing -maxHp gives damage handlers a full heal.
			ExecuteDamageEffects (-props.maxHp);
			sm.Reinstate (groupableRends);

			gameObject.SetActive (true);
			if (!standalone) {
				AdjustShipPhysicsAdd ();
				sm.IncreaseFirepower (props.fp);
			}

			resetPart?.Invoke ();

		}

	}

	void AdjustShipPhysicsRemove(){
		// Parallel-axis removal: d2 holds the squared distance from each axis through the centre
		// of mass.
		var localComOffset = localCenterOfMass - sm.rb.centerOfMass;
		Vector3 d2;
		Vector3 adjustedInertia = sm.rb.inertiaTensor;

		d2.x = localComOffset.y * localComOffset.y + localComOffset.z * localComOffset.z;
		d2.y = localComOffset.x * localComOffset.x + localComOffset.z * localComOffset.z;
		d2.z = localComOffset.x * localComOffset.x + localComOffset.y * localComOffset.y;
		sm.rb.mass -= props.mass;
		// The ratio of removed to remaining mass, with a floor of 1 on the divisor. For example,
		// removing 10 from 100 at offset z 9 gives 10/90, which moves the centre of mass by -1
		// along z.
		float weightRemoved = props.mass / Mathf.Max (sm.rb.mass, 1);
		adjustedInertia -= (props.mass * d2);
		localComOffset *= weightRemoved;
		// This second term accounts for the centre of mass moving by weightRemoved times the
		// offset.
		adjustedInertia -= sm.rb.mass * weightRemoved * weightRemoved * d2;
		sm.rb.centerOfMass -= localComOffset;
		sm.rb.inertiaTensor = adjustedInertia;
		sm.livingParts--;
	}

	void AdjustShipPhysicsAdd(){
		// Mirror of AdjustShipPhysicsRemove. Mass is raised first so that weightAdded is the
		// part's share of the new total; for example, adding 10 to 90 gives 0.1.
		var localComOffset = localCenterOfMass - sm.rb.centerOfMass;
		var adjustedMass = sm.rb.mass + props.mass;
		sm.rb.mass = adjustedMass;
		float weightAdded = props.mass / Mathf.Max (adjustedMass, 1);
		Vector3 d2;
		Vector3 adjustedInertia = sm.rb.inertiaTensor;
		d2.x = localComOffset.y * localComOffset.y + localComOffset.z * localComOffset.z;
		d2.y = localComOffset.x * localComOffset.x + localComOffset.z * localComOffset.z;
		d2.z = localComOffset.x * localComOffset.x + localComOffset.y * localComOffset.y;
		localComOffset *= weightAdded;
		sm.rb.centerOfMass += localComOffset;
		adjustedInertia += props.mass * d2;
		adjustedInertia -= sm.rb.mass * weightAdded * weightAdded * d2;
		sm.rb.inertiaTensor = adjustedInertia;
		sm.livingParts++;
	}

	public void syncProps(shipManager sm) {
		if (!buildGO) {
			return;
		}
		cubeProps cp = buildGO.GetComponent<cubeProps> ();

		// Incentives always point at props, but they reach the ship's list only when a ship is
		// passed in.
		foreach (FPIProvider fpip in cp.firepowerIncentives) {
			FPIncentive fpi = fpip.GetIncentive (transform.localRotation);
			if (sm) {
				sm.firepowerIncentives.Add (fpi);
			}
			fpi.targetProps = props;
		}
		// Copies build-time stats into props; maxHp and damage reduction are rounded to whole
		// numbers.
		props.fp = cp.firepower / 10;
		props.maxHp = Mathf.RoundToInt (cp.maxHp);
		props.mass = cp.mass;
		props.COMOff = cp.COMOffset;
		props.pressure = cp.pressure;
		props.pressureDraw = cp.pressureDraw;
		props.blastResist = cp.blastResist;
		props.damageReductionPercent = Mathf.RoundToInt (cp.damageReduction);
		autohammerSize = cp.autohammerSize;
	}
		



	void OnDestroy(){
		// Clearing delegates and references drops the part's hold on subscribers and on the ship
		// once the part is gone.
		disablePart = null;
		resetPart = null;
		syncState = null;
		initialize = null;
		if (hasDamageEffects) {
			DamagePartEvent = null;
		}
		sm = null;
		props = null;
		slaves = null;
	}
}
