/*
 * Feeds CPU-side emission data to a TireSmokeVfx and drives it from render-pipeline events. The
 * constructor allocates persistent native arrays with matching SubUpdates compute buffers and
 * subscribes to four static events; Dispose must run to unsubscribe and free them. Each frame,
 * SimulationStep gathers clear requests and emission data from its own static events and copies
 * the filled part of each array to the GPU. It then handles clearing, spawns and updates, and the
 * render callbacks draw the result.
 */
using System;
using System.Runtime.CompilerServices;
using GpuModule;
using RenderCore;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

public class WheelSmokeGpuSimulation
{
    private readonly TireEmissionConfig _emissionConfig;
    private readonly bool _renderShadows;
    
    private readonly ComputeBuffer _emissionInfo;
    private readonly ComputeBuffer _wheelInfo;
    private readonly ComputeBuffer _carInfo;
    
    private readonly TireSmokeVfx _vfx;

    private NativeArray<SmokeCar> _rawCarInfo;
    private NativeArray<SmokeWheel> _rawWheelInfo;
    private NativeArray<EmittingSpot> _rawSpawnData;
    private readonly WheelGpuEmissionState _emissionState;
    private int _lastActiveCars;
    
    /// <summary>
    /// Handlers add car ids to the set, which lives only for the current step.
    /// </summary>
    public static event Action<CarSmokeClearState> CollectGpuClearRequests;
    public static event Action<WheelGpuEmissionState> OnGpuEmissionStep;

    public WheelSmokeGpuSimulation(ref ParticleRenderPass.SimulationParams simulationParams)
    {
        _vfx = (TireSmokeVfx)simulationParams.VfxConfig.CreateInstance();
        _emissionState = new WheelGpuEmissionState();
        _emissionConfig = simulationParams.EmissionConfig;
        int maxWheels = simulationParams.MaxEmissiveWheels;
        _renderShadows = simulationParams.RenderShadow;

        // Four wheels per car, rounded down, so 30 wheels give 7 cars.
        _rawCarInfo = new NativeArray<SmokeCar>(maxWheels >> 2, Allocator.Persistent);
        _rawWheelInfo = new NativeArray<SmokeWheel>(maxWheels, Allocator.Persistent);
        _rawSpawnData = new NativeArray<EmittingSpot>(simulationParams.EmissionCapacity, Allocator.Persistent);

        int stride = UnsafeUtility.SizeOf<EmittingSpot>();
        // SubUpdates mode is required for the BeginWrite and EndWrite calls in
        // PopulateDynamicGpuBuffer.
        _emissionInfo = new ComputeBuffer(simulationParams.EmissionCapacity, stride,
            ComputeBufferType.Structured, ComputeBufferMode.SubUpdates);

        stride = UnsafeUtility.SizeOf<SmokeWheel>();
        _wheelInfo = new ComputeBuffer(maxWheels, stride, ComputeBufferType.Structured, ComputeBufferMode.SubUpdates);

        stride = UnsafeUtility.SizeOf<SmokeCar>();
        _carInfo = new ComputeBuffer(maxWheels >> 2, stride, ComputeBufferType.Structured, ComputeBufferMode.SubUpdates);

        _emissionState.Fill(_emissionConfig);
        _lastActiveCars = 0;

        // These static events keep this object alive, and keep calling it, until Dispose removes
        // the handlers.
        ParticleSimulationPass.OnSimulate += SimulationStep;
        ParticleRenderPass.OnParticleRendering += RenderParticles;
        ParticleRenderPass.OnDepthMapRebuild += RenderDepthMap;
        CustomShadowPass.OnShadowAtlasRendering += RenderShadows;
    }

    public void Dispose()
    {
        ParticleSimulationPass.OnSimulate -= SimulationStep;
        ParticleRenderPass.OnParticleRendering -= RenderParticles;
        ParticleRenderPass.OnDepthMapRebuild -= RenderDepthMap;
        CustomShadowPass.OnShadowAtlasRendering -= RenderShadows;

        _vfx.Dispose();

        _emissionInfo?.Dispose();
        _wheelInfo?.Dispose();
        _carInfo?.Dispose();
        if (_rawCarInfo.IsCreated) _rawCarInfo.Dispose();
        if (_rawWheelInfo.IsCreated) _rawWheelInfo.Dispose();
        if (_rawSpawnData.IsCreated) _rawSpawnData.Dispose();
    }

    /// <summary>
    /// Returns the world direction of the local +Z axis of the first directional light, or zero
    /// when there is none.
    /// </summary>
    private static float3 FetchDirectionalLight(NativeArray<VisibleLight> lights)
    {
        for (int i = 0; i < lights.Length; ++i)
        {
            if (lights[i].lightType == LightType.Directional)
            {
                return lights[i].localToWorldMatrix.MultiplyVector(new Vector3(0f, 0f, 1f));
            }
        }

        return float3.zero;
    }

    /// <summary>
    /// Records an upload of the whole array through the command buffer.
    /// </summary>
    private static void PopulateGpuBuffer<T>(CommandBuffer buffer, NativeArray<T> data, ComputeBuffer target)
        where T : unmanaged
    {
        int structLen = UnsafeUtility.SizeOf<T>();
        var convertedData = data.Reinterpret<byte>(structLen);

        buffer.SetComputeBufferData(target, convertedData, 0, 0, structLen * data.Length);
    }

