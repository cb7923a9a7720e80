/*
 * The Populate overloads upload a struct, a raw pointer, a NativeArray or a managed array into a
 * ComputeBuffer. Each one views the source as bytes without copying. If the ref buffer is still
 * null, it creates a Constant buffer in place. It then hands both to the updater, which is a
 * struct type parameter so that the Push call is bound per updater type. On later calls an
 * existing buffer is reused as it is.
 */
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

namespace RenderCore
{
    public static class GraphicsBufferHelper
    {
        public static unsafe void Populate<T, TUpdater>(this ref T content,
            ref ComputeBuffer buffer, in TUpdater updater)
            where T : unmanaged, IGraphicsBufferData
            where TUpdater : struct, IGraphicsBufferUpdater
        {
            // The byte view aliases the caller's variable. With Allocator.None it owns nothing and
            // must not be disposed.
            void* ptr = UnsafeUtility.AddressOf(ref content);
            int len = UnsafeUtility.SizeOf<T>();
            var convertContent = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<byte>(ptr, len, Allocator.None);

            // On the first call this makes one element whose stride is the struct size.
            if (buffer is null)
                buffer = new ComputeBuffer(1, len, ComputeBufferType.Constant);

            updater.Push(buffer, convertContent);
        }
        
        public static unsafe void Populate<T, TUpdater>(void* ptr,
            ref ComputeBuffer buffer, in TUpdater updater, int count = 1)
            where T : unmanaged, IGraphicsBufferData
            where TUpdater : struct, IGraphicsBufferUpdater
        {
            int len = UnsafeUtility.SizeOf<T>();
            // The view covers a single T; count only sizes a buffer created here.
            var convertContent = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<byte>(ptr, len, Allocator.None);
            
            if (buffer is null)
                buffer = new ComputeBuffer(count, len, ComputeBufferType.Constant);

            updater.Push(buffer, convertContent);
        }

        public static void Populate<T, TUpdater>(this NativeArray<T> array, ref ComputeBuffer buffer, in TUpdater updater)
            where T : unmanaged
            where TUpdater : struct, IGraphicsBufferUpdater
        {
            int len = UnsafeUtility.SizeOf<T>();
            
            if (buffer is null)
                buffer = new ComputeBuffer(array.Length, len, ComputeBufferType.Constant);

            // Reinterpret views every element as bytes, Length times the element size.
            updater.Push(buffer, array.Reinterpret<byte>(len));
        }

        public static unsafe void Populate<T, TUpdater>(this T[] content,
            ref ComputeBuffer buffer, in TUpdater updater)
            where T : unmanaged
            where TUpdater : struct, IGraphicsBufferUpdater
        {
            // Pinning stops the garbage collector from moving the array while the byte view points
            // into it, so the view is only valid inside this block. For example, 10 elements of 16
            // bytes give a 160-byte view.
            fixed (void* ptr = content)
            {
                int len = UnsafeUtility.SizeOf<T>();
                var convertContent = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<byte>(ptr, content.Length * len, Allocator.None);

                if (buffer is null)
                    buffer = new ComputeBuffer(content.Length, len, ComputeBufferType.Constant);

                updater.Push(buffer, convertContent);
            }
        }
    }
}
