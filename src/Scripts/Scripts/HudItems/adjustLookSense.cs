/*
 * Keeps a look-sensitivity Slider in step with the "sensitvity" PlayerPrefs key, and adjust pushes
 * the slider's value to the player and camera components.
 */
using UnityEngine;
using UnityEngine.UI;

public class adjustLookSense : MonoBehaviour
{
    public GameObject player;
    public GameObject cam;

    private void Awake()
    {
        // GetFloat returns 0 for a missing key, so on a first run the slider's default is saved. A
        // saved value below 2 is raised to 2 on the slider.
        if (PlayerPrefs.GetFloat("sensitvity") == 0)
        {
            PlayerPrefs.SetFloat("sensitvity", gameObject.GetComponent<Slider>().value);
        }
        else
        {
            gameObject.GetComponent<Slider>().value = PlayerPrefs.GetFloat("sensitvity");
            if (gameObject.GetComponent<Slider>().value < 2)
            {
                gameObject.GetComponent<Slider>().value = 2;
            }
        }
    }
    public void adjust()
    {
        player.GetComponent<playercontroller>().sensitivity = gameObject.GetComponent<Slider>().value;
        cam.GetComponent<camera>().sensitivity = gameObject.GetComponent<Slider>().value;
        PlayerPrefs.SetFloat("sensitvity", gameObject.GetComponent<Slider>().value);
    }
}
