/*
 * Lets a player sit on a ship part. A mount is requested through a player command, applied on the
 * server by AttemptMountServer and on other machines by SyncMount, and both pick MountLocalPlayer
 * or MountRemotePlayer by whether the rider is the local player. The local rider is parented to
 * userAnchor and shown through turretBody and firstPersonBody, while remote riders are only
 * re-animated and pinned to bodyAnchor in each Update. Hands-free mode swaps those rigs and is
 * toggled with the dismount button. DismountUser undoes whichever path was taken and clears user
 * and userPC.
 */
using UnityEngine;
using UnityEngine.Networking;

public class Rideable : MonoBehaviour
{
	[SerializeField]
	public shipPart sp;

	[SerializeField]
	private bool allowHandsFree = true;

	[SerializeField]
	private bool networkManageDismount = true;

	[SerializeField]
	private int animationOverride = 2;

	[SerializeField]
	private bool controlPlayerPosition = true;

	[SerializeField]
	public Transform userAnchor, bodyAnchor;

	protected playercontrol userPC;

	protected GameObject user;

	/// <summary>
	/// Set on local mount and cleared at the end of the next local Update, so an activate press in
	/// that frame is not read as a dismount.
	/// </summary>
	private bool activationFrame;

	[SerializeField]
	private Transform leftFootTarget, rightFootTarget;

	[SerializeField]
	public Transform leftHandTarget, rightHandTarget;

	[SerializeField]
	public Activatable activatable;

	/// <summary>
	/// True while hands-free mode is on; DismountUser checks it to leave that mode before
	/// dismounting.
	/// </summary>
	protected bool handsFreeEnabled;

	[SerializeField]
	private bool automaticHandsFree;

	[SerializeField]
	private bool blockableDismount;

	[SerializeField]
	private BoxCollider dismountBox;

	[SerializeField]
	private Transform dismountPosition;

	protected virtual void Awake()
	{
		// SyncState is subscribed only when dismounting is networked, so otherwise no rider
		// entries are written to the sync message.
		if (networkManageDismount)
		{
			sp.syncState += SyncState;
		}
		// Callbacks that reach sp.sm are registered when sp raises initialize, not here.
		sp.initialize += RegisterCallbacks;
	}

	protected virtual void RegisterCallbacks()
	{
		sp.SubscribeDisable(PartDisabled);
		sp.sm.shipDestroyedCallback += ShipDestroyed;
	}

	private void PartDisabled()
	{
		// Only the local rider dismounts itself; with networkManageDismount the dismount is then
		// sent on through CmdDismountRideable.
		if (userPC && userPC.isLocalPlayer)
		{
			DismountUser();
		}
	}

	private void ShipDestroyed(shipManager sm)
	{
		if (userPC && userPC.isLocalPlayer)
		{
			DismountUser();
		}
	}

	private void SyncState(shipPart.BuildableSyncMessage syncMessage)
	{
		if (user)
		{
			// Records the rider's network id for this part, and a second, zero-valued entry is
			// added only while hands-free is on.
			syncMessage.AddEntry(sp.partNum, 36, user.GetComponent<NetworkIdentity>().netId.Value);
			if (handsFreeEnabled)
			{
				syncMessage.AddEntry(sp.partNum, 41, 0u);
			}
		}
	}

	protected virtual void Start()
	{
	}

	public void MountRequest()
	{
		// Requests are dropped while the local player has movementOverride set, which mounting
		// itself sets, so a mounted player cannot request a second mount.
		if (!playercontrol.localPC.movementOverride)
		{
			playercontrol.localPC.cmds.CmdMountRideable(sp.sm.gameObject, sp.partNum);
		}
	}

