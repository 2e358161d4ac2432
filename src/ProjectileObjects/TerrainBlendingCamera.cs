/*
 * Renders the camera into two textures created at start, colour into one and depth into the other,
 * sized to the camera's pixels at that moment. Both are published as global shader textures
 * _TerrainTex and _TerrainDepthTex, and the colour texture is also put on a debug material. Both
 * are destroyed with the component.
 */
using UnityEngine;

public class TerrainBlendingCamera : MonoBehaviour
{
    [SerializeField]
    private Camera cam;
    private RenderTexture colorTex;
    private RenderTexture depthTex;

    [SerializeField]
    private Material debugMaterial;
    // Start is called before the first frame update
    void Start()
    {

        colorTex = new RenderTexture(cam.pixelWidth, cam.pixelHeight, 16,RenderTextureFormat.Default);
        depthTex = new RenderTexture(cam.pixelWidth, cam.pixelHeight, 24, RenderTextureFormat.Depth);

        // Colour and depth come from separate textures, so shaders can sample terrain depth on its
        // own.
        cam.SetTargetBuffers(colorTex.colorBuffer, depthTex.depthBuffer);
        Shader.SetGlobalTexture("_TerrainTex", colorTex);
        Shader.SetGlobalTexture("_TerrainDepthTex", depthTex);
        cam.depthTextureMode = DepthTextureMode.Depth;
        debugMaterial.mainTexture = colorTex;
    }
    private void OnDestroy()
    {
        Destroy(colorTex);
        Destroy(depthTex);
    }
}
