/*
 * Describes one GPU emission spot. Its field order and size set the stride of the structured
 * buffer, and only thickness survives Unity serialization.
 */
using System;
using Unity.Mathematics;

[Serializable]
public struct EmittingSpot
{
    [NonSerialized] public float3 contactPoint;

    [NonSerialized] public uint wheelID;

    [NonSerialized] public float randomSeed;

    public float thickness;

    [NonSerialized] public float dustMix;
    [NonSerialized] public float splashMix;

    [NonSerialized] public float groundY;

    /// <summary>
    /// Brings the struct to 48 bytes, a multiple of 16.
    /// </summary>
    private float3 _padding;
}
