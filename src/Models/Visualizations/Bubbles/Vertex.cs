using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

namespace Obdera.Models.Visualizations.Bubbles
{
    /// <summary>
    /// 56 bytes: position, normal, diffuse and ambient colour.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Vertex
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Color4 Diffuse;
        public Color4 Ambient;

        /// <summary>
        /// The layout of both the bubble and the shadow map vertex shaders.
        /// </summary>
        public static InputElement[] GetInputElements()
        {
            return new[]
            {
                new InputElement("Position", 0, Format.R32G32B32_Float, 0, 0),
                new InputElement("NORMAL", 0, Format.R32G32B32_Float, 12, 0),
                new InputElement("COLOR", 0, Format.R32G32B32A32_Float, 24, 0),
                new InputElement("COLOR", 1, Format.R32G32B32A32_Float, 40, 0)
            };
        }
    }
}
