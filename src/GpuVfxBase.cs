/*
 * Provides the GPU buffer plumbing shared by compute-driven particle effects. A ParticleBucket
 * owns two same-sized particle buffers, a four-uint counter buffer and an indirect-arguments
 * buffer. GpuVfxBase alternates the two particle buffers by the low bit of UpdateState, so each
 * pass reads one and writes the other. Derived effects call Spawn and Update, which refresh the
 * cached binding structs from the current parity, then attach those buffers to their kernels
 * through the Bind helpers. ParticleKernelProperties resolves kernel indices, GpuVfxConfigBase is
 * the asset holding per-effect parameters and shaders, and Dispose releases every buffer the
 * bucket created.
 */
using System;
using RenderCore;
using UnityEngine;
using UnityEngine.Rendering;

public abstract class GpuVfxBase
{
    protected static class ShaderProperties
    {
        public static readonly int ParticleBuffer = Shader.PropertyToID(nameof(ParticleBuffer));
        public static readonly int CounterStorage = Shader.PropertyToID(nameof(CounterStorage));
        public static readonly int NextFrame = Shader.PropertyToID(nameof(NextFrame));
        public static readonly int AliveBuffer = Shader.PropertyToID(nameof(AliveBuffer));
        public static readonly int IndirectBuffer = Shader.PropertyToID(nameof(IndirectBuffer));
        /// <summary>
        /// SpawnParams and UpdateParams resolve to the same shader property ID, so constants bound
        /// under either name reach the same shader slot.
        /// </summary>
        public static readonly int SpawnParams = Shader.PropertyToID("EmittedParticleCB");
        public static readonly int UpdateParams = Shader.PropertyToID("EmittedParticleCB");
        public static readonly int RenderParams = Shader.PropertyToID(nameof(RenderParams));
    }
    
    /// <summary>
    /// Caches the buffers handed to the spawn kernel; Spawn reassigns ParticleBuffer on each call
    /// to the buffer the current parity marks as live.
    /// </summary>
    [Serializable]
    public struct InternalSpawnData
    {
        public ComputeBuffer ParticleBuffer;
        public ComputeBuffer CounterStorage;
    }
    
    /// <summary>
    /// Holds the read/write pair for the update kernel; Update reassigns both buffers from
    /// ActualParticleBuffers, with AliveBuffer taking the current buffer and NextFrame the other.
    /// </summary>
    [Serializable]
    public struct InternalUpdateData
    {
        public ComputeBuffer AliveBuffer;
        public ComputeBuffer CounterStorage;
        public ComputeBuffer NextFrame;
    }

    protected const int ComputeIndirectOffset = 0;
    /// <summary>
    /// Byte offsets into the indirect-arguments buffer; with 4-byte elements, byte 12 is uint index
    /// 3, the slot PrepareIndirectArgs fills with the index count.
    /// </summary>
    protected const int RenderIndirectOffset = 12;

    protected readonly MaterialPropertyBlock PropertyBlock;
    protected readonly ParticleBucket Bucket;

    protected ParticleIndirectArgumentsSetup IndirectArgumentsSetup;
    private InternalSpawnData _spawnData;
    private InternalUpdateData _updateData;
    
    /// <summary>
    /// Only bit 0 is read: even values make ParticleBuffer current and odd values make
    /// NextFrameParticles current. Nothing in this class changes it, so derived classes advance it
    /// to flip the pair.
    /// </summary>
    protected int UpdateState;

