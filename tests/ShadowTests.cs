/*
 * Checks the shadow pass for both values of RenderShadow. The render pass is cleaned up and set up
 * again so that the changed flag is read. The simulation then runs, and the buffer it last bound
 * as NextFrame on the update shader is taken as the current particles. The shadow pass must then
 * draw exactly once with that buffer, or not at all.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

public class ShadowTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ShadowPassDrawsTheCurrentParticlesOnlyWithRenderShadow(bool renderShadow)
    {
        var host = new SmokeHost();
        try
        {
            // The volume set up again with the flag changed.
            host.Render.CleanupPass();
            host.Render.SimulationData.RenderShadow = renderShadow;
            host.Render.SetupPass(default, new CommandBuffer());

            var ctx = host.BeginFrame();
            host.Simulation.ExecutePass(ctx);
            // Separates the simulation's calls from those the shadow pass appends to the same
            // buffer.
            int simulated = ctx.cmd.Calls.Count;
            // Takes the last binding because it is the one current when the shadow pass runs.
            var current = (ComputeBuffer)ctx.cmd.Calls.Last(c => c.Name == "SetComputeBufferParam"
                && c.Args[0] == host.VfxConfig.UpdateShader && Shader.PropertyToID("NextFrame").Equals(c.Args[2])).Args[3];
            host.Shadow.ExecutePass(ctx);

            var draws = ctx.cmd.Calls.Skip(simulated).Where(c => c.Name == "DrawProceduralIndirect").ToList();
            if (!renderShadow)
            {
                Assert.Empty(draws);
                return;
            }
            var draw = Assert.Single(draws);
            Assert.Same(host.VfxConfig.Material, draw.Args[1]);
            Assert.Equal(host.VfxConfig.ShadowPass, draw.Args[2]);
            // Argument 6 of the draw is its property block, which must carry the simulated buffer
            // as ParticleBuffer.
            Assert.Same(current, ((MaterialPropertyBlock)draw.Args[6]).GetBuffer(Shader.PropertyToID("ParticleBuffer")));
        }
        finally
        {
            host.Cleanup();
        }
    }
}
