/*
 * Runs on the camera: before culling it lets Owner prepare the camera, and for each rendered image
 * it builds four successively halved copies of the frame, binds them to the material and
 * composites them over the source. The temporary textures exist only within one OnRenderImage
 * call.
 */
using UnityEngine;

// Post-process execution shell: the passes, buffers and blits of the battle
// look. The cascade is a progressive half-res chain: every level reads the
// PREVIOUS level.
[RequireComponent(typeof(Camera))]
public class Hd2dPostEffect : MonoBehaviour
{
    public Hd2dBattleLook Owner;
    public Material Material;

    private const int DownPass = 0;
    private const int CompositePass = 1;

    /// <summary>
    /// Matched to levels by index, so both arrays need the same length.
    /// </summary>
    private static readonly int[] LevelIds =
    {
        Shader.PropertyToID("_Hd2dL1"),
        Shader.PropertyToID("_Hd2dL2"),
        Shader.PropertyToID("_Hd2dL3"),
        Shader.PropertyToID("_Hd2dL4")
    };

    private readonly RenderTexture[] levels = new RenderTexture[4];
    private Camera cam;

    /// <summary>Owner prepares the camera for rendering on every pre-cull.</summary>
    private void OnPreCull()
    {
        if (cam == null) cam = GetComponent<Camera>();
        if (Owner != null) Owner.PrepareRender(cam);
    }

    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        // Without a material the frame passes through unchanged.
        if (Material == null) { Graphics.Blit(source, destination); return; }

        RenderTexture previous = source;
        int width = source.width, height = source.height;
        for (int i = 0; i < levels.Length; i++)
        {
            // Integer halving clamped at 1, so 1920x1080 gives 960x540, 480x270, 240x135, then
            // 120x67.
            width = Mathf.Max(1, width / 2);
            height = Mathf.Max(1, height / 2);
            levels[i] = RenderTexture.GetTemporary(width, height, 0, source.format);
            levels[i].filterMode = FilterMode.Bilinear;
            levels[i].wrapMode = TextureWrapMode.Clamp;
            Graphics.Blit(previous, levels[i], Material, DownPass);
            previous = levels[i];
        }

        for (int i = 0; i < levels.Length; i++) Material.SetTexture(LevelIds[i], levels[i]);
        Graphics.Blit(source, destination, Material, CompositePass);

        // Released only after the composite blit has read them.
        for (int i = 0; i < levels.Length; i++)
        {
            RenderTexture.ReleaseTemporary(levels[i]);
            levels[i] = null;
        }
    }
}
