/*
 * Replaces one material slot of a renderer. It uses the given material, or, when pullMaterial is
 * set, a material taken from the PlayerDummy.
 */
using UnityEngine;


public class TeamColoredRender : MonoBehaviour
{
    public int rendererIndex, pullMaterial = -1;
    public Renderer rend;
    public bool materialOverride;
    public Material[] materials;

    public void Configure(Material m, PlayerDummy pd)
    {
        if (pullMaterial >= 0)
        {
            // sharedMaterials returns a copy, so the array is edited and then assigned back.
            Material[] mats = rend.sharedMaterials;
            mats[rendererIndex] = pd.GetGenMaterial(pullMaterial);
            rend.sharedMaterials = mats;
            return;
        }
        Material[] mats2 = rend.sharedMaterials;
        mats2[this.rendererIndex] = m;
        rend.sharedMaterials = mats2;
    }
}
