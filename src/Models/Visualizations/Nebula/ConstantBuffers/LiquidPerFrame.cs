using System.Runtime.InteropServices;
using SharpDX;

namespace Obdera.Models.Visualizations.Nebula.ConstantBuffers
{
    /// <summary>
    /// Constants of the liquid composite pass, 32 bytes. The flag is stored as a 4-byte int, the
    /// size of an HLSL bool.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LiquidPerFrame
    {
        public Color4 Tone;
        private int isSpectrum;
        private int pad1, pad2, pad3;

        /// <summary>
        /// Tints with the spectrum colours instead of Tone.
        /// </summary>
        public bool IsSpectrum
        {
            get { return isSpectrum != 0; }
            set { isSpectrum = value ? 1 : 0; }
        }
    }
}
