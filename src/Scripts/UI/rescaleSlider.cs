using UnityEngine;

public class rescaleSlider : MonoBehaviour
{
    public GameObject menu;

    // Start is called before the first frame update
    void Start()
    {
        // Keeps the width and sets the height to minus half the menu's height minus 2.5, e.g. menu
        // 200 gives -102.5. This runs only at Start.
        this.gameObject.GetComponent<RectTransform>().sizeDelta = new Vector2(this.gameObject.GetComponent<RectTransform>().sizeDelta.x, -this.menu.GetComponent<RectTransform>().sizeDelta.y / 2 - 2.5f);
    }
}
