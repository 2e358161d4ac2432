using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;

public partial class shipManager : NetworkBehaviour
{
    #region Enums
    public enum CrewOrders
    {
        freeFire,
        standDown,
        targetEngines,
        targetWeapons,
        targetBalloons,
        targetCrew,
        targetProps,
        reload,
        targetDeployables,
    }

    public enum TargetingAggression
    {
        passive,
        defensive,
        aggressive
    }

    public enum disabledStatus
    {
        none = 0x000,
        grounded = 0x002,
        pressureless = 0x004,
        clipped = 0x008,
        disarmed = 0x010
    }
    #endregion Enums

    static shipManager()
    {
        kCmdCmdSetOrders = -1448546602;
        NetworkBehaviour.RegisterCommandDelegate(typeof(shipManager), kCmdCmdSetOrders, new NetworkBehaviour.CmdDelegate(InvokeCmdCmdSetOrders));
        kCmdCmdRepairWave = -1590034153;
        NetworkBehaviour.RegisterCommandDelegate(typeof(shipManager), kCmdCmdRepairWave, new NetworkBehaviour.CmdDelegate(InvokeCmdCmdRepairWave));
        kCmdCmdSendControlState = 489785613;
        NetworkBehaviour.RegisterCommandDelegate(typeof(shipManager), kCmdCmdSendControlState, new NetworkBehaviour.CmdDelegate(InvokeCmdCmdSendControlState));
        kRpcRpcSetBounty = 879055238;
        NetworkBehaviour.RegisterRpcDelegate(typeof(shipManager), kRpcRpcSetBounty, new NetworkBehaviour.CmdDelegate(InvokeRpcRpcSetBounty));
        kRpcRpcDestroyShip = 1101549807;
        NetworkBehaviour.RegisterRpcDelegate(typeof(shipManager), kRpcRpcDestroyShip, new NetworkBehaviour.CmdDelegate(InvokeRpcRpcDestroyShip));
        kRpcRpcSetOrders = 1253489600;
        NetworkBehaviour.RegisterRpcDelegate(typeof(shipManager), kRpcRpcSetOrders, new NetworkBehaviour.CmdDelegate(InvokeRpcRpcSetOrders));
        kRpcRpcSyncOrders = 423232167;
        NetworkBehaviour.RegisterRpcDelegate(typeof(shipManager), kRpcRpcSyncOrders, new NetworkBehaviour.CmdDelegate(InvokeRpcRpcSyncOrders));
        kRpcRpcSyncAgression = -134834835;
        NetworkBehaviour.RegisterRpcDelegate(typeof(shipManager), kRpcRpcSyncAgression, new NetworkBehaviour.CmdDelegate(InvokeRpcRpcSyncAgression));
        kRpcRpcMarkExtracted = 1410836972;
        NetworkBehaviour.RegisterRpcDelegate(typeof(shipManager), kRpcRpcMarkExtracted, new NetworkBehaviour.CmdDelegate(InvokeRpcRpcMarkExtracted));
        kRpcRpcAddAIGunner = 1870986717;
        NetworkBehaviour.RegisterRpcDelegate(typeof(shipManager), kRpcRpcAddAIGunner, new NetworkBehaviour.CmdDelegate(InvokeRpcRpcAddAIGunner));
        kRpcRpcRemoveAIGunner = -365610770;
        NetworkBehaviour.RegisterRpcDelegate(typeof(shipManager), kRpcRpcRemoveAIGunner, new NetworkBehaviour.CmdDelegate(InvokeRpcRpcRemoveAIGunner));
        kRpcRpcSyncColorPalette = -695943206;
        NetworkBehaviour.RegisterRpcDelegate(typeof(shipManager), kRpcRpcSyncColorPalette, new NetworkBehaviour.CmdDelegate(InvokeRpcRpcSyncColorPalette));
        kRpcRpcRebuildComplete = 1977705869;
        NetworkBehaviour.RegisterRpcDelegate(typeof(shipManager), kRpcRpcRebuildComplete, new NetworkBehaviour.CmdDelegate(InvokeRpcRpcRebuildComplete));
        kRpcRpcRebuildShip = 320952464;
        NetworkBehaviour.RegisterRpcDelegate(typeof(shipManager), kRpcRpcRebuildShip, new NetworkBehaviour.CmdDelegate(InvokeRpcRpcRebuildShip));
        kRpcRpcBuff = 1419627226;
        NetworkBehaviour.RegisterRpcDelegate(typeof(shipManager), kRpcRpcBuff, new NetworkBehaviour.CmdDelegate(InvokeRpcRpcBuff));
        kRpcRpcAddParcelBatchToCargo = -1461253398;
        NetworkBehaviour.RegisterRpcDelegate(typeof(shipManager), kRpcRpcAddParcelBatchToCargo, new NetworkBehaviour.CmdDelegate(InvokeRpcRpcAddParcelBatchToCargo));
        kRpcRpcDestroyCargoOnShip = 2057213316;
        NetworkBehaviour.RegisterRpcDelegate(typeof(shipManager), kRpcRpcDestroyCargoOnShip, new NetworkBehaviour.CmdDelegate(InvokeRpcRpcDestroyCargoOnShip));
        kRpcRpcDamageShipForRescue = -642399158;
        NetworkBehaviour.RegisterRpcDelegate(typeof(shipManager), kRpcRpcDamageShipForRescue, new NetworkBehaviour.CmdDelegate(InvokeRpcRpcDamageShipForRescue));
        kRpcRpcRepairShip = 568596656;
        NetworkBehaviour.RegisterRpcDelegate(typeof(shipManager), kRpcRpcRepairShip, new NetworkBehaviour.CmdDelegate(InvokeRpcRpcRepairShip));
        kRpcRpcRefillTools = 595790046;
        NetworkBehaviour.RegisterRpcDelegate(typeof(shipManager), kRpcRpcRefillTools, new NetworkBehaviour.CmdDelegate(InvokeRpcRpcRefillTools));
        kRpcRpcRefillScrap = 594511572;
        NetworkBehaviour.RegisterRpcDelegate(typeof(shipManager), kRpcRpcRefillScrap, new NetworkBehaviour.CmdDelegate(InvokeRpcRpcRefillScrap));
        kRpcRpcRepairWave = 568709485;
        NetworkBehaviour.RegisterRpcDelegate(typeof(shipManager), kRpcRpcRepairWave, new NetworkBehaviour.CmdDelegate(InvokeRpcRpcRepairWave));
        kRpcRpcCallToCell = 48052162;
        NetworkBehaviour.RegisterRpcDelegate(typeof(shipManager), kRpcRpcCallToCell, new NetworkBehaviour.CmdDelegate(InvokeRpcRpcCallToCell));
        NetworkCRC.RegisterBehaviour("shipManager", 0);
    }

