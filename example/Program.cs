/*
 * Drives four frames of the smoke host with a two-car scene and prints what each frame asked of
 * the GPU. DriftScene's Emit and CollectClears are hooked onto WheelSmokeGpuSimulation's static
 * events before the host exists and unhooked after Cleanup. For each frame, Main takes the command
 * buffer RunFrame returns, prints its dispatch and draw calls, then reads back the spawn spots
 * from the buffer bound as Emitters.
 */
using System;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// The game's side: two cars drifting in a circle, their wheels and the smoke they make, and one
/// smoke-clear request for car 1 on frame 3.
/// </summary>
public sealed class DriftScene
{
    private const int Cars = 2;

    public void Emit(WheelGpuEmissionState state)
    {
        for (int car = 0; car < Cars; ++car)
        {
            // The cars sit half a turn apart (car times pi) on a circle of radius 20 and advance
            // 0.1 radians per frame.
            float angle = Time.frameCount * 0.1f + car * MathF.PI;
            var position = new float3(MathF.Cos(angle) * 20f, 0f, MathF.Sin(angle) * 20f);
            // The slot is state.CarId, not the loop counter, so cars land after any the state
            // already holds; the velocity is the circle's tangent scaled to match carSpeed.
            state.CarsData[state.CarId] = new SmokeCar { carVelocity = new float3(-MathF.Sin(angle) * 15f, 0f, MathF.Cos(angle) * 15f), carSpeed = 15f };

            for (int wheel = 0; wheel < 4; ++wheel)
            {
                var data = state.BaseWheelParams;
                // Bit 0 of the wheel index shifts it 1.6 sideways and bit 1 shifts it 2.6 along z,
                // so wheel 3 sits at (+1.6, +2.6).
                data.pos = new float3(position.x + (wheel & 1) * 1.6f, 0.35f, position.z + (wheel >> 1) * 2.6f);
                data.radius = 0.35f;
                data.isRear = wheel >> 1;
                // Each car owns four consecutive slots: car 1, wheel 2 goes to (1 << 2) + 2 = 6.
                state.WheelsData[(state.CarId << 2) + wheel] = data;

                // The rear wheels are the ones that spin and smoke.
                if (wheel >> 1 == 0)
                    continue;
                var spot = state.BaseEmitter;
                spot.contactPoint = new float3(data.pos.x, 0f, data.pos.z);
                // The same slot index as in WheelsData, so the spot refers back to its wheel.
                spot.wheelID = (uint)((state.CarId << 2) + wheel);
                spot.randomSeed = Time.frameCount * 0.37f + wheel;
                // The post-increment appends, so two spots per car are packed one after another
                // from wherever ActiveId started.
                state.SpawnData[state.ActiveId++] = spot;
            }

            // Moves the state on to the next car's slots; without it both cars would overwrite
            // slots 0 to 3.
            state.CarId++;
        }
    }

    public void CollectClears(CarSmokeClearState clear)
    {
        // Time.frameCount is advanced by the host, so the request for car 1 is added on the third
        // frame only.
        if (Time.frameCount == 3)
            clear.Requests.Add(1);
    }
}

public static class Program
{
    public static void Main()
    {
        var scene = new DriftScene();
        WheelSmokeGpuSimulation.OnGpuEmissionStep += scene.Emit;
        WheelSmokeGpuSimulation.CollectGpuClearRequests += scene.CollectClears;

        var host = new SmokeHost();
        for (int frame = 1; frame <= 4; ++frame)
        {
            Console.WriteLine($"frame {frame}:");
            var cmd = host.RunFrame();
            foreach (var call in cmd.Calls.Where(c => c.Name.StartsWith("Dispatch") || c.Name.StartsWith("Draw")))
                Console.WriteLine($"  {call.Name}({string.Join(", ", call.Args.Select(Format))})");
            // The spot count is read from the emission constants, which tell how many entries of
            // the buffer are meaningful.
            PrintSpawn(cmd, (int)host.VfxConfig.GlobalEmissionData.gEmittersCount);
        }

        host.Cleanup();
        WheelSmokeGpuSimulation.OnGpuEmissionStep -= scene.Emit;
        WheelSmokeGpuSimulation.CollectGpuClearRequests -= scene.CollectClears;
    }

    /// <summary>
    /// What the spawn kernel was given: the emission spots in the buffer bound as Emitters.
    /// </summary>
    private static void PrintSpawn(CommandBuffer cmd, int count)
    {
        int emittersId = Shader.PropertyToID("Emitters");
        // Args[2] is the boxed nameID, so Equals compares the values where == would compare
        // references.
        var bind = cmd.Calls.FirstOrDefault(c => c.Name == "SetComputeBufferParam" && emittersId.Equals(c.Args[2]));
        // A frame that never bound Emitters prints no spots.
        if (bind == null)
            return;
        var spots = new EmittingSpot[count];
        ((ComputeBuffer)bind.Args[3]).GetData(spots);
        foreach (var spot in spots)
            Console.WriteLine($"  emitter wheel {spot.wheelID} at ({spot.contactPoint.x:0.00}, {spot.contactPoint.z:0.00})");
    }

    /// <summary>
    /// Engine objects are shown by name before the other cases, and matrices and property blocks
    /// only by kind.
    /// </summary>
    private static string Format(object arg) => arg switch
    {
        UnityEngine.Object named => named.name,
        ComputeBuffer buffer => $"buffer[{buffer.count}x{buffer.stride}]",
        Matrix4x4 => "matrix",
        MaterialPropertyBlock => "properties",
        _ => arg?.ToString() ?? "null"
    };
}
