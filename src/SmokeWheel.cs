/*
 * Holds per-wheel smoke data: the NonSerialized fields carry runtime geometry and motion, such as
 * position, direction, axis and velocity, and the serialized fields are tunable emission settings.
 * The fields come in float3-plus-float groups, so each group takes sixteen bytes.
 */
using System;
using Unity.Mathematics;

[Serializable]
public struct SmokeWheel
{
    [NonSerialized] public float3 pos;
    [NonSerialized] public float radius;
    [NonSerialized] public float3 dir;
    [NonSerialized] public float width;
    [NonSerialized] public float3 up;
    [NonSerialized] public float angularSpeed;

    [NonSerialized] public float3 outside;
    [NonSerialized] public float steered;
    [NonSerialized] public float3 velocity;
    [NonSerialized] public float isRear;

    [NonSerialized] public float3 axisCenter;
    [NonSerialized] public float axisRadius;

	public uint smokeColor;
	public float stuckOffset;
	public float flyoffStart;
	public float flyoffEnd;
	public float flyoffDelay;
	public float stuckMaxSpeed;
	public float blockStart;
	public float blockEnd;
	public float emitSizeA;
	public float emitSizeB;
	/// <summary>
	/// Brings the ten settings fields (40 bytes) up to 48, a multiple of sixteen.
	/// </summary>
	[NonSerialized] public float2 padding;
}