    public override bool OnSerialize(NetworkWriter writer, bool forceAll)
    {
        if (forceAll)
        {
            writer.Write(this.fThrust);
            writer.Write(this.vTurn);
            writer.Write(this.uLift);
            writer.Write(this.portOwner);
            writer.Write(this.firePort);
            writer.Write(this.starboardOwner);
            writer.Write(this.fireStarboard);
            writer.Write(this.aftOwner);
            writer.Write(this.fireAft);
            writer.Write(this.forwardOwner);
            writer.Write(this.fireForward);
            return true;
        }
        bool flag = false;
        if ((base.syncVarDirtyBits & 1u) != 0u)
        {
            if (!flag)
            {
                writer.WritePackedUInt32(base.syncVarDirtyBits);
                flag = true;
            }
            writer.Write(this.fThrust);
        }
        if ((base.syncVarDirtyBits & 2u) != 0u)
        {
            if (!flag)
            {
                writer.WritePackedUInt32(base.syncVarDirtyBits);
                flag = true;
            }
            writer.Write(this.vTurn);
        }
        if ((base.syncVarDirtyBits & 4u) != 0u)
        {
            if (!flag)
            {
                writer.WritePackedUInt32(base.syncVarDirtyBits);
                flag = true;
            }
            writer.Write(this.uLift);
        }
        if ((base.syncVarDirtyBits & 8u) != 0u)
        {
            if (!flag)
            {
                writer.WritePackedUInt32(base.syncVarDirtyBits);
                flag = true;
            }
            writer.Write(this.portOwner);
        }
        if ((base.syncVarDirtyBits & 16u) != 0u)
        {
            if (!flag)
            {
                writer.WritePackedUInt32(base.syncVarDirtyBits);
                flag = true;
            }
            writer.Write(this.firePort);
        }
        if ((base.syncVarDirtyBits & 32u) != 0u)
        {
            if (!flag)
            {
                writer.WritePackedUInt32(base.syncVarDirtyBits);
                flag = true;
            }
            writer.Write(this.starboardOwner);
        }
        if ((base.syncVarDirtyBits & 64u) != 0u)
        {
            if (!flag)
            {
                writer.WritePackedUInt32(base.syncVarDirtyBits);
                flag = true;
            }
            writer.Write(this.fireStarboard);
        }
        if ((base.syncVarDirtyBits & 128u) != 0u)
        {
            if (!flag)
            {
                writer.WritePackedUInt32(base.syncVarDirtyBits);
                flag = true;
            }
            writer.Write(this.aftOwner);
        }
        if ((base.syncVarDirtyBits & 256u) != 0u)
        {
            if (!flag)
            {
                writer.WritePackedUInt32(base.syncVarDirtyBits);
                flag = true;
            }
            writer.Write(this.fireAft);
        }
        if ((base.syncVarDirtyBits & 512u) != 0u)
        {
            if (!flag)
            {
                writer.WritePackedUInt32(base.syncVarDirtyBits);
                flag = true;
            }
            writer.Write(this.forwardOwner);
        }
        if ((base.syncVarDirtyBits & 1024u) != 0u)
        {
            if (!flag)
            {
                writer.WritePackedUInt32(base.syncVarDirtyBits);
                flag = true;
            }
            writer.Write(this.fireForward);
        }
        if (!flag)
        {
            writer.WritePackedUInt32(base.syncVarDirtyBits);
        }
        return flag;
    }

