using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// This object will be pooled and used to give the idea of each player currently playing a match. It has the ability to change materials based on team color, as well as players loadouts
/// </summary>
public class PlayerDummy : MonoBehaviour
{
    /// <summary>
    /// Describes one cosmetic: the id matched against a loadout, the prefab to spawn, an optional
    /// replacement mesh, whether it hides the right foot or is a colour swap rather than an object,
    /// the anchors equipped along with it, and the renderers it owns.
    /// </summary>
    [Serializable]
    public class CosmeticPart
    {
        public QuestManager.Cosmetic id;
        public GameObject cosmetic;
        public bool meshSwap;
        public bool hideFoot;
        public Mesh newMesh;
        public bool colorSwap;
        public PlayerCosmeticAnchor[] takeMeWithYous;
        public Renderer[] renderersInCosmetic;
    } 

    [Serializable]
    public class InitialCosmeticState
    {
        public GameObject cosmetic;
        public Mesh mesh;
        public bool defaultOn;
    }



    /// <summary>
    /// Indexed by team plus 2 when colouring, so team -2 uses element 0 and team 1 uses element 3.
    /// </summary>
    [SerializeField] Material[] teamMaterials; //Team 0 is Blue Team1 is Red
    public TeamColoredRender[] teamColoredRends;
    public GameObject rightFoot;
    public GameObject[] tools;
    public float[] bump; //the vertical adjustment for the tools so they are not clipping the hands
    /// <summary>
    /// Has a single slot, so index 0 is the only slot SetAccessoryAnchor and ParentAccessory can
    /// address.
    /// </summary>
    AccessoryAnchor[] accessoryAnchors = new AccessoryAnchor[1];
    List<CosmeticAccessory> queuedAccessories = new List<CosmeticAccessory>();
    bool skip;
    public PlayerCosmeticAnchor[] cosmeticAnchors;//The parent anchor where each cosmetic object is connected to, this should be the same anchor the cosmetic was sourced from
    public Transform[] cosmeticParents;
    /// <summary>
    /// Renderers from spawned cosmetics, collected only when addToLODGroup is set and used for the
    /// single LOD built in ConfigureCosmeticsOrigin.
    /// </summary>
    [SerializeField] List<Renderer> rends = new List<Renderer>();
    /// <summary>
    /// Every object EquipCosmetic instantiates, recursive ones included, so ResetCosmeticState can
    /// destroy them.
    /// </summary>
    List<GameObject> equipedCosmetics = new List<GameObject>();

    /// <summary>
    /// Its cosmeticAnchors are the catalogue ConfigureCosmeticsOrigin walks; spawned copies still
    /// go under this dummy's own cosmeticParents.
    /// </summary>
    public PlayerDummy origin;

    /// <summary>
    /// Team-coloured renderers inside the cosmetics from the latest ConfigureCosmeticsOrigin call;
    /// cleared at the start of each call.
    /// </summary>
    List<TeamColoredRender> tempTeamColoredRenders = new List<TeamColoredRender>();

    bool foot;


    /// <summary>
    /// ParentAccessory is called with queueIfFailed false so nothing is added to the list while the
    /// foreach enumerates it; matching entries are removed only after the loop.
    /// </summary>
    public void SetAccessoryAnchor(AccessoryAnchor a, int index)
    {
        accessoryAnchors[index] = a;

        foreach (CosmeticAccessory acc in queuedAccessories)
        {
            if (acc.accessorySlot == index)
            {
                ParentAccessory(acc, index, false); 
            }
        }

        queuedAccessories.RemoveAll(item => item.accessorySlot == index);
    }

    /// <summary>
    /// Snaps the accessory to the anchor's origin with no local rotation; with an empty slot it is
    /// queued only when queueIfFailed is true, otherwise dropped.
    /// </summary>
    public void ParentAccessory(CosmeticAccessory acc, int index, bool queueIfFailed)
    {
        if (accessoryAnchors[index])
        {
            Transform t = acc.transform;

            t.parent = accessoryAnchors[index].transform;
            t.localPosition = Vector3.zero;
            t.localRotation = Quaternion.identity;
        }
        else
        {
            if (queueIfFailed)
            {
                queuedAccessories.Add(acc);
            }
        }
    }

