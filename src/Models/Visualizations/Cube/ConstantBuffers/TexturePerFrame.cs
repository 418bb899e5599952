using System.Runtime.InteropServices;
using SharpDX;

namespace Obdera.Models.Visualizations.Cube.ConstantBuffers
{
    /// <summary>
    /// Blur constants, 16 bytes: the size in pixels of the texture being blurred and the
    /// exposure of the horizontal pass.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TexturePerFrame
    {
        public Vector2 ScreenSize;
        public float Exposure;
        private float pad;
    }
}
