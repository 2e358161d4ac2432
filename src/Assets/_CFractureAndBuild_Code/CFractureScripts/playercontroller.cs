/*
 * Moves and turns this object from player input each frame. The strafe, forward and up/down axes
 * form a normalized direction scaled by speedMax, and the horizontal look axis spins the object
 * about its vertical axis. Speed and sensitivity are read from player preferences at Start and
 * replaced whenever the settings menu raises its update event. Input is ignored while the menu is
 * toggled, chat is open or the Steam overlay is showing.
 */
using System;
using UnityEngine;
using Steamworks;

public class playercontroller : MonoBehaviour
{
    public float speedMax;
    float strafe;
    float stride;
    float twist;
    float lift;
    Vector3 speed;
    public float sensitivity;
    public focus f;
    bool overlayActive;
    Callback<GameOverlayActivated_t> gameOverlayActivated;

    void Start()
    {

        this.sensitivity = PlayerPrefs.GetFloat("sensitvity");
        // A stored value below 2, including the 0 returned when the key is absent, falls back to
        // 10.
        if(this.sensitivity < 2)
        {
            this.sensitivity = 10;
        }
        this.speedMax = PlayerPrefs.GetFloat("speed");
        SettingsMenu.SettingsUpdateEvent += SettingsChange;
        if (SteamManager.SafeInstance && SteamManager.Initialized)
        {
            // Registered only when Steam is running. Otherwise overlayActive stays false and never
            // blocks input.
            gameOverlayActivated = Callback<GameOverlayActivated_t>.Create(OnGameOverlayActivated);
        }
    }
    void SettingsChange(SettingsMenu sm)
    {
        sensitivity = sm.sensitivitySlider.value;
        speedMax = sm.moveSpeedSlider.value;
    }

    public void OnGameOverlayActivated(GameOverlayActivated_t res)
    {
        overlayActive = res.m_bActive == 1;
    }

    // Update is called once per frame
    void Update()
    {
        //Player Focus
            if (focus.menuTog == false & !ChatManager.chatManager.chatting & !overlayActive)
            {
                strafe = UniversalInput.currentInput.GetAxisRaw(UniversalControl.moveHorizontal);
                stride = UniversalInput.currentInput.GetAxisRaw(UniversalControl.moveForward);
                twist = UniversalInput.currentInput.GetAxisRaw(UniversalControl.mouseX) * this.sensitivity;
                lift = UniversalInput.currentInput.GetAxisRaw(UniversalControl.ascendDescend);

                this.speed = new Vector3(strafe, lift, stride);
                // Normalizing stops diagonal input from moving faster: (1,0,1) becomes about
                // (0.71,0,0.71). A zero vector stays zero.
                this.speed.Normalize();

                transform.Translate(speed * this.speedMax * Time.deltaTime);
                // Unlike movement, turning uses a fixed 0.0167 factor instead of deltaTime, so
                // every frame turns by twist × 0.0167 degrees whatever its length.
                transform.Rotate((0 * 0.0167f), twist * 0.0167f, (0 * 0.0167f));
            }
    }

    void OnDestroy()
    {
        // Removing the handler from the static event stops it from calling into this destroyed
        // object.
        SettingsMenu.SettingsUpdateEvent -= SettingsChange;

        // Non-null only when Start registered the callback with Steam.
        if (gameOverlayActivated != null)
        {
            gameOverlayActivated.Unregister();
            gameOverlayActivated.Dispose();
            gameOverlayActivated = null;
        }
    }
}
