using SharpDX;

namespace Obdera.Models.Visualizations.Bubbles
{
    public class Bubble
    {
        public Vector3 Position { get; set; }
        public float Radius { get; set; }

        /// <summary>
        /// Units the bubble rises per update.
        /// </summary>
        public float Speed { get; set; }
    }
}