    public Material GetGenMaterial(int i)
    {
        return generatedMaterials[i].material;

    }

    private void Awake()
    {
        // Configuration is skipped only when no network client is active and no garage object
        // exists.
        skip = !UnityEngine.Networking.NetworkClient.active & !garage.garageObj;
    }

    public Material GetMaterial(int i)
    {
        // Out-of-range indexes fall back to the nearest end, e.g. with four materials 7 returns
        // element 3 and -1 returns element 0.
        i = Mathf.Clamp(i, 0, teamMaterials.Length - 1);

        return teamMaterials[i];
    }

    [SerializeField] bool disableShadows;
    [SerializeField] bool addToLODGroup;
    [SerializeField] LODGroup lodg;

    [ExecuteInEditMode]
    private void OnDestroy()
    {
        // universalMaterial is also a key in copiedMaterials, so the loop skips it and it is
        // destroyed once below.
        if (generatedMaterial)
        {
            foreach (Material m in copiedMaterials.Keys)
            {
                if (m != universalMaterial)
                {
                    DestroyImmediate(m);
                }
            }

            DestroyImmediate(universalMaterial);

            DestroyImmediate(colorPallete);

            DestroyImmediate(specularPallete);
        }
    }

    /// <summary>
    /// Apply the changes to the dummy as dictated by their save file
    /// </summary>
    /// 
    public void ConfigureCosmetics(HashSet<QuestManager.Cosmetic> loadout, int t) //t for team
    {
        ConfigureCosmeticsOrigin(loadout, t);
    }

