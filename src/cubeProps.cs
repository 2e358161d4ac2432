/*
 * Holds the build data for one airship part and drives how it is shaded while being placed.
 * Placement code reports ghost-cube overlaps, chunk membership and grid blocking through the
 * setters, and each one calls DetermineShade, which picks normal, invalid or autohammer-covered
 * materials through the focus object. GetAlternatePart swaps in another part by connection type.
 * Nested serializable classes describe resource costs, tutorials and the connection points drawn
 * as gizmos.
 */
using System.Collections.Generic;
using UnityEngine;

public class cubeProps: MonoBehaviour {
	//Stats
	public PartStatistics ps;
	public string cubeName;
	public float maxHp;
	public float mass;
	public int objID;
	public float damageReduction;
	public bool blastResist;
	public int firepower;
	public bool hasAccuracyScaling;
	public int pressure;
	public int pressureDraw;
	public bool reconPod;
	public int cargoCapacity;
	public int cargoMass;

	public BuildPart.DrawType drawType;
	public BuildPart.partTypes[] partType;
	public int numberOfParts = 1;
	public FPIProvider[] firepowerIncentives = new FPIProvider[0];
	public TutorialAddress[] tutorials = new TutorialAddress[0];
	public QuestManager.Challenge unlocksWithChallenge = QuestManager.Challenge.none;
	public QuestManager.Challenge[] extraUnlockChallenges = new QuestManager.Challenge[0];

	public bool isBalloon;
	public bool isFastTravelPart;
	public bool fortsOnly;
	public bool showIfNotFort;
	public bool allowedOnForts = true;
	public bool teleporter;
	public bool vehicle;
	public bool autohammer;
	public int autohammerSize = 1;
	public int rotCor;
	public float handScale;
	public Vector3 COMOffset;
	public Vector3 thrustOffset;
	public Vector3 thrustDirection = Vector3.forward;
	public int thrust;
	public int buoyancy;

	public Vector3 localUp = Vector3.up;
	public Vector3 localRight = Vector3.right;


	public bool hideInNeighborSearch;

	//0= nothing, 1= driller, 2 = forge, 3 = cannon, 4= drone, 5= cozy drone, 6= pop drone
	public int ttType;
	public static class tooltipType
	{
		public const int BasicProp = 0, RoundGun = 1, BasicG = 2, WeaponGroup = 3, WeaponGroupB = 4, WeaponGroupC = 5, AIGunnerMode = 6;
	}
	public bool hideFromSelection;
	public List<Vector3> brothers;
	public GameObject battlePF;

	public bool undeleteable;
	public bool groupable;
	public int groupNum;

	[System.NonSerialized] public bool failedVerification;

	public Sprite invImg;

	public BuildPart.PartCategories[] sortCatagories;
	public string sortName;
	public bool mustBeUpright;
	public GameObject connectionFaces;
	public bool controlStation;



	/// <summary>
	/// Overlap count, not a flag: each true report adds one and each false report removes one.
	/// </summary>
	private int ghostCubeColliding = 0;

	public int GetGhostCubeColliding()
	{
		return ghostCubeColliding;
	}
	public void ResetGhostCubeColliding(focus f)
	{
		ghostCubeColliding = 0;
		DetermineShade(f);
	}
	public void SetGhostCubeColliding(bool s, focus f)
	{
		ghostCubeColliding += s ? 1 : -1;
		DetermineShade(f);
	}

	bool inBiggestChunk = true;
	bool blockingGridPlacement;
	[System.NonSerialized] public bool autohammered = false;
	int shadeMode = 0;

	public void SetInBiggestChunk(bool s, focus f)
	{
		inBiggestChunk = s;
		DetermineShade(f);
	}
	public void SetBlockingGridPlacement(bool s, focus f)
	{
		blockingGridPlacement = s;
		DetermineShade(f);
	}

	public void DetermineShade(focus f)
	{
		int oldShade = shadeMode;

		// The part shows normal only in the biggest chunk, with no overlaps (or the ghost cube
		// hidden) and not blocking grid placement.
		if (inBiggestChunk && (ghostCubeColliding == 0 || f.ghostCube.hidden) && !blockingGridPlacement)
		{
			if (autohammered && f.showingPartOverlay)
			{
				shadeMode = 2;
			}
			else
			{
				shadeMode = 0;
			}
		}
		else
		{
			shadeMode = 1;
		}
		// Materials change only when the mode changes. Because shadeMode starts at 0, a first
		// result of 0 does not call ResetMats.
		if(shadeMode != oldShade)
        {
			switch (shadeMode)
			{
				case (0):
					f.ResetMats(this);
					break;
				case(1):
					f.setMats(gameObject, f.invalidMaterial);
					break;
				case(2):
					f.setMats(gameObject, f.coveredByAutoHammerMaterial);
					break;
			}
		}
	}


