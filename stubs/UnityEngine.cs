// Stand-in for Unity's engine (UnityEngine, UnityEngine.Experimental.Rendering): only the members
// that the smoke module, its example and tests call. Nothing runs on a GPU; a ComputeBuffer keeps
// its bytes in memory, and a ComputeShader is made with the kernel names of its asset.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// What the engine's `if (obj)` checks: false for a missing object.
        /// </summary>
        public static implicit operator bool(Object obj) => obj is not null;

        /// <summary>
        /// Frees the object's engine memory in the engine; there is none here.
        /// </summary>
        public static void Destroy(Object obj)
        {
        }
    }

    public class ScriptableObject : Object
    {
    }

    public class Camera : Object
    {
        public int pixelWidth;
        public int pixelHeight;
        public float fieldOfView;
    }

    public class Material : Object
    {
        public Material(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Binds for the GPU in the engine; nothing here reads it back.
        /// </summary>
        public void SetConstantBuffer(int nameID, ComputeBuffer value, int offset, int size)
        {
        }
    }

    public class ComputeShader : Object
    {
        private readonly string[] _kernels;

        /// <summary>
        /// The kernels in the order the shader asset declares them; a kernel's index is its place.
        /// </summary>
        public ComputeShader(string name, params string[] kernels)
        {
            this.name = name;
            _kernels = kernels;
        }

        public int FindKernel(string name)
        {
            int index = Array.IndexOf(_kernels, name);
            if (index < 0)
                throw new ArgumentException($"Kernel '{name}' not found in {this.name}.");
            return index;
        }
    }

    public enum TextureFormat
    {
        RHalf
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
        }

        /// <summary>
        /// Uploads to the GPU in the engine; there is none here.
        /// </summary>
        public void Apply()
        {
        }
    }

    public enum ComputeBufferType
    {
        Structured,
        Raw,
        Constant,
        IndirectArguments
    }

    public enum ComputeBufferMode
    {
        Immutable,
        SubUpdates
    }

    public unsafe class ComputeBuffer : IDisposable
    {
        private NativeArray<byte> _bytes;

        public ComputeBuffer(int count, int stride, ComputeBufferType type,
            ComputeBufferMode usage = ComputeBufferMode.Immutable)
        {
            this.count = count;
            this.stride = stride;
            _bytes = new NativeArray<byte>(count * stride, Allocator.Persistent);
        }

        public int count { get; }
        public int stride { get; }

        public void SetData<T>(NativeArray<T> data) where T : unmanaged
        {
            Write(data, 0, 0, data.Length);
        }

        public void GetData<T>(T[] data) where T : unmanaged
        {
            var source = _bytes.Reinterpret<T>(1);
            for (int i = 0; i < data.Length; ++i)
                data[i] = source[i];
        }

        /// <summary>
        /// Copies count elements of data from sourceIndex to this buffer's element destinationIndex,
        /// counted in T.
        /// </summary>
        internal void Write<T>(NativeArray<T> data, int sourceIndex, int destinationIndex, int count)
            where T : unmanaged
        {
            var target = BeginWrite<T>(destinationIndex, count);
            if (sourceIndex < 0 || sourceIndex + count > data.Length)
                throw new ArgumentException($"{count} elements from {sourceIndex} overrun the data's {data.Length}.");
            UnsafeUtility.MemCpy(target.GetUnsafePtr(), (T*)data.GetUnsafeReadOnlyPtr() + sourceIndex, (long)count * sizeof(T));
        }

        public NativeArray<T> BeginWrite<T>(int computeBufferStartIndex, int count) where T : unmanaged
        {
            if (!_bytes.IsCreated)
                throw new ObjectDisposedException(nameof(ComputeBuffer));
            if (computeBufferStartIndex < 0 || (long)(computeBufferStartIndex + count) * sizeof(T) > _bytes.Length)
                throw new ArgumentException($"{count} elements from {computeBufferStartIndex} overrun the buffer's {_bytes.Length} bytes.");
            return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(
                (T*)_bytes.GetUnsafePtr() + computeBufferStartIndex, count, Allocator.None);
        }

        /// <summary>
        /// BeginWrite hands out the buffer's own bytes, so the data is already in place.
        /// </summary>
        public void EndWrite<T>(int countWritten) where T : unmanaged
        {
        }

        public void Release()
        {
            if (_bytes.IsCreated)
                _bytes.Dispose();
        }

        public void Dispose() => Release();
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> Ids = new();

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id))
                Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    /// <summary>
    /// Advanced by the host's part, as the engine's player loop does.
    /// </summary>
    public static class Time
    {
        public static int frameCount { get; set; }
        public static float deltaTime { get; set; }
        public static float realtimeSinceStartup { get; set; }
    }

    public static class Random
    {
        private static readonly System.Random Source = new();

        /// <summary>
        /// From minInclusive up to, not including, maxExclusive.
        /// </summary>
        public static int Range(int minInclusive, int maxExclusive) => Source.Next(minInclusive, maxExclusive);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color clear => new(0, 0, 0, 0);
    }

    /// <summary>
    /// Four bytes in r, g, b, a order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Color32
    {
        public byte r, g, b, a;

        public static implicit operator Color32(Color c) => new()
        {
            r = ToByte(c.r),
            g = ToByte(c.g),
            b = ToByte(c.b),
            a = ToByte(c.a)
        };

        private static byte ToByte(float channel) => (byte)MathF.Round(Math.Clamp(channel, 0f, 1f) * 255f);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    /// <summary>
    /// mRC is the element in row R, column C.
    /// </summary>
    public struct Matrix4x4
    {
        public float m00, m10, m20, m30;
        public float m01, m11, m21, m31;
        public float m02, m12, m22, m32;
        public float m03, m13, m23, m33;

        public static Matrix4x4 identity => new() { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };

        /// <summary>
        /// Rotates and scales a direction; the translation column is left out.
        /// </summary>
        public Vector3 MultiplyVector(Vector3 v) => new(
            m00 * v.x + m01 * v.y + m02 * v.z,
            m10 * v.x + m11 * v.y + m12 * v.z,
            m20 * v.x + m21 * v.y + m22 * v.z);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct RenderTextureDescriptor
    {
        public int width;
        public int height;
        public bool useDynamicScale;
        public bool enableRandomWrite;

        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, int depthBufferBits, int mipCount)
        {
            this.width = width;
            this.height = height;
            useDynamicScale = false;
            enableRandomWrite = false;
        }
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<int, ComputeBuffer> _buffers = new();

        public void SetBuffer(int nameID, ComputeBuffer value)
        {
            _buffers[nameID] = value;
        }

        /// <summary>
        /// What is bound under nameID now, for reading the record.
        /// </summary>
        public ComputeBuffer GetBuffer(int nameID) => _buffers.GetValueOrDefault(nameID);

        public void Clear()
        {
            _buffers.Clear();
        }
    }

    public class AnimationCurve
    {
    }

    public enum MeshTopology
    {
        Triangles
    }

    public enum LightType
    {
        Directional
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        R8G8B8A8_SRGB,
        R32_SFloat
    }
}
