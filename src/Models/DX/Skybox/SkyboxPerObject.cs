using SharpDX;

namespace Obdera.Models.DX.Skybox
{
    /// <summary>
    /// Constant buffer of the skybox vertex shader: 64 bytes.
    /// </summary>
    public struct SkyboxPerObject
    {
        public Matrix WorldViewProjection;
    }
}
