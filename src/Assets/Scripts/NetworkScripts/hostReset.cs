/*
 * Keeps one instance alive across scene loads and sets a shared static flag each time another copy
 * loads.
 */
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using UnityEngine;

public class hostReset : MonoBehaviour
{
    public static GameObject HRGameObject;
    public static bool reHost;
    public bool ServerMode;

    void Awake() {
    		// Every copy runs this; a later copy's value stays, because the first copy only clears
    		// the flag in its own Start.
    		if (ServerMode || SceneManager.GetActiveScene().buildIndex != 2){
    			reHost = true;
    		} else {
    			reHost = false;
    		}
    }
    void Start(){
        // The first copy persists; later copies are destroyed.
        if (HRGameObject == null){
            HRGameObject = this.gameObject;
            DontDestroyOnLoad(this.gameObject);
            reHost = false;
        } else {
            Destroy(this.gameObject);
        }
    }
}
