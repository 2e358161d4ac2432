/*
 * Two blend choices, with Screen as zero and Add as one.
 */
namespace UnityStandardAssets.ImageEffects {
    public enum BloomScreenBlendMode {
        Screen = 0,
        Add = 1,
    }
}
