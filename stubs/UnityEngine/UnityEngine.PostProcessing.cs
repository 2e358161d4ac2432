// Stand-in for the post-processing stack v1 (UnityEngine.PostProcessing): profiles hold model settings (Airmen build without Unity).
namespace UnityEngine.PostProcessing
{
    public abstract class PostProcessingModel
    {
        public bool enabled { get; set; }
    }

    public class VignetteModel : PostProcessingModel
    {
        public struct Settings { public Color color; public float intensity; }
        public Settings settings { get; set; } = new Settings { color = Color.black, intensity = 0.45f };
    }

    public class ColorGradingModel : PostProcessingModel
    {
        public struct BasicSettings { public float postExposure; }
        public struct Settings { public BasicSettings basic; }
        public Settings settings { get; set; }
    }

    public class ScreenSpaceReflectionModel : PostProcessingModel { }

    public class PostProcessingProfile : ScriptableObject
    {
        public VignetteModel vignette = new VignetteModel();
        public ColorGradingModel colorGrading = new ColorGradingModel();
        public ScreenSpaceReflectionModel screenSpaceReflection = new ScreenSpaceReflectionModel();
    }
}
