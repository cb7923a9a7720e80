/*
 * Composites GPU-simulated smoke into the camera image as an HDRP custom pass. Each frame Execute
 * allocates three temporary targets and lets OnDepthMapRebuild subscribers draw into a downsampled
 * R32 float mask. It then blits depth into a half-resolution target, where OnParticleRendering
 * subscribers draw the particles. SmokeRenderer draws from that target's color and depth into a
 * second half-resolution target, Blit puts the result on the camera color and depth buffers, and
 * all three targets are released. Setup creates the simulation from SimulationData and Cleanup
 * disposes it.
 */
using System;
using System.Runtime.CompilerServices;
using GpuModule;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

public class ParticleRenderPass : CustomPass
{
    public static class ShaderProperties
    {
        public static readonly int WheelSmokeTempId = Shader.PropertyToID(nameof(WheelSmokeTempId));
        public static readonly int WheelSmokeAlternativeId = Shader.PropertyToID(nameof(WheelSmokeAlternativeId));
        public static readonly int WheelSmokeMask = Shader.PropertyToID(nameof(WheelSmokeMask));

        public static readonly int SmokeDepth0Id = Shader.PropertyToID(nameof(SmokeDepth0Id));
        public static readonly int SmokeDepth1Id = Shader.PropertyToID(nameof(SmokeDepth1Id));

        public static readonly int MainTex = Shader.PropertyToID(nameof(MainTex));
        public static readonly int InputBuf = Shader.PropertyToID(nameof(InputBuf));
        public static readonly int Result = Shader.PropertyToID(nameof(Result));

        public const string BlurMs = "BlurMS";

        public static readonly int BlurredSmokeDepthTexture = Shader.PropertyToID(nameof(BlurredSmokeDepthTexture));

        public static readonly int SmokeDepthTexture = Shader.PropertyToID(nameof(SmokeDepthTexture));
    }

    /// <summary>
    /// Thread-group edge of the blur kernel; Blur divides the texture size by it to get dispatch
    /// counts.
    /// </summary>
    const int BlurGroupSize = 8;

    /// <summary>
    /// The smoke color and depth targets use half the camera's pixel width and height.
    /// </summary>
    const int ShadingRateDownsample = 2;

    /// <summary>
    /// Subscribers receive the address of Execute's CustomPassContext parameter, which is valid
    /// only during the synchronous invocation and must not be stored.
    /// </summary>
    public static event Action<IntPtr> OnParticleRendering;
    public static event Action<IntPtr> OnDepthMapRebuild;

    public Material SmokeRenderer;
    public Material DepthBlit;
    public Material Blit;
    public ComputeShader OnePassBlur;
    
    [Range(0, 10)]
    public int Downsample;
    
    [Range(0, 10)]
    public int BlurSteps;

    [Serializable]
    public struct SimulationParams
    {
        public TireSmokeVfxConfig VfxConfig;
        public TireEmissionConfig EmissionConfig;
        public int EmissionCapacity;
        public int MaxEmissiveWheels;
        public bool RenderShadow;
    }

    public SimulationParams SimulationData;
    public bool Run;

