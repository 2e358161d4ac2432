/*
 * No explicit values, so Auto is 0, On is 1, Off is 2.
 */
namespace UnityStandardAssets.ImageEffects {
    public enum HDRBloomMode {
        Auto,
        On,
        Off,
    }
}
