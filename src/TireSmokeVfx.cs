/*
 * Tire-smoke GPU particle effect built on GpuVfxBase and driven once per frame by its owner. Each
 * frame runs in this order: optional clearing (ResetCounters or ClearSmoke), then SetupSpawnInfo,
 * which binds buffers and calls Spawn, then the public Update, which stores the car and wheel
 * buffers and camera constants before dispatching, and finally Render, RenderDepth or
 * RenderShadow. The config's GlobalEmissionData is shared state: spawn and update each edit it and
 * upload it into their own constant buffer. The update dispatch and the draws take their sizes
 * from indirect arguments that a small setup kernel prepares before each stage.
 */
using System;
using RenderCore;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

// ReSharper disable ArrangeObjectCreationWhenTypeEvident

public class TireSmokeVfx : GpuVfxBase
{
    /// <summary>
    /// This is a reference to the config asset. Every write through _config below changes the asset
    /// itself and is seen by anything else that holds it.
    /// </summary>
    private readonly TireSmokeVfxConfig _config;
    private readonly ParticleKernelProperties _kernels;

    private RenderParams _renderParams;
    private Texture2D _sizeOverLifetime;

    private const int SizeCurveLength = 128;
    private const int GroupSize = 256;
    private const int ProceduralIndicesCount = 6;

    private ComputeBuffer _emitConstants;
    private ComputeBuffer _updateConstants;
    private ComputeBuffer _renderConstants;
    /// <summary>
    /// Caller-owned buffers that the public Update overload stores for the parameterless overload
    /// to bind.
    /// </summary>
    private ComputeBuffer _wheelsData;
    private ComputeBuffer _carsData;

    [Serializable]
    public struct CurlDerivativesParams : IGraphicsBufferData
    {
        public float DefaultPersistence;
        public float PersistencePerLifetime;
    }

    [Serializable]
    public struct PerlinDerivativesParams : IGraphicsBufferData
    {
        public float Frequency;
        public float Persistence;
        public float Lacunarity;
        public int Octaves;
    }

    [Serializable]
    public struct RenderParams : IGraphicsBufferData
    {
        public float Size;
        public float LifetimeInv;
        public float2 PointSmooth;
        public float DepthSize;

        public float DitheringScale;
        /// <summary>
        /// Brings the block to 32 bytes, two 16-byte rows.
        /// </summary>
        public float2 _padding;
    }

    private static class LocalShaderProperties
    {
        public static readonly int MaxParticles = Shader.PropertyToID("MaxParticles");
        public static readonly int Emitters = Shader.PropertyToID("Emitters");
        public static readonly int Cars = Shader.PropertyToID("Cars");
        public static readonly int ClearId = Shader.PropertyToID("ClearId");
        public static readonly int Wheels = Shader.PropertyToID("Wheels");
    }

    [Serializable]
    public struct SpawnParams : IGraphicsBufferData
    {
        public uint Seed;
        public int TotalParticles;
        public uint SpawnOnce;
        public float Lifetime;
    }

    [Serializable]
    public struct UpdateParams : IGraphicsBufferData
    {
        public float Dt;
        public float Speed;
        public float TimeScale;
        public float Time;
        public float DirectionFactor;

        [NonSerialized] public float NoiseFrequency;
        [NonSerialized] public float NoisePersistence;
        [NonSerialized] public float NoiseLacunarity;
        [NonSerialized] public int NoiseOctaves;
        public float4x4 View;
        public float4x4 Projection;
    }

    public TireSmokeVfx(TireSmokeVfxConfig config)
        : base(config.SpawnParams.TotalParticles, config.ByteStride, ProceduralIndicesCount)
    {
        _config = config;

        // Random.Range with ints excludes the upper bound, so seeds fall between 0 and 65535.
        // Spawn draws a new one on every call.
        _config.SpawnParams.Seed = (uint)UnityEngine.Random.Range(0, 65536);

        // This is float division, so a Lifetime of 0 gives infinity rather than throwing. Render
        // recomputes the same value into the config's RenderParams on every draw.
        _renderParams = new RenderParams
        {
            LifetimeInv = 1f / config.SpawnParams.Lifetime
        };
        _kernels = new(null, config.SpawnShader, config.UpdateShader, config.SmokeClearShader, config.IndirectShader);

        _sizeOverLifetime = new Texture2D(SizeCurveLength, 1, TextureFormat.RHalf, false);
        _sizeOverLifetime.Apply();
    }

    public override void Dispose()
    {
        // The constant buffers created lazily by BindConstantData and the size texture are
        // released here; wheel and car buffers belong to the caller.
        base.Dispose();

        PropertyBlock.Clear();
        _emitConstants?.Dispose();
        _updateConstants?.Dispose();
        _renderConstants?.Dispose();
        UnityEngine.Object.Destroy(_sizeOverLifetime);
    }

