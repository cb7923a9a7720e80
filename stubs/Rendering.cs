// Stand-in for Unity's renderer (UnityEngine.Rendering, with Core RP's CoreUtils): nothing is drawn
// or dispatched. A CommandBuffer records each call made on it, in order, with its arguments as
// given; that record is what the tests assert and the example prints. SetComputeBufferData writes
// its data into the target buffer when it is called.
using System.Collections.Generic;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// One call made on a CommandBuffer: the method's name and its arguments as given.
    /// </summary>
    public sealed record RecordedCall(string Name, object[] Args);

    /// <summary>
    /// Calls are only recorded, never run, unlike Unity, which queues them for execution when the
    /// buffer is executed.
    /// </summary>
    public class CommandBuffer
    {
        public List<RecordedCall> Calls { get; } = new();

        internal void Record(string name, params object[] args) => Calls.Add(new RecordedCall(name, args));

        public void SetComputeIntParam(ComputeShader computeShader, int nameID, int val)
            => Record(nameof(SetComputeIntParam), computeShader, nameID, val);

        public void SetComputeIntParam(ComputeShader computeShader, string name, int val)
            => Record(nameof(SetComputeIntParam), computeShader, name, val);

        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, ComputeBuffer buffer)
            => Record(nameof(SetComputeBufferParam), computeShader, kernelIndex, nameID, buffer);

        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, string name, ComputeBuffer buffer)
            => Record(nameof(SetComputeBufferParam), computeShader, kernelIndex, name, buffer);

        public void SetComputeConstantBufferParam(ComputeShader computeShader, int nameID, ComputeBuffer buffer, int offset, int size)
            => Record(nameof(SetComputeConstantBufferParam), computeShader, nameID, buffer, offset, size);

        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, int nameID, int rt)
            => Record(nameof(SetComputeTextureParam), computeShader, kernelIndex, nameID, rt);

        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
            => Record(nameof(DispatchCompute), computeShader, kernelIndex, threadGroupsX, threadGroupsY, threadGroupsZ);

        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, ComputeBuffer indirectBuffer, uint argsOffset)
            => Record(nameof(DispatchCompute), computeShader, kernelIndex, indirectBuffer, argsOffset);

        /// <summary>
        /// The data is copied into the buffer at once, while the call is being made, unlike Unity,
        /// where the copy happens only when the command buffer is executed.
        /// </summary>
        public void SetComputeBufferData<T>(ComputeBuffer buffer, NativeArray<T> data) where T : unmanaged
        {
            buffer.Write(data, 0, 0, data.Length);
            Record(nameof(SetComputeBufferData), buffer, data);
        }

        public void SetComputeBufferData<T>(ComputeBuffer buffer, NativeArray<T> data,
            int nativeBufferStartIndex, int computeBufferStartIndex, int count) where T : unmanaged
        {
            buffer.Write(data, nativeBufferStartIndex, computeBufferStartIndex, count);
            Record(nameof(SetComputeBufferData), buffer, data, nativeBufferStartIndex, computeBufferStartIndex, count);
        }

        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology,
            int vertexCount, int instanceCount)
            => Record(nameof(DrawProcedural), matrix, material, shaderPass, topology, vertexCount, instanceCount);

        public void DrawProceduralIndirect(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology,
            ComputeBuffer bufferWithArgs, int argsOffset, MaterialPropertyBlock properties)
            => Record(nameof(DrawProceduralIndirect), matrix, material, shaderPass, topology, bufferWithArgs, argsOffset, properties);

        public void GetTemporaryRT(int nameID, RenderTextureDescriptor desc)
            => Record(nameof(GetTemporaryRT), nameID, desc);

        public void ReleaseTemporaryRT(int nameID)
            => Record(nameof(ReleaseTemporaryRT), nameID);

        public void SetViewport(Rect pixelRect)
            => Record(nameof(SetViewport), pixelRect);

        public void SetRenderTarget(int rt)
            => Record(nameof(SetRenderTarget), rt);

        public void SetRenderTarget(RTHandle color, RTHandle depth)
            => Record(nameof(SetRenderTarget), color, depth);

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor)
            => Record(nameof(ClearRenderTarget), clearDepth, clearColor, backgroundColor);

        public void SetGlobalTexture(int nameID, int value)
            => Record(nameof(SetGlobalTexture), nameID, value);

        public void SetGlobalTexture(int nameID, int value, RenderTextureSubElement element)
            => Record(nameof(SetGlobalTexture), nameID, value, element);
    }

    public static class CoreUtils
    {
        /// <summary>
        /// Records a single DrawFullScreen entry, unlike Core RP, which issues a procedural draw of
        /// a full-screen triangle on the buffer.
        /// </summary>
        public static void DrawFullScreen(CommandBuffer commandBuffer, Material material)
            => commandBuffer.Record(nameof(DrawFullScreen), material);
    }

    public struct ScriptableRenderContext
    {
    }

    public struct VisibleLight
    {
        public LightType lightType;
        public Matrix4x4 localToWorldMatrix;
    }

    /// <summary>
    /// A render target that the host hands in, such as the camera's colour or depth.
    /// </summary>
    public class RTHandle
    {
        public string name;
    }

    public enum RenderTextureSubElement
    {
        Depth
    }
}