    /// <summary>
    /// Returns (current, other): UpdateState 4 gives (ParticleBuffer, NextFrameParticles), 5 gives
    /// the reverse; Item1 is what a pass reads and Item2 what it writes.
    /// </summary>
    private (ComputeBuffer, ComputeBuffer) ActualParticleBuffers
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get => (UpdateState & 1) != 0
            ? (Bucket.NextFrameParticles, Bucket.ParticleBuffer)
            : (Bucket.ParticleBuffer, Bucket.NextFrameParticles);
    }

    public ComputeBuffer ActiveParticles
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get => (UpdateState & 1) != 0 ? Bucket.NextFrameParticles : Bucket.ParticleBuffer;
    }

    /// <summary>
    /// Uses the same parity test as ActiveParticles, since UpdateState &amp; 1 can only be 0 or 1,
    /// so both properties return the same buffer.
    /// </summary>
    public ComputeBuffer RenderParticles
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get => (UpdateState & 1) == 1 ? Bucket.NextFrameParticles : Bucket.ParticleBuffer;
    }

    public ComputeBuffer Counter
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        get => Bucket.CounterStorage;
    }

    /// <summary>
    /// particles sets the capacity of both particle buffers and the cap passed to the indirect
    /// setup, stride is the byte size of one particle, and indices goes into the draw arguments.
    /// The cached binding structs start in the even-parity layout, matching UpdateState's initial
    /// value of 0.
    /// </summary>
    protected GpuVfxBase(int particles, int stride, uint indices)
    {
        Bucket = new ParticleBucket(particles, indices, stride);
        PropertyBlock = new MaterialPropertyBlock();

        _spawnData.CounterStorage = Bucket.CounterStorage;
        _spawnData.ParticleBuffer = Bucket.ParticleBuffer;
        
        _updateData.CounterStorage = Bucket.CounterStorage;
        _updateData.AliveBuffer = Bucket.ParticleBuffer;
        _updateData.NextFrame = Bucket.NextFrameParticles;

        IndirectArgumentsSetup = new ParticleIndirectArgumentsSetup(particles, Bucket.CounterStorage, Bucket.IndirectArgs);
    }
    
    /// <summary>
    /// Wraps the command buffer in an updater and lets GraphicsBufferHelper write data into target;
    /// target is passed by ref, so the helper may replace the buffer it refers to.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    protected static void BindConstantData<T>(CommandBuffer buffer, ref T data, ref ComputeBuffer target)
        where T : unmanaged, IGraphicsBufferData
    {
        var wrappedUpdater = FastGraphicsBufferUpdater.New(buffer);
        GraphicsBufferHelper.Populate(ref data, ref target, in wrappedUpdater);
    }
    
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    protected static void BindConstantData<T>(CommandBuffer buffer, Unity.Collections.NativeArray<T> data, ref ComputeBuffer target)
        where T : unmanaged
    {
        var wrappedUpdater = FastGraphicsBufferUpdater.New(buffer);
        GraphicsBufferHelper.Populate(data, ref target, in wrappedUpdater);
    }
    
    /// <summary>
    /// Binds whatever Spawn last cached; if Spawn has not run since UpdateState changed, the kernel
    /// receives the buffer of the previous parity.
    /// </summary>
    protected void BindSpawnData(CommandBuffer buffer, ComputeShader shader, int kernel)
    {
        buffer.SetComputeBufferParam(shader, kernel, ShaderProperties.ParticleBuffer, _spawnData.ParticleBuffer);
        buffer.SetComputeBufferParam(shader, kernel, ShaderProperties.CounterStorage, _spawnData.CounterStorage);
    }
    
    /// <summary>
    /// The pair is refreshed only in Update, so an override binds the current buffers only after
    /// the base Update has run.
    /// </summary>
    protected void BindUpdateData(CommandBuffer buffer, ComputeShader shader, int kernel)
    {
        buffer.SetComputeBufferParam(shader, kernel, ShaderProperties.AliveBuffer, _updateData.AliveBuffer);
        buffer.SetComputeBufferParam(shader, kernel, ShaderProperties.CounterStorage, _updateData.CounterStorage);
        buffer.SetComputeBufferParam(shader, kernel, ShaderProperties.NextFrame, _updateData.NextFrame);
    }
    
    protected void BindClearData(CommandBuffer buffer, ComputeShader shader, int kernel)
    {
        // Clear reads the current buffer and writes the other, as update does, so after the flip its
        // output is the buffer the next update reads.
        buffer.SetComputeBufferParam(shader, kernel, ShaderProperties.AliveBuffer, ActualParticleBuffers.Item1);
        buffer.SetComputeBufferParam(shader, kernel, ShaderProperties.CounterStorage, _updateData.CounterStorage);
        buffer.SetComputeBufferParam(shader, kernel, ShaderProperties.NextFrame, ActualParticleBuffers.Item2);
    }

    /// <summary>
    /// Points the spawn binding at the current buffer, so while the parity is unchanged, spawned
    /// particles land in the buffer the next Update binds as AliveBuffer.
    /// </summary>
    public virtual void Spawn(CommandBuffer buffer)
    {
        _spawnData.ParticleBuffer = ActiveParticles;
    }

    public virtual void Update(CommandBuffer buffer)
    {
        (_updateData.AliveBuffer, _updateData.NextFrame) = ActualParticleBuffers;
    }

    public abstract void Render(CommandBuffer buffer);

    public virtual void Dispose()
    {
        ParticleBucket.Dispose(in Bucket);
    }
}

