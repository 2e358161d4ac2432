/*
 * Client-side senders for server commands on a NetworkBehaviour. Each CallCmd method first checks
 * that a client is active. When this instance is also the server, it runs the matching Cmd method
 * in place. Otherwise it serializes its arguments into a NetworkWriter and hands that writer to
 * SendCommandInternal. Every payload has the same prefix in the same order: two Int16 header
 * values, the method's kCmd constant packed as a uint, then this object's netId. The arguments
 * follow in a fixed order, which is the order the receiving side reads them back in. CmdPing is
 * sent on channel 1, and every other command here uses channel 0.
 */
using System;
using UnityEngine.Networking;
using Unity;
using UnityEngine;
using Object = System.Object;

public partial class commands : NetworkBehaviour
{
    /// <summary>
    /// Sends sail trim for part p of ship. After the usual prefix, the payload is the ship, the
    /// packed part index, then angle and fold as full-width floats.
    /// </summary>
    public void CallCmdSetSailTrim(UnityEngine.GameObject ship, ushort p, float angle, float fold)
    {
        // This check runs before the isServer test. On a process with no active client, such as a
        // dedicated server, even an isServer instance logs the error and returns here, without
        // running CmdSetSailTrim or sending anything.
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdSetSailTrim called on server.");
            return;
        }

