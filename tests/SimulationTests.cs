/*
 * Tests GPU emission. Spots written by a handler on the static OnGpuEmissionStep event must be
 * uploaded to the Emitters buffer. Spawn and update must each be dispatched once, and a second run
 * in the same frame must add nothing. A separate test checks that the spawn dispatch's thread
 * groups cover all 300 filled spots.
 */
using System;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

// The module's events and Time are static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SimulationTests
{
    [Fact]
    public void EmissionSpotsReachSpawnOncePerFrame()
    {
        var spots = new[]
        {
            new EmittingSpot { contactPoint = new float3(1f, 0f, 2f), wheelID = 2, thickness = 0.3f },
            new EmittingSpot { contactPoint = new float3(-4f, 0f, 7f), wheelID = 3, thickness = 0.5f }
        };
        Action<WheelGpuEmissionState> emit = state =>
        {
            foreach (var spot in spots)
                state.SpawnData[state.ActiveId++] = spot;
            state.CarId = 1;
        };
        WheelSmokeGpuSimulation.OnGpuEmissionStep += emit;
        var host = new SmokeHost();
        try
        {
            var ctx = host.BeginFrame();
            host.Simulation.ExecutePass(ctx);
            var calls = ctx.cmd.Calls;

            var emitters = (ComputeBuffer)calls.Single(c => c.Name == "SetComputeBufferParam"
                && Shader.PropertyToID("Emitters").Equals(c.Args[2])).Args[3];
            var uploaded = new EmittingSpot[spots.Length + 1];
            emitters.GetData(uploaded);
            Assert.Equal(spots, uploaded.Take(spots.Length));
            // Reading one slot past the spots shows that only the active count was filled.
            Assert.Equal(default, uploaded[spots.Length]);

            Assert.Single(calls, c => c.Name == "DispatchCompute" && c.Args[0] == host.VfxConfig.SpawnShader);
            Assert.Single(calls, c => c.Name == "DispatchCompute" && c.Args[0] == host.VfxConfig.UpdateShader);

            int recorded = calls.Count;
            host.Simulation.ExecutePass(ctx);
            // The same frame context a second time records nothing, which is the once-per-frame
            // rule.
            Assert.Equal(recorded, calls.Count);
        }
        finally
        {
            host.Cleanup();
            // Unsubscribing keeps this handler from firing in later tests, since the event is
            // static.
            WheelSmokeGpuSimulation.OnGpuEmissionStep -= emit;
        }
    }

    [Fact]
    public void SpawnDispatchCoversEveryFilledSpot()
    {
        var vfx = new TireSmokeVfx(SmokeHost.CreateVfxConfig());
        var cmd = new CommandBuffer();
        // One structured buffer with a 16-byte stride serves as all three buffer arguments.
        var spots = new ComputeBuffer(300, 16, ComputeBufferType.Structured);
        vfx.SetupSpawnInfo(cmd, spots, spots, spots, 300);
        // Argument 2 is the x group count, and 2 groups must reach all 300 spots.
        Assert.Equal(2, cmd.Calls.Single(c => c.Name == "DispatchCompute").Args[2]);
        vfx.Dispose();
    }
}
