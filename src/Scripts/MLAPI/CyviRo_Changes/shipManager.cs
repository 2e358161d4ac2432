/*
 * Packs this ship's networked calls into byte messages for UnityEngine.Networking and unpacks them
 * again. The control-state command goes from client to server, and the RPCs go from server to
 * clients. Each Call* sender checks which side is active, writes a header, a packed call key and
 * the object's netId, then its arguments, and hands the writer to the base send routine on channel
 * 0. Each static InvokeRpc* reader runs on the receiving client. It reads the arguments back in
 * the order the matching sender wrote them and forwards them to the instance's Rpc* method.
 * Changing an argument's order or type on one side without the other corrupts every later field of
 * that message.
 */
using Unity;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Serialization;

public partial class shipManager : NetworkBehaviour
{
	/// <summary>
	/// Sends the pilot's steering, thrust and lift values plus four flags to the server. The
	/// client-only guard stops it from sending anything when no client is running.
	/// </summary>
	public void CallCmdSendControlState(float vTurn, float fThrust, float uLift, bool fp, bool fs, bool fa, bool ff)
	{
		// On a dedicated server there is no client connection, so the call is logged and dropped.
		if (!NetworkClient.active)
		{
			Debug.LogError((object)"Command function CmdSendControlState called on server.");
			return;
		}
		// A host is both client and server, so it runs CmdSendControlState in place and skips
		// serialization and the network round trip.
		if (base.isServer)
		{
			CmdSendControlState(vTurn, fThrust, uLift, fp, fs, fa, ff);
			return;
		}
		// The first two shorts form the message header, a zero followed by the message-type value.
		// Both must come before the call key so the receiver can parse the body.
		NetworkWriter networkWriter = new NetworkWriter();
		networkWriter.Write((short)0);
		networkWriter.Write((short)5);
		// The static key is packed as a uint and tells the server which command handler the rest
		// of the message belongs to.
		networkWriter.WritePackedUInt32((uint)kCmdCmdSendControlState);
		// The netId lets the receiver find this object's instance, so it must sit between the key
		// and the arguments.
		networkWriter.Write(GetComponent<NetworkIdentity>().netId);
		// The three floats are written raw and the four bools follow. The receiving side must read
		// them in this same order: turn, thrust, lift, then fp, fs, fa, ff.
		networkWriter.Write(vTurn);
		networkWriter.Write(fThrust);
		networkWriter.Write(uLift);
		networkWriter.Write(fp);
		networkWriter.Write(fs);
		networkWriter.Write(fa);
		networkWriter.Write(ff);
		// The command name is used for the library's logging and statistics. The 0 selects the
		// first configured channel.
		SendCommandInternal(networkWriter, 0, "CmdSendControlState");
	}

