using System;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace GpuModule
{
    /// <summary>
    /// Runs while the shadow atlas is drawn and hands its command buffer to subscribers.
    /// </summary>
    public class CustomShadowPass : CustomPass
    {
        public static event Action<CommandBuffer> OnShadowAtlasRendering;

        protected override void Execute(CustomPassContext ctx)
        {
            base.Execute(ctx);

            OnShadowAtlasRendering?.Invoke(ctx.cmd);
        }
    }
}