	private void Awake()
    {
		// Unity sends trigger messages only when a Rigidbody is involved, so this lets
		// OnTriggerEnter fire. Making it kinematic keeps physics from moving the part.
		Rigidbody rb = gameObject.AddComponent<Rigidbody>();
		rb.isKinematic = true;
	}

	public cubeProps mirrorPart;
	public Vector3 mirrorCenter;

	public string partGroupName;

	public bool hasSubparts = false;
	public cubeProps[] subParts;
	public bool hideBecauseGrouped;


	//Alternate parts
	[SerializeField] bool hasAlternates;
	[SerializeField] AlternateParts[] alternateParts;
	[System.Serializable]
	public class AlternateParts
	{
		public cubeProps cp;
		public int connectionType;
	}
	public bool isAlternate;
	/// <summary>
	/// Returns the objID of the first alternate whose connection type matches ct according to
	/// AirshipGenerator; with no alternates or no match, p is 0 and the result is false.
	/// </summary>
	public bool GetAlternatePart(int ct, out int p)
    {
		if (!hasAlternates)
		{
			p = 0;
			return false;
		}

		foreach (AlternateParts a in alternateParts)
		{
			if (AirshipGenerator.DoConnectionFacesMatch(ct, a.connectionType))
            {
				p = a.cp.objID;
				return true;
            }
		}

		p = 0;
		return false;
    }

	public void SetupAlternates(cubeProps alt, int t)
    {
		hasAlternates = true;
		// Replaces any existing alternates with this single one.
		alternateParts = new AlternateParts[] { new AlternateParts() { cp = alt, connectionType = t } };
    }

	public delegate void PartEvent(cubeProps cp, Collider col);
	public PartEvent partCollidedCallback;

	public delegate void PartRemovedEvent();
	public PartRemovedEvent partRemovedCallback;


	private void Start()
	{
		gameObject.name = cubeName;
		// GetInt defaults to 0, so faces stay visible unless the pref is negative or there is no
		// garage object.
		if (connectionFaces && (PlayerPrefs.GetInt("showCFaces") < 0 || !garage.garageObj))
		{
			connectionFaces.SetActive(false);
		}
	}

    private void OnTriggerEnter(Collider col)
    {
		partCollidedCallback?.Invoke(this, col);
    }

	private void OnDrawGizmos()
	{
		foreach (PartConnection c in connections)
		{
			Gizmos.color = c.GetConnectionColor();
			// Draws a small cube halfway along each connection stub; a type 4 connection pointing
			// right at the origin draws at local (0.125, 0, 0).
			Gizmos.DrawCube(transform.position + transform.TransformDirection((Vector3)c.location + c.GetConnectionDirectionAndLength() / 2), Vector3.one / 3.5f);
		}
	}

	private void OnDrawGizmosSelected()
	{
		Gizmos.color = Color.white;
		Gizmos.DrawSphere(transform.TransformPoint(COMOffset), 0.25f);
	}

	private void OnDestroy()
	{
		// Dropping the delegates releases their subscribers once the part is gone.
		partCollidedCallback = null;
		partRemovedCallback = null;
	}


    [System.Serializable]
	public class PartCost
	{
		[SerializeField] ResourceCost[] resourceCosts;

		public ResourceCost[] GetResource()
		{
			return resourceCosts;
		}

		public void AddToTotal(int[] total, int mod = 1)
        {
			// total must hold one slot per acquireable cargo type; otherwise it is logged and left
			// unchanged.
			if(total.Length != CargoParcel.allCargoDatas.acquireableCargoCount)
            {
				Debug.Log("adding to wrong size array");
				return;
            }

			foreach(ResourceCost r in resourceCosts)
            {
				// Pass mod -1 to subtract this cost, for example when a part is removed.
				total[CargoItemExtensions.CargoToIndex(r.resource)] += r.cost * mod;
            }
        }

		public void AssimilateOtherCost(PartCost other, int mod)
        {
			// Entries are matched by position, so other must have at least as many entries, in the
			// same resource order. The ResourceCost objects are edited in place.
			for(int i = 0; i < resourceCosts.Length; i++)
            {
				resourceCosts[i].cost += other.resourceCosts[i].cost * mod;
            }
        }

		public void UpdateCost(PartCost other)
        {
			// Copies the array reference, so both costs then share the same entries and later
			// in-place edits show in both.
			resourceCosts = other.resourceCosts;
        }

		//This should really be a custom constructor, but Unity can't serialize it if it is
		public PartCost()
		{
			resourceCosts = new ResourceCost[] { };
		}

		public PartCost(ResourceCost[] r)
        {
			resourceCosts = r;
        }

		public PartCost(CargoParcel.CargoItem r1, int r1Amount)
		{
			resourceCosts = new ResourceCost[] { new ResourceCost() { resource = r1, cost = r1Amount } };
		}

