/*
 * Sends server commands from the client side of a networked object. Each public CallCmd method
 * takes one of three paths: it logs and drops the call when no client is running, runs the
 * matching Cmd handler directly when this instance is also the server, or otherwise packs its
 * arguments into a NetworkWriter and passes it to NetworkBehaviour.SendCommandInternal. The Cmd
 * handlers and the kCmdCmd identifier fields are declared elsewhere in the partial class. Each
 * writer must emit its fields in exactly the order the receiving side reads them, so any change to
 * a parameter list must be made on both sides.
 */
using UnityEngine;
using UnityEngine.Networking;

public partial class commands : NetworkBehaviour
{
    /// <summary>
    /// Sends one parcel id as a pickup request. The other senders in this class follow the same
    /// steps, so the notes on this method apply to each of them.
    /// </summary>
    public void CallCmdRequestParcelPickup(int parcelId)
    {
        // With no active client there is no client connection to send on, as on a dedicated
        // server. The call is then logged as an error and dropped, and the handler is not run.
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdRequestParcelPickup called on server.");
            return;
        }

        // When this instance is also the server, as on a host, the handler runs in this process
        // with the live arguments. Nothing is serialized or sent, and the method returns before
        // the writer is built.
        if (base.isServer)
        {
            CmdRequestParcelPickup(parcelId);
            return;
        }

