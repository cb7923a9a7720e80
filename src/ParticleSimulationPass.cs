/*
 * Custom pass that forwards the address of its CustomPassContext to OnSimulate subscribers each
 * frame; the pointer is valid only during that call.
 */
using System;
using GpuModule;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

public class ParticleSimulationPass : CustomPass
{
    public static event Action<IntPtr> OnSimulate;

    protected override unsafe void Execute(CustomPassContext ctx)
    {
        base.Execute(ctx);

        void* pCtx = UnsafeUtility.AddressOf(ref ctx);
        OnSimulate?.Invoke((IntPtr)pCtx);
    }
}