    /// <summary>
    /// Used instead of ClearSmoke when every car's smoke is dropped at once.
    /// </summary>
    public void ResetCounters()
    {
        ParticleBucket.ResetCounters(in Bucket);
    }

    /// <summary>
    /// spawnOnce is the number of filled emission spots this frame; it sets the emitter count, the
    /// total emit count and the spawn dispatch size.
    /// </summary>
    public void SetupSpawnInfo(CommandBuffer buffer, ComputeBuffer spawnInfo,
        ComputeBuffer carInfo, ComputeBuffer wheelInfo, int spawnOnce)
    {
        // These bindings must come before Spawn, because its dispatch reads them.
        buffer.SetComputeBufferParam(_config.SpawnShader, _kernels.Spawn, LocalShaderProperties.Emitters, spawnInfo);
        buffer.SetComputeBufferParam(_config.SpawnShader, _kernels.Spawn, LocalShaderProperties.Cars, carInfo);
        buffer.SetComputeBufferParam(_config.SpawnShader, _kernels.Spawn, LocalShaderProperties.Wheels, wheelInfo);

        // One count drives three values: the emitter count and the total in the constant block,
        // plus the dispatch size that Spawn reads.
        _config.GlobalEmissionData.gEmittersCount = (uint)spawnOnce;
        _config.GlobalEmissionData.gEmitCountTotal = (uint)spawnOnce;
        _config.SpawnParams.SpawnOnce = (uint)spawnOnce;

        Spawn(buffer);
    }

    public override void Spawn(CommandBuffer buffer)
    {
        base.Spawn(buffer);

        _config.SpawnParams.Seed = (uint)UnityEngine.Random.Range(0, 65536);

        // This uploads GlobalEmissionData, not SpawnParams, into _emitConstants and binds it to
        // the shader's SpawnParams constant buffer.
        BindConstantData(buffer, ref _config.GlobalEmissionData, ref _emitConstants);

        buffer.SetComputeConstantBufferParam(_config.SpawnShader, ShaderProperties.SpawnParams, _emitConstants,
            0, _emitConstants.stride);
        BindSpawnData(buffer, _config.SpawnShader, _kernels.Spawn);

        // Groups of 256, rounded up, with at least one: 300 spots give 2 groups, and 0 spots give
        // 1.
        int groups = math.max(1, (int)math.ceil((float)_config.SpawnParams.SpawnOnce / GroupSize));
        buffer.DispatchCompute(_config.SpawnShader, _kernels.Spawn, groups, 1, 1);
    }

    /// <summary>
    /// Runs one clear pass per car id. Each pass prepares fresh indirect arguments with the
    /// SetupClearCar kernel, sets the id as ClearId, then dispatches over the whole particle
    /// capacity.
    /// </summary>
    public void ClearSmoke(CommandBuffer buffer, NativeArray<uint> cars)
    {
        int kernel = _kernels.ClearCarSmoke;
        var shader = _config.SmokeClearShader;

        for (int i = 0; i < cars.Length; ++i)
        {
            Debug.Log($"Clear smoke for {cars[i]}");
            SetupIndirectArguments(buffer, _kernels.SetupClearCar);

            buffer.SetComputeIntParam(shader, LocalShaderProperties.ClearId, (int)cars[i]);
            BindClearData(buffer, shader, kernel);
            // Groups of 64 rounded up, e.g. 1000 particles give 16 groups, so none is left out.
            buffer.DispatchCompute(shader, kernel, (int)math.ceil(_config.SpawnParams.TotalParticles / 64f), 1, 1);

            UpdateState++;
        }
    }

    /// <summary>
    /// This must run before the parameterless Update is used on its own, because only this overload
    /// sets the car and wheel buffers that it binds. fov reaches xFOVK unchanged.
    /// </summary>
    public void Update(
        CommandBuffer buffer, ComputeBuffer carInfo, ComputeBuffer wheelInfo,
        ref float4x4 viewProjection, float3 cameraPosition, float fov)
    {
        _carsData = carInfo;
        _wheelsData = wheelInfo;

        _config.GlobalEmissionData.gCameraPosition = cameraPosition;
        _config.GlobalEmissionData.xVP = viewProjection;
        _config.GlobalEmissionData.xFOVK = fov;

        // Color converts to Color32 by scaling each channel to a byte, and the four bytes are then
        // read as one uint. Opaque red (255, 0, 0, 255) becomes 0xFF0000FF on little-endian
        // hardware.
        Color32 colorFrom = _config.ColorFrom, colorTo = _config.ColorTo;
        unsafe
        {
            _config.GlobalEmissionData.xDustColorA = *(uint*)&colorFrom;
            _config.GlobalEmissionData.xDustColorB = *(uint*)&colorTo;
        }

        Update(buffer);
    }
    

