/*
 * Checks the render pass by turning the calls recorded on a frame's CommandBuffer into short
 * readable steps and comparing them with an expected sequence. A second test checks that nothing
 * is recorded when the camera, the Run flag or cleanup rules the frame out. Targets maps shader
 * property IDs back to their names so that temporary textures print by name, while RTHandle
 * targets print their own name.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

public class RenderTests
{
    /// <summary>
    /// Keys are boxed ints because recorded arguments are objects, and lookup relies on boxed int
    /// equality.
    /// </summary>
    private static readonly Dictionary<object, string> Targets = new[] { "WheelSmokeTempId", "WheelSmokeAlternativeId", "WheelSmokeMask" }
        .ToDictionary(name => (object)Shader.PropertyToID(name), name => name);

    /// <summary>
    /// Any other target throws KeyNotFoundException, which fails the test instead of printing an
    /// unknown ID.
    /// </summary>
    private static string Target(object target) => target is RTHandle handle ? handle.name : Targets[target];

    /// <summary>
    /// The steps of a frame that tell where the smoke goes, in the order they are recorded.
    /// </summary>
    private static IEnumerable<string> Steps(CommandBuffer cmd) => cmd.Calls.Select(c => c.Name switch
    {
        "GetTemporaryRT" when c.Args[1] is RenderTextureDescriptor d => $"get {Target(c.Args[0])} {d.width}x{d.height}",
        "ReleaseTemporaryRT" => $"release {Target(c.Args[0])}",
        "SetRenderTarget" => "target " + string.Join(" ", c.Args.Select(Target)),
        "DrawProceduralIndirect" => $"smoke pass {c.Args[2]}",
        "DrawProcedural" => $"draw {((Material)c.Args[1]).name}",
        "DrawFullScreen" => $"draw {((Material)c.Args[0]).name}",
        _ => null
    }).Where(step => step != null);

    [Fact]
    public void SmokeIsDrawnIntoTheMaskAndTargetsThenOntoTheCamera()
    {
        var host = new SmokeHost();
        try
        {
            var ctx = host.BeginFrame();
            host.Render.ExecutePass(ctx);

            // All three temporaries are taken first, with the mask at half size (960x540 halves to
            // 480x270). Smoke pass 1 goes into the mask. The depth blit and pass 0 go into the
            // temp texture, the smoke renderer into the alternative, and the final blit onto
            // camera colour and depth. Releases run in reverse order of acquisition.
            Assert.Equal(new[]
            {
                "get WheelSmokeTempId 960x540",
                "get WheelSmokeAlternativeId 960x540",
                "get WheelSmokeMask 480x270",
                "target WheelSmokeMask",
                "smoke pass 1",
                "target WheelSmokeTempId",
                "draw DepthBlit",
                "smoke pass 0",
                "target WheelSmokeAlternativeId",
                "draw SmokeRenderer",
                "target CameraColor CameraDepth",
                "draw Blit",
                "release WheelSmokeMask",
                "release WheelSmokeAlternativeId",
                "release WheelSmokeTempId"
            }, Steps(ctx.cmd));
        }
        finally
        {
            host.Cleanup();
        }
    }

    [Fact]
    public void NothingIsRecordedWithoutRunOrCameraOrAfterCleanup()
    {
        var host = new SmokeHost();
        try
        {
            var ctx = host.BeginFrame();
            // A fresh HDCamera replaces the frame's camera, and the pass records nothing for it.
            ctx.hdCamera = new HDCamera();
            host.Render.ExecutePass(ctx);
            Assert.Empty(ctx.cmd.Calls);

            ctx = host.BeginFrame();
            host.Render.Run = false;
            host.Render.ExecutePass(ctx);
            Assert.Empty(ctx.cmd.Calls);

            // Only the simulation pass runs after this, so cleaning up the render pass must also
            // stop the simulation from recording.
            host.Render.CleanupPass();
            ctx = host.BeginFrame();
            host.Simulation.ExecutePass(ctx);
            Assert.Empty(ctx.cmd.Calls);
        }
        finally
        {
            host.Cleanup();
        }
    }
}
