/*
 * Three styles: Ghosting 0, Anamorphic 1, and Combined 2.
 */
namespace UnityStandardAssets.ImageEffects {
    public enum LensflareStyle34
    {
        Ghosting = 0,
        Anamorphic = 1,
        Combined = 2,
    }
}
