/*
 * Turns one authored text into a column of text and image objects under the given parent. The text
 * is split on '^'; a piece starting with '*' is a Resources path to a texture, and any other piece
 * becomes its own text object. For example "A^*Pics/B^C" gives a text, an image and a text. Loaded
 * textures and created objects are added to the caller's lists so they can be released later.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[CreateAssetMenuAttribute(fileName = "Tutorial", menuName = "Scriptable Objects/Tutorials/Text")]
public class TutorialText : TutorialBase {
    [SerializeField]
    [TextArea(3, 1000)]
    private string baseText;
    public override void GetText(GameObject textPrefab, Transform textParent, List<Texture> generatedTextures, List<GameObject> generatedTexts) {
        string[] parstSplit = baseText.Split('^');
        foreach (string s in parstSplit) {
            if (s.StartsWith("*")) {
                Texture tex = Resources.Load(s.Substring(1)) as Texture;
                generatedTextures.Add(tex);
                // Image pieces get a bare object with a RawImage and a fixed 320 preferred height
                // for the layout.
                GameObject go = new GameObject();
                go.transform.parent = textParent;
                go.AddComponent<RawImage>().texture = tex;
                // Scale is reset because assigning the parent keeps the world scale, which may not
                // be one under a scaled canvas.
                go.transform.localScale = Vector3.one;
                go.AddComponent<LayoutElement>().preferredHeight = 320;
                generatedTexts.Add(go);
            } else {
                GameObject go = Instantiate(textPrefab, textParent);
                go.SetActive(true);
                go.GetComponent<TMPro.TextMeshProUGUI>().text = s;
                generatedTexts.Add(go);
            }
        }
    }
}
