/*
 * Serializable per-car smoke data: a velocity vector, a speed and three float4 blocks.
 */
using System;
using Unity.Mathematics;

[Serializable]
public struct SmokeCar 
{
	public float3 carVelocity;
	public float carSpeed;
    public float4 bs0, bs1, bs2;
}