    /// <summary>
    /// Maps the byte range the whole array spans but copies only count elements, so count must not
    /// exceed data.Length. For example, 64 spots of 48 bytes with a count of 5 map 3072 bytes and
    /// copy 240. The write is direct and is not recorded in the command buffer.
    /// </summary>
    private static unsafe void PopulateDynamicGpuBuffer<T>(NativeArray<T> data, ComputeBuffer target, int count)
        where T : unmanaged
    {
        int structLen = UnsafeUtility.SizeOf<T>();
        var convertedData = data.Reinterpret<byte>(structLen);

        UnsafeUtility.MemCpy(target.BeginWrite<byte>(0, convertedData.Length).GetUnsafePtr(),
            convertedData.GetUnsafeReadOnlyPtr(), structLen * count);
        target.EndWrite<byte>(convertedData.Length);
    }

    private int m_lastSimulationFrame = -1;
    
    private unsafe void SimulationStep(IntPtr ptr)
    {
        // If OnSimulate fires more than once in a frame, only the first call runs.
        if (Time.frameCount == m_lastSimulationFrame)
            return;

        m_lastSimulationFrame = Time.frameCount;
        
        // ptr is the address of a CustomPassContext, which is read in place.
        ref var context = ref UnsafeUtility.AsRef<CustomPassContext>((void*)ptr);
        var buffer = context.cmd;
        // This returns after the frame stamp is set, so a frame without a camera is not retried.
        if (!context.hdCamera.camera) return;

        // The counters restart at zero, and handlers append from there.
        _emissionState.CarId = 0;
        _emissionState.ActiveId = 0;

        _emissionState.SpawnData = _rawSpawnData;
        _emissionState.CarsData = _rawCarInfo;
        _emissionState.WheelsData = _rawWheelInfo;

        // Capacity matches the car-array size; the Temp set is disposed below.
        var clearRequests = new NativeHashSet<uint>(_rawCarInfo.Length, Allocator.Temp);
        var clearState = new CarSmokeClearState(clearRequests);

        // Collect smoke clear requests
        CollectGpuClearRequests?.Invoke(clearState);

        // 1) get emission data
        OnGpuEmissionStep?.Invoke(_emissionState);

        // 2) populate particles data
        // emission spots
        PopulateDynamicGpuBuffer(_rawSpawnData, _emissionInfo, _emissionState.ActiveId);
        // cars
        PopulateDynamicGpuBuffer(_rawCarInfo, _carInfo, _emissionState.CarId);
        // wheels
        PopulateDynamicGpuBuffer(_rawWheelInfo, _wheelInfo, _emissionState.CarId << 2);

        // 3) handle smoke clear
        if (_lastActiveCars > 0 && _emissionState.CarId == 0)
        {
            // The car count went from some to none since the last step, so all smoke is dropped
            // and any clear requests are skipped.
            _vfx.ResetCounters();
        }
        else if (!clearState.Requests.IsEmpty)
        {
            // The all-cars check compares the number of distinct requested ids with CarId, not the
            // ids themselves.
            var smokeClearCars = clearRequests.ToNativeArray(Allocator.Temp);
            // special case when all cars are requested
            if (smokeClearCars.Length == _emissionState.CarId)
                _vfx.ResetCounters();
            else
                _vfx.ClearSmoke(buffer, smokeClearCars);

            smokeClearCars.Dispose();
        }

        // Kept for the next step's some-to-none check.
        _lastActiveCars = _emissionState.CarId;
        clearRequests.Dispose();


        // 4) spawn
        if (_emissionState.ActiveId > 0)
        {
            // Spawns only when handlers filled at least one spot.
            _vfx.SetupSpawnInfo(buffer, _emissionInfo, _carInfo, _wheelInfo, _emissionState.ActiveId);
        }

        // camera constants
        var viewProjection = (float4x4)context.hdCamera.mainViewConstants.viewProjMatrix;
        // The camera's field of view is in degrees; the shaders get radians.
        var fov = math.radians(context.hdCamera.camera.fieldOfView);
        var position = (float3)context.hdCamera.mainViewConstants.worldSpaceCameraPos;

        // 5) update
        _vfx.Update(buffer, _carInfo, _wheelInfo, ref viewProjection, position, fov);
    }

    private unsafe void RenderParticles(IntPtr ptr)
    {
        ref var context = ref UnsafeUtility.AsRef<CustomPassContext>((void*)ptr);
        // The render callbacks only draw; SimulationStep has already prepared every buffer.
        _vfx.Render(context.cmd);
    }

    private unsafe void RenderDepthMap(IntPtr ptr)
    {
        ref var context = ref UnsafeUtility.AsRef<CustomPassContext>((void*)ptr);
        _vfx.RenderDepth(context.cmd);
    }

    /// <summary>
    /// Draws the smoke's shadow pass into the shadow atlas when RenderShadow is set.
    /// </summary>
    private void RenderShadows(CommandBuffer buffer)
    {
        if (_renderShadows)
            _vfx.RenderShadow(buffer);
    }
}
