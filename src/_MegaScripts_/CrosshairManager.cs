/*
 * Drives the HUD crosshair: bracket spread and spin, ammo counts, action text, timed tooltips,
 * fading hit markers, and extra dots that mark world directions. In "additive" mode other code
 * pushes bloom pulses with AddBloom, and Update sums their shrinking offsets. In "turret" mode the
 * brackets, spin and ammo are read each frame from the turret given to SetBloomMode. The instance
 * is reached through the static crosshair set in Awake. LateUpdate places the extra dots after the
 * frame's camera movement.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class CrosshairManager : MonoBehaviour
{
    [SerializeField] GameObject extraDotPrefab;
    [SerializeField] RectTransform dotParent;

    public static CrosshairManager crosshair;
    public TextMeshProUGUI actText;
    public RectTransform lBracket;
    public RectTransform rBracket;
    public RectTransform lPivot;
    public RectTransform rPivot;

    public TextMeshProUGUI lAmmo;
    public TextMeshProUGUI rAmmo;

    /// <summary>
    /// One marker style: Show restarts its timer, and Fade, run every frame by Update, blends its
    /// ticks between startColor and endColor.
    /// </summary>
    [System.Serializable]
    public class HitMarkerData
    {
        public Image[] ticks;
        public float timer;
        public float timeToDisplay;
        public AnimationCurve falloffCurve;

        Color displayColor;
        public Color startColor;
        public Color endColor;

        public void Show()
        {
            timer = timeToDisplay;
        }

        public void Fade()
        {
            timer -= Time.deltaTime;

            timer = Mathf.Clamp(timer, 0, 10);
            // The curve maps the remaining share of the time to a blend weight, where 1 gives
            // startColor and 0 gives endColor. A curve running from 1 down to 0 fades the ticks
            // from startColor to endColor.
            displayColor = Color.Lerp(endColor, startColor, falloffCurve.Evaluate(timer / timeToDisplay));
            foreach(Image im in ticks)
            {
                im.color = displayColor;
            }
        }
    }

    public float spinOverride;
    public GameObject dot;

    List<ExtraCHDot> chDots = new List<ExtraCHDot>();

    public float gain;
    float initBloom;
    public class CHBloom
    {
        public float time;
        public float magnitude = 1;
        public float duration = 1;
    }
    List<CHBloom> bloomQueue = new List<CHBloom>();
    /// <summary>
    /// Counted alongside bloomQueue; Update only checks the head of the queue when this is above
    /// zero.
    /// </summary>
    int bloomQueueLength;

    public float baseBloomMult;

    /// <summary>
    /// Update acts only on "additive" and "turret"; any other value leaves the brackets where they
    /// are.
    /// </summary>
    string bloomMode = "additive";
    turret bloomSource;

    [Range(0, 3)]public float _crosshairSize;
    float crosshairSize
    {
        get { return _crosshairSize; } set { _crosshairSize = value; RescaleCrosshair(); }
    }

    public HitMarkerData[] hitMarkerDatum;

    public GameObject[] connectionFaceDots;

    public bool showToolTips;

    [SerializeField] TextMeshProUGUI toolTipText;
    float toolTipTimer = -1;
    void Awake()
    {
        crosshair = this;
    }

    void Start()
    {
        RescaleCrosshair();
        Vector2 brackPos = rBracket.anchoredPosition;
        // The right bracket's starting x is the rest spread that every mode offsets from.
        initBloom = brackPos.x;
        SetText("");
        SetBloomMode(bloomMode);

        showToolTips = PlayerPrefs.GetInt("tooltips", 1) >= 0;

        SettingsMenu.SettingsUpdateEvent += SettingsChange;

        float modelHeight = transform.root.GetComponent<RectTransform>().sizeDelta.y;
        cam = Camera.main;
        // Screen units per degree for the extra dots: the canvas height spread over the vertical
        // field of view, then divided by this object's scale. A 1080-high canvas with a 60 degree
        // view and scale 1 gives 18 units per degree.
        angleToScreenDistance = 1 / cam.fieldOfView * modelHeight / transform.localScale.x;
    }

    void SettingsChange(SettingsMenu sm)
    {
        showToolTips = sm.showTooltipsToggle.isOn;
        if (showToolTips == false)
        {
            toolTipText.text = string.Empty;
        }
    }

    public void AddCHDot(ExtraCHDot dot)
    {
        dot.Init(extraDotPrefab, dotParent);
        chDots.Add(dot);
    }

    public void RemoveCHDot(ExtraCHDot dot)
    {
        dot.CleanUp();
        chDots.Remove(dot);
    }

    void RescaleCrosshair()
    {
        transform.localScale = Vector3.one * crosshairSize;
    }

    public void AddBloom(float mag, float dur)
    {
        // Pulses are dropped outside additive mode, so none pile up while a turret drives the
        // brackets.
        if (bloomMode != "additive") { return; }
        CHBloom newBloom = new CHBloom();
        newBloom.magnitude = mag;
        newBloom.duration = dur;

        bloomQueue.Add(newBloom);
        bloomQueueLength++;
    }

    public void ToggleDot(bool state)
    {
        dot.SetActive(state);
    }

    public void ShowConnectionDot(int d)
    {
        // With the preference off every dot is hidden. With it on only the dot at index d shows,
        // and a d outside the array hides them all.
        if (PlayerPrefs.GetInt("showCFaces", 0) > 0)
        {
            for (int i = 0; i < connectionFaceDots.Length; i++)
            {
                connectionFaceDots[i].SetActive(d == i);
            }
        }
        else
        {
            for (int i = 0; i < connectionFaceDots.Length; i++)
            {
                connectionFaceDots[i].SetActive(false);
            }
        }
    }

    public void SetBloomMode(string mode, turret turr = null)
    {
        bloomMode = mode;
        // Each mode change resets the spin and clears both ammo labels, so nothing from the old
        // mode lingers.
        rPivot.localRotation = Quaternion.identity;
        lPivot.localRotation = Quaternion.identity;
        if(rAmmo != null)
        {
            rAmmo.text = string.Empty;
            lAmmo.text = string.Empty;
        }

        if (mode == "turret")
        {
            bloomSource = turr;
        }
    }

    public void SetText(string note)
    {
        actText.text = note;
    }

    public void SetToolTip(string t, float time = 5, bool forceShow = false)
    {
        if(showToolTips || forceShow)
        {
            toolTipTimer = time;
            toolTipText.text = t;
        }
    }

    void Update()
    {
        switch (bloomMode)
        {
            case "turret":
                rBracket.anchoredPosition = new Vector2(initBloom, 0);
                lBracket.anchoredPosition = new Vector2(-initBloom, 0);

                // Turret bloom is scaled by a third of gain and added on top of the rest spread.
                rBracket.anchoredPosition += new Vector2(gain / 3 * bloomSource.GetBloomR(), 0);
                lBracket.anchoredPosition -= new Vector2(gain / 3 * bloomSource.GetBloomL(), 0);

                // Turret spin values are whole turns, multiplied by 360 degrees, while additive
                // mode multiplies spinOverride by 180.
                rPivot.localRotation = Quaternion.Euler(new Vector3(0, 0, bloomSource.GetSpinR() * 360));
                lPivot.localRotation = Quaternion.Euler(new Vector3(0, 0, bloomSource.GetSpinL() * 360));

                if (bloomSource.reloadable)
                {
                    int roundsInM = bloomSource.GetAmmo(1);
                    // A negative count shows as a blank label.
                    rAmmo.text = (roundsInM < 0) ? string.Empty : roundsInM.ToString();

                    roundsInM = bloomSource.GetAmmo(0);
                    lAmmo.text = (roundsInM < 0) ? string.Empty : roundsInM.ToString();
                }
                else
                {
                    rAmmo.text = string.Empty;
                    lAmmo.text = string.Empty;
                }
                break;
            case "additive":
                rBracket.anchoredPosition = new Vector2(initBloom * baseBloomMult, 0);
                lBracket.anchoredPosition = new Vector2(-initBloom * baseBloomMult, 0);

                foreach (CHBloom b in bloomQueue)
                {
                    b.time += Time.deltaTime;
                    if (b.time < b.duration)
                    {
                        // Each live pulse adds an offset that falls linearly to zero over its
                        // duration. Gain 10, magnitude 2 and duration 0.5 give 10 units at 0.25
                        // into the pulse's life.
                        rBracket.anchoredPosition += new Vector2(gain * b.magnitude * (1 - (b.time / b.duration)), 0);
                        lBracket.anchoredPosition -= new Vector2(gain * b.magnitude * (1 - (b.time / b.duration)), 0);
                    }
                }

                if (bloomQueueLength > 0)
                {
                    // Only the head is checked, so at most one pulse is removed per frame. Expired
                    // pulses behind it add nothing, because their time is past their duration,
                    // until they reach the front.
                    if (bloomQueue[0].duration < bloomQueue[0].time)
                    {
                        bloomQueue.RemoveAt(0);
                        bloomQueueLength--;
                    }
                }
                rPivot.localRotation = Quaternion.Euler(new Vector3(0, 0, spinOverride * 180));
                lPivot.localRotation = Quaternion.Euler(new Vector3(0, 0, spinOverride * 180));
                break;
        }


        // A timer at or below zero means no tooltip is counting down, so the text is left alone.
        if(toolTipTimer > 0)
        {
            toolTipTimer -= Time.deltaTime;
            if (toolTipTimer <= 0)
            {
                toolTipText.text = string.Empty;
            }
        }

        foreach(HitMarkerData hmd in hitMarkerDatum)
        {
            hmd.Fade();
        }
    }

    float angleToScreenDistance;
    Camera cam;
    void LateUpdate()
    {
        Vector3 right = cam.transform.right;
        Vector3 up = cam.transform.up;
        foreach (ExtraCHDot chd in chDots)
        {
            chd.PlaceDot(right, up, angleToScreenDistance);
        }
    }

    public class ExtraCHDot
    {
        public Vector3 forward;
        public Vector3 target;
        public RectTransform dot;

        public void Init(GameObject dotPrefab, RectTransform parent)
        {
            dot = Instantiate(dotPrefab, parent).GetComponent<RectTransform>();
        }

        /// <summary>
        /// Measures the signed angle from target to forward around the camera's up axis and around
        /// its right axis, and turns each angle into a screen offset. A 5 degree horizontal gap at
        /// 18 units per degree puts the dot 90 units off centre horizontally.
        /// </summary>
        public void PlaceDot(Vector3 cameraRight, Vector3 cameraUp, float angleToDistance)
        {
            Vector3 fProj = Vector3.ProjectOnPlane(forward, cameraUp);
            Vector3 tProj = Vector3.ProjectOnPlane(target, cameraUp);
            float horizontalAngle = Vector3.SignedAngle(tProj, fProj, cameraUp);

            fProj = Vector3.ProjectOnPlane(forward, cameraRight);
            tProj = Vector3.ProjectOnPlane(target, cameraRight);
            float verticalAngle = -Vector3.SignedAngle(tProj, fProj, cameraRight);

            dot.anchoredPosition = new Vector2(horizontalAngle, verticalAngle) * angleToDistance;
        }

        public void CleanUp()
        {
            Destroy(dot.gameObject);
        }
    }

    /// <summary>
    /// Kill, player-hit and plain-hit markers use hitMarkerDatum entries 2, 1 and 0.
    /// </summary>
    public void PlayerKillMarker(int ding = -1)
    {
        DisplayHitMarker(2);
    }

    public void PlayerHitMarker(int ding = -1)
    {
        DisplayHitMarker(1);
    }

    public void HitMarker(int ding = -1)
    {
        DisplayHitMarker(0);
    }

    public void DisplayHitMarker(int m)
    {
        hitMarkerDatum[m].Show();
    }

    private void OnDestroy()
    {
        // The settings event is static, so the handler must be removed when this object is
        // destroyed.
        SettingsMenu.SettingsUpdateEvent -= SettingsChange;
    }
}
