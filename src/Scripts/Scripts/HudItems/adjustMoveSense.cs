/*
 * Loads the saved "speed" into the Slider, falling back to 10 when it is missing or below 5, since
 * GetFloat gives 0 if the key is absent. The value is then applied to the player's speedMax.
 */
using UnityEngine;
using UnityEngine.UI;

public class adjustMoveSense : MonoBehaviour
{
    public GameObject player;
    private void Awake()
    {
        float setVal = PlayerPrefs.GetFloat("speed");

        if(setVal < 5)
        {
            setVal = 10;
            PlayerPrefs.SetFloat("speed", 10);
        }

        gameObject.GetComponent<Slider>().value = setVal;

        // Applying the value here makes the player's speed match the saved one even if the slider
        // is never moved.
        adjust();
    }
    public void adjust()
    {
        player.GetComponent<playercontroller>().speedMax = gameObject.GetComponent<Slider>().value;
        PlayerPrefs.SetFloat("speed", gameObject.GetComponent<Slider>().value);

    }
}
