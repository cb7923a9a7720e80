// Stand-in for Unity.Mathematics: a small working replacement with only the types, calls and
// conversions that the smoke module, its example and tests use. Fields are plain and sequential,
// so the GPU structs built from them keep their byte sizes.
using System;
using UnityEngine;

namespace Unity.Mathematics
{
    public struct float2
    {
        public float x, y;

        public float2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static float2 operator /(float2 lhs, float rhs) => new(lhs.x / rhs, lhs.y / rhs);

        public static explicit operator int2(float2 v) => new((int)v.x, (int)v.y);
    }

    public struct float3
    {
        public float x, y, z;

        public static readonly float3 zero = default;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static implicit operator float3(Vector3 v) => new(v.x, v.y, v.z);
    }

    public struct float4
    {
        public float x, y, z, w;

        public float4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
    }

    public struct int2
    {
        public int x, y;

        public int2(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct uint4
    {
        public uint x, y, z, w;
    }

    /// <summary>
    /// Column-major: c0..c3 are the matrix's columns.
    /// </summary>
    public struct float4x4
    {
        public float4 c0, c1, c2, c3;

        public static implicit operator float4x4(Matrix4x4 m) => new()
        {
            c0 = new float4(m.m00, m.m10, m.m20, m.m30),
            c1 = new float4(m.m01, m.m11, m.m21, m.m31),
            c2 = new float4(m.m02, m.m12, m.m22, m.m32),
            c3 = new float4(m.m03, m.m13, m.m23, m.m33)
        };
    }

    public static class math
    {
        public static float radians(float degrees) => degrees * (MathF.PI / 180f);

        public static float min(float x, float y) => MathF.Min(x, y);

        public static int max(int x, int y) => Math.Max(x, y);

        public static float ceil(float x) => MathF.Ceiling(x);

        public static float2 ceil(float2 x) => new(MathF.Ceiling(x.x), MathF.Ceiling(x.y));
    }
}
