/*
 * Serialized asset of tire smoke emission settings, created from the GpuParticles/TireEmission
 * menu; the inspector limits ContactPointSideOffset to 0–0.3, and the other vector and nested
 * fields are stored as set.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

[CreateAssetMenu(fileName = "TireEmissionConfig", menuName = "GpuParticles/TireEmission")]
public class TireEmissionConfig : ScriptableObject
{
    public float4 WheelVelocityClamp;
    
    public float4 WheelTemperature;
    public float4 FrontWheelTemperature;
    public float4 RearWheelTemperature;
    

    [Range(0, 0.3f)]
    public float ContactPointSideOffset;

    public float3 AxesScale;
    public float3 AxesOffset;

    public float4 FluffyParams;
    public float4 ParticleWeightParams;
    public float4 StuckSpeedParams;
    
    public EmittingSpot BaseEmitter;
    public SmokeWheel BaseWheelParams;
    public EmissionCountConfig EmissionCountConfig;
}
