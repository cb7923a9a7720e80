// Stand-in for HDRP (UnityEngine.Rendering.HighDefinition): the custom pass base that the engine
// runs, its context and the camera, with only the members that the smoke module, its example and
// tests use. SetupPass, ExecutePass and CleanupPass are the host's part, run as HDRP runs a pass.
namespace UnityEngine.Rendering.HighDefinition
{
    public abstract class CustomPass
    {
        private bool _isSetup;

        protected virtual void Setup(ScriptableRenderContext renderContext, CommandBuffer cmd)
        {
        }

        protected virtual void Execute(CustomPassContext ctx)
        {
        }

        protected virtual void Cleanup()
        {
        }

        /// <summary>
        /// Sets the pass up once; later calls do nothing until CleanupPass.
        /// </summary>
        public void SetupPass(ScriptableRenderContext renderContext, CommandBuffer cmd)
        {
            if (_isSetup)
                return;
            Setup(renderContext, cmd);
            _isSetup = true;
        }

        /// <summary>
        /// One frame of the pass, set up first if it is not yet.
        /// </summary>
        public void ExecutePass(CustomPassContext ctx)
        {
            SetupPass(default, ctx.cmd);
            Execute(ctx);
        }

        public void CleanupPass()
        {
            if (!_isSetup)
                return;
            Cleanup();
            _isSetup = false;
        }
    }

    public struct CustomPassContext
    {
        public CommandBuffer cmd;
        public HDCamera hdCamera;
        public RTHandle cameraColorBuffer;
        public RTHandle cameraDepthBuffer;
    }

    public class HDCamera
    {
        public struct ViewConstants
        {
            public Matrix4x4 viewProjMatrix;
            public Vector3 worldSpaceCameraPos;
        }

        public Camera camera;
        public int actualWidth;
        public int actualHeight;
        public ViewConstants mainViewConstants;
    }
}