    public void ConfigureCosmeticsOrigin(HashSet<QuestManager.Cosmetic> loadout, int t) //t for team
    {
        if (skip)
        {
            return;
        }

        tempTeamColoredRenders.Clear();

        // A positive hideCosmetics preference swaps in the default loadout, but only if a
        // QuestManager instance exists.
        if (PlayerPrefs.GetInt("hideCosmetics") > 0)
        {
            if (QuestManager.qm)
            {
                loadout = QuestManager.qm.DefaultLoadout();
            }
        }

        foot = false;

        if (rightFoot)
        {
            if (!rightFoot.activeSelf)
            {
                rightFoot.SetActive(true);
            }
        }

        // Walks the origin's anchors, not this dummy's own; ids not in the loadout stay
        // unequipped.
        foreach (PlayerCosmeticAnchor pc in origin.cosmeticAnchors)
        {
            PlayerDummy.CosmeticPart cp = pc.cosmeticInformation;

            //if our save state has this cosemetic on, turn it on
            if (loadout.Contains(cp.id))
            {
                EquipCosmetic(pc.cosmeticInformation, t, pc.parentIndex);
            }
        }

        if (rightFoot)
        {
            // The foot is hidden only if some equipped cosmetic set hideFoot.
            rightFoot.SetActive(!foot);
        }

        if (addToLODGroup)
        {
            // Replaces the group's levels with one LOD holding every collected renderer, culled
            // below 0.6% of screen height.
            LOD[] nl = new LOD[1];
            nl[0].renderers = rends.ToArray();
            nl[0].screenRelativeTransitionHeight = .006f;
            lodg.SetLODs(nl);
        }

        if (disableShadows)
        {
            // This local array hides the rends field, so the LOD list is untouched; every child
            // renderer, spawned cosmetics included, loses shadows.
            Renderer[] rends = GetComponentsInChildren<Renderer>();

            for (int i = 0; i < rends.Length; i++)
            {
                rends[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        // Teams of -3 or lower leave cosmetics uncoloured. For t = 1, override renderers take
        // materials[1] and the rest take teamMaterials[3]; for t = -1, Mathf.Abs(-1 % 2) is also 1
        // and teamMaterials[1] is used.
        if (t > -3)
        {
            int mod = Mathf.Abs(t % 2);

            foreach (TeamColoredRender tc in tempTeamColoredRenders)
            {
                if (tc.materialOverride)
                {
                    tc.Configure(tc.materials[mod], this);
                }
                else
                {
                    tc.Configure(teamMaterials[t + 2], this);
                }
            }
        }

        foreach (toolBase tb in toolBasesForCosmetics)
        {
            tb.ApplyCosmeticChanges(loadout);
        }
    }

    /// <summary>
    /// Destroys spawned cosmetics and forgets accessory anchors and queued accessories. It also
    /// restores the recorded colours of cloned materials and resets the palette pixels from the
    /// QuestManager bases. The clones are kept and generatedMaterial stays true, so later swaps
    /// reuse them.
    /// </summary>
    public void ResetCosmeticState()
    {
        if (equipedCosmetics != null)
        {
            foreach (GameObject go in equipedCosmetics)
            {
                // Destroy is deferred and meant for play mode, while the editor path needs
                // DestroyImmediate.
                if (Application.isPlaying)
                {
                    Destroy(go);
                }
                else
                {
                    DestroyImmediate(go);
                }
            }

            for (int index = 0; index < accessoryAnchors.Length; index++)
            {
                accessoryAnchors[index] = null;
            } 
            queuedAccessories.Clear();  
        }

        if (generatedMaterial && QuestManager.qm)
        {
            foreach (KeyValuePair<Material, Color> kv in copiedMaterials)
            {
                kv.Key.color = kv.Value;
            }

            colorPallete.SetPixels(QuestManager.qm.shipColorPaletteBase.GetPixels());
            colorPallete.Apply();
            specularPallete.SetPixels(QuestManager.qm.shipSpecularPaletteBase.GetPixels());
            specularPallete.Apply();
        }

        equipedCosmetics.Clear();        
    }

    /// <summary>
    /// A colour-swap part spawns nothing: it applies the first matching swap option and returns.
    /// Other parts are instantiated and may recursively pull in their takeMeWithYous anchors. The
    /// foot flag is ORed, so one hiding part is enough.
    /// </summary>
    void EquipCosmetic(CosmeticPart cp, int t, int parentIndex)
    {
        foot = foot | cp.hideFoot;  //we will check if somehting wants the foot hidden

        if (cp.colorSwap && QuestManager.qm)
        {
            foreach (QuestManager.ColorSwap cs in QuestManager.qm.colorSwapOptions)
            {
                if (cs.requiredCosmetic == cp.id)
                {
                    // On the first swap, both palettes and the shared material are cloned so edits
                    // stay per dummy. The clone is pointed at the cloned palettes and becomes
                    // generatedMaterials[1], with its original colour recorded for
                    // ResetCosmeticState.
                    if (!generatedMaterial)
                    {
                        colorPallete = Instantiate(QuestManager.qm.shipColorPaletteBase);
                        specularPallete = Instantiate(QuestManager.qm.shipSpecularPaletteBase);

                        universalMaterial = new Material(universalMaterial);
                        copiedMaterials.Add(universalMaterial, universalMaterial.color);

                        universalMaterial.mainTexture = colorPallete;

                        universalMaterial.SetTexture("_SpecularTex", specularPallete);

                        generatedMaterials[1].material = universalMaterial;
                    }

                    for (int i = 0; i < generatedMaterials.Length; i++)
                    {
                        // Each generated material at the swap's palette coordinates is cloned
                        // once, tracked by copiedMaterials, and then tinted.
                        if (cs.palleteLocation.x == generatedMaterials[i].palletteX & cs.palleteLocation.y == generatedMaterials[i].palletteY)
                        {
                            if (!copiedMaterials.ContainsKey(generatedMaterials[i].material))
                            {
                                generatedMaterials[i].material = new Material(generatedMaterials[i].material);
                                copiedMaterials.Add(generatedMaterials[i].material, generatedMaterials[i].material.color);
                            }

                            generatedMaterials[i].material.color = cs.newColor;
                        }
                    }

                    switch (cs.targetTexture)
                    {
                        case QuestManager.ColorSwap.TargetTexture.diffuse:
                            // Palette locations are divided by four to get the pixel, e.g.
                            // location (12, 8) writes pixel (3, 2).
                            colorPallete.SetPixel(cs.palleteLocation.x / 4, cs.palleteLocation.y / 4, cs.newColor);
                            colorPallete.Apply();
                            break;
                        case QuestManager.ColorSwap.TargetTexture.specular:
                            specularPallete.SetPixel(cs.palleteLocation.x / 4, cs.palleteLocation.y / 4, cs.newColor);
                            specularPallete.Apply();
                            break;
                    }

                    generatedMaterial = true;

                    return;
                }
            }
            // A colour-swap part with no matching option does nothing. If QuestManager.qm is
            // missing, though, the outer check fails and the part is handled like an object
            // cosmetic.
            return;
        }

        if (cp.cosmetic)
        {
            // Renderers in the copy take the layer of this parent.
            GameObject go = Instantiate(cp.cosmetic, cosmeticParents[parentIndex]);
            int layer = cosmeticParents[parentIndex].gameObject.layer;

            equipedCosmetics.Add(go);

            // The prefab must carry a PlayerCosmeticAnchor, whose Create fires any OnCreate
            // callback after the object is activated.
            PlayerCosmeticAnchor pca = go.GetComponent<PlayerCosmeticAnchor>();

            if (cp.newMesh)
            {
                go.GetComponent<MeshFilter>().sharedMesh = cp.newMesh; 
            }

            go.SetActive(true);

            pca.Create(this);

            for (int i = 0; i < pca.cosmeticInformation.renderersInCosmetic.Length; i++)
            {
                pca.cosmeticInformation.renderersInCosmetic[i].gameObject.layer = layer;

                if (addToLODGroup)
                {
                    rends.Add(pca.cosmeticInformation.renderersInCosmetic[i]);
                }
            }

            // Inactive children are included so they are coloured too.
            tempTeamColoredRenders.AddRange(go.GetComponentsInChildren<TeamColoredRender>(true));

            foreach (PlayerCosmeticAnchor child in cp.takeMeWithYous)
            {
                EquipCosmetic(child.cosmeticInformation, t, child.parentIndex);
            }
        }
    }

    [SerializeField]
    GeneratableMaterial[] generatedMaterials;

    [Serializable]
    class GeneratableMaterial
    {
        public Material material;
        public int palletteX;
        public int palletteY;
    }

    bool generatedMaterial = false;

    /// <summary>
    /// Original colour of each material EquipCosmetic cloned, keyed by the clone.
    /// </summary>
    Dictionary<Material, Color> copiedMaterials = new Dictionary<Material, Color>();

    Texture2D colorPallete = null;
    Texture2D specularPallete = null;

    [SerializeField] Material universalMaterial;

    /// <summary>
    /// Recolours the dummy's own team renderers and those from current cosmetics, using the same
    /// team-to-material mapping as ConfigureCosmeticsOrigin but without its t &gt; -3 guard.
    /// </summary>
    public void ChangeTeam(int t) //t for team
    {
        foreach (TeamColoredRender tc in teamColoredRends)
        {
            if (tc.materialOverride)
            {
                tc.Configure(tc.materials[Mathf.Abs(t % 2)], this);

            }
            else
            {
                tc.Configure(teamMaterials[t + 2], this); //on the material order, normal team er

            }
        }

        foreach (TeamColoredRender tc in tempTeamColoredRenders)
        {
            if (tc.materialOverride)
            {
                tc.Configure(tc.materials[Mathf.Abs(t % 2)], this);

            }
            else
            {
                tc.Configure(teamMaterials[t + 2], this); //on the material order, normal team er
            }
        }

    }

    public void ApplyDefaultState()
    {
        ResetCosmeticState();
    }

    public int testTeam;
    public QuestManager.Cosmetic[] testConfiguration;

    [SerializeField]
    public QuestManager.Cosmetic searchForCosmetic;

    public toolBase[] toolBasesForCosmetics;

    /// <summary>
    /// Activates each anchor's source cosmetic object in place instead of spawning copies.
    /// </summary>
    public void AllOn()
    {
        for (int i = 0; i < cosmeticAnchors.Length; i++)
        {
            cosmeticAnchors[i].cosmeticInformation.cosmetic.SetActive(true);
        }
    }

    public void FindRends()
    {
        // Gathers every TeamColoredRender in children, inactive ones included, for ChangeTeam.
        teamColoredRends = Array.ConvertAll(GetComponentsInChildren(typeof(TeamColoredRender), true), new Converter<Component, TeamColoredRender>(item => (TeamColoredRender)item));
    }
}