	/// <summary>
	/// Reads the bounty value and then the reason, each as a packed uint cast back to int. This
	/// mirrors CallRpcSetBounty, which writes b before reason, so swapping either side swaps the
	/// two values.
	/// </summary>
	protected static void InvokeRpcRpcSetBounty(NetworkBehaviour obj, NetworkReader reader)
	{
		// These readers act only on a running client. A server-only process logs the mistake and
		// leaves the reader unconsumed.
		if (!NetworkClient.active)
		{
			Debug.LogError((object)"RPC RpcSetBounty called on server.");
		}
		else
		{
			((shipManager)(object)obj).RpcSetBounty((int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32());
		}
	}

	/// <summary>
	/// The message carries no arguments beyond the header and netId, so nothing is read before
	/// RpcDestroyShip is called.
	/// </summary>
	protected static void InvokeRpcRpcDestroyShip(NetworkBehaviour obj, NetworkReader reader)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError((object)"RPC RpcDestroyShip called on server.");
		}
		else
		{
			((shipManager)(object)obj).RpcDestroyShip();
		}
	}

	/// <summary>
	/// The order value arrives as a packed uint. Casting back to int restores negative values
	/// written by CallRpcSetOrders.
	/// </summary>
	protected static void InvokeRpcRpcSetOrders(NetworkBehaviour obj, NetworkReader reader)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError((object)"RPC RpcSetOrders called on server.");
		}
		else
		{
			((shipManager)(object)obj).RpcSetOrders((int)reader.ReadPackedUInt32());
		}
	}

	/// <summary>
	/// Same payload shape as the set-orders reader, a single packed int, but it routes to
	/// RpcSyncOrders.
	/// </summary>
	protected static void InvokeRpcRpcSyncOrders(NetworkBehaviour obj, NetworkReader reader)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError((object)"RPC RpcSyncOrders called on server.");
		}
		else
		{
			((shipManager)(object)obj).RpcSyncOrders((int)reader.ReadPackedUInt32());
		}
	}

	/// <summary>
	/// A single packed int carries the aggression level from CallRpcSyncAgression.
	/// </summary>
	protected static void InvokeRpcRpcSyncAgression(NetworkBehaviour obj, NetworkReader reader)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError((object)"RPC RpcSyncAgression called on server.");
		}
		else
		{
			((shipManager)(object)obj).RpcSyncAgression((int)reader.ReadPackedUInt32());
		}
	}

	/// <summary>
	/// No payload. Arrival of the message alone triggers RpcMarkExtracted.
	/// </summary>
	protected static void InvokeRpcRpcMarkExtracted(NetworkBehaviour obj, NetworkReader reader)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError((object)"RPC RpcMarkExtracted called on server.");
		}
		else
		{
			((shipManager)(object)obj).RpcMarkExtracted();
		}
	}

	/// <summary>
	/// The ushort was widened to uint for packing and is narrowed back here. Values from 0 to 65535
	/// survive unchanged.
	/// </summary>
	protected static void InvokeRpcRpcAddAIGunner(NetworkBehaviour obj, NetworkReader reader)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError((object)"RPC RpcAddAIGunner called on server.");
		}
		else
		{
			((shipManager)(object)obj).RpcAddAIGunner((ushort)reader.ReadPackedUInt32());
		}
	}

	/// <summary>
	/// Same ushort round trip as the add-gunner reader, routed to removal instead.
	/// </summary>
	protected static void InvokeRpcRpcRemoveAIGunner(NetworkBehaviour obj, NetworkReader reader)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError((object)"RPC RpcRemoveAIGunner called on server.");
		}
		else
		{
			((shipManager)(object)obj).RpcRemoveAIGunner((ushort)reader.ReadPackedUInt32());
		}
	}

	/// <summary>
	/// The palette selection comes back as an int array through the shared array reader, paired
	/// with the array writer used by the sender.
	/// </summary>
	protected static void InvokeRpcRpcSyncColorPalette(NetworkBehaviour obj, NetworkReader reader)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError((object)"RPC RpcSyncColorPalette called on server.");
		}
		else
		{
			((shipManager)(object)obj).RpcSyncColorPalette(GeneratedNetworkCode._ReadArrayInt32_None(reader));
		}
	}

	/// <summary>
	/// No payload beyond the header and netId.
	/// </summary>
	protected static void InvokeRpcRpcRebuildComplete(NetworkBehaviour obj, NetworkReader reader)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError((object)"RPC RpcRebuildComplete called on server.");
		}
		else
		{
			((shipManager)(object)obj).RpcRebuildComplete();
		}
	}

	/// <summary>
	/// The part list is read as an int array, matching the array written in CallRpcRebuildShip.
	/// </summary>
	protected static void InvokeRpcRpcRebuildShip(NetworkBehaviour obj, NetworkReader reader)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError((object)"RPC RpcRebuildShip called on server.");
		}
		else
		{
			((shipManager)(object)obj).RpcRebuildShip(GeneratedNetworkCode._ReadArrayInt32_None(reader));
		}
	}

	/// <summary>
	/// Reads the damage multiplier (float), then the effect (packed int), then the HP multiplier
	/// (float), exactly as CallRpcBuff wrote them.
	/// </summary>
	protected static void InvokeRpcRpcBuff(NetworkBehaviour obj, NetworkReader reader)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError((object)"RPC RpcBuff called on server.");
		}
		else
		{
			((shipManager)(object)obj).RpcBuff((float)reader.ReadSingle(), (int)reader.ReadPackedUInt32(), (float)reader.ReadSingle());
		}
	}

	/// <summary>
	/// The two arrays must be read ids first, then cargo types, matching the sender's write order.
	/// The int16 reader is needed because the second array holds shorts.
	/// </summary>
	protected static void InvokeRpcRpcAddParcelBatchToCargo(NetworkBehaviour obj, NetworkReader reader)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError((object)"RPC RpcAddParcelBatchToCargo called on server.");
		}
		else
		{
			((shipManager)(object)obj).RpcAddParcelBatchToCargo(GeneratedNetworkCode._ReadArrayInt32_None(reader), GeneratedNetworkCode._ReadArrayInt16_None(reader));
		}
	}

	/// <summary>
	/// The first bool is visuallyUpdate and the second is destroyUnextractables, following the
	/// write order in CallRpcDestroyCargoOnShip.
	/// </summary>
	protected static void InvokeRpcRpcDestroyCargoOnShip(NetworkBehaviour obj, NetworkReader reader)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError((object)"RPC RpcDestroyCargoOnShip called on server.");
		}
		else
		{
			((shipManager)(object)obj).RpcDestroyCargoOnShip(reader.ReadBoolean(), reader.ReadBoolean());
		}
	}

	/// <summary>
	/// The seed travels as a packed uint and is cast back to int before RpcDamageShipForRescue
	/// receives it.
	/// </summary>
	protected static void InvokeRpcRpcDamageShipForRescue(NetworkBehaviour obj, NetworkReader reader)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError((object)"RPC RpcDamageShipForRescue called on server.");
		}
		else
		{
			((shipManager)(object)obj).RpcDamageShipForRescue((int)reader.ReadPackedUInt32());
		}
	}

	/// <summary>
	/// The repair amount comes as a single packed int.
	/// </summary>
	protected static void InvokeRpcRpcRepairShip(NetworkBehaviour obj, NetworkReader reader)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError((object)"RPC RpcRepairShip called on server.");
		}
		else
		{
			((shipManager)(object)obj).RpcRepairShip((int)reader.ReadPackedUInt32());
		}
	}

	/// <summary>
	/// The tool refill amount comes as a single packed int.
	/// </summary>
	protected static void InvokeRpcRpcRefillTools(NetworkBehaviour obj, NetworkReader reader)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError((object)"RPC RpcRefillTools called on server.");
		}
		else
		{
			((shipManager)(object)obj).RpcRefillTools((int)reader.ReadPackedUInt32());
		}
	}

	/// <summary>
	/// Unlike the tool refill, the scrap amount is a raw float, so it is read with ReadSingle
	/// rather than the packed reader.
	/// </summary>
	protected static void InvokeRpcRpcRefillScrap(NetworkBehaviour obj, NetworkReader reader)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError((object)"RPC RpcRefillScrap called on server.");
		}
		else
		{
			((shipManager)(object)obj).RpcRefillScrap((float)reader.ReadSingle());
		}
	}

	/// <summary>
	/// The weapon group index arrives as a packed int.
	/// </summary>
	protected static void InvokeRpcRpcRepairWave(NetworkBehaviour obj, NetworkReader reader)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError((object)"RPC RpcRepairWave called on server.");
		}
		else
		{
			((shipManager)(object)obj).RpcRepairWave((int)reader.ReadPackedUInt32());
		}
	}

	/// <summary>
	/// Reads the x and then the y cell coordinate. Swapping the reads would transpose the cell.
	/// </summary>
	protected static void InvokeRpcRpcCallToCell(NetworkBehaviour obj, NetworkReader reader)
	{
		if (!NetworkClient.active)
		{
			Debug.LogError((object)"RPC RpcCallToCell called on server.");
		}
		else
		{
			((shipManager)(object)obj).RpcCallToCell((int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32());
		}
	}

	/// <summary>
	/// Server-side sender for the bounty RPC. Clients calling it get a logged error and nothing is
	/// sent.
	/// </summary>
	public void CallRpcSetBounty(int b, int reason)
	{
		// Only the server may broadcast RPCs. A pure client returns here before building a writer.
		if (!NetworkServer.active)
		{
			Debug.LogError((object)"RPC Function RpcSetBounty called on client.");
			return;
		}
		NetworkWriter networkWriter = new NetworkWriter();
		// Same header as the command sender, but with a different message-type value so receivers
		// route it as an RPC.
		networkWriter.Write((short)0);
		networkWriter.Write((short)2);
		networkWriter.WritePackedUInt32((uint)kRpcRpcSetBounty);
		networkWriter.Write(GetComponent<NetworkIdentity>().netId);
		// Negative ints are sent as their uint bit pattern. For example, -1 becomes 4294967295,
		// takes the packed format's longest encoding, and is restored to -1 by the reader's int
		// cast.
		networkWriter.WritePackedUInt32((uint)b);
		networkWriter.WritePackedUInt32((uint)reason);
		SendRPCInternal(networkWriter, 0, "RpcSetBounty");
	}

	/// <summary>
	/// Only the header, key and netId are written, which is all the reader expects for a
	/// no-argument RPC.
	/// </summary>
	public void CallRpcDestroyShip()
	{
		if (!NetworkServer.active)
		{
			Debug.LogError((object)"RPC Function RpcDestroyShip called on client.");
			return;
		}
		NetworkWriter networkWriter = new NetworkWriter();
		networkWriter.Write((short)0);
		networkWriter.Write((short)2);
		networkWriter.WritePackedUInt32((uint)kRpcRpcDestroyShip);
		networkWriter.Write(GetComponent<NetworkIdentity>().netId);
		SendRPCInternal(networkWriter, 0, "RpcDestroyShip");
	}

	/// <summary>
	/// Writes one packed int, read back by InvokeRpcRpcSetOrders.
	/// </summary>
	public void CallRpcSetOrders(int order)
	{
		if (!NetworkServer.active)
		{
			Debug.LogError((object)"RPC Function RpcSetOrders called on client.");
			return;
		}
		NetworkWriter networkWriter = new NetworkWriter();
		networkWriter.Write((short)0);
		networkWriter.Write((short)2);
		networkWriter.WritePackedUInt32((uint)kRpcRpcSetOrders);
		networkWriter.Write(GetComponent<NetworkIdentity>().netId);
		networkWriter.WritePackedUInt32((uint)order);
		SendRPCInternal(networkWriter, 0, "RpcSetOrders");
	}

	/// <summary>
	/// Same layout as CallRpcSetOrders, but under the sync-orders key.
	/// </summary>
	public void CallRpcSyncOrders(int order)
	{
		if (!NetworkServer.active)
		{
			Debug.LogError((object)"RPC Function RpcSyncOrders called on client.");
			return;
		}
		NetworkWriter networkWriter = new NetworkWriter();
		networkWriter.Write((short)0);
		networkWriter.Write((short)2);
		networkWriter.WritePackedUInt32((uint)kRpcRpcSyncOrders);
		networkWriter.Write(GetComponent<NetworkIdentity>().netId);
		networkWriter.WritePackedUInt32((uint)order);
		SendRPCInternal(networkWriter, 0, "RpcSyncOrders");
	}

	/// <summary>
	/// Writes one packed int under the aggression key.
	/// </summary>
	public void CallRpcSyncAgression(int agression)
	{
		if (!NetworkServer.active)
		{
			Debug.LogError((object)"RPC Function RpcSyncAgression called on client.");
			return;
		}
		NetworkWriter networkWriter = new NetworkWriter();
		networkWriter.Write((short)0);
		networkWriter.Write((short)2);
		networkWriter.WritePackedUInt32((uint)kRpcRpcSyncAgression);
		networkWriter.Write(GetComponent<NetworkIdentity>().netId);
		networkWriter.WritePackedUInt32((uint)agression);
		SendRPCInternal(networkWriter, 0, "RpcSyncAgression");
	}

	/// <summary>
	/// No arguments follow the netId.
	/// </summary>
	public void CallRpcMarkExtracted()
	{
		if (!NetworkServer.active)
		{
			Debug.LogError((object)"RPC Function RpcMarkExtracted called on client.");
			return;
		}
		NetworkWriter networkWriter = new NetworkWriter();
		networkWriter.Write((short)0);
		networkWriter.Write((short)2);
		networkWriter.WritePackedUInt32((uint)kRpcRpcMarkExtracted);
		networkWriter.Write(GetComponent<NetworkIdentity>().netId);
		SendRPCInternal(networkWriter, 0, "RpcMarkExtracted");
	}

	/// <summary>
	/// Widening the ushort to uint is lossless, and the reader narrows it back to the original
	/// 0–65535 value.
	/// </summary>
	public void CallRpcAddAIGunner(ushort p)
	{
		if (!NetworkServer.active)
		{
			Debug.LogError((object)"RPC Function RpcAddAIGunner called on client.");
			return;
		}
		NetworkWriter networkWriter = new NetworkWriter();
		networkWriter.Write((short)0);
		networkWriter.Write((short)2);
		networkWriter.WritePackedUInt32((uint)kRpcRpcAddAIGunner);
		networkWriter.Write(GetComponent<NetworkIdentity>().netId);
		networkWriter.WritePackedUInt32((uint)p);
		SendRPCInternal(networkWriter, 0, "RpcAddAIGunner");
	}

	/// <summary>
	/// Same ushort encoding as the add-gunner sender.
	/// </summary>
	public void CallRpcRemoveAIGunner(ushort p)
	{
		if (!NetworkServer.active)
		{
			Debug.LogError((object)"RPC Function RpcRemoveAIGunner called on client.");
			return;
		}
		NetworkWriter networkWriter = new NetworkWriter();
		networkWriter.Write((short)0);
		networkWriter.Write((short)2);
		networkWriter.WritePackedUInt32((uint)kRpcRpcRemoveAIGunner);
		networkWriter.Write(GetComponent<NetworkIdentity>().netId);
		networkWriter.WritePackedUInt32((uint)p);
		SendRPCInternal(networkWriter, 0, "RpcRemoveAIGunner");
	}

	/// <summary>
	/// The selection array is written with the shared int32 array writer, paired with the matching
	/// reader on the client.
	/// </summary>
	public void CallRpcSyncColorPalette(int[] selection)
	{
		if (!NetworkServer.active)
		{
			Debug.LogError((object)"RPC Function RpcSyncColorPalette called on client.");
			return;
		}
		NetworkWriter networkWriter = new NetworkWriter();
		networkWriter.Write((short)0);
		networkWriter.Write((short)2);
		networkWriter.WritePackedUInt32((uint)kRpcRpcSyncColorPalette);
		networkWriter.Write(GetComponent<NetworkIdentity>().netId);
		GeneratedNetworkCode._WriteArrayInt32_None(networkWriter, selection);
		SendRPCInternal(networkWriter, 0, "RpcSyncColorPalette");
	}

	/// <summary>
	/// Header and netId only, with no arguments.
	/// </summary>
	public void CallRpcRebuildComplete()
	{
		if (!NetworkServer.active)
		{
			Debug.LogError((object)"RPC Function RpcRebuildComplete called on client.");
			return;
		}
		NetworkWriter networkWriter = new NetworkWriter();
		networkWriter.Write((short)0);
		networkWriter.Write((short)2);
		networkWriter.WritePackedUInt32((uint)kRpcRpcRebuildComplete);
		networkWriter.Write(GetComponent<NetworkIdentity>().netId);
		SendRPCInternal(networkWriter, 0, "RpcRebuildComplete");
	}

	/// <summary>
	/// The part list goes through the same int32 array writer as the palette.
	/// </summary>
	public void CallRpcRebuildShip(int[] parts)
	{
		if (!NetworkServer.active)
		{
			Debug.LogError((object)"RPC Function RpcRebuildShip called on client.");
			return;
		}
		NetworkWriter networkWriter = new NetworkWriter();
		networkWriter.Write((short)0);
		networkWriter.Write((short)2);
		networkWriter.WritePackedUInt32((uint)kRpcRpcRebuildShip);
		networkWriter.Write(GetComponent<NetworkIdentity>().netId);
		GeneratedNetworkCode._WriteArrayInt32_None(networkWriter, parts);
		SendRPCInternal(networkWriter, 0, "RpcRebuildShip");
	}

	/// <summary>
	/// The floats are written raw and the effect is packed between them. The reader depends on this
	/// float, int, float sequence.
	/// </summary>
	public void CallRpcBuff(float dmgMult, int effect, float hpMult)
	{
		if (!NetworkServer.active)
		{
			Debug.LogError((object)"RPC Function RpcBuff called on client.");
			return;
		}
		NetworkWriter networkWriter = new NetworkWriter();
		networkWriter.Write((short)0);
		networkWriter.Write((short)2);
		networkWriter.WritePackedUInt32((uint)kRpcRpcBuff);
		networkWriter.Write(GetComponent<NetworkIdentity>().netId);
		networkWriter.Write(dmgMult);
		networkWriter.WritePackedUInt32((uint)effect);
		networkWriter.Write(hpMult);
		SendRPCInternal(networkWriter, 0, "RpcBuff");
	}

	/// <summary>
	/// The ids array is written before cargoTypes, and each uses the writer for its element type.
	/// The two lengths are written independently, so nothing here checks that they match.
	/// </summary>
	public void CallRpcAddParcelBatchToCargo(int[] ids, short[] cargoTypes)
	{
		if (!NetworkServer.active)
		{
			Debug.LogError((object)"RPC Function RpcAddParcelBatchToCargo called on client.");
			return;
		}
		NetworkWriter networkWriter = new NetworkWriter();
		networkWriter.Write((short)0);
		networkWriter.Write((short)2);
		networkWriter.WritePackedUInt32((uint)kRpcRpcAddParcelBatchToCargo);
		networkWriter.Write(GetComponent<NetworkIdentity>().netId);
		GeneratedNetworkCode._WriteArrayInt32_None(networkWriter, ids);
		GeneratedNetworkCode._WriteArrayInt16_None(networkWriter, cargoTypes);
		SendRPCInternal(networkWriter, 0, "RpcAddParcelBatchToCargo");
	}

	/// <summary>
	/// Two single bools follow the netId in parameter order.
	/// </summary>
	public void CallRpcDestroyCargoOnShip(bool visuallyUpdate, bool destroyUnextractables)
	{
		if (!NetworkServer.active)
		{
			Debug.LogError((object)"RPC Function RpcDestroyCargoOnShip called on client.");
			return;
		}
		NetworkWriter networkWriter = new NetworkWriter();
		networkWriter.Write((short)0);
		networkWriter.Write((short)2);
		networkWriter.WritePackedUInt32((uint)kRpcRpcDestroyCargoOnShip);
		networkWriter.Write(GetComponent<NetworkIdentity>().netId);
		networkWriter.Write(visuallyUpdate);
		networkWriter.Write(destroyUnextractables);
		SendRPCInternal(networkWriter, 0, "RpcDestroyCargoOnShip");
	}

	/// <summary>
	/// Writes the seed as one packed int.
	/// </summary>
	public void CallRpcDamageShipForRescue(int seed)
	{
		if (!NetworkServer.active)
		{
			Debug.LogError((object)"RPC Function RpcDamageShipForRescue called on client.");
			return;
		}
		NetworkWriter networkWriter = new NetworkWriter();
		networkWriter.Write((short)0);
		networkWriter.Write((short)2);
		networkWriter.WritePackedUInt32((uint)kRpcRpcDamageShipForRescue);
		networkWriter.Write(GetComponent<NetworkIdentity>().netId);
		networkWriter.WritePackedUInt32((uint)seed);
		SendRPCInternal(networkWriter, 0, "RpcDamageShipForRescue");
	}

	/// <summary>
	/// Writes one packed int, the repair amount.
	/// </summary>
	public void CallRpcRepairShip(int amountToRepair)
	{
		if (!NetworkServer.active)
		{
			Debug.LogError((object)"RPC Function RpcRepairShip called on client.");
			return;
		}
		NetworkWriter networkWriter = new NetworkWriter();
		networkWriter.Write((short)0);
		networkWriter.Write((short)2);
		networkWriter.WritePackedUInt32((uint)kRpcRpcRepairShip);
		networkWriter.Write(GetComponent<NetworkIdentity>().netId);
		networkWriter.WritePackedUInt32((uint)amountToRepair);
		SendRPCInternal(networkWriter, 0, "RpcRepairShip");
	}

	/// <summary>
	/// Writes one packed int, the tool refill amount.
	/// </summary>
	public void CallRpcRefillTools(int amountToRefill)
	{
		if (!NetworkServer.active)
		{
			Debug.LogError((object)"RPC Function RpcRefillTools called on client.");
			return;
		}
		NetworkWriter networkWriter = new NetworkWriter();
		networkWriter.Write((short)0);
		networkWriter.Write((short)2);
		networkWriter.WritePackedUInt32((uint)kRpcRpcRefillTools);
		networkWriter.Write(GetComponent<NetworkIdentity>().netId);
		networkWriter.WritePackedUInt32((uint)amountToRefill);
		SendRPCInternal(networkWriter, 0, "RpcRefillTools");
	}

	/// <summary>
	/// Written as a raw float so fractional scrap amounts pass through unrounded.
	/// </summary>
	public void CallRpcRefillScrap(float amountToRefill)
	{
		if (!NetworkServer.active)
		{
			Debug.LogError((object)"RPC Function RpcRefillScrap called on client.");
			return;
		}
		NetworkWriter networkWriter = new NetworkWriter();
		networkWriter.Write((short)0);
		networkWriter.Write((short)2);
		networkWriter.WritePackedUInt32((uint)kRpcRpcRefillScrap);
		networkWriter.Write(GetComponent<NetworkIdentity>().netId);
		networkWriter.Write(amountToRefill);
		SendRPCInternal(networkWriter, 0, "RpcRefillScrap");
	}

	/// <summary>
	/// The weapon group index is sent as one packed int.
	/// </summary>
	public void CallRpcRepairWave(int weaponGroup)
	{
		if (!NetworkServer.active)
		{
			Debug.LogError((object)"RPC Function RpcRepairWave called on client.");
			return;
		}
		NetworkWriter networkWriter = new NetworkWriter();
		networkWriter.Write((short)0);
		networkWriter.Write((short)2);
		networkWriter.WritePackedUInt32((uint)kRpcRpcRepairWave);
		networkWriter.Write(GetComponent<NetworkIdentity>().netId);
		networkWriter.WritePackedUInt32((uint)weaponGroup);
		SendRPCInternal(networkWriter, 0, "RpcRepairWave");
	}

	/// <summary>
	/// x is written before y, and the reader relies on that order.
	/// </summary>
	public void CallRpcCallToCell(int x, int y)
	{
		if (!NetworkServer.active)
		{
			Debug.LogError((object)"RPC Function RpcCallToCell called on client.");
			return;
		}
		NetworkWriter networkWriter = new NetworkWriter();
		networkWriter.Write((short)0);
		networkWriter.Write((short)2);
		networkWriter.WritePackedUInt32((uint)kRpcRpcCallToCell);
		networkWriter.Write(GetComponent<NetworkIdentity>().netId);
		networkWriter.WritePackedUInt32((uint)x);
		networkWriter.WritePackedUInt32((uint)y);
		SendRPCInternal(networkWriter, 0, "RpcCallToCell");
	}

	/// <summary>
	/// A 0.05-second interval gives up to 20 state sends per second for this behaviour.
	/// </summary>
	public override float GetNetworkSendInterval()
	{
		return 0.05f;
	}
}
