/*
 * Tests the Populate extensions for a struct, a NativeArray and an array.
 * SlowGraphicsBufferUpdater writes data straight away, while FastGraphicsBufferUpdater records a
 * SetComputeBufferData call on a command buffer. A null buffer reference is replaced by a new one
 * sized to the data. A buffer already given is kept and only its leading elements written.
 */
using RenderCore;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

public class UploadTests
{
    /// <summary>
    /// The fields fill a 16-byte struct, which is the stride checked below.
    /// </summary>
    private static readonly TireSmokeVfx.SpawnParams Spawn = new() { Seed = 7, TotalParticles = 1000, SpawnOnce = 3, Lifetime = 4f };

    private static TireSmokeVfx.SpawnParams Read(ComputeBuffer buffer)
    {
        var data = new TireSmokeVfx.SpawnParams[1];
        buffer.GetData(data);
        return data[0];
    }

    [Fact]
    public void StructReachesTheBufferAtOnceOrThroughTheCommandBuffer()
    {
        var content = Spawn;
        ComputeBuffer slow = null;
        content.Populate(ref slow, SlowGraphicsBufferUpdater.Default);
        Assert.Equal(Spawn, Read(slow));

        var cmd = new CommandBuffer();
        ComputeBuffer fast = null;
        content.Populate(ref fast, FastGraphicsBufferUpdater.New(cmd));
        // The fast path's single recorded write must target the buffer it just created.
        Assert.Same(fast, Assert.Single(cmd.Calls, c => c.Name == "SetComputeBufferData").Args[0]);
        Assert.Equal(Spawn, Read(fast));
    }

    [Fact]
    public void NewBuffersAreSizedToTheDataAndGivenOnesKept()
    {
        var content = Spawn;
        ComputeBuffer structBuffer = null;
        content.Populate(ref structBuffer, SlowGraphicsBufferUpdater.Default);
        // One struct gives one element whose stride is the struct's size.
        Assert.Equal((1, 16), (structBuffer.count, structBuffer.stride));

        var native = new NativeArray<uint>(5, Allocator.Temp);
        native[4] = 9;
        ComputeBuffer nativeBuffer = null;
        native.Populate(ref nativeBuffer, SlowGraphicsBufferUpdater.Default);
        native.Dispose();
        Assert.Equal((5, 4), (nativeBuffer.count, nativeBuffer.stride));
        var nativeRead = new uint[5];
        nativeBuffer.GetData(nativeRead);
        // Checking the last element shows that every element was copied, not only the first.
        Assert.Equal(9u, nativeRead[4]);

        var array = new uint[] { 3, 1, 2 };
        ComputeBuffer arrayBuffer = null;
        array.Populate(ref arrayBuffer, SlowGraphicsBufferUpdater.Default);
        Assert.Equal((3, 4), (arrayBuffer.count, arrayBuffer.stride));

        var given = new ComputeBuffer(8, 4, ComputeBufferType.Structured);
        var kept = given;
        array.Populate(ref kept, SlowGraphicsBufferUpdater.Default);
        Assert.Same(given, kept);
        var read = new uint[8];
        given.GetData(read);
        // Three values land at the start, and the other five elements keep the zeros of the new
        // buffer.
        Assert.Equal(new uint[] { 3, 1, 2, 0, 0, 0, 0, 0 }, read);
    }
}