/// <summary>
/// Resolves kernel indices once. A null or destroyed shader among the first four leaves its index
/// at 0, while indirectSetup is used without a check and must be a live shader containing all three
/// setup kernels.
/// </summary>
public readonly struct ParticleKernelProperties
{
    private const string InitKernelName = "Initialize";
    private const string SpawnKernelName = "Spawn";
    private const string UpdateKernelName = "Update";
    private const string ClearCarSmokeKernelName = "ClearCarSmoke";
    
    private const string SetupUpdateKernelName = "SetupUpdate";
    private const string SetupRenderKernelName = "SetupRender";
    private const string SetupClearCarKernelName = "SetupClearCar";
    
    public readonly int Initialize;
    public readonly int Spawn;
    public readonly int ClearCarSmoke;
    public readonly int Update;
    
    public readonly int SetupIndirectUpdate;
    public readonly int SetupIndirectRender;
    public readonly int SetupClearCar;
    
    public ParticleKernelProperties(ComputeShader init, ComputeShader spawn, ComputeShader update, ComputeShader clearSmoke, ComputeShader indirectSetup)
    {
        Initialize = init ? init.FindKernel(InitKernelName) : default;
        Spawn = spawn ? spawn.FindKernel(SpawnKernelName) : default;
        Update = update ? update.FindKernel(UpdateKernelName) : default;
        ClearCarSmoke = clearSmoke ? clearSmoke.FindKernel(ClearCarSmokeKernelName) : default;
        
        SetupIndirectUpdate = indirectSetup.FindKernel(SetupUpdateKernelName);
        SetupIndirectRender = indirectSetup.FindKernel(SetupRenderKernelName);
        SetupClearCar = indirectSetup.FindKernel(SetupClearCarKernelName);
    }
}

/// <summary>
/// Asset-side description of one effect: three unmanaged parameter blocks, the compute shaders and
/// a byte stride, with CreateInstance building the runtime GpuVfxBase.
/// </summary>
public abstract class GpuVfxConfigBase<TSpawn, TUpdate, TRender> : ScriptableObject 
    where TSpawn : unmanaged, IGraphicsBufferData
    where TUpdate : unmanaged, IGraphicsBufferData
    where TRender : unmanaged, IGraphicsBufferData
{
    [field: SerializeField]public TSpawn SpawnParams;
    [field: SerializeField]public TUpdate UpdateParams;
    [field: SerializeField]public TRender RenderParams;
    
    public ComputeShader SpawnShader;
    public ComputeShader UpdateShader;
    public ComputeShader SmokeClearShader;
    public ComputeShader CullingShader;
    public ComputeShader SortKeysInitShader;
    public ComputeShader SortShader;
    public ComputeShader IndirectShader;

    public int ByteStride;

    public abstract GpuVfxBase CreateInstance();
}

