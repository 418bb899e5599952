/*
 * Holds a particle's position, vertical speed, and X-axis angle and rotation as settable floats.
 */
namespace Obdera.Models.Visualizations
{
    public class SnowflakeParticle
    {
        public float X { get; set; }
        public float Y { get; set; }

        public float SpeedY { get; set; }

        public float AngleX { get; set; }
        public float RotationX { get; set; }
    }
}
