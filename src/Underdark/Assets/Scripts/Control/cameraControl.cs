/*
 * Drives the player's camera: mouse and stick look with pitch limits, an orbiting or free-flying
 * spectator view, scope zoom that scales sensitivity, a backed-up view that sphere-casts to stay
 * clear of walls, and speed-line particles. Update handles look, spectating and zoom input, and
 * writes the resulting look direction to the player controller. FixedUpdate measures camera
 * velocity, and LateUpdate uses it to steer and tint the speed lines and keeps the backed-up view
 * clear. Settings are read from PlayerPrefs in Start and later replaced through SettingsMenu's
 * update event. Zoom also pushes its scaled sensitivities to the controller.
 */
using static GMData;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

public class cameraControl : MonoBehaviour
{
    /// <summary>
    /// Pitch limits in degrees for normal look.
    /// </summary>
    private float min = -85f, max = 85f;
    public Vector3 v3Rotate;
    public float sensitivity;
    private float controllerSensitivity = 1f, startControllerSensitivity = 1f;
    private float startSense;
    /// <summary>
    /// Smoothed spectator free-fly steps: horizontal in local space, vertical in world space.
    /// ResetSpeed zeroes them.
    /// </summary>
    Vector3 moveSpeed, liftSpeed;
    public playercontrol pc;
    /// <summary>
    /// FOV used while zoomed, kept between maxZoom and minZoom.
    /// </summary>
    float zoomFov = 6f;
    [SerializeField] private GameObject speedLines;
    private Transform speedLinesT;
    private ParticleSystem speedLinesPS;
    private ParticleSystem.EmissionModule speedLinesPSEm;
    private ParticleSystem.MainModule speedLinesPSMain;
    public Camera cam, fpCam;
    [SerializeField] private Camera hudCam;
    float startFOV;
    public Animator anim;
    public animationManager am;
    int invert;
    float fpCamFov;
    Vector3 faceLocation = Vector3.zero;
    private void Awake()
    {
        fpCam.depthTextureMode = DepthTextureMode.None;
    }
    void Start()
    {
        // GetInt returns 0 for a missing key, so the default is non-inverted (1). Only a stored
        // negative value inverts.
        if (PlayerPrefs.GetInt("invertLook") >= 0)
            invert = 1;
        else
            invert = -1;
        sensitivity = PlayerPrefs.GetFloat("sensitvity");
        // A missing or very small stored sensitivity reads below 2 and falls back to 10.
        if (sensitivity < 2f)
        {
            sensitivity = 10f;
        }
        startSense = sensitivity;
        startControllerSensitivity = controllerSensitivity = PlayerPrefs.GetFloat("controllerSense") * 15f;

        startFOV = PlayerPrefs.GetInt("fov", (int)cam.fieldOfView);
        cam.fieldOfView = startFOV;
        fpCamFov = fpCam.fieldOfView;
        hudCam.fieldOfView = startFOV;
        // Near clip shrinks as FOV widens: 60 gives 0.1, 75 gives 0.075, 90 gives 0.05. Lerp
        // clamps the factor, so FOVs outside 60..90 stay at those ends.
        cam.nearClipPlane = Mathf.Lerp(.1f, .05f, (startFOV - 60f) / 30f);
        hudCam.nearClipPlane = cam.nearClipPlane;
        //speedLines
        speedLinesT = Instantiate(speedLines).transform;
        speedLinesPS = speedLinesT.GetComponentInChildren<ParticleSystem>();
        speedLinesPSEm = speedLinesPS.emission;
        speedLinesPSMain = speedLinesPS.main;
        // Outside the outpost mode the player starts as a spectator orbiting the game manager's
        // transform at range 500.
        if (GMDataScript.GameMode != GameModesData.GameModes.outpost)
        {
            Cursor.lockState = CursorLockMode.Confined;
            pc.spectating = true;
            OrbitTarget(GMDataScript.transform, 500f);
        }
        // Rest position of the face, restored by ReturnFace and used as the origin of the backup
        // sphere cast.
        faceLocation = faceTransform.localPosition;
        SettingsMenu.SettingsUpdateEvent += SettingsChanged;
    }
    /// <summary>
    /// Applies slider values live. Unlike Start, the invert toggle maps "on" to -1, and the near
    /// clip is recomputed with the same FOV formula.
    /// </summary>
    void SettingsChanged(SettingsMenu sm)
    {
        controllerSensitivity = sm.controllerSensitivitySlider.value * 15f;
        sensitivity = sm.sensitivitySlider.value;
        hudCam.fieldOfView = cam.fieldOfView = sm.fovSlider.value;
        startFOV = sm.fovSlider.value;
        invert = sm.invertToggle.isOn ? -1 : 1;
        cam.nearClipPlane = Mathf.Lerp(.1f, .05f, (startFOV - 60f) / 30f);
        hudCam.nearClipPlane = cam.nearClipPlane;
    }
    
