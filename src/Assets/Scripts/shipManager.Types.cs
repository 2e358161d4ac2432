/*
 * Declares the enums, constant tables, callback delegates and two helper classes used by the
 * partial shipManager. JointSet holds up to three JointLinker entries and reports when its count
 * falls to zero. PreCombine keeps bone, mesh and size buffers for merging renderers into one
 * group. Its Reset starts a new group around a single renderer whose vertex range begins at index
 * zero.
 */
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

    /// <summary>
    /// Each non-zero value is a separate single bit, so several states can be combined in one int
    /// with | and tested with &amp;.
    /// </summary>
    public enum disabledStatus
    {
        none = 0x000,
        grounded = 0x002,
        pressureless = 0x004,
        clipped = 0x008,
        disarmed = 0x010
    }

    // values of the int shipManager.special (1, 2 and 5-7 are used as numbers elsewhere)
    public static class SpecialVariants
    {
        public const int heliumSalesman = 3;
        public const int cameraMan = 4;
        public const int whale = 8;
    }

    // values of the int shipManager.buffEffect (see ServerBuffShip)
    public static class BuffEffecs
    {
        public const int ghost = 1;
    }
    #endregion Enums

    public delegate void ApplyThrustsCallback();

    public delegate void FinalizeParts();

    public delegate void GetCapacitorPressure();

    /// <summary>
    /// Every handler receives the same int by reference, so each one can read and change the value
    /// the previous handler left.
    /// </summary>
    public delegate void GetPressureDraw(ref int draw);

    public delegate void GetThrustsCallback();

    public delegate void GiveCapacitorPressure();

    public delegate void ShipEnteredCellCallback(shipManager sm);

    public delegate void ShipRebuildStartedServerCallback();

    /// <summary>
    /// Groups JointLinker entries, with jointCount kept beside the list as the number of joints
    /// added minus the number removed.
    /// </summary>
    private class JointSet
    {
        public List<JointLinker> joints = new List<JointLinker>();
        public int jointCount;

        /// <summary>
        /// Always decrements jointCount, and returns true once it reaches zero so the caller knows
        /// the set has emptied.
        /// </summary>
        public bool Remove(JointLinker j)
        {
            this.joints.Remove(j);
            --this.jointCount;
            return this.jointCount == 0;
        }

        /// <summary>
        /// Refuses a fourth joint: once jointCount reaches 3 the joint is not added and false is
        /// returned.
        /// </summary>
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

    /// <summary>
    /// Accumulates what is needed to merge several renderers into one mesh, and counts how many
    /// meshes, triangles and vertices are in the current group.
    /// </summary>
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
        /// <summary>
        /// Set once, when the object is created, to whether the lowest quality level (index 0) is
        /// active; later changes to quality are not picked up.
        /// </summary>
        public bool flag = (QualitySettings.GetQualityLevel() == 0);

        /// <summary>
        /// Replaces every list with a new empty one instead of clearing it, so any list handed out
        /// earlier keeps its contents. For example, a renderer with 120 vertices and 40 triangles
        /// gets vStart 0 and vEnd 120, and the group starts with vertexCount 120, triangleCount 40
        /// and meshesCombined 0.
        /// </summary>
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
