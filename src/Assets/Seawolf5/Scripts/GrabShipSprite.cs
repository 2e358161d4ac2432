/*
 * Replaces this object's UI Image sprite at start with a PNG named after the ship from the
 * persistent data folder, and destroys that texture on teardown.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class GrabShipSprite : MonoBehaviour
{
    public string ship;
    
    private Texture2D createdTex;

    void Start()
    {
        var imagePath = Application.persistentDataPath + "/images/" + ship + ".png";
        if (File.Exists (imagePath)) {
            byte[] image = File.ReadAllBytes (imagePath);
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's
            // dimensions.
            createdTex = new Texture2D (2, 2);
			createdTex.filterMode = FilterMode.Bilinear;
            createdTex.LoadImage (image);

            Sprite s = GetComponent<Image> ().sprite;
            // Keeps the previous sprite's rect, pivot and pixels-per-unit.
            s = GetComponent<Image> ().sprite = Sprite.Create (createdTex, s.rect, s.pivot, s.pixelsPerUnit);
        } 
    }

    void OnDestroy ()
    {
        // The texture exists only if the file was found.
        if (createdTex) {
            Destroy (createdTex);
        }
    }

}
