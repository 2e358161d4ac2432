/*
 * Drives an in-game map view: each frame it maps the mouse position over a UI rectangle to world
 * coordinates through an orthographic map camera, raycasts down there to find a note object to
 * display, sends ping commands on clicks, and rebuilds a cell info panel when the hovered cell
 * changes. The mouse wheel sets the zoom, and the camera follows the local player, clamped so the
 * view stays inside the map. Update depends on CursorInside having just written cursorMapLocation.
 * Camera space is offset from absolute positions by the current cell index times 1024.
 */
using System.Linq;

using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class MapCasting : MonoBehaviour
{
    /// <summary>
    /// Bit mask that limits the map raycast to physics layer 25.
    /// </summary>
    int raycastLayer = 1 << 25;
    [SerializeField]
    RectTransform mapRect;
    
    [SerializeField]
    TextMeshProUGUI outputText;

    /// <summary>
    /// Sentinel compared with the hovered cell in Update; UpdateCellInfo runs only when the two
    /// differ.
    /// </summary>
    Vector2Int cursorLocation = Vector2Int.one * -1000;

    RaycastHit hitData;
    bool newTarget = false;
    GameObject target;
    /// <summary>
    /// Seconds left before another ping may be sent.
    /// </summary>
    float pingCooldown = 0.0f;

    [SerializeField]
    Camera mapCamera;

    float mapScale = 1024 * 6;
    float currentMapSize;
    float maxMapSize = 1024 * 4;
    [SerializeField]
    float minMapSize = 1024 * 2;

    float mapCenter;

    float scaleSpeed = 100;

    Vector3 raycastLocation = new Vector3(0,500,0);

    Vector3 offset = new Vector3(1024 * 5, 1024 * 5, 0);

    Ray r = new Ray(Vector3.zero, Vector3.down);

    [SerializeField]
    TextMeshProUGUI locationName;
    [SerializeField]
    TextMeshProUGUI locationInfo;
    [SerializeField]
    Image ownerImage;

    Vector3 cursorMapLocation;

    void Start()
    {
        outputText.text = string.Empty;
        var data = GMData.GMDataScript.md;
        offset = Vector3.one * (data.metersAcross / 2.0f);
        offset.z = 0.0f;
        mapScale = (offset.x + 1024);
        mapCenter = data.metersAcross / 2.0f;
        

        // The camera lives in space relative to the current cell, so the cell's origin (cell index
        // times 1024) is subtracted.
        Vector3 cellLocation = new(CellManager.cellManager.currentCell.x * 1024, 0, CellManager.cellManager.currentCell.y * 1024);

        mapCamera.transform.position = new Vector3(data.metersAcross / 2.0f, 900, data.metersAcross / 2.0f) - cellLocation;

        // Orthographic size is half the visible height, so half the map plus a 1024 margin fits;
        // e.g. metersAcross 4096 gives 3072, which also becomes the zoom-out limit.
        currentMapSize = maxMapSize = mapCamera.orthographicSize = (data.metersAcross / 2.0f) + 1024;
        // Keeps min no larger than max so the later Clamp gets an ordered range.
        minMapSize = Mathf.Min(minMapSize, maxMapSize);

        UpdateCellInfo();
    }

    void Update()
    {
        

        // Max clamps to exactly zero, which lets the ping check below compare with zero directly.
        pingCooldown = Mathf.Max(pingCooldown - Time.deltaTime, 0.0f);

        if (!CursorInside())
        {
            if (target)
            {
                target = null;
                newTarget = true;
            }
        }
        else
        {
            //local space up to [-1,1] space
            cursorMapLocation.x /= mapRect.sizeDelta.x / 2;
            cursorMapLocation.y /= mapRect.sizeDelta.y / 2;
            //[-1,1] space to [0,1] space
            cursorMapLocation = mapCamera.ViewportToWorldPoint((cursorMapLocation + Vector3.one) / 2);

            Vector3 pingPosition = cursorMapLocation;
            pingPosition.y = 150.0f;
            // Pings are sent in absolute coordinates, while the cell lookup and raycast below use
            // the unshifted camera-space point.
            pingPosition.x += CellManager.cellManager.currentCell.x * 1024;
            pingPosition.z += CellManager.cellManager.currentCell.y * 1024;

            Vector2Int tempCellLocation = CellManager.cellManager.GetCellOfPosition(cursorMapLocation);

            // The ray starts at height 500 and travels 600 down, reaching -100; trigger colliders
            // count as hits.
            raycastLocation.x = cursorMapLocation.x;
            raycastLocation.z = cursorMapLocation.z;


            r.origin = raycastLocation;
            if (Physics.Raycast(r, out hitData, 600, raycastLayer, QueryTriggerInteraction.Collide))
            {
                if (hitData.collider.gameObject != target)
                {
                    target = hitData.collider.gameObject;
                    newTarget = true;
                }
            }
            else
            {
                if (target)
                {
                    target = null;
                    newTarget = true;
                }
            }

            if (pingCooldown == 0.0f)
            {
                if (UniversalInput.currentInput.GetButtonDown(UniversalControl.leftClick))
                {
                    // Ping kinds 0 and 1 come from left and right clicks; the removal methods send
                    // -1 and -2.
                    playercontrol.localPC.cmds.CmdIssuePing(pingPosition, 0);

                    pingCooldown = 1.0f;
                }
                else if (UniversalInput.currentInput.GetButtonDown(UniversalControl.rightClick))
                {
                    playercontrol.localPC.cmds.CmdIssuePing(pingPosition, 1);

                    pingCooldown = 1.0f;
                }

            }

            // Scrolling up lowers the orthographic size, zooming in; the clamp is applied only
            // while a local player exists.
            currentMapSize -= UniversalInput.currentInput.GetAxis(UniversalControl.mouseWheel) * scaleSpeed;

            if (cursorLocation != tempCellLocation)
            {
                cursorLocation = tempCellLocation;
                UpdateCellInfo();
            }
        }

        if (newTarget)
        {
            // Assumes every object on the raycast layer carries a Note component.
            if (target)
                outputText.text = target.GetComponent<Note>().note;
            else
                outputText.text = string.Empty;
        }

        //set current map size to desired map size

        if (playercontrol.localPC)
        {
            currentMapSize = Mathf.Clamp(currentMapSize, minMapSize, maxMapSize);
            mapCamera.orthographicSize = currentMapSize;

            Vector3 desiredLookPosition = playercontrol.localPC.transform.position;
            desiredLookPosition.y = mapCamera.transform.position.y;

            Vector3 cellLocation = new Vector3(CellManager.cellManager.currentCell.x * 1024, 0, CellManager.cellManager.currentCell.y * 1024);
            desiredLookPosition += cellLocation;

            //clamp value
            desiredLookPosition.x = Mathf.Clamp(desiredLookPosition.x, -(maxMapSize - currentMapSize) + mapCenter, maxMapSize - currentMapSize + mapCenter);
            desiredLookPosition.z = Mathf.Clamp(desiredLookPosition.z, -(maxMapSize - currentMapSize) + mapCenter, maxMapSize - currentMapSize + mapCenter);

            // Moves up to 10000 units per second, then subtracts the cell origin to return to
            // camera space.
            mapCamera.transform.position = Vector3.MoveTowards(mapCamera.transform.position, desiredLookPosition - cellLocation, 10000 * Time.deltaTime);
        }
    }

    /// <summary>
    /// True only while a map-bearing HUD state is shown with no popup open and the pointer lies
    /// inside mapRect; as a side effect it stores the pointer in mapRect's local space for Update.
    /// </summary>
    bool CursorInside()
    {
        if (!(UI_HUDManager.HUDCanvas.huds == UI_HUDManager.HudState.menus ||
            UI_HUDManager.HUDCanvas.huds == UI_HUDManager.HudState.contracts ||
            UI_HUDManager.HUDCanvas.huds == UI_HUDManager.HudState.objectives ||
            UI_HUDManager.HUDCanvas.huds == UI_HUDManager.HudState.map))
            return false;

        if (UI_HUDManager.HUDCanvas.PopupOpen())
            return false;

        cursorMapLocation = mapRect.InverseTransformPoint(UniversalInput.currentInput.GetVector2(UniversalControl.mousePosition));

        return mapRect.rect.Contains(cursorMapLocation);

    }

    /// <summary>
    /// Sends removal kind -1, and only when the local player is captain.
    /// </summary>
    public void RemoveCaptainMarker()
    {
        if (playercontrol.localPC.hpModule.isCaptain)
        {
            playercontrol.localPC.cmds.CmdIssuePing(Vector3.zero, -1);
        }
    }
    public void RemoveCrewMarker()
    {
        playercontrol.localPC.cmds.CmdIssuePing(Vector3.zero, -2);
    }

    /// <summary>
    /// Fills the name, owner flag and info text for the cell at cursorLocation, or clears them when
    /// no cell data exists there.
    /// </summary>
    void UpdateCellInfo()
    {
        if (!locationName)
            return;

        CellData cellData = CellManager.cellManager.GetCellDataSafe(cursorLocation);

        if (!cellData)
        {
            locationName.text = string.Empty;
            locationInfo.text = string.Empty;
            ownerImage.gameObject.SetActive(false);
            return;
        }

        if (cellData.cellName == null || cellData.cellName.Length < 1)
            locationName.text = "Open Waters";
        else
            locationName.text = cellData.cellName;

        GMData.ClanData clanData = null;
        // clanData2 keeps the main influencer's clan for the dossier, because clanData is reused
        // inside the loop.
        GMData.ClanData clanData2 = null;

        string allNames = string.Empty;

        if (cellData.mainInfluencer != null)
        {
            clanData2 = clanData = GMData.GMDataScript.GetClanData(cellData.mainInfluencer.factionID);

            // TextMeshPro align tags centre the owner name and then return to left alignment.
            allNames += "<align=\"center\">" + clanData.GetName() + "<align=\"left\">";

            ownerImage.gameObject.SetActive(true);
            ownerImage.material = clanData.flag.blipCoreMaterial;
        }
        else
        {
            allNames += "<align=\"center\">Uncontrolled<align=\"left\">";
            ownerImage.gameObject.SetActive(false);
        }

        allNames += "\n\nInfluencers:";
        //sort influencers
        var sortedList = cellData.GetInfluences().OrderBy(i => i == null ? 0 : -i.influence);

        bool hasInfluencer = false;

        // The sort key is negated influence with nulls at 0, so influences 5, null, 12 come out as
        // 12, 5, null; entries that are null or have zero influence are skipped.
        foreach (var i in sortedList)
        {
            if (i != null && i.influence != 0)
            {
                hasInfluencer = true;
                clanData = GMData.GMDataScript.GetClanData(i.factionID);

                allNames += "\n" + i.influence.ToString() + ": " + clanData.GetName();
            }
        }

        // Shows "None" when every entry was null or had zero influence.
        if (!hasInfluencer)
            allNames += "\nNone";

        if(cellData.mainInfluencer != null)
        {
            allNames += "\n\n";

            allNames += clanData2.GetFactionDossier();
        }

        allNames += "\n\nFaction Facilities:";

        if (cellData.factionFacilitiesDescription != "")
            allNames += cellData.factionFacilitiesDescription;
        else
            allNames += "\nNone";

        locationInfo.text = allNames;
    }
}
