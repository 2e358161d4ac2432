/*
 * Shows a ship model at shipLocation behind a menu and orbits a camera around it. Start shows the
 * local player's bottled ship, and BuildShip and BuildCaptainsShip swap in another one. Update
 * turns and zooms the camera from mouse input.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class BackgroundManager : MonoBehaviour
{
    /// <summary>
    /// This is the model currently shown, and after a rebuild it is the same object as
    /// captainsShip.
    /// </summary>
    Transform ship;

    public Transform captainsShip;

    public float spinSpeed;

    [SerializeField] float zoomSpeed = 3f;
    float zoomLevel;
    [SerializeField] float maxZoom, minZoom;

    [SerializeField] Transform camAnchor, camTran, pitchController;
    [SerializeField] float pitch = 30;

    public Transform shipLocation;

    void Start()
    {
        if (localPlayer.localBottle != null)
        {
            ship = AirshipGenerator.SaveToDisplay(localPlayer.localBottle.shipFile).transform;
            ship.transform.position = shipLocation.position;
            ship.parent = shipLocation;
        }
    }

    public void BuildShip(SaveData3 s)
    {
        if (!GMData.GMDataScript)            // hide the ship if we are in a custom match
        {
            // The previous model is hidden, and DestroyImmediate removes the old captain's ship in
            // this frame rather than at frame end.
            if (ship)
            {
                ship.gameObject.SetActive(false);
            }
            if (captainsShip != null)
            {
                DestroyImmediate(captainsShip.gameObject);
            }
            captainsShip = ship = AirshipGenerator.SaveToDisplay(s).transform;
            captainsShip.position = shipLocation.position;
            captainsShip.parent = shipLocation;
        } 
    }

    public void BuildCaptainsShip()
    {
        if (ship)
        {
            ship.gameObject.SetActive(false);
        }
        if (captainsShip != null)
        {
            DestroyImmediate(captainsShip.gameObject);
        }
        // Looks up the ship for the local lobby player's team and captain slot.
        captainsShip = ship = AirshipGenerator.SaveToDisplay(DMTeamManager.DMTM.teamData.GetShip(lobbyPlayerManager.localLobbyPlayer.GetComponent<lobbyPlayerManager>().playerTeamNum, lobbyPlayerManager.localLobbyPlayer.GetComponent<lobbyPlayerManager>().playerCaptainNum)).transform;
        captainsShip.position = shipLocation.position;
        captainsShip.parent = shipLocation;
    }

    void Update()
    {
        if ((UniversalInput.currentInput.GetButton(UniversalControl.leftClick)) && EventSystem.current.currentSelectedGameObject == null)
        {
            // Dragging scales by a fixed 0.0167 instead of Time.deltaTime, so the turn per frame
            // follows mouse movement only; pitch stays between -20 and 60 degrees.
            camAnchor.Rotate(Vector3.up * 0.0167f * spinSpeed * UniversalInput.currentInput.GetAxisRaw(UniversalControl.mouseX));

            pitch -= 0.0167f * spinSpeed * UniversalInput.currentInput.GetAxisRaw(UniversalControl.mouseY);
            pitch = Mathf.Clamp(pitch, -20, 60);
            pitchController.localEulerAngles = Vector3.right * pitch;
        }
        else
        {
            camAnchor.Rotate(Vector3.up * Time.deltaTime * spinSpeed);
        }

        // Zoom is ignored while a UI element is selected.
        if (EventSystem.current.currentSelectedGameObject == null)
        {
            zoomLevel -= Time.deltaTime * UniversalInput.currentInput.GetAxis(UniversalControl.mouseWheel) * zoomSpeed;
        }

        zoomLevel = Mathf.Clamp(zoomLevel, minZoom, maxZoom);

        // The camera sits zoomLevel units behind the anchor, so zoomLevel 10 gives a local
        // position of (0, 0, -10).
        camTran.localPosition = -Vector3.forward * zoomLevel;
    }

}
