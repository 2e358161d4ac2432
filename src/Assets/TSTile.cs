/*
 * Drives one ship tile in a list: a label, a button, a border and a thumbnail image. SetImage
 * shows a given texture or, given none, hides the image and shrinks the tile to a 110×20 strip.
 * GetImage returns the displayed texture, or loads the thumbnail for shipName from disk when
 * allowed.
 */
using UnityEngine;
using UnityEngine.UI;
using Crest;

public class TSTile : MonoBehaviour  {
    [SerializeField]
    private RawImage img;
    public Text t;
    public Button butt;
    public string shipName;
    public GameObject border;

    public bool permanentlyHidden;

    /// <summary>
    /// Returns null when no texture is shown and disk loading is not allowed.
    /// </summary>
    public Texture GetImage(bool allowGetFromDisk = false) {
        if (img.texture)
            return img.texture;
            else if (allowGetFromDisk){
            // The thumbnail is found by shipName, so that field must be set before a disk load is
            // asked for.
            SaveDataWrapper.GetThumbnailFromDisk(out Texture2D b,shipName);
            return b;
        }
            return null;
    }
    public void SetImage(Texture2D tex) {
        if (tex) {
            // The colour is reset to white so the texture is drawn untinted.
            img.color = Color.white;
            if (!img.gameObject.activeSelf)
                img.gameObject.SetActive(true);
            img.texture = tex;
            return;
        }
        if (img.gameObject.activeSelf)
            img.gameObject.SetActive(false);

        // A tile without a thumbnail drops to the short text-only height.
        SmallMode();
    }

    private void SmallMode() {
        GetComponent<RectTransform>().sizeDelta = new Vector2(110, 20);
    }
    private void BigMode() {
        GetComponent<RectTransform>().sizeDelta = new Vector2(110, 110);
    }
}
