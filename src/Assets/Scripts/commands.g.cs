using UnityEngine;
using UnityEngine.Networking;


public partial class commands : NetworkBehaviour
{
    public void CallRpcMountTurret(GameObject ship, ushort p, GameObject player)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcMountTurret called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcMountTurret);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint)p);
        writer.Write(player);
        SendRPCInternal(writer, 0, "RpcMountTurret");
    }
    public void CallRpcMountRideable(GameObject ship, ushort p)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcMountRideable called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcMountRideable);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint)p);
        SendRPCInternal(writer, 0, "RpcMountRideable");
    }
    public void CallRpcToggleHandsFreeRideable(GameObject ship, ushort p, bool handsFree)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcToggleHandsFreeRideable called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcToggleHandsFreeRideable);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint)p);
        writer.Write(handsFree);
        SendRPCInternal(writer, 0, "RpcToggleHandsFreeRideable");
    }
    public void CallRpcDismountRideable(GameObject ship, ushort p)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcDismountRideable called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcDismountRideable);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint)p);
        SendRPCInternal(writer, 0, "RpcDismountRideable");
    }
    public void CallRpcDockSubVehicle(GameObject dockShip, ushort pd, GameObject vehicleShip, ushort pv)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcDockSubVehicle called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcDockSubVehicle);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(dockShip);
        writer.WritePackedUInt32((uint)pd);
        writer.Write(vehicleShip);
        writer.WritePackedUInt32((uint)pv);
        SendRPCInternal(writer, 0, "RpcDockSubVehicle");
    }
    public void CallRpcSendSubVehiclePostion(SubVehicle.SubVehiclePositionMessage svpm)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcSendSubVehiclePostion called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcSendSubVehiclePostion);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        Unity.GeneratedNetworkCode._WriteSubVehiclePositionMessage_SubVehicle(writer, svpm);
        SendRPCInternal(writer, 2, "RpcSendSubVehiclePostion");
    }
    public void CallRpcSyncGun(GameObject ship, ushort p, uint shotsFired)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcSyncGun called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcSyncGun);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint)p);
        writer.WritePackedUInt32((uint)shotsFired);
        SendRPCInternal(writer, 0, "RpcSyncGun");
    }
    public void CallRpcDismountTurnable(GameObject ship, ushort p)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcDismountTurnable called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcDismountTurnable);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint)p);
        SendRPCInternal(writer, 0, "RpcDismountTurnable");
    }
    public void CallRpcActivateNetworkPart(GameObject part)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcActivateNetworkPart called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcActivateNetworkPart);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(part);
        SendRPCInternal(writer, 0, "RpcActivateNetworkPart");
    }
    public void CallRpcStartStorm(GameObject ship, ushort p, int x, int y)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcStartStorm called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcStartStorm);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint)p);
        writer.WritePackedUInt32((uint)x);
        writer.WritePackedUInt32((uint)y);
        SendRPCInternal(writer, 0, "RpcStartStorm");
    }
    public void CallRpcStartSiege(int x, int y, int startedByTeam, int wave, GameObject fort, ushort p)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcStartSiege called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcStartSiege);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.WritePackedUInt32((uint)x);
        writer.WritePackedUInt32((uint)y);
        writer.WritePackedUInt32((uint)startedByTeam);
        writer.WritePackedUInt32((uint)wave);
        writer.Write(fort);
        writer.WritePackedUInt32((uint)p);
        SendRPCInternal(writer, 0, "RpcStartSiege");
    }
    public void CallRpcFinishSiegeWave(GameObject fort, ushort p, int waveCompleted)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcFinishSiegeWave called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcFinishSiegeWave);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(fort);
        writer.WritePackedUInt32((uint)p);
        writer.WritePackedUInt32((uint)waveCompleted);
        SendRPCInternal(writer, 0, "RpcFinishSiegeWave");
    }
    public void CallRpcJoinSiegeWaveSuccess()
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcJoinSiegeWaveSuccess called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcJoinSiegeWaveSuccess);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        SendRPCInternal(writer, 0, "RpcJoinSiegeWaveSuccess");
    }
    public void CallRpcSyncSiegeShip(GameObject ship)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcSyncSiegeShip called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcSyncSiegeShip);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        SendRPCInternal(writer, 0, "RpcSyncSiegeShip");
    }
    public void CallRpcActivate(GameObject ship, ushort p)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcActivate called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcActivate);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint)p);
        SendRPCInternal(writer, 0, "RpcActivate");
    }
    public void CallRpcActivateFromClient(GameObject ship, ushort p)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcActivateFromClient called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcActivateFromClient);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint)p);
        SendRPCInternal(writer, 0, "RpcActivateFromClient");
    }
    public void CallRpcActivateGyro(GameObject ship, ushort p)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcActivateGyro called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcActivateGyro);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint)p);
        SendRPCInternal(writer, 0, "RpcActivateGyro");
    }
    public void CallRpcForceDismountWheel(GameObject ship, ushort p, GameObject player)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcForceDismountWheel called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcForceDismountWheel);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint)p);
        writer.Write(player);
        SendRPCInternal(writer, 0, "RpcForceDismountWheel");
    }
    public void CallRpcDismountWheel(GameObject ship, ushort p, GameObject player)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcDismountWheel called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcDismountWheel);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint)p);
        writer.Write(player);
        SendRPCInternal(writer, 0, "RpcDismountWheel");
    }
    public void CallRpcMountWheel(GameObject ship, ushort p)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcMountWheel called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcMountWheel);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint)p);
        SendRPCInternal(writer, 0, "RpcMountWheel");
    }
    public void CallRpcSyncWellPressure(GameObject ship, ushort pnum, int p)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcSyncWellPressure called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcSyncWellPressure);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint)pnum);
        writer.WritePackedUInt32((uint)p);
        SendRPCInternal(writer, 0, "RpcSyncWellPressure");
    }
    public void CallRpcEndMagDriveCharge(GameObject ship, ushort pnum)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcEndMagDriveCharge called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcEndMagDriveCharge);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint)pnum);
        SendRPCInternal(writer, 0, "RpcEndMagDriveCharge");
    }
    public void CallRpcStartMagDriveDischarge(GameObject ship, ushort pnum)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcStartMagDriveDischarge called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcStartMagDriveDischarge);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint)pnum);
        SendRPCInternal(writer, 0, "RpcStartMagDriveDischarge");
    }
    public void CallRpcStartMagDriveCharge(GameObject ship, ushort pnum, Vector3 direction)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcStartMagDriveCharge called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcStartMagDriveCharge);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint)pnum);
        writer.Write(direction);
        SendRPCInternal(writer, 0, "RpcStartMagDriveCharge");
    }
    public void CallRpcRequestMatchTimeUpdate(float t)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcRequestMatchTimeUpdate called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcRequestMatchTimeUpdate);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(t);
        SendRPCInternal(writer, 0, "RpcRequestMatchTimeUpdate");
    }
    public void CallRpcShipDestroyedReward(int bounty, GameObject sm, int special)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcShipDestroyedReward called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcShipDestroyedReward);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.WritePackedUInt32((uint)bounty);
        writer.Write(sm);
        writer.WritePackedUInt32((uint)special);
        SendRPCInternal(writer, 0, "RpcShipDestroyedReward");
    }
    public void CallRpcCallLightning(Vector3 p)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcCallLightning called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcCallLightning);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(p);
        SendRPCInternal(writer, 0, "RpcCallLightning");
    }
    public void CallRpcServerDamagePlayer(int damage, GameObject target)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcServerDamagePlayer called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcServerDamagePlayer);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.WritePackedUInt32((uint)damage);
        writer.Write(target);
        SendRPCInternal(writer, 0, "RpcServerDamagePlayer");
    }
    public void CallRpcDamageManyParts(GameObject ship, int[] hpHashes)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcDamageManyParts called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcDamageManyParts);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        Unity.GeneratedNetworkCode._WriteArrayInt32_None(writer, hpHashes);
        SendRPCInternal(writer, 0, "RpcDamageManyParts");
    }
    public void CallRpcDamagePart(shipPart.DamageMessage dm)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcDamagePart called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcDamagePart);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        Unity.GeneratedNetworkCode._WriteDamageMessage_shipPart(writer, dm);
        SendRPCInternal(writer, 0, "RpcDamagePart");
    }
    public void CallRpcPropagateDamage(int[] killedPartIDs, GameObject ship)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcPropagateDamage called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcPropagateDamage);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        Unity.GeneratedNetworkCode._WriteArrayInt32_None(writer, killedPartIDs);
        writer.Write(ship);
        SendRPCInternal(writer, 0, "RpcPropagateDamage");
    }
    public void CallRpcAcceptRepairs(int cost)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcAcceptRepairs called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcAcceptRepairs);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.WritePackedUInt32((uint)cost);
        SendRPCInternal(writer, 0, "RpcAcceptRepairs");
    }
    public void CallRpcAcceptRebuild(GameObject ship)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcAcceptRebuild called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcAcceptRebuild);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        SendRPCInternal(writer, 0, "RpcAcceptRebuild");
    }
    public void CallRpcRefuseRepairs(float t)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcRefuseRepairs called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcRefuseRepairs);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(t);
        SendRPCInternal(writer, 0, "RpcRefuseRepairs");
    }
    public void CallRpcSyncTurretPartTarget(GameObject ship, ushort p, GameObject target, ushort subTarget)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcSyncTurretPartTarget called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcSyncTurretPartTarget);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint)p);
        writer.Write(target);
        writer.WritePackedUInt32((uint)subTarget);
        SendRPCInternal(writer, 1, "RpcSyncTurretPartTarget");
    }
    public void CallRpcSyncTurretPlayerTarget(GameObject ship, ushort p, GameObject target)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcSyncTurretPlayerTarget called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcSyncTurretPlayerTarget);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint)p);
        writer.Write(target);
        SendRPCInternal(writer, 1, "RpcSyncTurretPlayerTarget");
    }
    public void CallRpcRotateTurret(GameObject ship, ushort p, Quaternion desiredRot)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcRotateTurret called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcRotateTurret);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(ship);
        writer.WritePackedUInt32((uint)p);
        writer.Write(desiredRot);
        SendRPCInternal(writer, 2, "RpcRotateTurret");
    }
    public void CallRpcSyncIssuedPing(Vector3 globalLocation, int pingType, bool fromCaptain, int t)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcSyncIssuedPing called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcSyncIssuedPing);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(globalLocation);
        writer.WritePackedUInt32((uint)pingType);
        writer.Write(fromCaptain);
        writer.WritePackedUInt32((uint)t);
        SendRPCInternal(writer, 0, "RpcSyncIssuedPing");
    }
    public void CallRpcIssuePing(Vector3 globalLocation, int pingType)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcIssuePing called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcIssuePing);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(globalLocation);
        writer.WritePackedUInt32((uint)pingType);
        SendRPCInternal(writer, 0, "RpcIssuePing");
    }
    public void CallRpcSendNotification(string notification)
    {
        if (!NetworkServer.active)
        {
            UnityEngine.Debug.LogError("RPC Function RpcSendNotification called on client.");
            return;
        }
        NetworkWriter writer = new NetworkWriter();
        writer.Write((short)0);
        writer.Write((short)2);
        writer.WritePackedUInt32((uint)kRpcRpcSendNotification);
        writer.Write(GetComponent<NetworkIdentity>().netId);
        writer.Write(notification);
        SendRPCInternal(writer, 0, "RpcSendNotification");
    }
}