        // Each call builds a new writer, so no buffer is shared between sends or carried over from
        // an earlier command.
        NetworkWriter networkWriter = new NetworkWriter();
        // Two 16-bit header values come first, ahead of the command identifier. The other senders
        // write the same two values in the same order.
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        // The value in kCmdCmdRequestParcelPickup tells the receiving side which handler to run.
        // It is written in packed form, so smaller values take fewer bytes.
        networkWriter.WritePackedUInt32((uint)kCmdCmdRequestParcelPickup);
        // The netId of this object's NetworkIdentity lets the receiver find the matching object to
        // run the command on. GetComponent runs again on every send.
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        // The int is cast to uint for packed writing. A parcel id of 42 arrives as 42, but -1 is
        // sent as 4294967295 and becomes -1 again only if the reading side casts it back to int.
        networkWriter.WritePackedUInt32((uint)parcelId);
        // The second argument is the transport channel index, 0 here as for most commands in this
        // class. The string is the command name passed along with the message.
        base.SendCommandInternal(networkWriter, 0, "CmdRequestParcelPickup");
    }

    /// <summary>
    /// Uses the same single parcel-id payload and the same channel as the pickup request. The two
    /// messages differ only in the identifier taken from kCmdCmdMissingCargoPickedup.
    /// </summary>
    public void CallCmdMissingCargoPickedup(int parcelId)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdMissingCargoPickedup called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdMissingCargoPickedup(parcelId);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdMissingCargoPickedup);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.WritePackedUInt32((uint)parcelId);
        base.SendCommandInternal(networkWriter, 0, "CmdMissingCargoPickedup");
    }

    /// <summary>
    /// The payload is the ship object, then the ushort p widened to uint for packed writing, then
    /// the bool state. The reader must take them in that order.
    /// </summary>
    public void CallCmdSendActiveState(GameObject ship, ushort p, bool state)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdSendActiveState called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdSendActiveState(ship, p, state);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdSendActiveState);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        // The GameObject overload writes a network reference to the object rather than its
        // contents, so the receiving side has to resolve it to its own instance.
        networkWriter.Write(ship);
        networkWriter.WritePackedUInt32(p);
        networkWriter.Write(state);
        base.SendCommandInternal(networkWriter, 0, "CmdSendActiveState");
    }

    /// <summary>
    /// Uses the same ship, p and state layout as CmdSendActiveState. Only the identifier in
    /// kCmdCmdSpoolLeft separates it from the other two senders that share this layout.
    /// </summary>
    public void CallCmdSpoolLeft(GameObject ship, ushort p, bool state)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdSpoolLeft called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdSpoolLeft(ship, p, state);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdSpoolLeft);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        networkWriter.WritePackedUInt32(p);
        networkWriter.Write(state);
        base.SendCommandInternal(networkWriter, 0, "CmdSpoolLeft");
    }

    /// <summary>
    /// Mirrors CallCmdSpoolLeft field for field and differs only in its identifier and command
    /// name.
    /// </summary>
    public void CallCmdSpoolRight(GameObject ship, ushort p, bool state)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdSpoolRight called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdSpoolRight(ship, p, state);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdSpoolRight);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        networkWriter.WritePackedUInt32(p);
        networkWriter.Write(state);
        base.SendCommandInternal(networkWriter, 0, "CmdSpoolRight");
    }

    /// <summary>
    /// Sends only the ship and p, with no trailing flag, under its own identifier.
    /// </summary>
    public void CallCmdTurretMountRequest(GameObject ship, ushort p)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdTurretMountRequest called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdTurretMountRequest(ship, p);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdTurretMountRequest);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        networkWriter.WritePackedUInt32(p);
        base.SendCommandInternal(networkWriter, 0, "CmdTurretMountRequest");
    }

    /// <summary>
    /// Appends the player object after p, so the receiver reads ship, p and player in that order.
    /// </summary>
    public void CallCmdTurretDismount(GameObject ship, ushort p, GameObject player)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdTurretDismount called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdTurretDismount(ship, p, player);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdTurretDismount);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        networkWriter.WritePackedUInt32(p);
        // The player is written with the same GameObject overload as ship, so it also travels as a
        // network reference.
        networkWriter.Write(player);
        base.SendCommandInternal(networkWriter, 0, "CmdTurretDismount");
    }

    /// <summary>
    /// Uses the same two-field layout as the turret mount request, with its own identifier.
    /// </summary>
    public void CallCmdMountRideable(GameObject ship, ushort p)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdMountRideable called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdMountRideable(ship, p);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdMountRideable);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        networkWriter.WritePackedUInt32(p);
        base.SendCommandInternal(networkWriter, 0, "CmdMountRideable");
    }

    /// <summary>
    /// The handsFree flag is written last, after ship and p.
    /// </summary>
    public void CallCmdToggleHandsFreeRideable(GameObject ship, ushort p, bool handsFree)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdToggleHandsFreeRideable called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdToggleHandsFreeRideable(ship, p, handsFree);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdToggleHandsFreeRideable);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        networkWriter.WritePackedUInt32(p);
        networkWriter.Write(handsFree);
        base.SendCommandInternal(networkWriter, 0, "CmdToggleHandsFreeRideable");
    }

    /// <summary>
    /// Sends ship and p, the same payload as CallCmdMountRideable, so only the identifier tells
    /// mount and dismount apart.
    /// </summary>
    public void CallCmdDismountRideable(GameObject ship, ushort p)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdDismountRideable called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdDismountRideable(ship, p);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdDismountRideable);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        networkWriter.WritePackedUInt32(p);
        base.SendCommandInternal(networkWriter, 0, "CmdDismountRideable");
    }

    /// <summary>
    /// Writes two ship-and-number pairs, dockShip with pd first and then vehicleShip with pv.
    /// Reordering the pairs on one side only would swap the roles on the receiving side.
    /// </summary>
    public void CallCmdDockSubVehicle(GameObject dockShip, ushort pd, GameObject vehicleShip, ushort pv)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdDockSubVehicle called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdDockSubVehicle(dockShip, pd, vehicleShip, pv);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdDockSubVehicle);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(dockShip);
        networkWriter.WritePackedUInt32(pd);
        networkWriter.Write(vehicleShip);
        networkWriter.WritePackedUInt32(pv);
        base.SendCommandInternal(networkWriter, 0, "CmdDockSubVehicle");
    }

    /// <summary>
    /// Instead of single fields, the whole position message struct is serialized by a generated
    /// writer.
    /// </summary>
    public void CallCmdSendSubVehiclePosition(SubVehicle.SubVehiclePositionMessage svpm)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdSendSubVehiclePosition called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdSendSubVehiclePosition(svpm);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdSendSubVehiclePosition);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        // The generated writer decides which fields of SubVehiclePositionMessage go on the wire,
        // so a change to that struct changes what is sent here.
        global::Unity.GeneratedNetworkCode._WriteSubVehiclePositionMessage_SubVehicle(networkWriter, svpm);
        // Uses channel 2, which this class also uses for turret rotation, whereas most commands
        // use channel 0.
        base.SendCommandInternal(networkWriter, 2, "CmdSendSubVehiclePosition");
    }

    /// <summary>
    /// Sends ship and p under the turnable mount identifier.
    /// </summary>
    public void CallCmdMountTurnable(GameObject ship, ushort p)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdMountTurnable called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdMountTurnable(ship, p);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdMountTurnable);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        networkWriter.WritePackedUInt32(p);
        base.SendCommandInternal(networkWriter, 0, "CmdMountTurnable");
    }

    /// <summary>
    /// Uses the same layout as CallCmdMountTurnable and differs only in its identifier.
    /// </summary>
    public void CallCmdDismountTurnable(GameObject ship, ushort p)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdDismountTurnable called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdDismountTurnable(ship, p);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdDismountTurnable);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        networkWriter.WritePackedUInt32(p);
        base.SendCommandInternal(networkWriter, 0, "CmdDismountTurnable");
    }

    /// <summary>
    /// Sends a single GameObject and no ushort, unlike the ship-and-p activation commands that
    /// follow.
    /// </summary>
    public void CallCmdActivateNetworkPart(GameObject part)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdActivateNetworkPart called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdActivateNetworkPart(part);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdActivateNetworkPart);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(part);
        base.SendCommandInternal(networkWriter, 0, "CmdActivateNetworkPart");
    }

    /// <summary>
    /// Sends ship and p.
    /// </summary>
    public void CallCmdActivate(GameObject ship, ushort p)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdActivate called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdActivate(ship, p);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdActivate);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        networkWriter.WritePackedUInt32(p);
        base.SendCommandInternal(networkWriter, 0, "CmdActivate");
    }

    /// <summary>
    /// Has the same payload as CallCmdActivate, so the receiver separates the two only by
    /// kCmdCmdActivateFromClient.
    /// </summary>
    public void CallCmdActivateFromClient(GameObject ship, ushort p)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdActivateFromClient called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdActivateFromClient(ship, p);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdActivateFromClient);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        networkWriter.WritePackedUInt32(p);
        base.SendCommandInternal(networkWriter, 0, "CmdActivateFromClient");
    }

    /// <summary>
    /// Sends ship and p under the gyro identifier.
    /// </summary>
    public void CallCmdActivateGyro(GameObject ship, ushort p)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdActivateGyro called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdActivateGyro(ship, p);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdActivateGyro);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        networkWriter.WritePackedUInt32(p);
        base.SendCommandInternal(networkWriter, 0, "CmdActivateGyro");
    }

    /// <summary>
    /// Uses the same ship-and-p layout as the turret mount request, under the wheel identifier.
    /// </summary>
    public void CallCmdWheelMountRequest(GameObject ship, ushort p)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdWheelMountRequest called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdWheelMountRequest(ship, p);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdWheelMountRequest);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        networkWriter.WritePackedUInt32(p);
        base.SendCommandInternal(networkWriter, 0, "CmdWheelMountRequest");
    }

    /// <summary>
    /// Matches CallCmdTurretDismount field for field, with the player object written last.
    /// </summary>
    public void CallCmdWheelDismount(GameObject ship, ushort p, GameObject player)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdWheelDismount called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdWheelDismount(ship, p, player);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdWheelDismount);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        networkWriter.WritePackedUInt32(p);
        networkWriter.Write(player);
        base.SendCommandInternal(networkWriter, 0, "CmdWheelDismount");
    }

    /// <summary>
    /// Sends ship and pnum, with pnum widened to uint for packed writing.
    /// </summary>
    public void CallCmdEndMagDriveCharge(GameObject ship, ushort pnum)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdEndMagDriveCharge called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdEndMagDriveCharge(ship, pnum);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdEndMagDriveCharge);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        networkWriter.WritePackedUInt32(pnum);
        base.SendCommandInternal(networkWriter, 0, "CmdEndMagDriveCharge");
    }

    /// <summary>
    /// Uses the same payload as CallCmdEndMagDriveCharge and differs only in its identifier.
    /// </summary>
    public void CallCmdStartMagDriveDischarge(GameObject ship, ushort pnum)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdStartMagDriveDischarge called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdStartMagDriveDischarge(ship, pnum);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdStartMagDriveDischarge);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        networkWriter.WritePackedUInt32(pnum);
        base.SendCommandInternal(networkWriter, 0, "CmdStartMagDriveDischarge");
    }

    /// <summary>
    /// Adds a Vector3 after pnum. The vector is sent exactly as passed and is not normalized or
    /// checked in this method.
    /// </summary>
    public void CallCmdStartMagDriveCharge(GameObject ship, ushort pnum, Vector3 direction)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdStartMagDriveCharge called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdStartMagDriveCharge(ship, pnum, direction);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdStartMagDriveCharge);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        networkWriter.WritePackedUInt32(pnum);
        networkWriter.Write(direction);
        base.SendCommandInternal(networkWriter, 0, "CmdStartMagDriveCharge");
    }

    /// <summary>
    /// Takes no arguments, so the message holds only the header, the identifier and the netId.
    /// </summary>
    public void CallCmdRequestMatchTimeUpdate()
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdRequestMatchTimeUpdate called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdRequestMatchTimeUpdate();
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdRequestMatchTimeUpdate);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        base.SendCommandInternal(networkWriter, 0, "CmdRequestMatchTimeUpdate");
    }

    /// <summary>
    /// Serializes the damage message struct with a generated writer.
    /// </summary>
    public void CallCmdDamageStandalonePart(shipPart.DamageMessage dm)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdDamageStandalonePart called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdDamageStandalonePart(dm);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdDamageStandalonePart);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        global::Unity.GeneratedNetworkCode._WriteDamageMessage_shipPart(networkWriter, dm);
        base.SendCommandInternal(networkWriter, 0, "CmdDamageStandalonePart");
    }

    /// <summary>
    /// Writes the same DamageMessage payload as CallCmdDamageStandalonePart. Only the identifier
    /// decides which handler runs.
    /// </summary>
    public void CallCmdDamageStandalonePartNoGrief(shipPart.DamageMessage dm)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdDamageStandalonePartNoGrief called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdDamageStandalonePartNoGrief(dm);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdDamageStandalonePartNoGrief);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        global::Unity.GeneratedNetworkCode._WriteDamageMessage_shipPart(networkWriter, dm);
        base.SendCommandInternal(networkWriter, 0, "CmdDamageStandalonePartNoGrief");
    }

    /// <summary>
    /// The payload is the ship, then the targets array through a generated array writer, then
    /// damage and pen as packed values.
    /// </summary>
    public void CallCmdDamageManyParts(GameObject ship, int[] targets, int damage, int pen)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdDamageManyParts called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdDamageManyParts(ship, targets, damage, pen);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdDamageManyParts);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        global::Unity.GeneratedNetworkCode._WriteArrayInt32_None(networkWriter, targets);
        // damage and pen are cast from int to uint. A damage of 25 arrives as 25, but -5 is sent
        // as 4294967291 unless the reading side casts it back to int.
        networkWriter.WritePackedUInt32((uint)damage);
        networkWriter.WritePackedUInt32((uint)pen);
        base.SendCommandInternal(networkWriter, 0, "CmdDamageManyParts");
    }

    /// <summary>
    /// Writes the same ship and targets array as CallCmdDamageManyParts, but follows them with
    /// pShip and p instead of damage and pen.
    /// </summary>
    public void CallCmdDamageManyPartsWithProjectile(GameObject ship, int[] targets, GameObject pShip, ushort p)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdDamageManyPartsWithProjectile called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdDamageManyPartsWithProjectile(ship, targets, pShip, p);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdDamageManyPartsWithProjectile);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        global::Unity.GeneratedNetworkCode._WriteArrayInt32_None(networkWriter, targets);
        networkWriter.Write(pShip);
        networkWriter.WritePackedUInt32(p);
        base.SendCommandInternal(networkWriter, 0, "CmdDamageManyPartsWithProjectile");
    }

    /// <summary>
    /// Sends only the ship object.
    /// </summary>
    public void CallCmdRequestShipRepairs(GameObject ship)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdRequestShipRepairs called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdRequestShipRepairs(ship);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdRequestShipRepairs);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        base.SendCommandInternal(networkWriter, 0, "CmdRequestShipRepairs");
    }

    /// <summary>
    /// Sends only the ship object, the same layout as the repair request.
    /// </summary>
    public void CallCmdRequestShipDestruction(GameObject ship)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdRequestShipDestruction called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdRequestShipDestruction(ship);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdRequestShipDestruction);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        base.SendCommandInternal(networkWriter, 0, "CmdRequestShipDestruction");
    }

    /// <summary>
    /// Sends only the ship object under its own identifier.
    /// </summary>
    public void CallCmdRequestToolRefill(GameObject ship)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdRequestToolRefill called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdRequestToolRefill(ship);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdRequestToolRefill);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        base.SendCommandInternal(networkWriter, 0, "CmdRequestToolRefill");
    }

    /// <summary>
    /// Sends only the ship object.
    /// </summary>
    public void CallCmdRequestScrapRefill(GameObject ship)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdRequestScrapRefill called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdRequestScrapRefill(ship);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdRequestScrapRefill);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        base.SendCommandInternal(networkWriter, 0, "CmdRequestScrapRefill");
    }

    /// <summary>
    /// The payload is ship, p, target and subTarget, and both ushorts are written packed.
    /// </summary>
    public void CallCmdSyncTurretPartTarget(GameObject ship, ushort p, GameObject target, ushort subTarget)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdSyncTurretPartTarget called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdSyncTurretPartTarget(ship, p, target, subTarget);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdSyncTurretPartTarget);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        networkWriter.WritePackedUInt32(p);
        networkWriter.Write(target);
        networkWriter.WritePackedUInt32(subTarget);
        // Uses channel 1, which is shared only with CallCmdSyncTurretPlayerTarget in this class.
        base.SendCommandInternal(networkWriter, 1, "CmdSyncTurretPartTarget");
    }

    /// <summary>
    /// Like CallCmdSyncTurretPartTarget but without subTarget, and it also uses channel 1.
    /// </summary>
    public void CallCmdSyncTurretPlayerTarget(GameObject ship, ushort p, GameObject target)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdSyncTurretPlayerTarget called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdSyncTurretPlayerTarget(ship, p, target);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdSyncTurretPlayerTarget);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        networkWriter.WritePackedUInt32(p);
        networkWriter.Write(target);
        base.SendCommandInternal(networkWriter, 1, "CmdSyncTurretPlayerTarget");
    }

    /// <summary>
    /// Sends ship, p and the desired rotation as a Quaternion.
    /// </summary>
    public void CallCmdRotateTurret(GameObject ship, ushort p, Quaternion desiredRot)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdRotateTurret called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdRotateTurret(ship, p, desiredRot);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdRotateTurret);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        networkWriter.WritePackedUInt32(p);
        networkWriter.Write(desiredRot);
        // Uses channel 2, the same channel as the sub-vehicle position updates.
        base.SendCommandInternal(networkWriter, 2, "CmdRotateTurret");
    }

    /// <summary>
    /// Sends a world position and pingType. A negative pingType wraps through the uint cast in the
    /// same way as the other int fields.
    /// </summary>
    public void CallCmdIssuePing(Vector3 globalLocation, int pingType)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdIssuePing called on server.");
            return;
        }

        if (base.isServer)
        {
            CmdIssuePing(globalLocation, pingType);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdIssuePing);
        networkWriter.Write(((Component)this).GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(globalLocation);
        networkWriter.WritePackedUInt32((uint)pingType);
        base.SendCommandInternal(networkWriter, 0, "CmdIssuePing");
    }
}
