// Scene "deathmatch", continued: the world map's factions, weather and hazards (WorldScene.cs calls LW.Factions).
using System.Linq;
using UnityEngine;

static partial class Scenes
{
    internal static partial class LW
    {
        // The factions' flags (GMData.flagGenerator): a clan's colours paint its ships' blips, map markers and banners.
        public static void Factions(GMData gm)
        {
            var flags = ScriptableObject.CreateInstance<FlagGenerator>();
            Set(flags, "highSaturationColors", new[] { Color.red, Color.blue, Color.green, Color.yellow, new Color(0, 1, 1), new Color(1, 0, 1) });
            Set(flags, "patterns", Enumerable.Range(0, 14).Select(i => new Texture2D(16, 16)).ToArray()); // the three factions use patterns 12, 0 and 13
            foreach (var m in new[] { "borderMaterial", "blipCoreMaterial", "bannerMaterial" }) Set(flags, m, new Material(Shader.Find("Standard")) { name = m });
            Set(gm, "flagGenerator", flags);
        }
    }
}
