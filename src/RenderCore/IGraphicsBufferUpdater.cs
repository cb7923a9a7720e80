/*
 * Defines how raw bytes get pushed into a Unity compute buffer.
 */
using UnityEngine;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace RenderCore
{
	public interface IGraphicsBufferUpdater
	{
		void Push(ComputeBuffer buffer, NativeArray<byte> data);
	}

}
