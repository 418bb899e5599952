/*
 * A heightmap vertex holding only a position. Stride matches its 12 bytes, and GetInputElements
 * describes one float3 "Position" element at offset 0 in slot 0.
 */
using SharpDX;
using SharpDX.Direct3D11;
using System.Runtime.InteropServices;

namespace Obdera.Models.Visualizations.Heightmap
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Vertex
    {
        public const int Stride = sizeof(float) * 3;

        public Vector3 Position;

        public Vertex(Vector3 position)
        {
            Position = position;
        }

        public static InputElement[] GetInputElements()
        {
            return new[] { new InputElement("Position", 0, SharpDX.DXGI.Format.R32G32B32_Float, 0, 0) };
        }
    }
}
