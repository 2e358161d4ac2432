/*
 * Fills a resolution Dropdown from Screen.resolutions and keeps a parallel list, so option i maps
 * to acceptableResolutions[i]. A pick is applied through Screen.SetResolution, and a Toggle
 * switches fullscreen mode.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ResolutionDropdown : MonoBehaviour
{
    [SerializeField]
    private Dropdown dropdown;

    [SerializeField]
    private Toggle fullscreen;

    /// <summary>
    /// This list must stay in step with the dropdown's options. Any options already on the dropdown
    /// before Start would shift the indices.
    /// </summary>
    private List<Resolution> acceptableResolutions = new List<Resolution>();

    private Resolution[] resolutions;

    private void Start()
    {
        List<Dropdown.OptionData> options = new List<Dropdown.OptionData>();

        resolutions = Screen.resolutions;

        int toSelect = -1;
        int index = 0;

        int widthCheck = 0;
        int heightCheck = 0;

        foreach (Resolution r in resolutions)
        {
            // Only a size equal to the one just before it is skipped. For example, 1280x720 at two
            // refresh rates followed by 1920x1080 gives two options, but equal sizes that are not
            // adjacent would each be listed.
            if (r.height != heightCheck || r.width != widthCheck)
            {
                widthCheck = r.width;
                heightCheck = r.height;

                acceptableResolutions.Add(r);

                options.Add(new Dropdown.OptionData(r.width.ToString() + "x" + r.height.ToString()));

                if (r.width == Screen.width && r.height == Screen.height)
                {
                    toSelect = index;
                }

                index++;
            }

        }

        dropdown.AddOptions(options);

        if (toSelect > -1)
        {
            // Selects the current size without firing the change callback, so opening the menu
            // does not trigger a resolution change.
            dropdown.SetValueWithoutNotify(toSelect);
        }

        fullscreen.isOn = Screen.fullScreen;
    }

    public void OnResolutionSelect(int i)
    {
        Screen.SetResolution(acceptableResolutions[i].width, acceptableResolutions[i].height, Screen.fullScreen);
    }

    public void OnFullsceenSelect(bool b)
    {
        // Skipping an unchanged state means that an event reporting the current value, such as the
        // one raised when Start syncs isOn, causes no SetResolution call.
        if (b != Screen.fullScreen)
        {
            Screen.SetResolution(Screen.currentResolution.width, Screen.currentResolution.height, b);
        }
    }


}
