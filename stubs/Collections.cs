// Stand-in for Unity.Collections: a small working replacement over unmanaged memory, with only the
// members that the smoke module, its example and tests call.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MemoryAccess = System.Runtime.CompilerServices.Unsafe;

namespace Unity.Collections
{
    public enum Allocator
    {
        None,
        Temp,
        Persistent
    }

    /// <summary>
    /// Temp and Persistent allocate zeroed memory that Dispose frees; None wraps memory it does not own.
    /// </summary>
    public unsafe struct NativeArray<T> : IDisposable where T : unmanaged
    {
        internal void* Buffer;
        internal int Count;
        internal Allocator Label;

        /// <summary>
        /// Temp memory here lasts until Dispose, unlike Unity, which reclaims Temp allocations at
        /// the end of the frame.
        /// </summary>
        public NativeArray(int length, Allocator allocator)
        {
            Buffer = NativeMemory.AllocZeroed((nuint)length, (nuint)sizeof(T));
            Count = length;
            Label = allocator;
        }

        public int Length => Count;

        public bool IsCreated => Buffer != null;

        public T this[int index]
        {
            // The index is always checked here, while Unity checks it only when collection safety
            // checks are enabled.
            get => ((T*)Buffer)[CheckIndex(index)];
            set => ((T*)Buffer)[CheckIndex(index)] = value;
        }

        private int CheckIndex(int index)
        {
            if ((uint)index >= (uint)Count)
                throw new IndexOutOfRangeException($"Index {index} is out of range of '{Count}' Length.");
            return index;
        }

        public void Dispose()
        {
            if (Label != Allocator.None)
                NativeMemory.Free(Buffer);
            Buffer = null;
            Count = 0;
        }

        /// <summary>
        /// The same bytes seen as U, without copying.
        /// </summary>
        public NativeArray<U> Reinterpret<U>(int expectedTypeSize) where U : unmanaged
        {
            if (expectedTypeSize != sizeof(T))
                throw new InvalidOperationException($"{typeof(T).Name} is {sizeof(T)} bytes, not {expectedTypeSize}.");
            long bytes = (long)Count * sizeof(T);
            if (bytes % sizeof(U) != 0)
                throw new InvalidOperationException($"{bytes} bytes are not a whole number of {typeof(U).Name}.");
            return new NativeArray<U> { Buffer = Buffer, Count = (int)(bytes / sizeof(U)), Label = Allocator.None };
        }
    }

    public struct NativeHashSet<T> : IDisposable where T : unmanaged, IEquatable<T>
    {
        private HashSet<T> _items;

        /// <summary>
        /// The allocator is ignored and the items live in a managed HashSet, unlike Unity's, which
        /// allocates native memory with the given allocator.
        /// </summary>
        public NativeHashSet(int initialCapacity, Allocator allocator)
        {
            _items = new HashSet<T>(initialCapacity);
        }

        public bool IsEmpty => _items.Count == 0;

        public bool Add(T item) => _items.Add(item);

        public NativeArray<T> ToNativeArray(Allocator allocator)
        {
            var array = new NativeArray<T>(_items.Count, allocator);
            int i = 0;
            foreach (var item in _items)
                array[i++] = item;
            return array;
        }

        public void Dispose()
        {
            _items = null;
        }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class UnsafeUtility
    {
        public static void* AddressOf<T>(ref T output) where T : struct => MemoryAccess.AsPointer(ref output);

        public static ref T AsRef<T>(void* ptr) where T : struct => ref MemoryAccess.AsRef<T>(ptr);

        public static int SizeOf<T>() where T : struct => MemoryAccess.SizeOf<T>();

        public static void MemCpy(void* destination, void* source, long size)
            => System.Buffer.MemoryCopy(source, destination, size, size);
    }

    public static unsafe class NativeArrayUnsafeUtility
    {
        public static NativeArray<T> ConvertExistingDataToNativeArray<T>(void* dataPointer, int length, Allocator allocator)
            where T : unmanaged
            => new() { Buffer = dataPointer, Count = length, Label = allocator };

        public static void* GetUnsafePtr<T>(this NativeArray<T> nativeArray) where T : unmanaged => nativeArray.Buffer;

        public static void* GetUnsafeReadOnlyPtr<T>(this NativeArray<T> nativeArray) where T : unmanaged => nativeArray.Buffer;
    }
}
