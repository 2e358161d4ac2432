/*
 * Builds a yes/no confirmation popup from the "AreYouSurePopup" prefab in Resources, fills its
 * three texts and hooks the given actions onto its two buttons. Create instantiates the prefab
 * under the given parent and then calls FillOut. The popup destroys its own GameObject as soon as
 * it is disabled, so hiding it ends it instead of keeping it for reuse.
 */
using UnityEngine;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Events;

public class AreYouSurePopup : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI yesText;

    [SerializeField]
    private TextMeshProUGUI noText;

    [SerializeField]
    private TextMeshProUGUI generalText;

    [SerializeField]
    private Button yesButton;

    [SerializeField]
    private Button noButton;

    [SerializeField]
    public TextMeshProUGUI titleText;


    public void FillOut(string generalText, string yesText, string noText, UnityAction yesEffect, UnityAction noEffect)
    {
        // A null action is skipped by the setters, so passing null adds no listener to that button
        // here.
        SetYesEffect(yesEffect);
        SetNoEffect(noEffect);

        this.generalText.text = generalText;
        this.yesText.text = yesText;
        this.noText.text = noText;
    }

    public void SetYesEffect(UnityAction yesEffect)
    {
        // AddListener appends, so calling this again adds a second action instead of replacing the
        // first.
        if (yesEffect != null)
            yesButton.onClick.AddListener(yesEffect);
    }

    public void SetNoEffect(UnityAction noEffect)
    {
        if (noEffect != null)
            noButton.onClick.AddListener(noEffect);
    }

    private void OnDisable()
    {
        // A closed popup cannot be shown again, so callers go through Create each time.
        Destroy(this.gameObject);
    }

    public static AreYouSurePopup Create(string generalText, string yesText, string noText, UnityAction yesEffect, UnityAction noEffect, Transform parent)
    {
        GameObject clone = Instantiate((GameObject)Resources.Load("AreYouSurePopup"), parent);
        AreYouSurePopup ayp = clone.GetComponent<AreYouSurePopup>();
        ayp.FillOut(generalText, yesText, noText, yesEffect, noEffect);

        return ayp;
    }
}
