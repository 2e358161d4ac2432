using UnityEngine;

// Present only in the demo build's first scene; it then stays for the session: multiplayer is closed and the store page is offered instead.
public class DemoManager : MonoBehaviour
{
    public static DemoManager DMM;

    [SerializeField]
    string storePageURL = "https://store.steampowered.com/app/647740/";

    private void Awake()
    {
        if (DMM && DMM != this)
        {
            Destroy(gameObject);
            return;
        }
        DMM = this;
        DontDestroyOnLoad(gameObject);
    }

    private void OnDestroy()
    {
        if (DMM == this)
        {
            DMM = null;
        }
    }

    public void OpenStorePage()
    {
        Application.OpenURL(storePageURL);
    }
}