	public virtual void MountLocalPlayer()
	{
		// The local player becomes the rider and is parented to userAnchor; with
		// controlPlayerPosition it is uncrouched, zeroed in the anchor and given the camera's
		// forward as its look direction.
		playercontrol playercontrol = (userPC = playercontrol.localPC);
		user = userPC.gameObject;
		playercontrol.transform.parent = userAnchor;
		if (controlPlayerPosition)
		{
			userPC.Uncrouch();
			playercontrol.transform.localRotation = Quaternion.identity;
			playercontrol.transform.localPosition = Vector3.zero;
			playercontrol.lookDirection = (playercontrol.stabilizerT.forward = playercontrol.cam.transform.forward);
		}
		playercontrol.ridingEnabled = false;
		playercontrol.movementOverride = true;
		playercontrol.gameObject.layer = 17;
		playercontrol.ladderMode = false;
		activationFrame = true;
		userPC.brain.activePart = activatable.gameObject;
		playercontrol.activePlatform = null;
		if (playercontrol.turretBody)
		{
			playercontrol.turretBody.OverrideIKTargets(leftFootTarget, rightFootTarget, leftHandTarget, rightHandTarget);
			playercontrol.turretBody.gameObject.SetActive(true);
			playercontrol.turretBody.OverrideAnimation(animationOverride);
			playercontrol.turretBody.transform.parent = bodyAnchor;
			playercontrol.turretBody.transform.localPosition = Vector3.zero;
			playercontrol.turretBody.transform.localRotation = Quaternion.identity;
			playercontrol.firstPersonBody.gameObject.SetActive(false);
			playercontrol.turretBody.ToggleHeadShadowsOnly(shadowsOnly: true);
		}
		// The tag is cleared while ridden and set back to "active" by DismountUser.
		base.gameObject.tag = "Untagged";
		// With automaticHandsFree the method returns after EnableHandsFree, so the active tool is
		// not cleared and the arms are not hidden.
		if (automaticHandsFree)
		{
			EnableHandsFree();
			return;
		}
		playercontrol.inventory.setActiveTool(-1);
		playercontrol.fpam.a.SetBool("hideArms", value: true);
	}

	public void Deactivate()
	{
		DismountUser();
	}

	public virtual void MountRemotePlayer(playercontrol pc)
	{
		userPC = pc;
		user = userPC.gameObject;
		// Remote riders keep their own parent; the rig is only re-animated and moved to
		// bodyAnchor, and Update keeps copying bodyAnchor's pose.
		userPC.tpam.OverrideAnimation(animationOverride);
		userPC.tpam.OverrideIKTargets(leftFootTarget, rightFootTarget, leftHandTarget, rightHandTarget);
		userPC.transform.position = bodyAnchor.transform.position;
		userPC.transform.rotation = bodyAnchor.transform.rotation;
	}

	public virtual void DismountUser()
	{
		if (userPC)
		{
			if (userPC.isLocalPlayer)
			{
				if (handsFreeEnabled)
				{
					// Passing true leaves hands-free mode without sending the hands-free toggle
					// command.
					DisableHandsFree(true);
				}
				userPC.movementOverride = false;
				userPC.ridingEnabled = true;
				user.transform.parent = null;
				if (controlPlayerPosition)
				{
					// Only yaw is kept: angles of (10, 90, 5) become (0, 90, 0), so the player
					// stands upright after leaving the anchor.
					Vector3 eulerAngles = user.transform.eulerAngles;
					eulerAngles.x = 0f;
					eulerAngles.z = 0f;
					user.transform.eulerAngles = eulerAngles;
				}
				if (dismountPosition)
				{
					userPC.SnapToPosition(dismountPosition.position);
				}
				userPC.fpam.a.SetBool("hideArms", value: false);
				userPC.brain.activePart = null;
				if (userPC.turretBody)
				{
					userPC.turretBody.OverrideIKTargets(null, null, null, null);
					userPC.turretBody.gameObject.SetActive(false);
					userPC.turretBody.transform.parent = null;
					userPC.firstPersonBody.gameObject.SetActive(true);
					userPC.turretBody.ToggleHeadShadowsOnly(shadowsOnly: false);
				}
				// Without networkManageDismount no dismount command is sent from here.
				if (networkManageDismount)
				{
					userPC.cmds.CmdDismountRideable(sp.sm.gameObject, sp.partNum);
				}
				base.gameObject.tag = "active";
				userPC.ResetForces();
				// The part becomes the player's active platform again, and the position relative
				// to it is then recomputed.
				userPC.activePlatform = base.transform;
				userPC.GetPlatformRelativePosition();
			}
			else if (userPC)
			{
				if (handsFreeEnabled)
				{
					DisableHandsFree(true);
				}
				userPC.tpam.OverrideAnimation(0);
				userPC.tpam.OverrideIKTargets(null, null, null, null);
				// Remote riders are lifted 0.7133331 units along their own up axis and snapped
				// there through positionSync.
				Vector3 position = userPC.transform.position + userPC.transform.up * 0.7133331f;
				userPC.cmds.positionSync.SnapToPosition(position, userPC.transform.rotation);
				// The tool is shown again only when activeToolID is not -1.
				if (userPC.tpam.activeToolID != -1)
				{
					userPC.tpam.ShowTool();
				}
			}
			// Clearing both fields lets AttemptMountServer accept a new rider and stops Update
			// from moving this player.
			user = null;
			userPC = null;
		}
	}