    public override void OnDeserialize(NetworkReader reader, bool initialState)
    {
        if (initialState)
        {
            this.fThrust = reader.ReadSingle();
            this.vTurn = reader.ReadSingle();
            this.uLift = reader.ReadSingle();
            this.___portOwnerNetId = reader.ReadNetworkId();
            this.firePort = reader.ReadBoolean();
            this.___starboardOwnerNetId = reader.ReadNetworkId();
            this.fireStarboard = reader.ReadBoolean();
            this.___aftOwnerNetId = reader.ReadNetworkId();
            this.fireAft = reader.ReadBoolean();
            this.___forwardOwnerNetId = reader.ReadNetworkId();
            this.fireForward = reader.ReadBoolean();
            return;
        }
        int num = (int)reader.ReadPackedUInt32();
        if ((num & 1) != 0)
        {
            this.fThrust = reader.ReadSingle();
        }
        if ((num & 2) != 0)
        {
            this.vTurn = reader.ReadSingle();
        }
        if ((num & 4) != 0)
        {
            this.uLift = reader.ReadSingle();
        }
        if ((num & 8) != 0)
        {
            this.portOwner = reader.ReadGameObject();
        }
        if ((num & 16) != 0)
        {
            this.firePort = reader.ReadBoolean();
        }
        if ((num & 32) != 0)
        {
            this.starboardOwner = reader.ReadGameObject();
        }
        if ((num & 64) != 0)
        {
            this.fireStarboard = reader.ReadBoolean();
        }
        if ((num & 128) != 0)
        {
            this.aftOwner = reader.ReadGameObject();
        }
        if ((num & 256) != 0)
        {
            this.fireAft = reader.ReadBoolean();
        }
        if ((num & 512) != 0)
        {
            this.forwardOwner = reader.ReadGameObject();
        }
        if ((num & 1024) != 0)
        {
            this.fireForward = reader.ReadBoolean();
        }
    }

    public override void PreStartClient()
    {
        if (!___portOwnerNetId.IsEmpty())
        {
            NetworkportOwner = ClientScene.FindLocalObject(___portOwnerNetId);
        }
        if (!___starboardOwnerNetId.IsEmpty())
        {
            NetworkstarboardOwner = ClientScene.FindLocalObject(___starboardOwnerNetId);
        }
        if (!___aftOwnerNetId.IsEmpty())
        {
            NetworkaftOwner = ClientScene.FindLocalObject(___aftOwnerNetId);
        }
        if (!___forwardOwnerNetId.IsEmpty())
        {
            NetworkforwardOwner = ClientScene.FindLocalObject(___forwardOwnerNetId);
        }
    }

    public delegate void ApplyThrustsCallback();

    public delegate void FinalizeParts();

    public delegate void GetCapacitorPressure();

    public delegate void GetPressureDraw(ref int draw);

    public delegate void GetThrustsCallback();

    public delegate void GiveCapacitorPressure();

    public delegate void ShipEnteredCellCallback(shipManager sm);

    public delegate void ShipRebuildStartedServerCallback();

    private class JointSet
    {
        public List<JointLinker> joints = new List<JointLinker>();
        public int jointCount;

        public bool Remove(JointLinker j)
        {
            this.joints.Remove(j);
            --this.jointCount;
            return this.jointCount == 0;
        }

        public bool Add(JointLinker j)
        {
            if (this.jointCount >= 3)
            {
                return false;
            }
            else
            {
                this.joints.Add(j);
                ++this.jointCount;
                return true;
            }
        }
    }

    private class PreCombine
    {
        public List<BoneWeight> boneWeights = new List<BoneWeight>();
        public List<Matrix4x4> boneMatrix = new List<Matrix4x4>();
        public List<Transform> boneTransforms = new List<Transform>();
        public List<CombineInstance> list = new List<CombineInstance>();
        public List<GroupableRend> rends = new List<GroupableRend>();
        public int meshesCombined;
        public int triangleCount;
        public int vertexCount;
        public bool flag = (QualitySettings.GetQualityLevel() == 0);

        public void Reset(GroupableRend gr, int meshVertexCount, int meshTriangleCount)
        {
            this.boneWeights = new List<BoneWeight>();
            this.boneMatrix = new List<Matrix4x4>();
            this.boneTransforms = new List<Transform>();
            this.list = new List<CombineInstance>();
            this.rends = new List<GroupableRend>();
            this.triangleCount = meshTriangleCount;
            //make mesh indexstart at 0, and have all surrounding meshes start after it
            gr.vStart = 0;
            this.vertexCount = gr.vEnd = gr.vStart + meshVertexCount;
            this.meshesCombined = 0;
        }
    }
}
