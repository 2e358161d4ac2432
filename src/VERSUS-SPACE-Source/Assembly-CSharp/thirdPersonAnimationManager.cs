/*
 * Drives a player's third-person skeleton Animator: foot IK from downward raycasts, crouch height
 * and lean, tool visibility and grip, directional hit reactions, animation overrides, hanging from
 * a transform and torso swivel. Initialize must supply the playercontrol before Start, which
 * captures foot IK positions, disables the animator, this component and all IK solvers on
 * instances that are not clients, and gives every tool the root's playercontrol. Update plants
 * feet only for nearby players without an override. Most animator writes are skipped unless the
 * component is enabled and the skeleton is initialized.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

public class thirdPersonAnimationManager : MonoBehaviour
{
	[SerializeField]
	public Animator skeleton;

	public Transform playerT;

	public GameObject[] tools;

	private GameObject activeTool;

	public float heel;

	public float extraRightHeel;

	public float extraLeftHeel;

	public GameObject armature;

	public float tranSpeed;

	public playerIK rFootController;

	public Transform rFootIK;

	public Transform rFoot;

	public playerIK lFootController;

	public Transform lFootIK;

	public Transform lFoot;

	public Transform rightHand;

	[SerializeField]
	public PlayerDummy playerDummy;

	[SerializeField]
	private float footToHead;

	[SerializeField]
	private float upperBound;

	[SerializeField]
	private float lowerBound;

	[SerializeField]
	private GameObject head;

	public Transform[] essentialBones;

	private playercontrol pc;

	private float emissionIntensity;

	public float glowInterpolator = 1f;

	[SerializeField]
	private float crouchSpeed = 0.1f;

	public bool skipIK;

	[SerializeField]
	public IKSolver leftIKSolver;

	[SerializeField]
	public IKSolver rightIKSolver;

	[SerializeField]
	public IKSolver leftFootIKSolver;

	[SerializeField]
	public IKSolver rightFootIKSolver;

	[SerializeField]
	private Transform rightFootDefault;

	[SerializeField]
	private Transform leftFootDefault;

	[SerializeField]
	private Transform rightFootIKStart;

	[SerializeField]
	private Transform leftFootIKStart;

	public bool swivelTorso;

	[SerializeField]
	private Transform torsoSwivelTransform;

	public float swivelOverride;

	[SerializeField]
	public Transform hangFrom;

	public Vector3 hangDistance;

	public bool hangFromTransform;

	[SerializeField]
	private Transform hangAnchor;

	[SerializeField]
	private Transform moveForHanging;

	public int equipedEquipment = -1;

	public int activeToolID = -1;

	private int punchTypeHash;

	private int doPunchHash;

	private Vector3 leftFootStartPos;

	private Vector3 rightFootStartPos;

	private Material glowMaterial;

	public Renderer[] ColorableRends;

	[SerializeField]
	private float footLerpSpeed = 1f;

	[SerializeField]
	private float legLength = 1f;

	[SerializeField]
	private AnimationCurve crouchCurve;

	private float crouch;

	public bool firstPersonMode;

	public int animationOverride;

	/// <summary>
	/// This is the animator parameter name as a string, not a hash; OverrideAnimation writes the
	/// override value into it.
	/// </summary>
	private string turretModeHash = "override";

	private bool rightFootGrounded;

	private bool leftFootGrounded;

	[SerializeField]
	private AudioSource rightFootAudio;

	[SerializeField]
	private AudioSource leftFootAudio;

	/// <summary>
	/// This layer mask is used by both foot raycasts.
	/// </summary>
	private int ikDetectionLayer = 526593;

	/// <summary>
	/// This is compared against pc.squareDistanceFromPlayer, so foot IK runs only within 300 units
	/// (300 squared is 90000).
	/// </summary>
	private float maxIKDistanceSquared = 90000f;

	[SerializeField]
	private float lean = 0.5f;

	/// <summary>
	/// The squared footstep range allows step sounds within 40 units.
	/// </summary>
	private float maxFootStepRange = 1600f;

	private void Awake()
	{
		punchTypeHash = Animator.StringToHash("PunchType");
		doPunchHash = Animator.StringToHash("DoPunch");
		// Keeps animator parameters and state when Disable deactivates the GameObject.
		skeleton.keepAnimatorControllerStateOnDisable = true;
	}

	public void Initialize(playercontrol player)
	{
		pc = player;
	}

	private void Start()
	{
		leftFootStartPos = lFootIK.localPosition;
		rightFootStartPos = rFootIK.localPosition;
		if (pc)
		{
			// Instances that are not clients get no animation: the Animator is destroyed, and this
			// component and the four IK solvers are turned off.
			if (!pc.isClient)
			{
				skeleton.enabled = false;
				UnityEngine.Object.Destroy(skeleton);
				base.enabled = false;
				leftIKSolver.enabled = false;
				rightIKSolver.enabled = false;
				rightFootIKSolver.enabled = false;
				leftFootIKSolver.enabled = false;
			}
			GameObject[] array = tools;
			foreach (GameObject tool in array)
			{
				// Each tool gets the playercontrol found on the root, not necessarily the one
				// passed to Initialize.
				tool.GetComponent<toolBase>().pc = base.transform.root.GetComponent<playercontrol>();
			}
		}
	}

	public void ReplaceAnimationController(RuntimeAnimatorController controllerReplacement)
	{
		skeleton.runtimeAnimatorController = controllerReplacement;
	}

	public void SetLeftIKTarget()
	{
		// Requires activeTool to be set by rightHandGrip(true, ...) first; otherwise activeTool is
		// null here.
		leftIKSolver.target = activeTool.GetComponent<toolBase>().leftHandIKTarget;
	}

	public void ToggleHeadShadowsOnly(bool shadowsOnly)
	{
		MeshRenderer[] componentsInChildren;
		MeshRenderer[] array;
		if (shadowsOnly)
		{
			componentsInChildren = head.GetComponentsInChildren<MeshRenderer>();
			array = componentsInChildren;
			foreach (MeshRenderer meshRenderer in array)
			{
				meshRenderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
			}
			return;
		}
		componentsInChildren = head.GetComponentsInChildren<MeshRenderer>();
		array = componentsInChildren;
		foreach (MeshRenderer meshRenderer in array)
		{
			meshRenderer.shadowCastingMode = ShadowCastingMode.On;
		}
	}

	/// <summary>
	/// Each non-null target is bound at full blend, and each null target is cleared with blend 0,
	/// so passing all nulls releases every limb.
	/// </summary>
	public void OverrideIKTargets(Transform leftFoot, Transform rightFoot, Transform leftHand, Transform rightHand)
	{
		if (leftFoot)
		{
			leftFootIKSolver.target = leftFoot;
			leftFootIKSolver.blend = 1f;
		}
		else
		{
			leftFootIKSolver.target = null;
			leftFootIKSolver.blend = 0f;
		}
		if (rightFoot)
		{
			rightFootIKSolver.target = rightFoot;
			rightFootIKSolver.blend = 1f;
		}
		else
		{
			rightFootIKSolver.target = null;
			rightFootIKSolver.blend = 0f;
		}
		if (leftHand)
		{
			leftIKSolver.target = leftHand;
			leftIKSolver.blend = 1f;
		}
		else
		{
			leftIKSolver.target = null;
			leftIKSolver.blend = 0f;
		}
		if (rightHand)
		{
			rightIKSolver.target = rightHand;
			rightIKSolver.blend = 1f;
		}
		else
		{
			rightIKSolver.target = null;
			rightIKSolver.blend = 0f;
		}
	}

	public void Disable(bool state)
	{
		if (base.enabled)
		{
			// When hiding, the punch layer (index 4) is forced to "No Punch", and Update(1f)
			// advances the animator so that state and the cleared equipment and grip apply before
			// deactivation.
			if (!state)
			{
				skeleton.ResetTrigger("DoPunch");
				skeleton.Play("No Punch", 4);
				skeleton.Update(1f);
				skeleton.SetInteger("equipment", -1);
				skeleton.SetInteger("Grip", -1);
			}
			base.gameObject.SetActive(state);
		}
	}

	public bool AnimateLook()
	{
		return animationOverride == 0;
	}

	public bool OverridingAnimation()
	{
		return animationOverride != 0;
	}

	public void OverrideAnimation(int t)
	{
		animationOverride = t;
		if (skeleton)
		{
			skeleton.SetInteger(turretModeHash, t);
			// A positive override snaps the model to local origin at height 0.7. Zero or negative
			// values restore the standing offset, but only zero re-enables the foot controllers.
			if (t > 0)
			{
				base.transform.localPosition = Vector3.zero;
				skeleton.SetFloat("Height", 0.7f);
			}
			else
			{
				base.transform.localPosition = new Vector3(0f, -0.7133331f, 0f);
			}
			lFootController.enabled = (rFootController.enabled = t == 0);
		}
	}

	public void DamagePunch(Vector3 p)
	{
		if (base.enabled)
		{
			// The hit point moves into the player's local space, and only its horizontal x/z
			// direction is used.
			p = playerT.InverseTransformPoint(p);
			Vector2 direction = new Vector2(p.x, p.z);
			direction = direction.normalized;
			if (skeleton.isInitialized)
			{
				skeleton.SetTrigger(doPunchHash);
				// The angle from "down" is shifted and split into eight 45° sectors. A direction
				// of (0,-1) gives (0+180+22.5)/45 = 4.5, so type 4; a direction of (1,0) gives
				// (90+202.5)/45 = 6.5, so type 6.
				skeleton.SetInteger(punchTypeHash, (int)((Vector2.SignedAngle(Vector2.down, direction) + 180f + 22.5f) / 45f) % 8);
			}
		}
	}

	public void ResetPunch()
	{
	}

	private void LateUpdate()
	{
		if (hangFromTransform)
		{
			// The offset between moveForHanging and hangAnchor is preserved, so the anchor lands
			// on hangFrom plus hangDistance rotated into this transform's space.
			Vector3 a = moveForHanging.position - hangAnchor.position;
			moveForHanging.position = hangFrom.position + a + base.transform.TransformDirection(hangDistance);
		}
		if (swivelTorso)
		{
			// The local player counter-rotates the torso by its own yaw; remote copies use
			// swivelOverride. This needs pc to be set whenever swivelTorso is on.
			if (pc.isLocalPlayer)
			{
				torsoSwivelTransform.localEulerAngles = new Vector3(0f - pc.transform.localEulerAngles.y, 0f, 0f);
			}
			else
			{
				torsoSwivelTransform.localEulerAngles = new Vector3(swivelOverride, 0f, 0f);
			}
		}
	}

	private void Update()
	{
		// With no pc, feet are always planted. Otherwise planting needs a foot controller, a
		// distance within range and no override; failing that, crouch is pinned at the 0.7
		// standing value.
		if (!pc || (rFootController && pc.squareDistanceFromPlayer < maxIKDistanceSquared && !OverridingAnimation()))
		{
			PlantFeet();
		}
		else
		{
			crouch = 0.7f;
		}
		if (base.enabled && skeleton.isInitialized)
		{
			// Lean gains up to 0.33 as crouch drops: crouch 0.2 adds 0.33, 0.45 adds 0.165, and
			// 0.7 adds 0, because Lerp clamps t to 0–1.
			skeleton.SetFloat("lean", lean + Mathf.Lerp(0.33f, 0f, (crouch - 0.2f) / 0.5f));
		}
	}

	private void PlantFeet()
	{
		if (!skipIK)
		{
			bool anyFootGrounded = false;
			// IK weight ramps up while standing still and down while moving.
			toggleIK(!skeleton.GetBool("isMoving"));
			rightFootGrounded = false;
			bool rightFootHit = false;
			Vector3 vector;
			if (Physics.Raycast(new Ray(rightFootIKStart.position, -base.transform.up), out RaycastHit hitInfo, legLength, ikDetectionLayer, QueryTriggerInteraction.Collide))
			{
				rightFootGrounded = true;
				anyFootGrounded = true;
				rightFootHit = true;
				vector = hitInfo.point;
				vector.y += heel + extraRightHeel;
				// Feet snap up instantly to higher ground but ease downward at footLerpSpeed per
				// second; a miss eases the foot toward its default pose.
				if (rFootIK.position.y > vector.y)
				{
					rFootIK.position = Vector3.MoveTowards(rFootIK.position, vector, footLerpSpeed * Time.deltaTime);
				}
				else
				{
					rFootIK.position = vector;
				}
				rFootController.footNorm = hitInfo.normal;
				// A near-zero hit distance, e.g. 0.05, is treated as 1 only for the crouch curve
				// lookup below.
				if (hitInfo.distance < 0.1f)
				{
					hitInfo.distance = 1f;
				}
			}
			else
			{
				vector = rightFootDefault.position;
				rFootIK.position = Vector3.MoveTowards(rFootIK.position, vector, footLerpSpeed * Time.deltaTime);
				rFootController.footNorm = hitInfo.normal;
			}
			leftFootGrounded = false;
			Vector3 vector2;
			if (Physics.Raycast(new Ray(leftFootIKStart.position, -base.transform.up), out RaycastHit hitInfo2, legLength, ikDetectionLayer, QueryTriggerInteraction.Collide))
			{
				leftFootGrounded = true;
				anyFootGrounded = true;
				vector2 = hitInfo2.point;
				vector2.y += heel + extraLeftHeel;
				if (lFootIK.position.y > vector2.y)
				{
					lFootIK.position = Vector3.MoveTowards(lFootIK.position, vector2, footLerpSpeed * Time.deltaTime);
				}
				else
				{
					lFootIK.position = vector2;
				}
				lFootController.footNorm = hitInfo2.normal;
				if (hitInfo2.distance < 0.1f)
				{
					hitInfo2.distance = 1f;
				}
			}
			else
			{
				vector2 = leftFootDefault.position;
				lFootIK.position = Vector3.MoveTowards(lFootIK.position, vector2, footLerpSpeed * Time.deltaTime);
				lFootController.footNorm = hitInfo2.normal;
			}
			// No grounded foot eases toward standing (0.7). Otherwise the right foot's hit
			// distance has priority over the left's on the crouch curve, and the result is clamped
			// to 0.2–0.7.
			if (!anyFootGrounded)
			{
				crouch = Mathf.MoveTowards(crouch, 0.7f, crouchSpeed * Time.deltaTime);
			}
			else if (rightFootHit)
			{
				crouch = Mathf.MoveTowards(crouch, crouchCurve.Evaluate(hitInfo.distance), crouchSpeed * Time.deltaTime);
			}
			else
			{
				crouch = Mathf.MoveTowards(crouch, crouchCurve.Evaluate(hitInfo2.distance), crouchSpeed * Time.deltaTime);
			}
			crouch = Mathf.Clamp(crouch, 0.2f, 0.7f);
			skeleton.SetFloat("Height", crouch);
			if (!firstPersonMode)
			{
				// The body height follows the lower of the two foot targets plus footToHead, eased
				// at 0.9·deltaTime. Its local y is then clamped to the bounds, and Scale with up
				// zeroes local x and z.
				if (vector.y < vector2.y)
				{
					vector = base.transform.position;
					Vector3 point = hitInfo.point;
					vector.y = point.y + footToHead;
					base.transform.position = Vector3.Lerp(base.transform.position, vector, 0.9f * Time.deltaTime);
					vector = base.transform.localPosition;
					vector.y = Mathf.Clamp(vector.y, lowerBound, upperBound);
					base.transform.localPosition = Vector3.Scale(vector, Vector3.up);
				}
				else
				{
					vector = base.transform.position;
					vector.y = hitInfo2.point.y + footToHead;
					base.transform.position = Vector3.Lerp(base.transform.position, vector, 0.9f * Time.deltaTime);
					vector = base.transform.localPosition;
					vector.y = Mathf.Clamp(vector.y, lowerBound, upperBound);
					base.transform.localPosition = Vector3.Scale(vector, Vector3.up);
				}
			}
		}
	}

	public void SetLean(float l)
	{
		lean = l;
	}

	public float GetLean()
	{
		return lean;
	}

	public void EquipEquipment(int id, bool equip)
	{
		// tools[id] is shown or hidden even when the animator is off; only the animator parameter
		// write is guarded.
		equipedEquipment = ((!equip) ? (-1) : id);
		tools[id].SetActive(equip);
		if (base.enabled && skeleton.isInitialized)
		{
			skeleton.SetInteger("equipment", equipedEquipment);
		}
	}

	public void StartGrapplingGunFire()
	{
		if (base.enabled)
		{
			skeleton.SetTrigger("useEquipment");
		}
	}

	public void FireGrapplingGun(Vector3 pos, Vector3 dir)
	{
		// The grappling gun is expected at tools index 7.
		tools[7].GetComponent<GrapplingGun>().NetFire(pos, dir);
	}

	public void SetGlow(float f)
	{
	}

	private void toggleIK(bool state)
	{
		if (state)
		{
			// Transition changes by tranSpeed per second in either direction; no clamp is applied
			// here.
			rFootController.transition += tranSpeed * Time.deltaTime;
			lFootController.transition += tranSpeed * Time.deltaTime;
		}
		else
		{
			rFootController.transition -= tranSpeed * Time.deltaTime;
			lFootController.transition -= tranSpeed * Time.deltaTime;
		}
	}

	public void setWalkingState(bool isWalking)
	{
		if (base.enabled && skeleton && skeleton.isInitialized)
		{
			skeleton.SetBool("isMoving", isWalking);
		}
	}

	public void rightHandGrip(bool state, int toolToGrip)
	{
		if (state)
		{
			// activeToolID is updated even when disabled, so later lookups such as BoardingAxe's
			// duel check still see the held tool.
			activeToolID = toolToGrip;
			if (base.enabled && skeleton.isInitialized)
			{
				skeleton.SetInteger("Grip", tools[toolToGrip].GetComponent<toolBase>().gripMode);
			}
		}
		else
		{
			activeToolID = -1;
			if (base.enabled && skeleton.isInitialized)
			{
				skeleton.SetInteger("Grip", -1);
			}
		}
		if (state)
		{
			// The previous tool is hidden before switching. The new one is shown only while
			// enabled, and Atk Type takes its toolID.
			if (activeTool != null)
			{
				activeTool.SetActive(false);
			}
			activeTool = tools[toolToGrip];
			if (base.enabled)
			{
				tools[toolToGrip].SetActive(true);
				if (skeleton.isInitialized)
				{
					skeleton.SetInteger("Atk Type", activeTool.GetComponent<toolBase>().toolID);
				}
			}
		}
		else
		{
			if (base.enabled && skeleton.isInitialized)
			{
				skeleton.SetInteger("Atk Type", -1);
			}
			// Releasing with no active tool stops after clearing the animator values.
			if (!(activeTool != null))
			{
				return;
			}
			GameObject[] array = tools;
			// Release hides every equipable tool, not just the active one.
			foreach (GameObject tool in array)
			{
				if (tool.GetComponent<toolBase>().equipable)
				{
					tool.SetActive(false);
				}
			}
			activeTool = null;
		}
	}

	public void HideTool()
	{
		// Unlike release, this keeps activeTool, so ShowTool can bring it back.
		GameObject[] array = tools;
		foreach (GameObject tool in array)
		{
			if (tool.GetComponent<toolBase>().equipable)
			{
				tool.SetActive(false);
			}
		}
	}

	public void ShowTool()
	{
		if (activeTool != null)
		{
			activeTool.SetActive(true);
		}
	}

	public void FireRevolver(Vector3 hp)
	{
		if (base.enabled)
		{
			skeleton.SetTrigger("Primary Attack");
			if (activeTool)
			{
				// The active tool must carry a Revolver component.
				activeTool.GetComponent<Revolver>().FireEffects(hp);
			}
		}
	}

	public void PrimaryAttack()
	{
		if (base.enabled)
		{
			skeleton.SetTrigger("Primary Attack");
		}
	}

	public void SecondaryAttack()
	{
		if (base.enabled)
		{
			skeleton.SetTrigger("Secondary Attack");
		}
	}

	public void LeftFootStep()
	{
		// A step sounds only if either foot was grounded on the last PlantFeet pass and the player
		// is within footstep range.
		if (base.enabled && (leftFootGrounded || rightFootGrounded) && pc.squareDistanceFromPlayer < maxFootStepRange)
		{
			leftFootAudio.Play();
		}
	}

	public void RightFootStep()
	{
		if (base.enabled && (leftFootGrounded || rightFootGrounded) && pc.squareDistanceFromPlayer < maxFootStepRange)
		{
			rightFootAudio.Play();
		}
	}
}
