/*
 * Carries the commands component's command calls across Unity's UNET layer in both directions. The
 * static InvokeCmd handlers run on the server when a command message arrives. Each reads its
 * arguments from the NetworkReader in a fixed order and calls the matching Cmd method on the
 * receiving commands instance. The CallCmd methods run on the client side. A host calls the Cmd
 * method directly, while a remote client writes a header, a command hash, its own netId and the
 * arguments, then passes the buffer to SendCommandInternal. Nothing on the wire labels the fields,
 * so the read order and encoding must match what the sender wrote exactly.
 */
using UnityEngine;
using UnityEngine.Networking;

public partial class commands : NetworkBehaviour
{
    /// <summary>
    /// Server-side entry for CmdPrimaryAttack. The command has no arguments, so the reader is never
    /// read. obj must be a commands instance, because the as cast yields null for any other type
    /// and the call would then throw.
    /// </summary>
    protected static void InvokeCmdCmdPrimaryAttack(NetworkBehaviour obj, NetworkReader reader)
    {
        // Every handler in this set checks NetworkServer.active first. A command that reaches a
        // process with no running server is logged and dropped, so no game logic runs there.
        if (!NetworkServer.active)
        {
            // This only logs and raises no exception, so the message is consumed and nothing else
            // happens.
            Debug.LogError("Command CmdPrimaryAttack called on client.");
        }
        else
        {
            (obj as commands).CmdPrimaryAttack();
        }
    }