    /// <summary>
    /// Maps 0 to 1, raises odd values by one and keeps even ones: 0→1, 1→2, 2→2, 3→4, so the mask
    /// divisor is 1 or even.
    /// </summary>
    private int ActiveDownsample
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => Downsample == 0 || (Downsample & 1) == 1
            ? Downsample + 1
            : Downsample;
    }
    
    private int _blurKernel;
    private WheelSmokeGpuSimulation _simulation;

    protected override void Setup(ScriptableRenderContext renderContext, CommandBuffer cmd)
    {
        base.Setup(renderContext, cmd);

        _blurKernel = OnePassBlur.FindKernel(ShaderProperties.BlurMs);
        _simulation = new WheelSmokeGpuSimulation(ref SimulationData);
    }

    protected override void Cleanup()
    {
        base.Cleanup();

        _simulation?.Dispose();
    }

    protected override unsafe void Execute(CustomPassContext ctx)
    {
        base.Execute(ctx);

        // Both checks return before any temporary target is allocated, so these paths leave
        // nothing to release.
        if (!Run)
            return;
        
        if (!ctx.hdCamera.camera)
            return;

        var downsample = ActiveDownsample;
        var resolution = new int2(ctx.hdCamera.camera.pixelWidth, ctx.hdCamera.camera.pixelHeight);

        // A 1920×1080 camera gives two 960×540 targets, each with a 24-bit depth buffer that
        // SmokeRenderer later samples through the depth sub-element.
        var rtDescriptor = new RenderTextureDescriptor(resolution.x / ShadingRateDownsample, resolution.y / ShadingRateDownsample,
            GraphicsFormat.R8G8B8A8_SRGB, 24, 0)
        {
            useDynamicScale = true,
            enableRandomWrite = true
        };
        rtDescriptor.enableRandomWrite = true;
        
        ctx.cmd.GetTemporaryRT(ShaderProperties.WheelSmokeTempId, rtDescriptor);
        ctx.cmd.GetTemporaryRT(ShaderProperties.WheelSmokeAlternativeId, rtDescriptor);
        
        // Address of the by-value ctx parameter; both events receive this same pointer.
        var pCtx = (nint)UnsafeUtility.AddressOf(ref ctx);
        
        // The mask size follows ActiveDownsample: Downsample 3 gives divisor 4, so 1920×1080
        // becomes 480×270.
        var depthReconstructionDescriptor = new RenderTextureDescriptor(resolution.x / downsample, resolution.y / downsample,
             GraphicsFormat.R32_SFloat, 0, 0)
        {
            enableRandomWrite = false
        };

        ctx.cmd.GetTemporaryRT(ShaderProperties.WheelSmokeMask, depthReconstructionDescriptor);
        ctx.cmd.SetViewport(new Rect(0, 0, depthReconstructionDescriptor.width, depthReconstructionDescriptor.height));
        ctx.cmd.SetRenderTarget(ShaderProperties.WheelSmokeMask);
        // Cleared to zero color and depth each frame before subscribers draw the mask again.
        ctx.cmd.ClearRenderTarget(true, true, Color.clear);
        {
            OnDepthMapRebuild?.Invoke(pCtx);
        }
        
        var finalResolution = new int2(ctx.hdCamera.actualWidth, ctx.hdCamera.actualHeight);
        ctx.cmd.SetViewport(new Rect(0, 0, finalResolution.x, finalResolution.y));
        ctx.cmd.SetRenderTarget(ShaderProperties.WheelSmokeTempId);
        ctx.cmd.ClearRenderTarget(true, true, Color.clear);

        {
            // Half the actual camera size, matching the half-resolution smoke target for the depth
            // blit and the particle draws that follow.
            ctx.cmd.SetViewport(new Rect(0, 0, ctx.hdCamera.actualWidth * 0.5f, ctx.hdCamera.actualHeight * 0.5f));
            
            // Draws a single procedural triangle of 3 vertices with DepthBlit into the smoke
            // target.
            ctx.cmd.DrawProcedural(Matrix4x4.identity, DepthBlit, 0, MeshTopology.Triangles, 3, 1);
            // The mask is made global only after the depth blit, so the particle draws invoked
            // next can sample it.
            ctx.cmd.SetGlobalTexture(ShaderProperties.WheelSmokeMask, ShaderProperties.WheelSmokeMask);
            
            OnParticleRendering?.Invoke(pCtx);
        }
        
        ctx.cmd.SetRenderTarget(ShaderProperties.WheelSmokeAlternativeId);
        ctx.cmd.ClearRenderTarget(clearDepth: false, clearColor: true, Color.clear);
        
        // MainTex and SmokeDepthTexture both point at the temp target, its color and depth
        // respectively, for SmokeRenderer's full-screen pass.
        ctx.cmd.SetGlobalTexture(ShaderProperties.MainTex, ShaderProperties.WheelSmokeTempId);
        ctx.cmd.SetGlobalTexture(ShaderProperties.SmokeDepthTexture, ShaderProperties.WheelSmokeTempId, RenderTextureSubElement.Depth);
        CoreUtils.DrawFullScreen(ctx.cmd, SmokeRenderer);
        
        // Switches back to the camera buffers at full actual size, with MainTex rebound to the
        // composited alternative target for Blit.
        ctx.cmd.SetRenderTarget(ctx.cameraColorBuffer, ctx.cameraDepthBuffer);
        ctx.cmd.SetGlobalTexture(ShaderProperties.MainTex, ShaderProperties.WheelSmokeAlternativeId);
        ctx.cmd.SetViewport(new Rect(0, 0, finalResolution.x, finalResolution.y));
        CoreUtils.DrawFullScreen(ctx.cmd, Blit);
        
        ctx.cmd.ReleaseTemporaryRT(ShaderProperties.WheelSmokeMask);
        ctx.cmd.ReleaseTemporaryRT(ShaderProperties.WheelSmokeAlternativeId);
        ctx.cmd.ReleaseTemporaryRT(ShaderProperties.WheelSmokeTempId);
    }

    /// <summary>
    /// Ping-pongs between two textures: each step reads source, writes destination, then swaps
    /// them, so the returned source holds the latest result. With steps 2 it goes A→B, then B→A,
    /// and returns (A, B); with steps 0 the inputs come back unchanged.
    /// </summary>
    private (int source, int destination) Blur(ref CustomPassContext ctx, ComputeShader core, int source, int destination, float2 size, int steps)
    {
        for (var i = 0; i < steps; i++)
        {
            ctx.cmd.SetComputeTextureParam(core, _blurKernel, ShaderProperties.InputBuf, source);
            ctx.cmd.SetComputeTextureParam(core, _blurKernel, ShaderProperties.Result, destination);
            
            // A 100×60 size gives 13×8 groups, rounding up so edge pixels are covered.
            var groups = (int2) math.ceil(size / BlurGroupSize);
            ctx.cmd.DispatchCompute(core, _blurKernel, groups.x, groups.y, 1);
            
            (source, destination) = (destination, source);
        }

        return (source, destination);
    }
}