    /// <summary>
    /// Ignored while zoomed. Otherwise switches between the backed-up and the rest face position.
    /// </summary>
    public void ToggleBackupedUpCamera(float length, bool preventClipping)
    {
        if (zoom)
        {
            return;
        }
        if (cameraBackedUp)
        {
            ReturnFace();
        }
        else
        {
            BackUpCamera(length, preventClipping);
        }
    }
    public void ReturnFace()
    {
        faceTransform.localPosition = faceLocation;
        cameraBackedUp = false;
        pc.turretBody.ToggleHeadShadowsOnly(true);
    }
    int backupBlockerMask = 524545;
    /// <summary>
    /// currentLength restarts at 1 on each call. With preventClipping, the first
    /// MaintainBackedUpCamera call places the face at once. Without it, the face is put length
    /// units back along the parent's -Z, replacing the rest position rather than offsetting from
    /// it.
    /// </summary>
    public void BackUpCamera(float length, bool preventClipping)
    {
        backupLength = length;
        currentLength = 1f;
        preventBackupClipping = preventClipping;
        if (preventBackupClipping)
        {
            MaintainBackedUpCamera();
        }
        else
        {
            faceTransform.localPosition = Vector3.back * length;
        }
        cameraBackedUp = true;
        pc.turretBody.ToggleHeadShadowsOnly(false);

    }
    float backupLength = 1f;
    /// <summary>
    /// Casts a 0.1-radius sphere backward from the face's rest position. A hit nearer than the
    /// current distance snaps in at once, so the camera does not end up behind the blocker. A
    /// farther hit, or no hit, eases outward over about 0.1 s. Example: backupLength 3, current 3,
    /// wall at 1.2 gives 1.2 immediately. Once the wall clears, it SmoothDamps back toward 3.
    /// </summary>
    void MaintainBackedUpCamera()
    {
        if (!preventBackupClipping)
        {
            return;
        }
        if(Physics.SphereCast(faceTransform.parent.TransformPoint(faceLocation), 0.1f, -faceTransform.forward, out backupCamHitData, backupLength, backupBlockerMask, QueryTriggerInteraction.Ignore))
        {
            if (backupCamHitData.distance < currentLength)
            {
                currentLength = backupCamHitData.distance;
                currentLengthVelocity = 0f;
            }
            else
            {
                currentLength = Mathf.SmoothDamp(currentLength, backupCamHitData.distance, ref currentLengthVelocity, 0.1f);
            }
        }
        else
        {
            currentLength = Mathf.SmoothDamp(currentLength, backupLength, ref currentLengthVelocity, 0.1f);
        }
        // Offset runs along the face's own local backward axis, measured from the rest position.
        faceTransform.localPosition = faceLocation - faceTransform.localRotation * Vector3.forward * currentLength;

    }
    float currentLength = 1f;
    float maxZoom = 6f, minZoom = 36f;
    /// <summary>
    /// maxZoom is the narrowest allowed FOV and minZoom the widest. Sensitivities scale by
    /// zoomFov/startFOV: startSense 10, zoomFov 6 and startFOV 90 give 10*6/90 ≈ 0.67. Unzooming
    /// restores the start values and fpCam's original FOV, and clears selfZoom.
    /// </summary>
    public void ToggleZoom(float newMaxZoom = 6f)
    {
        zoom = !zoom;
        maxZoom = newMaxZoom;
        zoomFov = Mathf.Clamp(zoomFov, maxZoom, minZoom);
        if (zoom)
        {
            UI_HUDManager.HUDCanvas.ScopeOverlay.SetActive(true);
            sensitivity = startSense * zoomFov / startFOV;
            controllerSensitivity = startControllerSensitivity * zoomFov / startFOV;
            cam.fieldOfView = zoomFov;
            fpCam.fieldOfView = zoomFov;
            hudCam.fieldOfView = zoomFov;
            pc.sensitivity = startSense * zoomFov / startFOV;
            pc.controllerSensitivity = startControllerSensitivity * zoomFov / startFOV;
        }
        else
        {
            selfZoom = false;
            UI_HUDManager.HUDCanvas.ScopeOverlay.SetActive(false);
            sensitivity = startSense;
            controllerSensitivity = startControllerSensitivity;
            cam.fieldOfView = startFOV;
            fpCam.fieldOfView = fpCamFov;
            hudCam.fieldOfView = startFOV;
            pc.sensitivity = startSense;
            pc.controllerSensitivity = startControllerSensitivity;
        }
    }
    /// <summary>
    /// Reapplies the zoomed FOV and scaled sensitivities after zoomFov changes, without toggling
    /// zoom.
    /// </summary>
    public void ReZoom()
    {
        sensitivity = startSense * zoomFov / startFOV;
        controllerSensitivity = startControllerSensitivity * zoomFov / startFOV;
        cam.fieldOfView = zoomFov;
        fpCam.fieldOfView = zoomFov;
        hudCam.fieldOfView = zoomFov;
        pc.sensitivity = startSense * zoomFov / startFOV;
        pc.controllerSensitivity = startControllerSensitivity * zoomFov / startFOV;
    }
    public void UnZoom()
    {
        if (zoom)
        {
            ToggleZoom();
        }
    }
    public void ResetSpeed()
    {
        moveSpeed = Vector3.zero;
        liftSpeed = Vector3.zero;
    }
    /// <summary>
    /// Sets the orbit target, range and auto-spin multiplier. If the camera is more than 500 units
    /// from its orbit point it jumps there; otherwise Update's lerp carries it in. A null target
    /// simply ends orbiting.
    /// </summary>
    public void OrbitTarget(Transform t, float range, float speed = 1f)
    {
        spinSpeedMult = speed;
        orbitAround = t;
        orbitRange = range;
        if (orbitAround)
        {
            Vector3 endP = orbitAround.position - Quaternion.Euler(0f, spin, 0f) * Quaternion.Euler(incline, 0f, 0f) * Vector3.forward * orbitRange;
            if ((transform.position - endP).magnitude > 500f)
            {
                transform.position = endP;
            }
        }
    }
    [SerializeField] float orbitRange = 30f;
    [SerializeField] float incline = 30f;
    [SerializeField] float lerpSpeed = 0.9f, slerpSpeed = .9f, spinSpeed = 10f;
    float spinSpeedMult = 1f;
    [SerializeField] float zoomSpeed = 3f;
    public void EndOrbit()
    {
        orbitAround = null;
    }
    [SerializeField] private float rotationSpeed = 1f;
    [SerializeField] private float vMatchSpeed = 1f;
    [SerializeField] private float speedScale = .1f;
    [SerializeField] private float emissionScale = 1f;
    [SerializeField] private float emissionMax = 40f;
    [SerializeField] private float minSpeed = 3f;
    /// <summary>
    /// Runs after Update has moved the camera, so the backup cast and speed-line position use this
    /// frame's pose.
    /// </summary>
    void LateUpdate()
    {
        if (cameraBackedUp)
        {
            MaintainBackedUpCamera();
        }
        speedLinesT.position = cam.transform.position;

        // Emission follows the smoothed speed v from FixedUpdate, capped at emissionMax.
        speedLinesPSEm.rateOverTime = Mathf.Clamp(v * emissionScale, 0f, emissionMax);
        if (vel.sqrMagnitude > .0001f)
        {
            // Lines point against the direction of travel. Below minSpeed the lerp factor is
            // multiplied by 1000, which in practice snaps the direction instead of turning it
            // gradually.
            speedLinesT.forward = Vector3.Lerp(speedLinesT.forward, -vel.normalized, Time.deltaTime * rotationSpeed * (v > minSpeed ? 1 : 1000));
        }
        else
        {
            // Near-zero velocity sets the line color to fadeColor.
            speedLinesPSMain.startColor = fadeColor;
        }
    }
    /// <summary>
    /// RaycastAll returns hits in no set order, so this picks the nearest hit whose root transform
    /// is not ignoreThis. With no such hit it uses the point 500 units ahead. The result is pushed
    /// 0.25 units further along the view.
    /// </summary>
    public Vector3 GetNearestTargetUnderCrosshair(Transform ignoreThis)
    {
        RaycastHit[] rhArray = Physics.RaycastAll(cam.transform.position, cam.transform.forward, 500f, damageManager.defaultDamageMaskNoPlayer, QueryTriggerInteraction.Ignore);
        Vector3 endP = cam.transform.position + cam.transform.forward * 500f;
        float minDist = float.MaxValue;
        foreach (RaycastHit rh in rhArray)
        {
            if ((rh.transform.root != ignoreThis) & rh.distance < minDist)
            {
                minDist = rh.distance;
                endP = rh.point;
            }
        }
        endP += .25f * cam.transform.forward;
        return endP;
    }
    /// <summary>
    /// Maps a point drawn by the first-person camera to the world point at the same viewport spot
    /// and depth in the main camera.
    /// </summary>
    public Vector3 TransformFirstToWorld(Vector3 position)
    {
        position = fpCam.WorldToViewportPoint(position);
        position = cam.ViewportToWorldPoint(position);
        return position;
    }
    /// <summary>
    /// Input is read as a main-camera viewport point, and the result is a first-person viewport
    /// point, not a world position.
    /// </summary>
    public Vector3 TransformWorldToFirst(Vector3 position)
    {
        position = cam.ViewportToWorldPoint(position);
        position = fpCam.WorldToViewportPoint(position);
        return position;
    }
    Transform orbitAround;
    float spin;
    /// <summary>
    /// Three modes: orbiting a target while spectating, free flight while spectating with no
    /// target, or normal look unless the controller overrides it.
    /// </summary>
    void Update()
    {
        if (pc.spectating && orbitAround)
        {
            if (UniversalInput.currentInput.GetButton(UniversalControl.leftClick))
            {
                // Holding left click steers the orbit with the mouse, with incline kept within
                // -20..60. Otherwise the orbit spins on its own at spinSpeed times spinSpeedMult.
                // Steps use a fixed per-frame factor, not deltaTime.
                spin = (spin + 0.0167f * spinSpeed * UniversalInput.currentInput.GetAxisRaw(UniversalControl.mouseX)) % 360f;
                incline -= 0.0167f * spinSpeed * UniversalInput.currentInput.GetAxisRaw(UniversalControl.mouseY);
                incline = Mathf.Clamp(incline, -20f, 60f);
            }
            else
            {
                spin = (spin + 0.0167f * spinSpeed * spinSpeedMult) % 360f;
            }
            // The mouse wheel changes orbit range, kept within 3..500.
            orbitRange -= 0.0167f * UniversalInput.currentInput.GetAxis(UniversalControl.mouseWheel) * zoomSpeed;
            orbitRange = Mathf.Clamp(orbitRange, 3f, 500f);
            // lerpSpeed and slerpSpeed are per-frame blend fractions toward the orbit point and
            // toward the look-at rotation.
            transform.position = Vector3.Lerp(transform.position, orbitAround.position - Quaternion.Euler(0f, spin, 0f) * Quaternion.Euler(incline, 0f, 0f) * Vector3.forward * orbitRange, lerpSpeed);
            q = transform.rotation;
            transform.LookAt(orbitAround);
            transform.rotation = Quaternion.Slerp(q, transform.rotation, slerpSpeed);
        }
        else if (pc.spectating)
        {
            if (Cursor.lockState == CursorLockMode.Confined)
            {
                if (orbitAround)
                {
                    if (UnityEngine.InputSystem.Mouse.current.rightButton.wasPressedThisFrame && (pc.hpModule.permaDead))
                    {
                        EndOrbit();
                    }
                }
                else
                {
                    // Pitch turns in local space and yaw in world space, so free-fly rotation does
                    // not build up roll.
                    transform.Rotate(new Vector3((-((UniversalInput.currentInput.GetAxisRaw(UniversalControl.mouseY) * sensitivity) + UniversalInput.currentInput.GetAxis(UniversalControl.rightStickY) * controllerSensitivity)) * 0.0167f * invert, 0f, 0f), Space.Self);
                    transform.Rotate(new Vector3(0f, ((UniversalInput.currentInput.GetAxisRaw(UniversalControl.mouseX) * sensitivity) + UniversalInput.currentInput.GetAxis(UniversalControl.rightStickX) * controllerSensitivity) * 0.0167f, 0f), Space.World);

                    if (UniversalInput.currentInput.GetButton(UniversalControl.leftClick))
                    {
                        specSpeed = 60f;
                    }
                    else
                    {
                        specSpeed = 28f;
                    }
                    // The target step is input times deltaTime times specSpeed (60 with left
                    // click, else 28), eased in at a rate of 10 per second.
                    moveSpeed = Vector3.Lerp(moveSpeed, new Vector3(UniversalInput.currentInput.GetAxisRaw(UniversalControl.moveHorizontal), 0f, UniversalInput.currentInput.GetAxisRaw(UniversalControl.moveForward)) * Time.deltaTime * specSpeed, Mathf.Clamp01(Time.deltaTime * 10f));
                    liftSpeed = Vector3.Lerp(liftSpeed, new Vector3(0f, UniversalInput.currentInput.GetAxisRaw(UniversalControl.ascendDescend), 0f) * Time.deltaTime * specSpeed, Mathf.Clamp01(Time.deltaTime * 10f));
                    transform.Translate(moveSpeed, Space.Self);
                    transform.Translate(liftSpeed, Space.World);

                    // Keeps the free camera within 4000 units of its parent's origin.
                    transform.localPosition = Vector3.ClampMagnitude(transform.localPosition, 4000f);
                    // Right click by a permanently dead player picks the nearest airship by
                    // squared distance. That squared value, clamped to 20..100, becomes the orbit
                    // range: a ship 5 units away (25) orbits at 25, one 50 units away (2500) at
                    // 100. Speed 0 stops the auto spin.
                    if (UnityEngine.InputSystem.Mouse.current.rightButton.wasPressedThisFrame & (pc.hpModule.permaDead))
                    {

                        float minDist = float.MaxValue;
                        foreach (shipManager sm in GMDataScript.allAirships)
                        {
                            if ((transform.position - sm.transform.position).sqrMagnitude < minDist)
                            {
                                minDist = (transform.position - sm.transform.position).sqrMagnitude;
                                orbitAround = sm.transform;
                            }
                        }
                        if (orbitAround)
                        {
                            OrbitTarget(orbitAround, Mathf.Clamp(minDist, 20f, 100f), 0f);

                        }

                    }

                }

            }

        }
        else if (!pc.lookOverride)
        {
            // Follows the stabilizer's pitch. localEulerAngles.x is 0..360 and the camera applies
            // -v3Rotate, so 350 becomes 10 (applied as -10) and 10 becomes -10 (applied as 10).
            if (pc.stabilizeCamera)
            {
                float targetX = pc.stabilizerT.localEulerAngles.x;
                if (targetX > 180f)
                {
                    targetX = 360f - targetX;
                }
                else
                {
                    targetX *= -1f;
                }

                v3Rotate.x = targetX;
            }
            float lookY = 0f;
            // Look input is read only while the cursor is confined and hidden.
            if (Cursor.lockState == CursorLockMode.Confined & !Cursor.visible)
            {
                lookY = (UniversalInput.currentInput.GetAxisRaw(UniversalControl.mouseY) * sensitivity + UniversalInput.currentInput.GetAxis(UniversalControl.rightStickY) * controllerSensitivity) * invert;
            }
            // Pitch accumulates and stays within min..max. lookY also drives the sway_vert
            // animator parameter, scaled down and smoothed.
            v3Rotate.x += lookY * 0.0167f;
            v3Rotate.x = Mathf.Clamp(v3Rotate.x, min, max);
            anim.SetFloat("sway_vert", Mathf.Lerp(anim.GetFloat("sway_vert"), lookY / 700f, Time.deltaTime * 7f));
            transform.localEulerAngles = -v3Rotate;


        }
        // Written in every mode, so the controller always has this frame's camera forward.
        pc.lookDirection = transform.forward;


        ControlZoom();
    }
    /// <summary>
    /// zoom is true while any zoom is active. selfZoom marks a zoom started by the zoom key, so the
    /// key cancels only its own zoom.
    /// </summary>
    public bool zoom;
    [System.NonSerialized]
    public bool selfZoom = false;
    [SerializeField] Transform faceTransform;
    /// <summary>
    /// v is the smoothed camera speed; lastV is the previous raw speed.
    /// </summary>
    float v = 0f;
    float lastV;
    private bool cameraBackedUp = false;
    private bool preventBackupClipping = false;
    private float currentLengthVelocity;
    private RaycastHit backupCamHitData;
    /// <summary>
    /// Zoom key and adjust input are ignored while spectating, while chatting, when the HUD is not
    /// in its main state, or while a UI element is selected.
    /// </summary>
    void ControlZoom()
    {
        if (!pc.spectating && (!ChatManager.chatManager || !ChatManager.chatManager.chatting))
        {
            if(UI_HUDManager.HUDCanvas.huds != UI_HUDManager.HudState.hud)
            {
                return;
            }
            var active = EventSystem.current.currentSelectedGameObject;
            if (active && active.activeInHierarchy)
            {
                return;
            }
            if (!cameraBackedUp)
            {
                //zoom
                if (!zoom)
                {
                    // Passing minZoom makes both clamp bounds 36, so key zoom always opens at FOV
                    // 36 and the ±6 steps below stay at 36.
                    if (UniversalInput.currentInput.GetButtonDown(UniversalControl.normieZoom))
                    {
                        ToggleZoom(minZoom);
                        selfZoom = true;
                    }
                }
                else
                {
                    if (selfZoom && UniversalInput.currentInput.GetButtonDown(UniversalControl.normieZoom))
                    {
                        ToggleZoom(minZoom);
                        selfZoom = false;
                    }
                }
            }
            if (zoom)
            {
                // Negative adjust widens the FOV by 6 and positive narrows it by 6, within
                // maxZoom..minZoom. ReZoom then applies the new value.
                if (UniversalInput.currentInput.GetAxis(UniversalControl.zoomAdjust) < 0f)
                {
                    zoomFov = Mathf.Clamp(zoomFov + 6f, maxZoom, minZoom);
                    ReZoom();
                }
                else if (UniversalInput.currentInput.GetAxis(UniversalControl.zoomAdjust) > 0f)
                {
                    zoomFov = Mathf.Clamp(zoomFov - 6f, maxZoom, minZoom);
                    ReZoom();
                }
            }
        }
    }
    Vector3 vel;
    /// <summary>
    /// Velocity is the position change per physics step. A speed jump of 20 or more between steps,
    /// such as a teleport, resets v to 0 instead of smoothing toward the new speed.
    /// </summary>
    void FixedUpdate()
    {
        vel = (transform.position - lastP) / Time.fixedDeltaTime;
        if (Mathf.Abs(vel.magnitude - lastV) < 20f)
        {
            v = Mathf.Lerp(v, vel.magnitude, Time.fixedDeltaTime * vMatchSpeed);
        }
        else
        {
            v = 0f;
            speedLinesPSMain.startColor = fadeColor;
        }
        lastV = vel.magnitude;
        // Color.Lerp clamps t, so with speedScale 0.1 and minSpeed 3, v of 30 or less gives
        // fadeColor and 40 or more gives fullColor.
        speedLinesPSMain.startColor = Color.Lerp(fadeColor, fullColor, v * speedScale - minSpeed);
        lastP = transform.position;
    }
    [SerializeField] private Color fadeColor;
    [SerializeField] private Color fullColor;
    Vector3 lastP;
    Quaternion q;
    float specSpeed;

    /// <summary>
    /// Removes the Start subscription so the static settings event does not call a destroyed
    /// camera.
    /// </summary>
    private void OnDestroy()
    {
        SettingsMenu.SettingsUpdateEvent -= SettingsChanged;
    }
}