	public virtual void EnableHandsFree()
	{
		// Locally the turret body is hidden and the first-person body is moved onto bodyAnchor at
		// 0.7 scale with all four targets; remote rigs instead drop the hand targets, skip IK and
		// show the tool.
		handsFreeEnabled = true;
		if (userPC.isLocalPlayer)
		{
			userPC.fpam.a.SetBool("hideArms", value: false);
			if (userPC.turretBody)
			{
				userPC.turretBody.gameObject.SetActive(false);
				userPC.turretBody.transform.parent = null;
				userPC.firstPersonBody.gameObject.SetActive(true);
				userPC.turretBody.ToggleHeadShadowsOnly(shadowsOnly: false);
				userPC.firstPersonBody.OverrideIKTargets(leftFootTarget, rightFootTarget, leftHandTarget, rightHandTarget);
				userPC.firstPersonBody.OverrideAnimation(animationOverride);
				userPC.firstPersonBody.transform.parent = bodyAnchor;
				userPC.firstPersonBody.transform.localPosition = Vector3.zero;
				userPC.firstPersonBody.transform.localRotation = Quaternion.identity;
				userPC.firstPersonBody.transform.localScale = Vector3.one * 0.7f;
				userPC.firstPersonBody.swivelTorso = true;
			}
			// Only the local rider sends the toggle; remote copies run the else branch.
			userPC.cmds.CmdToggleHandsFreeRideable(sp.sm.gameObject, sp.partNum, handsFree: true);
		}
		else
		{
			userPC.tpam.OverrideAnimation(3);
			userPC.hpModule.piloting = true;
			userPC.tpam.skipIK = true;
			userPC.tpam.OverrideIKTargets(leftFootTarget, rightFootTarget, null, null);
			userPC.tpam.swivelTorso = true;
			userPC.tpam.ShowTool();
		}
	}

	/// <summary>
	/// Mirrors EnableHandsFree; dismounting skips the toggle command locally and skips hiding the
	/// tool on remote rigs.
	/// </summary>
	public virtual void DisableHandsFree(bool dismounting = false)
	{
		handsFreeEnabled = false;
		if (userPC.isLocalPlayer)
		{
			userPC.fpam.a.SetBool("hideArms", value: true);
			userPC.camCon.UnZoom();
			if (userPC.turretBody)
			{
				userPC.turretBody.OverrideIKTargets(leftFootTarget, rightFootTarget, leftHandTarget, rightHandTarget);
				userPC.turretBody.gameObject.SetActive(true);
				userPC.turretBody.OverrideAnimation(animationOverride);
				userPC.turretBody.transform.parent = bodyAnchor;
				userPC.turretBody.transform.localPosition = Vector3.zero;
				userPC.turretBody.transform.localRotation = Quaternion.identity;
				userPC.firstPersonBody.gameObject.SetActive(false);
				userPC.turretBody.ToggleHeadShadowsOnly(shadowsOnly: true);
				userPC.firstPersonBody.OverrideIKTargets(null, null, null, null);
				userPC.firstPersonBody.OverrideAnimation(0);
				// The first-person body goes back under the player at (0, -0.71, 0) and 0.65
				// scale.
				userPC.firstPersonBody.transform.parent = userPC.transform;
				userPC.firstPersonBody.transform.localPosition = new Vector3(0f, -0.71f, 0f);
				userPC.firstPersonBody.transform.localRotation = Quaternion.identity;
				userPC.firstPersonBody.transform.localScale = Vector3.one * 0.65f;
				userPC.firstPersonBody.swivelTorso = false;
				userPC.camCon.UnZoom();
			}
			if (!dismounting)
			{
				userPC.cmds.CmdToggleHandsFreeRideable(sp.sm.gameObject, sp.partNum, handsFree: false);
			}
		}
		else
		{
			userPC.tpam.OverrideAnimation(animationOverride);
			userPC.hpModule.piloting = false;
			userPC.tpam.skipIK = false;
			userPC.tpam.OverrideIKTargets(leftFootTarget, rightFootTarget, leftHandTarget, rightHandTarget);
			userPC.tpam.swivelTorso = false;
			if (!dismounting)
			{
				userPC.tpam.HideTool();
			}
		}
	}

