/*
 * Runs GpuMergeSort over a given key count and describes each recorded dispatch by the Dim and
 * Block ints set before it, plus its group counts. Eight keys give the bitonic pattern: Dim
 * doubles 2, 4, 8, and Block halves from Dim/2 to 1, so 1+2+3 = 6 passes. One key needs no
 * dispatch.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

public class SortTests
{
    /// <summary>
    /// Sorts count keys and gives each dispatch as "Dim/Block groups".
    /// </summary>
    private static List<string> Dispatches(int count)
    {
        var keys = new ComputeBuffer(count, sizeof(uint), ComputeBufferType.Structured);
        var values = new ComputeBuffer(count, sizeof(uint), ComputeBufferType.Structured);
        var cmd = new CommandBuffer();
        new GpuMergeSort(keys, values, new ComputeShader("MergeSort", "BitonicSort")).Execute(cmd);
        // The dispatches are already recorded, so the buffers can go before the calls are read.
        keys.Dispose();
        values.Dispose();

        var dispatches = new List<string>();
        var ints = new Dictionary<object, object>();
        foreach (var call in cmd.Calls)
        {
            if (call.Name == "SetComputeIntParam")
                ints[call.Args[1]] = call.Args[2];
            else if (call.Name == "DispatchCompute")
                dispatches.Add($"{ints["Dim"]}/{ints["Block"]} {call.Args[2]}x{call.Args[3]}x{call.Args[4]}");
        }
        return dispatches;
    }

    [Fact]
    public void EightKeysTakeSixPasses()
    {
        Assert.Equal(new[] { "2/1 1x1x1", "4/2 1x1x1", "4/1 1x1x1", "8/4 1x1x1", "8/2 1x1x1", "8/1 1x1x1" }, Dispatches(8));
    }

    [Fact]
    public void FewKeysDispatchNothingAndManyKeysUseBlocksOf262144()
    {
        Assert.Empty(Dispatches(1));
        // 524289 keys need ceil(524289/262144) = 3 blocks in y, while x stays 1024 groups for
        // every pass.
        Assert.All(Dispatches(262144 * 2 + 1), dispatch => Assert.EndsWith(" 1024x3x1", dispatch));
    }
}