		public PartCost(CargoParcel.CargoItem r1, int r1Amount, CargoParcel.CargoItem r2, int r2Amount)
		{
			resourceCosts = new ResourceCost[] { new ResourceCost() { resource = r1, cost = r1Amount },
				new ResourceCost() { resource = r2, cost = r2Amount } };
		}
		public PartCost(CargoParcel.CargoItem r1, int r1Amount, CargoParcel.CargoItem r2, int r2Amount, CargoParcel.CargoItem r3, int r3Amount)
		{
			resourceCosts = new ResourceCost[] { new ResourceCost() { resource = r1, cost = r1Amount },
				new ResourceCost() { resource = r2, cost = r2Amount },
				new ResourceCost() { resource = r3, cost = r3Amount }};
		}
	}
	[System.Serializable]
	public class ResourceCost
	{
		public CargoParcel.CargoItem resource;
		public int cost = 0;

		public ResourceCost() { }
		public ResourceCost(CargoParcel.CargoItem resource, int cost)
		{
			this.cost = cost;
			this.resource = resource;
		}
	}

	public PartCost partCost;
	public PartConnection[] connections;

	[System.Serializable]
	public class TutorialAddress
    {
		public string displayName = string.Empty;
		public string resourcePath = string.Empty;
    }


	[System.Serializable]
	public class PartConnection
	{
		public int connectionType = 0;
		public ConnectionDirection connectionDirection = ConnectionDirection.right;
		public Vector3Int location;

		public PartConnection(Vector3Int l, Vector3Int n, int t)
		{
			connectionType = t;
			location = l;

			// Uses the first non-zero component, checking x, then y, then z: (0,-1,0) gives down
			// and (1,1,0) gives right. A zero normal keeps the default, right.
			if (n.x > 0)
			{
				connectionDirection = ConnectionDirection.right;
			}
			else if (n.x < 0)
			{
				connectionDirection = ConnectionDirection.left;
			}
			else if (n.y > 0)
			{
				connectionDirection = ConnectionDirection.up;
			}
			else if (n.y < 0)
			{
				connectionDirection = ConnectionDirection.down;
			}
			else if (n.z > 0)
			{
				connectionDirection = ConnectionDirection.forward;
			}
			else if (n.z < 0)
			{
				connectionDirection = ConnectionDirection.back;
			}
		}

		public Vector3Int GetConnectionDirectionInt()
		{
			switch (connectionDirection)
			{
				case (ConnectionDirection.right):
					return Vector3Int.right;
				case (ConnectionDirection.up):
					return Vector3Int.up;
				case (ConnectionDirection.forward):
					return new Vector3Int(0, 0, 1);
				case (ConnectionDirection.left):
					return Vector3Int.left;
				case (ConnectionDirection.down):
					return Vector3Int.down;
				case (ConnectionDirection.back):
					return new Vector3Int(0, 0, -1);
				default:
					return Vector3Int.zero;
			}
		}

		public Vector3 GetConnectionDirectionFloat()
		{
			switch (connectionDirection)
			{
				case (ConnectionDirection.right):
					return Vector3.right;
				case (ConnectionDirection.up):
					return Vector3.up;
				case (ConnectionDirection.forward):
					return Vector3.forward;
				case (ConnectionDirection.left):
					return Vector3.left;
				case (ConnectionDirection.down):
					return Vector3.down;
				case (ConnectionDirection.back):
					return Vector3.back;
				default:
					return Vector3.zero;
			}
		}

		public Color GetConnectionColor()
		{
			switch(connectionType)
            {
				case 1:
					return Color.green;
				case 2:
					return Color.yellow;
				case 3:
					return new Color(1, 0, 1);
				case 4:
				// Types 4 and 5 share blue; 0 and any unlisted type draw white.
				case 5:
					return Color.blue;

				default:
					return Color.white;
            }
		}

		public Vector3 GetConnectionDirectionAndLength()
		{
			Vector3 v3 = Vector3.zero;
			switch (connectionDirection)
			{
				case (ConnectionDirection.right):
					v3 = Vector3.right;
					break;
				case (ConnectionDirection.up):
					v3 = Vector3.up;
					break;
				case (ConnectionDirection.forward):
					v3 = Vector3.forward;
					break;
				case (ConnectionDirection.left):
					v3 = Vector3.left;
					break;
				case (ConnectionDirection.down):
					v3 = Vector3.down;
					break;
				case (ConnectionDirection.back):
					v3 = Vector3.back;
					break;
			}

			// Stub length is 1 by default, shortened to 0.25 for type 4 and lengthened to 1.875
			// for type 5.
			if(connectionType == 4)
            {
				v3 *= 0.25f;
            }
			else if (connectionType == 5)
			{
				v3 *= 1.875f;
			}
			return v3;
		}


	}
	//Directions are their opposites + 3
	public enum ConnectionDirection { right, up, forward, left, down, back }
}
