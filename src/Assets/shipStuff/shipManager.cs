/*
 * Merges a ship's many small part meshes into a few combined meshes per material group, then keeps
 * those meshes in step with later vertex, UV and material changes. Condense appends each part not
 * yet merged to its group's pending list, and flushes the group into a finished mesh through
 * FinalizeCombine when the group passes the vertex or triangle limit. FinishCombines flushes every
 * remaining group one physics step apart, sets up LOD, applies any pending material swap and
 * raises CombinesCompleteEvent. The per-group arrays (combineMFs, combineRends, combineTypes,
 * combineVerts, combineUV2) share one index, meshGroup. The weather passes edit the cached arrays,
 * and ReshadeCombines or RebuildCombines copy them back into the meshes, usually when LateUpdate
 * finds their deferred flags set.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class shipManager : NetworkBehaviour
{
    public TargetingAggression targetingAggression = TargetingAggression.defensive;
    /// <summary>
    /// Nine display labels kept in a fixed order, so anything that indexes into this array depends
    /// on that order.
    /// </summary>
    private readonly string[] orderDescriptions = new string[] { "Fire at Will", "Hold Fire", "Target Engines", "Target Weapons", "Target Balloons", "Target Crew", "Target Propellers", "Reload Turrets", "Target Deployables" };
    /// <summary>
    /// Only the part-targeting orders are listed here; fire at will, hold fire, crew, reload and
    /// deployable orders are not.
    /// </summary>
    private readonly CrewOrders[] randomOrders = new CrewOrders[] { CrewOrders.targetEngines, CrewOrders.targetBalloons, CrewOrders.targetWeapons, CrewOrders.targetProps };
    /// <summary>
    /// Sets, so each attacking ship or player is held at most once however often it deals damage.
    /// </summary>
    private HashSet<shipManager> damagedByShips = new HashSet<shipManager>();
    private HashSet<playerHP> damagedByPlayers = new HashSet<playerHP>();
    public float accuracyMultiplier = 1;
    public float damageMultiplier = 1;
    /// <summary>
    /// Seeded with int.MaxValue so that any real firepower value compared against it is lower.
    /// </summary>
    private int lowestFirePower = int.MaxValue;
    private List<shipPart> firePowerParts = new List<shipPart>();
    [System.NonSerialized] public List<FPIncentive> firepowerIncentives = new List<FPIncentive>();
    private int _team = -1;
    [System.NonSerialized]
    public int spawnedOnTeam = -1;
    [SerializeField]
    private float altMod = .1f;
    [SerializeField]
    private float altSoftCap = 150;
    [SerializeField]
    private float altMassMod = 10000;
    [SerializeField]
    private float altVelMod = 100;
    [System.NonSerialized]
    public bool acceptJoints = true;
    private float airSpace = 100f;
    /// <summary>
    /// Starts far outside ordinary cell coordinates, so the first real cell compares as different.
    /// </summary>
    private Vector2Int lastCell = new Vector2Int(-1000, -1000);
    private readonly string[] bountyReasons = new string[] { "Wanted: Attacking a Bountyless Ship", "Wanted: Destroying a Ship", "Wanted: Air Space Violation", "Wanted: Raised the Black Flag" };
    private readonly Color piracyColor = new Color(.3f, .3f, .3f);
    private int nearbyRange = 1;
    private Vector2Int dif = Vector2Int.zero;
    private List<Vector2Int> newNearbyCells = new List<Vector2Int>();
    private List<Vector2Int> oldNearbyCells = new List<Vector2Int>();
    public bool hasPressure = true;
    private bool simulate = true;
    /// <summary>
    /// Both thresholds are stored squared (2000² and 1900²), so they compare against squared
    /// distances without a square root; the 100-unit gap between the off and on values keeps the
    /// two switches apart.
    /// </summary>
    private float collisionsOffDistance = 2000f * 2000f;
    private float collisionsOnDistance = 1900f * 1900f;
    private float speedBoostRange = 450;
    private float speedBoostRangeFalloff = 200;
    private float speedBoostAngle = 35;
    private float speedBoostAngleFalloff = 15;
    private readonly float thrustMultiplier = 1.53f;
    private readonly float maxBonusThrustPercent = .1f;
    [SerializeField]
    private float maxTorquePercent = .1f;
    [SerializeField]
    private float waterDrag = .01f;
    private Vector2 CoLPlanar = Vector2.one;
    [SerializeField]
    private float MaxAngularV = 20;
    private Vector3 rudderSwayReduction = new Vector3(.25f, 1, .25f);
    private Vector3 rudderReactionReduction = new Vector3(1, 1, .1f);
    [System.NonSerialized] public Vector3 bonusInertia = new Vector3(200, 200, 200);
    public turret[] aiGunnerSlot = new turret[2];
    public float timeLastDamaged = float.MinValue;
    public float timeLastDamagedExtract = float.MinValue;
    /// <summary>
    /// Start with five slots, but FinalizeCombine reallocates both arrays to combineToFinalize + 1
    /// entries and copies across only the entries below that index.
    /// </summary>
    [System.NonSerialized] public Vector2[][] combineUV2 = new Vector2[5][];
    [System.NonSerialized] public Vector3[][] combineVerts = new Vector3[5][];
    public Material[] partMaterials = new Material[0];
    /// <summary>
    /// Holds indices into the combine arrays, for groups of material types 0, 2, 5 and 8 only; the
    /// weather passes and ReshadeCombines touch only these groups.
    /// </summary>
    private List<int> shadeableRends = new List<int>();
    private float maxRamDamage = 1000f;
    private bool firePowerLegal = true;
    private readonly Vector2Int[] francisDrakeDestination = new Vector2Int[] { new Vector2Int(11, 2), new Vector2Int(0, 0), new Vector2Int(1, 10), new Vector2Int(10, 10), new Vector2Int(11, 2) };
    private LOD[] levelsOfDetail = new LOD[3];
    /// <summary>
    /// Squared distances (35², 275², 2500²) with float.MaxValue last, so every squared distance
    /// falls under some bound.
    /// </summary>
    private float[] squareDetailDistances = new float[] { 35 * 35, 275 * 275, 2500 * 2500, float.MaxValue };
    #region Bonus Thrust
    private float tempMaxBoost = 1;
    private float maxBoost = 1;
    #endregion
    #region Buoyancy
    [System.NonSerialized] public Vector3 gravityForce = new Vector3(0, -10, 0);
    private Vector3 waterDragTorqueReduction = new Vector3(1, .25f, 1);
    private Vector3 centerOfSubmersibleBuoyancy = Vector3.zero;
    #endregion
    #region  Vector Caching
    private readonly Vector3 zero = Vector3.zero;
    private readonly Vector3 forward = Vector3.forward;
    private readonly Vector3 right = Vector3.right;
    private readonly Vector3 up = Vector3.up;
    private readonly Vector3 upRight = Vector3.up + Vector3.right;
    private readonly Vector3 upForward = Vector3.up + Vector3.forward;
    private readonly Vector3 forwardRight = Vector3.forward + Vector3.right;
    /// <summary>
    /// Component-wise multiplying by (1,0,1) zeroes the y part of a vector.
    /// </summary>
    private Vector3 flattener = new Vector3(1, 0, 1);
    #endregion
    #region Force Panning Vars
    public Vector3 totalRelativeRawBonusForce = Vector3.zero;
    public Vector3 totalRelativeBonusForce = Vector3.zero;
    public Vector3 totalRelativeRawForce = Vector3.zero;
    public Vector3 totalRelativeForce = Vector3.zero;
    public Vector3 totalRelativeForceHeightUnlimited = Vector3.zero;
    public Vector3 totalRelativeRawTorque = Vector3.zero;
    public Vector3 totalRelativeTorques = Vector3.zero;
    #endregion
    public float forceReduction = 1;
    private int maxAIGunners = 2;
    public QuestManager.Cosmetic[] shipCosmetics = new QuestManager.Cosmetic[]{QuestManager.Cosmetic.defaultHardWood, QuestManager.Cosmetic.defaultStructure, QuestManager.Cosmetic.defaultCanvas,
        QuestManager.Cosmetic.defaultPipe, QuestManager.Cosmetic.defaultInsulation, QuestManager.Cosmetic.defaultStructureAccent, QuestManager.Cosmetic.defaultSoftWood, QuestManager.Cosmetic.defaultSail, QuestManager.Cosmetic.redSails,
        QuestManager.Cosmetic.blueSails, QuestManager.Cosmetic.greenSails, QuestManager.Cosmetic.yellowSails, QuestManager.Cosmetic.purpleSails, QuestManager.Cosmetic.blackSails, QuestManager.Cosmetic.orangeSail, QuestManager.Cosmetic.tanSail,
    QuestManager.Cosmetic.redCanvas, QuestManager.Cosmetic.blueCanvas, QuestManager.Cosmetic.greenCanvas, QuestManager.Cosmetic.yellowCanvas, QuestManager.Cosmetic.purpleCanvas, QuestManager.Cosmetic.blackCanvas, QuestManager.Cosmetic.orangeCanvas, QuestManager.Cosmetic.whiteCanvas,
        QuestManager.Cosmetic.deepRedStripe, QuestManager.Cosmetic.deepBlueStripe, QuestManager.Cosmetic.deepGreenStripe, QuestManager.Cosmetic.deepOrangeStripe, QuestManager.Cosmetic.deepPurpleStripe, QuestManager.Cosmetic.deepYellowStripe, QuestManager.Cosmetic.deepBlackStripe};
    public int[] colorSwapsApplied = new int[] { };
    #region HP/Damage Buff
    public float hpBuff = 1, dmgBuff = 1;
    #endregion
    #region Joint Vars
    private Dictionary<shipManager, JointSet> jointSets = new Dictionary<shipManager, JointSet>();
    #endregion
    #region Ship-Wide Parts    
    /// <summary>
    /// -1 means no swap has been requested; otherwise it indexes materialSwapOptions, set by
    /// ReplaceMaterials(int) and read again in FinishCombines.
    /// </summary>
    private int materialReplacement = -1;
    private List<ShipWidePartData> shipWidePartDatas = new List<ShipWidePartData>();

    // The ship's one shared T for this key, made (and created = true) on first request.
    public T GetShipWidePartData<T>(out bool created, int key) where T : ShipWidePartData, new()
    {
        // Linear scan. A match needs both the runtime type T and the id, so one key can hold
        // separate entries of different types.
        foreach (ShipWidePartData data in shipWidePartDatas)
        {
            if (data is T found && data.id == key)
            {
                created = false;
                return found;
            }
        }
        // Create runs before the entry is added, so if Create throws, nothing is stored and the
        // next request tries again.
        T newData = new T();
        newData.id = key;
        newData.Create(this);
        shipWidePartDatas.Add(newData);
        created = true;
        return newData;
    }
    #endregion Ship-Wide Parts
    public void Condense(GroupableRend[] rends)
    {
        // Servers do no rendering, so they keep their part renderers and build no combines.
        if (!isClient) return;
        int pType;
        Renderer r;
        MeshFilter mf;
        PreCombine pc;
        foreach (GroupableRend rend in rends)
        {
            // vStart of -1 marks a part not yet merged; setting it below makes later calls skip
            // the part.
            if (rend.vStart == -1)
            {
                pType = rend.materialGroup;
                pc = preCombines[pType];
                // When the group's flag is set and the part has a low-quality version, the
                // full-detail components are destroyed and the low-quality mesh is merged in their
                // place.
                if (rend.lowQualityVersion && pc.flag)
                {
                    r = rend.GetComponent<Renderer>();
                    mf = rend.GetComponent<MeshFilter>();
                    Destroy(mf);
                    Destroy(r);
                    r = rend.lowQualityVersion;
                    mf = rend.lowQualityVersion.GetComponent<MeshFilter>();
                }
                else // normal
                {
                    r = rend.GetComponent<Renderer>();
                    mf = rend.GetComponent<MeshFilter>();
                }
                rend.vStart = pc.vertexCount;
                // A part with no mesh gets an empty range (vStart equal to vEnd), is logged and
                // skipped, and keeps its components.
                if (!mf.sharedMesh)
                {
                    Debug.Log(mf.gameObject.name, mf.gameObject);
                    rend.vEnd = pc.vertexCount;
                    continue;
                }
                else
                    rend.vEnd = pc.vertexCount + mf.sharedMesh.vertices.Length * mf.sharedMesh.subMeshCount;
                // The range counts every vertex once per submesh: with 200 vertices, 2 submeshes
                // and a group count of 1000, the range is 1000 to 1400, and the group count
                // becomes 1400.
                pc.vertexCount = rend.vEnd;
                // Only submesh 0's triangles are counted, matching subMeshIndex 0 below.
                int triangleCount = mf.sharedMesh.GetTriangles(0).Length;
                pc.triangleCount += triangleCount;
                int numVerts = mf.sharedMesh.vertices.Length;
                if (mf.sharedMesh.subMeshCount > 1)
                    Debug.Log(mf.sharedMesh.name);
                // Types 2, 3 and 10 become skinned meshes; FinalizeCombine applies the same test.
                bool isSkinned = (pType == 2 | pType == 3 | pType == 10);
                // The totals already include this part, so the part that crosses 180000 triangles
                // or 64999 vertices closes the current group and starts the next one.
                if (pc.triangleCount > 180000 | pc.vertexCount > 64999)
                {
                    FinalizeCombine(pc.list, meshGroup, pType);

                    pc.Reset(rend, numVerts, triangleCount);
                    // Types 0, 2, 5 and 8 are the shadeable groups; FinishCombines uses the same
                    // list.
                    switch (pType)
                    {
                        case 0:
                        case 2:
                        case 5:
                        case 8:
                            shadeableRends.Add(meshGroup);
                            break;
                        default:
                            break;
                    }
                    meshGroup++;
                }
                pc.rends.Add(rend);
                CombineInstance combine = new CombineInstance();
                combine.mesh = mf.sharedMesh;
                // Writes uv2 on the source shared mesh, so every vertex starts at (1,1) before any
                // snow pass edits the combined copy.
                Vector2[] combineUVs = new Vector2[numVerts];
                Vector2 uv1 = Vector2.one;
                for (int j = 0; j < numVerts; j++)
                    combineUVs[j] = uv1;
                combine.mesh.uv2 = combineUVs;
                combine.transform = Matrix4x4.identity;
                Transform o = mf.transform;
                int ind = 0;
                // Premultiplies each local TRS while climbing to the ship root, so the matrix maps
                // mesh space to ship space. For example, an unrotated, unscaled mesh at (0,2,0)
                // under a parent at (5,0,0) gets a translation of (5,2,0).
                while (o != this.transform | ind > 1000)
                {
                    combine.transform = Matrix4x4.TRS(o.localPosition, o.localRotation, o.localScale) * combine.transform;
                    o = o.parent;
                    ind++;
                }

                rend.sourceMesh = mf.sharedMesh;
                rend.matrix = combine.transform;

                // Each part gets one bone: all its vertices weigh fully on bone index
                // meshesCombined, that bone is the part's own transform, and its bind pose is the
                // inverse of the ship-space matrix. Moving the part's transform therefore moves
                // its vertices inside the combined mesh.
                if (isSkinned)
                {
                    BoneWeight bw = new BoneWeight();
                    bw.boneIndex0 = pc.meshesCombined;
                    bw.weight0 = 1;
                    for (int j = 0; j < numVerts; j++)
                        pc.boneWeights.Add(bw);
                    pc.boneTransforms.Add(rend.transform);
                    pc.boneMatrix.Add(combine.transform.inverse);
                }
                combine.subMeshIndex = 0;
                pc.list.Add(combine);
                pc.meshesCombined++;

                // Once the mesh has been queued, the original renderer and filter are removed so
                // the part is drawn only through the combine.
                Destroy(mf);
                Destroy(r);
            }
        }
    }
    public void TestCombine()
    {
        // Builds a two-bone skinned quad on the ship object and plays a legacy clip that moves the
        // Lower bone along z from 0 to 3 and back over two seconds, ping-ponging.
        gameObject.AddComponent<Animation>();
        gameObject.AddComponent<SkinnedMeshRenderer>();
        SkinnedMeshRenderer r = base.GetComponent<SkinnedMeshRenderer>();
        Animation n = base.GetComponent<Animation>();

        Mesh m = new Mesh();

        m.vertices = new Vector3[] { new Vector3(-1, 20, 0), new Vector3(1, 20, 0), new Vector3(-1, 25, 0), new Vector3(1, 25, 0) };
        m.uv = new Vector2[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
        m.triangles = new int[] { 0, 1, 2, 1, 3, 2 };
        m.RecalculateNormals();
        r.material = new Material(Shader.Find("Diffuse"));

        BoneWeight[] weights = new BoneWeight[4];
        weights[0].boneIndex0 = 0;
        weights[0].weight0 = 1f;
        weights[1].boneIndex0 = 0;
        weights[1].weight0 = 1f;
        weights[2].boneIndex0 = 1;
        weights[2].weight0 = 1f;
        weights[3].boneIndex0 = 1;
        weights[3].weight0 = 1f;
        m.boneWeights = weights;

        Transform[] bones = new Transform[2];
        Matrix4x4[] bindPoses = new Matrix4x4[2];
        bones[0] = new GameObject("Lower").transform;
        bones[0].parent = base.transform;

        bones[0].localRotation = Quaternion.identity;
        bones[0].localPosition = new Vector3(0, 20, 0);
        // The bind pose maps root space into the bone's space, so the quad is undeformed while the
        // bone sits at its start position.
        bindPoses[0] = bones[0].worldToLocalMatrix * base.transform.localToWorldMatrix;
        bones[1] = new GameObject("Upper").transform;
        bones[1].parent = base.transform;

        bones[1].localRotation = Quaternion.identity;
        bones[1].localPosition = new Vector3(0, 25, 0);
        bindPoses[1] = bones[1].worldToLocalMatrix * base.transform.localToWorldMatrix;
        m.bindposes = bindPoses;

        r.bones = bones;
        r.sharedMesh = m;

        AnimationCurve aniCurve = new AnimationCurve();
        aniCurve.keys = new Keyframe[] { new Keyframe(0, 0, 0, 0), new Keyframe(1, 3, 0, 0), new Keyframe(2, 0, 0, 0) };

        AnimationClip clip = new AnimationClip();
        // The path "Lower" is relative to the object with the Animation, which is the bone's
        // parent here.
        clip.SetCurve("Lower", typeof(Transform), "m_LocalPosition.z", aniCurve);
        clip.legacy = true;
        clip.wrapMode = WrapMode.PingPong;
        n.AddClip(clip, "test");
        n.Play("test");
    }
    private IEnumerator FinishCombines()
    {
        // Make shipside combines.
        for (int i = 0; i < preCombines.Length; i++)
        {
            // Waits one physics step before each group, which spreads the cost of mesh combining
            // over several frames.
            yield return new WaitForFixedUpdate();
            // FinalizeCombine returns false for a group with no parts, in which case no index is
            // used and meshGroup stays the same.
            if (FinalizeCombine(preCombines[i].list, meshGroup, i))
            {
                switch (i)
                {
                    case 0:
                    case 2:
                    case 5:
                    case 8:
                        shadeableRends.Add(meshGroup);
                        break;
                    default:
                        break;
                }
                meshGroup++;
            }
        }
        yield return new WaitForFixedUpdate();
        ConfigureLOD();
        // Applies a swap requested through ReplaceMaterials(int) before the combines existed.
        if (materialReplacement > -1)
            ReplaceMaterials(materialSwapOptions[materialReplacement]);
        combinesComplete = true;
        CombinesCompleteEvent?.Invoke();
        // Condense and FinalizeCombine both read preCombines, so neither can run after this point.
        preCombines = null;
    }
    public void ReplaceMaterials(int m)
    {
        materialReplacement = m;
        // Before the combines are complete, only the index is stored and FinishCombines applies
        // it.
        if (combinesComplete)
            ReplaceMaterials(materialSwapOptions[materialReplacement]);
    }
    public void ReplaceMaterials(Material newMat)
    {
        Material[] newMats;
        // Mesh Renderers
        foreach (MeshRenderer rend in GetComponentsInChildren<MeshRenderer>())
        {
            // Unity's overloaded bool test also skips renderers that have been destroyed.
            if (rend)
            {
                newMats = new Material[rend.sharedMaterials.Length];
                for (int j = 0; j < newMats.Length; j++)
                    newMats[j] = newMat;
                rend.sharedMaterials = newMats;
            }
        }
        // Skinned Mesh Renderers
        foreach (SkinnedMeshRenderer rend in GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            if (rend)
            {
                newMats = new Material[rend.sharedMaterials.Length];
                for (int j = 0; j < newMats.Length; j++)
                    newMats[j] = newMat;
                rend.sharedMaterials = newMats;
            }
        }
        // Pilot dummies on turrets are hidden for good after a swap.
        foreach (turret t in sProps.turrets)
            if (t.pilotDummy)
                t.HideDummyForever();
    }

    public bool FinalizeCombine(List<CombineInstance> combine, int combineToFinalize, int m)
    {
        // Returns false on servers, so callers do not advance meshGroup there.
        if (!isClient) return false;

        bool found = false;
        // Tags every pending part of type m with the group index it is about to get; a type with
        // no parts makes no mesh.
        foreach (GroupableRend rend in preCombines[m].rends)
        {
            rend.meshGroup = combineToFinalize;
            found = true;
        }
        if (!found) return false;

        // Grows each parallel array to combineToFinalize + 1 entries, so index 3 gives length 4,
        // and keeps the entries that are already there.
        MeshFilter[] mfAssist = new MeshFilter[combineToFinalize + 1];
        for (int i = 0; i < combineMFs.Length; i++)
            mfAssist[i] = combineMFs[i];
        combineMFs = mfAssist;
        Renderer[] rendAssist = new Renderer[combineToFinalize + 1];
        for (int i = 0; i < combineRends.Length; i++)
            rendAssist[i] = combineRends[i];
        combineRends = rendAssist;
        int[] cTypeAssist = new int[combineToFinalize + 1];
        for (int i = 0; i < combineTypes.Length; i++)
            cTypeAssist[i] = combineTypes[i];
        combineTypes = cTypeAssist;
        Vector3[][] cVertsAssist = new Vector3[combineToFinalize + 1][];
        for (int i = 0; i < combineToFinalize; i++)
            cVertsAssist[i] = combineVerts[i];
        combineVerts = cVertsAssist;
        Vector2[][] cUV2Assist = new Vector2[combineToFinalize + 1][];
        for (int i = 0; i < combineToFinalize; i++)
            cUV2Assist[i] = combineUV2[i];
        combineUV2 = cUV2Assist;

        Mesh mesh = new Mesh();
        // Merges into a single submesh, and each CombineInstance's matrix places its vertices in
        // ship space.
        mesh.CombineMeshes(combine.ToArray(), true);
        combineTypes[combineToFinalize] = m;
        // Mesh.vertices returns a copy; this cached array is what RebuildCombines writes back into
        // the mesh.
        combineVerts[combineToFinalize] = mesh.vertices;
        mesh.MarkDynamic();
        // Make the actual meshrenderer, mesh, and material.
        Transform combineObj = new GameObject().transform;
        combineObj.parent = this.transform;
        combineObj.localPosition = Vector3.zero;
        combineObj.localRotation = Quaternion.identity;
        if (m == 2 | m == 3 | m == 10)
        {
            SkinnedMeshRenderer s = combineObj.gameObject.AddComponent<SkinnedMeshRenderer>();
            combineRends[combineToFinalize] = s;
            mesh.boneWeights = preCombines[m].boneWeights.ToArray();
            mesh.bindposes = preCombines[m].boneMatrix.ToArray();
            s.bones = preCombines[m].boneTransforms.ToArray();
            s.sharedMesh = mesh;
            // Fixed 50-unit bounds centred on the ship replace bone-driven bounds for culling.
            s.localBounds = new Bounds(Vector3.zero, Vector3.one * 50);
            combineUV2[combineToFinalize] = mesh.uv2;
            // Each vertex has a single bone, so one bone per vertex is enough.
            s.quality = SkinQuality.Bone1; // Set Skin Quality to Bone1.
        }
        else
        {
            combineMFs[combineToFinalize] = combineObj.gameObject.AddComponent<MeshFilter>();
            combineRends[combineToFinalize] = combineObj.gameObject.AddComponent<MeshRenderer>();
            combineMFs[combineToFinalize].sharedMesh = mesh;
            combineUV2[combineToFinalize] = combineMFs[combineToFinalize].sharedMesh.uv2;
        }
        // The material is chosen by material type, not by group index, so all groups of one type
        // share a material.
        combineRends[combineToFinalize].sharedMaterial = partMaterials[m];
        combineObj.name = "Combine " + meshGroup + " type " + m;

        return true;
    }
    #region Shipside Weathercocking
    private void RainifyCombine()
    {
        float shipHalfHeight = sProps.height / 2;
        float lerpValue;
        float temp;
        // Groups without a MeshFilter are skinned. The loop assumes that uv, uv2 and the cached
        // vertices have equal lengths.
        foreach (int i in shadeableRends)
        {
            if (combineUV2[i] != null)
            {
                // Rain lerping values
                Mesh combineMesh = combineMFs[i] ? combineMFs[i].sharedMesh : ((SkinnedMeshRenderer)combineRends[i]).sharedMesh;
                Vector2[] combineUVs = combineMesh.uv;
                for (int j = 0; j < combineUV2[i].Length; j++)
                {
                    // Pulls each UV toward the top of its 1/16 tile, more strongly higher up the
                    // hull. For example, with half-height 10 and y at 8, t = 0.4. A UV of 0.30
                    // lies in tile 4, whose top is 5/16 − 0.001 = 0.3115, and lerp(0.3115, 0.30,
                    // 0.4) gives about 0.3069. Vertices 7 or more units below half-height get t =
                    // 1 and stay as they are.
                    lerpValue = (shipHalfHeight - combineVerts[i][j].y) / 7f;
                    lerpValue = Mathf.Clamp(lerpValue, .4f, 1f);
                    temp = combineUVs[j].x * 16;
                    temp = ((int)temp + 1) / 16f - .001f;
                    temp = Mathf.Lerp(temp, combineUVs[j].x, lerpValue);
                    // Max ensures a coordinate only moves up and never leaves its tile downward.
                    temp = Mathf.Max(temp, combineUVs[j].x);
                    combineUVs[j].x = temp;
                    temp = combineUVs[j].y * 16;
                    temp = ((int)temp + 1) / 16f - .001f;
                    temp = Mathf.Lerp(temp, combineUVs[j].y, lerpValue);
                    temp = Mathf.Max(temp, combineUVs[j].y);
                    combineUVs[j].y = temp;
                }
                combineMesh.uv = combineUVs;
            }
        }
        ReshadeCombines();
    }
    private void SnowifyCombine()
    {
        float shipHalfHeight = sProps.height / 2;
        float lerpValue;
        float temp;
        foreach (int i in shadeableRends)
        {
            if (combineUV2[i] != null)
            {
                // Snow lerping values
                Mesh combineMesh = combineMFs[i] ? combineMFs[i].sharedMesh : ((SkinnedMeshRenderer)combineRends[i]).sharedMesh;
                Vector2[] combineUVs = combineMesh.uv;
                for (int j = 0; j < combineUV2[i].Length; j++)
                {
                    // Steeper than rain: the value is divided by 3.5. It is clamped to 0.25–0.9
                    // for the uv2 shade, but left unclamped for the UV blend, where Mathf.Lerp
                    // clamps t to 0–1 itself.
                    lerpValue = (shipHalfHeight - combineVerts[i][j].y) / 3.5f;
                    combineUV2[i][j].x = Mathf.Clamp(lerpValue, .25f, .9f);
                    temp = combineUVs[j].x * 16;
                    // Pulls UVs toward the bottom of the 1/16 tile. With half-height 10 and y at
                    // 9, t ≈ 0.286, uv2.x ≈ 0.286, and a UV of 0.30 moves to about 0.265. Vertices
                    // above half-height get t of 0 or less and land at the tile floor, 0.251.
                    temp = (int)temp / 16f + .001f;
                    temp = Mathf.Lerp(temp, combineUVs[j].x, lerpValue);
                    combineUVs[j].x = temp;
                    temp = combineUVs[j].y * 16;
                    temp = (int)temp / 16f + .001f;
                    temp = Mathf.Lerp(temp, combineUVs[j].y, lerpValue);
                    combineUVs[j].y = temp;
                }
                combineMesh.uv = combineUVs;
            }
        }
        ReshadeCombines();
    }
    #endregion Shipside Weathercocking
    #region Combined Rendering
    public void RebuildCombines()
    {
        // The flag is cleared before the client check, so on a server the request is used up
        // without any work.
        doRebuildCombines = false;
        if (!isClient) return;
        for (int i = 0; i < combineMFs.Length; i++)
        {
            // Groups without a MeshFilter hold a SkinnedMeshRenderer, as set up in
            // FinalizeCombine.
            if (combineMFs[i])
                combineMFs[i].sharedMesh.vertices = combineVerts[i];
            else
                ((SkinnedMeshRenderer)combineRends[i]).sharedMesh.vertices = combineVerts[i];
        }
    }
    public void ReshadeCombines()
    {
        doReshadeCombines = false;
        if (!isClient) return;
        foreach (int i in shadeableRends)
        {
            if (combineMFs[i])
                combineMFs[i].sharedMesh.uv2 = combineUV2[i];
            else
                ((SkinnedMeshRenderer)combineRends[i]).sharedMesh.uv2 = combineUV2[i];
        }
    }
    #endregion Combined Rendering
    private void TryRemovingAIGunner()
    {
        if (!isServer) return;
        // Fires only on the check where mass falls from 10000 or more to below 10000: 12000 then
        // 9500 triggers it, and the following call sees 9500 stored and does not. The single &
        // evaluates all three conditions.
        if (rb.mass < 10000 & lastCheckedMass >= 10000 & done)
        {
            maxAIGunners = 1;
            // Cuts the gunner limit to 1, and if the count differs, removes one gunner and adds
            // one back.
            if (aiGunners != 1)
            {
                RemoveAIGunner();
                AddAIGunner();
            }
        }
        lastCheckedMass = rb.mass;
    }
    private void LateUpdate()
    {
        // Handles each set flag at most once per frame, no matter how many requests came in. On a
        // client with qualityLevel 3 or higher that is not the server, the flags stay set.
        if (qualityLevel < 3 | isServer)
        {
            if (doReshadeCombines) ReshadeCombines();
            // The mass check runs only on frames that rebuild vertices.
            if (doRebuildCombines) { RebuildCombines(); TryRemovingAIGunner(); }
        }
        PositionMapMarker();
    }
}
