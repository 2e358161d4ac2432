/*
 * These methods turn an incoming UNet command message into a call on a commands instance. Each
 * static invoker takes the target behaviour and a NetworkReader positioned at the message payload,
 * and it does nothing unless NetworkServer.active is true in this process. Otherwise it reads the
 * arguments one after another and passes them straight to the matching Cmd method. The reader is a
 * sequential stream, so each invoker's reads must match, value for value and encoding for
 * encoding, the order in which the sending side wrote them; reordering or changing one read shifts
 * every later value. The invokers keep no state of their own, and they touch nothing beyond the
 * reader and the Cmd method they call.
 */
using UnityEngine;
using UnityEngine.Networking;

public partial class commands : NetworkBehaviour
{

        /// <summary>
        /// Reads a GameObject, then a packed unsigned integer narrowed to ushort, then a 4-byte
        /// float, in that order. In the default unchecked context the narrowing drops the high
        /// bits: a packed value of 70000 becomes 70000 - 65536 = 4464. The second value therefore
        /// arrives intact only within 0..65535.
        /// </summary>
        protected static void InvokeCmdCmdDecrementScrap(NetworkBehaviour obj, NetworkReader reader)
        {
            // NetworkServer.active is true only while a server is running in this process, which
            // includes a host that is also a client. A plain client fails this check, so the Cmd
            // method runs only where a server is active.
            if (!NetworkServer.active)
            {
                // The failure is logged, not thrown, so nothing reaches the sender and the rest of
                // the payload in the reader is never consumed.
                Debug.LogError("Command CmdDecrementScrap called on client.");
                // Returning before any read means the Cmd method can never run on a process
                // without an active server, even partly.
                return;
            }
            ((commands)obj).CmdDecrementScrap(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), reader.ReadSingle());
        }

        /// <summary>
        /// This has the same shape as the scrap invoker, but the third value is a Boolean. The
        /// GameObject and its ushort are read first, so moving the Boolean ahead of them would make
        /// the object read start on the wrong byte.
        /// </summary>
        protected static void InvokeCmdCmdSendDoorState(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdSendDoorState called on client.");
                return;
            }
            ((commands)obj).CmdSendDoorState(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), reader.ReadBoolean());
        }

        /// <summary>
        /// The wire layout is the same as CmdSendDoorState: object, packed ushort, Boolean. The
        /// bytes alone cannot tell the two apart; only the choice of invoker decides which Cmd
        /// method receives them.
        /// </summary>
        protected static void InvokeCmdCmdSendLightState(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdSendLightState called on client.");
                return;
            }
            ((commands)obj).CmdSendLightState(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), reader.ReadBoolean());
        }

        /// <summary>
        /// Three packed reads are narrowed in different ways: the first to int and the next two to
        /// short. A packed 40000 for either short argument becomes 40000 - 65536 = -25536, and a
        /// packed 4294967295 for the int becomes -1.
        /// </summary>
        protected static void InvokeCmdCmdDamageTree(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdDamageTree called on client.");
                return;
            }
            ((commands)obj).CmdDamageTree((int)reader.ReadPackedUInt32(), (short)reader.ReadPackedUInt32(), (short)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// A packed int comes first, then a Vector3 made of three floats. The packed encoding has a
        /// variable length, so the integer's encoded size decides where the vector's bytes begin.
        /// </summary>
        protected static void InvokeCmdCmdMoveParcel(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdMoveParcel called on client.");
                return;
            }
            ((commands)obj).CmdMoveParcel((int)reader.ReadPackedUInt32(), reader.ReadVector3());
        }

        /// <summary>
        /// There is a single packed read cast to int and nothing after it. Any bytes a sender
        /// appended beyond that value stay unread.
        /// </summary>
        protected static void InvokeCmdCmdMissingCargoMove(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdMissingCargoMove called on client.");
                return;
            }
            ((commands)obj).CmdMissingCargoMove((int)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// Three packed ints come before the GameObject, which is read last. A mismatch in the
        /// encoded length of any of the three would move the object read onto the wrong bytes.
        /// </summary>
        protected static void InvokeCmdCmdIncreaseContractProgress(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdIncreaseContractProgress called on client.");
                return;
            }
            ((commands)obj).CmdIncreaseContractProgress((int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32(), reader.ReadGameObject());
        }

        /// <summary>
        /// This uses the same four-value layout as CmdIncreaseContractProgress, and the values pass
        /// through unchanged. No arithmetic happens here, so how progress is changed is decided
        /// entirely inside the Cmd method.
        /// </summary>
        protected static void InvokeCmdCmdSetContractProgress(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdSetContractProgress called on client.");
                return;
            }
            ((commands)obj).CmdSetContractProgress((int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32(), reader.ReadGameObject());
        }

        /// <summary>
        /// Two packed ints are read, then a GameObject. Casting a packed value above int.MaxValue
        /// to int wraps it: 2147483648 arrives as -2147483648. A negative value reaching the Cmd
        /// method can therefore come from a large unsigned input.
        /// </summary>
        protected static void InvokeCmdCmdHuntShipDefeated(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdHuntShipDefeated called on client.");
                return;
            }
            ((commands)obj).CmdHuntShipDefeated((int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32(), reader.ReadGameObject());
        }

        /// <summary>
        /// Only two packed ints are read, with no object reference. They reach the Cmd method in
        /// read order, which must match its parameter order.
        /// </summary>
        protected static void InvokeCmdCmdRequestHuntSpawn(NetworkBehaviour obj, NetworkReader reader)
        {
            // With no GameObject to resolve, this check is the only step between the message and
            // the call.
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdRequestHuntSpawn called on client.");
                return;
            }
            ((commands)obj).CmdRequestHuntSpawn((int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// The layout is object, packed ushort, packed int. Both integers use the same packed
        /// encoding but are narrowed differently: the ushort loses every bit above 16, while the
        /// int keeps all 32 bits, with wrap to negative above int.MaxValue.
        /// </summary>
        protected static void InvokeCmdCmdAddCargoToPad(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdAddCargoToPad called on client.");
                return;
            }
            ((commands)obj).CmdAddCargoToPad(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// This is laid out byte for byte like CmdAddCargoToPad: object, ushort, int. The two
        /// messages differ only in which Cmd method runs.
        /// </summary>
        protected static void InvokeCmdCmdMissingCargoAddCargoToPad(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdMissingCargoAddCargoToPad called on client.");
                return;
            }
            ((commands)obj).CmdMissingCargoAddCargoToPad(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// This shares the object, ushort, int layout of the pad invokers above. The cast of obj to
        /// commands throws InvalidCastException if the behaviour is of another type. A null obj
        /// passes the cast but fails with NullReferenceException at the call.
        /// </summary>
        protected static void InvokeCmdCmdDestroyParcelOnPad(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdDestroyParcelOnPad called on client.");
                return;
            }
            ((commands)obj).CmdDestroyParcelOnPad(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// The payload is a single packed int, with no object and no ushort.
        /// </summary>
        protected static void InvokeCmdCmdDestroyParcel(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdDestroyParcel called on client.");
                return;
            }
            ((commands)obj).CmdDestroyParcel((int)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// Four packed ints are read in a row. Each read moves forward by that value's own encoded
        /// length, so the position of the fourth value depends on the sizes of the first three, not
        /// on a fixed offset.
        /// </summary>
        protected static void InvokeCmdCmdExtractParcel(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdExtractParcel called on client.");
                return;
            }
            ((commands)obj).CmdExtractParcel((int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// This uses the same three-value pad layout again: object, narrowed ushort, int.
        /// </summary>
        protected static void InvokeCmdCmdTakeCargoFromPad(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdTakeCargoFromPad called on client.");
                return;
            }
            ((commands)obj).CmdTakeCargoFromPad(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// Here the int comes first, and the object with its ushort follows. This differs from
        /// CmdTakeCargoFromPad, so the two messages cannot be swapped even though they carry the
        /// same three types.
        /// </summary>
        protected static void InvokeCmdCmdMissingCargoTakenFromPad(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdMissingCargoTakenFromPad called on client.");
                return;
            }
            ((commands)obj).CmdMissingCargoTakenFromPad((int)reader.ReadPackedUInt32(), reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// The Vector3 is read before the packed int. This is the reverse of CmdMoveParcel's order,
        /// so the two payloads are not compatible.
        /// </summary>
        protected static void InvokeCmdCmdRequestParcel(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdRequestParcel called on client.");
                return;
            }
            ((commands)obj).CmdRequestParcel(reader.ReadVector3(), (int)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// This is one of several single-int payloads, along with CmdDestroyParcel,
        /// CmdRequestParcelPickup and CmdMissingCargoPickedup. Their bytes look the same, and only
        /// the invoker that handles them tells them apart.
        /// </summary>
        protected static void InvokeCmdCmdRequestParcelToInventory(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdRequestParcelToInventory called on client.");
                return;
            }
            ((commands)obj).CmdRequestParcelToInventory((int)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// A single packed int is cast to int, so values from 2147483648 up reach the Cmd method as
        /// negatives.
        /// </summary>
        protected static void InvokeCmdCmdRequestParcelPickup(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdRequestParcelPickup called on client.");
                return;
            }
            ((commands)obj).CmdRequestParcelPickup((int)reader.ReadPackedUInt32());
        }

        protected static void InvokeCmdCmdMissingCargoPickedup(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdMissingCargoPickedup called on client.");
                return;
            }
            ((commands)obj).CmdMissingCargoPickedup((int)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// The layout is object, packed ushort, Boolean, the same three reads as the door and light
        /// invokers.
        /// </summary>
        protected static void InvokeCmdCmdSendActiveState(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdSendActiveState called on client.");
                return;
            }
            ((commands)obj).CmdSendActiveState(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), reader.ReadBoolean());
        }

        /// <summary>
        /// The left and right invokers that follow have the same layout, object, ushort, Boolean.
        /// Only the target method differs.
        /// </summary>
        protected static void InvokeCmdCmdSpoolLeft(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdSpoolLeft called on client.");
                return;
            }
            ((commands)obj).CmdSpoolLeft(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), reader.ReadBoolean());
        }

        protected static void InvokeCmdCmdSpoolRight(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdSpoolRight called on client.");
                return;
            }
            ((commands)obj).CmdSpoolRight(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), reader.ReadBoolean());
        }

        /// <summary>
        /// Only an object and a ushort are read. Many invokers below share this two-value layout,
        /// including the rideable, turnable, activate, gyro, wheel, mag drive and cannon ones.
        /// </summary>
        protected static void InvokeCmdCmdTurretMountRequest(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdTurretMountRequest called on client.");
                return;
            }
            ((commands)obj).CmdTurretMountRequest(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// Two GameObjects are read, one before and one after the ushort. Each ReadGameObject call
        /// resolves its reference on its own, so the two may refer to different objects.
        /// </summary>
        protected static void InvokeCmdCmdTurretDismount(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdTurretDismount called on client.");
                return;
            }
            ((commands)obj).CmdTurretDismount(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), reader.ReadGameObject());
        }

        protected static void InvokeCmdCmdMountRideable(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdMountRideable called on client.");
                return;
            }
            ((commands)obj).CmdMountRideable(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// A Boolean follows the object and ushort. This matches the layout of the state and spool
        /// invokers.
        /// </summary>
        protected static void InvokeCmdCmdToggleHandsFreeRideable(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdToggleHandsFreeRideable called on client.");
                return;
            }
            ((commands)obj).CmdToggleHandsFreeRideable(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), reader.ReadBoolean());
        }

        protected static void InvokeCmdCmdDismountRideable(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdDismountRideable called on client.");
                return;
            }
            ((commands)obj).CmdDismountRideable(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// This reads two object and ushort pairs in the order object, ushort, object, ushort. Each
        /// ushort is read right after the object it travels with.
        /// </summary>
        protected static void InvokeCmdCmdDockSubVehicle(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdDockSubVehicle called on client.");
                return;
            }
            ((commands)obj).CmdDockSubVehicle(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// The whole payload is read by
        /// Unity.GeneratedNetworkCode._ReadSubVehiclePositionMessage_SubVehicle, which returns one
        /// value. A change to that message's fields must be matched both in that reader and on the
        /// sending side.
        /// </summary>
        protected static void InvokeCmdCmdSendSubVehiclePosition(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdSendSubVehiclePosition called on client.");
                return;
            }
            ((commands)obj).CmdSendSubVehiclePosition(Unity.GeneratedNetworkCode._ReadSubVehiclePositionMessage_SubVehicle(reader));
        }

        protected static void InvokeCmdCmdMountTurnable(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdMountTurnable called on client.");
                return;
            }
            ((commands)obj).CmdMountTurnable(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32());
        }

        protected static void InvokeCmdCmdDismountTurnable(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdDismountTurnable called on client.");
                return;
            }
            ((commands)obj).CmdDismountTurnable(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// The payload is only a GameObject, with no ushort after it, unlike CmdActivate below.
        /// </summary>
        protected static void InvokeCmdCmdActivateNetworkPart(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdActivateNetworkPart called on client.");
                return;
            }
            ((commands)obj).CmdActivateNetworkPart(reader.ReadGameObject());
        }

        protected static void InvokeCmdCmdActivate(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdActivate called on client.");
                return;
            }
            ((commands)obj).CmdActivate(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// This has the same object and ushort layout as CmdActivate. Only the receiving Cmd method
        /// differs.
        /// </summary>
        protected static void InvokeCmdCmdActivateFromClient(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdActivateFromClient called on client.");
                return;
            }
            ((commands)obj).CmdActivateFromClient(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32());
        }

        protected static void InvokeCmdCmdActivateGyro(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdActivateGyro called on client.");
                return;
            }
            ((commands)obj).CmdActivateGyro(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32());
        }

        protected static void InvokeCmdCmdWheelMountRequest(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdWheelMountRequest called on client.");
                return;
            }
            ((commands)obj).CmdWheelMountRequest(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// This mirrors CmdTurretDismount: object, ushort, then a second object.
        /// </summary>
        protected static void InvokeCmdCmdWheelDismount(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdWheelDismount called on client.");
                return;
            }
            ((commands)obj).CmdWheelDismount(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), reader.ReadGameObject());
        }

        protected static void InvokeCmdCmdEndMagDriveCharge(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdEndMagDriveCharge called on client.");
                return;
            }
            ((commands)obj).CmdEndMagDriveCharge(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32());
        }

        protected static void InvokeCmdCmdStartMagDriveDischarge(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdStartMagDriveDischarge called on client.");
                return;
            }
            ((commands)obj).CmdStartMagDriveDischarge(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// Unlike CmdEndMagDriveCharge and CmdStartMagDriveDischarge, this one adds a Vector3 after
        /// the object and ushort. A sender that leaves it out would make the three float reads run
        /// past the written data.
        /// </summary>
        protected static void InvokeCmdCmdStartMagDriveCharge(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdStartMagDriveCharge called on client.");
                return;
            }
            ((commands)obj).CmdStartMagDriveCharge(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), reader.ReadVector3());
        }

        /// <summary>
        /// Nothing is read. The reader goes unused, and the Cmd method takes no arguments.
        /// </summary>
        protected static void InvokeCmdCmdRequestMatchTimeUpdate(NetworkBehaviour obj, NetworkReader reader)
        {
            // Since no argument has to be decoded, this check is the only thing that can stop the
            // call.
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdRequestMatchTimeUpdate called on client.");
                return;
            }
            ((commands)obj).CmdRequestMatchTimeUpdate();
        }

        /// <summary>
        /// The payload is read as one value by
        /// Unity.GeneratedNetworkCode._ReadDamageMessage_shipPart. The NoGrief variant below uses
        /// the same reader, so both messages share one layout.
        /// </summary>
        protected static void InvokeCmdCmdDamageStandalonePart(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdDamageStandalonePart called on client.");
                return;
            }
            ((commands)obj).CmdDamageStandalonePart(Unity.GeneratedNetworkCode._ReadDamageMessage_shipPart(reader));
        }

        /// <summary>
        /// This decodes the same bytes as CmdDamageStandalonePart. The difference in behaviour
        /// comes only from which Cmd method is called.
        /// </summary>
        protected static void InvokeCmdCmdDamageStandalonePartNoGrief(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdDamageStandalonePartNoGrief called on client.");
                return;
            }
            ((commands)obj).CmdDamageStandalonePartNoGrief(Unity.GeneratedNetworkCode._ReadDamageMessage_shipPart(reader));
        }

        /// <summary>
        /// The layout is object, then an array read by
        /// Unity.GeneratedNetworkCode._ReadArrayInt32_None, then two packed ints. That helper must
        /// consume exactly the bytes the sender wrote for the array, or both trailing ints are
        /// misread.
        /// </summary>
        protected static void InvokeCmdCmdDamageManyParts(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdDamageManyParts called on client.");
                return;
            }
            ((commands)obj).CmdDamageManyParts(reader.ReadGameObject(), Unity.GeneratedNetworkCode._ReadArrayInt32_None(reader), (int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// This starts like CmdDamageManyParts but ends with a second object and a ushort instead
        /// of two ints. The array read still comes before them, so its length decides where they
        /// start.
        /// </summary>
        protected static void InvokeCmdCmdDamageManyPartsWithProjectile(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdDamageManyPartsWithProjectile called on client.");
                return;
            }
            ((commands)obj).CmdDamageManyPartsWithProjectile(reader.ReadGameObject(), Unity.GeneratedNetworkCode._ReadArrayInt32_None(reader), reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// This is one of four invokers in a row whose payload is a single GameObject.
        /// </summary>
        protected static void InvokeCmdCmdRequestShipRepairs(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdRequestShipRepairs called on client.");
                return;
            }
            ((commands)obj).CmdRequestShipRepairs(reader.ReadGameObject());
        }

        protected static void InvokeCmdCmdRequestShipDestruction(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdRequestShipDestruction called on client.");
                return;
            }
            ((commands)obj).CmdRequestShipDestruction(reader.ReadGameObject());
        }

        protected static void InvokeCmdCmdRequestToolRefill(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdRequestToolRefill called on client.");
                return;
            }
            ((commands)obj).CmdRequestToolRefill(reader.ReadGameObject());
        }

        protected static void InvokeCmdCmdRequestScrapRefill(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdRequestScrapRefill called on client.");
                return;
            }
            ((commands)obj).CmdRequestScrapRefill(reader.ReadGameObject());
        }

        /// <summary>
        /// Two object and ushort pairs are read, in the same order as CmdDockSubVehicle.
        /// </summary>
        protected static void InvokeCmdCmdSyncTurretPartTarget(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdSyncTurretPartTarget called on client.");
                return;
            }
            ((commands)obj).CmdSyncTurretPartTarget(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// The layout is object, ushort, object. It is the same as the dismount invokers, though
        /// the target method differs.
        /// </summary>
        protected static void InvokeCmdCmdSyncTurretPlayerTarget(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdSyncTurretPlayerTarget called on client.");
                return;
            }
            ((commands)obj).CmdSyncTurretPlayerTarget(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), reader.ReadGameObject());
        }

        /// <summary>
        /// The rotation is read last, after the object and ushort, as a Quaternion of four floats.
        /// </summary>
        protected static void InvokeCmdCmdRotateTurret(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdRotateTurret called on client.");
                return;
            }
            ((commands)obj).CmdRotateTurret(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), reader.ReadQuaternion());
        }

        /// <summary>
        /// A Vector3 is read first, then a packed int, the same order as CmdRequestParcel.
        /// </summary>
        protected static void InvokeCmdCmdIssuePing(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdIssuePing called on client.");
                return;
            }
            ((commands)obj).CmdIssuePing(reader.ReadVector3(), (int)reader.ReadPackedUInt32());
        }

        protected static void InvokeCmdCmdFireCannon(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdFireCannon called on client.");
                return;
            }
            ((commands)obj).CmdFireCannon(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// Five values are read: object, ushort, Vector3, ushort, object. Both ushorts are narrowed
        /// separately, so a packed 65536 in either slot arrives as 0.
        /// </summary>
        protected static void InvokeCmdCmdDetonateCannonShot(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdDetonateCannonShot called on client.");
                return;
            }
            ((commands)obj).CmdDetonateCannonShot(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), reader.ReadVector3(), (ushort)reader.ReadPackedUInt32(), reader.ReadGameObject());
        }

        /// <summary>
        /// The payload is a single GameObject and nothing else.
        /// </summary>
        protected static void InvokeCmdCmdFireRailGun(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdFireRailGun called on client.");
                return;
            }
            ((commands)obj).CmdFireRailGun(reader.ReadGameObject());
        }

        /// <summary>
        /// An object is followed directly by a packed int, with no ushort between them. This
        /// differs from CmdActivateMinefield below.
        /// </summary>
        protected static void InvokeCmdCmdShipEnteredRaceCheckpoint(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdShipEnteredRaceCheckpoint called on client.");
                return;
            }
            ((commands)obj).CmdShipEnteredRaceCheckpoint(reader.ReadGameObject(), (int)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// The layout is object, narrowed ushort, packed int, the same as the cargo pad invokers.
        /// </summary>
        protected static void InvokeCmdCmdActivateMinefield(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdActivateMinefield called on client.");
                return;
            }
            ((commands)obj).CmdActivateMinefield(reader.ReadGameObject(), (ushort)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// Three packed ints are passed to the Cmd method in read order.
        /// </summary>
        protected static void InvokeCmdCmdRequestDumpContents(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdRequestDumpContents called on client.");
                return;
            }
            ((commands)obj).CmdRequestDumpContents((int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// Five packed ints are read, the longest all-integer payload here. Each value's position
        /// depends on the encoded lengths of the ones before it.
        /// </summary>
        protected static void InvokeCmdCmdRequestParcelFromDump(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdRequestParcelFromDump called on client.");
                return;
            }
            ((commands)obj).CmdRequestParcelFromDump((int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32(), (int)reader.ReadPackedUInt32());
        }

        /// <summary>
        /// The Cmd method takes no arguments, so nothing is read.
        /// </summary>
        protected static void InvokeCmdCmdSecondaryAttack(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdSecondaryAttack called on client.");
                return;
            }
            ((commands)obj).CmdSecondaryAttack();
        }

        /// <summary>
        /// This is the only invoker whose payload starts with a Boolean; a packed int follows it.
        /// Swapping the two would decode the first byte of the integer as the flag.
        /// </summary>
        protected static void InvokeCmdCmdAdjustGrip(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdAdjustGrip called on client.");
                return;
            }
            ((commands)obj).CmdAdjustGrip(reader.ReadBoolean(), (int)reader.ReadPackedUInt32());
        }
}