/// <summary>
/// Bundles the particle cap with the counter and indirect buffers it shares with the bucket;
/// ComputeBuffer is a class, so these are references, and releasing the bucket releases them too.
/// </summary>
public readonly struct ParticleIndirectArgumentsSetup
{
    public readonly int MaxParticles;
    public readonly ComputeBuffer CounterStorage;
    public readonly ComputeBuffer IndirectBuffer;

    public ParticleIndirectArgumentsSetup(int maxParticles, ComputeBuffer counterStorage, ComputeBuffer indirectBuffer)
    {
        MaxParticles = maxParticles;
        CounterStorage = counterStorage;
        IndirectBuffer = indirectBuffer;
    }
}

public readonly struct ParticleBucket
{
    public readonly ComputeBuffer ParticleBuffer;
    public readonly ComputeBuffer NextFrameParticles;
    public readonly ComputeBuffer CounterStorage;
    public readonly ComputeBuffer IndirectArgs;

    /// <summary>
    /// The counter buffer holds four uints in a raw buffer; ResetCounters zeroes all four.
    /// </summary>
    private const int CountStorageCapacity = 4;

    private const int ArgsIndicesCountPosition = 3;
    private const int ArgsIndicesCountPositionStep = 1 * 8;

    private const int ArgsIndicesCountPositionFinalStep = 13;

    private const int ArgsInstanceCountPosition = 4;
    /// <summary>
    /// 13 + 1 + 4 = 18 uints, so the writes at indices 3, 8 and 13 all fall inside the buffer.
    /// </summary>
    private const int RenderArgsBufferSize = ArgsIndicesCountPositionFinalStep + 1 + 4;

    /// <summary>
    /// Allocates both particle buffers with equal count and stride so their roles can swap each
    /// frame without reallocation.
    /// </summary>
    public ParticleBucket(int particlesCount, uint indicesCount, int stride)
    {
        ParticleBuffer = new ComputeBuffer(particlesCount, stride, ComputeBufferType.Structured);
        NextFrameParticles = new ComputeBuffer(particlesCount, stride, ComputeBufferType.Structured);
        CounterStorage = new ComputeBuffer(CountStorageCapacity, sizeof(uint), ComputeBufferType.Raw);
        IndirectArgs = PrepareIndirectArgs(indicesCount);
    }
    
    private static ComputeBuffer PrepareIndirectArgs(uint indices)
    {
        // The Temp NativeArray is zero-filled on allocation, so every slot except the three
        // index-count positions uploads as 0.
        var buffer = new ComputeBuffer(RenderArgsBufferSize, 4, ComputeBufferType.IndirectArguments);
        var cpuData = new Unity.Collections.NativeArray<uint>(RenderArgsBufferSize, Unity.Collections.Allocator.Temp);

        cpuData[ArgsIndicesCountPosition] = indices;
        cpuData[ArgsIndicesCountPositionStep] = indices;
        cpuData[ArgsIndicesCountPositionFinalStep] = indices;
        buffer.SetData(cpuData);
        
        cpuData.Dispose();
        return buffer;
    }
    
    /// <summary>
    /// Null-conditional releases let a default ParticleBucket, whose buffers are all null, be
    /// disposed without throwing.
    /// </summary>
    public static void Dispose(in ParticleBucket bucket)
    {
        bucket.ParticleBuffer?.Release();
        bucket.NextFrameParticles?.Release();
        bucket.CounterStorage?.Release();
        bucket.IndirectArgs?.Release();
    }

    /// <summary>
    /// Uploads a freshly zeroed four-element array, resetting every counter to 0 at once rather
    /// than through a command buffer.
    /// </summary>
    public static void ResetCounters(in ParticleBucket bucket)
    {
        var cpuData = new Unity.Collections.NativeArray<uint>(CountStorageCapacity, Unity.Collections.Allocator.Temp);
        bucket.CounterStorage.SetData(cpuData);
        cpuData.Dispose();
    }
}
