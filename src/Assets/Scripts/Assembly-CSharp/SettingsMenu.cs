/*
 * Loads, applies and saves the game's settings through a menu of toggles, sliders and dropdowns,
 * storing each one in PlayerPrefs under its own key. LoadDefaultOrExisting reads every key whose
 * UI control is assigned, writes a default where the key is missing or invalid, and for some
 * settings calls the matching setter so engine state follows the stored value. The public setters
 * serve as UI callbacks: each persists its value and some also change quality settings, shaders,
 * render features, post-processing profiles or static game state. SettingsUpdateEvent tells
 * listeners when settings are applied, by default when the menu is disabled.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.PostProcessing;
using UnityEngine.Rendering.Universal;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;
using TMPro;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

public class SettingsMenu : MonoBehaviour
{
    /// <summary>
    /// Static, so any listener can subscribe without a reference to the menu; it receives the menu
    /// instance that fired it.
    /// </summary>
    public static SettingsUpdate SettingsUpdateEvent;

    /// <summary>
    /// URP volume profile searched for LiftGammaGain by SetBrightness and for MotionBlur by
    /// SetMotionBlur.
    /// </summary>
    [SerializeField]
    private VolumeProfile volumeProfile;
    [SerializeField]
    private UniversalRenderPipelineAsset pipelineAsset;

    /// <summary>
    /// When true, disabling the menu invokes SettingsUpdateEvent, so closing the panel is enough to
    /// notify listeners.
    /// </summary>
    [SerializeField]
    private bool applyOnDisable=true;

    /// <summary>
    /// Renderer whose feature list SetSSOA walks to switch ambient occlusion on or off.
    /// </summary>
    [SerializeField]
    private UniversalRendererData mainRenderer;

    public Toggle SSAOToggle;
    public Toggle AAToggle;

    /// <summary>
    /// Both shaders get the same maximumLOD from SetTerrainQuality.
    /// </summary>
    [SerializeField] 
    private Shader terrainShader;
    [SerializeField]
    private Shader rockShader;
    /// <summary>
    /// Legacy post-processing profiles. Screen-space reflections are switched on all three, and
    /// brightness is written to pppBuild and pppBattleFP.
    /// </summary>
    [SerializeField]
    PostProcessingProfile pppBuild;
    [SerializeField]
    PostProcessingProfile pppBattle;
    [SerializeField]
    PostProcessingProfile pppBattleFP;
    [SerializeField]
    private Slider audioVolumeSlider;
    [SerializeField]
    private Slider lodBiasSlider;
    [SerializeField]
    private Text lodBiasValueText;
    [SerializeField]
    private Dropdown terrainQualityDropdown;
    public Toggle pilotingFreeLookToggle;
    public Toggle invertToggle;
    public Toggle shellsToggle;
    public Toggle playerNamesToggle;
    public Toggle loadExamplesToggle;
    public Toggle showGlobalChatToggle;
    public Toggle showConnectionFaces;
    [SerializeField]
    public Toggle hideWarningsToggle;
    [SerializeField]
    public Toggle groupPartsToggle;
    [SerializeField]
    public Toggle autoKickGriefersToggle;
    [SerializeField]
    public Toggle hideGrassToggle;
    [SerializeField]
    public Toggle hideCosmeticsToggle;
    [SerializeField]
    public Toggle reflectionsToggle;
    [SerializeField]
    public Toggle motionBlurToggle;
    [SerializeField]
    public Toggle vSyncToggle;
    [SerializeField]
    public Slider fovSlider;
    public Toggle showTooltipsToggle;

    [SerializeField]
    public Dropdown waterQualityDropdown;
    [SerializeField]
    public Dropdown gameQualityDropdown;
    [SerializeField]
    public Text fovText;


    [SerializeField]
    public Slider sensitivitySlider;

    [SerializeField]
    public Slider moveSpeedSlider;

    [SerializeField]
    public Dropdown gameDifficultyDropdown;

    /// <summary>
    /// When true, Awake loads the stored values into the controls before any Start runs. Otherwise
    /// LoadDefaultOrExisting must be called from elsewhere.
    /// </summary>
    [SerializeField]
    bool applyDefaultsOnStartUp=false;

    /// <summary>
    /// Its soft-particle and camera-fading floats and its shader's maximumLOD are set by
    /// SetQualityLevel.
    /// </summary>
    [SerializeField]
    Material cloudMaterial;

    [SerializeField]
    Slider brightnessSlider;

    [SerializeField]
    Toggle dbCollisionsToggle;

    /// <summary>
    /// Accepted range of the stored "brightness2" value. The slider works at five times this scale,
    /// so -5 to 5.
    /// </summary>
    float maxBrightness = 1f;
    float minBrightness = -1f;

    [SerializeField]
    public Slider controllerSensitivitySlider;


    void Awake()
    {
        if (applyDefaultsOnStartUp)
        {
            LoadDefaultOrExisting();
        }
    }

    /// <summary>
    /// Every block runs only when its control is assigned, so one method can serve menus that show
    /// only some settings. Many booleans are stored as 1 or -1 because GetInt returns 0 for a
    /// missing key. With a "&lt; 0" test, a missing key reads as on; with "&lt;= 0", it reads as
    /// off. Each such block writes back a clean 1 or -1. Where a setter is called after the control
    /// is set, engine state such as render features, profiles, vSync and shader LODs is applied at
    /// load as well as saved.
    /// </summary>
    public void LoadDefaultOrExisting()
    {
        // The "sensitvity" key is spelled this way in AdjustSensitivity as well, and both places
        // must match.
        if (sensitivitySlider)
        {
            if (PlayerPrefs.HasKey("sensitvity"))
            {
                sensitivitySlider.value = PlayerPrefs.GetFloat("sensitvity");
            }
            else
            {
                PlayerPrefs.SetFloat("sensitvity", 10f);
                sensitivitySlider.value = 10f;
            }
        }


        if (moveSpeedSlider)
        {
            if (PlayerPrefs.HasKey("speed"))
            {
                moveSpeedSlider.value = PlayerPrefs.GetFloat("speed");
            }
            else
            {
                PlayerPrefs.SetFloat("speed", 10f);
                moveSpeedSlider.value = 10f;
            }
        }

        if (gameQualityDropdown)
        {
            // The dropdown index is taken straight from the current quality level, so its options
            // must be in the same order as the project's quality levels.
            gameQualityDropdown.value = QualitySettings.GetQualityLevel();
        }

        if (showTooltipsToggle)
        {
            // "< 0" treats a missing key (0) as on, so tooltips default to shown.
            if (PlayerPrefs.GetInt("tooltips") < 0)
            {
                showTooltipsToggle.GetComponent<Toggle>().isOn = false;
                PlayerPrefs.SetInt("tooltips", -1);
            }
            else
            {
                showTooltipsToggle.GetComponent<Toggle>().isOn = true;
                PlayerPrefs.SetInt("tooltips", 1);
            }
        }

        if (loadExamplesToggle)
        {
            if (PlayerPrefs.GetInt("loadExamples") < 0)
            {
                loadExamplesToggle.GetComponent<Toggle>().isOn = false;
                PlayerPrefs.SetInt("loadExamples", -1);
            }
            else
            {
                loadExamplesToggle.GetComponent<Toggle>().isOn = true;
                PlayerPrefs.SetInt("loadExamples", 1);
            }
        }

        if (hideCosmeticsToggle)
        {
            // "<= 0" treats a missing key as off, so cosmetics and grass default to not hidden.
            if (PlayerPrefs.GetInt("hideCosmetics") <= 0)
            {
                hideCosmeticsToggle.isOn = false;
                PlayerPrefs.SetInt("hideCosmetics", -1);
            }
            else
            {
                hideCosmeticsToggle.isOn = true;
                PlayerPrefs.SetInt("hideCosmetics", 1);
            }
        }

        if (hideGrassToggle)
        {
            if (PlayerPrefs.GetInt("hideGrass") <= 0)
            {
                hideGrassToggle.isOn = false;
                PlayerPrefs.SetInt("hideGrass", -1);
            }
            else
            {
                hideGrassToggle.isOn = true;
                PlayerPrefs.SetInt("hideGrass", 1);
            }
        }

        if (pilotingFreeLookToggle)
        {
            if (PlayerPrefs.GetInt("pilotingFreeLook") < 0)
            {
                pilotingFreeLookToggle.isOn = false;
                PlayerPrefs.SetInt("pilotingFreeLook", -1);
            }
            else
            {
                pilotingFreeLookToggle.isOn = true;
                PlayerPrefs.SetInt("pilotingFreeLook", 1);
            }
        }

        if (audioVolumeSlider)
        {
            // A missing key and a stored 0 both give 0.4, so a saved volume of exactly zero is
            // loaded as 0.4.
            if (PlayerPrefs.GetFloat("masterVolume") <= 0)
            {
                audioVolumeSlider.value = 0.4f;
            }
            else
            {
                audioVolumeSlider.value = PlayerPrefs.GetFloat("masterVolume");
            }
        }

        if (waterQualityDropdown)
        {
            // The stored value is the dropdown index plus one (see SetWaterQuality), so 0 means
            // unset. For example, a stored 3 selects index 2.
            if (PlayerPrefs.GetInt("waterQuality") <= 0)
            {
                PlayerPrefs.SetInt("waterQuality",3);
                waterQualityDropdown.value = 3;
            }
            else
            {
                waterQualityDropdown.value = PlayerPrefs.GetInt("waterQuality") - 1;
            }
        }

        if (showConnectionFaces)
        {
            if (PlayerPrefs.GetInt("showCFaces") < 0)
            {
                showConnectionFaces.isOn = false;
                PlayerPrefs.SetInt("showCFaces", -1);
            }
            else
            {
                showConnectionFaces.isOn = true;
                PlayerPrefs.SetInt("showCFaces", 1);
            }
        }

        if (lodBiasSlider)
        {
            // A missing or non-positive bias is replaced through SetLODBias(1), which also writes
            // the key, so the read that follows always finds a positive value. lodBiasValueText
            // must be assigned here as well.
            if (PlayerPrefs.GetFloat("lodBias") <= 0f)
            {
                SetLODBias(1f);
            }
            lodBiasSlider.value = PlayerPrefs.GetFloat("lodBias");
            lodBiasValueText.text = lodBiasSlider.value.ToString("0.0"); 
        }

        if (showGlobalChatToggle)
        {
            if (PlayerPrefs.GetInt("showGlobalChat") >= 0)
            {
                showGlobalChatToggle.isOn = true;
                PlayerPrefs.SetInt("showGlobalChat", 1);
            }
            else
            {
                showGlobalChatToggle.isOn = false;
                PlayerPrefs.SetInt("showGlobalChat", -1);
            }
        }

        if (playerNamesToggle)
        {
            if (PlayerPrefs.GetInt("playerNames") >= 0)
            {
                playerNamesToggle.isOn = true;
                PlayerPrefs.SetInt("playerNames", 1);
            }
            else
            {
                playerNamesToggle.isOn = false;
                PlayerPrefs.SetInt("playerNames", -1);
            }
        }

        if (SSAOToggle)
        {
            // Missing SSAO defaults to on. SetSSOA then turns the renderer feature on or off to
            // match the toggle.
            if (PlayerPrefs.HasKey("SSAO"))
            {
                SSAOToggle.isOn = PlayerPrefs.GetInt("SSAO") == 1;
            }
            else
            {
                SSAOToggle.isOn = true;
            }
            SetSSOA(SSAOToggle.isOn);
        }

        if (AAToggle)
        {
            if (PlayerPrefs.HasKey("AA"))
            {
                if (PlayerPrefs.GetInt("AA") == 0)
                {
                    AAToggle.isOn = false;
                }
                else
                {
                    AAToggle.isOn = true;
                }
            }
            else
            {
                AAToggle.isOn = true;
            }
            setAA(AAToggle.isOn);
        }

        if (shellsToggle)
        {
            // emitShells is stored as 1 or 0 rather than -1, so a missing key (0) means shells
            // off.
            if (PlayerPrefs.GetInt("emitShells") == 0)
            {
                shellsToggle.isOn = false;
            }
            else
            {
                shellsToggle.isOn = true;
            }
        }

        if (invertToggle)
        {
            // A missing key (0) is first written as 1, not inverted. Then only -1 turns the toggle
            // on.
            if (PlayerPrefs.GetInt("invertLook") == 0)
            {
                SetInv(false);
            }

            if (PlayerPrefs.GetInt("invertLook") == -1)
            {
                invertToggle.isOn = true;
            }
            else
            {
                invertToggle.isOn = false;
            }
        }

        if (brightnessSlider)
        {
            // The slider shows the stored value times five. For example, a stored 0.4 puts the
            // slider at 2. Values outside -1 to 1 are reset to 0 and saved.
            if (!PlayerPrefs.HasKey("brightness2"))
            {
                PlayerPrefs.SetFloat("brightness2", 0f);
            }
            float bright = PlayerPrefs.GetFloat("brightness2");
            if (bright < minBrightness || bright > maxBrightness)
            {
                bright = 0f;
                PlayerPrefs.SetFloat("brightness2", bright);
            }
            brightnessSlider.value = bright*5f;

        }

        if (terrainQualityDropdown)
        {
            // Missing terrain quality defaults to index 2, which SetTerrainQuality maps to shader
            // LOD 400. The setter also stores the value.
            if (!PlayerPrefs.HasKey("terrainQuality"))
            {
                terrainQualityDropdown.value = 2;
                SetTerrainQuality(2);
            }
            else
            {
                int q = PlayerPrefs.GetInt("terrainQuality");
                terrainQualityDropdown.value = q;
                SetTerrainQuality(q);
            }
        }

        if (reflectionsToggle)
        {
            if (PlayerPrefs.HasKey("SSRef"))
            {
                reflectionsToggle.isOn = PlayerPrefs.GetInt("SSRef") == 1;
            }
            else
            {
                reflectionsToggle.isOn = false;
            }
            SetSSReflections(reflectionsToggle.isOn);
        }

        if (motionBlurToggle)
        {
            if (PlayerPrefs.HasKey("MotionBlur"))
            {
                motionBlurToggle.isOn = PlayerPrefs.GetInt("MotionBlur") == 1;
            }
            else
            {
                motionBlurToggle.isOn = false;
            }
            SetMotionBlur(motionBlurToggle.isOn);
        }

        if (fovSlider)
        {
            if (PlayerPrefs.HasKey("fov"))
            {
                // FOV is stored as an int, default 60. SetFOV writes it back and updates fovText,
                // so fovText must be assigned.
                fovSlider.value = (float)PlayerPrefs.GetInt("fov");
            }
            else
            {
                fovSlider.value = 60f;
            }
            SetFOV((int)fovSlider.value);

        }

        if (vSyncToggle)
        {
            if (PlayerPrefs.HasKey("VSync"))
            {
                vSyncToggle.isOn = PlayerPrefs.GetInt("VSync") == 1;
            }
            else
            {
                vSyncToggle.isOn = true;
            }
            SetVSyncToggle(vSyncToggle.isOn);
        }

        if (hideWarningsToggle)
        {
            if (PlayerPrefs.HasKey("hideWarnings"))
            {
                hideWarningsToggle.isOn = PlayerPrefs.GetInt("hideWarnings") == 1;
            }
            else
            {
                hideWarningsToggle.isOn = false;
            }
            SetHideWarnings(hideWarningsToggle.isOn);
        }

        if (controllerSensitivitySlider)
        {
            // A missing key is written as 0 through the setter before being read back into the
            // slider.
            if (!PlayerPrefs.HasKey("controllerSense"))
            {
                AdjustControllerSensitvity(0f);
            }

            controllerSensitivitySlider.value = PlayerPrefs.GetFloat("controllerSense");

        }

        if (groupPartsToggle)
        {
            if (PlayerPrefs.HasKey("groupParts"))
            {
                groupPartsToggle.isOn = PlayerPrefs.GetInt("groupParts") == 1;
            }
            else
            {
                groupPartsToggle.isOn = true;
            }
            // The value is written back as 1 or 0, so a missing key is saved as the default of on.
            PlayerPrefs.SetInt("groupParts", groupPartsToggle.isOn ? 1 : 0);
        }

        if (dbCollisionsToggle)
        {
            if (PlayerPrefs.HasKey("dbCollisions"))
            {
                dbCollisionsToggle.isOn = PlayerPrefs.GetInt("dbCollisions") == 1;
            }
            else
            {
                dbCollisionsToggle.isOn = true;
            }
            // Also sets the static DeadBody.deadBodyCollisions, so that game state follows the
            // saved value as soon as the settings load.
            ToggleDBCollisions(dbCollisionsToggle.isOn);

        }

        if (gameDifficultyDropdown)
        {
            if (PlayerPrefs.HasKey("difficulty"))
            {
                int d = PlayerPrefs.GetInt("difficulty");
                // SetValueWithoutNotify keeps the dropdown's onValueChanged listeners from
                // running. SetDifficultyInitial applies the stored difficulty without the
                // confirmation popup or the progress reset.
                gameDifficultyDropdown.SetValueWithoutNotify(d);
                SetDifficultyInitial(d);
            }
            else
            {
                gameDifficultyDropdown.SetValueWithoutNotify(1);
                SetDifficultyInitial(1);
            }
        }

        if (autoKickGriefersToggle)
        {
            if (PlayerPrefs.HasKey("autoKickGriefers"))
            {
                // Any non-negative stored value counts as on, and a missing key also defaults to
                // on.
                autoKickGriefersToggle.isOn = PlayerPrefs.GetInt("autoKickGriefers") < 0 ? false : true;
            }
            else
            {
                autoKickGriefersToggle.isOn = true;
            }
            ToggleAutoKickGriefers(autoKickGriefersToggle.isOn);
        }
    }

    private void OnDisable()
    {
        if (applyOnDisable)
        {
            ApplySettings();
        }
    }

    public void ApplySettings()
    {
        // With no subscribers, the null-conditional call does nothing.
        SettingsUpdateEvent?.Invoke(this);
    }

    /// <summary>
    /// Stored one higher than the dropdown index, so 0 can mean unset. Index 0 is saved as 1.
    /// </summary>
    public void SetWaterQuality(int q)
    {
        PlayerPrefs.SetInt("waterQuality",q+1);
    }

    public void AdjustSpeed(float v)
    {
        PlayerPrefs.SetFloat("speed", v);
    }

    public void AdjustSensitivity(float v)
    {
        PlayerPrefs.SetFloat("sensitvity", v);
    }

    /// <summary>
    /// Sets the engine quality level, then caps Shader.globalMaximumLOD per level: 0 and 1 give
    /// 300, 2 gives 400, 3 gives 500, 4 gives 600 and 5 gives 800. Other levels leave the cap
    /// unchanged. Levels 3 and up re-enable soft particles and camera fading on the cloud material
    /// and set its shader LOD to 300. Lower levels turn them off and use LOD 100 (levels 0 and 1)
    /// or 200 (level 2), but only in a built player; the editor keeps its current cloud settings.
    /// </summary>
    public void SetQualityLevel(int l)
    {
        QualitySettings.SetQualityLevel(l);

        switch (l)
        {
            default:
                break;
            case 0:
                Shader.globalMaximumLOD = 300;
                break;
            case 1:
                Shader.globalMaximumLOD = 300;
                break;
            case 2:
                Shader.globalMaximumLOD = 400;
                break;
            case 3:
                Shader.globalMaximumLOD = 500;
                break;
            case 4:
                Shader.globalMaximumLOD = 600;
                break;
            case 5:
                Shader.globalMaximumLOD = 800;
                break;
        }



        if (l < 3)
        {
            if (!Application.isEditor)
            {
                cloudMaterial.SetFloat("_SoftParticlesEnabled", 0);
                cloudMaterial.SetFloat("_CameraFadingEnabled", 0);
                if (l < 2)
                {
                    // maximumLOD is set on the Shader object, so it affects every material using
                    // the cloud shader, not just cloudMaterial.
                    cloudMaterial.shader.maximumLOD = 100;
                }
                else
                {
                    cloudMaterial.shader.maximumLOD = 200;
                }
            }
        }
        else
        {
            cloudMaterial.SetFloat("_SoftParticlesEnabled", 1);
            cloudMaterial.SetFloat("_CameraFadingEnabled", 1);
            cloudMaterial.shader.maximumLOD = 300;
        }
    }

    /// <summary>
    /// Takes the slider value (-5 to 5) and divides it by five to get the exposure, which is also
    /// the stored value. The colour grading settings are read from pppBattleFP, edited and assigned
    /// to both pppBattleFP and pppBuild, so pppBuild also takes pppBattleFP's other colour grading
    /// values. The URP gamma keeps RGB at 1 and puts a third of the exposure in w. For example, a
    /// slider value of 3 gives postExposure 0.6, gamma w 0.2 and a stored 0.6.
    /// </summary>
    public void SetBrightness(float f)
    {
        f = f / 5f;
        ColorGradingModel.Settings s = pppBattleFP.colorGrading.settings;
        s.basic.postExposure = f;
        pppBattleFP.colorGrading.settings = s;
        pppBuild.colorGrading.settings = s;
        LiftGammaGain gamma;
        if (volumeProfile.TryGet(out gamma))
        {
            float curvedGamma = f/3f;
            Debug.Log(curvedGamma);
            gamma.gamma.Override(new Vector4(1f, 1f, 1f, curvedGamma));
        }
        PlayerPrefs.SetFloat("brightness2", f);
    }

    /// <summary>
    /// Uses the same 1 or -1 convention as the other boolean keys, so a missing key (0) can be told
    /// apart from an explicit off.
    /// </summary>
    public void SetBrighterNights(bool s)
    {
        if (s)
        {
            PlayerPrefs.SetInt("brighterNights", 1);
        }
        else
        {
            PlayerPrefs.SetInt("brighterNights", -1);
        }
    }

    public void SetHideWarnings(bool s)
    {
        if (s)
        {
            PlayerPrefs.SetInt("hideWarnings", 1);
        }
        else
        {
            PlayerPrefs.SetInt("hideWarnings", -1);
        }
    }

    public void ToggleHideCosmetics(bool state)
    {
        if (state)
        {
            PlayerPrefs.SetInt("hideCosmetics", 1);
        }
        else
        {
            PlayerPrefs.SetInt("hideCosmetics", -1);
        }
    }

    public void ToggleHideGrass(bool state)
    {
        if (state)
        {
            PlayerPrefs.SetInt("hideGrass", 1);
        }
        else
        {
            PlayerPrefs.SetInt("hideGrass", -1);
        }
    }

    public void ToggleAutoKickGriefers(bool state)
    {
        if (state)
        {
            PlayerPrefs.SetInt("autoKickGriefers", 1);
        }
        else
        {
            PlayerPrefs.SetInt("autoKickGriefers", -1);
        }
    }

    /// <summary>
    /// Applies the setting at once through a static flag as well as saving it as 1 or 0.
    /// </summary>
    public void ToggleDBCollisions(bool dbCollides)
    {
        DeadBody.deadBodyCollisions = dbCollides;
        PlayerPrefs.SetInt("dbCollisions",dbCollides ? 1 : 0);
    }

    public void ToggleGroupedParts(bool group)
    {
        PlayerPrefs.SetInt("groupParts", group ? 1 : 0);
    }

    public void AdjustControllerSensitvity(float x)
    {
        PlayerPrefs.SetFloat("controllerSense", x);
    }

    public void SetVSyncToggle(bool sync)
    {
        // A vSyncCount of 1 syncs to every vertical blank, and 0 turns vSync off.
        QualitySettings.vSyncCount = sync ? 1 : 0;
        PlayerPrefs.SetInt("VSync", sync ? 1 : 0);
    }

    /// <summary>
    /// Index 0 gives a shader LOD of 200, index 1 gives 300, and any other value gives 400. The raw
    /// index is stored, so an out-of-range value is saved as it is.
    /// </summary>
    public void SetTerrainQuality(int q)
    {
        if (q == 0)
        {
            rockShader.maximumLOD = terrainShader.maximumLOD = 200;
        }
        else if (q == 1)
        {
            rockShader.maximumLOD = terrainShader.maximumLOD = 300;
        }
        else
        {
            rockShader.maximumLOD = terrainShader.maximumLOD = 400;
        }
        PlayerPrefs.SetInt("terrainQuality",q);
    }

    /// <summary>
    /// Writes to lodBiasValueText, so that text must be assigned whenever this runs, including from
    /// LoadDefaultOrExisting.
    /// </summary>
    public void SetLODBias(float b)
    {
        PlayerPrefs.SetFloat("lodBias",b);
        QualitySettings.lodBias = b;
        lodBiasValueText.text = b.ToString("0.0");
    }

    public void SetAudioVolume(float f)
    {
        PlayerPrefs.SetFloat("masterVolume",f);
        AudioListener.volume = f;
    }

    public void SetShowConnectionFaces(bool state)
    {
        if (state)
        {
            PlayerPrefs.SetInt("showCFaces",1);
        }
        else
        {
            PlayerPrefs.SetInt("showCFaces", -1);
        }
    }

    public void SetShowTooltips(bool state)
    {
        if (state)
        {
            PlayerPrefs.SetInt("tooltips", 1);
        }
        else
        {
            PlayerPrefs.SetInt("tooltips", -1);
        }

        // Notifies tooltip listeners at once. If nothing is subscribed, only the preference
        // changes.
        TooltipHide.ToggleAllToolTipsCallback?.Invoke(state);
    }

    public void SetShowGlobalChat(bool state)
    {
        if (state)
        {
            PlayerPrefs.SetInt("showGlobalChat", 1);
        }
        else
        {
            PlayerPrefs.SetInt("showGlobalChat", -1);
        }
    }

    public void SetPilotingFreeLook(bool state)
    {
        if (state)
        {
            PlayerPrefs.SetInt("pilotingFreeLook", 1);
            
        }
        else
        {
            PlayerPrefs.SetInt("pilotingFreeLook", -1);
        }
    }

    public void SetLoadExampleShips(bool state)
    {
        if (state)
        {
            PlayerPrefs.SetInt("loadExamples", 1);
        }
        else
        {
            PlayerPrefs.SetInt("loadExamples", -1);
        }
    }

    public void SetPlayerNames(bool state)
    {
        if (state)
        {
            PlayerPrefs.SetInt("playerNames", 1);
        }
        else
        {
            PlayerPrefs.SetInt("playerNames", -1);
        }
    }

    public void SetShells(bool state)
    {
        if (state)
        {
            PlayerPrefs.SetInt("emitShells", 1);
        }
        else
        {
            PlayerPrefs.SetInt("emitShells", 0);
        }
    }

    public void SetSSOA(bool state)
    {
        if (state)
        {
            PlayerPrefs.SetInt("SSAO", 1);
        }
        else
        {
            PlayerPrefs.SetInt("SSAO", 0);
        }

        // Every feature whose asset name is exactly "ScreenSpaceAmbientOcclusion" is switched.
        // Renaming the feature in the renderer asset would leave it unchanged.
        foreach(ScriptableRendererFeature srf in mainRenderer.rendererFeatures)
        {
            if(srf.name == "ScreenSpaceAmbientOcclusion")
            {
                srf.SetActive(state);
            }
        }
    }

    /// <summary>
    /// Only stores the preference; no render state changes here.
    /// </summary>
    public void setAA(bool state)
    {
        if (state)
        {
            PlayerPrefs.SetInt("AA", 1);
        }
        else
        {
            PlayerPrefs.SetInt("AA", 0);
        }
    }

    public void SetSSReflections(bool state)
    {
        if (state)
        {
            PlayerPrefs.SetInt("SSRef", 1);
        }
        else
        {
            PlayerPrefs.SetInt("SSRef", 0);
        }

        // The same flag goes to all three post-processing profiles, so build, battle and
        // first-person battle views stay consistent.
        pppBattle.screenSpaceReflection.enabled = state;
        pppBattleFP.screenSpaceReflection.enabled = state;
        pppBuild.screenSpaceReflection.enabled = state;
    }

    public void SetMotionBlur(bool state)
    {
        if (state)
        {
            PlayerPrefs.SetInt("MotionBlur", 1);
        }
        else
        {
            PlayerPrefs.SetInt("MotionBlur", 0);
        }

        // Only looks up the MotionBlur component and logs if the profile lacks it; the toggle
        // state is saved but no blur parameter is changed.
        MotionBlur blur;
        if(!volumeProfile.TryGet(out blur))
        {
            Debug.Log("failed getting motion blur");
        }

    }

    public void SetFOV(float f)
    {
        // Truncates toward zero before storing. For example, 74.9 is saved as 74. The "00" format
        // pads to at least two digits.
        int fInt = (int)f;
        PlayerPrefs.SetInt("fov", fInt);
        fovText.text=fInt.ToString("00.");
    }

    /// <summary>
    /// Inverted is stored as -1 and normal as 1, the reverse of the pattern used by the show/hide
    /// keys. LoadDefaultOrExisting turns the toggle on only for -1.
    /// </summary>
    public void SetInv(bool state)
    {
        if (state)
        {
            PlayerPrefs.SetInt("invertLook", -1);
        }
        else
        {
            PlayerPrefs.SetInt("invertLook", 1);
        }
    }

    /// <summary>
    /// Nothing is stored until the player confirms. Yes resets progress and applies the difficulty.
    /// No calls ResetDifficultyDropdown to move the dropdown back. The popup is placed under this
    /// object's root transform.
    /// </summary>
    public void SetDifficulty(int i)
    {
        AreYouSurePopup.Create("Changing difficulty will reset all research and quest progress and return your resource stockpile to starting values. Challenge progress will be unaffected. Once progress has been reset it cannot be undone.", "Yes. Change the difficulty and reset my progress.", "No. Go Back.", () => SetDifficultyForReal(i), ResetDifficultyDropdown, this.transform.root);
    }

    public void ResetDifficultyDropdown()
    {
        // Reads the last confirmed difficulty. If the key is missing this is 0, and the dropdown
        // is set silently so the popup does not open again.
        int a = PlayerPrefs.GetInt("difficulty");
        gameDifficultyDropdown.SetValueWithoutNotify(a);
    }

    public void SetDifficultyForReal(int i)
    {
        // Progress is reset before the new difficulty is stored and applied.
        QuestManager.qm.ResetProgress();

        SetDifficultyInitial(i);
    }

    /// <summary>
    /// Stores and applies the difficulty without resetting progress. Values 0, 1 and 2 set
    /// shipCostMultiplier to the same number. Any other value is still stored and set as
    /// QuestManager.difficulty, but leaves the multiplier unchanged.
    /// </summary>
    public void SetDifficultyInitial(int i)
    {
        PlayerPrefs.SetInt("difficulty", i);
        QuestManager.difficulty = i;

        switch (i)
        {
            default:
                break;
            case 0:
                QuestManager.shipCostMultiplier = 0;
                break;
            case 1:
                QuestManager.shipCostMultiplier = 1;
                break;
            case 2:
                QuestManager.shipCostMultiplier = 2;
                break;
        }
    }

    public delegate void SettingsUpdate(SettingsMenu sm);
}
