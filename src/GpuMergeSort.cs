/*
 * Records a GPU sort of a key buffer and its paired value buffer as a series of dispatches of one
 * compute kernel on a CommandBuffer. The constructor finds the kernel once. Execute sets Count,
 * then for each merge size Dim and block size Block it binds both buffers and dispatches. Nothing
 * runs until the command buffer executes, and each dispatch reads the Dim and Block values
 * recorded just before it.
 */
using RenderCore;
using UnityEngine;
using UnityEngine.Rendering;

public readonly struct GpuMergeSort
{
    private readonly ComputeBuffer _keys;
    private readonly ComputeBuffer _data;
    private readonly ComputeShader _core;
    private readonly int _sortKernel;

    public GpuMergeSort(ComputeBuffer keys, ComputeBuffer data, ComputeShader core)
    {
        _keys = keys;
        _data = data;
        _core = core;
        _sortKernel = core.FindKernel(ShaderProperties.SortKernelName);
    }

    public void Execute(CommandBuffer buffer)
    {
        int count = _keys.count;
        // Group counts depend only on the key count, so they are computed once for all passes.
        MergeHelper.CalcWorkSize(count, out int x, out int y, out int z);

        buffer.SetComputeIntParam(_core, ShaderProperties.Count, count);

        // Dim doubles, and Block halves from Dim/2 down to 1. For 8 keys that gives Dim 2 (Block
        // 1), Dim 4 (Blocks 2, 1) and Dim 8 (Blocks 4, 2, 1), six dispatches in all. Fewer than 2
        // keys dispatch nothing.
        for (int dim = 2; dim <= count; dim <<= 1 )
        {
            buffer.SetComputeIntParam(_core, ShaderProperties.Dim, dim);

            for( int blk = dim >> 1; blk > 0; blk >>= 1 )
            {
                buffer.SetComputeIntParam(_core, ShaderProperties.Block, blk);
                buffer.SetComputeBufferParam(_core, _sortKernel, ShaderProperties.Keys, _keys);
                buffer.SetComputeBufferParam(_core, _sortKernel, ShaderProperties.Values, _data);
                buffer.DispatchCompute(_core, _sortKernel, x, y, z);
            }
        }
    }
    
    private static class MergeHelper
    {
        public const int GroupSize = 256;

        private const int MAXDimGroups = 1024;
        private const int MAXDimThreads = 262144;

        /// <summary>
        /// Up to 262144 items fit in one row of 1024 groups of 256, so 1000 items give x = 4.
        /// Beyond that, rows stack in y: 600000 items give 1024 by 3.
        /// </summary>
        public static void CalcWorkSize(int length, out int x, out int y, out int z)
        {
            if( length <= MAXDimThreads )
            {
                x = ((length - 1) / GroupSize) + 1;
                y = z = 1;
            }
            else
            {
                x = MAXDimGroups;
                y = (((length - 1) / MAXDimThreads) + 1);
                z = 1;
            }
        }
    }
    
    private static class ShaderProperties
    {
        public const string SortKernelName = "BitonicSort";
    
        public const string Block = "Block";
        public const string Dim = "Dim";
        public const string Count = "Count";
        public const string Keys = "Keys";
        public const string Values = "Values";
    }
}