	protected virtual void Update()
	{
		if (userPC && userPC.isLocalPlayer)
		{
			// Input is read only when the cursor is hidden and a chat manager exists that is not
			// chatting.
			if (!Cursor.visible & (ChatManager.chatManager && !ChatManager.chatManager.chatting))
			{
				// & binds tighter than &&, so this needs activate pressed, not the mount frame and
				// networkManageDismount, and then either no pass target, the pass target being
				// this object, or hands-free off. In hands-free with passTarg on another object,
				// activate does not dismount.
				if (!activationFrame & UniversalInput.currentInput.GetButtonDown(UniversalControl.activate) & networkManageDismount && userPC.brain.passTarg == null | (userPC.brain.passTarg == base.gameObject) | !handsFreeEnabled)
				{
					// The box is tested in world space: its center is rotated and offset from the
					// box transform, and the half extents are size times lossyScale over two, so
					// size (2, 1, 2) at scale 1 gives (1, 0.5, 1).
					if (blockableDismount && Physics.CheckBox(dismountBox.transform.position + dismountBox.transform.rotation * dismountBox.center, Vector3.Scale(dismountBox.size, dismountBox.transform.lossyScale) / 2f, dismountBox.transform.rotation, 257))
					{
						CrosshairManager.crosshair.SetToolTip("Dismount Obstructed", 3f, forceShow: true);
					}
					else
					{
						DismountUser();
						// Returning skips the pinning below, since userPC is now null.
						return;
					}
				}
				if (allowHandsFree && UniversalInput.currentInput.GetButtonDown(UniversalControl.dismount))
				{
					if (handsFreeEnabled)
					{
						DisableHandsFree();
					}
					else
					{
						EnableHandsFree();
					}
				}
			}
			// Cleared every local frame, including frames where the cursor is visible or chat is
			// open.
			activationFrame = false;
		}
		if (userPC)
		{
			if (userPC.isLocalPlayer)
			{
				if (controlPlayerPosition)
				{
					// Resetting localPosition keeps the local rider at the origin of userAnchor.
					userPC.transform.localPosition = Vector3.zero;
				}
			}
			else
			{
				userPC.transform.position = bodyAnchor.position;
				userPC.transform.rotation = bodyAnchor.rotation;
			}
		}
	}

	public void AttemptMountServer(playercontrol pc, commands cmds)
	{
		// Mounts only when the seat is empty, and the RPC is sent after the server applies the
		// mount itself.
		if (!user)
		{
			if (cmds.isLocalPlayer)
			{
				MountLocalPlayer();
			}
			else
			{
				MountRemotePlayer(pc);
			}
			cmds.RpcMountRideable(sp.sm.gameObject, sp.partNum);
		}
	}

	public void SyncMount(playercontrol pc)
	{
		if (pc.isLocalPlayer)
		{
			MountLocalPlayer();
		}
		else
		{
			MountRemotePlayer(pc);
		}
	}

	public virtual void GetNote()
	{
	}

	private void Reset()
	{
		// Reset runs in the editor and fills sp from the same object.
		sp = GetComponent<shipPart>();
	}
}
