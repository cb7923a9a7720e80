/*
 * Constant block that TireSmokeVfx uploads for both its spawn and update kernels. Counts, frame
 * time, camera and colours are rewritten from code each frame; the other fields keep whatever the
 * config asset holds.
 */
using System;
using RenderCore;
using Unity.Mathematics;

[Serializable]
public struct GlobalSmokeEmissionData : IGraphicsBufferData
{
    public uint gEmittersCount;
    public uint gEmitCountTotal;
    public uint gMaxEmitCountPerGroup;
    public float gEmitterRandomness;
    public float gFrameTime;
    public float3 gCameraPosition;
    public float3 gOriginOffset;
    public float gTotalTime;

    public float xFOVK;
    public float3 xCameraDir;

    public float2 gMapPointA, gMapPointB;

    public float4x4 xVP;
    public float4x4 xVPInv;

    /// <summary>
    /// TireSmokeVfx.Update packs this from Color32 bytes, with red in the lowest byte on
    /// little-endian hardware.
    /// </summary>
    public uint xDustColorA;
    public uint xDustColorB;

    public float gRainIntensity;
    public float gDensityReductionMult;
    public float2 extWindVel;
    public float extWindSpeed;
    public float extWindWave;

    public uint4 checkCarsIDs;
}
