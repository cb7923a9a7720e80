namespace RenderCore
{
    /// <summary>
    /// Marks a struct that is uploaded to the GPU as raw bytes, such as a constant buffer block.
    /// </summary>
    public interface IGraphicsBufferData
    {
    }
}