    /// <summary>
    /// Reads one Vector3, which is three floats, and passes it on. The sender must have written
    /// exactly one Vector3 for this command, or the following data would be misread.
    /// </summary>
    protected static void InvokeCmdCmdFireRevolver(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdFireRevolver called on client.");
        }
        else
        {
            (obj as commands).CmdFireRevolver(reader.ReadVector3());
        }
    }

    /// <summary>
    /// Reads one boolean. The matching sender must have written that single bool and nothing else.
    /// </summary>
    protected static void InvokeCmdCmdToggleVisibility(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdToggleVisibility called on client.");
        }
        else
        {
            (obj as commands).CmdToggleVisibility(reader.ReadBoolean());
        }
    }

    /// <summary>
    /// The arguments are read strictly left to right: GameObject, packed id, GameObject, packed id.
    /// C# evaluates call arguments in order, which keeps these reads aligned with the writer. Each
    /// packed uint32 is narrowed to ushort, so a value above 65535 keeps only its low 16 bits; for
    /// example, 65537 arrives as 1.
    /// </summary>
    protected static void InvokeCmdCmdLinkJoints(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdLinkJoints called on client.");
        }
        else
        {
            (obj as commands).CmdLinkJoints(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32());
        }
    }

    /// <summary>
    /// Only the GameObject is read. GameObjects travel as their network id, so the server resolves
    /// the id to its own instance of that object. If no such object exists there, the argument
    /// comes through as null.
    /// </summary>
    protected static void InvokeCmdCmdEjectJoints(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdEjectJoints called on client.");
        }
        else
        {
            (obj as commands).CmdEjectJoints(reader.ReadGameObject());
        }
    }

    /// <summary>
    /// A GameObject followed by one ushort, in the same pairing CmdDestroyPoon2 below reads.
    /// </summary>
    protected static void InvokeCmdCmdEjectJoint(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdEjectJoint called on client.");
        }
        else
        {
            (obj as commands).CmdEjectJoint(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32());
        }
    }

    /// <summary>
    /// These single-GameObject handlers differ only in the Cmd method they call. Each consumes
    /// exactly one object reference from the reader.
    /// </summary>
    protected static void InvokeCmdCmdSetShipTeam(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdSetShipTeam called on client.");
        }
        else
        {
            (obj as commands).CmdSetShipTeam(reader.ReadGameObject());
        }
    }

    protected static void InvokeCmdCmdKickCrewMember(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdKickCrewMember called on client.");
        }
        else
        {
            (obj as commands).CmdKickCrewMember(reader.ReadGameObject());
        }
    }

    protected static void InvokeCmdCmdKickLobbyCrew(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdKickLobbyCrew called on client.");
        }
        else
        {
            (obj as commands).CmdKickLobbyCrew(reader.ReadGameObject());
        }
    }

    protected static void InvokeCmdCmdDestroyPoon2(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdDestroyPoon2 called on client.");
        }
        else
        {
            (obj as commands).CmdDestroyPoon2(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32());
        }
    }

    /// <summary>
    /// Reads six values in this order: a GameObject, three ushorts, an int and a Vector3. The int
    /// is an (int) cast of the packed uint32, which restores negative numbers. For example, a
    /// sender's -1 travels as 4294967295 and converts back to -1.
    /// </summary>
    protected static void InvokeCmdCmdAttachToTree2(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdAttachToTree2 called on client.");
        }
        else
        {
            (obj as commands).CmdAttachToTree2(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), (ushort)reader.ReadPackedUInt32(), (ushort)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32(), reader.ReadVector3());
        }
    }

    /// <summary>
    /// Two object/ushort pairs come first, then a Vector3. The pair order matters: swapping the
    /// pairs would give CmdAttachHarpoon2 each object with the other's index, and nothing would
    /// fail.
    /// </summary>
    protected static void InvokeCmdCmdAttachHarpoon2(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdAttachHarpoon2 called on client.");
        }
        else
        {
            (obj as commands).CmdAttachHarpoon2(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), reader.ReadVector3());
        }
    }

    protected static void InvokeCmdCmdSendCrewInvite(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdSendCrewInvite called on client.");
        }
        else
        {
            (obj as commands).CmdSendCrewInvite(reader.ReadGameObject());
        }
    }

    /// <summary>
    /// Two ints follow the GameObject and are passed by position. The sender's first int must
    /// therefore be CmdDeliverRescueShip's first int parameter.
    /// </summary>
    protected static void InvokeCmdCmdDeliverRescueShip(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdDeliverRescueShip called on client.");
        }
        else
        {
            (obj as commands).CmdDeliverRescueShip(reader.ReadGameObject(), (int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32());
        }
    }

    /// <summary>
    /// Reads two ints and nothing else. Each packed value is cast back to int, so any int, negative
    /// ones included, round-trips.
    /// </summary>
    protected static void InvokeCmdCmdRequestCellSync(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdRequestCellSync called on client.");
        }
        else
        {
            (obj as commands).CmdRequestCellSync((int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32());
        }
    }

    protected static void InvokeCmdCmdRequestFactionRivalLocation(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdRequestFactionRivalLocation called on client.");
        }
        else
        {
            (obj as commands).CmdRequestFactionRivalLocation();
        }
    }

    protected static void InvokeCmdCmdRequestFortExtract(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdRequestFortExtract called on client.");
        }
        else
        {
            (obj as commands).CmdRequestFortExtract(reader.ReadGameObject());
        }
    }

    protected static void InvokeCmdCmdExtractFromFort(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdExtractFromFort called on client.");
        }
        else
        {
            (obj as commands).CmdExtractFromFort(reader.ReadGameObject());
        }
    }

    protected static void InvokeCmdCmdExtractOnlyShip(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdExtractOnlyShip called on client.");
        }
        else
        {
            (obj as commands).CmdExtractOnlyShip(reader.ReadGameObject());
        }
    }

    protected static void InvokeCmdCmdAbandonShip(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdAbandonShip called on client.");
        }
        else
        {
            (obj as commands).CmdAbandonShip(reader.ReadGameObject());
        }
    }

    /// <summary>
    /// Reads one int. As with the other int arguments, it arrives as a packed uint32 and is
    /// reinterpreted, not range-checked.
    /// </summary>
    protected static void InvokeCmdCmdRequestRedeploy(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdRequestRedeploy called on client.");
        }
        else
        {
            (obj as commands).CmdRequestRedeploy((int)reader.ReadPackedUInt32());
        }
    }

    protected static void InvokeCmdCmdRequestInitialSpawn(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdRequestInitialSpawn called on client.");
        }
        else
        {
            (obj as commands).CmdRequestInitialSpawn((int)reader.ReadPackedUInt32());
        }
    }

    protected static void InvokeCmdCmdThinkingAboutInitialSpawn(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdThinkingAboutInitialSpawn called on client.");
        }
        else
        {
            (obj as commands).CmdThinkingAboutInitialSpawn();
        }
    }

    protected static void InvokeCmdCmdExtractWithShip(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdExtractWithShip called on client.");
        }
        else
        {
            (obj as commands).CmdExtractWithShip(reader.ReadGameObject());
        }
    }

    /// <summary>
    /// Reads one int, in the same shape as CmdRequestRedeploy and CmdRequestInitialSpawn.
    /// </summary>
    protected static void InvokeCmdCmdRequestDeathmatchTeam(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdRequestDeathmatchTeam called on client.");
        }
        else
        {
            (obj as commands).CmdRequestDeathmatchTeam((int)reader.ReadPackedUInt32());
        }
    }

    protected static void InvokeCmdCmdLeaveDeathmatchTeam(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdLeaveDeathmatchTeam called on client.");
        }
        else
        {
            (obj as commands).CmdLeaveDeathmatchTeam();
        }
    }

    protected static void InvokeCmdCmdRequestDeathmatchState(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdRequestDeathmatchState called on client.");
        }
        else
        {
            (obj as commands).CmdRequestDeathmatchState();
        }
    }

    protected static void InvokeCmdCmdReadyDMTeam(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdReadyDMTeam called on client.");
        }
        else
        {
            (obj as commands).CmdReadyDMTeam(reader.ReadBoolean());
        }
    }

    /// <summary>
    /// The single argument is decoded by _ReadSaveData3_None in Unity.GeneratedNetworkCode. That
    /// helper consumes all of the value's fields, so its field order must mirror the writer on the
    /// sending side.
    /// </summary>
    protected static void InvokeCmdCmdSendShip(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdSendShip called on client.");
        }
        else
        {
            (obj as commands).CmdSendShip(Unity.GeneratedNetworkCode._ReadSaveData3_None(reader));
        }
    }

    protected static void InvokeCmdCmdRequestAvailableSpawnRegions(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdRequestAvailableSpawnRegions called on client.");
        }
        else
        {
            (obj as commands).CmdRequestAvailableSpawnRegions();
        }
    }

    protected static void InvokeCmdCmdSendLockRequest(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdSendLockRequest called on client.");
        }
        else
        {
            (obj as commands).CmdSendLockRequest(reader.ReadBoolean());
        }
    }

    /// <summary>
    /// ReadSingle reads a four-byte float exactly as written, with no packing or rounding.
    /// </summary>
    protected static void InvokeCmdCmdSetTimeOfDay(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdSetTimeOfDay called on client.");
        }
        else
        {
            (obj as commands).CmdSetTimeOfDay(reader.ReadSingle());
        }
    }

    /// <summary>
    /// Reads three ints in a row. Only the order in which the sender wrote them maps each value to
    /// its parameter.
    /// </summary>
    protected static void InvokeCmdCmdRequestProviderContracts(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdRequestProviderContracts called on client.");
        }
        else
        {
            (obj as commands).CmdRequestProviderContracts((int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32());
        }
    }

    protected static void InvokeCmdCmdInvestOutpost(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdInvestOutpost called on client.");
        }
        else
        {
            (obj as commands).CmdInvestOutpost((int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32());
        }
    }

    /// <summary>
    /// Reads four consecutive ints, with the same rule: position is the only mapping to
    /// CmdRequestOutpostUpgrade's parameters.
    /// </summary>
    protected static void InvokeCmdCmdRequestOutpostUpgrade(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdRequestOutpostUpgrade called on client.");
        }
        else
        {
            (obj as commands).CmdRequestOutpostUpgrade((int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32());
        }
    }

    protected static void InvokeCmdCmdAbandonContracts(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdAbandonContracts called on client.");
        }
        else
        {
            (obj as commands).CmdAbandonContracts();
        }
    }

    /// <summary>
    /// The contract value is decoded first, then the GameObject. The stream has no markers to
    /// realign on, so reversing these reads would misread both values.
    /// </summary>
    protected static void InvokeCmdCmdRequestContract(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdRequestContract called on client.");
        }
        else
        {
            (obj as commands).CmdRequestContract(Unity.GeneratedNetworkCode._ReadQuickContract_Contracts(reader), reader.ReadGameObject());
        }
    }

    /// <summary>
    /// ReadNetworkId returns the raw NetworkInstanceId without resolving it to a GameObject.
    /// CmdRequestShipUpdate gets the id even if no matching object is spawned on the server.
    /// </summary>
    protected static void InvokeCmdCmdRequestShipUpdate(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdRequestShipUpdate called on client.");
        }
        else
        {
            (obj as commands).CmdRequestShipUpdate(reader.ReadNetworkId());
        }
    }

    /// <summary>
    /// The boolean is read before the int, which matches the parameter order of CmdShipCheckIn.
    /// </summary>
    protected static void InvokeCmdCmdShipCheckIn(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdShipCheckIn called on client.");
        }
        else
        {
            (obj as commands).CmdShipCheckIn(reader.ReadBoolean(), (int)reader.ReadPackedUInt32());
        }
    }

    protected static void InvokeCmdCmdGotNoHomeShip(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdGotNoHomeShip called on client.");
        }
        else
        {
            (obj as commands).CmdGotNoHomeShip();
        }
    }

    protected static void InvokeCmdCmdSyncDroneSwarmTarget(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdSyncDroneSwarmTarget called on client.");
        }
        else
        {
            (obj as commands).CmdSyncDroneSwarmTarget(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32());
        }
    }

    /// <summary>
    /// The third argument is narrowed to byte, so only values 0 to 255 survive intact; for example,
    /// 300 arrives as 44. The ushort before it follows the 16-bit rule.
    /// </summary>
    protected static void InvokeCmdCmdDeployDrone(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdDeployDrone called on client.");
        }
        else
        {
            (obj as commands).CmdDeployDrone(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), (byte)reader.ReadPackedUInt32(), reader.ReadVector3());
        }
    }

    /// <summary>
    /// Reads the same GameObject, ushort and byte sequence as CmdDeployDrone, minus the trailing
    /// Vector3.
    /// </summary>
    protected static void InvokeCmdCmdRequestTarget(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdRequestTarget called on client.");
        }
        else
        {
            (obj as commands).CmdRequestTarget(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), (byte)reader.ReadPackedUInt32());
        }
    }

    protected static void InvokeCmdCmdReverseDrone(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdReverseDrone called on client.");
        }
        else
        {
            (obj as commands).CmdReverseDrone(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32());
        }
    }

    /// <summary>
    /// The int sits between the ushort and the Vector3, so a sender must write it in exactly that
    /// slot.
    /// </summary>
    protected static void InvokeCmdCmdFireDrone(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdFireDrone called on client.");
        }
        else
        {
            (obj as commands).CmdFireDrone(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32(), reader.ReadVector3());
        }
    }

    /// <summary>
    /// Takes no arguments. The server knows who sent it only from the commands instance that
    /// received the message.
    /// </summary>
    protected static void InvokeCmdCmdReconnectCheckIn(NetworkBehaviour obj, NetworkReader reader)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdReconnectCheckIn called on client.");
        }
        else
        {
            (obj as commands).CmdReconnectCheckIn();
        }
    }

    /// <summary>
    /// Client-side sender for CmdRequestCargoExtraction. Like every CallCmd method here, it takes
    /// one of three paths: refuse when no client is running, run the Cmd method in place on a host,
    /// or serialize and send from a remote client.
    /// </summary>
    public void CallCmdRequestCargoExtraction(GameObject ship, float efficiency)
    {
        // NetworkClient.active is false on a server with no local client, so calling this method
        // there only produces the error log.
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdRequestCargoExtraction called on server.");
            return;
        }
        // On a host the client and server share this process, so the Cmd body is invoked directly
        // and no message is built or sent.
        if (base.isServer)
        {
            CmdRequestCargoExtraction(ship, efficiency);
            return;
        }

        // The message layout is a size placeholder, the message type, the command hash, the
        // object's netId, then each argument in parameter order.
        NetworkWriter networkWriter = new NetworkWriter();
        // The zero reserves room for the message length, which UNET fills in when it finishes the
        // message in the send path.
        networkWriter.Write((short)0);
        // The value 5 is UNET's MsgType.Command, which routes the message to the server's command
        // handling.
        networkWriter.Write((short)5);
        // The server uses this hash to find the handler to run. It must equal the value registered
        // for this command, or the message has no handler.
        networkWriter.WritePackedUInt32((uint)kCmdCmdRequestCargoExtraction);
        // The netId lets the server find the same object and its commands component. GetComponent
        // runs on every send and needs a NetworkIdentity on this object.
        networkWriter.Write(GetComponent<NetworkIdentity>().netId);
        // The GameObject is written as its network id, so the server can only match objects that
        // are networked.
        networkWriter.Write(ship);
        // The float goes out at full four-byte width, unlike the packed integers used elsewhere.
        networkWriter.Write(efficiency);
        // The argument 0 selects transport channel index 0, as every sender here does except the
        // chat command.
        SendCommandInternal(networkWriter, 0, "CmdRequestCargoExtraction");
    }

    /// <summary>
    /// Follows the same three-path pattern, with one object and three ints as the payload.
    /// </summary>
    public void CallCmdRequestCargoExtractionAtProvider(GameObject ship, int x, int y, int index)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdRequestCargoExtractionAtProvider called on server.");
            return;
        }
        if (base.isServer)
        {
            CmdRequestCargoExtractionAtProvider(ship, x, y, index);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdRequestCargoExtractionAtProvider);
        networkWriter.Write(GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        // Each int goes out as a packed uint32 after an unchecked cast. Small non-negative values
        // take few bytes, while a negative value such as -1 becomes 4294967295 and takes the
        // longest form.
        networkWriter.WritePackedUInt32((uint)x);
        networkWriter.WritePackedUInt32((uint)y);
        networkWriter.WritePackedUInt32((uint)index);
        SendCommandInternal(networkWriter, 0, "CmdRequestCargoExtractionAtProvider");
    }

    /// <summary>
    /// Sends no arguments, so the message ends right after the netId.
    /// </summary>
    public void CallCmdStartConfirmation()
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdStartConfirmation called on server.");
            return;
        }
        if (base.isServer)
        {
            CmdStartConfirmation();
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdStartConfirmation);
        networkWriter.Write(GetComponent<NetworkIdentity>().netId);
        SendCommandInternal(networkWriter, 0, "CmdStartConfirmation");
    }

    public void CallCmdBounceTest()
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdBounceTest called on server.");
            return;
        }
        if (base.isServer)
        {
            CmdBounceTest();
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdBounceTest);
        networkWriter.Write(GetComponent<NetworkIdentity>().netId);
        SendCommandInternal(networkWriter, 0, "CmdBounceTest");
    }

    /// <summary>
    /// Writes a GameObject and then a bool. The server side must read them back in that same order.
    /// </summary>
    public void CallCmdAddAlly(GameObject player, bool ally)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdAddAlly called on server.");
            return;
        }
        if (base.isServer)
        {
            CmdAddAlly(player, ally);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdAddAlly);
        networkWriter.Write(GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(player);
        networkWriter.Write(ally);
        SendCommandInternal(networkWriter, 0, "CmdAddAlly");
    }

    /// <summary>
    /// Damage is written before the target, the reverse of the object-first order most commands
    /// here use. The reading side must follow this order.
    /// </summary>
    public void CallCmdSendPlayerDamage(int damage, GameObject target)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdSendPlayerDamage called on server.");
            return;
        }
        if (base.isServer)
        {
            CmdSendPlayerDamage(damage, target);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdSendPlayerDamage);
        networkWriter.Write(GetComponent<NetworkIdentity>().netId);
        // A negative damage value survives the uint cast only if the reading side casts the packed
        // value back to int.
        networkWriter.WritePackedUInt32((uint)damage);
        networkWriter.Write(target);
        SendCommandInternal(networkWriter, 0, "CmdSendPlayerDamage");
    }

    public void CallCmdSendChatMessage(string m, GameObject sender, int team)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdSendChatMessage called on server.");
            return;
        }
        if (base.isServer)
        {
            CmdSendChatMessage(m, sender, team);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdSendChatMessage);
        networkWriter.Write(GetComponent<NetworkIdentity>().netId);
        // The string is written with its length ahead of the characters, so the reader knows where
        // the sender field begins.
        networkWriter.Write(m);
        networkWriter.Write(sender);
        networkWriter.WritePackedUInt32((uint)team);
        // Chat goes out on channel index 1, unlike every other sender here. What that channel
        // guarantees depends on how the network configuration defines it.
        SendCommandInternal(networkWriter, 1, "CmdSendChatMessage");
    }

    public void CallCmdCleanUpDropable(GameObject dropable)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdCleanUpDropable called on server.");
            return;
        }
        if (base.isServer)
        {
            CmdCleanUpDropable(dropable);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdCleanUpDropable);
        networkWriter.Write(GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(dropable);
        SendCommandInternal(networkWriter, 0, "CmdCleanUpDropable");
    }

    /// <summary>
    /// Writes the five arguments in parameter order: an int, a GameObject, a ushort, a position and
    /// a rotation.
    /// </summary>
    public void CallCmdSendDropable(int id, GameObject ship, ushort p, Vector3 lPos, Quaternion lRot)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdSendDropable called on server.");
            return;
        }
        if (base.isServer)
        {
            CmdSendDropable(id, ship, p, lPos, lRot);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdSendDropable);
        networkWriter.Write(GetComponent<NetworkIdentity>().netId);
        networkWriter.WritePackedUInt32((uint)id);
        networkWriter.Write(ship);
        // The ushort p is widened to uint, so it always fits, and small values use fewer bytes.
        networkWriter.WritePackedUInt32((uint)p);
        // The Vector3 and the Quaternion go out as raw floats: three for the position and four for
        // the rotation.
        networkWriter.Write(lPos);
        networkWriter.Write(lRot);
        SendCommandInternal(networkWriter, 0, "CmdSendDropable");
    }

    /// <summary>
    /// Like CmdStartConfirmation and CmdBounceTest, this sends only the header and netId, so the
    /// server's handler must not read any further.
    /// </summary>
    public void CallCmdMeleeHitEffect()
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdMeleeHitEffect called on server.");
            return;
        }
        if (base.isServer)
        {
            CmdMeleeHitEffect();
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdMeleeHitEffect);
        networkWriter.Write(GetComponent<NetworkIdentity>().netId);
        SendCommandInternal(networkWriter, 0, "CmdMeleeHitEffect");
    }

    public void CallCmdSecMeleeHitEffect()
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdSecMeleeHitEffect called on server.");
            return;
        }
        if (base.isServer)
        {
            CmdSecMeleeHitEffect();
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdSecMeleeHitEffect);
        networkWriter.Write(GetComponent<NetworkIdentity>().netId);
        SendCommandInternal(networkWriter, 0, "CmdSecMeleeHitEffect");
    }

    /// <summary>
    /// Writes an object reference followed by a packed ushort, the same (GameObject, ushort)
    /// pairing the handlers above read.
    /// </summary>
    public void CallCmdEarlyReload(GameObject ship, ushort p)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("Command function CmdEarlyReload called on server.");
            return;
        }
        if (base.isServer)
        {
            CmdEarlyReload(ship, p);
            return;
        }

        NetworkWriter networkWriter = new NetworkWriter();
        networkWriter.Write((short)0);
        networkWriter.Write((short)5);
        networkWriter.WritePackedUInt32((uint)kCmdCmdEarlyReload);
        networkWriter.Write(GetComponent<NetworkIdentity>().netId);
        networkWriter.Write(ship);
        // A ushort always fits in the packed uint32, so the value round-trips when the reader
        // narrows it back to ushort.
        networkWriter.WritePackedUInt32((uint)p);
        SendCommandInternal(networkWriter, 0, "CmdEarlyReload");
    }
}
