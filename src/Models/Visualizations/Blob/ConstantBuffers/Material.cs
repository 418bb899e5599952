using SharpDX;

namespace Obdera.Models.Visualizations.Blob.ConstantBuffers
{
    /// <summary>
    /// Surface colours; the alpha of Specular holds the specular power. 48 bytes.
    /// </summary>
    public struct Material
    {
        public Color4 Ambient;
        public Color4 Diffuse;
        public Color4 Specular;
    }
}