        // On a host, which is both server and active client, the command runs synchronously inside
        // this call with the original argument objects. Serialization and the network are skipped,
        // and nothing below executes.
        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdSetSailTrim(ship, p, angle, fold);
            return;
        }
        // A fresh writer is made for every call, so no buffer contents carry over from one send to
        // the next.
        NetworkWriter writer = new NetworkWriter();
        // These two Int16 header values are written ahead of everything else, with the same values
        // in every method here. Anything inserted before or between them shifts every later field.
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        // The per-command constant tells the receiver which command this payload invokes. Using
        // another method's constant would route these bytes to that method's reader.
        writer.WritePackedUInt32((uint) commands.kCmdCmdSetSailTrim);
        // The netId of this GameObject's NetworkIdentity names the object the command should run
        // on. The NetworkIdentity component must be present, because GetComponent is looked up on
        // every send.
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        // The ushort widens to uint with no sign change, so p covers 0 to 65535. Packing keeps
        // small indices short: p = 7 fits in one byte, where a plain ushort takes two.
        writer.WritePackedUInt32((uint) p);
        // Angle is written before fold. Swapping these two lines would swap the values on arrival,
        // because both are bare floats with no tags.
        writer.Write(angle);
        writer.Write(fold);
        // Channel 0 is passed together with the command name. The writer is handed over as it
        // stands after the last field.
        base.SendCommandInternal(writer, 0, "CmdSetSailTrim");
    }

    /// <summary>
    /// Sets one turnable part p on ship to position tp.
    /// </summary>
    public void CallCmdSetTurnable(UnityEngine.GameObject ship, ushort p, Turnable.TurnablePosition tp)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdSetTurnable called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdSetTurnable(ship, p, tp);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdSetTurnable);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint) p);
        // TurnablePosition has no built-in writer overload, so a dedicated helper serializes it.
        // The receiving side has to decode it with the matching reader for the same layout.
        Unity.GeneratedNetworkCode._WriteTurnablePosition_Turnable(writer, tp);
        base.SendCommandInternal(writer, 0, "CmdSetTurnable");
    }

    /// <summary>
    /// This is the batch form of CallCmdSetTurnable. The whole TurnablePosition array for part p
    /// travels in one command instead of one command per element.
    /// </summary>
    public void CallCmdSetTurnableBatch(UnityEngine.GameObject ship, ushort p, Turnable.TurnablePosition[] tp)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdSetTurnableBatch called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdSetTurnableBatch(ship, p, tp);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdSetTurnableBatch);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint) p);
        // The array is serialized by its own helper, which is separate from the single-value
        // helper used in CallCmdSetTurnable.
        Unity.GeneratedNetworkCode._WriteArrayTurnablePosition_None(writer, tp);
        base.SendCommandInternal(writer, 0, "CmdSetTurnableBatch");
    }

    /// <summary>
    /// Asks for a ship rebuild and takes no arguments.
    /// </summary>
    public void CallCmdRequestShipRebuild()
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdRequestShipRebuild called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdRequestShipRebuild();
            return;
        }
        // With no arguments, the payload ends at the netId, so it is just the two header values,
        // the constant and the netId.
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdRequestShipRebuild);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        base.SendCommandInternal(writer, 0, "CmdRequestShipRebuild");
    }

    /// <summary>
    /// Reports teleporter use for part p of ship. The payload after netId is only the ship
    /// reference and the packed index.
    /// </summary>
    public void CallCmdSpookyTeleporterUsed(UnityEngine.GameObject ship, ushort p)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdSpookyTeleporterUsed called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdSpookyTeleporterUsed(ship, p);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdSpookyTeleporterUsed);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint) p);
        base.SendCommandInternal(writer, 0, "CmdSpookyTeleporterUsed");
    }

    /// <summary>
    /// Requests an early reload of part p on ship, using the same ship-then-index layout as
    /// CallCmdSpookyTeleporterUsed.
    /// </summary>
    public void CallCmdEarlyReloadOne(UnityEngine.GameObject ship, ushort p)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdEarlyReloadOne called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdEarlyReloadOne(ship, p);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdEarlyReloadOne);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint) p);
        base.SendCommandInternal(writer, 0, "CmdEarlyReloadOne");
    }

    /// <summary>
    /// Equips or unequips the tool with index tool, depending on equip.
    /// </summary>
    public void CallCmdEquipEquipment(int tool, bool equip)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdEquipEquipment called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdEquipEquipment(tool, equip);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdEquipEquipment);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        // Casting int to uint reinterprets the bits. A tool of 2 packs into one byte, while a tool
        // of -1 becomes 4294967295 and takes the largest packed form. The receiver gets -1 back
        // only if it casts the value to int again.
        writer.WritePackedUInt32((uint) tool);
        // The bool follows the tool index and is written with the writer's bool overload.
        writer.Write(equip);
        base.SendCommandInternal(writer, 0, "CmdEquipEquipment");
    }

    /// <summary>
    /// Fires the grappling equipment and carries no payload beyond the prefix.
    /// </summary>
    public void CallCmdFireGrappling()
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdFireGrappling called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdFireGrappling();
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdFireGrappling);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        base.SendCommandInternal(writer, 0, "CmdFireGrappling");
    }

    /// <summary>
    /// Sets the cell at x, y. Both coordinates go as packed uints, x first.
    /// </summary>
    public void CallCmdSetCell(int x, int y)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdSetCell called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdSetCell(x, y);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdSetCell);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        // Negative coordinates wrap. For example, x = -2 is sent as 4294967294, so only a signed
        // cast on the receiving side restores -2, and small non-negative values stay compact.
        writer.WritePackedUInt32((uint) x);
        writer.WritePackedUInt32((uint) y);
        base.SendCommandInternal(writer, 0, "CmdSetCell");
    }

    /// <summary>
    /// Launches the grappling hook from pos along dir.
    /// </summary>
    public void CallCmdLaunchHookGrappling(UnityEngine.Vector3 pos, UnityEngine.Vector3 dir)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdLaunchHookGrappling called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdLaunchHookGrappling(pos, dir);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdLaunchHookGrappling);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        // Each Vector3 is written with the writer's Vector3 overload, position before direction.
        // Reordering these lines would swap origin and direction on arrival.
        writer.Write(pos);
        writer.Write(dir);
        base.SendCommandInternal(writer, 0, "CmdLaunchHookGrappling");
    }

    /// <summary>
    /// Reports a grappling hit. Like CallCmdFireGrappling, it has no arguments.
    /// </summary>
    public void CallCmdGrapplingHit()
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdGrapplingHit called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdGrapplingHit();
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdGrapplingHit);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        base.SendCommandInternal(writer, 0, "CmdGrapplingHit");
    }

    /// <summary>
    /// Finishes smelting at part p of ship.
    /// </summary>
    public void CallCmdFinishSmelt(UnityEngine.GameObject ship, ushort p)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdFinishSmelt called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdFinishSmelt(ship, p);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdFinishSmelt);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint) p);
        base.SendCommandInternal(writer, 0, "CmdFinishSmelt");
    }

    /// <summary>
    /// Requests a parcel from the refinery at part p of ship.
    /// </summary>
    public void CallCmdRequestRefineryParcel(UnityEngine.GameObject ship, ushort p)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdRequestRefineryParcel called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdRequestRefineryParcel(ship, p);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdRequestRefineryParcel);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint) p);
        base.SendCommandInternal(writer, 0, "CmdRequestRefineryParcel");
    }

    /// <summary>
    /// Asks to add a parcel to the refinery at part p of ship. The wire layout is the same as
    /// CallCmdRequestRefineryParcel, and only the constant differs.
    /// </summary>
    public void CallCmdRequestAddRefineryParcel(UnityEngine.GameObject ship, ushort p)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdRequestAddRefineryParcel called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdRequestAddRefineryParcel(ship, p);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdRequestAddRefineryParcel);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint) p);
        base.SendCommandInternal(writer, 0, "CmdRequestAddRefineryParcel");
    }

    /// <summary>
    /// Sends a ping carrying the float t.
    /// </summary>
    public void CallCmdPing(float t)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdPing called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdPing(t);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdPing);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        // t is written at full float width, so the value the Cmd receives equals the one passed
        // in.
        writer.Write(t);
        // This is the only send here on channel 1. Every other method uses channel 0, so ping
        // traffic runs on a channel of its own.
        base.SendCommandInternal(writer, 1, "CmdPing");
    }

    /// <summary>
    /// Decrements the tool count for part p of ship.
    /// </summary>
    public void CallCmdDecrementToolCount(UnityEngine.GameObject ship, ushort p)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdDecrementToolCount called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdDecrementToolCount(ship, p);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdDecrementToolCount);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint) p);
        base.SendCommandInternal(writer, 0, "CmdDecrementToolCount");
    }

    /// <summary>
    /// Increments the tool count for part p of ship. It mirrors CallCmdDecrementToolCount, and only
    /// the command constant tells the two apart.
    /// </summary>
    public void CallCmdIncrementToolCount(UnityEngine.GameObject ship, ushort p)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdIncrementToolCount called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdIncrementToolCount(ship, p);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdIncrementToolCount);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint) p);
        base.SendCommandInternal(writer, 0, "CmdIncrementToolCount");
    }

    /// <summary>
    /// Decrements scrap on part p of ship by scrapAmt.
    /// </summary>
    public void CallCmdDecrementScrap(UnityEngine.GameObject ship, ushort p, float scrapAmt)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdDecrementScrap called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdDecrementScrap(ship, p, scrapAmt);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdDecrementScrap);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint) p);
        // The amount goes last as a raw float, so fractional amounts such as 0.5 arrive unchanged,
        // with no rounding from packing.
        writer.Write(scrapAmt);
        base.SendCommandInternal(writer, 0, "CmdDecrementScrap");
    }

    /// <summary>
    /// Sends the open or closed state s of the door at part p on ship.
    /// </summary>
    public void CallCmdSendDoorState(UnityEngine.GameObject ship, ushort p, bool s)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdSendDoorState called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdSendDoorState(ship, p, s);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdSendDoorState);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint) p);
        writer.Write(s);
        base.SendCommandInternal(writer, 0, "CmdSendDoorState");
    }

    /// <summary>
    /// Sends the on or off state s of the light at part p on ship. The layout matches
    /// CallCmdSendDoorState.
    /// </summary>
    public void CallCmdSendLightState(UnityEngine.GameObject ship, ushort p, bool s)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdSendLightState called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdSendLightState(ship, p, s);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdSendLightState);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint) p);
        writer.Write(s);
        base.SendCommandInternal(writer, 0, "CmdSendLightState");
    }

    /// <summary>
    /// Damages tree t at coordinates x, y.
    /// </summary>
    public void CallCmdDamageTree(int t, short x, short y)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdDamageTree called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdDamageTree(t, x, y);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdDamageTree);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.WritePackedUInt32((uint) t);
        // A short cast to uint sign-extends. For example, x = 12 stays 12 in one packed byte,
        // while x = -1 becomes 4294967295. The receiver has to narrow the value back to short to
        // recover -1.
        writer.WritePackedUInt32((uint) x);
        writer.WritePackedUInt32((uint) y);
        base.SendCommandInternal(writer, 0, "CmdDamageTree");
    }

    /// <summary>
    /// Moves parcel parcelId to position.
    /// </summary>
    public void CallCmdMoveParcel(int parcelId, UnityEngine.Vector3 position)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdMoveParcel called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdMoveParcel(parcelId, position);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdMoveParcel);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        // The parcel id is packed before the Vector3, so the receiver reads the int first and then
        // the three-component position.
        writer.WritePackedUInt32((uint) parcelId);
        writer.Write(position);
        base.SendCommandInternal(writer, 0, "CmdMoveParcel");
    }

    /// <summary>
    /// Reports a move for the parcel with id parcelId, carrying only that packed id.
    /// </summary>
    public void CallCmdMissingCargoMove(int parcelId)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdMissingCargoMove called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdMissingCargoMove(parcelId);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdMissingCargoMove);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.WritePackedUInt32((uint) parcelId);
        base.SendCommandInternal(writer, 0, "CmdMissingCargoMove");
    }

    /// <summary>
    /// Adds progress to objective in contractSlot for ship.
    /// </summary>
    public void CallCmdIncreaseContractProgress(int objective, int progress, int contractSlot, UnityEngine.GameObject ship)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdIncreaseContractProgress called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdIncreaseContractProgress(objective, progress, contractSlot, ship);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdIncreaseContractProgress);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        // The three ints go in the order objective, progress, contractSlot, and the ship goes
        // last. This is the reverse of the ship-first layout used by the part-index methods, so
        // the fields must not be read in that order.
        writer.WritePackedUInt32((uint) objective);
        writer.WritePackedUInt32((uint) progress);
        writer.WritePackedUInt32((uint) contractSlot);
        writer.Write(ship);
        base.SendCommandInternal(writer, 0, "CmdIncreaseContractProgress");
    }

    /// <summary>
    /// Sets contract progress outright, with the same field order and types as
    /// CallCmdIncreaseContractProgress.
    /// </summary>
    public void CallCmdSetContractProgress(int objective, int progress, int contractSlot, UnityEngine.GameObject ship)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdSetContractProgress called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdSetContractProgress(objective, progress, contractSlot, ship);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdSetContractProgress);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.WritePackedUInt32((uint) objective);
        writer.WritePackedUInt32((uint) progress);
        writer.WritePackedUInt32((uint) contractSlot);
        writer.Write(ship);
        base.SendCommandInternal(writer, 0, "CmdSetContractProgress");
    }

    /// <summary>
    /// Reports a hunt ship defeated for slot and objective.
    /// </summary>
    public void CallCmdHuntShipDefeated(int slot, int objective, UnityEngine.GameObject ship)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdHuntShipDefeated called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdHuntShipDefeated(slot, objective, ship);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdHuntShipDefeated);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        // Here slot precedes objective, the opposite order from the contract methods above, and
        // the ship again comes after the ints.
        writer.WritePackedUInt32((uint) slot);
        writer.WritePackedUInt32((uint) objective);
        writer.Write(ship);
        base.SendCommandInternal(writer, 0, "CmdHuntShipDefeated");
    }

    /// <summary>
    /// Requests a hunt spawn for slot and objective. It carries the same two ints as
    /// CallCmdHuntShipDefeated but no ship.
    /// </summary>
    public void CallCmdRequestHuntSpawn(int slot, int objective)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdRequestHuntSpawn called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdRequestHuntSpawn(slot, objective);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdRequestHuntSpawn);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.WritePackedUInt32((uint) slot);
        writer.WritePackedUInt32((uint) objective);
        base.SendCommandInternal(writer, 0, "CmdRequestHuntSpawn");
    }

    /// <summary>
    /// Adds parcel parcelId to the pad at part p of ship.
    /// </summary>
    public void CallCmdAddCargoToPad(UnityEngine.GameObject ship, ushort p, int parcelId)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdAddCargoToPad called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdAddCargoToPad(ship, p, parcelId);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdAddCargoToPad);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint) p);
        // The parcel id is packed after the part index, giving the layout ship, p, parcelId.
        writer.WritePackedUInt32((uint) parcelId);
        base.SendCommandInternal(writer, 0, "CmdAddCargoToPad");
    }

    /// <summary>
    /// Same payload layout as CallCmdAddCargoToPad, sent under its own command constant.
    /// </summary>
    public void CallCmdMissingCargoAddCargoToPad(UnityEngine.GameObject ship, ushort p, int parcelId)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdMissingCargoAddCargoToPad called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdMissingCargoAddCargoToPad(ship, p, parcelId);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdMissingCargoAddCargoToPad);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint) p);
        writer.WritePackedUInt32((uint) parcelId);
        base.SendCommandInternal(writer, 0, "CmdMissingCargoAddCargoToPad");
    }

    /// <summary>
    /// Destroys parcel parcelId on the pad at part p of ship, with the layout ship, p, parcelId.
    /// </summary>
    public void CallCmdDestroyParcelOnPad(UnityEngine.GameObject ship, ushort p, int parcelId)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdDestroyParcelOnPad called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdDestroyParcelOnPad(ship, p, parcelId);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdDestroyParcelOnPad);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint) p);
        writer.WritePackedUInt32((uint) parcelId);
        base.SendCommandInternal(writer, 0, "CmdDestroyParcelOnPad");
    }

    /// <summary>
    /// Destroys parcel parcelId and carries no ship or part.
    /// </summary>
    public void CallCmdDestroyParcel(int parcelId)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdDestroyParcel called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdDestroyParcel(parcelId);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdDestroyParcel);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.WritePackedUInt32((uint) parcelId);
        base.SendCommandInternal(writer, 0, "CmdDestroyParcel");
    }

    /// <summary>
    /// Extracts parcel parcelId at x, y with index.
    /// </summary>
    public void CallCmdExtractParcel(int parcelId, int x, int y, int index)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdExtractParcel called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdExtractParcel(parcelId, x, y, index);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdExtractParcel);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        // Four packed ints go in the order parcelId, x, y, index. Each negative value wraps to a
        // large uint, the same way as in CallCmdSetCell.
        writer.WritePackedUInt32((uint) parcelId);
        writer.WritePackedUInt32((uint) x);
        writer.WritePackedUInt32((uint) y);
        writer.WritePackedUInt32((uint) index);
        base.SendCommandInternal(writer, 0, "CmdExtractParcel");
    }

    /// <summary>
    /// Takes parcel parcelId from the pad at part p of ship, with the layout ship, p, parcelId.
    /// </summary>
    public void CallCmdTakeCargoFromPad(UnityEngine.GameObject ship, ushort p, int parcelId)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdTakeCargoFromPad called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdTakeCargoFromPad(ship, p, parcelId);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdTakeCargoFromPad);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint) p);
        writer.WritePackedUInt32((uint) parcelId);
        base.SendCommandInternal(writer, 0, "CmdTakeCargoFromPad");
    }

    /// <summary>
    /// Note the argument order: parcelId comes first, then ship and p. This differs from
    /// CallCmdTakeCargoFromPad.
    /// </summary>
    public void CallCmdMissingCargoTakenFromPad(int parcelId, UnityEngine.GameObject ship, ushort p)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdMissingCargoTakenFromPad called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdMissingCargoTakenFromPad(parcelId, ship, p);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdMissingCargoTakenFromPad);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        // The parcel id is written ahead of the ship here, matching this method's parameter order
        // rather than the pad methods' layout.
        writer.WritePackedUInt32((uint) parcelId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint) p);
        base.SendCommandInternal(writer, 0, "CmdMissingCargoTakenFromPad");
    }

    /// <summary>
    /// Requests a new parcel of cargoType at position.
    /// </summary>
    public void CallCmdRequestParcel(UnityEngine.Vector3 position, int cargoType)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdRequestParcel called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdRequestParcel(position, cargoType);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdRequestParcel);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        // The position Vector3 precedes the packed cargo type, which is the reverse of
        // CallCmdMoveParcel, where the int comes first.
        writer.Write(position);
        writer.WritePackedUInt32((uint) cargoType);
        base.SendCommandInternal(writer, 0, "CmdRequestParcel");
    }

    /// <summary>
    /// Requests a parcel of cargoType directly into the inventory. Only the packed cargo type
    /// follows the netId.
    /// </summary>
    public void CallCmdRequestParcelToInventory(int cargoType)
    {
        if (!NetworkClient.active)
        {
            UnityEngine.Debug.LogError((object) "Command function CmdRequestParcelToInventory called on server.");
            return;
        }

        if (base.isServer)
        {
          //  we are the server, just call the function directly
            CmdRequestParcelToInventory(cargoType);
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((Int16) 0);
        writer.Write((Int16)5);
        writer.WritePackedUInt32((uint) commands.kCmdCmdRequestParcelToInventory);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.WritePackedUInt32((uint) cargoType);
        base.SendCommandInternal(writer, 0, "CmdRequestParcelToInventory");
    }

}
