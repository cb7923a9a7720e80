/*
 * Checks how the simulation pass handles clear requests. Each test builds a SmokeHost after
 * hooking Emit and Collect onto the static events, and Dispose unhooks them so they do not reach
 * later tests. Emit only sets how many cars there are and spawns nothing, and Collect hands in
 * whichever car ids the test put in _clears. Simulate starts a frame and runs just the simulation
 * pass, returning its recorded calls. Bound, Fill and Counters find a bound buffer in the record
 * and write or read its four counters.
 */
using System;
using System.Linq;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

/// <summary>
/// Clear requests, as the game hands them in, through the simulation pass.
/// </summary>
public sealed class ClearTests : IDisposable
{
    private readonly SmokeHost _host;
    private int _cars;
    private uint[] _clears = Array.Empty<uint>();

    public ClearTests()
    {
        WheelSmokeGpuSimulation.OnGpuEmissionStep += Emit;
        WheelSmokeGpuSimulation.CollectGpuClearRequests += Collect;
        _host = new SmokeHost();
    }

    public void Dispose()
    {
        _host.Cleanup();
        WheelSmokeGpuSimulation.OnGpuEmissionStep -= Emit;
        WheelSmokeGpuSimulation.CollectGpuClearRequests -= Collect;
    }

    private void Emit(WheelGpuEmissionState state) => state.CarId = _cars;

    private void Collect(CarSmokeClearState state)
    {
        foreach (var car in _clears)
            state.Requests.Add(car);
    }

    private CommandBuffer Simulate()
    {
        var ctx = _host.BeginFrame();
        _host.Simulation.ExecutePass(ctx);
        return ctx.cmd;
    }

    /// <summary>
    /// Last picks the latest binding in the frame; Args[2] holds a boxed nameID, so Equals is
    /// needed.
    /// </summary>
    private static ComputeBuffer Bound(CommandBuffer cmd, ComputeShader shader, string name) =>
        (ComputeBuffer)cmd.Calls.Last(c => c.Name == "SetComputeBufferParam" && c.Args[0] == shader
            && Shader.PropertyToID(name).Equals(c.Args[2])).Args[3];

    private static void Fill(ComputeBuffer counter)
    {
        var values = new NativeArray<uint>(4, Allocator.Temp);
        for (int i = 0; i < values.Length; ++i)
            values[i] = 5u + (uint)i;
        counter.SetData(values);
        values.Dispose();
    }

    private static uint[] Counters(ComputeBuffer counter)
    {
        var values = new uint[4];
        counter.GetData(values);
        return values;
    }

    [Fact]
    public void OneOfTwoCarsClearedIsWhatTheNextUpdateReads()
    {
        _cars = 2;
        _clears = new uint[] { 1 };
        var cmd = Simulate();
        var clearShader = _host.VfxConfig.SmokeClearShader;

        var dispatch = Assert.Single(cmd.Calls, c => c.Name == "DispatchCompute" && c.Args[0] == clearShader);
        Assert.Equal(16, dispatch.Args[2]);
        Assert.Contains(cmd.Calls, c => c.Name == "SetComputeIntParam" && c.Args[0] == clearShader
            && Shader.PropertyToID("ClearId").Equals(c.Args[1]) && 1.Equals(c.Args[2]));
        // The clear's output must be the very buffer the update kernel then reads as alive.
        Assert.Same(Bound(cmd, clearShader, "NextFrame"), Bound(cmd, _host.VfxConfig.UpdateShader, "AliveBuffer"));
    }

    [Fact]
    public void CountersResetWhenEveryCarIsAskedForOrCarsStop()
    {
        _cars = 2;
        // The counter buffer found on the first frame is reused across frames, and Fill writes
        // straight into its bytes.
        var counter = Bound(Simulate(), _host.VfxConfig.UpdateShader, "CounterStorage");

        Fill(counter);
        // Asking to clear both of the two cars resets the counters instead of dispatching the
        // clear shader.
        _clears = new uint[] { 0, 1 };
        var cmd = Simulate();
        Assert.Equal(new uint[4], Counters(counter));
        Assert.DoesNotContain(cmd.Calls, c => c.Name == "DispatchCompute" && c.Args[0] == _host.VfxConfig.SmokeClearShader);

        Fill(counter);
        _clears = Array.Empty<uint>();
        // With no cars at all, the counters are reset as well.
        _cars = 0;
        Simulate();
        Assert.Equal(new uint[4], Counters(counter));
    }
}
