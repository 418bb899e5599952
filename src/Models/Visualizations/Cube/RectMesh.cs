using Device = SharpDX.Direct3D11.Device;

namespace Obdera.Models.Visualizations.Cube
{
    /// <summary>
    /// The full-screen quad of the post-processing passes: the Sparkles quad, whose position and
    /// texture coordinate sit where these shaders read them, under the name their callers use.
    /// </summary>
    public class RectMesh : Sparkles.RectMesh
    {
        public RectMesh(Device device)
            : base(device)
        {
        }
    }
}