    /// <summary>
    /// Fills indirect arguments with a single-group dispatch of the given kernel, using the shared
    /// counter storage and indirect buffer. SetupClearCar, SetupIndirectUpdate and
    /// SetupIndirectRender all pass through here.
    /// </summary>
    private void SetupIndirectArguments(CommandBuffer buffer, int indirectKernel)
    {
        var shader = _config.IndirectShader;
    
        buffer.SetComputeBufferParam(shader, indirectKernel, ShaderProperties.CounterStorage, IndirectArgumentsSetup.CounterStorage);
        buffer.SetComputeBufferParam(shader, indirectKernel, ShaderProperties.IndirectBuffer, IndirectArgumentsSetup.IndirectBuffer);
        buffer.SetComputeIntParam(shader, LocalShaderProperties.MaxParticles, IndirectArgumentsSetup.MaxParticles);
        buffer.DispatchCompute(_config.IndirectShader, indirectKernel, 1, 1, 1);
    }
    
    public override void Update(CommandBuffer buffer)
    {
        base.Update(buffer);
        // Update arguments are built before the indirect update dispatch below, and render
        // arguments only after it.
        SetupIndirectArguments(buffer, _kernels.SetupIndirectUpdate);

        // Delta time is capped at 0.035 s before scaling, so 0.1 s with a scale of 2 gives 0.07.
        _config.GlobalEmissionData.gFrameTime = math.min(Time.deltaTime, 0.035f) * _config.GlobalTimeScale;
        // Real time since startup ignores Time.timeScale; only UpdateParams.TimeScale scales it.
        _config.GlobalEmissionData.gTotalTime = Time.realtimeSinceStartup * _config.UpdateParams.TimeScale;

        // The Perlin-noise variant is the kernel index one past Update, so UpdateShader must keep
        // those two kernels adjacent.
        int updateKernel = _config.UsePerlinNoise ? _kernels.Update + 1 : _kernels.Update;

        // This is the same GlobalEmissionData as in Spawn, now carrying this frame's times,
        // uploaded to a separate buffer. If no spawn happened this frame, the emitter counts keep
        // their last values.
        BindConstantData(buffer, ref _config.GlobalEmissionData, ref _updateConstants);
        buffer.SetComputeConstantBufferParam(_config.UpdateShader, ShaderProperties.UpdateParams,
            _updateConstants, 0, _updateConstants.stride);

        BindUpdateData(buffer, _config.UpdateShader, updateKernel);

        buffer.SetComputeBufferParam(_config.UpdateShader, updateKernel, LocalShaderProperties.Cars, _carsData);
        buffer.SetComputeBufferParam(_config.UpdateShader, updateKernel, LocalShaderProperties.Wheels, _wheelsData);

        buffer.DispatchCompute(_config.UpdateShader, updateKernel, Bucket.IndirectArgs, ComputeIndirectOffset);
        
        SetupIndirectArguments(buffer, _kernels.SetupIndirectRender);
        
        UpdateState++;
    }

    /// <summary>
    /// Shadow, main and depth drawing differ only in which material pass index they take from the
    /// config.
    /// </summary>
    public void RenderShadow(CommandBuffer buffer)
    {
        Render(buffer, _config.ShadowPass);
    }

    private void Render(CommandBuffer buffer, int pass, int indirectOffset = RenderIndirectOffset)
    {
        var properties = PropertyBlock;
        var material = _config.Material;

        // Recomputed on every draw so that a changed Lifetime takes effect.
        _config.RenderParams.LifetimeInv = 1f / _config.SpawnParams.Lifetime;
        
        properties.SetBuffer(ShaderProperties.ParticleBuffer, RenderParticles);

        BindConstantData(buffer, ref _config.RenderParams, ref _renderConstants);
        // Set on the material itself rather than on the property block, so it applies to every
        // draw that uses this material.
        material.SetConstantBuffer(ShaderProperties.RenderParams, _renderConstants, 0, _renderConstants.stride);

        // The draw size comes from Bucket.IndirectArgs at indirectOffset, which
        // SetupIndirectRender fills during Update.
        buffer.DrawProceduralIndirect(Matrix4x4.identity, material, pass, MeshTopology.Triangles, Bucket.IndirectArgs, indirectOffset, properties);
    }

    public override void Render(CommandBuffer buffer)
    {
        Render(buffer, _config.DrawPass);
    }

    public void RenderDepth(CommandBuffer buffer)
    {
        Render(buffer, _config.DepthBufferPass);
    }
}
