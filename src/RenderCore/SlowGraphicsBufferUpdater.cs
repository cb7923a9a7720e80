/*
 * Upload strategy that writes through ComputeBuffer.SetData at the moment Push is called, outside
 * any command buffer. Default is a shared instance, since the struct holds no state.
 */
using System.Runtime.CompilerServices;
using RenderCore;
using Unity.Collections;
using UnityEngine;

namespace RenderCore
{
    public readonly struct SlowGraphicsBufferUpdater : IGraphicsBufferUpdater
    {
        public static readonly SlowGraphicsBufferUpdater Default = new();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Push(ComputeBuffer buffer, NativeArray<byte> data)
        {
            buffer.SetData(data);
        }
    }
}
