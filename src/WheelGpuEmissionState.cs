/*
 * Per-step scratch state handed to OnGpuEmissionStep handlers. Before each step the simulation
 * zeroes ActiveId and CarId and points the three arrays at its persistent buffers. Handlers fill
 * spots, cars and wheels and advance the counters; afterwards ActiveId spots, CarId cars and CarId
 * times four wheels are uploaded. Fill copies the tuning fields from TireEmissionConfig.
 */
using Unity.Collections;
using Unity.Mathematics;

public class WheelGpuEmissionState
{
    public int ActiveId;
    public int CarId;
    
    // custom temperature provider params
    public float4 WheelVelocityClamp;
    public float4 FrontWheelTemperature;
    public float4 RearWheelTemperature;
    public float ContactPointSideOffset;
    public float3 AxesScale;
    public float3 AxesYOffset;
    public float4 FluffyParams;
    public float4 ParticleWeightParams;
    public float4 StuckSpeedParams;

    public NativeArray<EmittingSpot> SpawnData;
    public NativeArray<SmokeCar> CarsData;
    public NativeArray<SmokeWheel> WheelsData;
    public EmittingSpot BaseEmitter;
    public SmokeWheel BaseWheelParams;
    public SmokeCar BaseCarParams;
    public EmissionCountConfig EmissionCountConfig;
    
    public void Fill(TireEmissionConfig config)
    {
        BaseEmitter = config.BaseEmitter;
        // Car defaults are reset here, not read from the config.
        BaseCarParams = default;
        BaseWheelParams = config.BaseWheelParams;
        EmissionCountConfig = config.EmissionCountConfig;

        WheelVelocityClamp = config.WheelVelocityClamp;
        FrontWheelTemperature = config.FrontWheelTemperature;
        RearWheelTemperature = config.RearWheelTemperature;
        ContactPointSideOffset = config.ContactPointSideOffset;
        AxesScale = config.AxesScale;
        AxesYOffset = config.AxesOffset;
        FluffyParams = config.FluffyParams;
        ParticleWeightParams = config.ParticleWeightParams;
        StuckSpeedParams = config.StuckSpeedParams;
    }
}
