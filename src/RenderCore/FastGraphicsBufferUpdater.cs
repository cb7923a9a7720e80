/*
 * Upload strategy for GraphicsBufferHelper.Populate that records each upload into a CommandBuffer.
 * The upload then runs in order with the dispatches recorded around it, instead of happening at
 * once as with SlowGraphicsBufferUpdater.
 */
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace RenderCore
{
    public readonly struct FastGraphicsBufferUpdater : IGraphicsBufferUpdater
    {
        private readonly CommandBuffer _commandBuffer;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static FastGraphicsBufferUpdater New(CommandBuffer buffer)
            => new(buffer);

        public FastGraphicsBufferUpdater(CommandBuffer commandBuffer)
        {
            _commandBuffer = commandBuffer;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Push(ComputeBuffer buffer, NativeArray<byte> data)
        {
            _commandBuffer.SetComputeBufferData(buffer, data);
        }
    }
}
