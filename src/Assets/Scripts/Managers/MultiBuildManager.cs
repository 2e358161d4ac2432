/*
 * Runs a Steam peer-to-peer co-building session in the garage. Each peer sends its part
 * placements, shifts, dismantles and focus camera pose to every connected user, and applies the
 * same messages when it receives them. Every packet is one message-type byte followed by a
 * BinaryFormatter payload: CreateByteArray builds that layout, and each nested data class's
 * GetFromBytes reads it back through a formatter whose binder admits only those classes. Update
 * drains the Steam packet queue each frame and hands each packet to HandleIncomingPacket. A join
 * runs request, accept dialog, AcceptConnection, then ReceiveAcceptConnection on the joiner, and
 * AddUser and RemoveUser keep connectedUsers and the avatar array in step.
 */
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MultiBuildManager : MonoBehaviour
{
	[SerializeField]
	bool host;

	[SerializeField]
	focus foc;

	[SerializeField]
	garage g;

	[SerializeField]
	GameObject buildPlayerPrefab;

	CSteamID privateLobbyID;
	CSteamID buildLobbyID;

	[SerializeField]
	bool active;

	/// <summary>
	/// Backing field for connected. Set it only through the property so that host and the
	/// disconnect button stay in step with it.
	/// </summary>
	bool _connected;
	[SerializeField]
	GameObject disconnectButton;

	public bool connected
	{
		get
		{
			return _connected;
		}
		set
		{
			// Dropping the connection always clears host, so a later session starts out as a
			// non-host until AcceptConnection sets host again.
			_connected = value;
			if (!value)
			{
				host = false;
			}
			disconnectButton.SetActive(value);
		}
	}

	/// <summary>
	/// True when this peer hosts a live session, and also whenever there is no session at all,
	/// because a solo builder owns its own hangar.
	/// </summary>
	public bool isHosting
	{
		get
		{
			return (connected && host) || !connected;
		}
	}

	Callback<P2PSessionRequest_t> m_P2PSessionRequest;
	Callback<P2PSessionConnectFail_t> m_P2PSessionConnectFail;

	/// <summary>
	/// One avatar per remote user, matched by owner. AddUser and RemoveUser rebuild this array
	/// rather than resizing it in place.
	/// </summary>
	BuildPlayer[] buildplayers = new BuildPlayer[0];

	/// <summary>
	/// Remote peers that are in the session. Membership here decides which packet types
	/// HandleIncomingPacket accepts from a sender.
	/// </summary>
	HashSet<CSteamID> connectedUsers = new HashSet<CSteamID>();

	void RegisterCallbacks()
	{
		m_P2PSessionRequest = Callback<P2PSessionRequest_t>.Create(OnConnectionRequest);
		m_P2PSessionConnectFail = Callback<P2PSessionConnectFail_t>.Create(OnConnectFail);
	}

	void Start()
	{
		RegisterCallbacks();
		g = GetComponent<garage>();
		active = SteamManager.Initialized;
	}

	uint incomingPacketSize;
	byte[] incomingPacket;
	CSteamID incomingPacketSender;
	NetworkMessageType incomingMessage;

	void Update()
	{
		if(active)
		{
			while (SteamNetworking.IsP2PPacketAvailable(out incomingPacketSize))
			{ //keep taking packets from the queue until there are no more left
				// A fresh buffer is allocated for each packet. incomingPacket and
				// incomingPacketSender are the shared state that every Receive method reads.
				incomingPacket = new byte[(int)incomingPacketSize];
				SteamNetworking.ReadP2PPacket(incomingPacket, incomingPacketSize, out incomingPacketSize, out incomingPacketSender);
				HandleIncomingPacket();
			}
			// Runs after the queue is drained. It returns at once when not connected, so an active
			// peer with no session sends nothing.
			SendTransform();
		}
	}

	/// <summary>
	/// Routes one packet held in the incoming fields. Known users may send gameplay messages, and
	/// their handshake types are ignored. Unknown senders may only send the three handshake types,
	/// and anything else from them is dropped.
	/// </summary>
	public void HandleIncomingPacket()
	{
		// Byte 0 is always the NetworkMessageType written by CreateByteArray. The payload begins
		// at byte 1.
		incomingMessage = (NetworkMessageType)incomingPacket[0]; //check the network type
		if (connectedUsers.Contains(incomingPacketSender))
		{
			switch (incomingMessage)
			{
				case NetworkMessageType.connectionRequest:
				case NetworkMessageType.connectionAccept:
					break;
				default:
					switch (incomingMessage)
					{
						case NetworkMessageType.placePart:
							PlacePart(incomingPacket);
							break;
						case NetworkMessageType.sync:
							RecieveSync();
							break;
						case NetworkMessageType.shift:
							RecieveShift();
							break;
						case NetworkMessageType.weaponGroup:
						case NetworkMessageType.forcedConnectionRequest:
							break;
						case NetworkMessageType.disconnect:
							{
								DisconnectData data = DisconnectData.GetFromBytes(incomingPacket);
								// Disconnect sends disconnectAll as the sender's host flag. A host
								// leaving therefore ends the whole session here, while a non-host
								// leaving only removes that one user.
								if (data.disconnectAll)
								{
									Disconnect();
								}
								else
								{
									RemoveUser(incomingPacketSender);
								}
								RefreshLobbyList();
							}
							break;
						case NetworkMessageType.dismantle:
							g.dismantle(true, true);
							break;
						case NetworkMessageType.transform:
							ReceiveTransform();
							break;
					}
					break;
			}
		}
		else
		{
			switch (incomingMessage)
			{
				case NetworkMessageType.connectionRequest:
					if(!joiningDisabled)
						ReceiveConnectionRequest(incomingPacketSender);
					break;
				case NetworkMessageType.connectionAccept:
					// An accept is only honoured from the friend this peer asked to join, as
					// recorded by ChatManager. Accepts from anyone else are ignored.
					if (incomingPacketSender == ChatManager.chatManager.joinRequestData.m_steamIDFriend)
						ReceiveAcceptConnection();
					break;
				case NetworkMessageType.forcedConnectionRequest:
					ReceiveForcedConnectionRequest(incomingPacketSender);
					break;
			}
		}
	}

	TransformData td = new TransformData();
	/// <summary>
	/// Sends the focus camera pose to every user about ten times a second. The reused td object and
	/// transformBytes are overwritten on each send.
	/// </summary>
	void SendTransform()
	{
		if (!connected) return;

		transformTimer += Time.deltaTime;
		if(transformTimer > 1/(float)10)
		{
			// The threshold is subtracted instead of resetting the timer to zero, so the remainder
			// carries over. For example, a timer of 0.13 sends a packet and keeps 0.03.
			transformTimer = transformTimer - 1 / (float)10;
			td.x = foc.transform.position.x;
			td.y = foc.transform.position.y;
			td.z = foc.transform.position.z;
			td.rx = foc.transform.localEulerAngles.x;
			// ry and rz carry the forward vector's x and z, not Euler angles. ReceiveTransform
			// rebuilds a flat look direction from them, and rx holds the pitch.
			td.ry = foc.transform.forward.x;
			td.rz = foc.transform.forward.z;
			transformBytes = CreateByteArray(td, NetworkMessageType.transform);
			foreach (var c in connectedUsers)
			{
				SteamNetworking.SendP2PPacket(c, transformBytes, (uint)transformBytes.Length, EP2PSend.k_EP2PSendReliable);
			}
		}
	}

	byte[] transformBytes;
	float transformTimer;

	/// <summary>
	/// Limits deserialisation to the six packet classes. BindToType returns a listed type whose
	/// full name matches and throws SerializationException for any other name, which makes that
	/// packet's GetFromBytes throw.
	/// </summary>
	class PacketBinder : SerializationBinder
	{
		static readonly Type[] allowedTypes = new Type[]
		{
			typeof(TransformData),
			typeof(ShiftData),
			typeof(DisconnectData),
			typeof(SyncData),
			typeof(AcceptConnectionData),
			typeof(PartPlacementData)
		};

		public override Type BindToType(string assemblyName, string typeName)
		{
			foreach (Type t in allowedTypes)
			{
				if (t.FullName == typeName) return t;
			}
			throw new SerializationException("Unexpected packet type " + typeName);
		}
	}

	static BinaryFormatter CreatePacketFormatter()
	{
		BinaryFormatter binaryFormatter = new BinaryFormatter();
		binaryFormatter.Binder = new PacketBinder();
		return binaryFormatter;
	}

	[Serializable]
	public class TransformData
	{
		public float x;
		public float y;
		public float z;
		public float rx;
		public float ry;
		public float rz;
		public static TransformData GetFromBytes(byte[] bytes)
		{
			BinaryFormatter binaryFormatter = CreatePacketFormatter();
			// The stream starts at offset 1 so that the message-type byte is skipped. This matches
			// the layout written by CreateByteArray.
			Stream s = new MemoryStream(bytes, 1, bytes.Length - 1);
			return (TransformData)binaryFormatter.Deserialize(s);
		}
	}

	/// <summary>
	/// Ignores a duplicate id. Otherwise it spawns an avatar labelled with the friend's persona
	/// name and appends it by copying into an array one slot longer.
	/// </summary>
	void AddUser(CSteamID id)
	{
		if (connectedUsers.Contains(id)) return;
		connectedUsers.Add(id);

		BuildPlayer bp = Instantiate(buildPlayerPrefab).GetComponent<BuildPlayer>();
		bp.textMesh.text = SteamFriends.GetFriendPersonaName(id);
		bp.owner = id;
		BuildPlayer[] bps = new BuildPlayer[buildplayers.Length + 1];
		for(int i = 0; i < buildplayers.Length; i++)
		{
			bps[i] = buildplayers[i];
		}
		bps[buildplayers.Length] = bp;

		buildplayers = new BuildPlayer[bps.Length];
		for(int i = 0; i < bps.Length; i++)
		{
			buildplayers[i] = bps[i];
		}
	}

	/// <summary>
	/// Removes a user and their avatar, then compacts buildplayers. When the last user leaves, the
	/// session ends locally and part placement is unblocked.
	/// </summary>
	void RemoveUser(CSteamID id)
	{
		ChatManager.chatManager.AddMessage(SteamFriends.GetFriendPersonaName(id) + " disconnected.");

		connectedUsers.Remove(id);
		foreach(var bp in buildplayers)
		{
			if (bp && bp.owner == id)
			{
				// Destroy only takes effect at the end of the frame, so the object would still be
				// non-null below. The destroyed flag is what lets the filter drop it now.
				bp.destroyed = true;
				Destroy(bp.gameObject);
				break;
			}
		}

		List<BuildPlayer> newParticipantList = new List<BuildPlayer>();
		foreach(BuildPlayer b in buildplayers)
		{
			if(b != null && !b.destroyed)
			{
				newParticipantList.Add(b);
			}
		}

		buildplayers = new BuildPlayer[newParticipantList.Count];

		int c = 0;
		foreach(BuildPlayer b in newParticipantList)
		{
			buildplayers[c] = b;
			++c;
		}

		// Setting connected to false also clears host and hides the disconnect button through the
		// property setter.
		if(connectedUsers.Count < 1)
		{
			connected = false;
			foc.blockPlacement = false;
		}
	}

	void ReceiveTransform()
	{
		// Overwrites the shared td. The pose goes only to the avatar owned by the sender, and it
		// becomes a desired target rather than being set directly.
		td = TransformData.GetFromBytes(incomingPacket);

		foreach (BuildPlayer b in buildplayers)
		{
			if (b && b.owner == incomingPacketSender)
			{
				b.desiredPosition = new Vector3(td.x, td.y, td.z);
				Vector3 lookDir = new Vector3(td.ry, 0, td.rz);
				b.desiredEyeDirection = Quaternion.Euler(td.rx, 0, 0);
				b.desiredLookDirection = Quaternion.LookRotation(lookDir);
				break;
			}
		}
	}

	/// <summary>
	/// Applies a placePart packet. A non-negative partIndex places that part, carrying the sender's
	/// fromHost flag, and a negative one deletes the part at the given position and rotation.
	/// </summary>
	public void PlacePart(byte[] bytes)
	{
		BinaryFormatter binaryFormatter = CreatePacketFormatter();
		Stream s = new MemoryStream(bytes, 1, bytes.Length - 1);
		PartPlacementData data = (PartPlacementData)binaryFormatter.Deserialize(s);
		if (data.partIndex >= 0)
		{
			foc.PlacePart(data.partIndex, new Vector3(data.x, data.y, data.z), new Quaternion(data.rx, data.ry, data.rz, data.rw), data.fromHost);
		}
		else
		{
			//negative indices mark a removed part
			data.partIndex = -data.partIndex - 1;
			// The index was decoded above as -i-1. For example, -1 becomes 0 and -5 becomes 4, so
			// index 0 can still be sent as a removal.
			foc.DeletePart(data.x, data.y, data.z, new Quaternion(data.rx, data.ry, data.rz, data.rw), data.partIndex);
		}
	}

	[Serializable]
	public class ShiftData
	{
		public int direction;
		public int partIndex;
		public int x, y, z;
		public float rx, ry, rz, rw;
		public static ShiftData GetFromBytes(byte[] bytes)
		{
			BinaryFormatter binaryFormatter = CreatePacketFormatter();
			Stream s = new MemoryStream(bytes, 1, bytes.Length - 1);
			ShiftData data = (ShiftData)binaryFormatter.Deserialize(s);
			return data;
		}
		/// <summary>
		/// Without a base transform, partIndex is set to -1, which RecieveShift reads as a shift
		/// with no base part, and every coordinate is zeroed.
		/// </summary>
		public ShiftData(int p, Transform t, int d)
		{
			direction = d;
			if (t)
			{
				partIndex = p;
				x = Mathf.RoundToInt(t.position.x);
				y = Mathf.RoundToInt(t.position.y);
				z = Mathf.RoundToInt(t.position.z);
				rx = t.rotation.x;
				ry = t.rotation.y;
				rz = t.rotation.z;
				rw = t.rotation.w;

				// Moves the rounded position one step against the shift direction. For example,
				// position (3,2,5) with d = 5 (right) sends x = 2, and RecieveShift looks the part
				// up at exactly that cell.
				var offset = GetShiftDirection(d);
				x -= offset.x;
				y -= offset.y;
				z -= offset.z;
			}
			else
			{
				partIndex = -1;
				x = 0; y = 0; z = 0;
				rx = 0; ry = 0; rz = 0; rw = 0;
			}
		}
	}

	[Serializable]
	public class DisconnectData
	{
		public bool disconnectAll;
		public DisconnectData(bool dcAll)
		{
			disconnectAll = dcAll;
		}
		public static DisconnectData GetFromBytes(byte[] bytes)
		{
			BinaryFormatter binaryFormatter = CreatePacketFormatter();
			Stream s = new MemoryStream(bytes, 1, bytes.Length - 1);
			DisconnectData data = (DisconnectData)binaryFormatter.Deserialize(s);
			return data;
		}
	}

	[Serializable]
	public class SyncData
	{
		public bool beginning;
		public static SyncData GetFromBytes(byte[] bytes)
		{
			BinaryFormatter binaryFormatter = CreatePacketFormatter();
			Stream s = new MemoryStream(bytes, 1, bytes.Length - 1);
			SyncData data = (SyncData)binaryFormatter.Deserialize(s);
			return data;
		}
	}

	[SerializeField]
	GameObject acceptDialog;

	[SerializeField]
	Text acceptDialogText;

	CSteamID connectingUser;

	[SerializeField]
	Text lobbyListText;

	[Serializable]
	public class AcceptConnectionData
	{
		/// <summary>
		/// The sender's connected users as raw 64-bit Steam IDs. The list is built before the new
		/// user is added, so it never includes the joiner.
		/// </summary>
		public UInt64[] users;

		public static AcceptConnectionData GetFromBytes(byte[] bytes)
		{
			BinaryFormatter binaryFormatter = CreatePacketFormatter();
			Stream s = new MemoryStream(bytes, 1, bytes.Length - 1);
			AcceptConnectionData data = (AcceptConnectionData)binaryFormatter.Deserialize(s);
			return data;
		}
	}

	[Serializable]
	public class PartPlacementData
	{
		public int partIndex;
		public int x, y, z;
		public float rx, ry, rz, rw;
		public bool fromHost;

		public PartPlacementData(int p, Transform t, bool fromHost)
		{
			partIndex = p;
			this.fromHost = fromHost;
			if (t)
			{
				x = Mathf.RoundToInt(t.position.x);
				y = Mathf.RoundToInt(t.position.y);
				z = Mathf.RoundToInt(t.position.z);
				rx = t.rotation.x;
				ry = t.rotation.y;
				rz = t.rotation.z;
				rw = t.rotation.w;
			}
			else
			{
				x = 0; y = 0; z = 0;
				rx = 0; ry = 0; rz = 0; rw = 0;
			}
		}
	}

	void ReceiveConnectionRequest(CSteamID user)
	{
		// A request from a user already in the session is ignored. Otherwise the user is stored in
		// connectingUser until the dialog's answer calls AcceptConnection.
		if (connectedUsers.Contains(user)) return;
		connectingUser = user;
		ShowAcceptDialog(SteamFriends.GetFriendPersonaName(user));
	}

	/// <summary>
	/// Used for peers that a joiner learned about from an accept packet. It is accepted straight
	/// away with no dialog, and joiningDisabled is not checked.
	/// </summary>
	void ReceiveForcedConnectionRequest(CSteamID user)
	{
		if (connectedUsers.Contains(user)) return;
		connectingUser = user;
		AcceptConnection();
	}

	void ShowAcceptDialog(string username)
	{
		acceptDialogText.text = username + " wants to join you";
		acceptDialog.SetActive(true);
		// Opens the menus if they are closed and pins them open with forcedOpen until
		// CloseAcceptDialog releases them.
		if (!focus.menuTog) foc.MenusOn();
		foc.forcedOpen = true;
	}

	public void CloseAcceptDialog()
	{
		acceptDialog.SetActive(false);
		foc.forcedOpen = false;
	}

	bool joiningDisabled;

	public void DisableJoining()
	{
		joiningDisabled = true;
	}

	/// <summary>
	/// Accepts connectingUser. It sends them an accept packet listing the current users. If this
	/// peer hosts, it then streams its hangar, and finally it adds the user and marks the session
	/// connected.
	/// </summary>
	public void AcceptConnection()
	{

		AcceptConnectionData ad = new AcceptConnectionData();
		ad.users = new UInt64[connectedUsers.Count];

		int c = 0;
		foreach(var i in connectedUsers)
		{
			ad.users[c] = i.m_SteamID;
			++c;
		}

		// The first accepted user makes this peer the host. A non-host that is already in a
		// session accepts without posting a chat line.
		if (connectedUsers.Count == 0)
		{
			ChatManager.chatManager.AddMessage(SteamFriends.GetFriendPersonaName(connectingUser) + " connected, beginning host.");
			host = true;
		}
		else if (host)
		{
			ChatManager.chatManager.AddMessage(SteamFriends.GetFriendPersonaName(connectingUser) + " connected.");
		}

		byte[] bytes = CreateByteArray(ad, NetworkMessageType.connectionAccept);
		SteamNetworking.SendP2PPacket(connectingUser, bytes, (uint)bytes.Length, EP2PSend.k_EP2PSendReliable);
		// Only the host syncs its hangar to a newcomer. A non-host that accepted a forced request
		// sends the accept only.
		if (host)
		{
			StartHangarSync(connectingUser);
		}

		AddUser(connectingUser);
		RefreshLobbyList();

		connected = true;
	}

	void RecieveSync()
	{
		// A start-of-sync message clears the local hangar and blocks placement until the matching
		// end message arrives.
		bool begin = SyncData.GetFromBytes(incomingPacket).beginning;

		if (begin)
		{
			ChatManager.chatManager.AddMessage("Starting Sync");
			g.dismantle(true, true);
			foc.blockPlacement = true;
		}
		else
		{
			ChatManager.chatManager.AddMessage("Sync Complete");
			foc.blockPlacement = false;
		}
	}

	/// <summary>
	/// Sent only by a connected host. The packet is a single type byte with no payload, and
	/// receivers call dismantle directly.
	/// </summary>
	public void SendDismantle()
	{
		if (host && connected)
		{
			byte[] b = new byte[] { (byte)NetworkMessageType.dismantle };
			foreach (var d in connectedUsers)
			{
				SteamNetworking.SendP2PPacket(d, b, (uint)b.Length, EP2PSend.k_EP2PSendReliable);
			}
		}
	}

	/// <summary>
	/// A null basePart is sent as partIndex -1 with zeroed coordinates, meaning a shift with no
	/// base part.
	/// </summary>
	public void SendShift(int direction, cubeProps basePart)
	{
		ShiftData sd;
		if (basePart)
		{
			sd = new ShiftData(basePart.objID, basePart.transform, direction);
		}
		else
		{
			sd = new ShiftData(-1, null, direction);
		}
		byte[] b = CreateByteArray(sd, NetworkMessageType.shift);
		foreach (var d in connectedUsers)
		{
			SteamNetworking.SendP2PPacket(d, b, (uint)b.Length, EP2PSend.k_EP2PSendReliable);
		}
	}

	void RecieveShift()
	{
		ShiftData sent = ShiftData.GetFromBytes(incomingPacket);
		cubeProps basePart = null;

		// When a base part is given, it is found by matching objID at the sent cell, with a
		// rotation within 1 degree. If no part matches, the shift is skipped entirely.
		if(sent.partIndex > -1)
		{
			Quaternion rot = new Quaternion(sent.rx, sent.ry, sent.rz, sent.rw);
			foreach (var part in garage.garageObj.web.connectionWeb[sent.x, sent.y, sent.z])
			{
				if (part.part.objID == sent.partIndex && Quaternion.Angle(rot, part.part.transform.rotation) < 1f)
				{
					basePart = part.part;
					break;
				}
			}

			if (!basePart)
			{
				Debug.Log("could not find base part");
				return;
			}			
		}

		// A partIndex of -1 reaches this line with basePart still null.
		g.VectorShift(GetShiftDirection(sent.direction), basePart);
	}

	/// <summary>
	/// Maps direction codes 0 to 5 onto unit axes: 0 left, 1 down, 2 -z, 3 up, 4 +z, 5 right. Any
	/// other code falls back to left.
	/// </summary>
	static Vector3Int GetShiftDirection(int d)
	{
		switch(d)
		{
			case 0:
				return Vector3Int.left;
			case 1:
				return Vector3Int.down;
			case 2:
				return new Vector3Int(0, 0, -1);
			case 3:
				return Vector3Int.up;
			case 4:
				return new Vector3Int(0, 0, 1);
			case 5:
				return Vector3Int.right;
			default:
				return Vector3Int.left;
		}
	}

	/// <summary>
	/// Rebuilds the lobby text as one persona name per line from connectedUsers.
	/// </summary>
	void RefreshLobbyList()
	{
		lobbyListText.text = string.Empty;
		foreach(var i in connectedUsers)
		{
			lobbyListText.text += SteamFriends.GetFriendPersonaName(i) + "\n";
		}
	}

	/// <summary>
	/// Resends the whole hangar to every user at the fastest pace, with inverseSpeed 1.
	/// </summary>
	public void SyncAll()
	{
		foreach (var c in connectedUsers)
		{
			StartHangarSync(c, 1);
		}
	}

	/// <summary>
	/// Sends the sync-start packet immediately. HangarSync then streams the parts and sends the
	/// sync-end packet.
	/// </summary>
	void StartHangarSync(CSteamID target, int inverseSpeed = 2)
	{
		SyncData sd = new SyncData();
		sd.beginning = true;
		byte[] b = CreateByteArray(sd, NetworkMessageType.sync);
		SteamNetworking.SendP2PPacket(target, b, (uint)b.Length, EP2PSend.k_EP2PSendReliable);
		StartCoroutine(HangarSync(target, inverseSpeed));
	}

	/// <summary>
	/// Streams one placement packet per existing part to a single target and pauses a fixed step
	/// after every inverseSpeed parts. With the default of 2, 10 parts take 5 pauses, and with 1
	/// they take 10.
	/// </summary>
	IEnumerator HangarSync(CSteamID target, int inverseSpeed)
	{
		yield return new WaitForFixedUpdate();

		int i = 0;
		foc.blockPlacement = true;
		// The parts are copied into a new set first, so changes to partsThatExist while this
		// coroutine yields do not disturb the loop.
		HashSet<cubeProps> hs = new HashSet<cubeProps>(g.partsThatExist);
		foreach (var b in hs)
		{
			SendPlacementSolo(b.objID, b.transform, target);
			++i;
			if (i % inverseSpeed == 0)
			{
				yield return new WaitForFixedUpdate();
			}
		}

		// Placement is unblocked before the end packet goes out. The receiver's own block is
		// lifted when RecieveSync sees beginning set to false.
		foc.blockPlacement = false;

		SyncData sd = new SyncData();
		sd.beginning = false;
		byte[] bs = CreateByteArray(sd, NetworkMessageType.sync);
		SteamNetworking.SendP2PPacket(target, bs, (uint)bs.Length, EP2PSend.k_EP2PSendReliable);
	}

	/// <summary>
	/// Runs on the joiner when its chosen host accepts. It adds the host, then connects to every
	/// other listed peer it does not know yet.
	/// </summary>
	void ReceiveAcceptConnection()
	{
		ChatManager.chatManager.AddMessage("Connection accepted from " + SteamFriends.GetFriendPersonaName(incomingPacketSender));
		AcceptConnectionData r_ad = AcceptConnectionData.GetFromBytes(incomingPacket);

		AddUser(incomingPacketSender);

		foreach (var c in r_ad.users)
		{
			if (!connectedUsers.Contains(new CSteamID(c)))
			{
				// A bare forcedConnectionRequest byte makes that peer accept without a dialog. The
				// peer is added here straight away, without waiting for a reply.
				byte[] b = new byte[] { (byte)NetworkMessageType.forcedConnectionRequest };
				SteamNetworking.SendP2PPacket(new CSteamID(c), b, 1, EP2PSend.k_EP2PSendReliable);
				AddUser(new CSteamID(c));
			}
		}

		RefreshLobbyList();
		connected = true;
	}

	/// <summary>
	/// These values are written as byte 0 of every packet, so a number must keep its meaning on
	/// every peer.
	/// </summary>
	public enum NetworkMessageType
	{
		connectionRequest = 0,
		connectionAccept = 1,
		placePart = 2,
		sync = 3,
		shift = 4,
		weaponGroup = 5,
		dismantle = 6,
		disconnect = 7,
		forcedConnectionRequest = 8,
		transform = 9
	}

	/// <summary>
	/// Accepts every incoming Steam P2P session request and logs the call's result in chat. It also
	/// turns on packet polling in Update.
	/// </summary>
	public void OnConnectionRequest(P2PSessionRequest_t req)
	{
		ChatManager.chatManager.AddMessage("got connection request " + SteamNetworking.AcceptP2PSessionWithUser(req.m_steamIDRemote));
		active = true; //if this is true, accept connections overall
	}

	/// <summary>
	/// Closes each peer session and sends a disconnect packet that carries this peer's host flag,
	/// then ends the local session.
	/// </summary>
	public void Disconnect()
	{
		foreach (var c in connectedUsers)
		{
			SteamNetworking.CloseP2PSessionWithUser(c);
			byte[] b = CreateByteArray(new DisconnectData(host), NetworkMessageType.disconnect);
			SteamNetworking.SendP2PPacket(c, b, (uint)b.Length, EP2PSend.k_EP2PSendReliable);
		}
		connected = false;
		foc.blockPlacement = false;
		// RemoveUser removes entries from connectedUsers, so the ids are copied first to avoid
		// changing the set while it is being enumerated.
		HashSet<CSteamID> destroyIDs = new HashSet<CSteamID>();
		foreach(var i in connectedUsers) { destroyIDs.Add(i); }
		foreach(var i in destroyIDs) { RemoveUser(i); }
		RefreshLobbyList();
	}

	public void OpenInviteHUD()
	{
		SteamFriends.ActivateGameOverlayInviteDialog(ChatManager.chatManager.gameLobbyID);
	}

	public void OnPacketRecieved()
	{
		Debug.Log(incomingPacket.Length);
	}

	/// <summary>
	/// A failed Steam session is treated like that user disconnecting.
	/// </summary>
	public void OnConnectFail(P2PSessionConnectFail_t res)
	{
		RemoveUser(res.m_steamIDRemote);
		RefreshLobbyList();
	}

	/// <summary>
	/// Sends a placement to every user, stamped with this peer's host flag. SendPlacementSolo below
	/// does the same for one target only, as HangarSync needs.
	/// </summary>
	public void SendPlacement(int p, Transform t)
	{
		PartPlacementData ppd = new PartPlacementData(p, t, host);
		byte[] b = CreateByteArray(ppd, NetworkMessageType.placePart);
		foreach (var c in connectedUsers)
		{
			SteamNetworking.SendP2PPacket(c, b, (uint)b.Length, EP2PSend.k_EP2PSendReliable);
		}
	}

	public void SendPlacementSolo(int p, Transform t, CSteamID target)
	{
		PartPlacementData ppd = new PartPlacementData(p, t, host);
		byte[] b = CreateByteArray(ppd, NetworkMessageType.placePart);
		SteamNetworking.SendP2PPacket(target, b, (uint)b.Length, EP2PSend.k_EP2PSendReliable);
	}

	/// <summary>
	/// Leaving the scene while connected still tells the peers that this peer is gone.
	/// </summary>
	private void OnDestroy()
	{
		if (connected)
		{
			Disconnect();
		}
	}

	/// <summary>
	/// Builds the wire format: byte 0 is the message type and the BinaryFormatter output follows
	/// from byte 1. This uses a plain formatter, and only the read side applies PacketBinder.
	/// </summary>
	public static byte[] CreateByteArray(System.Object source, NetworkMessageType nmt)
	{
		byte[] bytes;
		BinaryFormatter binaryFormatter = new BinaryFormatter();
		using (var memoryStream = new MemoryStream())
		{
			binaryFormatter.Serialize(memoryStream, source);
			int c = 1;
			bytes = new byte[memoryStream.Length + 1];
			foreach (var b in memoryStream.ToArray())
			{
				bytes[c] = b;
				++c;
			}
		}
		bytes[0] = (byte)nmt;
		return bytes;
	}

}
