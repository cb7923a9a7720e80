/*
 * Asset holding the tire-smoke settings. CreateInstance builds a TireSmokeVfx that keeps a
 * reference to this asset and writes into GlobalEmissionData and SpawnParams while running, so
 * those fields change on the asset itself.
 */
using RenderCore;
using UnityEngine;

[CreateAssetMenu(fileName = "TireSmokeVfxConfig", menuName = "GpuParticles/TireSmoke")]
public class TireSmokeVfxConfig : GpuVfxConfigBase<TireSmokeVfx.SpawnParams,
    TireSmokeVfx.UpdateParams, TireSmokeVfx.RenderParams>
{
    public GlobalSmokeEmissionData GlobalEmissionData;
    
    public bool UsePerlinNoise;

    public float GlobalTimeScale;
    
    public Material Material;
    public Color ColorFrom;
    public Color ColorTo;
    
    public AnimationCurve SizeOverLifetime;

    public int DrawPass;
    public int DepthBufferPass;
    public int ShadowPass;

    public override GpuVfxBase CreateInstance() => new TireSmokeVfx(this);
}
