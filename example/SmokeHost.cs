/*
 * Builds the smoke effect's two config assets and its three custom passes, sets the passes up once
 * in the constructor, then drives them one frame at a time. Each frame advances the static Time
 * clock by a fixed 1/60 s and runs the simulation, shadow and render passes in that order. All
 * three record into one fresh command buffer, which RunFrame returns. Cleanup tears the passes
 * down so they can be set up again.
 */
using GpuModule;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// The host's part, as Unity and HDRP play it in the game: makes the two assets and the passes,
/// advances Time and runs the passes frame by frame on one command buffer.
/// </summary>
public sealed class SmokeHost
{
    public readonly TireSmokeVfxConfig VfxConfig = CreateVfxConfig();
    public readonly ParticleSimulationPass Simulation = new();
    public readonly ParticleRenderPass Render;
    public readonly CustomShadowPass Shadow = new();
    public readonly HDCamera Camera = new()
    {
        camera = new Camera { name = "MainCamera", pixelWidth = 1920, pixelHeight = 1080, fieldOfView = 60f },
        actualWidth = 1920,
        actualHeight = 1080,
        mainViewConstants = new HDCamera.ViewConstants
        {
            viewProjMatrix = Matrix4x4.identity,
            worldSpaceCameraPos = new Vector3(0f, 2f, -10f)
        }
    };
    public readonly RTHandle CameraColor = new() { name = "CameraColor" };
    public readonly RTHandle CameraDepth = new() { name = "CameraDepth" };

    public SmokeHost()
    {
        // Assigned here rather than as a field initializer because it reads the instance field
        // VfxConfig, which an initializer cannot do.
        Render = new ParticleRenderPass
        {
            SmokeRenderer = new Material("SmokeRenderer"),
            DepthBlit = new Material("DepthBlit"),
            Blit = new Material("Blit"),
            OnePassBlur = new ComputeShader("OnePassBlur", "BlurMS"),
            Downsample = 3,
            SimulationData = new ParticleRenderPass.SimulationParams
            {
                VfxConfig = VfxConfig,
                EmissionConfig = CreateEmissionConfig(),
                EmissionCapacity = 64,
                MaxEmissiveWheels = 16,
                RenderShadow = true
            },
            Run = true
        };

        // The volume sets its passes up when it is enabled, before the first frame.
        var setup = new CommandBuffer();
        // SetupPass runs each pass's Setup only once, so the SetupPass inside every later
        // ExecutePass does nothing until CleanupPass is called.
        Simulation.SetupPass(default, setup);
        Render.SetupPass(default, setup);
        Shadow.SetupPass(default, setup);
    }

    /// <summary>
    /// A kernel's index is its place in the name list, so UpdatePerlin is kernel 1 of the update
    /// shader; FindKernel throws for a name that is not listed.
    /// </summary>
    public static TireSmokeVfxConfig CreateVfxConfig() => new()
    {
        name = "TireSmokeVfxConfig",
        SpawnShader = new ComputeShader("TireSmokeSpawn", "Spawn"),
        UpdateShader = new ComputeShader("TireSmokeUpdate", "Update", "UpdatePerlin"),
        SmokeClearShader = new ComputeShader("TireSmokeClear", "ClearCarSmoke"),
        IndirectShader = new ComputeShader("ParticleIndirectSetup", "SetupUpdate", "SetupRender", "SetupClearCar"),
        Material = new Material("TireSmoke"),
        ByteStride = 64,
        SpawnParams = new TireSmokeVfx.SpawnParams { TotalParticles = 1000, Lifetime = 4f },
        UpdateParams = new TireSmokeVfx.UpdateParams { TimeScale = 1f },
        GlobalTimeScale = 1f,
        ColorFrom = new Color(0.85f, 0.85f, 0.85f, 1f),
        ColorTo = new Color(0.4f, 0.35f, 0.3f, 1f),
        DrawPass = 0,
        DepthBufferPass = 1,
        ShadowPass = 2
    };

    public static TireEmissionConfig CreateEmissionConfig() => new()
    {
        name = "TireEmissionConfig",
        WheelVelocityClamp = new float4(0f, 40f, 0f, 1f),
        FrontWheelTemperature = new float4(20f, 120f, 0f, 0f),
        RearWheelTemperature = new float4(20f, 180f, 0f, 0f),
        ContactPointSideOffset = 0.1f,
        AxesScale = new float3(1f, 1f, 1f),
        BaseEmitter = new EmittingSpot { thickness = 0.3f },
        BaseWheelParams = new SmokeWheel { smokeColor = 0xFFD0D0D0, emitSizeA = 0.4f, emitSizeB = 1.2f }
    };

    /// <summary>
    /// Advances Time by one frame and gives the frame's context, with a new command buffer.
    /// </summary>
    public CustomPassContext BeginFrame()
    {
        // Time is static, so every host shares it. frameCount reaches 1 on the first frame, and
        // realtimeSinceStartup grows by about 0.0167 s per frame, so it is near 1.0 after 60
        // frames.
        Time.frameCount++;
        Time.deltaTime = 1f / 60f;
        Time.realtimeSinceStartup += Time.deltaTime;
        return new CustomPassContext
        {
            cmd = new CommandBuffer(),
            hdCamera = Camera,
            cameraColorBuffer = CameraColor,
            cameraDepthBuffer = CameraDepth
        };
    }

    /// <summary>
    /// One frame: the simulation first, then the shadow atlas, then the smoke over the camera.
    /// </summary>
    public CommandBuffer RunFrame()
    {
        var ctx = BeginFrame();
        // All three passes record into the same ctx.cmd, and the shadow pass also hands that
        // buffer to OnShadowAtlasRendering subscribers.
        Simulation.ExecutePass(ctx);
        Shadow.ExecutePass(ctx);
        Render.ExecutePass(ctx);
        return ctx.cmd;
    }

    public void Cleanup()
    {
        // CleanupPass returns early for a pass that is not set up, so a second call to Cleanup
        // does nothing.
        Simulation.CleanupPass();
        Render.CleanupPass();
        Shadow.CleanupPass();
    }
}
