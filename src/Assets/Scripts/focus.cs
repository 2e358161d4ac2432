/*
 * Runs the ship builder's placement loop. Each frame Update reads input and raycasts from this
 * object into the build grid. It then places a ghost preview of the selected prefab, and a
 * mirrored ghost across mirrorLineX, and tints both by whether placement is possible. On the place
 * button it instantiates the part and records undo, analytics, weapon groups and a network send.
 * Setting pInd drives most of the selection state: it swaps activeProps and activePropsM, rebuilds
 * both ghosts, resets the connection-face cycler and redraws the wand. Connected parts are kept as
 * sets in chunks. Additions merge neighbouring sets, removals regenerate them through
 * GenerateChunk, and paintSmallerChunks marks the largest set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;

public class focus : MonoBehaviour
{
    /// <summary>
    /// Flipped only through togMirMode, which also saves it to PlayerPrefs under "mirrorMode";
    /// DoMirror reads it for every mirror decision.
    /// </summary>
    public bool mirrorMode = true;
    /// <summary>
    /// X coordinate of the mirror plane; a position mirrors to 2 * mirrorLineX - x, so with 24 a
    /// ghost at x = 20 has its twin at x = 28. Start forces it back to 24.
    /// </summary>
    public float mirrorLineX = 24;

    public List<GameObject> wave2Cubes = new List<GameObject>();
    public List<Vector3> broCards = new List<Vector3>();
    public GameObject placementSound;
    /// <summary>
    /// Quarter-turn index around the placement normal, kept in 0..3 by rotateCreation; create turns
    /// the ghost 90 * rotInc degrees and the wand uses 90 * (rotInc - 2), so the starting value 2
    /// leaves the wand unrotated.
    /// </summary>
    int rotInc = 2;
    /// <summary>
    /// Static collision flags that create and placeValidCube consult before placing or tinting the
    /// main and mirrored ghosts.
    /// </summary>
    public static bool isGhostcubeColliding;
    public static bool isGhostcubeMColliding;
    public static bool isGhostcubeMCollidingWithOriginal;
    /// <summary>
    /// ghostOn marks a placeable ghost, ghostOffRed a blocked one, and ghostOff the neutral look
    /// used when there is nothing to place against.
    /// </summary>
    public Material ghostOn;
    public Material ghostOff;
    public Material ghostOffRed;
    public currentCube wand;
    public GameObject[] obj;
    Vector3 crLoc;
    /// <summary>
    /// Working placement cell in create; after the mirror block runs it holds the mirror ghost's
    /// position rather than the main ghost's.
    /// </summary>
    Vector3 fPos;
    public garage garageFunctions;

    /// <summary>
    /// Rebuilt on every isConnectionFace call with the types of the hovered part's faces whose
    /// outer cell coincides with placingFromPosition.
    /// </summary>
    public List<int> mousedOverConnectionTypes = new List<int>();

    private MenuMode _mm;
    /// <summary>
    /// Bit-flag menu state: a value containing hud shows the HUD, one containing verif hides it,
    /// and because verif is tested second it wins when both are set. none or parts alone leave the
    /// HUD as it was.
    /// </summary>
    public MenuMode mm
    {
        get { return _mm; }
        set
        {
            _mm = value;
            if ((value & MenuMode.hud) > 0)
            {
                HUD.SetActive(true);
            }
            if ((value & MenuMode.verif) > 0)
            {
                HUD.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Values are powers of two so they can be combined with | and tested with &amp;.
    /// </summary>
    public enum MenuMode { none = 0, hud = 1, parts = 2, verif = 4 }

    public int[] rotCor;
    GameObject freshCube;
    public ghostcube ghostCube;
    public GameObject ghostCubeM;
    GameObject theoryCube;
    /// <summary>
    /// Each set is one group of mutually connected parts; updateOrphansAdd, updateOrphansRemove and
    /// UpdateOrphansGlobal keep the list current, and paintSmallerChunks reads it.
    /// </summary>
    public List<HashSet<cubeProps>> chunks = new List<HashSet<cubeProps>>();

    public bool showingPartOverlay;

    private int _pInd;
    bool newTarg;
    public GameObject passTarg;
    GameObject exactTarget;
    public RaycastHit hitData;
    /// <summary>
    /// Selecting a prefab index refreshes everything derived from it. activeProps and activePropsM
    /// are assigned first because RebuildGhostCube, offsetGhost and drawWand all read them. An
    /// index outside obj throws at the GetComponent line.
    /// </summary>
    public int pInd 
    {
        get
        {
            return _pInd;
        }
        set
        {
            // Read before the swap so the autohammer overlay test below can compare the old and
            // new part; Start assigns activeProps before its first pInd write so this is not null
            // then.
            cubeProps previousProps = activeProps;

            _pInd = value;
            activeProps = obj[value].GetComponent<cubeProps>();
            // Parts without a dedicated mirror part are mirrored as themselves.
            if (activeProps.mirrorPart)
            {
                activePropsM = activeProps.mirrorPart;
            }
            else
            {
                activePropsM = activeProps;
            }

            garageFunctions.UpdateNextFPBar(activeProps.firepower);

            RebuildGhostCube();
            // reset = true puts the cycler on the new part's first downward-facing connection and
            // rebuilds the last-used-face table.
            offsetGhost(false, true);
            drawWand();
            ShowMirrorGhost();


            // The overlay is switched on only when moving from a non-autohammer to an autohammer
            // part; leaving autohammer parts repaints the plain chunk shading instead.
            if (!previousProps.autohammer & activeProps.autohammer)
            {
                showingPartOverlay = true;
                PaintAutohammeredParts();
            }
            else if (!activeProps.autohammer && showingPartOverlay)
            {
                showingPartOverlay = false;
                paintSmallerChunks();
            }
        }
    }
    public cubeProps activeProps;
    cubeProps activePropsM;
    public static bool menuTog;
    public menu menus;
    public GameObject HUD;

    private Vector3 placingFromPosition = Vector3.zero;
    /// <summary>
    /// One slot per connection type, holding the index of the ghost connection last used for that
    /// type, or -1 for none; Start and offsetGhost(reset) fill it with -1.
    /// </summary>
    private int[] lastUsedConnectionFacesByType = new int[AirshipGenerator.connectionMatrix.GetLength(0)];
    /// <summary>
    /// Index into activeProps.connections of the face the ghost attaches by; -1 before the first
    /// offsetGhost, which is why the wand methods clamp it with Mathf.Max(cycler, 0).
    /// </summary>
    private int cycler = -1;
    public custCube[] cubeStatDisps;
    [SerializeField]
    private RectTransform statsContent;
    public GameObject cubeNameDisp, depot;
    public int undoVal;
    private Quaternion rotOff = Quaternion.identity;
    /// <summary>
    /// Indexed by connection type to pick the crosshair dot shown by offsetGhost; several types
    /// share a dot, and a type of nine or more would fall outside the nine entries.
    /// </summary>
    private int[] dotsByConnectionFace =
    {
        0,
        0,
        1,
        2,
        3,
        3,
        3,
        3,
        4
    };
    public GameObject targetInfo;

    [SerializeField]
    public GameObject bpfPrefab;
    [SerializeField]
    private Text mirrorModeText;
    [SerializeField]
    private GameObject mirrorModeLine;

    [SerializeField]
    private custCube descriptionStat;
    [SerializeField]
    private custCube[] resourceCostDisplays;
    [SerializeField]
    private RectTransform statsVLG;
    [SerializeField]
    private Text unlocksWithText;
    [SerializeField]
    private ContentSizeFitter cubeStatsCSF;
    [SerializeField]
    private GameObject guidesHeader;
    [SerializeField]
    private GameObject guidesLinkPrefab;
    List<GameObject> generatedGuideLinks = new List<GameObject>();

    /// <summary>
    /// While set, MenusOff returns without leaving the parts menu.
    /// </summary>
    public bool forcedOpen;

    bool DoMirror()
    {
        return mirrorMode;
    }

    /// <summary>
    /// Runs before Start, so the HUD is shown and obj is filled from the prefab list before Start
    /// selects index 0. Prefabs whose cubeProps lacks battlePF are only logged by name. The
    /// settings subscription is removed in OnDestroy.
    /// </summary>
    private void Awake()
    {
        mm = MenuMode.hud;
        obj = bpfPrefab.GetComponent<buildPrefabs>().prefabs;

        foreach (GameObject cube in obj)
        {
            cubeProps cp = cube.GetComponent<cubeProps>();
            if (!cp.battlePF)
            {
                Debug.Log(cube.name);
            }
        }

        SettingsMenu.SettingsUpdateEvent += SettingsChange;
    }

    void Start()
    {
        // Empty helper object whose transform SoftUpdateWand and drawWand use as scratch space for
        // the wand's pose.
        theoryCube = new GameObject();
        // The serialized prefab reference is replaced by its scene instance, so from here on
        // ghostCubeM names the live mirror ghost.
        ghostCubeM = Instantiate(ghostCubeM, new Vector3(0, 0, 5), Quaternion.identity);
        ghostCube.f = this;

        for (int i = 0; i < lastUsedConnectionFacesByType.Length; i++)
        {
            lastUsedConnectionFacesByType[i] = -1;
        }

        // Connection faces default to shown when no preference was saved.
        if (PlayerPrefs.HasKey("showCFaces"))
        {
            showConnectionFaces = PlayerPrefs.GetInt("showCFaces") == 1;
        }
        else
        {
            showConnectionFaces = true;
        }

        undoVal = 0;
        mirrorLineX = 24;
        // activeProps must hold a part before pInd is assigned, because the pInd setter reads the
        // previous value's autohammer flag.
        activeProps = obj[0].GetComponent<cubeProps>();
        pInd = 0;

        bool isInCargo = QuestManager.qm.cargoHaulMenu.activeSelf;

        // mirrorMode starts true, so a saved 0 is applied by toggling once, which also updates the
        // label, line and stored preference.
        if (PlayerPrefs.HasKey("mirrorMode"))
        {
            if (PlayerPrefs.GetInt("mirrorMode") == 0)
            {
                togMirMode();
            }
        }

    }

    /// <summary>
    /// Mirrors the settings menu toggles; showToolTips also decides whether isConnectionFace writes
    /// the invalid-face hints.
    /// </summary>
    private void SettingsChange(SettingsMenu sm)
    {
        showToolTips = sm.showTooltipsToggle.isOn;
        showConnectionFaces = sm.showConnectionFaces.isOn;
        if (showConnectionFaces)
        {
            garageFunctions.ReshowConnectionFaces();
        }
        else
        {
            garageFunctions.HideConnectionFaces();
        }
        garageFunctions.hideWarnings = sm.hideWarningsToggle.isOn;
    }

    /// <summary>
    /// Keeps the mirror line, mirror ghost, button label and saved preference in step with the new
    /// mirrorMode value.
    /// </summary>
    public void togMirMode()
    {
        mirrorMode = !mirrorMode;
        mirrorModeLine.SetActive(mirrorMode);
        ShowMirrorGhost();
        if (!mirrorMode)
        {
            mirrorModeText.text = "Enable Mirror Mode";
            PlayerPrefs.SetInt("mirrorMode", 0);
        }
        else
        {
            mirrorModeText.text = "Disable Mirror Mode";
            PlayerPrefs.SetInt("mirrorMode", 1);
        }
    }

    public void ShowMirrorGhost()
    {
        ghostCubeM.SetActive(DoMirror());
    }

    /// <summary>
    /// Fills the parts panel for obj[pInd]: stat rows, description with trait notes, resource
    /// costs, unlock challenges and tutorial links. Buttons from the previous call are destroyed
    /// first so links do not pile up across selections.
    /// </summary>
    public void updateCustomCubeDisplays()
    {
        cubeProps cp = obj[pInd].GetComponent<cubeProps>();
        cubeNameDisp.GetComponent<Text>().text = cp.cubeName;

        foreach (GameObject guideLink in generatedGuideLinks)
        {
            Destroy(guideLink);
        }
        generatedGuideLinks.Clear();

        for(int i = 0; i < cubeStatDisps.Length; i++)
        {
            // With five stat names, rows 0 to 3 are filled and every later row is hidden; the
            // fifth value becomes the description below.
            if (i < cp.ps.statNames.Length - 1) //the last one is always the description tag
            {
                if(!cubeStatDisps[i].gameObject.activeSelf)
                {
                    cubeStatDisps[i].gameObject.SetActive(true);
                }

                // Names starting with # pull live values from cubeProps; any other name is shown
                // as stored, paired with the statValues entry at the same index.
                switch (cp.ps.statNames[i])
                {
                    case "#hp":
                        {
                            cubeStatDisps[i].nameText.text = "Hitpoints";
                            cubeStatDisps[i].valueText.text = cp.maxHp.ToString();
                            break;
                        }
                    case "#dr":
                    case "Damage Reduction":
                        {
                            cubeStatDisps[i].nameText.text = "Damage Reduction";
                            cubeStatDisps[i].valueText.text = cp.damageReduction.ToString() + "%";
                            break;
                        }
                    case "#ma":
                        {
                            cubeStatDisps[i].nameText.text = "Mass";
                            cubeStatDisps[i].valueText.text = cp.mass.ToString();
                            break;
                        }
                    case "#fp":
                        {
                            cubeStatDisps[i].nameText.text = "Firepower";
                            // Firepower and lift capacity are shown divided by ten; lift uses a
                            // float divisor, so a thrust of 25 displays as 2.5.
                            cubeStatDisps[i].valueText.text = (cp.firepower / 10).ToString();
                            break;
                        }
                    case "#pr":
                        {
                            cubeStatDisps[i].nameText.text = "Pressure Draw";
                            cubeStatDisps[i].valueText.text = cp.pressureDraw.ToString();
                            break;
                        }
                    case "#pg":
                        {
                            cubeStatDisps[i].nameText.text = "Pressure Generation";
                            cubeStatDisps[i].valueText.text = cp.pressure.ToString();
                            break;
                        }
                    case "#lc":
                        {
                            cubeStatDisps[i].nameText.text = "Lift Capacity";
                            cubeStatDisps[i].valueText.text = (cp.thrust / 10f).ToString();
                            break;
                        }
                    default:
                        {
                            cubeStatDisps[i].valueText.text = cp.ps.statValues[i];
                            cubeStatDisps[i].nameText.text = cp.ps.statNames[i];
                            break;
                        }
                }
                
            }
            else
            {
                if(cubeStatDisps[i].gameObject.activeSelf)
                {
                    cubeStatDisps[i].gameObject.SetActive(false);
                }
            }
            
        }
        // The description comes from the last statValues entry, and each trait that applies
        // appends its own paragraph.
        descriptionStat.valueText.text = cp.ps.statValues[cp.ps.statValues.Length - 1];
        if (cp.hasAccuracyScaling)
        {
            descriptionStat.valueText.text += "\n\n<b>Accuracy Scaling</b>: Weapons with this tag are more accurate when firepower from accuracy scaling weapons is low.";
        }
        if (cp.partType.Contains(BuildPart.partTypes.broadsider))
        {
            descriptionStat.valueText.text += "\n\n<b>Broadsider</b>: Weapons with this tag gain additional hitpoints when mounted facing the sides of the ship.";
        }
        if (cp.blastResist)
        {
            descriptionStat.valueText.text += "\n\n<b>Blast Resistant</b>: Parts with this tag take less damage from AoEs that hit other blast resistant parts.";
        }
        foreach (FPIProvider fpip in cp.firepowerIncentives)
        {
            descriptionStat.valueText.text += "\n\n" + fpip.description;
        }
        // The row height is half of each text's preferred height plus 3, so preferred heights of
        // 120 and 20 give 73.
        descriptionStat.rect.sizeDelta = new Vector2(descriptionStat.rect.sizeDelta.x, (descriptionStat.valueText.preferredHeight / 2) + (descriptionStat.nameText.preferredHeight / 2) + 3);

        cubeProps.ResourceCost[] costsArray = cp.partCost.GetResource();
        for (int i = 0; i < resourceCostDisplays.Length; i++)
        {
            if (i < costsArray.Length)
            {
                if (!resourceCostDisplays[i].gameObject.activeSelf)
                {
                    resourceCostDisplays[i].gameObject.SetActive(true);
                }

                // Costs are tripled when the garage is in fort mode, so a cost of 40 reads 120;
                // display slots beyond the cost count are hidden.
                resourceCostDisplays[i].valueText.text = (costsArray[i].cost * (garageFunctions.isFort ? 3 : 1)).ToString();
                resourceCostDisplays[i].nameText.text = CargoParcel.GetResourceName(costsArray[i].resource);
            }
            else
            {
                if (resourceCostDisplays[i].gameObject.activeSelf)
                {
                    resourceCostDisplays[i].gameObject.SetActive(false);
                }
            }
        }

        // Challenge names are looked up by casting the enum to an index into challengeDatum. Extra
        // challenges are appended after a comma even when the text is "None".
        if(cp.unlocksWithChallenge != QuestManager.Challenge.none)
        {
            unlocksWithText.text = QuestManager.qm.challengeDatum[(int)cp.unlocksWithChallenge].name;
        }
        else
        {
            unlocksWithText.text = "None";
        }

        foreach(QuestManager.Challenge c in cp.extraUnlockChallenges)
        {
            unlocksWithText.text += ", " + QuestManager.qm.challengeDatum[(int)c].name;
        }

        // One guide button is added per trait the part has; the header is shown only if at least
        // one was created.
        bool guidesExist = false;
        if (cp.groupable)
        {
            guidesExist = true;
            CreateGuideButton("Weapon Groups", "Tutorials/WeaponGroupsTutorial");   
        }

        if (cp.firepower > 0)
        {
            guidesExist = true;
            CreateGuideButton("Firepower", "Tutorials/FirepowerTutorial");
        }

        if(cp.pressure > 0 || cp.pressureDraw > 0)
        {
            guidesExist = true;
            CreateGuideButton("Pressure", "Tutorials/PressureTutorial");
        }

        if(cp.isBalloon)
        {
            guidesExist = true;
            CreateGuideButton("Air Stability", "Tutorials/StabilityTutorial");
        }

        if (cp.partType.Contains(BuildPart.partTypes.propulsion))
        {
            guidesExist = true;
            CreateGuideButton("Speed", "Tutorials/SpeedTutorial");
        }

        if(cp.autohammer)
        {
            guidesExist = true;
            CreateGuideButton("Autohammers", "Tutorials/AutohammerTutorial");

        }

        if(cp.partType.Contains(BuildPart.partTypes.pneumatic))
        {
            guidesExist = true;
            CreateGuideButton("Cargo Tubes", "Tutorials/CargoTubeTutorial");
        }

        foreach(cubeProps.TutorialAddress ta in cp.tutorials)
        {
            guidesExist = true;
            CreateGuideButton(ta.displayName, ta.resourcePath);
        }

        guidesHeader.SetActive(guidesExist);

        // Forces the layout groups to resize now, so text changed above is measured in this frame
        // rather than the next.
        LayoutRebuilder.ForceRebuildLayoutImmediate(unlocksWithText.rectTransform.parent as RectTransform);
        LayoutRebuilder.ForceRebuildLayoutImmediate(statsVLG);
    }

    /// <summary>
    /// Clones the template button as a sibling under the same parent and activates the copy. Its
    /// listeners run in the order added: the menu switches to tutorials, then the guide at
    /// guideLink opens. The copy is tracked so the next updateCustomCubeDisplays call can destroy
    /// it.
    /// </summary>
    private void CreateGuideButton(string guideName, string guideLink)
    {
        GameObject guideButton = Instantiate(guidesLinkPrefab, guidesLinkPrefab.transform.parent);
        guideButton.SetActive(true);

        guideButton.GetComponent<Button>().onClick.AddListener(delegate { menus.menuMode = menu.MenuMode.tutorials; });
        guideButton.GetComponent<Button>().onClick.AddListener(delegate { QuestManager.qm.OpenGuide(guideLink); });
        generatedGuideLinks.Add(guideButton);

        guideButton.GetComponent<custCube>().nameText.text = guideName;
    }

    /// <summary>
    /// Returns to building mode and clears any UI selection, so keyboard input no longer drives a
    /// menu button.
    /// </summary>
    public void MenusOff()
    {
        if (forcedOpen == true)
        {
            return;
        }

        menus.menuMode = menu.MenuMode.building;

        // Setting the selection is skipped while the EventSystem is already in the middle of a
        // selection change, where it cannot be set again.
        if (!EventSystem.current.alreadySelecting)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }

    /// <summary>
    /// The ghosts are set to the neutral material because create does not run while a menu is open.
    /// </summary>
    public void MenusOn()
    {
        menus.menuMode = menu.MenuMode.partsMenu;
        setMats(ghostCube.gameObject, ghostOff);
        setMats(ghostCubeM, ghostOff);
    }

    /// <summary>
    /// Acts on the open-menus button unless the verif flag is set, or on force when the save tile
    /// selector is not rebuilding. It switches between partsMenu and building or none. Any other
    /// menu mode is left alone except for closing an open cargo haul menu from the splash screen.
    /// </summary>
    public void togMenus(bool force = false)
    {
        
        if ((UniversalInput.currentInput.GetButtonDown(UniversalControl.openMenus) && ((mm & MenuMode.verif) != MenuMode.verif)) || (force && !garageFunctions.saveTileSelector.rebuilding))
        {
            if (menus.menuMode == menu.MenuMode.splashMenu && QuestManager.qm.cargoHaulMenu.activeSelf)
            {
                QuestManager.qm.DestroyCargoHaulMenu(true);
            }

            if (menus.menuMode == menu.MenuMode.partsMenu)
            {
                MenusOff();
            }
            else if (menus.menuMode == menu.MenuMode.building || menus.menuMode == menu.MenuMode.none)
            {
                MenusOn();
            }
        }
        
    }

    /// <summary>
    /// Integer division halves the shift and truncates toward zero: 3 moves the line by 1 and -3 by
    /// -1.
    /// </summary>
    private void shiftMirrorLine(int shift)
    {
        mirrorLineX += (shift / 2);
    }

    /// <summary>
    /// For each connection it finds the grid cell just outside that face. The local location is
    /// rotated into world space and the home position added, then the rotated face direction is
    /// added and the sum rounded. A part at (10, 0, 10) with identity rotation and an upward face
    /// at (0, 0, 0) probes (10, 1, 10). garageFunctions.IsConnectionAtLocation appends any matches
    /// to the list.
    /// </summary>
    public List<cubeProps> findNeighbors(cubeProps homecube, bool destructive)
    {
        List<cubeProps> neighbors = new List<cubeProps>();
        cubeProps cp = homecube;
        // The home part's hideInNeighborSearch flag is set to destructive before the lookups, and
        // findNeighbors never clears it itself.
        homecube.hideInNeighborSearch = destructive;

        foreach (cubeProps.PartConnection pc in cp.connections)
        {
            Vector3 cpos = (homecube.transform.rotation * (Vector3)pc.location) + homecube.transform.position; ;
            Vector3 dvect = homecube.transform.rotation * (Vector3)pc.GetConnectionDirectionInt();
            Vector3Int sum = Vector3Int.RoundToInt(cpos + dvect);
            garageFunctions.IsConnectionAtLocation(Vector3Int.RoundToInt(dvect), pc.connectionType, homecube.transform.rotation, sum, neighbors);
        }
        return neighbors;
    }

    /// <summary>
    /// The grid spans 0 to 48 on each axis after rounding. 48.4 is inside and 48.6 is outside.
    /// Mathf.RoundToInt rounds halves to even, so 48.5 counts as 48 and -0.5 as 0.
    /// </summary>
    private bool withinBoundsAndEmpty(Vector3 vect)
    {
        if (0 <= Mathf.RoundToInt(vect.x) && Mathf.RoundToInt(vect.x) < 49 && 0 <= Mathf.RoundToInt(vect.y) && Mathf.RoundToInt(vect.y) < 49 && 0 <= Mathf.RoundToInt(vect.z) && Mathf.RoundToInt(vect.z) < 49)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Same 0 to 48 rounded range test as withinBoundsAndEmpty, used for connection faces and for
    /// findShift's result.
    /// </summary>
    private bool withinBounds(Vector3 vect)
    {
        if (0 <= Mathf.RoundToInt(vect.x) && Mathf.RoundToInt(vect.x) < 49 && 0 <= Mathf.RoundToInt(vect.y) && Mathf.RoundToInt(vect.y) < 49 && 0 <= Mathf.RoundToInt(vect.z) && Mathf.RoundToInt(vect.z) < 49)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Decides whether the ghost's current face may attach where the player is looking. The hit
    /// normal must be axis aligned. On a part, a face whose outer cell sits within 0.05 squared
    /// distance of placingFromPosition must have a type matching the ghost's current connection. A
    /// hit on the garage root counts as valid ground. A mismatch may also swap the selected part or
    /// move the cycler as a side effect.
    /// </summary>
    bool isConnectionFace(RaycastHit gazeRay)
    {
        mousedOverConnectionTypes.Clear();
        cubeProps hitCubeProps;
        cubeProps ghostCubeProps = obj[pInd].GetComponent<cubeProps>();
        // cycler must already index a valid connection; offsetGhost keeps it in range.
        int ghostConnectionType = ghostCubeProps.connections[cycler].connectionType;

        Transform hitCube = gazeRay.collider.transform.root;
        // XOR of the three tests is true for exactly one dominant axis, since a unit normal cannot
        // pass all three; slanted or edge hits fail.
        if ((Mathf.Abs(gazeRay.normal.x) > .999f) ^ (Mathf.Abs(gazeRay.normal.y) > .999f) ^ (Mathf.Abs(gazeRay.normal.z) > .999f))
        {
            if (hitCube.GetComponent<cubeProps>() != null)
            {
                hitCubeProps = hitCube.GetComponent<cubeProps>();
                
                foreach (cubeProps.PartConnection hitCubeConnection in hitCubeProps.connections)
                {
                    if ((placingFromPosition - ((hitCube.transform.rotation * (Vector3)(hitCubeConnection.location + hitCubeConnection.GetConnectionDirectionInt())) + hitCube.position)).sqrMagnitude < .05f)
                    {
                        int hitConnectionType = hitCubeConnection.connectionType;
                        mousedOverConnectionTypes.Add(hitConnectionType);
                        if (AirshipGenerator.DoConnectionFacesMatch(ghostConnectionType, hitConnectionType))
                        {
                            return true;
                        }
                        // If the ghost part names an alternate part for this face type, the
                        // selection switches to it. The pInd setter then rebuilds the ghosts and
                        // resets the cycler, and false is returned so nothing is placed this
                        // frame.
                        if(ghostCubeProps.GetAlternatePart(hitConnectionType, out int altPart))
                        {
                            pInd = altPart;
                            return false;
                        }
                        else if (showConnectionFaces && showToolTips)
                        {
                            // Hint order: tooltip 1 when the ghost has some face of the hovered
                            // type, tooltip 2 when the hovered part has a face of the ghost's
                            // current type, tooltip 3 otherwise.
                            if (ghostCubeProps.connections.Contains(hitCubeConnection, pcSameType))
                            {
                                CrosshairManager.crosshair.actText.text = invalidFaceTooltip1;
                            }
                            else if(hitCubeProps.connections.Contains(ghostCubeProps.connections[cycler], pcSameType))
                            {
                                CrosshairManager.crosshair.actText.text = invalidFaceTooltip2;
                            }
                            else
                            {
                                CrosshairManager.crosshair.actText.text = invalidFaceTooltip3;
                            }
                        }
                    }
                }

                // After a mismatch, jumps to the ghost face last used for the hovered type,
                // translated through matchedConnections, so aiming at a known surface restores the
                // face the player used before.
                foreach(int i in mousedOverConnectionTypes)
                {
                    int connectionFaceIndexByType = AirshipGenerator.matchedConnections[i];
                    if (lastUsedConnectionFacesByType[connectionFaceIndexByType] != -1)
                    {
                        if(cycler == lastUsedConnectionFacesByType[connectionFaceIndexByType])
                        {
                            break;
                        }
                        // One less than the stored index, because offsetGhost increments cycler
                        // before searching; a stored 0 becomes -1 and then 0 again.
                        cycler = lastUsedConnectionFacesByType[connectionFaceIndexByType] - 1;
                        offsetGhost(true);
                        break;
                    }
                }

                return false;
            }
            else
            {
                if (hitCube.GetComponent<garage>() != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Searches the ghost's connections round-robin, starting at cycler, for the first one whose
    /// type matches a hovered face at placingFromPosition. With four connections and cycler 2 it
    /// tries 2, 3, 0, 1. If none matches, or the hit is not an axis-aligned part face, cycler is
    /// returned unchanged.
    /// </summary>
    private int GetNextAcceptableFace(RaycastHit gazeRay)
    {
        int readyCycle = cycler;
        int currentFaceType;
        cubeProps ghostCubeProps = obj[pInd].GetComponent<cubeProps>();
        Transform hitCube = gazeRay.collider.transform.root;

        int i = ghostCubeProps.connections.Length;
        int maxAttemptCount = cycler;

        if ((Mathf.Abs(gazeRay.normal.x) > .999f) ^ (Mathf.Abs(gazeRay.normal.y) > .999f) ^ (Mathf.Abs(gazeRay.normal.z) > .999f))
        {
            if (hitCube.GetComponent<cubeProps>() != null)
            {
                var hCube = hitCube.GetComponent<cubeProps>();
                for (int attempt = 0; attempt < i; attempt++)
                {
                    foreach (cubeProps.PartConnection hitCubePC in hCube.connections)
                    {
                        Vector3 attemptedConnectionFacePos = (hitCube.transform.rotation * (Vector3)(hitCubePC.location + hitCubePC.GetConnectionDirectionInt())) + hitCube.position;
                        if ((placingFromPosition - attemptedConnectionFacePos).sqrMagnitude < .05f)
                        {
                            currentFaceType = hitCubePC.connectionType;
                            if (AirshipGenerator.DoConnectionFacesMatch(ghostCubeProps.connections[maxAttemptCount].connectionType, currentFaceType))
                            {
                                readyCycle = maxAttemptCount;
                                return readyCycle;
                            }
                        }
                    }
                    maxAttemptCount = (maxAttemptCount + 1) % i;
                }
            }
        }
        return readyCycle;
    }

    /// <summary>
    /// Returns true for every position, so the vacancy flags in create always come out true.
    /// </summary>
    private bool vacancyAvailable(Vector3 vect)
    {
        return true;
    }

    /// <summary>
    /// Tries to bring out-of-range connection points into the grid by moving the built ship one
    /// cell at a time through garageFunctions.VectorShift. Points below 0 push it up the axis and
    /// points above 48 push it down. An x-axis overflow in mirror mode, or any refused step,
    /// returns Vector3.zero, which create treats as failure. The loop stops once every shifted
    /// point passes withinBounds.
    /// </summary>
    private Vector3 findShift(List<Vector3> vects)
    {
        Vector3 shift = new Vector3(0, 0, 0);
        Vector3 prevShift = shift;

        for (int i = 0; i < vects.Count(); i++)
        {
            prevShift = shift;
            if (Mathf.RoundToInt(vects[i].x) < 0)
            {
                if (DoMirror())
                {
                    return Vector3.zero;
                }

                // A point at x = -2 with no shift so far takes two steps to the right.
                for (int j = 0; j < Mathf.RoundToInt(-vects[i].x - prevShift.x); j++)
                {
                    if (garageFunctions.VectorShift(Vector3Int.right, null))
                    {
                        shift += Vector3.right;
                    }
                    else
                    {
                        return Vector3.zero;
                    }
                }
            }
            else if (Mathf.RoundToInt(vects[i].x) > 48)
            {
                if (DoMirror())
                {
                    return Vector3.zero;
                }

                // The count is x minus 48 adjusted by the shift so far; a point at x = 50 with no
                // prior shift takes two steps to the left.
                for (int j = 0; j < -Mathf.RoundToInt(48 - vects[i].x - prevShift.x); j++)
                {
                    if (garageFunctions.VectorShift(Vector3Int.left, null))
                    {
                        shift += Vector3.left;
                    }
                    else
                    {
                        return Vector3.zero;
                    }
                }
            }
            if (Mathf.RoundToInt(vects[i].y) < 0)
            {
                for (int j = 0; j < Mathf.RoundToInt(-vects[i].y - prevShift.y); j++)
                {
                    if (garageFunctions.VectorShift(Vector3Int.up, null))
                    {
                        shift += Vector3.up;
                    }
                    else
                    {
                        return Vector3.zero;
                    }
                }
            }
            else if (Mathf.RoundToInt(vects[i].y) > 48)
            {
                for (int j = 0; j < -Mathf.RoundToInt(48 - vects[i].y - prevShift.y); j++)
                {
                    if (garageFunctions.VectorShift(Vector3Int.down, null))
                    {
                        shift += Vector3.down;
                    }
                    else
                    {
                        return Vector3.zero;
                    }
                }
            }
            if (Mathf.RoundToInt(vects[i].z) < 0)
            {
                for (int j = 0; j < Mathf.RoundToInt(-vects[i].z - prevShift.z); j++)
                {
                    if (garageFunctions.VectorShift(new Vector3Int(0, 0, 1), null))
                    {
                        shift += Vector3.forward;
                    }
                    else
                    {
                        return Vector3.zero;
                    }
                }
            }
            else if (Mathf.RoundToInt(vects[i].z) > 48)
            {
                for (int j = 0; j < -Mathf.RoundToInt(48 - vects[i].z - prevShift.z); j++)
                {
                    if (garageFunctions.VectorShift(new Vector3Int(0, 0, -1), null))
                    {
                        shift += Vector3.back;
                    }
                    else
                    {
                        return Vector3.zero;
                    }
                }
            }

            List<Vector3> shiftedVects = new List<Vector3>();
            for (int j = 0; j < vects.Count(); j++)
            {
                shiftedVects.Add(vects[j] + shift);
            }
            if (shiftedVects.TrueForAll(withinBounds))
            {
                break;
            }
        }
        return shift;
    }


    /// <summary>
    /// Places the selected part and, in mirror mode, its twin. Every cell the part covers, its
    /// origin plus each brother offset turned by the ghost's rotation, must pass
    /// withinBoundsAndEmpty, or nothing happens. The mirror copy is checked separately, so the main
    /// part can be placed while its twin is skipped.
    /// </summary>
    private void placeValidCube(Vector3 placePos)
    {
        if(blockPlacement)
        {
            return;
        }

        List<Vector3> validPositions = new List<Vector3>()
        {
            placePos
        };
        foreach (Vector3 broJim in activeProps.brothers)
        {
            validPositions.Add(placePos + ghostCube.transform.TransformDirection(broJim));
        }

        if (!validPositions.TrueForAll(withinBoundsAndEmpty))
        {
            return;
        }

        CrosshairManager.crosshair.HitMarker(-1);
        // Called before AddUndoOperation below.
        garageFunctions.resetUndo();
        freshCube = Instantiate(obj[pInd], placePos, Quaternion.identity);
        Destroy(Instantiate(placementSound, placePos, Quaternion.identity), 3.5f);
        // Position and Euler angles are rounded to whole cells and whole degrees, so float drift
        // from the ghost's transform math does not reach the placed part.
        freshCube.transform.position = RoundVect(placePos);
        freshCube.transform.rotation = Quaternion.Euler(RoundVect(ghostCube.transform.rotation.eulerAngles));
        cubeProps newChunk = freshCube.GetComponent<cubeProps>();
        // Re-registers the part under its prefab's default group in garage.weaponGroups;
        // non-groupable parts are ignored by setWeaponGroup.
        setWeaponGroup(newChunk, newChunk.groupNum);
        garageFunctions.updateAnalytics(1, newChunk);
        newChunk.GetComponent<hitpoints>().backupCt++;
        garageFunctions.AddUndoOperation(new garage.PlacementUndoOperation(newChunk));
        updateOrphansAdd(newChunk);

        NetworkPlacement(pInd, freshCube.transform);

        if (DoMirror())
        {
            // The mirror copy keeps the same offset from its ghost as the main part has from the
            // main ghost, which carries over any findShift shift.
            placePos = ghostCubeM.transform.position + (placePos - ghostCube.transform.position);

            validPositions = new List<Vector3> { placePos };
            foreach (Vector3 broJim in activePropsM.brothers)
            {
                validPositions.Add(placePos + ghostCubeM.transform.TransformDirection(broJim));
            }
            if (!validPositions.TrueForAll(withinBoundsAndEmpty))
            {
                return;
            }

            // The twin is skipped while the mirror ghost is colliding; unlike the main part, it
            // keeps the mirror ghost's exact rotation without rounding.
            if (!isGhostcubeMColliding)
            {
                Destroy(Instantiate(placementSound, placePos, Quaternion.identity), 3.5f);

                freshCube = Instantiate(activePropsM.gameObject, placePos, ghostCubeM.transform.rotation);
                newChunk = freshCube.GetComponent<cubeProps>();
                setWeaponGroup(newChunk, newChunk.groupNum);
                garageFunctions.updateAnalytics(1, newChunk);
                newChunk.GetComponent<hitpoints>().backupCt++;
                garageFunctions.AddUndoOperation(new garage.PlacementUndoOperation(newChunk));
                updateOrphansAdd(newChunk);

                // The twin is announced with its own objID, which can differ from pInd when the
                // part has a mirror part.
                NetworkPlacement(newChunk.objID, freshCube.transform);
            }
        }

        freshCube = null;
        updateHUD();
    }

    /// <summary>
    /// Places obj[p] without bounds checks, undo entries, hitpoint backup counts or a network send.
    /// Only the position is rounded, and the sound is skipped while blockPlacement is set. It
    /// returns true on every path.
    /// </summary>
    public bool PlacePart(int p, Vector3 position, Quaternion rotation, bool fromHost)
    {
        garageFunctions.resetUndo();
        freshCube = Instantiate(obj[p], position, rotation);
        if(!blockPlacement)
        {
            Destroy(Instantiate(placementSound, position, rotation), 3.5f);
        }
        freshCube.transform.position = RoundVect(position);
        cubeProps newChunk = freshCube.GetComponent<cubeProps>();
        setWeaponGroup(newChunk, newChunk.groupNum);
        garageFunctions.GetComponent<garage>().updateAnalytics(1, newChunk);
        updateOrphansAdd(newChunk);

        return true;
    }

    /// <summary>
    /// Sends only while the multiplayer manager is connected. Deletions reuse this channel with
    /// index -(objID + 1), so objID 0 goes out as -1 and never collides with a placement index.
    /// </summary>
    public void NetworkPlacement(int p, Transform t)
    {
        if (mbm.connected)
        {
            mbm.SendPlacement(p, t);
        }
    }

    /// <summary>
    /// Each axis uses Mathf.RoundToInt, which rounds halves to even: 2.5 becomes 2 and 3.5 becomes
    /// 4.
    /// </summary>
    Vector3 RoundVect(Vector3 vect)
    {
        return new Vector3(Mathf.RoundToInt(vect.x), Mathf.RoundToInt(vect.y), Mathf.RoundToInt(vect.z));
    }

    //detects chunks
    HashSet<cubeProps> GetChunkFromAllParts(HashSet<cubeProps> allParts)
    {
        // Takes whichever part the set yields first, floods its whole connected group with no
        // distance limit, and removes the group from the caller's set. Returning inside the first
        // iteration means the set is never enumerated after it is changed. An empty set returns
        // null.
        foreach (cubeProps startPart in allParts)
        {
            HashSet<cubeProps> thisChunk = GenerateChunk(startPart, int.MaxValue);
            foreach (var part in thisChunk)
            {
                allParts.Remove(part);
            }
            return thisChunk;
        }
        return null;
    }

    List<HashSet<cubeProps>> AllPartsToChunk()
    {
        List<HashSet<cubeProps>> allChunks = new List<HashSet<cubeProps>>();
        // Works on a copy because GetChunkFromAllParts empties the set it is given; the loop ends
        // when the copy is exhausted.
        HashSet<cubeProps> allPartsClone = new HashSet<cubeProps>(garageFunctions.partsThatExist);

        while (true)
        {
            HashSet<cubeProps> currentChunk = GetChunkFromAllParts(allPartsClone);
            if (currentChunk == null)
            {
                break;
            }
            allChunks.Add(currentChunk);
        }
        return allChunks;
    }

    /// <summary>
    /// Full recompute of all groups from garageFunctions.partsThatExist, followed by a repaint.
    /// </summary>
    public void UpdateOrphansGlobal()
    {
        chunks = AllPartsToChunk();
        paintSmallerChunks();
    }

    /// <summary>
    /// Incremental update for one new part. With no neighbours it forms its own set. Otherwise
    /// every set holding a neighbour gains the new part and is folded into one merged set, so
    /// neighbours in sets of 5 and 3 produce a single set of 9. A set reached through two
    /// neighbours is listed twice in removals; the second Remove finds nothing. If no neighbour
    /// belongs to any set, no set is changed.
    /// </summary>
    public void updateOrphansAdd(cubeProps newCube)
    {
        List<cubeProps> neighbors = findNeighbors(newCube, false);

        if (neighbors.Count() == 0)
        {
            HashSet<cubeProps> newChunk = new HashSet<cubeProps>
            {
                newCube
            };
            chunks.Add(newChunk);
        }
        else
        {
            HashSet<cubeProps> ovMerge = new HashSet<cubeProps>();
            List<HashSet<cubeProps>> removals = new List<HashSet<cubeProps>>();

            foreach (cubeProps cp in neighbors)
            {
                foreach (HashSet<cubeProps> pset in chunks)
                {
                    if (pset.Contains(cp))
                    {
                        pset.Add(newCube);
                        foreach (cubeProps cpO in pset)
                        {
                            ovMerge.Add(cpO);
                        }
                        removals.Add(pset);
                        break;
                    }
                }
            }
            if (removals.Count() > 0)
            {
                foreach (HashSet<cubeProps> removeBro in removals)
                {
                    chunks.Remove(removeBro);
                }
                chunks.Add(ovMerge);
            }
        }
        paintSmallerChunks();
    }



    /// <summary>
    /// Drops the set containing the removed part. If several contain it, the last one is dropped.
    /// Neighbours are then found with destructive = true, which leaves the removed part's
    /// hideInNeighborSearch set. Each neighbour not already in a set gets a fresh set from
    /// GenerateChunk limited to 1000 rings. Neighbours that still connect to each other land in one
    /// set and are skipped on later passes.
    /// </summary>
    public void updateOrphansRemove(cubeProps removeCube)
    {
        HashSet<cubeProps> largestChunk = new HashSet<cubeProps>();

        //find chunks
        foreach (HashSet<cubeProps> chunk in chunks)
        {

            if (chunk.Contains(removeCube))
            {
                largestChunk = chunk;
            }
        }
        chunks.Remove(largestChunk);

        List<cubeProps> neighbors = findNeighbors(removeCube, true);
        foreach (cubeProps neighbor in neighbors)
        {
            bool exists = false;
            foreach (HashSet<cubeProps> chunk in chunks)
            {
                if (chunk.Contains(neighbor))
                {
                    exists = true;
                }
            }

            if (!exists)
            {
                HashSet<cubeProps> pset = GenerateChunk(neighbor, 1000);
                chunks.Add(pset);
            }
            // Clears the neighbour's hideInNeighborSearch flag that the destructive search set.
            instateCube(neighbor, 1);
        }
        paintSmallerChunks();
    }

    /// <summary>
    /// Copies the prefab's shared materials back onto the part's renderers by position in
    /// GetComponentsInChildren order, inactive children included. This relies on the placed part
    /// keeping the prefab's renderer hierarchy.
    /// </summary>
    public void ResetMats(cubeProps cp)
    {
        if (cp.GetComponent<Renderer>() != null)
        {
            cp.GetComponent<Renderer>().materials = obj[cp.objID].GetComponent<Renderer>().sharedMaterials;
        }
        Renderer[] tempList = Array.ConvertAll(obj[cp.objID].GetComponentsInChildren(typeof(Renderer), true), item => (Renderer)item);
        int i = 0;
        foreach (Renderer rend in cp.GetComponentsInChildren(typeof(Renderer), true))
        {
            rend.materials = tempList[i].sharedMaterials;
            i++;
        }

    }

    public void ResetMats(GameObject target)
    {
        cubeProps cp = target.GetComponent<cubeProps>();
        ResetMats(cp);
    }

    /// <summary>
    /// Clears the in-biggest-chunk mark on every part, then marks the members of the largest set.
    /// With &gt;= a tie goes to the set listed later, and with no sets at all nothing is marked.
    /// While an autohammer part is selected the reach overlay is repainted afterwards.
    /// </summary>
    private void paintSmallerChunks()
    {
        foreach (cubeProps p in garageFunctions.partsThatExist)
        {
            p.SetInBiggestChunk(false, this);
        }

        int maximumCountFound = 0;
        HashSet<cubeProps> largestChunk = null;
        bool foundNonEmptyChunk = false;
        foreach (HashSet<cubeProps> chunk in chunks)
        {
            if (chunk.Count() >= maximumCountFound)
            {
                maximumCountFound = chunk.Count();
                foundNonEmptyChunk = true;
                largestChunk = chunk;
            }
        }
        if (foundNonEmptyChunk)
        {
            foreach (cubeProps p in largestChunk)
            {
                p.SetInBiggestChunk(true, this);
            }
        }

        if(activeProps && activeProps.autohammer)
        {
            PaintAutohammeredParts();
        }
    }

    /// <summary>
    /// Collects every part within reach of any autohammer, clears the autohammered flag on all
    /// parts, then sets it and updates the shade only for reached parts that are not autohammers
    /// themselves.
    /// </summary>
    public void PaintAutohammeredParts()
    {
        HashSet<cubeProps> repairableParts = new HashSet<cubeProps>();
        foreach(cubeProps auth in garageFunctions.autohammers)
        {
            repairableParts.Add(auth);
            // A fresh depth map per autohammer, seeded with the hammer at depth 0 so the search
            // does not count it again.
            Dictionary<cubeProps, int> partsThisWave = new Dictionary<cubeProps, int>
            {
                { auth, 0 }
            };
            AutohammerPartSearch(auth, 0, repairableParts, partsThisWave);
        }
        foreach(cubeProps p in garageFunctions.partsThatExist)
        {
            p.autohammered = false;
        }
        foreach(cubeProps rp in repairableParts)
        {
            if (!rp.autohammer)
            {
                rp.autohammered = true;
                rp.DetermineShade(this);
            }
        }
    }

    /// <summary>
    /// Depth-limited spread from an autohammer. A neighbour is recorded at the current depth and
    /// its own search continues at depth plus its autohammerSize. A part reached again at a smaller
    /// depth is searched again. Calls with depth above 3 stop. With size 1 everywhere, the first
    /// four rings are reached; with size 2 only the first two.
    /// </summary>
    private void AutohammerPartSearch(cubeProps cp, int depth, HashSet<cubeProps> repairableParts, Dictionary<cubeProps, int> partsThisWave)
    {
        if(depth >3)
        {
            return;
        }
        foreach(cubeProps nei in findNeighbors(cp, false))
        {
            if(partsThisWave.TryAdd(nei, depth))
            {
                repairableParts.Add(nei);
                AutohammerPartSearch(nei, depth + nei.autohammerSize, repairableParts, partsThisWave);
            }
            else if(partsThisWave[nei] > depth)
            {
                partsThisWave[nei] = depth;
                AutohammerPartSearch(nei, depth + nei.autohammerSize, repairableParts, partsThisWave);
            }
        }
    }

    /// <summary>
    /// Grows a set of connected parts ring by ring from startCube. Each ring's members are flagged
    /// through instateCube(-1), and findNeighbors(..., true) sets the flag on each part it searches
    /// from. The loop ends after an empty ring or maxDist rings. Every member's flag, startCube
    /// included, is cleared before returning.
    /// </summary>
    public HashSet<cubeProps> GenerateChunk(cubeProps startCube, int maxDist)
    {
        HashSet<cubeProps> newChunk = new HashSet<cubeProps>();
        HashSet<cubeProps> previousLvlCubes = new HashSet<cubeProps>();

        newChunk.Add(startCube);

        foreach (var neighbor in findNeighbors(startCube, true))
        {
            previousLvlCubes.Add(neighbor);
        }

        HashSet<cubeProps> currentLvlCubes = new HashSet<cubeProps>();

        foreach (cubeProps previousLvlCube in previousLvlCubes)
        {
            instateCube(previousLvlCube, -1);
            newChunk.Add(previousLvlCube);
        }


        // Starts at 1 so the loop runs at least once; afterwards it holds the size of the ring
        // just gathered.
        int numAdded = 1;
        for (int i = 0; numAdded != 0 && i < maxDist; i++)
        {
            numAdded = 0;
            foreach (cubeProps previousLvlCube in previousLvlCubes)
            {
                foreach (cubeProps neighbor in findNeighbors(previousLvlCube, true))
                {
                    currentLvlCubes.Add(neighbor);
                }
            }

            foreach (cubeProps currentLvlCube in currentLvlCubes)
            {
                newChunk.Add(currentLvlCube);
                numAdded++;
            }

            previousLvlCubes.Clear();

            foreach (cubeProps currentLvlCube in currentLvlCubes)
            {
                instateCube(currentLvlCube, -1);
                previousLvlCubes.Add(currentLvlCube);
            }

            currentLvlCubes.Clear();

        }
        instateCube(startCube, 1);
        foreach (cubeProps cube in newChunk)
        {
            instateCube(cube, 1);
        }

        previousLvlCubes = null;
        currentLvlCubes = null;
        return newChunk;
    }

    /// <summary>
    /// -1 sets hideInNeighborSearch, 1 clears it, and any other value changes nothing.
    /// </summary>
    public void instateCube(cubeProps homecube, int mod)
    {
        if (mod == -1)
        {
            homecube.hideInNeighborSearch = true;
        }
        else if (mod == 1)
        {
            homecube.hideInNeighborSearch = false;
        }

    }

    /// <summary>
    /// Replaces the preview meshes under both ghosts with fresh copies of the selected prefab and
    /// its mirror part. Rigidbodies are removed and local transforms reset. Colliders on layer 2
    /// are moved to layer 13, and any collider on another layer except 13 is destroyed, so only
    /// those layer-13 colliders take part in ghost collision. ResetCollisionCounter runs first
    /// because the old colliders are going away.
    /// </summary>
    public void RebuildGhostCube()
    {
        ghostCube.ResetCollisionCounter();
        Destroy(subGhost);
        subGhost = Instantiate(obj[pInd], ghostCube.transform);
        Destroy(subGhost.GetComponent<Rigidbody>());
        subGhost.transform.localPosition = Vector3.zero;
        subGhost.transform.localRotation = Quaternion.identity;
        subGhost.transform.localScale = Vector3.one;
        setMats(subGhost, ghostOff);

        foreach (Collider c in ghostCube.GetComponentsInChildren<Collider>())
        {
            if (c.gameObject.layer == 2)
            {
                c.gameObject.layer = 13;
            }
            else if (c.gameObject.layer != 13)
            {
                Destroy(c);
            }
        }


        Destroy(subGhostM);
        GameObject ghostMPart = activePropsM.gameObject;
        // Instantiated without a parent and then reparented, which keeps its world pose, so the
        // local transform is reset below.
        subGhostM = Instantiate(ghostMPart);

        subGhostM.transform.parent = ghostCubeM.transform;
        Destroy(subGhostM.GetComponent<Rigidbody>());
        subGhostM.transform.localPosition = Vector3.zero;
        subGhostM.transform.localRotation = Quaternion.identity;
        subGhostM.transform.localScale = Vector3.one;
        setMats(subGhostM, ghostOff);
        foreach (Collider c in ghostCubeM.GetComponentsInChildren<Collider>())
        {
            if (c.gameObject.layer == 2)
            {
                c.gameObject.layer = 13;
            }
            else if (c.gameObject.layer != 13)
            {
                Destroy(c);
            }
        }
    }

    /// <summary>
    /// Per-frame placement step, driven by hitData from gaze. It finds the cell next to the hit
    /// face and turns the ghost so the chosen connection face meets that surface. It then mirrors
    /// the pose when mirror mode is on and runs bounds, surface, collision and orientation checks.
    /// The outcome either places the part on the place button or sets the ghost tint and
    /// visibility.
    /// </summary>
    private void create(int pInd, float dist)
    {
        if (hitData.collider != null)
        {
            //To find placement position, raycast from camera through connected and normalized face of part its placed on
            //round to int vector and set as placing part position
            fPos.x = Mathf.Round(hitData.point.x + hitData.normal.x * .5f);
            fPos.y = Mathf.Round(hitData.point.y + hitData.normal.y * .5f);
            fPos.z = Mathf.Round(hitData.point.z + hitData.normal.z * .5f);
            // Pushing half a unit along the normal before rounding picks the empty neighbour cell:
            // a hit at (10.5, 3.2, 7.9) with normal (1, 0, 0) gives (11, 3, 8).
            placingFromPosition = fPos;

            //check if connection faces are from valid connection types of parts
            bool validConnectionSurface = isConnectionFace(hitData);

            Transform templateCube = ghostCube.transform;
            Vector3 rotationPoint = fPos;
            templateCube.position = fPos;


            //Create initial rotation using offset for cube connection
            Vector3 invertNormal = RoundVect(hitData.normal);
            // The ghost's up is first aligned with the surface normal, then rotOff turns the part
            // so its chosen connection face points back into the surface.
            Quaternion ufoRotation = Quaternion.identity * Quaternion.FromToRotation(Vector3.up, invertNormal);
            templateCube.rotation = ufoRotation;
            templateCube.Rotate(rotOff.eulerAngles, Space.Self);

            //shift placement position to connection
            templateCube.position -= templateCube.TransformDirection(posOff);
            // The connection's local offset is removed so that face, not the part's origin, sits
            // on the target cell.
            fPos -= templateCube.TransformDirection(posOff);

            //Rotate rotation 90 degrees around placement point
            templateCube.RotateAround(rotationPoint, invertNormal, 90 * rotInc);

            // fPos follows the ghost after the rotation around the target cell moved it.
            fPos = templateCube.position;



            //Do mirrorCube position calculations separately as they may have a different mirror center
            if (DoMirror())
            {
                // The mirror pose reflects the ghost's up and forward across the plane with normal
                // Vector3.right, then applies rotCor quarter-turns. The mirror centers are added
                // before the x reflection and removed after it, so parts whose pivot is not their
                // visual center mirror correctly.
                Transform mirrorCube = ghostCubeM.transform;

                fPos += templateCube.rotation * (Vector3)activeProps.mirrorCenter;

                mirrorCube.up = Vector3.Reflect(templateCube.up, Vector3.right);
                mirrorCube.LookAt(
                    mirrorCube.position + Vector3.Reflect(templateCube.forward, Vector3.right),
                    mirrorCube.up);

                mirrorCube.Rotate(0f, 90 * activePropsM.rotCor, 0f);

                // Reflection across the mirror line: with mirrorLineX 24, x = 20 becomes 28.
                fPos = new Vector3(2 * mirrorLineX - fPos.x, fPos.y, fPos.z);

                fPos -= mirrorCube.rotation * (Vector3)activePropsM.mirrorCenter;
                mirrorCube.position = fPos;
            }

            List<Vector3> connectionFacePositions = new List<Vector3>();
            // World positions of the part's connection points drive the bounds check and any
            // findShift attempt.
            foreach (cubeProps.PartConnection pc in activeProps.connections)
            {
                connectionFacePositions.Add(ghostCube.transform.TransformPoint((Vector3)pc.location));
            }

            bool connectionInBounds = connectionFacePositions.TrueForAll(withinBounds);
            bool vacancy = true;
            bool innerVacancy = true;
            if (connectionInBounds)
            {
                innerVacancy = vacancyAvailable(fPos);
                vacancy = connectionFacePositions.TrueForAll(vacancyAvailable);
            }
            // The checks are copied onto ghostCube.
            ghostCube.gridLocationVacant = vacancy && innerVacancy;
            ghostCube.onValidConnectionSurface = validConnectionSurface;
            ghostCube.currentlyNotColliding = !isGhostcubeColliding;
            bool keepGhostRunning = true;

            bool correctOrientation = true;
            // A dot above 0.9 allows roughly 25.8 degrees of tilt from world up.
            if (activeProps.mustBeUpright)
            {
                correctOrientation = correctOrientation && Vector3.Dot(Vector3.up, templateCube.rotation * activeProps.localUp) > .9f;
            }

            // Wheels need their local right along world ±x and their local up near world up.
            if (activeProps.partType.Contains(BuildPart.partTypes.wheel))
            {
                correctOrientation = correctOrientation && Mathf.Abs(Vector3.Dot(Vector3.right, templateCube.rotation * activeProps.localRight)) > .9f;
                correctOrientation = correctOrientation && Vector3.Dot(Vector3.up, templateCube.rotation * activeProps.localUp) > .9f;
            }

            // Foundations may only be placed where fPos.y is exactly 0.
            if (activeProps.partType.Contains(BuildPart.partTypes.foundation))
            {
                correctOrientation = correctOrientation && fPos.y == 0;
            }

            ResetBlockingParts();

            if (connectionInBounds && validConnectionSurface && vacancy && !isGhostcubeColliding && correctOrientation)
            {
                if (UniversalInput.currentInput.GetButtonDown(UniversalControl.placePart))
                {
                    // templateCube.position is passed rather than fPos, because in mirror mode
                    // fPos now holds the mirrored position.
                    placeValidCube(templateCube.position);
                }
                else
                {
                    setMats(ghostCube.gameObject, ghostOn);
                    if (DoMirror() && !isGhostcubeMCollidingWithOriginal)
                    {
                        setMats(ghostCubeM, ghostOn);
                    }
                    else
                    {
                        setMats(ghostCubeM, ghostOff);
                    }
                }
            }
            else if (!connectionInBounds && validConnectionSurface && !isGhostcubeColliding && correctOrientation)
            {
                if (UniversalInput.currentInput.GetButtonDown(UniversalControl.placePart))
                {
                    Vector3 shift = findShift(connectionFacePositions);
                    if (shift != Vector3.zero)
                    {
                        placeValidCube(templateCube.position + shift);

                    }
                    else
                    {
                        setMats(ghostCube.gameObject, ghostOn);
                        if (DoMirror() && !isGhostcubeMCollidingWithOriginal)
                        {
                            setMats(ghostCubeM, ghostOn);
                        }
                        else
                        {
                            setMats(ghostCubeM, ghostOff);
                        }
                    }
                }
                else
                {
                    setMats(ghostCube.gameObject, ghostOn);
                    if (DoMirror() && !isGhostcubeMCollidingWithOriginal)
                    {
                        setMats(ghostCubeM, ghostOn);
                    }
                    else
                    {
                        setMats(ghostCubeM, ghostOff);
                    }
                }
            }
            else if ((!vacancy || !innerVacancy || isGhostcubeColliding || !correctOrientation) && validConnectionSurface)
            {
                setMats(ghostCube.gameObject, ghostOffRed);
                if (DoMirror())
                {
                    if (isGhostcubeMCollidingWithOriginal)
                    {
                        setMats(ghostCubeM, ghostOff);

                    }
                    else if (isGhostcubeMColliding)
                    {
                        setMats(ghostCubeM, ghostOffRed);

                    }
                    else
                    {
                        setMats(ghostCubeM, ghostOn);

                    }
                }
                else
                {
                    setMats(ghostCubeM, ghostOff);

                }
            }
            else if ((!vacancy && !innerVacancy) || !validConnectionSurface)
            {
                setMats(ghostCube.gameObject, ghostOff);
                setMats(ghostCubeM, ghostOff);
                keepGhostRunning = false;
            }
            else
            {
                keepGhostRunning = false;
                setMats(ghostCube.gameObject, ghostOff);
                setMats(ghostCubeM, ghostOff);
            }

            // Ghosts are hidden, and blocking highlights cleared, only in the branches that set
            // keepGhostRunning to false.
            if (!keepGhostRunning)
            {
                ghostCube.Hide();
                ResetBlockingParts();
            }
            else
            {
                ghostCube.Reveal();
            }

        }
        else
        {
            setMats(ghostCube.gameObject, ghostOff);
            setMats(ghostCubeM, ghostOff);
        }
    }

    HashSet<cubeProps> partsBlockingPlacement = new HashSet<cubeProps>();
    /// <summary>
    /// Removes the blocking highlight from every listed part that still exists and empties the
    /// list; create calls it every frame before its checks.
    /// </summary>
    private void ResetBlockingParts()
    {
        foreach (cubeProps cp in partsBlockingPlacement)
        {
            if (cp)
            {
                cp.SetBlockingGridPlacement(false, this);
            }
        }
        partsBlockingPlacement.Clear();
    }

    /// <summary>
    /// Replaces every material slot of every renderer under target, inactive ones included, with
    /// the single given material, keeping each renderer's slot count.
    /// </summary>
    public void setMats(GameObject target, Material mat)
    {
        foreach (Renderer rend in target.GetComponentsInChildren<Renderer>(true))
        {
            Material[] fizz = new Material[rend.sharedMaterials.Length];
            for (int i = 0; i < fizz.Length; i++)
            {
                fizz[i] = mat;
            }
            rend.materials = fizz;
        }
    }

    /// <summary>
    /// Raycasts up to 300 units along this object's forward axis with layer mask 8187. The hit root
    /// object becomes passTarg, and a change of root sets newTarg. The exact collider is tracked
    /// separately so a Note on it can drive the crosshair tooltip. On a miss both targets are
    /// cleared, once.
    /// </summary>
    void gaze()
    {
        if (Physics.Raycast(new Ray(transform.position, transform.forward), out hitData, 300, 8187))
        {
            if (hitData.collider.transform.root.gameObject != passTarg)
            {
                passTarg = hitData.collider.gameObject.transform.root.gameObject;
                newTarg = true;
            }
            if(hitData.collider.gameObject != exactTarget)
            {
                exactTarget = hitData.collider.gameObject;
                var tempNote = exactTarget.GetComponent<Note>();
                if (tempNote)
                {
                    CrosshairManager.crosshair.SetToolTip(tempNote.note, 100);
                }
                else
                {
                    CrosshairManager.crosshair.SetToolTip(string.Empty, 5);
                }

            }
        }
        else
        {
            if (null != passTarg)
            {
                passTarg = null;
                newTarg = true;
            }

            if(exactTarget != null)
            {
                exactTarget = null;
                CrosshairManager.crosshair.SetToolTip(string.Empty, 5);
            }
        }

        if(CrosshairManager.crosshair != null)
        {
            if (passTarg != null && passTarg.GetComponent<cubeProps>() != null)
            {
                // Crosshair bloom grows while aiming at a part.
                CrosshairManager.crosshair.baseBloomMult = 1.5f;
            }
            else
            {
                CrosshairManager.crosshair.baseBloomMult = 1f;
            }
        }
        
        // newTarg stays set until updateHUD clears it.
        if(newTarg)
        {
            UI_HangarManager.HangarHUD.UpdateToolTips(passTarg);
        }

    }

    /// <summary>
    /// Wheel up or the rotate button adds a quarter turn and wheel down removes one, wrapping in
    /// 0..3: 3 + 1 gives 0 and 0 - 1 gives 3. The else-if chain allows one change per frame.
    /// </summary>
    private void rotateCreation()
    {
        if (UniversalInput.currentInput.GetAxis(UniversalControl.mouseWheel) > 0)
        {
            // rotating forwards
            rotInc += 1;
            if (rotInc > 3)
            {
                rotInc = 0;
            }
            SoftUpdateWand();
        }

        else if (UniversalInput.currentInput.GetAxis(UniversalControl.mouseWheel) < 0)
        {
            // rotating backwards
            rotInc -= 1;
            if (rotInc < 0)
            {
                rotInc = 3;
            }

            SoftUpdateWand();
        }
        else if (UniversalInput.currentInput.GetButtonDown(UniversalControl.rotatePart))
        {
            // rotating forwards
            rotInc += 1;
            if (rotInc > 3)
            {
                rotInc = 0;
            }
            SoftUpdateWand();
        }
    }

    /// <summary>
    /// Advances to the next ghost connection face and recomputes posOff and rotOff from it. With
    /// reset, it picks the first downward-facing connection and rebuilds the last-used table with
    /// the first index of each type; reset needs at least one downward-facing connection, or the
    /// index runs past the array and throws. Without reset, GetNextAcceptableFace moves on to a
    /// face matching the hovered surface.
    /// </summary>
    private void offsetGhost(bool animate, bool reset = false)
    {

        cubeProps cp = activeProps;
        cycler += 1;



        // Wraps past the last connection; a part with three connections goes 2 to 0.
        if (cycler >= cp.connections.Length)
        {
            cycler = 0;
        }

        if (reset)
        {
            cycler = 0;
            while (cp.connections[cycler].connectionDirection != cubeProps.ConnectionDirection.down)
            {
                cycler++;
            }

            for(int i = 0; i < lastUsedConnectionFacesByType.Length; i++)
            {
                lastUsedConnectionFacesByType[i] = -1;
            }

            int cIndex = 0;
            foreach (cubeProps.PartConnection pc in activeProps.connections)
            {
                if(lastUsedConnectionFacesByType[pc.connectionType] == -1)
                {
                    lastUsedConnectionFacesByType[pc.connectionType] = cIndex;
                }
                cIndex++;
            }
        }
        else
        {
            int nextFace = GetNextAcceptableFace(hitData);
            cycler = nextFace;
        }

        cubeProps.PartConnection attemptedConnection = cp.connections[cycler];
        // Remembers this face for its type, so isConnectionFace can return to it when the same
        // surface type is hovered again.
        lastUsedConnectionFacesByType[attemptedConnection.connectionType] = cycler;

        posOff = attemptedConnection.location;
        CrosshairManager.crosshair.ShowConnectionDot(dotsByConnectionFace[attemptedConnection.connectionType]);

        // Vertical faces are measured from down and others from up; a downward face gives the
        // identity rotation.
        if(Mathf.Abs(Vector3.Dot(Vector3.up, attemptedConnection.GetConnectionDirectionFloat())) > .9f)
        {
            rotOff = Quaternion.FromToRotation(Vector3.down, attemptedConnection.GetConnectionDirectionFloat());
        }
        else
        {
            rotOff = Quaternion.FromToRotation(Vector3.up, attemptedConnection.GetConnectionDirectionFloat());
        }


        if (animate)
        {
            SoftUpdateWand();
            wand.a.Play();
        }

    }

    /// <summary>
    /// The pick button copies the hovered part's prefab index into pInd, which rebuilds the ghosts,
    /// and then refreshes the stats panel.
    /// </summary>
    private void copyCubeToHand()
    {
        if (UniversalInput.currentInput.GetButtonDown(UniversalControl.pickCube))
        {
            if (passTarg != null && passTarg.GetComponent<cubeProps>() != null)
            {
                CrosshairManager.crosshair.HitMarker(-1);
                pInd = passTarg.GetComponent<cubeProps>().objID;
                updateCustomCubeDisplays();
            }
        }


    }

    /// <summary>
    /// Updates only the wand's pose: rotOff and posOff, turned 90 * (rotInc - 2) degrees about the
    /// current connection direction. rotInc 3 gives 90 degrees and rotInc 0 gives -180. drawWand
    /// does the same but also hands over activeProps for a full redraw.
    /// </summary>
    private void SoftUpdateWand()
    {
        theoryCube.transform.localRotation = rotOff;
        theoryCube.transform.localPosition = posOff;

        Vector3 axis = activeProps.connections[Mathf.Max(cycler, 0)].GetConnectionDirectionFloat();
        axis = theoryCube.transform.localRotation * axis;
        theoryCube.transform.localRotation = Quaternion.AngleAxis(90 * (rotInc - 2), axis) * theoryCube.transform.localRotation;
        wand.SoftUpdateWand(theoryCube.transform);
    }


    public void drawWand()
    {

        theoryCube.transform.localRotation = rotOff;
        theoryCube.transform.localPosition = posOff;

        Vector3 axis = activeProps.connections[Mathf.Max(cycler, 0)].GetConnectionDirectionFloat();
        axis = theoryCube.transform.localRotation * axis;
        theoryCube.transform.localRotation = Quaternion.AngleAxis(90 * (rotInc - 2), axis) * theoryCube.transform.localRotation;
        wand.UpdateWand(activeProps, theoryCube.transform);

    }

    /// <summary>
    /// Deletes a part identified by grid cell, prefab index and rotation within 1 degree, looked up
    /// in garageFunctions.web at (x, y, z). Coordinates outside that array throw. The part is
    /// deactivated, not destroyed, and no undo entry or network message is produced here.
    /// </summary>
    public void DeletePart(int x, int y, int z, Quaternion rotation, int partID)
    {
        cubeProps homeCube = null;
        garage.ConnectionWeb.WebConnection[] connections = garageFunctions.web.connectionWeb[x, y, z].ToArray();

        foreach (garage.ConnectionWeb.WebConnection wc in connections)
        {
            if (wc.part.objID == partID && Quaternion.Angle(rotation, wc.part.transform.rotation) < 1)
            {
                homeCube = wc.part;
                break;
            }
        }

        if (homeCube)
        {
            setWeaponGroup(homeCube, -1);
            garageFunctions.GetComponent<garage>().updateAnalytics(-1, homeCube);
            updateOrphansRemove(homeCube);
            homeCube.gameObject.SetActive(false);
            homeCube = null;

            updateHUD();
        }
        else
        {
            Debug.Log("Found no part");
        }
    }

    /// <summary>
    /// Deletes a part: leaves its weapon group, records an undo entry and analytics, splits its set
    /// in chunks and deactivates the object. Objects without hitpoints are ignored. With broadcast,
    /// the deletion is sent as index -(objID + 1).
    /// </summary>
    public void deleteFun(GameObject deleteCube, bool broadcast = true)
    {

        hitpoints hp = deleteCube.GetComponent<hitpoints>();

        if (!hp)
            return;

        cubeProps deleteCp = deleteCube.GetComponent<cubeProps>();

        if (deleteCube && broadcast)
        {
            NetworkPlacement(-(deleteCp.objID + 1), deleteCube.transform);
        }
        CrosshairManager.crosshair.HitMarker(-1);
        setWeaponGroup(deleteCube, -1);
        // Bumped alongside the undo entry, matching what placeValidCube does on placement.
        hp.backupCt++;
        garageFunctions.AddUndoOperation(new garage.DeletionUndoOperation(deleteCp));

        garageFunctions.GetComponent<garage>().updateAnalytics(-1, deleteCp);
        updateOrphansRemove(deleteCp);
        deleteCube.SetActive(false);
        deleteCube = null;

        updateHUD();
    }

    /// <summary>
    /// On the delete button, removes the aimed-at object when its layer is 8 or 12 and it is not
    /// marked undeleteable. In mirror mode it also deletes the twin at the reflected cell, found by
    /// the same prefab or the part's mirror prefab. Parts centred on the mirror line have no twin
    /// to delete.
    /// </summary>
    private void delete()
    {
        if (UniversalInput.currentInput.GetButtonDown(UniversalControl.deletePart))
        {
            if (passTarg != null && (passTarg.layer == 8 || passTarg.layer == 12))
            {

                cubeProps deleteCp = passTarg.GetComponent<cubeProps>();
                if (deleteCp && deleteCp.undeleteable)
                    return;

                garageFunctions.resetUndo();
                deleteFun(passTarg);
                // passTarg is only deactivated, so its transform can still be read for the
                // mirrored position.
                if (DoMirror() && !Mathf.Approximately(passTarg.transform.position.x, mirrorLineX))
                {
                    Vector3Int mirrorPartPos = new Vector3Int(Mathf.RoundToInt(2 * mirrorLineX - passTarg.transform.position.x),
                        Mathf.RoundToInt(passTarg.transform.position.y),
                        Mathf.RoundToInt(passTarg.transform.position.z));

                    foreach(garage.ConnectionWeb.WebConnection wc in garageFunctions.web.connectionWeb[mirrorPartPos.x, mirrorPartPos.y, mirrorPartPos.z])
                    {
                        if (wc.part.objID == deleteCp.objID || (deleteCp.mirrorPart && wc.part.objID == deleteCp.mirrorPart.objID))
                        {
                            deleteFun(wc.part.gameObject);
                            break;
                        }
                    }

                }
            }
        }
    }

    public void setWeaponGroup(GameObject cp, int groupNum)
    {
        setWeaponGroup(cp.GetComponent<cubeProps>(), groupNum);
    }

    /// <summary>
    /// Only groupable parts are affected. The part first leaves its current group list when
    /// groupNum is above -1. It joins the given group when that is 0 or higher. Passing -1 removes
    /// it from the lists but leaves cp.groupNum unchanged. The garage's updateChalkBoards flag is
    /// set after any change.
    /// </summary>
    public void setWeaponGroup(cubeProps cp, int groupNum)
    {
        garage garageFunctions = this.garageFunctions.GetComponent<garage>();
        if (cp && cp.groupable)
        {

            if (cp.groupNum > -1)
            {
                garageFunctions.weaponGroups[cp.groupNum].Remove(cp.gameObject);
            }
            if (groupNum >= 0)
            {
                cp.groupNum = groupNum;

                garageFunctions.weaponGroups[groupNum].Add(cp.gameObject);
            }
            garageFunctions.updateChalkBoards = true;
        }
    }

    /// <summary>
    /// Group keys 1 to 4 assign the hovered part to groups 0 to 3; setWeaponGroup ignores parts
    /// that are not groupable.
    /// </summary>
    private void weaponGrouping()
    {
        if (passTarg != null && passTarg.GetComponent<cubeProps>() != null)
        {
            if (UniversalInput.currentInput.GetButtonDown(UniversalControl.group1))
            {
                setWeaponGroup(passTarg, 0);
                updateHUD();
            }
            else if (UniversalInput.currentInput.GetButtonDown(UniversalControl.group2))
            {
                setWeaponGroup(passTarg, 1);
                updateHUD();
            }
            else if (UniversalInput.currentInput.GetButtonDown(UniversalControl.group3))
            {
                setWeaponGroup(passTarg, 2);
                updateHUD();
            }
            else if (UniversalInput.currentInput.GetButtonDown(UniversalControl.group4))
            {
                setWeaponGroup(passTarg, 3);
                updateHUD();
            }
        }
    }

    /// <summary>
    /// Clears newTarg so the tooltip is not rebuilt again next frame, then refreshes it for the
    /// current target.
    /// </summary>
    void updateHUD()
    {
        newTarg = false;
        UI_HangarManager.HangarHUD.PopulateToolTip(passTarg);

    }

    public bool showConnectionFaces;
    public bool showToolTips;
    public MultiBuildManager mbm;

    /// <summary>
    /// Hints written by isConnectionFace when faces do not match and both showConnectionFaces and
    /// showToolTips are on.
    /// </summary>
    string invalidFaceTooltip1 = "Connection face types do not match\n Use R to change placement face";
    string invalidFaceTooltip2 = "Connection face types do not match\n Part has another matching surface";
    string invalidFaceTooltip3 = "Connection face types do not match\n Match crosshair dot to surface color";

    private PartConnectionSameType pcSameType = new PartConnectionSameType();

    /// <summary>
    /// Treats two connections as equal when their types match, so Contains asks whether a part has
    /// any face of that type; the hash uses the same field to stay consistent with Equals.
    /// </summary>
    private class PartConnectionSameType : IEqualityComparer<cubeProps.PartConnection>
    {
        public bool Equals(cubeProps.PartConnection pc1, cubeProps.PartConnection pc2)
        {
            return pc1.connectionType == pc2.connectionType;
        }

        public int GetHashCode(cubeProps.PartConnection pc1)
        {
            return pc1.connectionType.GetHashCode();
        }
    }

    public Material universalMaterial;
    public Material coveredByAutoHammerMaterial;
    public Material invalidMaterial;

    GameObject subGhost;
    GameObject subGhostM;

    [SerializeField]
    Transform mirrorHelper;

    /// <summary>
    /// Local location of the current connection face; set by offsetGhost and read by create and the
    /// wand methods.
    /// </summary>
    Vector3 posOff;
    /// <summary>
    /// While set, placeValidCube and delete do nothing and PlacePart plays no sound.
    /// </summary>
    public bool blockPlacement;

    // Update is called once per frame
    void Update()
    {
        // Input is ignored entirely while the chat is open. Build steps run only in building mode
        // without the verif flag. gaze must run before create, because create and offsetGhost read
        // the hitData it fills.
        if (ChatManager.chatManager.chatting)
        {
            return;
        }

        togMenus();


        if (this.menus.menuMode == menu.MenuMode.building && !((mm & MenuMode.verif) == MenuMode.verif))
        {
            CrosshairManager.crosshair.actText.text = "";


            rotateCreation();
            gaze();

            weaponGrouping();

            if (UniversalInput.currentInput.GetButtonDown(UniversalControl.nextFace))
            {
                offsetGhost(true);
            }

            create(pInd, 3);
            if (!blockPlacement)
            {
                delete();
            }
            copyCubeToHand();

            if (newTarg)
            {
                updateHUD();
            }
        }
         
    }

    private void OnDestroy()
    {
        // Removes the static event handler so settings changes no longer reach this destroyed
        // component.
        SettingsMenu.SettingsUpdateEvent -= SettingsChange;
    }
}
