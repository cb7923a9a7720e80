/*
 * Serializable emission-count settings (two float2 ranges, a maximum distance and two curves) that
 * Fill copies whole into WheelGpuEmissionState.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

[Serializable]
public struct EmissionCountConfig
{
    public float2 TemperatureEmissionVariation;
    public float2 ParticlesPerDistanceVariation;
    public float MaxEmissionDistance;
    public AnimationCurve TemperatureEmissionRate;
    public AnimationCurve TemperatureTransparentFactor;
}
