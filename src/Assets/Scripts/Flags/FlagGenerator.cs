using UnityEngine;

[CreateAssetMenu(fileName = "FlagGenerator", menuName = "Scriptable Objects/Flag Generator", order = 1)]
public class FlagGenerator : ScriptableObject
{
    /// <summary>
    /// A class to hold the necessary materials to represent a flag
    /// </summary>
    [System.Serializable]
    public class Flag
    {
        public Material borderMaterial;
        public Material blipCoreMaterial;
        public Material bannerMaterial;
        /// <summary>
        /// for generic deletion of the material
        /// </summary>
        public void Dispose()
        {
            // Unity's bool check skips materials that are null or already destroyed.
            if (borderMaterial)
                Object.DestroyImmediate(borderMaterial);
            if (bannerMaterial)
                Object.DestroyImmediate(bannerMaterial);
            if (blipCoreMaterial)
                Object.DestroyImmediate(blipCoreMaterial);
        }

        /// <summary>
        /// Colours for this flag
        /// </summary>
        public Color[] c = new Color[2];
    }

    /// <summary>
    /// Colours to pull from when making a random flag
    /// </summary>
    [SerializeField] Color[] highSaturationColors = new Color[0];
    /// <summary>
    /// Special patterns from the blip to show up on the flag
    /// </summary>
    [SerializeField] Texture2D[] patterns = new Texture2D[0];

    /// <summary>
    /// Base flag material
    /// </summary>
    [SerializeField] Material borderMaterial;
    /// <summary>
    /// Core material used on the 3d blip
    /// </summary>
    [SerializeField] Material blipCoreMaterial;
    /// <summary>
    /// Material for the 2d banners that appear over ships
    /// </summary>
    [SerializeField] Material bannerMaterial;

    [SerializeField] float whiteChance = 0.2f;
    [SerializeField] float blackChance = 0.1f;
    [SerializeField] float greyChance = 0.1f;
    [SerializeField] float secondaryIsComplementChance = 0.5f;

    /// <summary>
    /// Generate a flag based on a seed
    /// </summary>
    /// <param name="seed">seed based on FleetMember</param>
    /// <returns></returns>
    public Flag GenerateFlag(ulong seed)
    {
        Flag f = new Flag();

        int patternSelection = 0;

        // Seeds 1 to 3 get fixed flags and skip the random path, leaving Random.state untouched.
        switch (seed)
        {
            case 1:
                {
                    f.c[0] = Color.blue;
                    f.c[1] = Color.white;
                    patternSelection = 12;
                }
                goto done;
            case 2:
                {
                    f.c[0] = Color.red;
                    f.c[1] = Color.white * 0.8f;
                    patternSelection = 0;
                }
                goto done;
            case 3:
                {
                    f.c[0] = Color.green;
                    f.c[1] = Color.black;
                    patternSelection = 13;
                }
                goto done;
        }

        // The global Random state is saved and restored after the pattern is picked, so seeding
        // here does not disturb other users of Random.
        Random.State oldState = Random.state;
        Random.InitState((int)seed);

        // Int Random.Range excludes the max, so any index is valid, but the array must not be
        // empty.
        f.c[0] = highSaturationColors[Random.Range(0, highSaturationColors.Length)];

        /// get hue component of primary colour
        Color.RGBToHSV(f.c[0], out float hue, out float _, out float _);

        if (Random.Range(0f, 1f) < secondaryIsComplementChance)
        {
            switch (Random.Range(0, 3))
            {
                /// outputs the complement of the primary colour (opposite hue on the color wheel)
                case 0:
                    // Hue wraps around the wheel: 0.8 + 0.5 = 1.3, which Repeat turns into 0.3.
                    f.c[1] = Color.HSVToRGB(Mathf.Repeat(hue + 0.5f, 1f), 1f, 1f);
                    break;
                /// outputs the 90° counterclockwise of the primary colour
                case 1:
                    f.c[1] = Color.HSVToRGB(Mathf.Repeat(hue + 0.25f, 1f), 1f, 1f);
                    break;
                /// outputs the 90° clockwise of the primary colour
                case 2:
                    f.c[1] = Color.HSVToRGB(Mathf.Repeat(hue - 0.25f, 1f), 1f, 1f);
                    break;
                default:
                    break;
            }
        }
        /// outputs a pastel of the primary colour
        else f.c[1] = Color.HSVToRGB(hue, 0.5f, 1f);

        // r is read as consecutive bands. With the defaults 0.2, 0.1 and 0.1, r of 0.1 gives
        // white, 0.25 black, 0.35 grey, and anything from 0.4 up keeps both colours.
        float r = Random.Range(0f, 1f);

        bool replaceWithWhite = r < whiteChance;
        r -= whiteChance;
        bool replaceWithBlack = r < blackChance && r > 0;
        r -= blackChance;
        bool replaceWithGrey = r < greyChance && r > 0;

        // Picks whether the primary or the secondary colour is replaced.
        int slot = Random.Range(0, 2);

        // The bands do not overlap, because r is negative after subtracting whiteChance whenever
        // white was chosen.
        if (replaceWithWhite)
            f.c[slot] = Color.white;
        if (replaceWithBlack)
            f.c[slot] = Color.black;
        else if (replaceWithGrey)
            f.c[slot] = Color.white * 0.8f;

        // Patterns must not be empty, and the fixed seeds use indices 12 and 13, so at least 14
        // entries are needed.
        patternSelection = Random.Range(0, patterns.Length);

        Random.state = oldState;

        // Fixed and random flags both continue here. Each material is copied so setting colours
        // leaves the shared asset unchanged; Dispose destroys the copies.
        done:

        f.borderMaterial = new Material(borderMaterial);
        f.borderMaterial.SetColor("_PrimaryColor", f.c[0]);
        f.borderMaterial.SetColor("_SecondaryColor", f.c[1]);

        f.blipCoreMaterial = new Material(blipCoreMaterial);
        f.blipCoreMaterial.SetColor("_PrimaryColor", f.c[0]);
        f.blipCoreMaterial.SetColor("_SecondaryColor", f.c[1]);
        f.blipCoreMaterial.SetTexture("_PatternTex", patterns[patternSelection]);

        f.bannerMaterial = new Material(bannerMaterial);
        // Multiplying a Color scales alpha too: red (1,0,0,1) becomes (0.75,0,0,0.75).
        f.bannerMaterial.SetColor("_PrimaryColor", f.c[0] * .75f);
        f.bannerMaterial.SetColor("_SecondaryColor", f.c[1] * .75f);
        f.bannerMaterial.SetTexture("_PatternTex", patterns[patternSelection]);

        return f;
    }

    /// <summary>
    /// An array for storing prepared materials for common flag seeds
    /// </summary>
    public Flag[] generatedFlags = new Flag[0];
}
